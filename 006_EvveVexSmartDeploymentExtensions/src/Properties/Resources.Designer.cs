namespace EvveVex.SmartDeployment.Extensions.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("EvveVex.SmartDeployment.Extensions.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Downloading.
        /// </summary>
        public static string DownloaderDownloading {
            get {
                return ResourceManager.GetString("DownloaderDownloading", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The download failed.{0}{1}.
        /// </summary>
        public static string DownloaderFailed {
            get {
                return ResourceManager.GetString("DownloaderFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The disk does not have enough free space for the file..
        /// </summary>
        public static string DownloaderFailedNotEnoughSpace {
            get {
                return ResourceManager.GetString("DownloaderFailedNotEnoughSpace", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No download server address is set..
        /// </summary>
        public static string DownloaderNoBaseUrl {
            get {
                return ResourceManager.GetString("DownloaderNoBaseUrl", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The download server cannot be reached..
        /// </summary>
        public static string DownloaderRemoteStorageUnavailable {
            get {
                return ResourceManager.GetString("DownloaderRemoteStorageUnavailable", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Do you want to try again?.
        /// </summary>
        public static string DownloaderRetry {
            get {
                return ResourceManager.GetString("DownloaderRetry", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to the storage management provider package.
        /// </summary>
        public static string DownloaderSmpInstallerTitle {
            get {
                return ResourceManager.GetString("DownloaderSmpInstallerTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to the EvveVex server components.
        /// </summary>
        public static string DownloaderSSYComponentsTitle {
            get {
                return ResourceManager.GetString("DownloaderSSYComponentsTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to the EvveVex server system image.
        /// </summary>
        public static string DownloaderSSYImageTitle {
            get {
                return ResourceManager.GetString("DownloaderSSYImageTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to the EvveVex server installer.
        /// </summary>
        public static string DownloaderSSYInstallerTitle {
            get {
                return ResourceManager.GetString("DownloaderSSYInstallerTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The file downloaded from {0} failed its check: {1}.
        /// </summary>
        public static string DownloaderVerificationFailed {
            get {
                return ResourceManager.GetString("DownloaderVerificationFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Checking.
        /// </summary>
        public static string DownloaderVerifying {
            get {
                return ResourceManager.GetString("DownloaderVerifying", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The installation files are still downloading. Please wait until the download is complete..
        /// </summary>
        public static string DownloaderWaitComplete {
            get {
                return ResourceManager.GetString("DownloaderWaitComplete", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to the host integration kit installer.
        /// </summary>
        public static string DownloaderWikInstallerTitle {
            get {
                return ResourceManager.GetString("DownloaderWikInstallerTitle", resourceCulture);
            }
        }
    }
}
