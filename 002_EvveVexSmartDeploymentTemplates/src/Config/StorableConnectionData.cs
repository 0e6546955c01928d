/*
 * Represents a host address with optional network credentials and two status flags, persisted as
 * named entries after the base ones. The credential fields are written only when a credential
 * exists. The password goes through the secure helper, while the domain and user name are plain.
 * On restore, the first credential key seen creates the NetworkCredential, so the keys may arrive
 * in any order. The static Validate accepts a possibly null instance, collects errors in a list,
 * and can prefix their names for the caller's context.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// Class that represents IP or host name address with optional credentials.
    /// </summary>
    public class StorableConnectionData : SecureStorableObject
    {
        /// <summary>
        /// Returns host tag.
        /// </summary>
        public const string HostTag = "Host";

        /// <summary>
        /// Returns user name tag.
        /// </summary>
        public const string UserNameTag = "UserName";

        /// <summary>
        /// Gets or sets IP or host address.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Gets or sets network credentials.
        /// </summary>
        public NetworkCredential Credential { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Returns only Host, so text built from this object never carries credentials; it is
            // null while Host is unset.
            return Host;
        }
        
        /// <inheritdoc />
        public override void Store(
            StringBuilder storage)
        {
            base.Store(storage);

            StoreString(
                storage,
                HostTag,
                Host);

            // With no credential, none of the three "Credential.*" keys are written, so restoring
            // into a fresh instance leaves Credential null.
            if (Credential != null)
            {
                StoreString(
                    storage,
                    nameof(Credential) + "." + nameof(Credential.Domain),
                    Credential.Domain);

                // Only the password uses the secure helper, matched by SecureRestoreString in
                // Restore.
                SecureStoreString(
                    storage,
                    nameof(Credential) + "." + nameof(Credential.Password),
                    Credential.Password);

                StoreString(
                    storage,
                    nameof(Credential) + "." + nameof(Credential.UserName),
                    Credential.UserName);
            }

            // The status flags are written whether or not a host is set.
            StoreValue(
                storage,
                nameof(Succeeded),
                Succeeded);

            StoreValue(
                storage,
                nameof(IsLocal),
                IsLocal);
        }

        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case HostTag:
                    Host = RestoreString(value);
                    break;
                // Compound keys such as "Credential.Domain" are built from nameof and must match
                // the ones Store builds exactly.
                case nameof(Credential) + "." + nameof(Credential.Domain):
                    // Whichever credential key comes first creates the credential; later keys fill
                    // the same object, whatever their order.
                    if (Credential == null)
                    {
                        Credential = new NetworkCredential();
                    }

                    Credential.Domain = RestoreString(value);
                    break;
                case nameof(Credential) + "." + nameof(Credential.Password):
                    if (Credential == null)
                    {
                        Credential = new NetworkCredential();
                    }

                    Credential.Password = SecureRestoreString(value);
                    break;
                case nameof(Credential) + "." + nameof(Credential.UserName):
                    if (Credential == null)
                    {
                        Credential = new NetworkCredential();
                    }

                    Credential.UserName = RestoreString(value);
                    break;
                case nameof(Succeeded):
                    Succeeded = RestoreValue<bool>(value);
                    break;
                case nameof(IsLocal):
                    IsLocal = RestoreValue<bool>(value);
                    break;
                // An unknown name returns false with nothing changed.
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Performs object validations.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="resultNamePrefix"></param>
        /// <param name="requireCredential"></param>
        /// <returns></returns>
        public static IEnumerable<ValidationResult> Validate(
            StorableConnectionData data,
            string resultNamePrefix = null,
            bool requireCredential = false)
        {
            // Results are gathered in a list rather than yielded, so the prefix loop below can
            // rename them once every check has run.
            var results = new List<ValidationResult>();

            // A null instance and a blank host both produce the single Host error.
            if (data == null
                || string.IsNullOrWhiteSpace(data.Host))
            {
                results.Add(
                    new ValidationResult(
                        HostTag,
                        Resources.InvalidHostMessage));
            }

            if (data != null)
            {
                // The user-name error fires when a required credential is missing, or when a
                // present credential has a blank user name. A credential with a user name but an
                // empty password passes.
                if ((requireCredential && data.Credential == null)
                    || (data.Credential != null
                        && string.IsNullOrWhiteSpace(data.Credential.UserName)))
                {
                    results.Add(
                        new ValidationResult(
                            UserNameTag,
                            Resources.InvalidUserNameMessage));
                }
            }
            
            // With prefix "Node" and a blank host, the result name becomes "NodeHost"; a null or
            // blank prefix leaves names as they are.
            if (string.IsNullOrWhiteSpace(resultNamePrefix) == false)
            {
                foreach (var result in results)
                {
                    result.Name = $"{resultNamePrefix}{result.Name}";
                }
            }

            return results;
        }

        /// <summary>
        /// Possible connection status.
        /// </summary>
        public bool Succeeded { get; set; }

        /// <summary>
        /// Gets or sets whether host is local.
        /// </summary>
        public bool IsLocal { get; set; }
    }
}
