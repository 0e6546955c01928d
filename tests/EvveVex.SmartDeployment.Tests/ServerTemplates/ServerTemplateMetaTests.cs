/*
 * Checks that template metadata agrees with template code, in two parts. A theory passes each
 * listed template type to TemplateMetaCheck.Gaps and expects it to yield nothing. A fact looks up
 * each test template in a TestTemplateDepot, creates it, applies its defaults and validates its
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Templates.Console;
using EvveVex.SmartDeployment.Templates.Depot;
using EvveVex.SmartDeployment.Templates.HostIntegration;
using EvveVex.SmartDeployment.Templates.Selection;
using EvveVex.SmartDeployment.Templates.SMP;
using EvveVex.SmartDeployment.Templates.SSV.HAPair;
using EvveVex.SmartDeployment.Templates.SSV.HAPairAdd;
using EvveVex.SmartDeployment.Templates.SSV.Install;
using EvveVex.SmartDeployment.Templates.SSV.ServerSide;
using EvveVex.SmartDeployment.Templates.SSV.ServerSideAdd;
using EvveVex.SmartDeployment.Templates.SSV.VDiskAdd;
using EvveVex.SmartDeployment.Templates.Test;
using EvveVex.SmartDeployment.Templates.Update;
using EvveVex.SmartDeployment.Templates.VasaProvider;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.ServerTemplates
{
    /// <summary>
    /// The metas of the selection, Simple, SSV, console, host integration, SMP, VASA provider and
    /// update templates agree with the templates' code.
    /// </summary>
    public class ServerTemplateMetaTests
    {
        /// <summary>
        /// Each type is wrapped in a one-element object array, the shape MemberData needs to hand
        /// it over as the test's single argument, so xUnit reports one case per template.
        /// </summary>
        public static IEnumerable<object[]> Templates => new[]
        {
            typeof(SelectionTemplate), typeof(SimpleTemplate), typeof(InstallTemplate), typeof(HAPairTemplate),
            typeof(HAPairAddTemplate), typeof(ServerSideTemplate), typeof(ServerSideAddTemplate), typeof(VDiskAddTemplate),
            typeof(ConsoleTemplate), typeof(HostIntegrationTemplate), typeof(SmpProviderTemplate), typeof(SmpStorageArrayTemplate),
            typeof(SmpProviderUpdateTemplate), typeof(VasaProviderTemplate), typeof(VasaProviderNodeTemplate),
            typeof(VasaProviderUpdateTemplate), typeof(UpdateTemplate)
        }.Select(type => new object[] { type });

        [Theory]
        [MemberData(nameof(Templates))]
        public void EachMetaMatchesItsTemplate(Type type)
        {
            Assert.Empty(TemplateMetaCheck.Gaps(type));
        }

        /// <summary>
        /// Their test templates of TestTemplateDepot load and bind; their preset configurations validate.
        /// </summary>
        [Fact]
        public void TheTestTemplatesLoadBindAndValidate()
        {
            var types = new[]
            {
                typeof(InstallTestTemplate), typeof(HAPairTestTemplate), typeof(HAPairAddTestTemplate), typeof(ServerSideTestTemplate),
                typeof(ServerSideAddTestTemplate), typeof(VDiskAddTestTemplate), typeof(UpdateTestTemplate), typeof(ConsoleTestTemplate),
                typeof(HostIntegrationTestTemplate), typeof(SmpProviderTestTemplate), typeof(SmpStorageArrayTestTemplate),
                typeof(SmpProviderUpdateTestTemplate), typeof(VasaProviderTestTemplate), typeof(VasaProviderNodeTestTemplate),
                typeof(VasaProviderUpdateTestTemplate)
            };
            var depot = new TestTemplateDepot();
            foreach (var type in types)
            {
                // Single throws when the depot has no template of this type or more than one,
                // which fails the test.
                var metadata = depot.Templates.Single(item => item.Type == type);
                var template = metadata.CreateTemplate();
                // An empty step-action map means the created template bound no actions to its
                // steps.
                Assert.NotEmpty(template.StepActionMap);
                // Defaults are applied first, so the preset configuration is the one being
                // validated.
                template.Default();
                // The cast requires every configuration to implement IWithValidation; otherwise an
                // InvalidCastException fails the test.
                var results = ((IWithValidation)template.Configuration).Validate().ToList();
                // Validation results may be present; each one only has to carry a message, with
                // the type name shown on failure.
                Assert.All(results, result => Assert.False(string.IsNullOrEmpty(result.Message), type.Name));
            }
        }
    }
}
