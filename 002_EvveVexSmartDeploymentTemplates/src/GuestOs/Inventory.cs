/*
 * Indexes inventory items by their inventory key and serves typed lookups. Lookups can be by type,
 * by exact key, or by owning hypervisor and id. The dictionary is built once in the constructor,
 * so keys must be unique: ToDictionary throws ArgumentException on a duplicate key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.GuestOs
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

            Data = items.ToDictionary(i => i.InventoryKey, i => i);
        }

        public IEnumerable<T> GetItems<T>()
        {
            return Data.Values.OfType<T>();
        }

        public T GetItem<T>(string key) where T : InventoryItem
        {
            // Throws KeyNotFoundException for an unknown key, and InvalidCastException when the
            // stored item is not a T.
            return (T)Data[key];
        }

        public IEnumerable<T> GetItems<T>(string hypervisorId) where T : HypervisorElement
        {
            // Equals on strings is ordinal and case-sensitive, so "HostA" does not match "hosta".
            return Data.Values.OfType<T>().Where(i => i.HypervisorId.Equals(hypervisorId));
        }

        public T GetItem<T>(string hypervisorId, string id) where T : HypervisorElement
        {
            // First throws InvalidOperationException when no element of type T on that hypervisor
            // has the given id.
            return GetItems<T>(hypervisorId).First(i => i.Id.Equals(id));
        }
    }
}
