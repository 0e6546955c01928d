using System;
using System.Collections.Generic;
using System.Linq;

namespace EvveVex.Integrations.Common.Pattern
{
    /// <summary>
    /// Something that carries a tag.
    /// </summary>
    public interface ITagged<T>
    {
        T Tag { get; set; }
    }

    /// <summary>
    /// A string tag that holds several values: FormatTag joins them with ';', TagData gives them
    /// back, and NamedTagData the values written as name=value.
    /// </summary>
    public static class TaggedExtensions
    {
        public const char Separator = ';';

        public static void FormatTag(this ITagged<string> tagged, params string[] values)
        {
            tagged.Tag = string.Join(Separator.ToString(), values);
        }

        public static string[] TagData(this ITagged<string> tagged)
        {
            return (tagged.Tag ?? string.Empty).Split(Separator);
        }

        public static IDictionary<string, string> NamedTagData(this ITagged<string> tagged)
        {
            return tagged.TagData()
                .Select(value => value.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
        }
    }
}
