/*
 * Checks how the main template depot lists its templates and how it turns each template on or off
 * and weighs it from what the stub estate holds on the local machine. The constructor zeroes every
 * weight and rebuilds the estate with a single "localhost" machine; each test then adds a server
 * or product to that machine, calls ResetAvailability, and reads Enabled and Weight from the
 * depot's metadata through Of. Dispose resets the estate again.
 */
using System;
using System.IO;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share;
using EvveVex.SmartDeployment.Templates.Cluster.TwoShares;
using EvveVex.SmartDeployment.Templates.Cluster.VM;
using EvveVex.SmartDeployment.Templates.Console;
using EvveVex.SmartDeployment.Templates.Depot;
using EvveVex.SmartDeployment.Templates.HostIntegration;
using EvveVex.SmartDeployment.Templates.Selection;
using EvveVex.SmartDeployment.Templates.SMP;
using EvveVex.SmartDeployment.Templates.SSV.HAPair;
using EvveVex.SmartDeployment.Templates.SSV.Install;
using EvveVex.SmartDeployment.Templates.SSV.ServerSide;
using EvveVex.SmartDeployment.Templates.SSV.VDiskAdd;
using EvveVex.SmartDeployment.Templates.Update;
using EvveVex.SmartDeployment.Templates.VasaProvider;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Templates
{
    /// <summary>
    /// Every test resets the static Estate, so these tests share the "Estate" collection, whose
    /// tests xUnit runs one at a time.
    /// </summary>
    [Collection("Estate")]
    public class MainTemplateDepotTests : IDisposable
    {
        private readonly MainTemplateDepot _depot = new MainTemplateDepot();
        private readonly EstateMachine _local;

        public MainTemplateDepotTests()
        {
            // The depot keeps the weights on shared metadata and never lowers them: start each test from none.
            foreach (var metadata in _depot.Templates)
                metadata.Weight = 0;
            // The local machine gets a null credential; the tests add their servers and products
            // to it.
            _local = Estate.Reset().AddMachine("localhost", null);
        }

        /// <summary>
        /// Clears this test's machines so the next test or class starts from an empty estate.
        /// </summary>
        public void Dispose() => Estate.Reset();

        /// <summary>
        /// Single throws when the type is missing from the depot or listed twice, which fails the
        /// test.
        /// </summary>
        private TemplateMetadata Of(Type type) => _depot.Templates.Single(t => t.Type == type);

        /// <summary>Puts an EvveVex server of <paramref name="build"/> on this machine, installed in <paramref name="folder"/>.</summary>
        private void InstallServer(string build, string folder) => EstateServerGroup.Install(_local, new Version(build), "Standard").InstallPath = folder;

        [Fact]
        public void ListsItsTemplatesWithTitlesAndTheSelectionTemplate()
        {
            Assert.Equal(22, _depot.Templates.Length);
            Assert.Equal(typeof(InstallTemplate), _depot.Templates[0].Type);
            Assert.Equal(typeof(VasaProviderUpdateTemplate), _depot.Templates[21].Type);
            // Counting distinct types and then distinct titles, each 22, shows that no template or
            // title is listed twice.
            Assert.Equal(22, _depot.Templates.Select(t => t.Type).Distinct().Count());
            // The type name is the failure message, so a failure names the template that lacks a
            // title or description.
            Assert.All(_depot.Templates, t => Assert.False(string.IsNullOrEmpty(t.Title) || string.IsNullOrEmpty(t.Description), t.Type.Name));
            Assert.Equal(22, _depot.Templates.Select(t => t.Title).Distinct().Count());
            Assert.Equal(typeof(SelectionTemplate), _depot.SelectionTemplate.Type);
        }

        [Fact]
        public void AnAvailableUpdateShowsTheConvergedTemplatesAndPromotesUpdate()
        {
            // A supported build whose install folder exists, so the update check can find an
            // update.
            InstallServer("15.0.800.0", Path.GetTempPath());
            // Enabled and Weight are computed only here, so each test calls this after changing
            // the estate.
            _depot.ResetAvailability();

            Assert.True(Of(typeof(VDiskAddTemplate)).Enabled);
            Assert.False(Of(typeof(InstallTemplate)).Enabled);
            Assert.False(Of(typeof(BaseOsShareTemplate)).Enabled);
            // The update template is raised to 100 while host integration and console drop to
            // -100.
            Assert.Equal(100, Of(typeof(UpdateTemplate)).Weight);
            Assert.Equal(-100, Of(typeof(HostIntegrationTemplate)).Weight);
            Assert.Equal(-100, Of(typeof(ConsoleTemplate)).Weight);
        }

        [Fact]
        public void AnUnsupportedBuildShowsTheConvergedTemplatesWithoutPromotingUpdate()
        {
            // The converged templates still show, but this build gets no update promotion, so
            // Update stays at 0 while host integration still drops.
            InstallServer("14.0.100.0", Path.GetTempPath());
            _depot.ResetAvailability();

            Assert.True(Of(typeof(VDiskAddTemplate)).Enabled);
            Assert.False(Of(typeof(BaseOsShareTemplate)).Enabled);
            Assert.Equal(0, Of(typeof(UpdateTemplate)).Weight);
            Assert.Equal(-100, Of(typeof(HostIntegrationTemplate)).Weight);
        }

        [Fact]
        public void NoServerHidesTheConvergedTemplates()
        {
            // Only the bare local machine exists here, with no server, so every weight stays 0.
            _depot.ResetAvailability();

            Assert.False(Of(typeof(VDiskAddTemplate)).Enabled);
            Assert.Equal(0, Of(typeof(UpdateTemplate)).Weight);
            Assert.Equal(0, Of(typeof(HostIntegrationTemplate)).Weight);
        }

        [Fact]
        public void AnUnknownUpdateStateKeepsBothGroups()
        {
            // A supported build whose install folder is gone: the update check cannot answer.
            InstallServer("15.0.800.0", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            _depot.ResetAvailability();

            // The converged templates still show, but with no answer on updates neither group is
            // weighted.
            Assert.True(Of(typeof(VDiskAddTemplate)).Enabled);
            Assert.Equal(0, Of(typeof(UpdateTemplate)).Weight);
            Assert.Equal(0, Of(typeof(HostIntegrationTemplate)).Weight);
        }

        [Fact]
        public void AnOsVersionThatCannotBeReadTurnsOffTheServerTemplates()
        {
            Estate.Reset(); // no machine of this name: WMI cannot be reached
            _depot.ResetAvailability();

            Assert.False(Of(typeof(InstallTemplate)).Enabled);
            Assert.False(Of(typeof(BaseOsShareTemplate)).Enabled);
            Assert.False(Of(typeof(TwoSharesTemplate)).Enabled);
            Assert.False(Of(typeof(ServerSideTemplate)).Enabled);
            // Templates that do not depend on the local OS stay enabled.
            Assert.True(Of(typeof(HAPairTemplate)).Enabled);
            Assert.True(Of(typeof(SmpProviderTemplate)).Enabled);
        }

        [Fact]
        public void AnIntegrationKitWithAPartPromotesHostIntegration()
        {
            var kit = new EstateEvveVexProduct { Kind = EvveVexProductKind.IntegrationKit, Name = "EvveVex Host Integration Kit", Version = new Version(15, 0) };
            _local.Products.Add(kit);
            _depot.ResetAvailability();
            // A kit with no parts does not promote host integration.
            Assert.Equal(0, Of(typeof(HostIntegrationTemplate)).Weight);

            // Adding a part changes nothing until the availability is computed again.
            kit.Parts.Add(EstateEvveVexProduct.Vss);
            _depot.ResetAvailability();
            Assert.Equal(100, Of(typeof(HostIntegrationTemplate)).Weight);
        }

        [Fact]
        public void AStorageManagementProviderPromotesItsTemplates()
        {
            // The provider is recognized by SmpRules.UpgradeCode. The test expects its update and
            // storage-array templates to be promoted, while SmpProviderTemplate stays at 0.
            _local.Products.Add(new EstateProduct { Name = "EvveVex SMP", Version = new Version(2, 0), UpgradeCode = SmpRules.UpgradeCode });
            _depot.ResetAvailability();

            Assert.Equal(100, Of(typeof(SmpProviderUpdateTemplate)).Weight);
            Assert.Equal(100, Of(typeof(SmpStorageArrayTemplate)).Weight);
            Assert.Equal(0, Of(typeof(SmpProviderTemplate)).Weight);
        }
    }
}
