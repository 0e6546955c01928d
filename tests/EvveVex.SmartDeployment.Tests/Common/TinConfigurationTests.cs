/*
 * Checks that a Hyper-V deployment configuration keeps its flags, disk size, inventory list and
 * selected item after a store and restore. The configuration is written into a StringBuilder, and
 * a fresh instance reads the text back through a StringReader.
 */
using System.IO;
using System.Text;
using EvveVex.SmartDeployment.Templates.Tin;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Common
{
    public class TinConfigurationTests
    {
        [Fact]
        public void HypervStateSurvivesTheRestartItAsksFor()
        {
            var configuration = new TinHypervDeploymentConfiguration
            {
                FeatureInstalled = true,
                IsRestartNeeded = true,
                RequiredDiskSize = 50m * 1024 * 1024 * 1024,
                InventoryItems = new ITinInventoryItem[] { new TinVirtualSwitch { Id = "s1", Name = "External" }, new TinVirtualSwitch { Id = "s2", Name = "Internal" } }
            };
            // The selection is taken from the list itself, so the restore has to bring back the
            // link to the second switch, not just its data.
            configuration.SelectedInventoryItem = configuration.InventoryItems[1];
            var storage = new StringBuilder();
            configuration.StoreContainer(storage);

            var copy = new TinHypervDeploymentConfiguration();
            copy.RestoreContainer(new StringReader(storage.ToString()));

            Assert.True(copy.FeatureInstalled);
            Assert.True(copy.IsRestartNeeded);
            Assert.Equal(configuration.RequiredDiskSize, copy.RequiredDiskSize);
            Assert.Equal(new[] { "s1", "s2" }, System.Array.ConvertAll(copy.InventoryItems, i => ((TinVirtualSwitch)i).Id));
            // The selection comes back as the item whose display name is "Internal", the second
            // switch.
            Assert.Equal("Internal", copy.SelectedInventoryItem.DisplayName);
            // A restored copy with these values passes validation with no messages.
            Assert.Empty(copy.Validate());
        }
    }
}
