/*
 * Holds the node settings for installing the provider, adding a shared folder to what the base
 * node configuration stores, restores and validates. The constructor fills in a located installer
 * path and the EULA text. The shared folder check runs only when a folder is given, and its
 * outcome depends on NodeConnection.IsLocal, which the template fragment's Connection step sets
 * after reaching the host.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates.SMP
{
    public class SmpProviderNodeConfiguration : DeploymentNodeConfiguration<SmpProviderNodeConfiguration>, ISmpProviderNodeConfiguration
    {
        private static string _defaultInstallerPath;

        public SmpProviderNodeConfiguration()
        {
            InstallerPath = DefaultInstallerPath;
            Eula = Resources.AppsEULA;
        }

        public static string DefaultInstallerPath
        {
            get
            {
                // The search result is cached in the static field for all instances; a null result
                // is not cached, so the search repeats on the next read.
                return _defaultInstallerPath ?? (_defaultInstallerPath = FileHelper.FindFile(SmpProviderInfo.MsiPackageFolderName, SmpProviderInfo.MsiPackageSearchPattern));
            }
        }

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            // Any name other than SharedFolder that the base did not claim returns false, letting
            // the caller offer it elsewhere.
            if (name == "SharedFolder")
                SharedFolder = RestoreString(value);
            else
                return false;

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreString(storage, "SharedFolder", SharedFolder);
        }

        public string SharedFolder { get; set; }

        public override IEnumerable<ValidationResult> Validate()
        {
            foreach (var result in base.Validate())
                yield return result;

            string errorMessage;
            if (!string.IsNullOrEmpty(SharedFolder) && !ValidateSharedFolder(SharedFolder, NodeConnection.IsLocal, out errorMessage))
                yield return new ValidationResult("SharedFolder", errorMessage);
        }


        private static bool ValidateSharedFolder(string sharedFolder, bool __isNodeLocal, out string errorMessage)
        {
            Uri uri;
            // The path must parse as an absolute file URI that Uri reports as loopback or UNC;
            // anything else, such as a relative path, gets the invalid path message.
            if (!Uri.TryCreate(sharedFolder, UriKind.Absolute, out uri) || !uri.IsFile || (!uri.IsLoopback && !uri.IsUnc))
            {
                errorMessage = Resources.InvalidPathMessage;
                return false;
            }

            // The host check runs only for a UNC path on a node that is not local. There a DNS
            // host of localhost or a loopback IP address is rejected, as is any other host name
            // type, because the flag then stays false.
            if (!(__isNodeLocal || !uri.IsUnc))
            {
                var loopback = false;
                if (uri.HostNameType == UriHostNameType.Dns)
                    loopback = !"localhost".Equals(uri.Host, StringComparison.OrdinalIgnoreCase);

                if (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6)
                    loopback = !IPAddress.IsLoopback(IPAddress.Parse(uri.Host));

                if (!loopback)
                {
                    errorMessage = Resources.LoopbackAddressNotAllowedMessage;
                    return false;
                }
            }

            errorMessage = null;
            return true;
        }
    }
}
