/*
 * Defines the sort nodes of the event-location set: six column nodes, a navigation node into the
 * related event log, and a back-tracking node that returns to this table. A node turns its place
 * in a sort chain into LINQ ordering calls through Append and UpdateQuery, or into ORDER BY text
 * through ToSql. A column node's Append starts the ordering with OrderBy on an unordered sequence
 * and extends it with ThenBy on an ordered one, so the lead must be appended first. The navigation
 * node stores its parameter and accessor on the next node's Provider before calling it. In SQL it
 * registers a join and moves the current path, which the column nodes then use to qualify their
 * column. loadOptions decides which nodes may follow each node in a chain.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class EventLocationRepoBase
    {
        #region common SQL query sorter node

        /// <summary>
        /// Sort node for EventID. It is a leaf: Next is always null, and its ThenBys are the other
        /// columns plus the event-log ref.
        /// </summary>
        public class EventIDSort : SortNode
        {
            /// <summary>
            /// CreateNode uses this form, so a node made that way keeps the default flag values.
            /// </summary>
            public EventIDSort()
            {
            }

            /// <summary>
            /// GetSortOptions builds the EventID option with this three-flag form. The other column
            /// nodes' loadOptions use the four-flag form.
            /// </summary>
            public EventIDSort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
               	IsItemNamed = isnamed;
            }

            public EventIDSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
               	IsItemNamed = isnamed;
            }

            /// <summary>
            /// Returns a blank node of the same type. Flags passed to the other constructors are
            /// not set on it.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new EventIDSort();
            }

            override public string Name
            {
                get
                {
                    return "EventID";
                }
            }

            override public string Property
            {
                get
                {
                    return "EventID";
                }
            }

            /// <summary>
            /// Next reads null whatever is assigned, because the setter discards the value. A
            /// column node passes control on only through CurrThenBy in UpdateQuery.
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
            /// Appends this column, then recurses into the chosen next node, so that the whole
            /// chain becomes ThenBy calls in order.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                // Append sets node to this node, so node is not null when CurrThenBy is read on
                // the next line.
                Append(ref Enum, out node, out Suc);
                // Recursion stops at the first node with no chosen step or at the first failure.
                // For example, on an ordered query, a chain of EventID then ClassName_ adds ThenBy
                // on EventID and then ThenBy on ClassName_.
                if (node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                // A null direction means the node's own Ascending setting decides.
                Append(ref Enum, null, out next, out Suc);
            }
            /// <summary>
            /// A direction passed in overrides the node's own, which is how the lead direction is
            /// forced onto tie-breakers.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                // For example, Asc false with Ascending true gives localAsc false, so a descending
                // operator is chosen below.
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                // Reuses the provider's parameter when set, so that ordering lambdas built through
                // a navigation share one parameter.
                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                // When a navigation node has set an accessor, the column is read from that
                // accessor expression instead of from d itself.
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "EventID") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "EventID") as Expression;

                // The cast to Func<T,string> returns null for a non-string member, so the next
                // line would throw. The selector must therefore stay string-typed.
                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, string>>;
                // Both forms are built first because the runtime type of Enum picks one.
                // IOrderedQueryable is tested before IQueryable, since every ordered queryable is
                // also an IQueryable and OrderBy would restart the ordering.
                var compiledCond = pred.Compile();
                // for entity list
                if (Enum is IOrderedQueryable<T>)
                {
                    // An ordered queryable extends its existing ordering with ThenBy, so earlier
                    // sort keys stay the major order.
                    if (localAsc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
                }
                else if (Enum is IQueryable<T>)
                {
                    // An unordered queryable, such as the Select(d => d) result of the event-log
                    // provider, starts its ordering here.
                    if (localAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(pred);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    // Ordered in-memory sequences use the compiled delegate with ThenBy, which
                    // mirrors the queryable branch.
                    if (localAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(compiledCond);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(compiledCond);
                }
                else
                {
                    // Anything else is sorted in memory from scratch.
                    if (localAsc)
                        Enum = Enum.OrderBy(compiledCond);
                    else
                        Enum = Enum.OrderByDescending(compiledCond);
                }
            }
            /// <summary>
            /// Used when reached through a navigation. cac is the accessor expression of the parent
            /// entity, so the lambda reads parent.EventID.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                // Storing p on the provider lets a later Append without a parameter reuse it
                // through the Provider.p branch.
                Provider.p = p;
                // cac, the parent entity's accessor, is used directly. Provider.Accessor is not
                // consulted in this overload.
                var expr = Expression.PropertyOrField(cac, "EventID") as Expression;

                // The lambda's parameter is p, the root element parameter, so the selector takes T
                // even though the column is read through cac.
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
            /// Appends to ORDER BY. Without a join path the column is qualified with the mapped
            /// schema and table. Otherwise the alias path set by the ref node is used.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // spliter puts ", " before this term only when ORDER BY already holds one, so an
                // empty OrderExpr gets no leading comma.
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                // PathAppended is false at the top level and after CurrTableSort resets it. In
                // that case the column is qualified with mapSchema("dbo") and the quoted
                // EventLocations table name.
                if (!sqlexpr.PathAppended)
                {
                    // The direction comes from this node's Ascending. Unlike Append, ToSql has no
                    // direction argument, so a tie-breaker's direction must already be stored on
                    // the node.
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "EventLocations" + rspecs._erq
                                    + "." + rspecs._elq + "EventID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "EventID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// The options list every other column plus the event-log ref. A node never offers
            /// itself.
            /// </summary>
            protected override void loadOptions()
            {
                // The list starts empty because a node does not offer its own column. The five
                // other columns follow.
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {  } 
                );

                // The three columns built with IsNullable true are the same three that
                // GetSortOptions marks nullable.
                optns.AddRange(new SortNode[] { 
                    new ClassName_Sort(false, false,false, false),
                    new MethodName_Sort(false, false,false, false),
                    new FileName_Sort(true, false,false, false),
                    new FullInfoSort(true, false,false, false),
                    new LineNumberSort(true, false,false, false),
                });
                // EventLogRef is offered after every column, so a chain can step into the event
                // log from any point in this table.
                optns.AddRange(new SortNode[] { new EventLogRefSort(false, false, false) });
                
                // Options below the top level are marked non-top. The CurrentTable option of the
                // parent is added so the chain can return to this table.
                if (!IsTopChain)
                {
                    foreach (SortNode o in optns)
                    {
                        o.IsTopChain = false;
                    }
                    // PrevBy is the node before this one in the chain. If its list has a
                    // CurrentTable option, that option is added so the chain can go back to this
                    // table.
                    if (PrevBy != null)
                    {
                        foreach (SortNode o in PrevBy.ThenBys)
                        {
                            if (o is CurrTableSortBase)
                            {
                                // The option is shared, not copied, and only the first
                                // CurrentTable found is taken.
                                optns.Add(o);
                                break;
                            }
                        }
                    }
                }
                // _thenBys is replaced as a whole, so reloading drops any state held by the old
                // option nodes.
                _thenBys = optns.ToArray();
            }
        }
        /// <summary>
        /// Sort node for ClassName_. Same shape as EventIDSort, with this column left out of its
        /// options.
        /// </summary>
        public class ClassName_Sort : SortNode
        {
            /// <summary>
            /// This is the form CreateNode uses below.
            /// </summary>
            public ClassName_Sort()
            {
            }

            /// <summary>
            /// GetSortOptions uses this form with all flags false, because ClassName_ is a
            /// non-nullable option there.
            /// </summary>
            public ClassName_Sort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
               	IsItemNamed = isnamed;
            }

            /// <summary>
            /// The four-flag form, used in the other nodes' option lists, also sets IsBool.
            /// </summary>
            public ClassName_Sort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
               	IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new ClassName_Sort();
            }

            override public string Name
            {
                get
                {
                    return "ClassName_";
                }
            }

            override public string Property
            {
                get
                {
                    return "ClassName_";
                }
            }

            /// <summary>
            /// As in every column node, Next ignores assignment and reads null.
            /// </summary>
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
                // Appends ClassName_ first, then everything chosen after it.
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
                // localAsc decides the operator. A provider that passes Sorter.Ascending forces
                // the lead direction onto this node.
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                // Reusing Provider.p keeps one parameter across the chain. A fresh parameter is
                // created only when none was set.
                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "ClassName_") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "ClassName_") as Expression;

                // The selector is cast to a string key, and the cast gives null for any other
                // member type.
                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, string>>;
                // Compile runs on each Append call, even when the queryable branch only needs the
                // expression.
                var compiledCond = pred.Compile();
                // for entity list
                if (Enum is IOrderedQueryable<T>)
                {
                    // For example, a query ordered by EventID becomes ordered by EventID, then
                    // ClassName_.
                    if (localAsc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
                }
                else if (Enum is IQueryable<T>)
                {
                    // On an unordered queryable, ClassName_ becomes the primary order.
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
                    // For example, unordered in-memory values "B", "A" sorted ascending come out
                    // as "A", "B".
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
                // Provider.p is overwritten with the chain's parameter and stays set after this
                // call returns.
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "ClassName_") as Expression;

                // Built on p, the selector has the root type, so it can extend the root sequence's
                // ordering.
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

            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // The comma separator depends only on whether OrderExpr is already non-empty, not
                // on which node wrote the earlier term.
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    // At the top level the term is mapSchema("dbo"), the quoted EventLocations
                    // table, a dot, the quoted ClassName_ column, and ASC or DESC.
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "EventLocations" + rspecs._erq
                                    + "." + rspecs._elq + "ClassName_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "ClassName_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            protected override void loadOptions()
            {
                // ClassName_ is the one column left out, and EventID heads the list.
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new EventIDSort(false, false,false, false),
                    new MethodName_Sort(false, false,false, false),
                    new FileName_Sort(true, false,false, false),
                    new FullInfoSort(true, false,false, false),
                    new LineNumberSort(true, false,false, false),
                    }
                );

                // The navigation option comes after the columns, so the column options keep their
                // order.
                optns.AddRange(new SortNode[] { new EventLogRefSort(false, false, false) });
                
                // The options' IsTopChain flags are cleared only when this node itself is below
                // the top level.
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
                                // The back-tracking option is the same object the previous node
                                // offers.
                                optns.Add(o);
                                break;
                            }
                        }
                    }
                }
                // The stored array is what ThenBys lists for this node, and _buildSorter searches
                // it by name.
                _thenBys = optns.ToArray();
            }
        }
        /// <summary>
        /// Sort node for MethodName_. Same shape as EventIDSort, with this column left out of its
        /// options.
        /// </summary>
        public class MethodName_Sort : SortNode
        {
            /// <summary>
            /// This is the parameterless form used by CreateNode.
            /// </summary>
            public MethodName_Sort()
            {
            }

            /// <summary>
            /// GetSortOptions calls this form with all three flags false.
            /// </summary>
            public MethodName_Sort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
               	IsItemNamed = isnamed;
            }

            public MethodName_Sort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
               	IsItemNamed = isnamed;
            }

            /// <summary>
            /// The blank node is of the same type, so its Name and Property stay "MethodName_".
            /// </summary>
            public override SortNode CreateNode()
            {
                return new MethodName_Sort();
            }

            override public string Name
            {
                get
                {
                    return "MethodName_";
                }
            }

            override public string Property
            {
                get
                {
                    return "MethodName_";
                }
            }

            /// <summary>
            /// Next is fixed at null, so QueryFromEventLogRef's null test on node.CurrThenBy is
            /// what ends a chain at this column.
            /// </summary>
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
                // node comes back as this node, so the recursion continues with MethodName_'s
                // chosen step.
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
                // Passing Asc overrides Ascending only for this call, and the node's own setting
                // is left unchanged.
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                // A parameter shared through Provider.p keeps the ordering lambdas built for one
                // query on the same root parameter.
                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                // With an accessor, this reads the accessor's MethodName_, which lets a
                // back-tracking or navigation step decide where the column is read from.
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "MethodName_") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "MethodName_") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, string>>;
                // The compiled delegate is used only by the two in-memory branches below.
                var compiledCond = pred.Compile();
                // for entity list
                if (Enum is IOrderedQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
                }
                else if (Enum is IQueryable<T>)
                {
                    // Reached only when Enum is a queryable that is not yet ordered.
                    if (localAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(pred);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    // In memory, ThenBy keeps the earlier ordering and only breaks its ties by
                    // MethodName_.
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
                // The parameter is stored for later calls on the same provider.
                Provider.p = p;
                // Reads MethodName_ from the given accessor, for example the parent expression a
                // navigation built.
                var expr = Expression.PropertyOrField(cac, "MethodName_") as Expression;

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

            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // Terms are joined in the order ToSql is called, which must match the order of the
                // sort chain.
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    // At the top level the column is qualified with the mapped schema and the
                    // EventLocations table, and the direction is added after it.
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "EventLocations" + rspecs._erq
                                    + "." + rspecs._elq + "MethodName_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "MethodName_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            protected override void loadOptions()
            {
                // MethodName_ is left out, and the other five columns are listed with EventID
                // first.
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {  new EventIDSort(false, false,false, false),
                    new ClassName_Sort(false, false,false, false),
                    new FileName_Sort(true, false,false, false),
                    new FullInfoSort(true, false,false, false),
                    new LineNumberSort(true, false,false, false),
                    }
                );

                // EventLogRef is appended last among the base options.
                optns.AddRange(new SortNode[] { new EventLogRefSort(false, false, false) });
                
                // Below the top level, the options are marked non-top before the CurrentTable
                // option is looked up.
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
                                // The break means at most one back-tracking option is added.
                                optns.Add(o);
                                break;
                            }
                        }
                    }
                }
                // The options are fixed here until loadOptions runs again.
                _thenBys = optns.ToArray();
            }
        }
        /// <summary>
        /// Sort node for FileName_. It is marked nullable where it is built.
        /// </summary>
        public class FileName_Sort : SortNode
        {
            /// <summary>
            /// This form leaves IsNullable at its default, while the option lists build FileName_
            /// with IsNullable true.
            /// </summary>
            public FileName_Sort()
            {
            }

            /// <summary>
            /// GetSortOptions calls this form with nullable true for FileName_.
            /// </summary>
            public FileName_Sort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
               	IsItemNamed = isnamed;
            }

            public FileName_Sort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
               	IsItemNamed = isnamed;
            }

            /// <summary>
            /// A node made here carries none of the nullable flags.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new FileName_Sort();
            }

            override public string Name
            {
                get
                {
                    return "FileName_";
                }
            }

            override public string Property
            {
                get
                {
                    return "FileName_";
                }
            }

            /// <summary>
            /// Next reads null, so nothing can be chained through this column except by CurrThenBy.
            /// </summary>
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
                // Appends FileName_, then the rest of the chosen chain.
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
                // localAsc is computed once and used by whichever branch below runs.
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                // FileName_ is read from d or from the accessor, so the same node serves both
                // top-level and navigated chains.
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "FileName_") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "FileName_") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, string>>;
                // The delegate form is needed for in-memory sequences, where null file names sort
                // by the default comparer.
                var compiledCond = pred.Compile();
                // for entity list
                if (Enum is IOrderedQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
                }
                else if (Enum is IQueryable<T>)
                {
                    // On an unordered queryable, FileName_ becomes the primary order and the store
                    // places any nulls.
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
                    // An unordered in-memory sequence is sorted by FileName_ alone, and null
                    // values come first when the order is ascending.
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
                // The chain's parameter replaces any earlier one on this provider.
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "FileName_") as Expression;

                // The selector's parameter is p even though the column comes from cac, which must
                // itself be built on p.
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

            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // Like the other columns, FileName_ gets a comma only when an earlier term exists.
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    // In SQL the position of NULLs in ORDER BY is decided by the database, not by
                    // this text.
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "EventLocations" + rspecs._erq
                                    + "." + rspecs._elq + "FileName_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "FileName_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            protected override void loadOptions()
            {
                // FileName_ is excluded, and the other two nullable columns keep IsNullable true
                // here.
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] { new EventIDSort(false, false,false, false),
                    new ClassName_Sort(false, false,false, false),
                    new MethodName_Sort(false, false,false, false),
                    new FullInfoSort(true, false,false, false),
                    new LineNumberSort(true, false,false, false),
                    }
                );

                // The navigation option is added for every column node in the same position.
                optns.AddRange(new SortNode[] { new EventLogRefSort(false, false, false) });
                
                if (!IsTopChain)
                {
                    foreach (SortNode o in optns)
                    {
                        o.IsTopChain = false;
                    }
                    // Without a previous node there is nothing to back-track to, so no
                    // CurrentTable option is added.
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
                // The new array replaces any earlier options for this node.
                _thenBys = optns.ToArray();
            }
        }
        /// <summary>
        /// Sort node for FullInfo. It is marked nullable where it is built.
        /// </summary>
        public class FullInfoSort : SortNode
        {
            /// <summary>
            /// This is the parameterless form used by CreateNode.
            /// </summary>
            public FullInfoSort()
            {
            }

            /// <summary>
            /// GetSortOptions passes nullable true for FullInfo through this form.
            /// </summary>
            public FullInfoSort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
               	IsItemNamed = isnamed;
            }

            public FullInfoSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
               	IsItemNamed = isnamed;
            }

            /// <summary>
            /// Returns a blank FullInfo node with default flags.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new FullInfoSort();
            }

            override public string Name
            {
                get
                {
                    return "FullInfo";
                }
            }

            override public string Property
            {
                get
                {
                    return "FullInfo";
                }
            }

            /// <summary>
            /// The setter ignores its value, so a FullInfo node never gains a Next.
            /// </summary>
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
                // Appends FullInfo, then recurses into the chosen next step when Append succeeded.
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
                // The override from Asc applies only to this Append. UpdateQuery passes null, so
                // the node's own direction applies there.
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                // Without a stored parameter, a new "d" parameter is created for this lambda
                // alone.
                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "FullInfo") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "FullInfo") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, string>>;
                // Building both forms means every Append compiles a delegate, whichever branch
                // then runs.
                var compiledCond = pred.Compile();
                // for entity list
                if (Enum is IOrderedQueryable<T>)
                {
                    // For example, an ordering by ClassName_ becomes ClassName_, then FullInfo.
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
                    // The in-memory sort is stable in LINQ to Objects, so equal FullInfo values
                    // keep their input order.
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
                // Provider.p is set here, so later calls through the parameterless Append reuse
                // it.
                Provider.p = p;
                // FullInfo is read through cac, the navigation's accessor.
                var expr = Expression.PropertyOrField(cac, "FullInfo") as Expression;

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

            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // An empty OrderExpr means this is the first ORDER BY term.
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    // The term uses this node's Ascending, which RepoSqlQuery sets from the lead
                    // for key columns.
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "EventLocations" + rspecs._erq
                                    + "." + rspecs._elq + "FullInfo" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "FullInfo" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            protected override void loadOptions()
            {
                // FullInfo is excluded, and FileName_ and LineNumber keep IsNullable true.
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] { new EventIDSort(false, false,false, false),
                    new ClassName_Sort(false, false,false, false),
                    new MethodName_Sort(false, false,false, false),
                    new FileName_Sort(true, false,false, false),
                    new LineNumberSort(true, false,false, false),
                    }
                );

                optns.AddRange(new SortNode[] { new EventLogRefSort(false, false, false) });
                
                // Non-top nodes pass that state on to their options.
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
                // The options are stored for ThenBys to return.
                _thenBys = optns.ToArray();
            }
        }
        /// <summary>
        /// Sort node for LineNumber. It is marked nullable where it is built.
        /// </summary>
        public class LineNumberSort : SortNode
        {
            /// <summary>
            /// This is the parameterless form used by CreateNode.
            /// </summary>
            public LineNumberSort()
            {
            }

            /// <summary>
            /// GetSortOptions uses this form with nullable true for LineNumber.
            /// </summary>
            public LineNumberSort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
               	IsItemNamed = isnamed;
            }

            public LineNumberSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
               	IsItemNamed = isnamed;
            }

            /// <summary>
            /// The copy is blank, so flags are lost unless the caller sets them again.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new LineNumberSort();
            }

            override public string Name
            {
                get
                {
                    return "LineNumber";
                }
            }

            override public string Property
            {
                get
                {
                    return "LineNumber";
                }
            }

            /// <summary>
            /// Next is constant null for this column node.
            /// </summary>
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
                // Append always reports this node back, so the recursion reads LineNumber's own
                // chosen step.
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
                // With Asc null, the node's stored direction decides.
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                // The shared parameter lets this lambda be combined with others built on the same
                // provider.
                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "LineNumber") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "LineNumber") as Expression;

                // The selector is cast to Func<T,string>. That cast gives null unless LineNumber
                // is a string member.
                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, string>>;
                // The delegate is ready for the in-memory branches if Enum is not queryable.
                var compiledCond = pred.Compile();
                // for entity list
                if (Enum is IOrderedQueryable<T>)
                {
                    if (localAsc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
                }
                else if (Enum is IQueryable<T>)
                {
                    // On an unordered queryable, the store orders by LineNumber first.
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
                    // An unordered in-memory sequence is sorted by LineNumber from scratch.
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
                // The chain's parameter is stored on this provider.
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "LineNumber") as Expression;

                // The lambda is built on p, so it fits the root sequence being ordered.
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

            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // The separator rule is the same as for every other column term.
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    // At the top level the term is qualified with the mapped schema and the
                    // EventLocations table, followed by ASC or DESC.
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "EventLocations" + rspecs._erq
                                    + "." + rspecs._elq + "LineNumber" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "LineNumber" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            protected override void loadOptions()
            {
                // LineNumber is left out of its own options.
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] { new EventIDSort(false, false,false, false),
                    new ClassName_Sort(false, false,false, false),
                    new MethodName_Sort(false, false,false, false),
                    new FileName_Sort(true, false,false, false),
                    new FullInfoSort(true, false,false, false),
                    }
                );

                // EventLogRef is offered from LineNumber as well.
                optns.AddRange(new SortNode[] { new EventLogRefSort(false, false, false) });
                
                if (!IsTopChain)
                {
                    foreach (SortNode o in optns)
                    {
                        o.IsTopChain = false;
                    }
                    // The CurrentTable option is taken from PrevBy's list, not created here.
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
                // These options feed NextSorters and _buildSorter for the step after LineNumber.
                _thenBys = optns.ToArray();
            }
        }
        /// <summary>
        /// Navigation node to the event log. It orders by nothing itself and sends ordering on to
        /// Next, which is a node from the event-log options.
        /// </summary>
        public class EventLogRefSort : SortNode
        {
            protected EventLogRepoBase set = null;

            public EventLogRefSort()
            {
                // Entity access means no direction token may follow. NextSorters offers the child
                // names right away.
                IsEntityAccess = true;
                IsTopChain = false;
            }

            /// <summary>
            /// Copies the base node and then the repository reference, so the copy refers to the
            /// same repository object.
            /// </summary>
            public override SortNode CreateCopy()
            {
                SortNode node = base.CreateCopy();
                (node as EventLogRefSort).set = set;
                return node;
            }

            /// <summary>
            /// Besides the flags, this form also sets IsEntityAccess and clears IsTopChain, as the
            /// parameterless form does.
            /// </summary>
            public EventLogRefSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsEntityAccess = true;
               	IsItemNamed = isnamed;
                IsTopChain = false;
            }

            public override SortNode CreateNode()
            {
                return new EventLogRefSort();
            }

            override public string Name
            {
                get
                {
                    return "EventLogRef";
                }
            }

            override public string Property
            {
                get
                {
                    return "EventLogRef";
                }
            }

            /// <summary>
            /// _next is the node chosen inside the event log. Unlike the column nodes, this Next
            /// can be set.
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

            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                // Append returns a null node when Next is null, so the extra null test is needed
                // here, unlike in the column nodes.
                if (node != null && node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }
            /// <summary>
            /// Builds the access to the navigation property and passes it to Next as the accessor.
            /// Without Next nothing is ordered and next is null.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                // next stays null when no child was chosen, and QueryFromEventLogRef then skips
                // the child's further steps.
                next = null;
                if (Next != null)
                {
                    Expression expr;
                    // d is the root parameter of type T, the event location, shared by everything
                    // appended through this chain.
                    var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                    if (Provider.Accessor == null)
                    {
                        // With no accessor this builds d.EventLogRef. With an accessor a, it
                        // builds a.EventLogRef.
                        expr = Expression.PropertyOrField(d, "EventLogRef") as Expression;
                    }
                    else
                    {
                        expr = Expression.PropertyOrField(Provider.Accessor, "EventLogRef") as Expression;
                    }

                    // p and the accessor are both stored on the child's provider before its Append
                    // runs, so a child that is itself a navigation extends the same path.
                    Next.Provider.p = d;
                    Next.Provider.Accessor = expr;
                    // The child orders by its column read through expr, for example d.EventLogRef
                    // followed by the child's column.
                    Next.Append<T>(d, expr, ref Enum, Asc, out next, out Suc);
                }
            }
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    // This node's own provider is updated too, so its stored path matches the path
                    // by which it was reached.
                    Provider.p = p;
                    Provider.Accessor = cac;
                    // Nested navigation: the accessor is extended one more step, for example d.A
                    // then d.A.EventLogRef.
                    cac = Expression.PropertyOrField(cac, "EventLogRef") as Expression;

                    Next.Provider.p = p;
                    Next.Provider.Accessor = cac;

                    // The child receives the extended accessor and the same root parameter, and
                    // reports the node it ended on.
                    Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Registers the join to EventLogs once per parent ref, reusing an existing entry. It
            /// then moves the current path to that join's alias, so the following column names are
            /// qualified with it.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                SetRefInfo current;

                // With no current ref, the navigation starts at the root table, so the join is
                // looked up among RefRoots.
                if (joins.CurrentRef == null)
                {
                    // SingleOrDefault reuses an existing join with this member name, so two
                    // EventLogRef steps from the root share one join.
                    current = joins.RefRoots.Where(d => d.MemberRef == "EventLogRef").SingleOrDefault();
                    if (current == null)
                    {

                        current = new SetRefInfo();
                        // The target is the EventLogs table under the mapped schema, and the
                        // current side is EventLocations.
                        current.JointSetPath_ = rspecs.mapSchema("dbo");
                        current.JointSetName_ = "EventLogs";
                        // The join is EventLocations.EventID to EventLogs.ID.
                        current.JointKeys_ = new string[] { "ID" };

                        current.CurrSetPath_ = rspecs.mapSchema("dbo");
                        current.CurrSetName_ = "EventLocations";
                        current.CurrKeys_ = new string[] { "EventID" };

                        current.MemberRef = "EventLogRef";

                        // A new root join is registered only once. Later lookups find it by
                        // MemberRef.
                        joins.RefRoots.Add(current);
                    }
                }
                else
                {
                    // Inside another join, the lookup is among that join's children, so the same
                    // member under different parents gives separate joins.
                    current = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "EventLogRef").SingleOrDefault();
                    if (current == null)
                    {

                        current = new SetRefInfo();
                        current.JointSetPath_ = rspecs.mapSchema("dbo");
                        current.JointSetName_ = "EventLogs";
                        current.JointKeys_ = new string[] { "ID" };

                        current.CurrSetPath_ = rspecs.mapSchema("dbo");
                        current.CurrSetName_ = "EventLocations";
                        current.CurrKeys_ = new string[] { "EventID" };

                        current.MemberRef = "EventLogRef";

                        // The child is attached and linked back to its parent, which forms the
                        // tree the alias path is taken from.
                        joins.CurrentRef.ChildRefs.Add(current);
                        current.ParentRef = joins.CurrentRef;
                    }
                }
                // CurrentRef moves to this join so that a further navigation nests under it.
                joins.CurrentRef = current;
                // GetRefPath("_") gives this join's alias path. The trailing "." lets the column
                // nodes' ToSql append the quoted column directly.
                sqlexpr.CurrentPath = current.GetRefPath(@"_") + @".";
                // PathAppended switches the column nodes to the alias branch until CurrTableSort
                // clears it.
                sqlexpr.PathAppended = true;
            }

            protected override void loadOptions()
            {
                // Uses the event log's own options with back-tracking on, which includes a
                // CurrentTable option for returning.
                List<SortToken> opts = EventLogRepoBase.GetSortOptions(true);
                // The option nodes come from the event log's option list.
                List<SortNode> optns = new List<SortNode>();
                foreach (SortToken opt in opts)
                {
                    optns.Add(opt.Node);
                    // Each option node is marked non-top before it is offered. In the column nodes
                    // of this file, a false IsTopChain makes loadOptions add the CurrentTable
                    // option from PrevBy's list.
                    opt.Node.IsTopChain = false;
                }
                // These are the event log's nodes, so steps after EventLogRef are resolved by name
                // against that set's columns.
                _thenBys = optns.ToArray();
            }
        }
        /// <summary>
        /// Back-tracking node. It resets the join path to the root table and lets Next order by a
        /// column of this table.
        /// </summary>
        public class CurrTableSort : CurrTableSortBase
        {
            /// <summary>
            /// The set type is the event-location set, which is the table this node returns to.
            /// </summary>
            override public string SetTypeID
            {
                get
                {
                    return "EventLocationSetDS";
                }
            }
            /// <summary>
            /// _next is the column of this table to order by after returning.
            /// </summary>
            private SortNode _next = null;
            public CurrTableSort()
            {
                // Marked as entity access, so NextSorters lists columns to follow it instead of
                // asc and desc.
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

            /// <summary>
            /// Next is settable, like the navigation node's and unlike the column nodes'.
            /// </summary>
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
            /// Returns a blank back-tracking node.
            /// </summary>
            override public SortNode CreateNode()
            {
                return new CurrTableSort();
            }

            override public void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                // Append returns null when Next is null, so node is tested before its CurrThenBy
                // is read.
                if (node != null && node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            override public void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }

            override public void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                // next stays null when no column was chosen after CurrentTable.
                next = null;
                if (Next != null)
                {
                    // Next is given this node's parameter, so the column lambda is built on the
                    // chain's root parameter.
                    Next.Provider.p = Provider.p;
                    // Accessor is cleared so that Next reads straight off the parameter, that is
                    // the root entity, and not through the navigation.
                    Next.Provider.Accessor = null;
                    // Next uses the plain Append, so with Next set to ClassName_Sort on an ordered
                    // query this appends ThenBy(d => d.ClassName_).
                    Next.Append<T>(ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// cac is ignored in this overload, because returning to this table means reading
            /// straight from p.
            /// </summary>
            override public void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Next.Provider.p = p;
                    Next.Provider.Accessor = null;
                    // The parameterless-accessor Append of Next reads its column directly off p.
                    Next.Append<T>(ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// It adds no ORDER BY term of its own. The next node's ToSql writes the column.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // Clearing the current ref and path makes the following ORDER BY columns use the
                // root table name again.
                joins.CurrentRef = null;
                sqlexpr.CurrentPath = "";
                // With PathAppended false, the next column term is qualified with the mapped
                // schema and the EventLocations table again.
                sqlexpr.PathAppended = false;
            }

            /// <summary>
            /// Empty on purpose: the options after back-tracking come from the target table's
            /// lists.
            /// </summary>
            protected override void loadOptions()
            {
            }
        }

        #endregion 
    }
}
