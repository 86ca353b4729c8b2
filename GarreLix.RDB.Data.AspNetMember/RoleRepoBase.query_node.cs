/*
 * Defines the sort nodes for Role columns and references; they order a sequence in memory or
 * through a query provider, and they write ORDER BY text for SQL. A column node (ID, RoleName,
 * DisplayName, ApplicationID, ParentID) builds a lambda that reads its column from the parameter,
 * or from the Accessor a reference node left on its Provider. It then applies OrderBy or ThenBy in
 * the chosen direction, and UpdateQuery passes control on to CurrThenBy. Reference nodes
 * (Application_Ref, UpperRef) sort nothing themselves: they extend the member path, hand it to
 * Next, and in ToSql record a join in the SetRefTree so later columns use its alias path.
 * CurrTableSort sends the chain back to the root Role, and loadOptions fills each node's ThenBys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class RoleRepoBase
    {
        #region common SQL query sorter node

        /// <summary>
        /// Sort node for the int ID column. It is a top option and also a follow-on option of every
        /// other column node in this file.
        /// </summary>
        public class IDSort : SortNode
        {
            public IDSort()
            {
            }

            /// <summary>
            /// The flags are stored on the base SortNode; GetSortOptions passes false for all three
            /// here.
            /// </summary>
            public IDSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// Four-flag form used by the sibling nodes' loadOptions, which also set IsBool.
            /// </summary>
            public IDSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// Returns a bare node with default flags.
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

            /// <summary>
            /// Column nodes end a member path, so Next is always null and assignments to it are
            /// dropped.
            /// </summary>
            override public SortNode Next
            {
                get
                {
                    return null;
                }
                set { }
            }

            /// <summary>
            /// Applies this node's order first. Then, if that worked and a follow-on node is
            /// chosen, CurrThenBy adds its own key after it, giving OrderBy(...).ThenBy(...).
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                if (node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            /// <summary>
            /// A null direction makes Append fall back to the node's Ascending.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Adds ordering by ID; Asc, when given, overrides Ascending. next is always this node,
            /// so the caller continues from its CurrThenBy.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                // Reuses the provider's parameter when a reference node or earlier call has set
                // one, so every lambda in one chain shares the same parameter.
                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                // With an Accessor set by a reference node, ID is read off that path, for example
                // d.UpperRef.ID. The lambda still takes the root d, so roles are ordered by the
                // referenced entity's ID.
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "ID") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "ID") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, int>>;
                var compiledCond = pred.Compile();
                // IOrderedQueryable is tested before IQueryable because every ordered queryable is
                // also a queryable; taking the IQueryable branch first would call OrderBy and drop
                // the earlier keys. Queryables get the expression tree so their provider can
                // translate it, and in-memory sequences get the compiled delegate.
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
                    // Unordered in-memory sequence: ID becomes its first key.
                    if (localAsc)
                        Enum = Enum.OrderBy(compiledCond);
                    else
                        Enum = Enum.OrderByDescending(compiledCond);
                }
            }

            /// <summary>
            /// Form used by a reference node. p is the root parameter and cac the member path built
            /// so far, such as d.Application_Ref; the column is read from cac, and p is stored on
            /// the Provider for later calls.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "ID") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { p }) as Expression<Func<T, int>>;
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
            /// Appends ID with ASC or DESC, chosen only by Ascending. With no reference step before
            /// it, the column is qualified by the mapped dbo schema and the Roles table in the
            /// quote strings of rspecs. After a reference step, sqlexpr.CurrentPath from that
            /// step's ToSql is the qualifier.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // A comma separates this key from earlier ones; an empty OrderExpr gets no leading
                // separator.
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "Roles" + rspecs._erq
                                    + "." + rspecs._elq + "ID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "ID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// The follow-on choices are the other four columns and the two references; ID is not
            /// offered after itself.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new RoleNameSort(false, false, false, false),
                    new DisplayNameSort(true, false, false, false),
                    new ApplicationIDSort(false, false, false, false),
                    new ParentIDSort(true, false, false, false),
                    }
                );
                optns.AddRange(new SortNode[] { new Application_RefSort(false, false, false), new UpperRefSort(true, false, false) });

                // Below the top of a chain, every option is marked as such. The first
                // current-table option among the previous node's ThenBys is added too, so the
                // chain can switch back to the root Role.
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
        /// Sort node for the string RoleName column; it is created with nullable false everywhere
        /// in this file.
        /// </summary>
        public class RoleNameSort : SortNode
        {
            public RoleNameSort()
            {
            }

            /// <summary>
            /// Three-flag form, the one GetSortOptions uses for RoleName.
            /// </summary>
            public RoleNameSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            public RoleNameSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new RoleNameSort();
            }

            override public string Name
            {
                get
                {
                    return "RoleName";
                }
            }

            override public string Property
            {
                get
                {
                    return "RoleName";
                }
            }

            /// <summary>
            /// Like every column node here, RoleName has no Next, so a path cannot continue through
            /// it.
            /// </summary>
            override public SortNode Next
            {
                get
                {
                    return null;
                }
                set { }
            }

            /// <summary>
            /// The chain continues only if this Append succeeded; Suc then reflects the last node
            /// reached.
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
            /// Same steps as IDSort.Append, with RoleName as the key; Asc from the caller takes
            /// precedence over the node's Ascending.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "RoleName") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "RoleName") as Expression;

                // Typed as Func<T, string>, which matches the inferred delegate only while
                // RoleName is a string member of T.
                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, string>>;
                var compiledCond = pred.Compile();
                // Example: a plain List<Role> reaches the last branch and is ordered with OrderBy.
                // A second key applied to that result meets an IOrderedEnumerable and gets ThenBy.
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
            /// Provider.p is replaced by the caller's p here, so later Append calls on this node
            /// build over that same parameter.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "RoleName") as Expression;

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
            /// Example: with OrderExpr holding one key and Ascending false, no path set, the text
            /// gains ", ", the mapped schema, the quoted Roles table, ".", the quoted RoleName and
            /// " DESC".
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "Roles" + rspecs._erq
                                    + "." + rspecs._elq + "RoleName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "RoleName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// RoleName leaves itself out; ID, the other columns and both references are offered.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new IDSort(false, false, false, false),
                    new DisplayNameSort(true, false, false, false),
                    new ApplicationIDSort(false, false, false, false),
                    new ParentIDSort(true, false, false, false),
                    }
                );
                optns.AddRange(new SortNode[] { new Application_RefSort(false, false, false), new UpperRefSort(true, false, false) });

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
        /// Sort node for DisplayName, a string column that GetSortOptions and the sibling nodes
        /// create with nullable true.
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

            /// <summary>
            /// Same ordering steps as the other column nodes. For an in-memory sequence,
            /// Comparer&lt;string&gt;.Default puts null DisplayName values first when ascending.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "DisplayName") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "DisplayName") as Expression;

                // The body is a string, so the cast targets Func<T, string>.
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

            /// <summary>
            /// Continuation form after a reference step: the DisplayName of the entity at cac is
            /// the key, for example d.UpperRef.DisplayName.
            /// </summary>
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
            /// Emits the DisplayName key in the same two qualified forms; where nulls sort in SQL
            /// is left to the database.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "Roles" + rspecs._erq
                                    + "." + rspecs._elq + "DisplayName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "DisplayName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// The choices after DisplayName are ID, RoleName, ApplicationID, ParentID and the two
            /// references.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new IDSort(false, false, false, false),
                    new RoleNameSort(false, false, false, false),
                    new ApplicationIDSort(false, false, false, false),
                    new ParentIDSort(true, false, false, false),
                    }
                );
                optns.AddRange(new SortNode[] { new Application_RefSort(false, false, false), new UpperRefSort(true, false, false) });

                // Below the top, IsTopChain is cleared on each new option, and the previous node's
                // current-table choice, if it has one, is appended last.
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
        /// Sort node for ApplicationID, read as a string; it is the Roles column that
        /// Application_RefSort joins on.
        /// </summary>
        public class ApplicationIDSort : SortNode
        {
            public ApplicationIDSort()
            {
            }

            public ApplicationIDSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            public ApplicationIDSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new ApplicationIDSort();
            }

            override public string Name
            {
                get
                {
                    return "ApplicationID";
                }
            }

            override public string Property
            {
                get
                {
                    return "ApplicationID";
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

            /// <summary>
            /// Builds an ApplicationID key over d, or over the reference path in Provider.Accessor
            /// when a reference step came first.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "ApplicationID") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "ApplicationID") as Expression;

                // The cast targets Func<T, string>, so ApplicationID must be a string member for
                // pred to be non-null.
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

            /// <summary>
            /// Continuation form: keys on cac.ApplicationID, such as the parent role's
            /// ApplicationID after an UpperRef step.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "ApplicationID") as Expression;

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
            /// Emits the ApplicationID key qualified by Roles or by the current join path.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "Roles" + rspecs._erq
                                    + "." + rspecs._elq + "ApplicationID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "ApplicationID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// The choices after ApplicationID are the other four columns and both references.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new IDSort(false, false, false, false),
                    new RoleNameSort(false, false, false, false),
                    new DisplayNameSort(true, false, false, false),
                    new ParentIDSort(true, false, false, false),
                    }
                );
                optns.AddRange(new SortNode[] { new Application_RefSort(false, false, false), new UpperRefSort(true, false, false) });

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
        /// Sort node for the nullable int ParentID column, the key UpperRefSort joins on; it is
        /// built with nullable true.
        /// </summary>
        public class ParentIDSort : SortNode
        {
            public ParentIDSort()
            {
            }

            public ParentIDSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            public ParentIDSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new ParentIDSort();
            }

            override public string Name
            {
                get
                {
                    return "ParentID";
                }
            }

            override public string Property
            {
                get
                {
                    return "ParentID";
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

            /// <summary>
            /// Same ordering steps as the other column nodes, keyed on ParentID.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "ParentID") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "ParentID") as Expression;

                // The body is int?, so the cast targets Func<T, int?>; an int member here would
                // leave pred null.
                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, int?>>;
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
                    // For in-memory sequences, Comparer<int?>.Default puts null ParentID values
                    // first when ascending and last when descending.
                    if (localAsc)
                        Enum = Enum.OrderBy(compiledCond);
                    else
                        Enum = Enum.OrderByDescending(compiledCond);
                }
            }

            /// <summary>
            /// Continuation form: keys on ParentID of the entity at cac.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "ParentID") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { p }) as Expression<Func<T, int?>>;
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
            /// Emits the ParentID key, qualified by the Roles table or by the join alias path.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "Roles" + rspecs._erq
                                    + "." + rspecs._elq + "ParentID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "ParentID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// The choices after ParentID are the other four columns and both references.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new IDSort(false, false, false, false),
                    new RoleNameSort(false, false, false, false),
                    new DisplayNameSort(true, false, false, false),
                    new ApplicationIDSort(false, false, false, false),
                    }
                );
                optns.AddRange(new SortNode[] { new Application_RefSort(false, false, false), new UpperRefSort(true, false, false) });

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
        /// Reference step from a Role to its Application_. It orders nothing itself; the node
        /// chosen after it, Next, sorts by a member of the referenced Application_.
        /// </summary>
        public class Application_RefSort : SortNode
        {
            /// <summary>
            /// IsEntityAccess marks it as a reference for NextSorters and GetEntityProperty, and it
            /// is never the top of a chain.
            /// </summary>
            public Application_RefSort()
            {
                IsEntityAccess = true;
                IsTopChain = false;
            }

            public Application_RefSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsEntityAccess = true;
                IsItemNamed = isnamed;
                IsTopChain = false;
            }

            public override SortNode CreateNode()
            {
                return new Application_RefSort();
            }

            override public string Name
            {
                get
                {
                    return "Application_Ref";
                }
            }

            override public string Property
            {
                get
                {
                    return "Application_Ref";
                }
            }

            /// <summary>
            /// The node that follows this reference; while it is null, Append does nothing and
            /// reports success.
            /// </summary>
            private SortNode _next = null;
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

            /// <summary>
            /// Append reports next as null when Next is unset, hence the extra null check before
            /// following CurrThenBy.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                if (node != null && node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Start of a reference path. It builds d.Application_Ref, or Accessor.Application_Ref
            /// inside a longer path, gives Next's provider the same parameter and path, and lets
            /// Next append. next and Suc come back from Next.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Expression expr;
                    var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                    if (Provider.Accessor == null)
                    {
                        // At the root this is a plain member read; the nested overload below goes
                        // through NullSafeRef instead.
                        expr = Expression.PropertyOrField(d, "Application_Ref") as Expression;
                    }
                    else
                    {
                        expr = Expression.PropertyOrField(Provider.Accessor, "Application_Ref") as Expression;
                    }

                    Next.Provider.p = d;
                    Next.Provider.Accessor = expr;
                    Next.Append<T>(d, expr, ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Continuation form when this reference follows another. It stores the incoming path
            /// on its own provider, extends it with Application_Ref through NullSafeRef, and passes
            /// the longer path to Next.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Provider.p = p;
                    Provider.Accessor = cac;
                    cac = NullSafeRef(cac, "Application_Ref");

                    Next.Provider.p = p;
                    Next.Provider.Accessor = cac;

                    Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Records the join of Roles.ApplicationID to Applications.ID, under CurrentRef or, at
            /// the top, among RefRoots. An entry with the same MemberRef is reused, so two keys
            /// through Application_Ref share one join. CurrentRef then moves to that join, and
            /// CurrentPath becomes its GetRefPath("_") plus ".", which the following column uses as
            /// its qualifier.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                SetRefInfo current;

                if (joins.CurrentRef == null)
                {
                    // This method adds an entry only when none is found, so it keeps at most one
                    // Application_Ref per level, as SingleOrDefault requires.
                    current = joins.RefRoots.Where(d => d.MemberRef == "Application_Ref").SingleOrDefault();
                    if (current == null)
                    {
                        current = new SetRefInfo();
                        current.JointSetPath_ = rspecs.mapSchema("dbo");
                        current.JointSetName_ = "Applications";
                        current.JointKeys_ = new string[] { "ID" };
                        current.CurrSetPath_ = rspecs.mapSchema("dbo");
                        current.CurrSetName_ = "Roles";
                        current.CurrKeys_ = new string[] { "ApplicationID" };
                        current.MemberRef = "Application_Ref";
                        joins.RefRoots.Add(current);
                    }
                }
                else
                {
                    current = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "Application_Ref").SingleOrDefault();
                    if (current == null)
                    {
                        current = new SetRefInfo();
                        current.JointSetPath_ = rspecs.mapSchema("dbo");
                        current.JointSetName_ = "Applications";
                        current.JointKeys_ = new string[] { "ID" };
                        current.CurrSetPath_ = rspecs.mapSchema("dbo");
                        current.CurrSetName_ = "Roles";
                        current.CurrKeys_ = new string[] { "ApplicationID" };
                        current.MemberRef = "Application_Ref";
                        joins.CurrentRef.ChildRefs.Add(current);
                        // ParentRef links the nested join back up to the one it hangs from.
                        current.ParentRef = joins.CurrentRef;
                    }
                }
                joins.CurrentRef = current;
                sqlexpr.CurrentPath = current.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
            }

            /// <summary>
            /// After this reference, the options come from Application_RepoBase with back-tracking
            /// on, so they include that set's current-table choice; each is marked as not top of
            /// chain.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortToken> opts = Application_RepoBase.GetSortOptions(true);
                List<SortNode> optns = new List<SortNode>();
                foreach (SortToken opt in opts)
                {
                    optns.Add(opt.Node);
                    opt.Node.IsTopChain = false;
                }
                _thenBys = optns.ToArray();
            }
        }

        /// <summary>
        /// Self-reference from a Role to its parent Role through ParentID. Like
        /// Application_RefSort, it only extends the path for Next, and it is built with nullable
        /// true because ParentID may be null.
        /// </summary>
        public class UpperRefSort : SortNode
        {
            public UpperRefSort()
            {
                IsEntityAccess = true;
                IsTopChain = false;
            }

            public UpperRefSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsEntityAccess = true;
                IsItemNamed = isnamed;
                IsTopChain = false;
            }

            public override SortNode CreateNode()
            {
                return new UpperRefSort();
            }

            override public string Name
            {
                get
                {
                    return "UpperRef";
                }
            }

            override public string Property
            {
                get
                {
                    return "UpperRef";
                }
            }

            private SortNode _next = null;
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

            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                if (node != null && node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Both Append forms build the UpperRef step through NullSafeRef, at the root as well
            /// as inside a longer path.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Expression expr;
                    var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                    if (Provider.Accessor == null)
                    {
                        expr = NullSafeRef(d, "UpperRef");
                    }
                    else
                    {
                        expr = NullSafeRef(Provider.Accessor, "UpperRef");
                    }

                    Next.Provider.p = d;
                    Next.Provider.Accessor = expr;
                    Next.Append<T>(d, expr, ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// A second UpperRef after this one adds another level, for example
            /// d.UpperRef.UpperRef, before Next reads its column.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Provider.p = p;
                    Provider.Accessor = cac;
                    cac = NullSafeRef(cac, "UpperRef");

                    Next.Provider.p = p;
                    Next.Provider.Accessor = cac;

                    Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Joins Roles to itself, ParentID to ID. Nested use, such as UpperRef then UpperRef,
            /// adds a child entry under the current one, giving one join per level.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                SetRefInfo current;

                if (joins.CurrentRef == null)
                {
                    current = joins.RefRoots.Where(d => d.MemberRef == "UpperRef").SingleOrDefault();
                    if (current == null)
                    {
                        current = new SetRefInfo();
                        current.JointSetPath_ = rspecs.mapSchema("dbo");
                        current.JointSetName_ = "Roles";
                        current.JointKeys_ = new string[] { "ID" };
                        current.CurrSetPath_ = rspecs.mapSchema("dbo");
                        current.CurrSetName_ = "Roles";
                        current.CurrKeys_ = new string[] { "ParentID" };
                        current.MemberRef = "UpperRef";
                        joins.RefRoots.Add(current);
                    }
                }
                else
                {
                    current = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "UpperRef").SingleOrDefault();
                    if (current == null)
                    {
                        current = new SetRefInfo();
                        current.JointSetPath_ = rspecs.mapSchema("dbo");
                        current.JointSetName_ = "Roles";
                        current.JointKeys_ = new string[] { "ID" };
                        current.CurrSetPath_ = rspecs.mapSchema("dbo");
                        current.CurrSetName_ = "Roles";
                        current.CurrKeys_ = new string[] { "ParentID" };
                        current.MemberRef = "UpperRef";
                        joins.CurrentRef.ChildRefs.Add(current);
                        current.ParentRef = joins.CurrentRef;
                    }
                }
                joins.CurrentRef = current;
                sqlexpr.CurrentPath = current.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
            }

            /// <summary>
            /// The options are Role's own top list with back-tracking, so the chain can go on to
            /// columns, more UpperRef steps or CurrentTable.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortToken> opts = RoleRepoBase.GetSortOptions(true);
                List<SortNode> optns = new List<SortNode>();
                foreach (SortToken opt in opts)
                {
                    optns.Add(opt.Node);
                    opt.Node.IsTopChain = false;
                }
                _thenBys = optns.ToArray();
            }
        }

        /// <summary>
        /// CurrentTable step: it leaves any reference path and continues from the root Role, under
        /// the RoleSetDS set type.
        /// </summary>
        public class CurrTableSort : CurrTableSortBase
        {
            override public string SetTypeID
            {
                get
                {
                    return "RoleSetDS";
                }
            }

            private SortNode _next = null;

            /// <summary>
            /// Marked as entity access, so NextSorters treats it like a reference instead of asking
            /// for a direction.
            /// </summary>
            public CurrTableSort()
            {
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
                if (node != null && node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            override public void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Clears Next's Accessor so the next column reads straight from the root parameter,
            /// and keeps Provider.p so that parameter stays the same; it calls Next's plain Append.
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
            /// Same as above, but takes the parameter from the caller and drops cac, the path built
            /// so far.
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
            /// Resets the join cursor and path so the next column is qualified by the Roles table
            /// again; joins already recorded stay in the tree.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                joins.CurrentRef = null;
                sqlexpr.CurrentPath = "";
                sqlexpr.PathAppended = false;
            }

            /// <summary>
            /// Adds no options of its own.
            /// </summary>
            protected override void loadOptions()
            {
            }
        }

        #endregion
    }
}
