using System;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VDI;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VM;
using EvveVex.SmartDeployment.Templates.Cluster.TwoShares;
using EvveVex.SmartDeployment.Templates.Cluster.VM;
using EvveVex.SmartDeployment.Templates.Depot;
using EvveVex.SmartDeployment.Templates.Test;
using Xunit;
using BaseOsConfiguration = EvveVex.SmartDeployment.Templates.BaseOs.Configuration;

namespace EvveVex.SmartDeployment.Tests.ClusterStorage
{
    /// <summary>
    /// The metas of the cluster storage templates against the code that binds them.
    /// </summary>
    public class ClusterStorageMetaTests
    {
        public static TheoryData<Type> MainTemplates => new TheoryData<Type>
        {
            typeof(BaseOsShareTemplate), typeof(BaseOsShareNodeTemplate), typeof(BaseOsVMTemplate), typeof(BaseOsVmNodeTemplate),
            typeof(VdiTemplate), typeof(TwoSharesTemplate), typeof(VmTemplate)
        };

        public static TheoryData<Type> TestTemplates => new TheoryData<Type>
        {
            typeof(BaseOsShareTestTemplate), typeof(BaseOsShareNodeTestTemplate), typeof(BaseOsVMTestTemplate), typeof(BaseOsVmNodeTestTemplate),
            typeof(VdiTestTemplate), typeof(TwoSharesTestTemplate), typeof(VmTestTemplate)
        };

        /// <summary>
        /// Every key the template binds is an action of its meta (else loading throws), and every
        /// operation of its meta has the template's method bound to it.
        /// </summary>
        [Theory]
        [MemberData(nameof(MainTemplates))]
        public void EveryActionOfTheMetaIsBoundAndEveryBoundKeyIsInIt(Type type)
        {
            var template = new MainTemplateDepot().Templates.Single(t => t.Type == type).CreateTemplate();

            var unbound = template.Actions
                .Where(a => a.Data is OperationAction operation && operation.Method == null)
                .Select(a => a.NameKey)
                .ToList();
            Assert.Empty(unbound);

            var unmapped = template.Actions
                .Where(a => a.Data is OperationAction && template.StepActionMap.GetSteps(a).Count == 0)
                .Select(a => a.NameKey)
                .ToList();
            Assert.Empty(unmapped);
            Assert.All(template.StepActionMap, pair => Assert.False(pair.Item1.Data.NoPage));
        }

        /// <summary>
        /// The test templates load their metas, bind what they bind, and validate the
        /// configuration they start with (its own defaults name no address to reach).
        /// </summary>
        [Theory]
        [MemberData(nameof(TestTemplates))]
        public void TestTemplatesLoadBindAndValidateTheirPresets(Type type)
        {
            var metadata = new TestTemplateDepot().Templates.Single(t => t.Type == type);
            var template = metadata.CreateTemplate();
            template.Default();

            Assert.NotEmpty(template.Actions);
            Assert.NotEmpty(template.StepActionMap);
            Assert.Contains(template.Actions, a => a.Data is OperationAction operation && operation.Method != null || type == typeof(VmTestTemplate));

            var results = ((IWithValidation)template.Configuration).Validate().ToList();
            if (template.Configuration is BaseOsConfiguration)
            {
                // Nothing names the servers' partner, password or ports yet.
                Assert.Contains(results, r => r.Name == "Password");
                Assert.Contains(results, r => r.Name == "PortRoles_0");
            }
            else
                Assert.Contains(results, r => r.Name.StartsWith("StorageDiskName"));
        }
    }
}
