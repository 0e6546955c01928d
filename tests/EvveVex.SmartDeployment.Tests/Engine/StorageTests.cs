/*
 * Checks the name-value storage helpers: strings that need escaping, encrypted strings, string and
 * object arrays, nested objects, dates, decimals and enums. It also covers two Proxmox
 * configurations with a device list and an empty DNS list, and damaged input that must throw
 * instead of loading part of the data. Each case stores an object under one name, splits the
 * stored line back into name and value, and restores a copy from the value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS;
using Xunit;
using ProxmoxNetworkConfiguration = EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.NetworkConfiguration;

namespace EvveVex.SmartDeployment.Tests.Engine
{
    public class StorageTests
    {
        /// <summary>
        /// Uses one storage helper for each field type, so one round trip checks them all.
        /// </summary>
        private class Item : SecureStorableObject
        {
            public string Text;
            public string Password;
            public string[] Names;
            public Item[] Children;
            public Item Inner;
            public DateTime When;
            public decimal Size;
            public OperationActionResult Result;

            public override void Store(StringBuilder storage)
            {
                // A name that contains a dot is stored and matched as written.
                StoreString(storage, "Text.Value", Text);
                SecureStoreString(storage, nameof(Password), Password);
                StoreStringArray(storage, nameof(Names), Names);
                StoreObjectArray(storage, nameof(Children), Children);
                // Inner is written only when set, so on restore it stays null when the name is
                // missing.
                if (Inner != null)
                    StoreInnerObject(storage, nameof(Inner), Inner);
                StoreValue(storage, nameof(When), When);
                StoreValue(storage, nameof(Size), Size);
                StoreValue(storage, nameof(Result), Result);
            }

            public override bool Restore(string name, string value)
            {
                switch (name)
                {
                    case "Text.Value": Text = RestoreString(value); break;
                    case nameof(Password): Password = SecureRestoreString(value); break;
                    case nameof(Names): Names = RestoreStringArray(value); break;
                    case nameof(Children): Children = RestoreObjectArray<Item>(value); break;
                    case nameof(Inner): Inner = RestoreInnerObject<Item>(value); break;
                    case nameof(When): When = RestoreValue<DateTime>(value); break;
                    case nameof(Size): Size = RestoreValue<decimal>(value); break;
                    case nameof(Result): Result = RestoreEnum<OperationActionResult>(value); break;
                    // Returning false marks the name as unknown to this object.
                    default: return false;
                }
                return true;
            }
        }

        [Fact]
        public void NestedValuesSurviveStoreAndRestore()
        {
            var item = new Item
            {
                Text = "a=b\\c\nd|e",
                Password = "secret",
                Names = new[] { "one", "", null, "-x" },
                Children = new[] { new Item { Text = "child", Names = new string[0], Inner = new Item { Text = "inner\nline" } }, new Item() },
                When = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                Size = 10.5m,
                Result = OperationActionResult.Warning
            };
            var storage = new StringBuilder();
            StorableItem.StoreObject(storage, "Item", item);
            // The password is not found in the stored text in plain form, yet it restores to its
            // original value below.
            Assert.DoesNotContain("secret", storage.ToString());
            // The stored pair ends in a newline, which is trimmed before it is split into name and
            // value.
            StorableItem.TryParsePair(storage.ToString().TrimEnd('\n'), out var name, out var value);

            var copy = StorableItem.RestoreObject<Item>(value);

            Assert.Equal("Item", name);
            Assert.Equal(item.Text, copy.Text);
            Assert.Equal("secret", copy.Password);
            Assert.Equal(item.Names, copy.Names);
            Assert.Null(copy.Children[1].Text);
            Assert.Null(copy.Children[1].Names);
            Assert.Empty(copy.Children[0].Names);
            Assert.Equal("inner\nline", copy.Children[0].Inner.Text);
            Assert.Equal(item.When, copy.When);
            Assert.Equal(10.5m, copy.Size);
            Assert.Equal(OperationActionResult.Warning, copy.Result);
        }

        [Fact]
        public void ProxmoxPoolDevicesAndAnEmptyDnsListSurviveStoreAndRestore()
        {
            var pool = new PoolConfiguration
            {
                HostName = "localhost",
                MaxTier = 2,
                StorageDevices = new List<PoolStorageDeviceItem> { new PoolStorageDeviceItem { Name = "sdb", Id = "disk-1", Tier = 1, MaxTier = 2, ActualCapacity = 400, IsSelected = true } }
            };
            // An empty DnsServers array must come back empty, not null.
            var network = new ProxmoxNetworkConfiguration { Name = "Management", NetworkType = NetworkType.Management, DnsServers = new IPAddress[0] };

            var poolCopy = StorableItem.RestoreObject<PoolConfiguration>(StoreAndReadValue(pool));
            var networkCopy = StorableItem.RestoreObject<ProxmoxNetworkConfiguration>(StoreAndReadValue(network));

            var device = Assert.Single(poolCopy.StorageDevices);
            // ActualCapacity is compared as the double 400.
            Assert.Equal(("sdb", "disk-1", 1, 400d, true), (device.Name, device.Id, device.Tier, device.ActualCapacity, device.IsSelected));
            Assert.Equal("Management", networkCopy.Name);
            Assert.Empty(networkCopy.DnsServers);
        }

        private static string StoreAndReadValue(StorableObject item)
        {
            var storage = new StringBuilder();
            StorableItem.StoreObject(storage, "Item", item);
            StorableItem.TryParsePair(storage.ToString().TrimEnd('\n'), out _, out var value);
            return value;
        }

        [Fact]
        public void DamagedStorageFailsInsteadOfLoadingHalf()
        {
            // An escaped plain string is not valid encrypted data, so decrypting it throws.
            Assert.Throws<CryptographicException>(() => SecureStorableObject.SecureRestoreString(StorableItem.Escape("plain text")));

            var configuration = new EngineTestConfiguration { Host = "h" };
            var storage = new StringBuilder();
            configuration.StoreContainer(storage);
            var text = storage.ToString();
            // Cutting off the last two characters leaves an incomplete container, which is refused
            // with a FormatException instead of loading its first values.
            Assert.Throws<FormatException>(() => new EngineTestConfiguration().RestoreContainer(new StringReader(text.Substring(0, text.Length - 2))));
        }
    }
}
