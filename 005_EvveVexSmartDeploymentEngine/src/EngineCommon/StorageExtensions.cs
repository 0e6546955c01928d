/*
 * Exposes the StorableItem store and restore helpers as extension methods on StringBuilder and
 * string. Each one forwards its arguments unchanged, so the text written or read matches the
 * static calls exactly. Only the string, value, object and object-array forms have extension
 * versions.
 */
using System.Collections.Generic;
using System.Text;

namespace EvveVex.SmartDeployment.Engine.Common
{
    /// <summary>
    /// The StorableItem helpers in extension form: <c>storage.StoreString(name, value)</c>,
    /// <c>value.RestoreString()</c>.
    /// </summary>
    public static class StorageExtensions
    {
        public static void StoreString(this StringBuilder storage, string name, string value) => StorableItem.StoreString(storage, name, value);

        public static void StoreValue<T>(this StringBuilder storage, string name, T value) => StorableItem.StoreValue(storage, name, value);

        public static void StoreObject(this StringBuilder storage, string name, StorableItem value) => StorableItem.StoreObject(storage, name, value);

        public static void StoreObjectArray<T>(this StringBuilder storage, string name, IEnumerable<T> values) where T : StorableItem => StorableItem.StoreObjectArray(storage, name, values);

        public static string RestoreString(this string value) => StorableItem.RestoreString(value);

        /// <summary>
        /// An enum is parsed by its name, and a string type is unescaped, so "\0" gives null.
        /// </summary>
        public static T RestoreValue<T>(this string value) => StorableItem.RestoreValue<T>(value);

        /// <summary>
        /// Gives null where a null object was stored.
        /// </summary>
        public static T RestoreObject<T>(this string value) where T : StorableItem, new() => StorableItem.RestoreObject<T>(value);

        public static T[] RestoreObjectArray<T>(this string value) where T : StorableItem, new() => StorableItem.RestoreObjectArray<T>(value);
    }
}
