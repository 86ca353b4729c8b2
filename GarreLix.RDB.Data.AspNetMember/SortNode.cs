using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// One step of a sort chain: a sort node bound to the provider that reads its member. The
    /// options that may follow it are its ThenBys; selecting the tail links the chosen steps
    /// through CurrThenBy, from the lead down.
    /// </summary>
    public class SortToken
    {
        private static readonly ListSortDirection[] _directions = new ListSortDirection[] { ListSortDirection.Ascending, ListSortDirection.Descending };

        private SortToken[] _thenBys = null;
        private ListSortDirection _currDir = ListSortDirection.Ascending;
        private string _displayLabel = null;
        private bool _isNodeSelected = false;

        public SortToken()
        {
        }

        public SortToken(QueryGenerator provider, SortNode node, int index)
            : this(provider, node, index, false)
        {
        }

        public SortToken(QueryGenerator provider, SortNode node, int index, bool isBool)
        {
            Provider = provider;
            Node = node;
            node.Provider = provider;
            if (isBool) node.IsBool = true;
            provider.Sorter = this;
            CurrDir = Directions[0];
        }

        /// <summary>
        /// A then-by option: a node that brings no provider of its own shares the provider of the
        /// token before it, so it reads the member path that a reference node set on it.
        /// </summary>
        private SortToken(SortToken prevBy, SortNode node)
        {
            PrevBy = prevBy;
            Node = node;
            Provider = node.Provider != null ? node.Provider : prevBy.Provider;
            node.Provider = Provider;
            CurrDir = Directions[0];
        }

        public string Name
        {
            get { return Node == null ? null : Node.Name; }
        }

        public QueryGenerator Provider { get; private set; }

        public SortNode Node { get; private set; }

        public SortToken PrevBy { get; private set; }

        public SortToken CurrThenBy { get; private set; }

        public bool IsEntityAccess
        {
            get { return Node != null && Node.IsEntityAccess; }
        }

        public ListSortDirection[] Directions
        {
            get { return _directions; }
        }

        public ListSortDirection CurrDir
        {
            get { return _currDir; }
            set
            {
                _currDir = value;
                if (Node != null) Node.Ascending = value == ListSortDirection.Ascending;
            }
        }

        /// <summary>
        /// An entity access has no direction of its own; it sorts in the direction of the step it
        /// leads to.
        /// </summary>
        public bool Ascending
        {
            get
            {
                if (IsEntityAccess && CurrThenBy != null) return CurrThenBy.Ascending;
                return CurrDir == Directions[0];
            }
        }

        public SortToken[] ThenBys
        {
            get
            {
                if (_thenBys == null)
                {
                    List<SortToken> list = new List<SortToken>();
                    if (Node != null)
                    {
                        foreach (SortNode n in Node.ThenBys)
                        {
                            n.PrevBy = Node;
                            list.Add(new SortToken(this, n));
                        }
                    }
                    _thenBys = list.ToArray();
                }
                return _thenBys;
            }
        }

        /// <summary>
        /// This token and the chosen steps after it.
        /// </summary>
        public SortToken[] ForwardPath
        {
            get
            {
                List<SortToken> path = new List<SortToken>();
                for (SortToken t = this; t != null; t = t.CurrThenBy) path.Add(t);
                return path.ToArray();
            }
        }

        public string DisplayLabel
        {
            get
            {
                if (_displayLabel == null && Node != null) return LexicContext.TranslateResource(Node.Name);
                return _displayLabel;
            }
            set { _displayLabel = value; }
        }

        /// <summary>
        /// Readable text of the chain from this token, for example "ID Ascending, Application_Ref.Name Descending".
        /// </summary>
        public string SortExprCode
        {
            get
            {
                List<string> items = new List<string>();
                List<string> refs = new List<string>();
                foreach (SortToken t in ForwardPath)
                {
                    if (t.Node is CurrTableSortBase)
                    {
                        refs.Clear();
                        continue;
                    }
                    if (t.IsEntityAccess)
                    {
                        refs.Add(t.DisplayLabel);
                        continue;
                    }
                    string s = t.DisplayLabel;
                    for (int i = refs.Count - 1; i >= 0; i--) s = string.Format(Resources.StringResources.MemberAccessFmt, refs[i], s);
                    items.Add(s + " " + (t.Ascending ? Resources.StringResources.Ascending : Resources.StringResources.Descending));
                }
                return string.Join(", ", items);
            }
        }

        /// <summary>
        /// Selecting the tail links every step from the lead down to it, on the tokens and on
        /// their nodes.
        /// </summary>
        public bool IsNodeSelected
        {
            get { return _isNodeSelected; }
            set
            {
                _isNodeSelected = value;
                if (!value) return;
                for (SortToken t = this; t.PrevBy != null; t = t.PrevBy)
                {
                    t.PrevBy.CurrThenBy = t;
                    t.PrevBy.Node.CurrThenBy = t.Node;
                    t.PrevBy.Node.Next = t.Node;
                }
            }
        }

        public bool IsEndNode { get; set; }

        /// <summary>
        /// Appends the ORDER BY columns of the chain; the join cursor is reset afterwards so a
        /// following key is qualified by the base table again.
        /// </summary>
        public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
        {
            foreach (SortToken t in ForwardPath) t.Node.ToSql(cntx, rspecs, sqlexpr, joins);
            joins.CurrentRef = null;
            sqlexpr.CurrentPath = "";
            sqlexpr.PathAppended = false;
        }
    }

    /// <summary>
    /// A member to sort on. Concrete nodes build the ordering; the base keeps the flags, the
    /// links of the chosen chain and the options that may follow.
    /// </summary>
    public abstract class SortNode
    {
        protected SortNode[] _thenBys = null;

        protected SortNode()
        {
            IsTopChain = true;
            Ascending = true;
        }

        public abstract string Name { get; }

        public abstract string Property { get; }

        public abstract SortNode Next { get; set; }

        public abstract SortNode CreateNode();

        public abstract void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc);

        public abstract void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc);

        public abstract void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc);

        public abstract void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc);

        public abstract void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins);

        protected abstract void loadOptions();

        public virtual SortNode CreateCopy()
        {
            SortNode node = CreateNode();
            node.IsNullable = IsNullable;
            node.IsNullWrapped = IsNullWrapped;
            node.IsBool = IsBool;
            node.IsItemNamed = IsItemNamed;
            node.IsEntityAccess = IsEntityAccess;
            node.IsTopChain = IsTopChain;
            node.Ascending = Ascending;
            node.Provider = Provider;
            return node;
        }

        public virtual string SetTypeID
        {
            get { return null; }
        }

        /// <summary>
        /// Reads a reference that may be null on a row as a blank entity there, so the members read
        /// through it sort as their default value: a null key (an identity key reads 0, below the
        /// stored keys), first ascending and last descending.
        /// </summary>
        protected static Expression NullSafeRef(Expression target, string member)
        {
            Expression reference = Expression.PropertyOrField(target, member);
            return Expression.Coalesce(reference, Expression.New(reference.Type));
        }

        public QueryGenerator Provider { get; set; }

        public bool Ascending { get; internal set; }

        public bool IsNullable { get; set; }

        public bool IsNullWrapped { get; set; }

        public bool IsBool { get; set; }

        public bool IsItemNamed { get; set; }

        public bool IsEntityAccess { get; set; }

        public bool IsTopChain { get; set; }

        public SortNode PrevBy { get; internal set; }

        public SortNode CurrThenBy { get; internal set; }

        public virtual SortNode[] ThenBys
        {
            get
            {
                if (_thenBys == null)
                {
                    loadOptions();
                    if (_thenBys == null) _thenBys = new SortNode[0];
                }
                return _thenBys;
            }
        }
    }

    /// <summary>
    /// The "this" step that goes back to the query's root table, whose top-level options follow
    /// it.
    /// </summary>
    public abstract class CurrTableSortBase : SortNode
    {
        protected CurrTableSortBase()
        {
        }

        public override SortNode[] ThenBys
        {
            get
            {
                if (_thenBys == null)
                {
                    loadOptions();
                    if (_thenBys == null || _thenBys.Length == 0) _thenBys = rootOptions();
                }
                return _thenBys;
            }
        }

        /// <summary>
        /// The top-level options of the root's table, from the static GetSortOptions of the
        /// repository class that declares the root node.
        /// </summary>
        private SortNode[] rootOptions()
        {
            SortNode root = this;
            while (root.PrevBy != null) root = root.PrevBy;
            MethodInfo options = root == this || root.GetType().DeclaringType == null ? null : root.GetType().DeclaringType.GetMethod("GetSortOptions", BindingFlags.Public | BindingFlags.Static);
            if (options == null) return new SortNode[0];
            return (options.Invoke(null, new object[] { false }) as List<SortToken>).Select(t => t.Node).ToArray();
        }
    }
}
