using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EvveVex.SmartDeployment.Engine.Common.Collections
{
    /// <summary>
    /// An ordered tree of named nodes. A node is found by its NameKey: the names from the node
    /// under the root down to it, joined by '^' (the root itself has the empty key). Enumerating a
    /// node gives all the nodes below it in pre-order; AllNodes gives the node itself first.
    /// Comparing two nodes compares their places in the pre-order walk of their tree.
    /// <para>
    /// Stored, a tree is the line ".", a line a node below the root in pre-order (depth many tabs,
    /// then the node line: the name, then the fields of its data as <c>|name=value</c>, a '|' or
    /// '\' inside escaped with '\'), and the line "." again. A field without '=' is a flag set to
    /// True; the field Kind chooses the data's class (StorableItem.OfKind).
    /// </para>
    /// </summary>
    public class NTree<T> : IEnumerable<NTree<T>>, IStorableContainer
        where T : StorableItem, new()
    {
        public const char KeySeparator = '^';
        public const string KindField = "Kind";
        private const char FieldSeparator = '|';

        private readonly List<NTree<T>> _children = new List<NTree<T>>();
        private string _name;

        public NTree(T data)
        {
            Data = data;
            _name = (data as INamedItem)?.Name;
        }

        public T Data { get; private set; }

        public NTree<T> Parent { get; private set; }

        public List<NTree<T>> Children => _children;

        public bool IsRoot => Parent == null;

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                if (Data is INamedItem named)
                    named.Name = value;
            }
        }

        public string NameKey => IsRoot ? string.Empty : Parent.IsRoot ? Name : Parent.NameKey + KeySeparator + Name;

        public NTree<T> Root => IsRoot ? this : Parent.Root;

        /// <summary>
        /// The 1-based positions from the root (which is 1) down to this node.
        /// </summary>
        public IList<int> Path
        {
            get
            {
                var path = IsRoot ? new List<int>() : (List<int>)Parent.Path;
                path.Add(IsRoot ? 1 : Parent._children.IndexOf(this) + 1);
                return path;
            }
        }

        /// <summary>
        /// This node and all the nodes below it, in pre-order.
        /// </summary>
        public IEnumerable<NTree<T>> AllNodes
        {
            get
            {
                yield return this;
                foreach (var child in _children.ToList())
                    foreach (var node in child.AllNodes)
                        yield return node;
            }
        }

        public NTree<T> this[string nameKey] => FindByNameKey(nameKey);

        public NTree<T> FindByNameKey(string nameKey)
        {
            return TryFindByNameKey(nameKey) ?? throw new KeyNotFoundException($"No node has the key '{nameKey}'.");
        }

        public NTree<T> TryFindByNameKey(string nameKey)
        {
            return AllNodes.FirstOrDefault(node => node.NameKey == nameKey);
        }

        #region Adding

        public NTree<T> AddChild(T data) => Insert(_children.Count, data);

        public NTree<T> AddChildFirst(T data) => Insert(0, data);

        public NTree<T> AddChildAfter(NTree<T> sibling, T data) => Insert(IndexOfChild(sibling) + 1, data);

        public NTree<T> AddChildBefore(NTree<T> sibling, T data) => Insert(IndexOfChild(sibling), data);

        /// <summary>
        /// Adds a child for data that has no name of its own: the node gets a new unique name.
        /// </summary>
        public NTree<T> AddChildOperation(T data) => Named(AddChild(data));

        public NTree<T> AddChildOperationBefore(NTree<T> sibling, T data) => Named(AddChildBefore(sibling, data));

        private static NTree<T> Named(NTree<T> node)
        {
            if (string.IsNullOrEmpty(node.Name))
                node.Name = Guid.NewGuid().ToString("N");
            return node;
        }

        private int IndexOfChild(NTree<T> sibling)
        {
            var index = _children.IndexOf(sibling);
            if (index < 0)
                throw new ArgumentException($"'{sibling?.NameKey}' is not a child of '{NameKey}'.", nameof(sibling));
            return index;
        }

        private NTree<T> Insert(int index, T data)
        {
            var node = new NTree<T>(data) { Parent = this };
            _children.Insert(index, node);
            return node;
        }

        #endregion Adding

        #region Walking

        public void Traverse(Action<NTree<T>> visit)
        {
            foreach (var node in AllNodes.ToList())
                visit(node);
        }

        /// <summary>
        /// The first node after the given one, in pre-order, that the predicate accepts (any, when
        /// it is null); null when there is none.
        /// </summary>
        public NTree<T> Next(NTree<T> node, Func<NTree<T>, bool> predicate)
        {
            return this.SkipWhile(n => n != node).Skip(1).FirstOrDefault(n => predicate == null || predicate(n));
        }

        /// <summary>
        /// The last node before the given one, in pre-order, that the predicate accepts; null when
        /// there is none. The root is never returned.
        /// </summary>
        public NTree<T> Previous(NTree<T> node, Func<NTree<T>, bool> predicate)
        {
            return this.TakeWhile(n => n != node).LastOrDefault(n => predicate == null || predicate(n));
        }

        /// <summary>
        /// The given node and the nodes before it, back to (not including) the nearest earlier node
        /// that the predicate accepts, oldest first.
        /// </summary>
        public List<NTree<T>> PreviousUntil(NTree<T> node, Func<NTree<T>, bool> stop)
        {
            var before = this.TakeWhile(n => n != node).ToList();
            var start = before.FindLastIndex(n => stop(n)) + 1;
            var result = before.GetRange(start, before.Count - start);
            result.Add(node);
            return result;
        }

        public IEnumerator<NTree<T>> GetEnumerator() => AllNodes.Skip(1).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static int Compare(NTree<T> left, NTree<T> right)
        {
            var nodes = left.Root.AllNodes.ToList();
            return nodes.IndexOf(left).CompareTo(nodes.IndexOf(right));
        }

        public static bool operator <(NTree<T> left, NTree<T> right) => left != null && right != null && Compare(left, right) < 0;

        public static bool operator >(NTree<T> left, NTree<T> right) => left != null && right != null && Compare(left, right) > 0;

        public static bool operator <=(NTree<T> left, NTree<T> right) => left != null && right != null && Compare(left, right) <= 0;

        public static bool operator >=(NTree<T> left, NTree<T> right) => left != null && right != null && Compare(left, right) >= 0;

        public override string ToString() => NameKey;

        #endregion Walking

        #region Storing

        public void StoreContainer(StringBuilder storage)
        {
            storage.Append(StorableContainer.EndLine).Append('\n');
            foreach (var node in this)
            {
                storage.Append(Parser.Indent, node.Path.Count - Path.Count).Append(node.GetLine()).Append('\n');
            }
            storage.Append(StorableContainer.EndLine).Append('\n');
        }

        /// <summary>
        /// Replaces the nodes below this one with the stored ones. A stored node whose key names a
        /// node already here keeps that node's data (and so whatever is bound to it) and takes the
        /// stored values.
        /// </summary>
        public void RestoreContainer(StringReader reader)
        {
            var line = reader.ReadLine();
            if (line != StorableContainer.EndLine)
                throw new FormatException("A stored tree starts with the line \".\".");
            var lines = new List<string>();
            while ((line = reader.ReadLine()) != StorableContainer.EndLine)
                lines.Add(line ?? throw new FormatException("The stored tree ends before its end line."));

            var existing = new Dictionary<string, T>();
            foreach (var node in this)
                existing[node.NameKey] = node.Data;
            _children.Clear();
            AddLines(lines, existing);
        }

        public void Default()
        {
        }

        /// <summary>
        /// Adds the nodes of tree lines (depth 1 for the children of this node) below this one. A
        /// line whose key names a node that is already here restores into that node instead.
        /// </summary>
        public void AddLines(IEnumerable<string> lines, IDictionary<string, T> reuse = null)
        {
            var parents = new List<NTree<T>> { this };
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var depth = Parser.GetDepth(line);
                if (depth < 1 || depth > parents.Count)
                    throw new FormatException($"The line '{line.Trim()}' is at depth {depth} where depth 1 to {parents.Count} is allowed.");
                var parent = parents[depth - 1];
                var node = parent.AddLine(line.Substring(depth), reuse);
                parents.RemoveRange(depth, parents.Count - depth);
                parents.Add(node);
            }
        }

        private NTree<T> AddLine(string line, IDictionary<string, T> reuse)
        {
            var fields = SplitFields(line);
            var name = StorableItem.Unescape(fields[0]);
            var pairs = fields.Skip(1).Select(field =>
            {
                var ok = StorableItem.TryParsePair(field, out var fieldName, out var rawValue);
                return new KeyValuePair<string, string>(ok ? fieldName : field, ok ? rawValue : bool.TrueString);
            }).ToList();

            var key = IsRoot ? name : NameKey + KeySeparator + name;
            var node = _children.FirstOrDefault(child => child.Name == name);
            if (node == null)
            {
                T data = null;
                reuse?.TryGetValue(key, out data);
                if (data == null)
                {
                    var kind = pairs.Where(pair => pair.Key == KindField).Select(pair => pair.Value).LastOrDefault();
                    data = (T)new T().OfKind(kind);
                }
                node = AddChild(data);
            }
            node.Name = name;
            foreach (var pair in pairs.Where(pair => pair.Key != KindField))
                node.Data.Restore(pair.Key, pair.Value);
            return node;
        }

        private string GetLine()
        {
            var line = new StringBuilder(EscapeField(StorableItem.Escape(Name ?? string.Empty)));
            foreach (var pair in Parser.GetLines(StorableItem.GetPairs(Data)).Where(pair => pair.Length > 0))
                line.Append(FieldSeparator).Append(EscapeField(pair));
            return line.ToString();
        }

        private static string EscapeField(string text) => text.Replace(FieldSeparator.ToString(), @"\" + FieldSeparator);

        /// <summary>
        /// Splits a node line at each '|' that no '\' escapes; the escapes stay in the fields.
        /// </summary>
        private static List<string> SplitFields(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '\\' && i + 1 < line.Length)
                {
                    if (line[i + 1] != FieldSeparator)
                        field.Append('\\');
                    field.Append(line[++i]);
                }
                else if (line[i] == FieldSeparator)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                    field.Append(line[i]);
            }
            fields.Add(field.ToString());
            return fields;
        }

        #endregion Storing
    }
}
