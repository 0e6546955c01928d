/*
 * Base for everything held in the inventory. It requires a non-blank id and derives an inventory
 * key from it, by default the id itself. It also exposes a display name that falls back to that
 * key.
 */
using System;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract class InventoryItem : StorableObject
    {
        private const string KeySeparator = "\\";

        private string _name;

        protected InventoryItem(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            Id = id;
        }

        public string InventoryKey => GetItemKey();

        public string Id { get; }

        public string Name
        {
            // Lazily copies the key into _name on first read. Assigning null later makes the next
            // read fall back to the key again.
            get { return _name ?? (_name = InventoryKey); }
            set { _name = value; }
        }

        protected virtual string GetItemKey()
        {
            return Id;
        }

        /// <summary>
        /// Joins parts with a backslash: ("h1", "nic2") gives "h1\nic2". A single part is returned
        /// as is.
        /// </summary>
        protected static string ConstructItemKey(params string[] data)
        {
            return string.Join(KeySeparator, data);
        }
    }
}
