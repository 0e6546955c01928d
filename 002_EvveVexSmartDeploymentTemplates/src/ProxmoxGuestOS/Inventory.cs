/*
 * Stores inventory items in a dictionary keyed by each item's InventoryKey, and finds them by
 * type, by key, or by hypervisor and id.
 */
using EvveVex.SmartDeployment.Engine.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public class Inventory : StorableObject
    {
        protected IDictionary<string, InventoryItem> Data { get; set; }

        public Inventory(InventoryItem[] items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }
            // ToDictionary throws ArgumentException on a duplicate key, such as two elements with
            // the same id on the same hypervisor.
            Data = items.ToDictionary(i => i.InventoryKey, i => i);
        }

        public IEnumerable<T> GetItems<T>()
        {
            return Data.Values.OfType<T>();
        }

        public T GetItem<T>(string key) where T : InventoryItem
        {
            // Throws KeyNotFoundException for an unknown key, and InvalidCastException if the item
            // is not a T.
            return (T)Data[key];
        }

        public IEnumerable<T> GetItems<T>(string hypervisorId) where T : HypervisorElement
        {
            return Data.Values.OfType<T>().Where(i => i.HypervisorId.Equals(hypervisorId));
        }

        public T GetItem<T>(string hypervisorId, string id) where T : HypervisorElement
        {
            // First throws InvalidOperationException when nothing matches; ids and hypervisor ids
            // compare ordinally, with case.
            return this.GetItems<T>(hypervisorId).First(i => i.Id.Equals(id));
        }
    }
}
