/*
 * Builds configuration file paths next to the running application: a name plus the .sdw extension
 * in the app domain's base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvveVex.SmartDeployment.Engine.Workflow
{
    public static class FileNameController
    {
        public const string Extension = ".sdw";
        public const string DefaultName = "configuration";

        public static string GetFolder()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string GetPath(string fileName)
        {
            return Path.Combine(GetFolder(), fileName + Extension);
        }

        public static string GetDefaultPath()
        {
            return GetPath(DefaultName);
        }

        /// <summary>
        /// Only the default file is checked, so the result holds zero or one path, for example the
        /// base directory plus configuration.sdw when that file exists.
        /// </summary>
        public static string[] GetAll()
        {
            var result = new List<string>();

            var p = GetDefaultPath();
            if (File.Exists(p))
                result.Add(p);

            return result.ToArray();
        }
    }
}
