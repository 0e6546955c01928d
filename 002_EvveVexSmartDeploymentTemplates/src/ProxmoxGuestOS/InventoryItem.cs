/*
 * Base for inventory entries: a required id, a key from GetItemKey that subclasses may extend, and
 * a name that falls back to the key.
 */
using System;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public abstract class InventoryItem : StorableObject
    {
        private string _name;
        private const string KeySeparator = "\\";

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
            // The first read without a name caches the key; assigning null brings the fallback
            // back.
            get { return _name ?? (_name = InventoryKey); }
            set { _name = value; }
        }

        protected virtual string GetItemKey()
        {
            return Id;
        }

        protected static string ConstructItemKey(params string[] data)
        {
            // Parts are joined with a single backslash between them.
            return string.Join(KeySeparator, data);
        }
    }
}
