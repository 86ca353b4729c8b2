/*
 * Orders event-log rows by one text column per node, either by chaining LINQ OrderBy and ThenBy
 * calls over a queryable or in-memory sequence, or by adding an ORDER BY item to SQL text being
 * built. Each node's UpdateQuery applies its own key through Append. When the step succeeds and
 * CurrThenBy is set, UpdateQuery then passes the same, already ordered sequence to that node, so a
 * chain of nodes builds one compound ordering. loadOptions fills _thenBys with the nodes that may
 * follow: a fixed list of the other column nodes plus Application_RefSort. Below the top of a
 * chain it also adds the first CurrTableSortBase from the previous node's options. The Append
 * overload that takes a parameter and an accessor expression stores that parameter in Provider.p,
 * and the other Append overload reuses it when building its lambda.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class EventLogRepoBase : IJointSet
    {
        
        public partial class PageUrlSort : SortNode
        {
            /// <summary>
            /// Builds the nodes that may follow a PageUrl ordering and stores them in _thenBys.
            /// PageUrl itself is left out, so the same column is not offered twice in a row.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> l0;
                SortNode n0;
                // The first argument is false for the first five entries and true for the rest. In
                // the column sort classes shown here, that argument is stored in IsNullable.
                l0 = new List<SortNode>(new SortNode[] {
                            new EventLogRepoBase.IDSort(false, false, false, false),
                            new EventLogRepoBase.EventLevelSort(false, false, false, false),
                            new EventLogRepoBase.LoggerNameSort(false, false, false, false),
                            new EventLogRepoBase.Message_Sort(false, false, false, false),
                            new EventLogRepoBase.TimeStamp_Sort(false, false, false, false),
                            new EventLogRepoBase.AppAgentSort(true, false, false, false),
                            new EventLogRepoBase.AppDomainSort(true, false, false, false),
                            new EventLogRepoBase.CallTrackIDSort(true, false, false, false),
                            new EventLogRepoBase.ReferringUrlSort(true, false, false, false),
                            new EventLogRepoBase.ThreadName_Sort(true, false, false, false),
                            new EventLogRepoBase.ThreadPrincipalSort(true, false, false, false),
                            new EventLogRepoBase.UsernameSort(true, false, false, false),
                            new EventLogRepoBase.AppIDSort(true, false, false, false)});
                // Application_RefSort is added after the thirteen column nodes with a
                // three-argument constructor, so it sits last, ahead of any node taken over from
                // PrevBy.
                l0.AddRange(new SortNode[] {
                            new EventLogRepoBase.Application_RefSort(true, false, false)});
                // At the top of a chain the list is used as built. Deeper down, every offered node
                // is flagged as not top-of-chain, and one node may be carried over from the
                // previous level.
                if ((IsTopChain == false))
                {
                    foreach (SortNode n0_ in l0)
                    {
                        n0 = n0_;
                        n0.IsTopChain = false;
                    }
                    if ((PrevBy != null))
                    {
                        // Only the first CurrTableSortBase found in PrevBy.ThenBys is taken, so
                        // the list grows by at most one. With the 14 entries built above, the
                        // final array holds 14 or 15 nodes.
                        foreach (SortNode s in PrevBy.ThenBys)
                        {
                            n0 = s;
                            if ((n0 is CurrTableSortBase))
                            {
                                // The node added is the same instance held in PrevBy's options,
                                // not a new one. Its IsTopChain is not changed here because the
                                // flag loop has already run.
                                l0.Add(n0);
                                break;
                            }
                        }
                    }
                }
                // _thenBys is replaced on each call, so calling loadOptions again rebuilds the
                // options rather than adding to them.
                _thenBys = l0.ToArray();
            }
        }
        
        /// <summary>
        /// Sorts event-log rows by ReferringUrl. Append orders LINQ sequences and ToSql writes the
        /// SQL ORDER BY item.
        /// </summary>
        public class ReferringUrlSort : SortNode
        {
            
            /// <summary>
            /// Sets no flags, so a node built this way keeps whatever values SortNode gives
            /// IsNullable, IsNullWrapped, IsBool and IsItemNamed.
            /// </summary>
            public ReferringUrlSort()
            {
            }
            
            /// <summary>
            /// Leaves IsBool as SortNode sets it; only the four-argument form assigns it.
            /// </summary>
            public ReferringUrlSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }
            
            /// <summary>
            /// The loadOptions methods in this file use this form, passing true only as the first
            /// argument.
            /// </summary>
            public ReferringUrlSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }
            
            /// <summary>
            /// Returns a new, blank node rather than a copy, so flags set through the other
            /// constructors are not carried over.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new EventLogRepoBase.ReferringUrlSort();
            }
            
            /// <summary>
            /// Name and Property both give the same text that the expressions below use as the
            /// member name and that ToSql writes as the column name.
            /// </summary>
            public override string Name
            {
                get
                {
                    return "ReferringUrl";
                }
            }
            
            public override string Property
            {
                get
                {
                    return "ReferringUrl";
                }
            }
            
            /// <summary>
            /// This node never links to a Next node: the getter always returns null and the setter
            /// discards its value. Chaining therefore goes only through CurrThenBy in UpdateQuery.
            /// </summary>
            public override SortNode Next
            {
                get
                {
                    return null;
                }
                set
                {
                }
            }
            
            /// <summary>
            /// Applies this column's key, then hands the sequence to the follow-on node. Example: a
            /// plain List&lt;T&gt; is first sorted with OrderBy on ReferringUrl and becomes an
            /// IOrderedEnumerable&lt;T&gt;. The next node's Append then takes its ThenBy branch and
            /// adds a secondary key.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode next;
                this.Append(ref Enum, out next, out Suc);
                // The shown Append always returns this node as next and true as Suc, so in
                // practice the test asks only whether CurrThenBy is set. The recursion stops at
                // the first node without one.
                if (((next.CurrThenBy != null) 
                            && Suc))
                {
                    next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
            }
            
            /// <summary>
            /// Passes a null direction so that the Ascending property decides the order.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                this.Append(ref Enum, default(bool?), out next, out Suc);
            }
            
            /// <summary>
            /// Adds ReferringUrl as either the first or a further sort key, depending on what Enum
            /// already is.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                // Example: Asc null with Ascending true sorts ascending; Asc false sorts
                // descending whatever Ascending holds.
                bool asc = (Asc.HasValue ? Asc.Value : Ascending);
                Expression<Func<T, string>> exp;
                ParameterExpression p;
                // Reuses the parameter that the other Append overload stored in Provider.p, so the
                // lambda takes the same parameter an Accessor was built on. If none is stored, a
                // fresh parameter named d of type T is made.
                if ((Provider.p == null))
                {
                    p = Expression.Parameter(typeof(T), "d");
                }
                else
                {
                    p = Provider.p;
                }
                Func<T, string> fun;
                ParameterExpression[] Param_cac_0;
                // With no Accessor the member is read straight off the row, as d =>
                // d.ReferringUrl. With one, the member is read off Accessor while the lambda still
                // takes p, so Accessor must be built on that same parameter or Compile fails.
                if ((Provider.Accessor == null))
                {
                    MemberExpression mem0 = Expression.PropertyOrField(p, "ReferringUrl");
                    Param_cac_0 = new ParameterExpression[] {
                            p};
                    // The as-cast gives an Expression<Func<T, string>> only when the member's type
                    // is string; for any other type exp is null.
                    exp = (Expression.Lambda(mem0, Param_cac_0) as Expression<Func<T, string>>);
                }
                else
                {
                    MemberExpression mem1 = Expression.PropertyOrField(Provider.Accessor, "ReferringUrl");
                    Param_cac_0 = new ParameterExpression[] {
                            p};
                    exp = (Expression.Lambda(mem1, Param_cac_0) as Expression<Func<T, string>>);
                }
                // The delegate is compiled on every call, but only the two enumerable branches
                // below use it. The queryable branches pass the expression tree itself so the
                // query provider can translate it.
                fun = exp.Compile();
                // The ordered interfaces are tested before the wider ones because an ordered
                // sequence also matches the wider type. Testing the wider type first would re-sort
                // it with OrderBy and drop its earlier keys.
                if ((Enum is IOrderedQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(exp));
                    }
                }
                else if ((Enum is IQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IQueryable<T>).OrderBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IQueryable<T>).OrderByDescending(exp));
                    }
                }
                else if ((Enum is IOrderedEnumerable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(fun));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(fun));
                    }
                }
                else
                {
                    // Covers any sequence that is neither queryable nor already ordered; here this
                    // column becomes the primary key.
                    if (asc)
                    {
                        Enum = Enum.OrderBy(fun);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fun);
                    }
                }
            }
            
            /// <summary>
            /// Reads the member through the given expression cac instead of directly off the row.
            /// It also records p in Provider.p, so later calls of the other Append overload that
            /// read the same Provider build their lambdas on this parameter.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool asc = (Asc.HasValue ? Asc.Value : Ascending);
                // This assignment stays in place after the call returns; nothing here restores the
                // earlier value.
                Provider.p = p;
                // cac is used as given, and the lambda's parameter is p, so cac must be an
                // expression over p for the lambda to compile.
                Expression<Func<T, string>> exp = (Expression.Lambda(Expression.PropertyOrField(cac, "ReferringUrl"), p) as Expression<Func<T, string>>);
                Func<T, string> fun = exp.Compile();
                // Makes the same four-way choice as the other overload: expression trees for
                // queryables, the compiled delegate for in-memory sequences, and ThenBy whenever
                // the sequence is already ordered.
                if ((Enum is IOrderedQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(exp));
                    }
                }
                else if ((Enum is IQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IQueryable<T>).OrderBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IQueryable<T>).OrderByDescending(exp));
                    }
                }
                else if ((Enum is IOrderedEnumerable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(fun));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(fun));
                    }
                }
                else
                {
                    if (asc)
                    {
                        Enum = Enum.OrderBy(fun);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fun);
                    }
                }
            }
            
            /// <summary>
            /// Appends one ORDER BY item for this column to sqlexpr.OrderExpr, using the quote
            /// strings and schema mapping from rspecs.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string o0;
                // A comma is written only when earlier items exist, so the first node in a chain
                // writes none. The direction comes from Ascending alone, so an Asc passed to
                // Append does not affect the SQL text.
                o0 = ((sqlexpr.OrderExpr.Length > 0) ? ", " : "");
                // Without an appended path, the column is qualified with the mapped dbo schema and
                // the EventLogs table. With a path, sqlexpr.CurrentPath is the prefix. Example:
                // with _elq "[", _erq "]", Ascending false and one item already present, the path
                // form appends ", " then CurrentPath then "[ReferringUrl] DESC".
                if ((sqlexpr.PathAppended == false))
                {
                    // No dot is inserted after the mapped schema, so any separator before the
                    // table name has to come from mapSchema's result.
                    sqlexpr.OrderExpr.Append((o0 + (rspecs.mapSchema("dbo") + (rspecs._elq + ("EventLogs" + (rspecs._erq + ("." + (rspecs._elq + ("ReferringUrl" + (rspecs._erq + (" " + (Ascending ? "ASC" : "DESC"))))))))))));
                }
                else
                {
                    sqlexpr.OrderExpr.Append((o0 + (sqlexpr.CurrentPath + (rspecs._elq + ("ReferringUrl" + (rspecs._erq + (" " + (Ascending ? "ASC" : "DESC"))))))));
                }
            }
            /// <summary>
            /// Follows the same rules as PageUrlSort.loadOptions, with ReferringUrl left out and
            /// PageUrl offered in its place.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> l0;
                SortNode n0;
                l0 = new List<SortNode>(new SortNode[] {
                            new EventLogRepoBase.IDSort(false, false, false, false),
                            new EventLogRepoBase.EventLevelSort(false, false, false, false),
                            new EventLogRepoBase.LoggerNameSort(false, false, false, false),
                            new EventLogRepoBase.Message_Sort(false, false, false, false),
                            new EventLogRepoBase.TimeStamp_Sort(false, false, false, false),
                            new EventLogRepoBase.AppAgentSort(true, false, false, false),
                            new EventLogRepoBase.AppDomainSort(true, false, false, false),
                            new EventLogRepoBase.CallTrackIDSort(true, false, false, false),
                            new EventLogRepoBase.PageUrlSort(true, false, false, false),
                            new EventLogRepoBase.ThreadName_Sort(true, false, false, false),
                            new EventLogRepoBase.ThreadPrincipalSort(true, false, false, false),
                            new EventLogRepoBase.UsernameSort(true, false, false, false),
                            new EventLogRepoBase.AppIDSort(true, false, false, false)});
                l0.AddRange(new SortNode[] {
                            new EventLogRepoBase.Application_RefSort(true, false, false)});
                if ((IsTopChain == false))
                {
                    foreach (SortNode n0_ in l0)
                    {
                        n0 = n0_;
                        n0.IsTopChain = false;
                    }
                    if ((PrevBy != null))
                    {
                        foreach (SortNode s in PrevBy.ThenBys)
                        {
                            n0 = s;
                            if ((n0 is CurrTableSortBase))
                            {
                                l0.Add(n0);
                                break;
                            }
                        }
                    }
                }
                _thenBys = l0.ToArray();
            }
        }
        
        /// <summary>
        /// Sorts event-log rows by the ThreadName_ column, with the same Append, UpdateQuery and
        /// ToSql behaviour as ReferringUrlSort.
        /// </summary>
        public class ThreadName_Sort : SortNode
        {
            
            /// <summary>
            /// Used by CreateNode; sets none of the flags.
            /// </summary>
            public ThreadName_Sort()
            {
            }
            
            public ThreadName_Sort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }
            
            /// <summary>
            /// Only this form assigns IsBool; the three-argument form leaves it as SortNode sets
            /// it.
            /// </summary>
            public ThreadName_Sort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }
            
            /// <summary>
            /// Yields a fresh node with default flags, not a clone of this one.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new EventLogRepoBase.ThreadName_Sort();
            }
            
            /// <summary>
            /// The trailing underscore is part of the member and column name, and the expressions
            /// and SQL below use the same text.
            /// </summary>
            public override string Name
            {
                get
                {
                    return "ThreadName_";
                }
            }
            
            public override string Property
            {
                get
                {
                    return "ThreadName_";
                }
            }
            
            /// <summary>
            /// Always reports no Next node and ignores assignments, so only CurrThenBy carries the
            /// chain forward.
            /// </summary>
            public override SortNode Next
            {
                get
                {
                    return null;
                }
                set
                {
                }
            }
            
            /// <summary>
            /// Example chain: a ThreadName_ node whose CurrThenBy is a ThreadPrincipal node, given
            /// an unordered IQueryable&lt;T&gt;. The first step applies OrderBy on ThreadName_, and
            /// the recursive call then applies ThenBy on ThreadPrincipal to the resulting
            /// IOrderedQueryable&lt;T&gt;.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode next;
                this.Append(ref Enum, out next, out Suc);
                if (((next.CurrThenBy != null) 
                            && Suc))
                {
                    next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
            }
            
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                // Null Asc means the node's own Ascending setting is used.
                this.Append(ref Enum, default(bool?), out next, out Suc);
            }
            
            public override void Append<T>(ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool asc = (Asc.HasValue ? Asc.Value : Ascending);
                Expression<Func<T, string>> exp;
                ParameterExpression p;
                // Takes the shared parameter from Provider.p when set, so this lambda and any
                // Accessor expression refer to the same ParameterExpression instance.
                if ((Provider.p == null))
                {
                    p = Expression.Parameter(typeof(T), "d");
                }
                else
                {
                    p = Provider.p;
                }
                Func<T, string> fun;
                ParameterExpression[] Param_cac_0;
                // The Accessor path reads ThreadName_ from the object that Accessor yields for
                // each row, for instance a related entity, rather than from the row itself.
                if ((Provider.Accessor == null))
                {
                    MemberExpression mem0 = Expression.PropertyOrField(p, "ThreadName_");
                    Param_cac_0 = new ParameterExpression[] {
                            p};
                    exp = (Expression.Lambda(mem0, Param_cac_0) as Expression<Func<T, string>>);
                }
                else
                {
                    MemberExpression mem1 = Expression.PropertyOrField(Provider.Accessor, "ThreadName_");
                    Param_cac_0 = new ParameterExpression[] {
                            p};
                    exp = (Expression.Lambda(mem1, Param_cac_0) as Expression<Func<T, string>>);
                }
                // Compiled for the in-memory branches; queryable sources receive exp uncompiled.
                fun = exp.Compile();
                // Checking the ordered types first keeps keys already applied by earlier nodes in
                // the chain.
                if ((Enum is IOrderedQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(exp));
                    }
                }
                else if ((Enum is IQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IQueryable<T>).OrderBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IQueryable<T>).OrderByDescending(exp));
                    }
                }
                else if ((Enum is IOrderedEnumerable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(fun));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(fun));
                    }
                }
                else
                {
                    if (asc)
                    {
                        Enum = Enum.OrderBy(fun);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fun);
                    }
                }
            }
            
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool asc = (Asc.HasValue ? Asc.Value : Ascending);
                // Stores p for later calls of the parameterless-accessor overload that read the
                // same Provider.
                Provider.p = p;
                Expression<Func<T, string>> exp = (Expression.Lambda(Expression.PropertyOrField(cac, "ThreadName_"), p) as Expression<Func<T, string>>);
                Func<T, string> fun = exp.Compile();
                // Makes the same choice as in the overload above: ThenBy for already ordered
                // sequences, OrderBy otherwise.
                if ((Enum is IOrderedQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(exp));
                    }
                }
                else if ((Enum is IQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IQueryable<T>).OrderBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IQueryable<T>).OrderByDescending(exp));
                    }
                }
                else if ((Enum is IOrderedEnumerable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(fun));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(fun));
                    }
                }
                else
                {
                    if (asc)
                    {
                        Enum = Enum.OrderBy(fun);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fun);
                    }
                }
            }
            
            /// <summary>
            /// Writes this column's ORDER BY item.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string o0;
                // Example: if OrderExpr is empty and Ascending is true, the first form writes the
                // mapped schema, the quoted EventLogs, a dot and the quoted ThreadName_, followed
                // by " ASC", with no leading comma.
                o0 = ((sqlexpr.OrderExpr.Length > 0) ? ", " : "");
                if ((sqlexpr.PathAppended == false))
                {
                    sqlexpr.OrderExpr.Append((o0 + (rspecs.mapSchema("dbo") + (rspecs._elq + ("EventLogs" + (rspecs._erq + ("." + (rspecs._elq + ("ThreadName_" + (rspecs._erq + (" " + (Ascending ? "ASC" : "DESC"))))))))))));
                }
                else
                {
                    // When a path is already appended, only the quoted column is added after
                    // CurrentPath, so CurrentPath must end with whatever separator the dialect
                    // needs.
                    sqlexpr.OrderExpr.Append((o0 + (sqlexpr.CurrentPath + (rspecs._elq + ("ThreadName_" + (rspecs._erq + (" " + (Ascending ? "ASC" : "DESC"))))))));
                }
            }
            /// <summary>
            /// Offers every column node in this file except ThreadName_, together with
            /// Application_RefSort and, deeper in a chain, one CurrTableSortBase inherited from
            /// PrevBy.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> l0;
                SortNode n0;
                l0 = new List<SortNode>(new SortNode[] {
                            new EventLogRepoBase.IDSort(false, false, false, false),
                            new EventLogRepoBase.EventLevelSort(false, false, false, false),
                            new EventLogRepoBase.LoggerNameSort(false, false, false, false),
                            new EventLogRepoBase.Message_Sort(false, false, false, false),
                            new EventLogRepoBase.TimeStamp_Sort(false, false, false, false),
                            new EventLogRepoBase.AppAgentSort(true, false, false, false),
                            new EventLogRepoBase.AppDomainSort(true, false, false, false),
                            new EventLogRepoBase.CallTrackIDSort(true, false, false, false),
                            new EventLogRepoBase.PageUrlSort(true, false, false, false),
                            new EventLogRepoBase.ReferringUrlSort(true, false, false, false),
                            new EventLogRepoBase.ThreadPrincipalSort(true, false, false, false),
                            new EventLogRepoBase.UsernameSort(true, false, false, false),
                            new EventLogRepoBase.AppIDSort(true, false, false, false)});
                l0.AddRange(new SortNode[] {
                            new EventLogRepoBase.Application_RefSort(true, false, false)});
                if ((IsTopChain == false))
                {
                    foreach (SortNode n0_ in l0)
                    {
                        n0 = n0_;
                        n0.IsTopChain = false;
                    }
                    if ((PrevBy != null))
                    {
                        foreach (SortNode s in PrevBy.ThenBys)
                        {
                            n0 = s;
                            if ((n0 is CurrTableSortBase))
                            {
                                l0.Add(n0);
                                break;
                            }
                        }
                    }
                }
                _thenBys = l0.ToArray();
            }
        }
        
        /// <summary>
        /// Sorts event-log rows by ThreadPrincipal, a string member, both in LINQ and in generated
        /// SQL.
        /// </summary>
        public class ThreadPrincipalSort : SortNode
        {
            
            public ThreadPrincipalSort()
            {
            }
            
            public ThreadPrincipalSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }
            
            /// <summary>
            /// The only constructor here that sets IsBool.
            /// </summary>
            public ThreadPrincipalSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }
            
            /// <summary>
            /// Produces a node with unset flags.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new EventLogRepoBase.ThreadPrincipalSort();
            }
            
            public override string Name
            {
                get
                {
                    return "ThreadPrincipal";
                }
            }
            
            public override string Property
            {
                get
                {
                    return "ThreadPrincipal";
                }
            }
            
            /// <summary>
            /// Getter always yields null; the setter ignores assignments.
            /// </summary>
            public override SortNode Next
            {
                get
                {
                    return null;
                }
                set
                {
                }
            }
            
            /// <summary>
            /// Runs this node's Append, then continues with CurrThenBy while Suc stays true.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode next;
                this.Append(ref Enum, out next, out Suc);
                if (((next.CurrThenBy != null) 
                            && Suc))
                {
                    next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
            }
            
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                this.Append(ref Enum, default(bool?), out next, out Suc);
            }
            
            /// <summary>
            /// Builds d =&gt; d.ThreadPrincipal, or an Accessor-based body, and applies it in the
            /// given or default direction.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool asc = (Asc.HasValue ? Asc.Value : Ascending);
                Expression<Func<T, string>> exp;
                ParameterExpression p;
                // A parameter stored earlier by the cac overload takes precedence over a new one.
                if ((Provider.p == null))
                {
                    p = Expression.Parameter(typeof(T), "d");
                }
                else
                {
                    p = Provider.p;
                }
                Func<T, string> fun;
                ParameterExpression[] Param_cac_0;
                if ((Provider.Accessor == null))
                {
                    MemberExpression mem0 = Expression.PropertyOrField(p, "ThreadPrincipal");
                    Param_cac_0 = new ParameterExpression[] {
                            p};
                    exp = (Expression.Lambda(mem0, Param_cac_0) as Expression<Func<T, string>>);
                }
                else
                {
                    // The member is looked up on Accessor's type, so Accessor must expose a
                    // ThreadPrincipal member.
                    MemberExpression mem1 = Expression.PropertyOrField(Provider.Accessor, "ThreadPrincipal");
                    Param_cac_0 = new ParameterExpression[] {
                            p};
                    exp = (Expression.Lambda(mem1, Param_cac_0) as Expression<Func<T, string>>);
                }
                fun = exp.Compile();
                // The branch order matters: an IOrderedQueryable<T> also satisfies IQueryable<T>,
                // and an OrderBy there would discard earlier keys.
                if ((Enum is IOrderedQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(exp));
                    }
                }
                else if ((Enum is IQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IQueryable<T>).OrderBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IQueryable<T>).OrderByDescending(exp));
                    }
                }
                else if ((Enum is IOrderedEnumerable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(fun));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(fun));
                    }
                }
                else
                {
                    if (asc)
                    {
                        Enum = Enum.OrderBy(fun);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fun);
                    }
                }
            }
            
            /// <summary>
            /// Builds the key from cac over p and records p in Provider.p for later calls.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool asc = (Asc.HasValue ? Asc.Value : Ascending);
                Provider.p = p;
                Expression<Func<T, string>> exp = (Expression.Lambda(Expression.PropertyOrField(cac, "ThreadPrincipal"), p) as Expression<Func<T, string>>);
                Func<T, string> fun = exp.Compile();
                if ((Enum is IOrderedQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(exp));
                    }
                }
                else if ((Enum is IQueryable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IQueryable<T>).OrderBy(exp));
                    }
                    else
                    {
                        Enum = ((Enum as IQueryable<T>).OrderByDescending(exp));
                    }
                }
                else if ((Enum is IOrderedEnumerable<T>))
                {
                    if (asc)
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(fun));
                    }
                    else
                    {
                        Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(fun));
                    }
                }
                else
                {
                    if (asc)
                    {
                        Enum = Enum.OrderBy(fun);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fun);
                    }
                }
            }
            
            /// <summary>
            /// Adds ThreadPrincipal with ASC or DESC, taken from Ascending, to the ORDER BY text.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string o0;
                // Uses a comma only after an existing item.
                o0 = ((sqlexpr.OrderExpr.Length > 0) ? ", " : "");
                if ((sqlexpr.PathAppended == false))
                {
                    sqlexpr.OrderExpr.Append((o0 + (rspecs.mapSchema("dbo") + (rspecs._elq + ("EventLogs" + (rspecs._erq + ("." + (rspecs._elq + ("ThreadPrincipal" + (rspecs._erq + (" " + (Ascending ? "ASC" : "DESC"))))))))))));
                }
                else
                {
                    sqlexpr.OrderExpr.Append((o0 + (sqlexpr.CurrentPath + (rspecs._elq + ("ThreadPrincipal" + (rspecs._erq + (" " + (Ascending ? "ASC" : "DESC"))))))));
                }
            }
            /// <summary>
            /// Offers all column nodes shown in this file except ThreadPrincipal.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> l0;
                SortNode n0;
                l0 = new List<SortNode>(new SortNode[] {
                            new EventLogRepoBase.IDSort(false, false, false, false),
                            new EventLogRepoBase.EventLevelSort(false, false, false, false),
                            new EventLogRepoBase.LoggerNameSort(false, false, false, false),
                            new EventLogRepoBase.Message_Sort(false, false, false, false),
                            new EventLogRepoBase.TimeStamp_Sort(false, false, false, false),
                            new EventLogRepoBase.AppAgentSort(true, false, false, false),
                            new EventLogRepoBase.AppDomainSort(true, false, false, false),
                            new EventLogRepoBase.CallTrackIDSort(true, false, false, false),
                            new EventLogRepoBase.PageUrlSort(true, false, false, false),
                            new EventLogRepoBase.ReferringUrlSort(true, false, false, false),
                            new EventLogRepoBase.ThreadName_Sort(true, false, false, false),
                            new EventLogRepoBase.UsernameSort(true, false, false, false),
                            new EventLogRepoBase.AppIDSort(true, false, false, false)});
                l0.AddRange(new SortNode[] {
                            new EventLogRepoBase.Application_RefSort(true, false, false)});
                // For nested chains, marks the offered nodes as not top-of-chain and may add one
                // CurrTableSortBase from PrevBy.
                if ((IsTopChain == false))
                {
                    foreach (SortNode n0_ in l0)
                    {
                        n0 = n0_;
                        n0.IsTopChain = false;
                    }
                    if ((PrevBy != null))
                    {
                        foreach (SortNode s in PrevBy.ThenBys)
                        {
                            n0 = s;
                            if ((n0 is CurrTableSortBase))
                            {
                                l0.Add(n0);
                                break;
                            }
                        }
                    }
                }
                _thenBys = l0.ToArray();
            }
        }
        
        public partial class UsernameSort : SortNode
        {
            
            /// <summary>
            /// Leaves all flags at their SortNode values; CreateNode relies on this form.
            /// </summary>
            public UsernameSort()
            {
            }
            
            /// <summary>
            /// Sets the three flags; IsBool keeps its SortNode value.
            /// </summary>
            public UsernameSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }
            
            /// <summary>
            /// The loadOptions lists above build this node through this form with nullable true.
            /// </summary>
            public UsernameSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }
            
            /// <summary>
            /// Gives a blank UsernameSort, not a copy.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new EventLogRepoBase.UsernameSort();
            }
            
            /// <summary>
            /// Name and Property are both "Username", the member this node sorts by.
            /// </summary>
            public override string Name
            {
                get
                {
                    return "Username";
                }
            }
            
            public override string Property
            {
                get
                {
                    return "Username";
                }
            }
            
            /// <summary>
            /// A UsernameSort never links to a Next node; assignments are dropped.
            /// </summary>
            public override SortNode Next
            {
                get
                {
                    return null;
                }
                set
                {
                }
            }
            
            /// <summary>
            /// Applies the Username key through Append, then continues with next.CurrThenBy while
            /// Suc is true. Each later node receives the ordered sequence, so it adds a secondary
            /// key instead of replacing this one.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode next;
                this.Append(ref Enum, out next, out Suc);
                if (((next.CurrThenBy != null) 
                            && Suc))
                {
                    next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
            }
        }
    }
}
