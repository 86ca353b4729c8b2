/*
 * Defines sort nodes for three string columns of the application set, ID, Name and DisplayName,
 * plus a CurrTableSort node that adds no key itself and hands sorting to the node it holds in
 * Next. Each column node orders a sequence one of two ways. IQueryable sources get an
 * expression-tree key, so the query provider receives an expression. Plain enumerables get a
 * compiled delegate. When the source is already ordered, ThenBy variants are used so earlier keys
 * stay primary. ToSql writes the same key as quoted ORDER BY text. loadOptions gives each column
 * node the other two columns as follow-up sorts, and below the top of a chain it also adds an
 * inherited current-table option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class Application_RepoBase
    {
        #region common SQL query sorter node

        /// <summary>
        /// Sort node on the ID column. Name and Property both return ID. The node is a leaf for
        /// Next, whose setter discards the value.
        /// </summary>
        public class IDSort : SortNode
        {
            public IDSort()
            {
            }

            public IDSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// Unlike the three-flag constructor, which leaves IsBool at its default, this one also
            /// sets IsBool.
            /// </summary>
            public IDSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// Returns an unconfigured IDSort, without the flags the parameterized constructors
            /// set.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new IDSort();
            }

            override public string Name
            {
                get
                {
                    return "ID";
                }
            }

            override public string Property
            {
                get
                {
                    return "ID";
                }
            }

            override public SortNode Next
            {
                get
                {
                    return null;
                }
                set { }
            }

            /// <summary>
            /// Applies this node's key, then recurses into the chosen follow-up sort only if this
            /// step succeeded. A chain of ID then Name on an unordered sequence therefore gives
            /// OrderBy(ID) followed by ThenBy(Name).
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                if (node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Asc, when given, overrides the node's Ascending setting for this call only.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                // Reuses a parameter already stored on Provider, such as one set by the other
                // Append overload; a new parameter d is created only when none is stored.
                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                // With an Accessor set, ID is read as a member of that expression instead of d.
                // The lambda's parameter is still d, so Accessor must be built on that same
                // parameter for the lambda to compile.
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "ID") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "ID") as Expression;

                // The cast to Func<T, string> requires ID to be a string member. The compiled
                // delegate is built in every case but is used only by the enumerable branches.
                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, string>>;
                var compiledCond = pred.Compile();
                // IOrderedQueryable is tested before IQueryable, and IOrderedEnumerable before the
                // plain case, because the ordered interfaces derive from the unordered ones.
                // Testing the other way round would call OrderBy and discard earlier keys.
                if (Enum is IOrderedQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(pred);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(compiledCond);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(compiledCond);
                }
                else
                {
                    if (localAsc)
                        Enum = Enum.OrderBy(compiledCond);
                    else
                        Enum = Enum.OrderByDescending(compiledCond);
                }
            }

            /// <summary>
            /// Overload used when the key comes from an outer expression: ID is read from cac, the
            /// lambda is over p, and p is stored on Provider so a later Append through this
            /// provider reuses it.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "ID") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { p }) as Expression<Func<T, string>>;
                var compiledCond = pred.Compile();
                if (Enum is IOrderedQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(pred);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(compiledCond);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(compiledCond);
                }
                else
                {
                    if (localAsc)
                        Enum = Enum.OrderBy(compiledCond);
                    else
                        Enum = Enum.OrderByDescending(compiledCond);
                }
            }

            /// <summary>
            /// Appends this key to the ORDER BY text, with ', ' before it when earlier keys exist.
            /// Without an appended path, the column is qualified by mapSchema's result and the
            /// quoted Applications table; no separator is added between mapSchema's result and the
            /// table name. With PathAppended, CurrentPath is the prefix instead. The direction
            /// comes from Ascending, not from any Asc passed to Append.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "Applications" + rspecs._erq
                                    + "." + rspecs._elq + "ID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "ID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Gives this node Name and DisplayName as follow-up sorts. Below the top of a chain,
            /// those options are marked non-top, and the first current-table option among the
            /// previous node's ThenBys is also offered here.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new NameSort(false, false, false, false),
                    new DisplayNameSort(true, false, false, false),
                    }
                );

                if (!IsTopChain)
                {
                    foreach (SortNode o in optns)
                    {
                        o.IsTopChain = false;
                    }
                    if (PrevBy != null)
                    {
                        foreach (SortNode o in PrevBy.ThenBys)
                        {
                            if (o is CurrTableSortBase)
                            {
                                optns.Add(o);
                                break;
                            }
                        }
                    }
                }
                // _thenBys is replaced on every call, so options from an earlier load are not
                // kept.
                _thenBys = optns.ToArray();
            }
        }

        /// <summary>
        /// Sort node on the Name column. It mirrors IDSort: the same flag constructors, a leaf
        /// Next, and the same choice between queryable and enumerable ordering; only the member
        /// read differs.
        /// </summary>
        public class NameSort : SortNode
        {
            public NameSort()
            {
            }

            public NameSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            public NameSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new NameSort();
            }

            override public string Name
            {
                get
                {
                    return "Name";
                }
            }

            override public string Property
            {
                get
                {
                    return "Name";
                }
            }

            override public SortNode Next
            {
                get
                {
                    return null;
                }
                set { }
            }

            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                // Name then ID on an IQueryable gives OrderBy(d => d.Name) followed by ThenBy(d =>
                // d.ID), one sort with Name primary.
                Append(ref Enum, out node, out Suc);
                if (node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                // A Provider.p left by an earlier Append through the same provider is picked up
                // here, so this lambda shares that parameter.
                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "Name") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "Name") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, string>>;
                var compiledCond = pred.Compile();
                if (Enum is IOrderedQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(pred);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(compiledCond);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(compiledCond);
                }
                else
                {
                    if (localAsc)
                        Enum = Enum.OrderBy(compiledCond);
                    else
                        Enum = Enum.OrderByDescending(compiledCond);
                }
            }

            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                // Storing p is a side effect: the other Append overload on this node reads
                // Provider.p afterwards.
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "Name") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { p }) as Expression<Func<T, string>>;
                var compiledCond = pred.Compile();
                if (Enum is IOrderedQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(pred);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(compiledCond);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(compiledCond);
                }
                else
                {
                    if (localAsc)
                        Enum = Enum.OrderBy(compiledCond);
                    else
                        Enum = Enum.OrderByDescending(compiledCond);
                }
            }

            /// <summary>
            /// For example, after an earlier ID key and with Ascending false, this adds ', ', the
            /// schema prefix, the quoted Applications table, '.', the quoted Name column and '
            /// DESC'.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "Applications" + rspecs._erq
                                    + "." + rspecs._elq + "Name" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "Name" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Offers ID and DisplayName as follow-ups but never Name, so the Name column is not
            /// offered as its own direct follow-up.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new IDSort(false, false, false, false),
                    new DisplayNameSort(true, false, false, false),
                    }
                );

                if (!IsTopChain)
                {
                    foreach (SortNode o in optns)
                    {
                        o.IsTopChain = false;
                    }
                    if (PrevBy != null)
                    {
                        foreach (SortNode o in PrevBy.ThenBys)
                        {
                            if (o is CurrTableSortBase)
                            {
                                optns.Add(o);
                                break;
                            }
                        }
                    }
                }
                _thenBys = optns.ToArray();
            }
        }

        /// <summary>
        /// Sort node on the DisplayName column, built like IDSort and NameSort.
        /// </summary>
        public class DisplayNameSort : SortNode
        {
            public DisplayNameSort()
            {
            }

            public DisplayNameSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            public DisplayNameSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new DisplayNameSort();
            }

            override public string Name
            {
                get
                {
                    return "DisplayName";
                }
            }

            override public string Property
            {
                get
                {
                    return "DisplayName";
                }
            }

            override public SortNode Next
            {
                get
                {
                    return null;
                }
                set { }
            }

            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                if (node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                // The member read here is DisplayName, cast to a string key like the other
                // columns.
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "DisplayName") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "DisplayName") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, string>>;
                var compiledCond = pred.Compile();
                if (Enum is IOrderedQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(pred);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(compiledCond);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(compiledCond);
                }
                else
                {
                    if (localAsc)
                        Enum = Enum.OrderBy(compiledCond);
                    else
                        Enum = Enum.OrderByDescending(compiledCond);
                }
            }

            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "DisplayName") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { p }) as Expression<Func<T, string>>;
                var compiledCond = pred.Compile();
                if (Enum is IOrderedQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(pred);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(compiledCond);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(compiledCond);
                }
                else
                {
                    if (localAsc)
                        Enum = Enum.OrderBy(compiledCond);
                    else
                        Enum = Enum.OrderByDescending(compiledCond);
                }
            }

            /// <summary>
            /// Writes the DisplayName key in the same form. When PathAppended is true, only the
            /// quoted column name is appended after CurrentPath.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "Applications" + rspecs._erq
                                    + "." + rspecs._elq + "DisplayName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "DisplayName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Follow-up choices are ID and Name. The same top-of-chain rule as the other nodes
            /// decides whether a current-table option is inherited.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new IDSort(false, false, false, false),
                    new NameSort(false, false, false, false),
                    }
                );

                if (!IsTopChain)
                {
                    foreach (SortNode o in optns)
                    {
                        o.IsTopChain = false;
                    }
                    if (PrevBy != null)
                    {
                        foreach (SortNode o in PrevBy.ThenBys)
                        {
                            if (o is CurrTableSortBase)
                            {
                                optns.Add(o);
                                break;
                            }
                        }
                    }
                }
                _thenBys = optns.ToArray();
            }
        }

        /// <summary>
        /// Current-table node: it adds no key itself, forwards ordering to the node in Next, and
        /// resets the SQL path so later column keys are again qualified by schema and table.
        /// </summary>
        public class CurrTableSort : CurrTableSortBase
        {
            override public string SetTypeID
            {
                get
                {
                    // Reports Application_SetDS as this node's set type id.
                    return "Application_SetDS";
                }
            }

            /// <summary>
            /// Node that ordering is handed to; while it is null, Append leaves the sequence
            /// unchanged and reports success.
            /// </summary>
            private SortNode _next = null;

            public CurrTableSort()
            {
                // Flags this node as entity access at construction.
                IsEntityAccess = true;
            }

            override public string Name
            {
                get
                {
                    return "CurrentTable";
                }
            }

            override public string Property
            {
                get
                {
                    return "CurrentTable";
                }
            }

            override public SortNode Next
            {
                get
                {
                    return _next;
                }
                set
                {
                    _next = value;
                }
            }

            override public SortNode CreateNode()
            {
                return new CurrTableSort();
            }

            override public void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                // next is null whenever Next is unset, hence the extra null check before
                // recursing.
                if (node != null && node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            override public void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Copies this node's parameter to Next's provider and clears Next's Accessor, so Next
            /// reads its column directly from the parameter.
            /// </summary>
            override public void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Next.Provider.p = Provider.p;
                    Next.Provider.Accessor = null;
                    Next.Append<T>(ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Same hand-off, with p supplied by the caller. cac is not used, so the delegated key
            /// is read directly from p.
            /// </summary>
            override public void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Next.Provider.p = p;
                    Next.Provider.Accessor = null;
                    Next.Append<T>(ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Clears the current join reference and path and writes no ORDER BY text, so following
            /// column keys use the schema and table prefix again.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                joins.CurrentRef = null;
                sqlexpr.CurrentPath = "";
                sqlexpr.PathAppended = false;
            }

            /// <summary>
            /// A current-table node offers no follow-up sorts of its own.
            /// </summary>
            protected override void loadOptions()
            {
            }
        }

        #endregion
    }
}
