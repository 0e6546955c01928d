using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;

namespace EvveVex.SmartDeployment.Engine.Model
{
    /// <summary>
    /// Which actions each step runs, in the order they run: a list of (step, action) pairs. An
    /// action may be mapped to several steps; a mapped container only marks a place in the map.
    /// <para>
    /// As text (a meta's map section, and the stored map): a step key alone on a line at depth 0,
    /// then, at depth 1, the action references of that step separated by blanks. A reference is
    /// an action key, or a key followed by references in parentheses, which stand for keys below
    /// it: <c>Server^Setup(Install Reboot)</c> is <c>Server^Setup^Install</c> and
    /// <c>Server^Setup^Reboot</c>; parentheses alone take the keys as they are. In a key, '\'
    /// escapes the next character. Stored, the map ends with the line ".".
    /// </para>
    /// </summary>
    public class StepActionMap : List<Tuple<NTree<Step>, NTree<Action>>>, IStorableContainer
    {
        private readonly Func<NTree<Step>> _steps;
        private readonly Func<NTree<Action>> _actions;

        public StepActionMap(Func<NTree<Step>> steps, Func<NTree<Action>> actions)
        {
            _steps = steps;
            _actions = actions;
        }

        public List<NTree<Action>> GetActions(NTree<Step> step)
        {
            return GetActions(new[] { step });
        }

        public List<NTree<Action>> GetActions(IEnumerable<NTree<Step>> steps)
        {
            var set = new HashSet<NTree<Step>>(steps);
            return this.Where(tuple => set.Contains(tuple.Item1)).Select(tuple => tuple.Item2).ToList();
        }

        public List<NTree<Step>> GetSteps(NTree<Action> action)
        {
            return this.Where(tuple => tuple.Item2 == action).Select(tuple => tuple.Item1).ToList();
        }

        #region Text

        /// <summary>
        /// Adds the pairs that map lines give.
        /// </summary>
        public void AddLines(IEnumerable<string> lines)
        {
            NTree<Step> step = null;
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                if (Parser.GetDepth(line) == 0)
                {
                    step = _steps().FindByNameKey(UnescapeKey(line));
                    continue;
                }
                if (step == null)
                    throw new FormatException($"The map line '{line.Trim()}' has no step before it.");
                var index = 0;
                foreach (var key in ParseReferences(line, ref index, string.Empty, false))
                    Add(Tuple.Create(step, _actions().FindByNameKey(key)));
            }
        }

        private static List<string> ParseReferences(string text, ref int index, string prefix, bool inGroup)
        {
            var keys = new List<string>();
            while (true)
            {
                while (index < text.Length && char.IsWhiteSpace(text[index]))
                    index++;
                if (index >= text.Length)
                {
                    if (inGroup)
                        throw new FormatException($"A '(' in the map line '{text.Trim()}' is not closed.");
                    return keys;
                }
                if (text[index] == ')')
                {
                    if (!inGroup)
                        throw new FormatException($"A ')' in the map line '{text.Trim()}' has no '('.");
                    index++;
                    return keys;
                }

                var token = new StringBuilder();
                while (index < text.Length && !char.IsWhiteSpace(text[index]) && text[index] != '(' && text[index] != ')')
                {
                    if (text[index] == '\\' && index + 1 < text.Length)
                        index++;
                    token.Append(text[index++]);
                }
                var key = token.Length == 0 ? prefix : prefix.Length == 0 ? token.ToString() : prefix + NTree<Action>.KeySeparator + token;
                if (index < text.Length && text[index] == '(')
                {
                    index++;
                    keys.AddRange(ParseReferences(text, ref index, key.TrimEnd(NTree<Action>.KeySeparator), true));
                }
                else
                    keys.Add(key);
            }
        }

        private static string EscapeKey(string key)
        {
            var escaped = new StringBuilder();
            foreach (var c in key)
            {
                if (c == '\\' || c == '(' || c == ')' || char.IsWhiteSpace(c))
                    escaped.Append('\\');
                escaped.Append(c);
            }
            return escaped.ToString();
        }

        private static string UnescapeKey(string text)
        {
            var index = 0;
            var key = new StringBuilder();
            while (index < text.Length)
            {
                if (text[index] == '\\' && index + 1 < text.Length)
                    index++;
                key.Append(text[index++]);
            }
            return key.ToString();
        }

        public void StoreContainer(StringBuilder storage)
        {
            for (var i = 0; i < Count; i++)
            {
                var step = this[i].Item1;
                storage.Append(EscapeKey(step.NameKey)).Append('\n').Append(Parser.Indent);
                var references = new List<string>();
                for (; i < Count && this[i].Item1 == step; i++)
                    references.Add(EscapeKey(this[i].Item2.NameKey));
                i--;
                storage.Append(string.Join(" ", references)).Append('\n');
            }
            storage.Append(StorableContainer.EndLine).Append('\n');
        }

        public void RestoreContainer(StringReader reader)
        {
            var lines = new List<string>();
            string line;
            while ((line = reader.ReadLine()) != StorableContainer.EndLine)
                lines.Add(line ?? throw new FormatException("The stored map ends before its end line."));
            Clear();
            AddLines(lines);
        }

        public void Default()
        {
        }

        #endregion Text
    }
}
