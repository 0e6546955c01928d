/*
 * Finds files relative to a search root, which is the parent of the folder that holds the entry
 * assembly. The single-pattern FindFile searches one subdirectory of that root and returns the
 * full path of the first match. It returns an empty string when nothing is found or the search
 * throws, and it logs any exception instead of passing it on. The array overload tries every
 * subdirectory against every pattern, subdirectories first, and stops at the first hit.
 */
using System;
using System.IO;
using System.Reflection;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public class FileHelper
    {
        public static string FindFile(string subDirectory, string searchPattern, SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            if (subDirectory == null)
            {
                throw new ArgumentNullException("subDirectory");
            }

            // An empty string is the result for every kind of miss: no root, no directory, no
            // match, or a caught exception.
            string path = string.Empty;
            try
            {
                DirectoryInfo root = GetSearchRoot();
                if (root != null)
                {
                    DirectoryInfo directory = new DirectoryInfo(Path.Combine(root.FullName, subDirectory));
                    if (directory.Exists)
                    {
                        FileInfo[] files = directory.GetFiles(searchPattern, searchOption);
                        foreach (FileInfo file in files)
                        {
                            // Only the first entry returned by GetFiles is used. GetFiles does not
                            // guarantee any order, so with several matches the choice is not
                            // defined.
                            path = file.FullName;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors such as an invalid pattern or a denied access are only logged, so callers
                // see the same empty string as for "not found".
                Log.Write(ex.Message);
            }

            return path;
        }

        private static DirectoryInfo GetSearchRoot()
        {
            DirectoryInfo root = null;

            FileInfo assemblyLocation = new FileInfo(Assembly.GetEntryAssembly().Location);
            if (assemblyLocation.Directory != null)
            {
                // If the executable is in X\bin, the root is X.
                root = assemblyLocation.Directory.Parent;
            }

            return root;
        }

        /// <summary>
        /// Search for the installer file.
        /// </summary>
        /// <param name="subDirectories">Write an empty string to have the search start at the root</param>
        /// <returns>Returns the full path if found, or an empty string if the file was not found.</returns>
        public static string FindFile(string[] subDirectories, string[] searchPatterns)
        {
            // Subdirectories form the outer loop. A pattern found in an earlier subdirectory wins
            // over a higher-priority pattern that only matches in a later one.
            foreach (string subDirectory in subDirectories)
            {
                foreach (string searchPattern in searchPatterns)
                {
                    string path = FindFile(subDirectory, searchPattern);
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        return path;
                    }
                }
            }

            return string.Empty;
        }
    }
}
