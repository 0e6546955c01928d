using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EvveVex.SmartDeployment.Engine.Common
{
    /// <summary>
    /// Base of everything the engine stores: configurations, steps, actions and their nested
    /// objects. Store writes name/value pairs and Restore takes them back one at a time, by name,
    /// in any order; a Restore that does not know a name returns false so that the caller can
    /// offer it elsewhere.
    /// <para>
    /// The text: one pair a line, <c>name=value</c>. StoreValue writes the invariant text of the
    /// value as it is (an enum by its name). Strings are escaped (<c>\\</c>, <c>\n</c>, <c>\r</c>),
    /// so a value never spans lines, and a null string is <c>\0</c>. A nested object is its own
    /// pairs text stored as one escaped string; an array is one line an element, each line
    /// <c>-</c> and the escaped element, stored as one escaped string (an empty array is an empty
    /// value, a null one <c>\0</c>). The Inner variants write the same text as the plain ones, for
    /// values inside array elements.
    /// </para>
    /// </summary>
    public abstract class StorableItem
    {
        public const string NullValue = @"\0";
        private const char Separator = '=';
        private const char ElementMark = '-';

        public virtual void Store(StringBuilder storage)
        {
        }

        public virtual bool Restore(string name, string value)
        {
            return false;
        }

        /// <summary>
        /// The item to restore a stored item of the given kind into, for a family of classes that
        /// is stored under one type (the kind is null where none was stored).
        /// </summary>
        public virtual StorableItem OfKind(string kind)
        {
            return this;
        }

        #region Text

        public static string Escape(string value)
        {
            if (value == null)
                return NullValue;
            return value.Replace(@"\", @"\\").Replace("\r", @"\r").Replace("\n", @"\n");
        }

        public static string Unescape(string value)
        {
            if (value == null || value == NullValue)
                return null;
            var result = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    var next = value[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else
                    result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Writes one pair line.
        /// </summary>
        public static void StorePair(StringBuilder storage, string name, string rawValue)
        {
            storage.Append(name).Append(Separator).Append(rawValue).Append('\n');
        }

        /// <summary>
        /// Splits a pair line at its first '='; false for a line that holds none.
        /// </summary>
        public static bool TryParsePair(string line, out string name, out string rawValue)
        {
            var index = line.IndexOf(Separator);
            name = index < 0 ? null : line.Substring(0, index);
            rawValue = index < 0 ? null : line.Substring(index + 1);
            return index >= 0;
        }

        /// <summary>
        /// Hands every pair of a pairs text to the item's Restore.
        /// </summary>
        public static void RestorePairs(StorableItem item, string text)
        {
            foreach (var line in Parser.GetLines(text))
            {
                if (TryParsePair(line, out var name, out var rawValue))
                    item.Restore(name, rawValue);
            }
        }

        public static string GetPairs(StorableItem item)
        {
            var storage = new StringBuilder();
            item.Store(storage);
            return storage.ToString();
        }

        private static string ToInvariant(object value)
        {
            switch (value)
            {
                case null:
                    return NullValue;
                case DateTime dateTime:
                    return dateTime.ToString("o", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return value is Enum ? value.ToString() : formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        private static object FromInvariant(Type type, string value)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return Enum.Parse(type, value);
            if (type == typeof(DateTime))
                return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(string))
                return Unescape(value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static string JoinElements(IEnumerable<string> elements)
        {
            return Parser.JoinLines(elements.Select(e => ElementMark + Escape(e)));
        }

        private static IEnumerable<string> SplitElements(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Enumerable.Empty<string>();
            return Parser.GetLines(text).Where(line => line.Length > 0 && line[0] == ElementMark).Select(line => Unescape(line.Substring(1)));
        }

        #endregion Text

        #region Store

        public static void StoreString(StringBuilder storage, string name, string value)
        {
            StorePair(storage, name, Escape(value));
        }

        public static void StoreValue<T>(StringBuilder storage, string name, T value)
        {
            StorePair(storage, name, ToInvariant(value));
        }

        public static void StoreObject(StringBuilder storage, string name, StorableItem value)
        {
            StoreString(storage, name, value == null ? null : GetPairs(value));
        }

        public static void StoreStringArray(StringBuilder storage, string name, IEnumerable<string> values)
        {
            StoreString(storage, name, values == null ? null : JoinElements(values));
        }

        public static void StoreValArray<T>(StringBuilder storage, string name, IEnumerable<T> values)
        {
            StoreStringArray(storage, name, values?.Select(v => ToInvariant(v)));
        }

        public static void StoreObjectArray<T>(StringBuilder storage, string name, IEnumerable<T> values)
            where T : StorableItem
        {
            StoreStringArray(storage, name, values?.Select(v => GetPairs(v)));
        }

        public static void StoreInnerString(StringBuilder storage, string name, string value) => StoreString(storage, name, value);

        public static void StoreInnerObject(StringBuilder storage, string name, StorableItem value) => StoreObject(storage, name, value);

        public static void StoreInnerStringArray(StringBuilder storage, string name, IEnumerable<string> values) => StoreStringArray(storage, name, values);

        #endregion Store

        #region Restore

        public static string RestoreString(string value)
        {
            return Unescape(value);
        }

        public static T RestoreValue<T>(string value)
        {
            return (T)FromInvariant(typeof(T), value);
        }

        public static T RestoreEnum<T>(string value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value);
        }

        public static T RestoreObject<T>(string value) where T : StorableItem, new()
        {
            var text = Unescape(value);
            if (text == null)
                return null;
            var result = new T();
            RestorePairs(result, text);
            return result;
        }

        public static string[] RestoreStringArray(string value)
        {
            var text = Unescape(value);
            return text == null ? null : SplitElements(text).ToArray();
        }

        public static T[] RestoreValArray<T>(string value)
        {
            return RestoreStringArray(value)?.Select(v => (T)FromInvariant(typeof(T), v)).ToArray();
        }

        public static T[] RestoreObjectArray<T>(string value) where T : StorableItem, new()
        {
            return RestoreStringArray(value)?.Select(pairs =>
            {
                var item = new T();
                RestorePairs(item, pairs);
                return item;
            }).ToArray();
        }

        public static string RestoreInnerString(string value) => RestoreString(value);

        public static T RestoreInnerObject<T>(string value) where T : StorableItem, new() => RestoreObject<T>(value);

        public static string[] RestoreInnerStringArray(string value) => RestoreStringArray(value);

        #endregion Restore
    }
}
