using System;
using System.ComponentModel;
using System.Linq;

namespace EvveVex.Integrations.Common.Core
{
    /// <summary>
    /// The display texts of enumeration values, given by their Description attributes.
    /// </summary>
    public static class EnumAttributes
    {
        /// <summary>
        /// The Description text of the value, or its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            var name = value.ToString();
            var field = value.GetType().GetField(name);
            var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            return attribute?.Description ?? name;
        }

        /// <summary>
        /// The value whose Description text (or else name) is <paramref name="description"/>,
        /// compared without case; the type's default value when none is.
        /// </summary>
        public static T GetValueByDescription<T>(string description) where T : struct, Enum
        {
            var values = Enum.GetValues(typeof(T)).Cast<T>().ToArray();
            foreach (var value in values)
            {
                if (string.Equals(GetDescription(value), description, StringComparison.OrdinalIgnoreCase))
                    return value;
            }
            foreach (var value in values)
            {
                if (string.Equals(value.ToString(), description, StringComparison.OrdinalIgnoreCase))
                    return value;
            }
            return default;
        }
    }
}
