/*
 * Serves as the shared base for guest OS action templates. It resolves the tasks, virtual ports
 * and network bridges that an action refers to by walking up the action tree to a tagged ancestor.
 * It registers a three-step XML load (validation, deserialization, configuration build) as keyed
 * methods. It also generates unique computer names and keeps StepActionMap in step when
 * metatemplates are inserted or dynamic subtrees are cleared. The lookup helpers go through
 * GetActionObjectId and take the first match from Configuration, so a missing match throws. The
 * XML steps share state through Configuration: validation reads XmlConfigurationPath,
 * deserialization fills XmlConfiguration, and the build step needs it filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    /// <summary>
    /// T is the configuration type, which carries the XML model of type TXmlConfiguration; both
    /// need parameterless constructors.
    /// </summary>
    public abstract class GuestOsTemplate<T, TXmlConfiguration> : ActionTemplate<T>
        where T : GuestOsConfiguration<T, TXmlConfiguration>, new()
        where TXmlConfiguration : XmlConfigurationTemplate, new()
    {
        #region Constants
        /// <summary>
        /// Yields "prefix-machine", e.g. prefix PVE and machine node1 give PVE-node1.
        /// </summary>
        private const string ComputerNameFormat = "{0}-{1}";

        /// <summary>
        /// These tags mark ancestor action nodes; GetActionObjectId climbs to the node whose parent
        /// carries one of them and uses that node's own tag as the object id.
        /// </summary>
        public const string HypervisorsTag = "HYPERVISORS";
        public const string ClientsTag = "CLIENTS";
        public const string NetworkBridgesTag = "NETWORKBRIDGES";
        public const string AdaptersTag = "ADAPTERS";
        public const string HostAdaptersTag = "HOSTADAPTERS";
        #endregion

        #region Methods
        protected virtual DeploymentTask GetActionHostTask(OperationAction parent)
        {
            return GetActionTask(parent, HypervisorsTag);
        }
        protected virtual DeploymentTask GetActionClientTask(OperationAction parent)
        {
            return GetActionTask(parent, ClientsTag);
        }
        protected virtual DeploymentTask GetActionTask(OperationAction parent, string tag)
        {
            string oid = GetActionObjectId(parent, tag);

            // First throws when no task has that id, so the action must sit under a node whose tag
            // is an existing task id.
            return Configuration.Tasks.First(t => t.Id.Equals(oid));
        }

        protected virtual VirtualMachinePortConfiguration GetActionAdapter(string hypervisorId, OperationAction parent)
        {
            return GetActionVirtualPort<VirtualMachinePortConfiguration>(hypervisorId, parent, AdaptersTag);
        }
        protected virtual HostPortConfiguration GetActionHostAdapter(string hypervisorId, OperationAction parent)
        {
            return GetActionVirtualPort<HostPortConfiguration>(hypervisorId, parent, HostAdaptersTag);
        }
        protected virtual TPortType GetActionVirtualPort<TPortType>(string hypervisorId, Action parent, string tag) where TPortType : VirtualPortConfiguration
        {
            string oid = GetActionObjectId(parent, tag);
            // The port id is matched together with the hypervisor id, and OfType limits the search
            // to the requested subtype, so an adapter id never resolves to a host port.
            return Configuration.VirtualPorts.OfType<TPortType>().First(p => p.HypervisorId.Equals(hypervisorId) && p.Id.Equals(oid));
        }

        protected virtual NetworkBridgeConfiguration GetActionNetworkBridge(string hypervisorId, OperationAction parent)
        {
            string oid = GetActionObjectId(parent, NetworkBridgesTag);

            return Configuration.NetworkBridges.First(s => s.HypervisorId.Equals(hypervisorId) && s.Id.Equals(oid));
        }

        protected virtual string GetActionObjectId(Action parent, string tag)
        {
            // Throws if parent is not a node of Actions.
            NTree<Action> container = Actions.AllNodes.First(a => a.Data == parent);
            // Stops at the child of the node tagged with tag and returns that child's tag; e.g.
            // for CLIENTS > c7 > step, starting at step climbs to c7 and returns "c7". With no
            // such ancestor the loop ends at the root and the root's tag is returned.
            while (container.Parent != null && !tag.Equals(container.Parent.Data.Tag))
            {
                container = container.Parent;
            }

            return container.Data.Tag;
        }

        protected virtual void SetLoadXmlConfiguration()
        {
            SetLoadXmlConfiguration("LoadXmlConfiguration");
        }
        protected virtual void SetLoadXmlConfiguration(string actionKey)
        {
            // The three steps are registered under the caller's key joined with '^', in validate,
            // deserialize, build order; each later step relies on state that the earlier one
            // leaves in Configuration.
            SetValidateXmlTemplate(actionKey + "^ValidateXmlTemplate");
            SetDeserializeXmlTemplate(actionKey + "^DeserializeXmlTemplate");
            SetBuildConfiguration(actionKey + "^BuildConfiguration");
        }
        protected virtual void SetValidateXmlTemplate(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                // Validation is skipped (None) when there is no file or no schema to check
                // against.
                if (string.IsNullOrEmpty(Configuration.XmlConfigurationPath) || Configuration.XmlConfigurationSchemas == null || !Configuration.XmlConfigurationSchemas.Any())
                {
                    return OperationActionResult.None;
                }

                if (!File.Exists(Configuration.XmlConfigurationPath))
                {
                    throw new Exception(string.Format(GuestOsResources.FailedFindFile, Configuration.XmlConfigurationPath));
                }

                XmlDocument doc = new XmlDocument();
                foreach (string schema in Configuration.XmlConfigurationSchemas)
                {
                    using (StringReader sr = new StringReader(schema))
                    {
                        // Schemas arrive as XSD text, so each is parsed from a string into the
                        // document's schema set before the file is loaded.
                        doc.Schemas.Add(XmlSchema.Read(sr, (s, se) => { }));
                    }
                }
                doc.Load(Configuration.XmlConfigurationPath);

                // The version is checked before schema validation, so an outdated file fails with
                // the version message rather than with a list of schema errors.
                ValidateXmlTemplateVersion(doc);

                List<string> errors = new List<string>();
                // Only Error-severity events are collected; warnings are dropped, and all errors
                // are reported together in one exception.
                doc.Validate((s, ve) =>
                {
                    if (ve.Severity == XmlSeverityType.Error)
                    {
                        errors.Add(ve.Message);
                    }
                });

                if (errors.Any())
                {
                    throw new XmlSchemaException(string.Format(GuestOsResources.XmlConfigValidationErrors, Environment.NewLine + string.Join(Environment.NewLine, errors)));
                }

                return OperationActionResult.Success;
            });
        }
        private void ValidateXmlTemplateVersion(XmlDocument doc)
        {
            // Get config version
            var versionAttr = doc.DocumentElement?.Attributes["Version"]?.Value;
            // A missing root element or a missing Version attribute both end here.
            if (string.IsNullOrWhiteSpace(versionAttr))
            {
                throw new Exception(GuestOsResources.XmlConfigVersionNotFound);
            }

            // Compare version to min supported
            if (!Version.TryParse(versionAttr, out Version version))
            {
                throw new Exception(GuestOsResources.XmlConfigVersionBadFormat);
            }

            // System.Version compares component by component, e.g. 1.10 is newer than 1.9, and
            // "2.0" is rejected when the minimum is "2.0.1".
            if (version < Configuration.MinXmlSchemaVersion)
            {
                throw new Exception(string.Format(GuestOsResources.XmlConfigVersionNotSupported, version, Configuration.MinXmlSchemaVersion));
            }
        }
        protected virtual void SetDeserializeXmlTemplate(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                if (string.IsNullOrEmpty(Configuration.XmlConfigurationPath))
                {
                    return OperationActionResult.None;
                }

                // This step has no existence check of its own; the validate step checks the file
                // only when schemas are configured.
                Configuration.XmlConfiguration = XmlTemplateReader<TXmlConfiguration>.DeserializeXmlTemplate(Configuration.XmlConfigurationPath);

                return OperationActionResult.Success;
            });
        }
        protected virtual void SetBuildConfiguration(string actionKey)
        {
            SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                if (string.IsNullOrEmpty(Configuration.XmlConfigurationPath) || Configuration.XmlConfiguration == null)
                {
                    return OperationActionResult.None;
                }

                // Pending holds the step until ExpertPoolConfigPopupShown is set, but only when
                // the XML asks for automatic pool creation and supplies a PoolConfig; otherwise
                // the flag is set here so the step does not wait on a later run.
                if (!Configuration.ExpertPoolConfigPopupShown && Configuration.XmlConfiguration.VM.AutoCreatePool && Configuration.XmlConfiguration.PoolConfig != null)
                {
                    return OperationActionResult.Pending;
                }
                else if (!Configuration.XmlConfiguration.VM.AutoCreatePool || Configuration.XmlConfiguration.PoolConfig == null)
                {
                    Configuration.ExpertPoolConfigPopupShown = true;
                }

                // The clone receives the same Inventory and XmlConfiguration and loads first; the
                // live Configuration is loaded afterwards with the same
                // LoadExpertPoolConfigEnabled setting.
                T cloneConfiguration = (T)Configuration.Clone();

                cloneConfiguration.Inventory = Configuration.Inventory;
                cloneConfiguration.XmlConfiguration = Configuration.XmlConfiguration;
                cloneConfiguration.LoadXmlConfiguration(Configuration.LoadExpertPoolConfigEnabled);

                Configuration.LoadXmlConfiguration(Configuration.LoadExpertPoolConfigEnabled);

                return OperationActionResult.Success;
            });
        }
        protected virtual string GetNextComputerName(IEnumerable<string> externalNames, string hypervisorName)
        {
            // Only the text before the first dot is used, e.g. host "pve-node-07.lab" gives
            // "pve-node-07".
            int dotIndex = hypervisorName.IndexOf('.');
            int dashIndex = dotIndex;
            string machineName = dotIndex == -1 ? hypervisorName : hypervisorName.Substring(0, dashIndex);
            string computerName = string.Format(ComputerNameFormat, this.Configuration.Prefix, machineName);
            // Over 15 characters, only the text after the last dash is kept, e.g. prefix DEPLOY
            // with pve-node-07 gives DEPLOY-pve-node-07 (18 characters), shortened to DEPLOY-07.
            if (computerName.Length > 15)
            {
                int nameDashIndex = machineName.LastIndexOf('-');
                if (nameDashIndex != -1)
                {
                    machineName = machineName.Substring(nameDashIndex + 1, machineName.Length - nameDashIndex - 1);
                }
                computerName = string.Format(ComputerNameFormat, Configuration.Prefix, machineName);
            }

            // This query is deferred, so the inventory and externalNames are enumerated again on
            // every check in the loop.
            IEnumerable<string> otherNames = Configuration.Inventory.GetItems<VirtualMachine>().Select(vm => vm.Name).Concat(externalNames);

            // Names clash case-insensitively, so DEPLOY-07 and deploy-07 count as the same.
            Func<string, bool> invalidname = (name) => name.Length > 15 || otherNames.Contains(name, StringComparer.OrdinalIgnoreCase);

            while (invalidname(computerName))
            {
                // The fallback is the prefix, a dash and the start of a new 32-hex-digit GUID, cut
                // to 15 characters; with prefix PVE that is "PVE-" plus 11 hex digits. A fresh
                // GUID is tried until the name is free.
                computerName = string.Format(ComputerNameFormat, this.Configuration.Prefix, Guid.NewGuid().ToString("N")).Substring(0, 15);
            }

            return computerName;
        }
        protected virtual void InsertMeta(Tuple<NTree<Step>, NTree<Action>> tuple, NTree<Action> container, string meta)
        {
            // IndexOf matches a Tuple by its items, so the new entry goes just before the first
            // entry holding this step and container; if there is none, the index is -1 and Insert
            // throws.
            InsertMeta(tuple.Item1, container, StepActionMap.IndexOf(tuple), meta);
        }
        /// <summary>
        /// Inserting at mapIndex rather than appending keeps the new step and action in position
        /// relative to the existing map entries.
        /// </summary>
        protected virtual void InsertMeta(NTree<Step> step, NTree<Action> container, int mapIndex, string meta)
        {
            //prepare action for metatemplate consumption
            StepActionMap.Insert(mapIndex, new Tuple<NTree<Step>, NTree<Action>>(step, container));
            //doinsert
            TemplateFragmentBase.InsertTemplate(this, container.NameKey, meta);
        }
        protected virtual void ClearDynamicData(NTree<Action> root)
        {
            //remove previous dynamic cleanup items
            root.Traverse(a =>
            {
                // The root's own map entries are kept; only its descendants' entries are removed.
                if (a != root)
                {
                    StepActionMap.RemoveAll(t => t.Item2 == a);
                }
            }
            );
            // Children are cleared only after the traversal, since detaching them first would
            // leave their map entries unreachable.
            root.Children.Clear();
        }
        protected virtual string EncodeName(string name)
        {
            // Padding '=' becomes '$', e.g. "ab" encodes to "YWI=" and returns "YWI$"; '+' and '/'
            // are left as they are.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(name)).Replace('=', '$');
        }
        #endregion
    }
}
