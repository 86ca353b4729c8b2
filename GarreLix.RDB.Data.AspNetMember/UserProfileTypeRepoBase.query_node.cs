/*
 * Defines the sort nodes for UserProfileType queries. IDSort orders a sequence by its ID property.
 * For queryable sources it uses an expression tree; for in-memory sequences it uses a compiled
 * delegate; it also writes the matching ORDER BY fragment for SQL. CurrTableSort orders nothing
 * itself: it passes the call to its Next node with the accessor cleared, and resets the join path
 * in SQL. Nodes share one lambda parameter through Provider.p, and UpdateQuery carries on down the
 * chain through CurrThenBy.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;
using System.Collections.Generic;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class UserProfileTypeRepoBase
    {
        #region common SQL query sorter node

        public class IDSort : SortNode
        {
            public IDSort()
            {
            }

            public IDSort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            public IDSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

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
            /// Applies this node's ordering, then lets the selected follow-on node, if any, add its
            /// own. Append always returns this node as next, so the chain continues from here. A
            /// failed step stops the chain.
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
            /// An explicit Asc overrides the node's own Ascending setting. The key lambda reuses
            /// the provider's parameter when there is one, so it matches the parameter earlier
            /// nodes used; otherwise a new parameter d is made. With an Accessor set, ID is read
            /// from that expression instead of the parameter. The as-cast to
            /// Expression&lt;Func&lt;T, int&gt;&gt; needs ID to be an int.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "ID") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "ID") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, int>>;
                var compiledCond = pred.Compile();
                // Already-ordered sources get ThenBy so earlier keys keep precedence. The ordered
                // types are tested first because they also pass the plain queryable or enumerable
                // test. Queryables take the expression tree so their provider can translate it;
                // other sequences use the compiled delegate.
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
            /// Same ordering, but ID is read from cac and the lambda takes p, which is also stored
            /// in the provider for the nodes that follow.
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

            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // A comma separates this key from earlier ones. Without an appended join path, the
                // column is qualified by the mapped dbo schema and the UserProfileTypes table;
                // with one, CurrentPath is put in front. With [ and ] as quote marks and an
                // existing order list, the text is ", <schema>[UserProfileTypes].[ID] DESC". The
                // direction comes from Ascending, not from an Asc argument.
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "UserProfileTypes" + rspecs._erq
                                    + "." + rspecs._elq + "ID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "ID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// A top-of-chain ID node gets no follow-on options. Elsewhere, the first current-table
            /// option of the previous node is copied in, so after ID the chain can only step back
            /// to the current table.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>();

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
        /// Pseudo node for the current table. It has entity access and only forwards ordering to
        /// the node in Next.
        /// </summary>
        public class CurrTableSort : CurrTableSortBase
        {
            override public string SetTypeID
            {
                get
                {
                    return "UserProfileTypeSetDS";
                }
            }
            private SortNode _next = null;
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
                // next is null when no Next node is set, hence the extra check.
                if (node != null && node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            override public void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Forwards to Next with the same parameter and a null Accessor, so Next reads its key
            /// straight off the parameter. With no Next, nothing is ordered, Suc stays true and
            /// next is null.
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
            /// Here p, rather than this node's own provider parameter, is passed on to Next.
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
            /// Clears the join reference and the current path, so columns written after this node
            /// are qualified by the base table again, as IDSort.ToSql does when PathAppended is
            /// false.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                joins.CurrentRef = null;
                sqlexpr.CurrentPath = "";
                sqlexpr.PathAppended = false;
            }

            protected override void loadOptions()
            {
            }
        }

        #endregion
    }
}
