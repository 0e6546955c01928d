/*
 * Copies a file into a "Reports" folder and returns the full path of the copy. By default a new
 * GUID is put in front of the name. A null path or a missing file gives null.
 */
using System;
using System.IO;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class Report
    {
        private const string reportFolder = "Reports";

        public static string CopyLocal(string path, bool prependGuid = true)
        {
            if (path != null)
            {
                return CopyLocal(new FileInfo(path), prependGuid);
            }

            return null;
        }

        public static string CopyLocal(FileInfo fileInfo, bool prependGuid = true)
        {
            if (fileInfo == null || !fileInfo.Exists)
            {
                return null;
            }

            // reportFolder is relative, so it resolves against the process's current working
            // directory, not the executable's folder.
            if (!Directory.Exists(reportFolder))
            {
                Directory.CreateDirectory(reportFolder);
            }

            // The GUID prefix keeps copies of files with the same name apart. Without it, CopyTo
            // with overwrite replaces any earlier copy of that name.
            string pathName = prependGuid ? String.Format("{0}_{1}", Guid.NewGuid(), fileInfo.Name) : fileInfo.Name;
            string target = Path.Combine(reportFolder, pathName);
            FileInfo copy = fileInfo.CopyTo(target, true);

            return copy.FullName;
        }
    }
}
