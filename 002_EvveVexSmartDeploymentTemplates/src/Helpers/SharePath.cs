/*
 * Builds Windows path strings. ServerAndDrive("srv", "D") gives the admin share \\srv\D$.
 * DriveAndFolder("D", "\data") gives "D:\data", and a null or empty folder gives "D:\".
 */
namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class SharePath
    {
        public static string ServerAndDrive(string server, string drive)
        {
            return string.Format(@"\\{0}\{1}$", server, drive);
        }

        public static string DriveAndFolder(string drive, string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                folder = @"\";
            }
            // The folder is appended straight after the colon, so it must bring its own leading
            // backslash.
            return string.Format(@"{0}:{1}", drive, folder);
        }

        public static string Drive(string drive)
        {
            return DriveAndFolder(drive, null);
        }
    }
}
