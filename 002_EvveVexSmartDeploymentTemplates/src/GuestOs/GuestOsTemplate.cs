using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;
using IPAddress = System.Net.IPAddress;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    ///     External guest operating system template.
    /// </summary>
    /// <typeparam name="T">The configuration type.</typeparam>
    /// <typeparam name="TXmlConfiguration">The XML configuration schema type.</typeparam>
    public abstract class GuestOsTemplate<T, TXmlConfiguration> : ActionTemplate<T>
        where T : GuestOsConfiguration<T, TXmlConfiguration>, new()
        where TXmlConfiguration : XmlConfigurationTemplate, new()
    {
        /// <summary>
        /// The format is Prefix-label.
        /// </summary>
        private const string ComputerNameFormat = "{0}-{1}";

        /// <summary>
        ///     The tag for the hypervisor tasks.
        /// </summary>
        public const string HypervisorsTag = "HYPERVISORS";

        /// <summary>
        ///     The tag for the script client tasks.
        /// </summary>
        public const string ClientsTag = "CLIENTS";

        /// <summary>
        ///     The tag for the virtual switches.
        /// </summary>
        public const string VirtualSwitchesTag = "VIRTUALSWITCHES";

        /// <summary>
        ///     The tag for the virtual machine ports.
        /// </summary>
        public const string PortsTag = "PORTS";

        /// <summary>
        ///     The tag for the virtual machine adapters.
        /// </summary>
        public const string AdaptersTag = "ADAPTERS";

        /// <summary>
        ///     The tag for for the host adapters.
        /// </summary>
        public const string HostAdaptersTag = "HOSTADAPTERS";

        /// <inheritdoc />
        protected GuestOsTemplate()
        {
        }

        /// <summary>
        ///     Gets the action task.
        /// </summary>
        /// <param name="parent">The parent operation action.</param>
        /// <returns>The action task.</returns>
        protected virtual DeploymentTask GetActionHostTask(OperationAction parent)
        {
            return GetActionTask(parent, HypervisorsTag);
        }

        /// <summary>
        ///     Gets the action task.
        /// </summary>
        /// <param name="parent">The parent operation action.</param>
        /// <returns>The action task.</returns>
        protected virtual DeploymentTask GetActionClientTask(OperationAction parent)
        {
            return GetActionTask(parent, ClientsTag);
        }

        /// <summary>
        ///     Gets the action task.
        /// </summary>
        /// <param name="parent">The parent operation action.</param>
        /// <param name="tag">The tag name.</param>
        /// <returns>The action task.</returns>
        protected virtual DeploymentTask GetActionTask(OperationAction parent, string tag)
        {
            var taskId = GetActionObjectId(parent, tag);

            // First throws if no task has the resolved id.
            return Configuration.Tasks.First(t => t.Id.Equals(taskId));
        }

        /// <summary>
        ///     Gets the action virtual switch.
        /// </summary>
        /// <param name="hypervisorId">The hypervisor id.</param>
        /// <param name="parent">The parent action.</param>
        /// <returns>The virtual switch.</returns>
        protected virtual VirtualSwitchConfiguration GetActionVirtualSwitch(string hypervisorId,
            OperationAction parent)
        {
            var switchId = GetActionObjectId(parent, VirtualSwitchesTag);

            // A switch must match both the hypervisor and the resolved id. First throws if none
            // does.
            return Configuration.VirtualSwitches.First(s => s.HypervisorId.Equals(hypervisorId) &&
                                                            s.Id.Equals(switchId));
        }

        /// <summary>
        ///     Gets the action virtual port.
        /// </summary>
        /// <param name="hypervisorId">The hypervisor id.</param>
        /// <param name="parent">The parent action.</param>
        /// <returns>The virtual port.</returns>
        protected virtual VirtualMachinePortConfiguration GetActionPort(string hypervisorId,
            OperationAction parent)
        {
            return GetActionVirtualPort<VirtualMachinePortConfiguration>(hypervisorId, parent, PortsTag);
        }

        /// <summary>
        ///     Gets the action virtual port.
        /// </summary>
        /// <param name="hypervisorId">The hypervisor id.</param>
        /// <param name="parent">The parent action.</param>
        /// <returns>The virtual port.</returns>
        protected virtual VirtualMachinePortConfiguration GetActionAdapter(string hypervisorId,
            OperationAction parent)
        {
            return GetActionVirtualPort<VirtualMachinePortConfiguration>(hypervisorId, parent, AdaptersTag);
        }

        /// <summary>
        ///     Gets the action virtual port.
        /// </summary>
        /// <param name="hypervisorId">The hypervisor id.</param>
        /// <param name="parent">The parent action.</param>
        /// <returns>The host port.</returns>
        protected virtual HostPortConfiguration GetActionHostAdapter(string hypervisorId,
            OperationAction parent)
        {
            return GetActionVirtualPort<HostPortConfiguration>(hypervisorId, parent, HostAdaptersTag);
        }

        /// <summary>
        ///     Gets the action virtual port.
        /// </summary>
        /// <typeparam name="TPortType">The port type.</typeparam>
        /// <param name="hypervisorId">The hypervisor id.</param>
        /// <param name="parent">The parent action.</param>
        /// <param name="tag">The action tag.</param>
        /// <returns>The virtual port.</returns>
        protected virtual TPortType GetActionVirtualPort<TPortType>(string hypervisorId, Action parent,
            string tag) where TPortType : VirtualPortConfiguration
        {
            var portId = GetActionObjectId(parent, tag);

            // Only ports of type TPortType are searched, so VM ports and host ports with the same
            // id do not collide.
            return Configuration.VirtualPorts.OfType<TPortType>().First(p =>
                p.HypervisorId.Equals(hypervisorId) && p.Id.Equals(portId));
        }

        /// <summary>
        ///     Gets the action object ID associated with the specified object tag.
        /// </summary>
        /// <param name="parent">The parent action.</param>
        /// <param name="tag">The tag.</param>
        /// <returns>The object ID.</returns>
        protected virtual string GetActionObjectId(Action parent, string tag)
        {
            // First throws if parent is not a node of Actions.
            var pTag = Actions.AllNodes.First(a => a.Data == parent);

            while (pTag.Parent != null && !tag.Equals(pTag.Parent.Data.Tag)) pTag = pTag.Parent;

            return pTag.Data.Tag;
        }

        /// <summary>
        ///     Gets the next available virtual machine name.
        /// </summary>
        /// <param name="externalNames">External names in use.</param>
        /// <param name="hypervisorName">The hypervisor name.</param>
        /// <returns>The available virtual machine name.</returns>
        protected virtual string GetNextComputerName(IEnumerable<string> externalNames,
            string hypervisorName)
        {
            // Only the first DNS label of the host is used, so "hv-east-01.corp" gives
            // "hv-east-01".
            var sepIndex = hypervisorName.IndexOf('.');
            var secLabel = sepIndex == -1 ? hypervisorName : hypervisorName.Substring(0, sepIndex);

            var name = string.Format(ComputerNameFormat, Configuration.Prefix, secLabel);

            // Names are capped at 15 characters. If the name is too long, only the text after the
            // last '-' of the label is kept. For example, prefix "DEPLOY" with "hv-east-01" gives
            // "DEPLOY-hv-east-01" (17 characters), which becomes "DEPLOY-01".
            if (name.Length > 15)
            {
                var lastIndex = secLabel.LastIndexOf('-');

                if (lastIndex != -1) secLabel = secLabel.Substring(lastIndex + 1, secLabel.Length - lastIndex - 1);

                name = string.Format(ComputerNameFormat, Configuration.Prefix, secLabel);
            }

            var vmNames = Configuration.Inventory.GetItems<VirtualMachine>().Select(vm => vm.Name);
            var otherNames = vmNames.Concat(externalNames);

            // A name is rejected if it is longer than 15 characters or clashes, ignoring case,
            // with an inventory VM name or an external name. otherNames is lazy, so the inventory
            // is re-read on every check.
            Func<string, bool> failsValidation = n => n.Length > 15 ||
                                                      otherNames.Contains(n, StringComparer.OrdinalIgnoreCase);

            // Falls back to the prefix plus random hex cut to 15 characters, and retries until a
            // name passes.
            while (failsValidation(name))
                name = string.Format(ComputerNameFormat, Configuration.Prefix, Guid.NewGuid().ToString("N"))
                    .Substring(0, 15);

            return name;
        }

        /// <summary>
        ///     Gets unused networks for the given number of virtual networks.
        /// </summary>
        /// <param name="netCount">The number of virtual networks.</param>
        protected virtual Tuple<IPAddress, byte>[] GetDefaultNetRanges(int netCount)
        {
            var ranges = new List<IPAddress>();

            // Candidates are scanned in order: 10.10.x.0, then 172.16.x.0, then 192.168.x.0, each
            // as a /24 with x from 0 to 255. The scan stops as soon as netCount free ranges have
            // been found.
            foreach (var networks in new[] { "10.10.{0}.0", "172.16.{0}.0", "192.168.{0}.0" })
                for (var i = 0; i < 256; i++)
                {
                    var fullNetwork = new IPNetwork(IPAddress.Parse(string.Format(networks, i)), 24);

                    if (ValidateNetRange(fullNetwork, 100)) ranges.Add(fullNetwork.Network);

                    if (ranges.Count >= netCount)
                        return ranges.Select(n => new Tuple<IPAddress, byte>(n, 24))
                            .ToArray();
                }

            // Reached only if the scan found fewer than netCount free ranges. The ranges found are
            // then discarded and untested 10.a.b.0/24 ranges are numbered from zero instead; for
            // example, i = 300 gives 10.1.44.0.
            return Enumerable.Range(0, netCount).Select(i => IPAddress.Parse($"10.{i / 256 % 256}.{i % 256}.0"))
                .Select(n => new Tuple<IPAddress, byte>(n, 24))
                .ToArray();
        }

        /// <summary>
        ///     Insert a meta action template.
        /// </summary>
        /// <param name="tuple">The maintenance tuple.</param>
        /// <param name="container">The step to insert the meta template into.</param>
        /// <param name="meta">The action template meta.</param>
        protected virtual void InsertMeta(Tuple<NTree<Step>, NTree<Action>> tuple, NTree<Action> container,
            string meta)
        {
            // The insertion index is the current position of the given tuple in StepActionMap.
            InsertMeta(tuple.Item1, container, StepActionMap.IndexOf(tuple), meta);
        }

        /// <summary>
        ///     Insert a meta action template.
        /// </summary>
        /// <param name="step">The step to insert the meta template into.</param>
        /// <param name="container">The step to insert the meta template into.</param>
        /// <param name="mapIndex">The step/action map index.</param>
        /// <param name="meta">The action template meta.</param>
        protected virtual void InsertMeta(NTree<Step> step, NTree<Action> container, int mapIndex,
            string meta)
        {
            // The new entry is inserted at mapIndex, which places it before the entry that was
            // there, so the meta runs ahead of that step/action pair.
            StepActionMap.Insert(mapIndex, Tuple.Create(step, container));

            TemplateFragmentBase.InsertTemplate(this, container.NameKey, meta);
        }

        /// <summary>
        ///     Clear the existing dynamic generated configuration.
        /// </summary>
        /// <param name="root">The root action.</param>
        protected virtual void ClearDynamicData(NTree<Action> root)
        {
            // Map entries for every descendant are removed before the children are cleared; once
            // the children are cleared, the descendants can no longer be reached. The root's own
            // entry is kept.
            root.Traverse(a =>
            {
                if (!ReferenceEquals(a, root)) StepActionMap.RemoveAll(t => ReferenceEquals(t.Item2, a));
            });

            root.Children.Clear();
        }

        /// <summary>
        ///     Encodes a name into a Base64 string.
        /// </summary>
        /// <param name="name">The name to encode.</param>
        /// <returns>The encoded name.</returns>
        protected virtual string EncodeName(string name)
        {
            // Base64 '=' padding is swapped for '$', so "ab" encodes to "YWI$". The result is no
            // longer standard Base64 until '$' is mapped back to '='.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name)).Replace('=', '$');
        }

        /// <summary>
        /// Reports whether a /24 looks unused: it returns false as soon as any usable address
        /// answers a ping, and true otherwise. Each ping waits pingTimeout milliseconds, so a quiet
        /// range costs about one timeout per batch of 12.
        /// </summary>
        private static bool ValidateNetRange(IPNetwork network, int pingTimeout)
        {
            var buffer = new byte[32];
            var r = new Random();

            r.NextBytes(buffer);

            // TTL 128 with fragmentation allowed; the same random 32-byte payload is reused for
            // every ping in this range.
            var pingOptions = new PingOptions(128, false);
            var usableIPAddresses = network.GetUsableIPAddresses(network.Network).ToArray();

            for (var j = 0; j < usableIPAddresses.Length / 12; j++)
            {
                var pingTasks = new Task[12];
                for (var i = j * 12; i < j * 12 + 12 && i < usableIPAddresses.Length; i++)
                {
                    var ping = new Ping();

                    pingTasks[i - j * 12] = ping.SendPingAsync(usableIPAddresses[i], pingTimeout, buffer,
                        pingOptions);
                }

                // WaitAll throws if any ping faults. The exception is swallowed so the replies
                // that did arrive are still checked below, and a faulted ping counts as no answer.
                try
                {
                    Task.WaitAll(pingTasks);
                }
                catch (Exception)
                {
                    /* Do nothing. */
                }

                var results = pingTasks.Cast<Task<PingReply>>();

                foreach (var reply in results)
                    if (!reply.IsFaulted && reply.Result != null && reply.Result.Status == IPStatus.Success)
                        return false;
            }

            return true;
        }

        /// <summary>
        ///     Set the XML configuration load methods on the default action.
        /// </summary>
        protected virtual void SetLoadXmlConfiguration()
        {
            SetLoadXmlConfiguration("LoadXmlConfiguration");
        }

        /// <summary>
        ///     Set the XML configuration load methods.
        /// </summary>
        /// <param name="actionKey">The parent action key.</param>
        protected virtual void SetLoadXmlConfiguration(string actionKey)
        {
            // Keys are the parent key plus '^' and a child name. The three steps are registered in
            // the order validate, deserialize, build.
            SetValidateXmlTemplate(actionKey + "^ValidateXmlTemplate");

            SetDeserializeXmlTemplate(actionKey + "^DeserializeXmlTemplate");

            SetBuildConfiguration(actionKey + "^BuildConfiguration");
        }

        /// <summary>
        ///     Sets the XML template validation method.
        /// </summary>
        /// <param name="actionKey">The action key.</param>
        protected virtual void SetValidateXmlTemplate(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // Validation is skipped when there is no XML path or no schemas. Deserialization
                // still runs when a path is given.
                if (string.IsNullOrEmpty(Configuration.XmlConfigurationPath) ||
                    Configuration.XmlConfigurationSchemas == null ||
                    !Configuration.XmlConfigurationSchemas.Any())
                    return OperationActionResult.Skipped;

                if (!File.Exists(Configuration.XmlConfigurationPath))
                    throw new Exception(
                        string.Format(GuestOsResources.FailedFindFile, Configuration.XmlConfigurationPath));

                var doc = new XmlDocument();

                // Schema read warnings and errors go to an empty handler. All schemas are added
                // before the document is loaded, so Validate can check against them.
                foreach (var schema in Configuration.XmlConfigurationSchemas)
                    using (var stringReader = new StringReader(schema))
                    {
                        doc.Schemas.Add(XmlSchema.Read(stringReader, (s, se) => { }));
                    }

                doc.Load(Configuration.XmlConfigurationPath);
                // The version is checked before schema validation, so an older file reports an
                // unsupported version rather than schema errors.
                ValidateXmlTemplateVersion(doc);

                var errors = new List<string>();

                // Only errors are collected, and warnings are ignored. All errors are reported
                // together in one exception.
                doc.Validate((s, ve) =>
                {
                    if (ve.Severity == XmlSeverityType.Error) errors.Add(ve.Message);
                });

                if (errors.Any())
                    throw new XmlSchemaException(string.Format(GuestOsResources.XmlConfigValidationErrors,
                        Environment.NewLine + string.Join(Environment.NewLine, errors)));

                return OperationActionResult.Complete;
            });
        }

        /// <summary>
        ///     Sets the XML template deserialization method.
        /// </summary>
        /// <param name="actionKey">The action key.</param>
        protected virtual void SetDeserializeXmlTemplate(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                // The parsed result is stored on Configuration, and the build step below skips
                // when it is null.
                if (string.IsNullOrEmpty(Configuration.XmlConfigurationPath))
                    return OperationActionResult.Skipped;

                Configuration.XmlConfiguration =
                    XmlTemplateReader<TXmlConfiguration>.DeserializeXmlTemplate(Configuration
                        .XmlConfigurationPath);

                return OperationActionResult.Complete;
            });
        }

        /// <summary>
        ///     Sets the configuration build method.
        /// </summary>
        /// <param name="actionKey">The action key.</param>
        protected virtual void SetBuildConfiguration(string actionKey)
        {
            SetMethod(actionKey, (parent, e) =>
            {
                if (string.IsNullOrEmpty(Configuration.XmlConfigurationPath) ||
                    Configuration.XmlConfiguration == null)
                    return OperationActionResult.Skipped;

                // The XML is first loaded into a clone that shares the same Inventory and
                // XmlConfiguration. If loading fails, it throws before the live Configuration is
                // changed.
                var validationConfig = (T)Configuration.Clone();

                validationConfig.Inventory = Configuration.Inventory;
                validationConfig.XmlConfiguration = Configuration.XmlConfiguration;
                validationConfig.LoadXmlConfiguration();

                Configuration.LoadXmlConfiguration();

                return OperationActionResult.Complete;
            });
        }

        private void ValidateXmlTemplateVersion(XmlDocument doc)
        {
            // The Version attribute is read from the root element. If it is missing, blank, or not
            // parseable by Version.TryParse, this throws.
            var version = doc.DocumentElement?.Attributes["Version"]?.Value;

            if (string.IsNullOrWhiteSpace(version))
                throw new Exception(GuestOsResources.XmlConfigVersionNotFound);

            if (!Version.TryParse(version, out var parsedVersion))
                throw new Exception(GuestOsResources.XmlConfigVersionBadFormat);

            // Versions lower than MinXmlSchemaVersion are rejected; an equal or higher version
            // passes.
            if (parsedVersion < Configuration.MinXmlSchemaVersion)
                throw new Exception(string.Format(GuestOsResources.XmlConfigVersionNotSupported, parsedVersion,
                    Configuration.MinXmlSchemaVersion));
        }
    }
}
