/*
 * Sort option nodes for UserAppMember queries, each able to apply its ordering to a LINQ sequence
 * and to write the matching SQL ORDER BY fragment. The five column nodes order by one member each
 * and, through loadOptions, list the other columns plus the two reference nodes as possible
 * follow-ups. Application_RefSort and UserRefSort keep the option chosen inside the referenced set
 * in Next, extend the member-access expression through the reference before handing it on, and in
 * ToSql add or reuse a join in the shared SetRefTree and set the alias path that the next column
 * uses. CurrTableSort returns to the root set by clearing that accessor and path. Nodes pass state
 * only through their Provider's p and Accessor, the SqlQueryExpr path fields and the SetRefTree
 * cursor, so they have to run in chain order.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;
using System.Collections.Generic;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class UserAppMemberRepoBase
    {
        #region common SQL query sorter node

        /// <summary>
        /// Orders by ApplicationID, a string key column; as a column node it ends any reference
        /// path.
        /// </summary>
        public class ApplicationIDSort : SortNode
        {
            /// <summary>
            /// Parameterless form used by CreateNode; every flag keeps the value SortNode gives it.
            /// </summary>
            public ApplicationIDSort()
            {
            }

            /// <summary>
            /// The three-flag form sets IsNullable, IsNullWrapped and IsItemNamed and leaves IsBool
            /// untouched.
            /// </summary>
            public ApplicationIDSort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// The four-flag form also sets IsBool; loadOptions in the sibling nodes builds
            /// ApplicationIDSort with this form, all flags false.
            /// </summary>
            public ApplicationIDSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// Returns a blank node of the same kind, without the flags or state of this one.
            /// </summary>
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

            /// <summary>
            /// Column nodes have no Next; the getter returns null and the setter discards any
            /// value, so reference navigation stops here.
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
            /// Applies this column's ordering, then the chosen follow-up (CurrThenBy) recursively,
            /// stopping when none is chosen or an append reports failure. Append returns this node
            /// as next, so CurrThenBy is read from this node itself.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                if (node.CurrThenBy != null && Suc)
                    node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            /// <summary>
            /// Passes a null Asc, so the node's own Ascending setting decides the direction.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);
            }
            /// <summary>
            /// Builds a key selector for ApplicationID whose lambda always takes the root entity d.
            /// The key is read from d directly, or from Provider.Accessor when a reference node has
            /// set one. Sequences that are already ordered get ThenBy or ThenByDescending so that
            /// earlier keys keep precedence, and unordered ones start a new OrderBy. Queryable
            /// sources receive the expression tree, and in-memory ones the compiled delegate.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                // A given Asc overrides Ascending for this call only; the node's own setting is
                // not changed.
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                // Reusing Provider.p keeps the lambda parameter the same object that Accessor was
                // built from. A new parameter would not bind to that expression, and compiling the
                // lambda would fail.
                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "ApplicationID") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "ApplicationID") as Expression;

                // The cast gives a typed Expression<Func<T, string>>, matching ApplicationID as a
                // string member.
                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, string>>;
                var compiledCond = pred.Compile();
                // IOrderedQueryable is tested before IQueryable because every ordered queryable is
                // also a queryable; in the same way IOrderedEnumerable is tested before the plain
                // fallback.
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
                    // A plain sequence, such as a list, starts a new in-memory ordering with the
                    // compiled selector.
                    if (localAsc)
                        Enum = Enum.OrderBy(compiledCond);
                    else
                        Enum = Enum.OrderByDescending(compiledCond);
                }
            }
            /// <summary>
            /// Called by a reference node with the root parameter p and cac, the expression that
            /// reaches the referenced entity. The key becomes cac.ApplicationID, so through a
            /// reference R the selector is d =&gt; d.R.ApplicationID. Ordering then follows the
            /// same four cases as the other overload.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                // Storing p lets any node that runs later with this provider build lambdas over
                // the same parameter.
                Provider.p = p;
                // Provider.Accessor is not used here; cac from the caller is the only source of
                // the path.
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
            /// Appends this column to sqlexpr.OrderExpr. Without a join path the column is
            /// qualified by the mapped dbo schema and the UserAppMembers table. After a reference
            /// node it is qualified by CurrentPath, the join alias. The direction comes from
            /// Ascending alone, not from the Asc argument used in memory.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // ", " is added only when earlier columns are already present, so the first column
                // has no leading comma.
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                // PathAppended is set by a reference node's ToSql and cleared by CurrTableSort,
                // which decides the qualifier used here.
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "UserAppMembers" + rspecs._erq
                                    + "." + rspecs._elq + "ApplicationID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "ApplicationID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Builds ThenBys from every other column of this set, then the two references. When
            /// this node was reached through a reference (IsTopChain false), each new option is
            /// marked the same way, and the first current-table option among PrevBy's ThenBys is
            /// appended. That option is the same instance, not a copy, so the user can step back
            /// out of the referenced set.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new UserIDSort(false, false,false, false),
                    new LastActivityDateSort(true, true,false, false),
                    new LastStatusChangeSort(true, true,false, false),
                    new MemberStatusSort(true, false,false, false),
                    }
                );

                optns.AddRange(new SortNode[] { new Application_RefSort(false, false, false), new UserRefSort(false, false, false) });

                // Top-of-chain nodes get no back-tracking option, since there is no outer set to
                // return to.
                if (!IsTopChain)
                {
                    foreach (SortNode o in optns)
                    {
                        o.IsTopChain = false;
                    }
                    // With no PrevBy, no back-tracking option can be found and none is added.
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
                // _thenBys is replaced as a whole; the order set above is the order in which
                // options are listed to users.
                _thenBys = optns.ToArray();
            }
        }

        /// <summary>
        /// Orders by UserID, the second key column; it works like ApplicationIDSort, with
        /// ApplicationID among its follow-ups instead of itself.
        /// </summary>
        public class UserIDSort : SortNode
        {
            /// <summary>
            /// Used by CreateNode; flags stay at their SortNode defaults.
            /// </summary>
            public UserIDSort()
            {
            }

            public UserIDSort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            public UserIDSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new UserIDSort();
            }

            override public string Name
            {
                get
                {
                    return "UserID";
                }
            }

            override public string Property
            {
                get
                {
                    return "UserID";
                }
            }

            /// <summary>
            /// The setter ignores assignments, so a UserID node can never lead into another node
            /// through Next.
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
            /// Example: with CurrThenBy set to an ascending ApplicationID node, a list is first
            /// ordered by UserID with OrderBy, then by ApplicationID with ThenBy through the
            /// recursive call.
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
            /// Example: for an IQueryable that is not yet ordered, with Asc false, the result is
            /// OrderByDescending over d.UserID as an expression tree, left for the query provider
            /// to translate.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                // If a reference node earlier set Provider.p and Accessor, the selector reads
                // UserID from the referenced entity through Accessor instead of from d.
                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "UserID") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "UserID") as Expression;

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
            /// Reached from a reference node; cac already points at the referenced entity, and p is
            /// kept in Provider so that later nodes share the same lambda parameter.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                // Overwriting Provider.p here means the last reference path to reach this node
                // decides the parameter it reuses.
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "UserID") as Expression;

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
            /// Example: when OrderExpr already holds the ApplicationID clause and no join is
            /// active, this adds ", " and then the schema-qualified UserAppMembers.UserID column
            /// with ASC or DESC.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                // When a join is active, CurrentPath already ends in ".", so only the quoted
                // column name follows it.
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "UserAppMembers" + rspecs._erq
                                    + "." + rspecs._elq + "UserID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "UserID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// UserID's follow-ups leave out UserID itself, so the same column cannot be chosen
            /// again directly after it.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new ApplicationIDSort(false, false,false, false),
                    new LastActivityDateSort(true, true,false, false),
                    new LastStatusChangeSort(true, true,false, false),
                    new MemberStatusSort(true, false,false, false),
                    }
                );

                optns.AddRange(new SortNode[] { new Application_RefSort(false, false, false), new UserRefSort(false, false, false) });

                // Only nodes under a reference mark their options as not top of chain and pull in
                // the back-tracking option.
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
        /// Orders by LastActivityDate, selected as a nullable DateTime; GetSortOptions creates it
        /// nullable and wrapped.
        /// </summary>
        public class LastActivityDateSort : SortNode
        {
            public LastActivityDateSort()
            {
            }

            public LastActivityDateSort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// Sibling nodes build this with the four-flag form, passing true for nullable and
            /// wrapped.
            /// </summary>
            public LastActivityDateSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new LastActivityDateSort();
            }

            override public string Name
            {
                get
                {
                    return "LastActivityDate";
                }
            }

            override public string Property
            {
                get
                {
                    return "LastActivityDate";
                }
            }

            /// <summary>
            /// A column node; Next stays null whatever is assigned.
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
            /// Runs its own ordering first, so LastActivityDate stays the primary key even when a
            /// follow-up is chosen.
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
            /// The selector type is Func&lt;T, DateTime?&gt;. In memory, the default comparer for
            /// DateTime? places null before any date, so ascending lists entities with no date
            /// first; a queryable source leaves null ordering to the database.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "LastActivityDate") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "LastActivityDate") as Expression;

                // The cast depends on LastActivityDate being a DateTime? member; the string cast
                // the key columns use would not match it.
                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, DateTime?>>;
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
            /// Reference-path form: the selector becomes d =&gt; d.R.LastActivityDate for a
            /// reference expression R, with the same DateTime? typing.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "LastActivityDate") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { p }) as Expression<Func<T, DateTime?>>;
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
            /// Writes the LastActivityDate column with ASC or DESC, qualified by the base table or
            /// by the active join alias.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "UserAppMembers" + rspecs._erq
                                    + "." + rspecs._elq + "LastActivityDate" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "LastActivityDate" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Follow-ups are the two keys, LastStatusChange and MemberStatus, then the two
            /// references. Example: [LastActivityDate, desc, ApplicationID] orders newest activity
            /// first and breaks ties by ApplicationID.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new ApplicationIDSort(false, false,false, false),
                    new UserIDSort(false, false,false, false),
                    new LastStatusChangeSort(true, true,false, false),
                    new MemberStatusSort(true, false,false, false),
                    }
                );

                optns.AddRange(new SortNode[] { new Application_RefSort(false, false, false), new UserRefSort(false, false, false) });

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
        /// Orders by LastStatusChange, the second nullable DateTime column, created nullable and
        /// wrapped like LastActivityDate.
        /// </summary>
        public class LastStatusChangeSort : SortNode
        {
            public LastStatusChangeSort()
            {
            }

            public LastStatusChangeSort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// Four-flag form used by the sibling nodes' loadOptions, with nullable and wrapped
            /// set.
            /// </summary>
            public LastStatusChangeSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new LastStatusChangeSort();
            }

            override public string Name
            {
                get
                {
                    return "LastStatusChange";
                }
            }

            override public string Property
            {
                get
                {
                    return "LastStatusChange";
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
            /// Stops after its own ordering when no CurrThenBy is chosen, so that ordering alone is
            /// applied.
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
            /// Same four ordering cases as the other column nodes, here over a DateTime? selector
            /// for LastStatusChange.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "LastStatusChange") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "LastStatusChange") as Expression;

                // The typed cast matches only a DateTime? member named LastStatusChange.
                var pred = Expression.Lambda(expr, new ParameterExpression[] { d }) as Expression<Func<T, DateTime?>>;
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
            /// Reached through a reference, it reads LastStatusChange from cac, the referenced
            /// entity, and stores p for later nodes.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "LastStatusChange") as Expression;

                var pred = Expression.Lambda(expr, new ParameterExpression[] { p }) as Expression<Func<T, DateTime?>>;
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
            /// Qualifies LastStatusChange either with the mapped schema and UserAppMembers or with
            /// CurrentPath set by the last reference node.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "UserAppMembers" + rspecs._erq
                                    + "." + rspecs._elq + "LastStatusChange" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "LastStatusChange" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Follow-ups are the two keys, LastActivityDate and MemberStatus, then the references,
            /// in that order.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new ApplicationIDSort(false, false,false, false),
                    new UserIDSort(false, false,false, false),
                    new LastActivityDateSort(true, true,false, false),
                    new MemberStatusSort(true, false,false, false),
                    }
                );

                optns.AddRange(new SortNode[] { new Application_RefSort(false, false, false), new UserRefSort(false, false, false) });

                // Under a reference, the options created here inherit IsTopChain false, which
                // matters when their own loadOptions runs.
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
        /// Orders by MemberStatus as a string selector; GetSortOptions creates it nullable but not
        /// wrapped.
        /// </summary>
        public class MemberStatusSort : SortNode
        {
            public MemberStatusSort()
            {
            }

            public MemberStatusSort(bool nullable, bool wrapped,bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// The sibling nodes build it as nullable, not wrapped, not boolean and not item-named.
            /// </summary>
            public MemberStatusSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new MemberStatusSort();
            }

            override public string Name
            {
                get
                {
                    return "MemberStatus";
                }
            }

            override public string Property
            {
                get
                {
                    return "MemberStatus";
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
            /// Applies the MemberStatus ordering, then any chosen follow-up, passing along the
            /// success flag.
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
            /// MemberStatus is selected as a string, so in memory it is ordered with the default
            /// string comparer.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;

                var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                var expr = Provider.Accessor == null ? Expression.PropertyOrField(d, "MemberStatus") as Expression
                    : Expression.PropertyOrField(Provider.Accessor, "MemberStatus") as Expression;

                // The cast expects MemberStatus to be a string member, as with the two keys.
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
            /// Reference form: the key is read as cac.MemberStatus, and the ordering is added to
            /// Enum as in the other overload.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool localAsc = Asc != null ? Asc.Value : Ascending;
                Provider.p = p;
                var expr = Expression.PropertyOrField(cac, "MemberStatus") as Expression;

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
            /// Adds the MemberStatus column to ORDER BY, after a ", " when other columns come
            /// first.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string spliter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "UserAppMembers" + rspecs._erq
                                    + "." + rspecs._elq + "MemberStatus" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                    sqlexpr.OrderExpr.Append(spliter + sqlexpr.CurrentPath + rspecs._elq + "MemberStatus" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// MemberStatus leads to the two keys, the two date columns and then the two
            /// references.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> optns = new List<SortNode>(
                    new SortNode[] {
                    new ApplicationIDSort(false, false,false, false),
                    new UserIDSort(false, false,false, false),
                    new LastActivityDateSort(true, true,false, false),
                    new LastStatusChangeSort(true, true,false, false),
                    }
                );

                optns.AddRange(new SortNode[] { new Application_RefSort(false, false, false), new UserRefSort(false, false, false) });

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
        /// Reference node for Application_Ref. It orders by a column of the referenced Applications
        /// rows chosen in Next, never by the reference itself, and joins on ApplicationID against
        /// ID.
        /// </summary>
        public class Application_RefSort : SortNode
        {
            protected Application_RepoBase set = null;

            /// <summary>
            /// Reference nodes are entity-access and never top of chain, so column nodes chosen
            /// under them add the back-tracking option.
            /// </summary>
            public Application_RefSort()
            {
                IsEntityAccess = true;
                IsTopChain = false;
            }

            /// <summary>
            /// Copies the set field into the node that SortNode's CreateCopy makes.
            /// </summary>
            public override SortNode CreateCopy()
            {
                SortNode node = base.CreateCopy();
                (node as Application_RefSort).set = set;
                return node;
            }

            /// <summary>
            /// Unlike the column nodes, this form also forces IsEntityAccess true and IsTopChain
            /// false.
            /// </summary>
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

            private SortNode _next = null;
            /// <summary>
            /// Holds the option chosen inside the referenced set; while it is null, appending
            /// changes nothing.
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
            /// next can be null when no option inside the reference is chosen, so it is checked
            /// before CurrThenBy is read.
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
            /// Builds d.Application_Ref, or Accessor.Application_Ref when this reference is itself
            /// reached through another one. It primes Next's provider with the root parameter and
            /// that expression and calls Next's reference-path Append. The ordering and next node
            /// reported back are Next's. With no Next, Suc stays true, next is null and Enum is
            /// unchanged.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                // Without a chosen inner option there is no key to order by, so the reference adds
                // nothing.
                if (Next != null)
                {
                    Expression expr;
                    // The root parameter comes from Provider.p when an outer node set one, which
                    // keeps one parameter across the whole chain.
                    var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                    if (Provider.Accessor == null)
                    {
                        expr = Expression.PropertyOrField(d, "Application_Ref") as Expression;
                    }
                    else
                    {
                        expr = Expression.PropertyOrField(Provider.Accessor, "Application_Ref") as Expression;
                    }

                    // Next's provider is set as well as passed as arguments, so that a later node
                    // in Next's own chain can rely on Provider.p and Accessor.
                    Next.Provider.p = d;
                    Next.Provider.Accessor = expr;
                    Next.Append<T>(d, expr, ref Enum, Asc, out next, out Suc);
                }
            }
            /// <summary>
            /// Used when this reference follows another reference. It records the incoming
            /// parameter and accessor on its own provider, extends the accessor by Application_Ref
            /// and forwards to Next. Example: an incoming cac of d.X becomes d.X.Application_Ref
            /// for Next.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Provider.p = p;
                    Provider.Accessor = cac;
                    // cac is reassigned only after it has been stored in Provider.Accessor, so
                    // this node keeps the path up to the reference, not through it.
                    cac = Expression.PropertyOrField(cac, "Application_Ref") as Expression;

                    Next.Provider.p = p;
                    Next.Provider.Accessor = cac;

                    Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Records the join to Applications, from UserAppMembers.ApplicationID to
            /// Applications.ID, in the SetRefTree. At the top level it is looked up or created
            /// among RefRoots; under another reference, among CurrentRef's ChildRefs, with
            /// ParentRef linked. Reusing an existing entry keeps a single join for several sort
            /// keys through the same reference.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                SetRefInfo current;

                // A null CurrentRef means no reference has been walked yet, or CurrTableSort has
                // reset the cursor.
                if (joins.CurrentRef == null)
                {
                    // SingleOrDefault expects at most one root per member name, which the
                    // create-only-if-missing step maintains.
                    current = joins.RefRoots.Where(d => d.MemberRef == "Application_Ref").SingleOrDefault();
                    if (current == null)
                    {
                        current = new SetRefInfo();
                        current.JointSetPath_ = rspecs.mapSchema("dbo");
                        current.JointSetName_ = "Applications";
                        current.JointKeys_ = new string[] { "ID" };

                        current.CurrSetPath_ = rspecs.mapSchema("dbo");
                        current.CurrSetName_ = "UserAppMembers";
                        current.CurrKeys_ = new string[] { "ApplicationID" };

                        current.MemberRef = "Application_Ref";

                        joins.RefRoots.Add(current);
                    }
                }
                else
                {
                    // Nested joins are kept per parent, so the same reference reached along two
                    // different paths gives two separate joins.
                    current = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "Application_Ref").SingleOrDefault();
                    if (current == null)
                    {
                        current = new SetRefInfo();
                        current.JointSetPath_ = rspecs.mapSchema("dbo");
                        current.JointSetName_ = "Applications";
                        current.JointKeys_ = new string[] { "ID" };

                        current.CurrSetPath_ = rspecs.mapSchema("dbo");
                        current.CurrSetName_ = "UserAppMembers";
                        current.CurrKeys_ = new string[] { "ApplicationID" };

                        current.MemberRef = "Application_Ref";

                        joins.CurrentRef.ChildRefs.Add(current);
                        // ParentRef lets GetRefPath build the alias from the whole chain of joins.
                        current.ParentRef = joins.CurrentRef;
                    }
                }
                // Moves the cursor to this join, so a following reference nests under it.
                joins.CurrentRef = current;
                // CurrentPath becomes the join path joined with "_" plus ".", and the next
                // column's ToSql writes its quoted column name straight after it.
                sqlexpr.CurrentPath = current.GetRefPath(@"_") + @".";
                sqlexpr.PathAppended = true;
            }

            /// <summary>
            /// Follow-ups are the Application set's own options, requested with back-tracking on so
            /// that they include its current-table option. Each is marked as not top of chain.
            /// </summary>
            protected override void loadOptions()
            {
                // Application_RepoBase.GetSortOptions creates new tokens on each call, so these
                // nodes are not shared with other queries.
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
        /// Reference node for UserRef, which joins Users on UserAppMembers.UserID against Users.ID
        /// and orders by the User column chosen in Next.
        /// </summary>
        public class UserRefSort : SortNode
        {
            protected UserRepoBase set = null;

            /// <summary>
            /// Like Application_RefSort, it is created entity-access and not top of chain.
            /// </summary>
            public UserRefSort()
            {
                IsEntityAccess = true;
                IsTopChain = false;
            }

            public override SortNode CreateCopy()
            {
                SortNode node = base.CreateCopy();
                (node as UserRefSort).set = set;
                return node;
            }

            /// <summary>
            /// Sets the nullable, wrapped and named flags while also forcing reference-node status.
            /// </summary>
            public UserRefSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsEntityAccess = true;
                IsItemNamed = isnamed;
                IsTopChain = false;
            }

            public override SortNode CreateNode()
            {
                return new UserRefSort();
            }

            override public string Name
            {
                get
                {
                    return "UserRef";
                }
            }

            override public string Property
            {
                get
                {
                    return "UserRef";
                }
            }

            private SortNode _next = null;
            /// <summary>
            /// The User-set option chosen after this reference; null means nothing will be ordered
            /// yet.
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
            /// Guards against a null next, returned when no option inside Users is chosen.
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
            /// Builds d.UserRef, or Accessor.UserRef when this reference is itself reached through
            /// another one, primes Next's provider and forwards to Next's reference-path Append.
            /// Example: with Next ordering by a User column C, the selector becomes d =&gt;
            /// d.UserRef.C.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Expression expr;
                    // Sharing Provider.p keeps the reference expression and Next's lambda bound to
                    // one parameter.
                    var d = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                    if (Provider.Accessor == null)
                    {
                        expr = Expression.PropertyOrField(d, "UserRef") as Expression;
                    }
                    else
                    {
                        expr = Expression.PropertyOrField(Provider.Accessor, "UserRef") as Expression;
                    }

                    Next.Provider.p = d;
                    Next.Provider.Accessor = expr;
                    Next.Append<T>(d, expr, ref Enum, Asc, out next, out Suc);
                }
            }
            /// <summary>
            /// Chained form for reaching UserRef through an earlier reference: it stores the
            /// incoming path, then adds UserRef for Next.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Provider.p = p;
                    Provider.Accessor = cac;
                    cac = Expression.PropertyOrField(cac, "UserRef") as Expression;

                    Next.Provider.p = p;
                    Next.Provider.Accessor = cac;

                    Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Adds or reuses the Users join keyed by UserID against ID, then points the cursor and
            /// CurrentPath at it. Example: a path UserRef then a User column yields that column
            /// qualified by the UserRef join alias.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                SetRefInfo current;

                if (joins.CurrentRef == null)
                {
                    current = joins.RefRoots.Where(d => d.MemberRef == "UserRef").SingleOrDefault();
                    if (current == null)
                    {
                        current = new SetRefInfo();
                        current.JointSetPath_ = rspecs.mapSchema("dbo");
                        current.JointSetName_ = "Users";
                        current.JointKeys_ = new string[] { "ID" };

                        current.CurrSetPath_ = rspecs.mapSchema("dbo");
                        current.CurrSetName_ = "UserAppMembers";
                        current.CurrKeys_ = new string[] { "UserID" };

                        current.MemberRef = "UserRef";

                        joins.RefRoots.Add(current);
                    }
                }
                else
                {
                    // Under an outer reference the join is looked up only among that reference's
                    // children.
                    current = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "UserRef").SingleOrDefault();
                    if (current == null)
                    {
                        current = new SetRefInfo();
                        current.JointSetPath_ = rspecs.mapSchema("dbo");
                        current.JointSetName_ = "Users";
                        current.JointKeys_ = new string[] { "ID" };

                        current.CurrSetPath_ = rspecs.mapSchema("dbo");
                        current.CurrSetName_ = "UserAppMembers";
                        current.CurrKeys_ = new string[] { "UserID" };

                        current.MemberRef = "UserRef";

                        joins.CurrentRef.ChildRefs.Add(current);
                        current.ParentRef = joins.CurrentRef;
                    }
                }
                // After this step, PathAppended makes the next column node use the alias instead
                // of the base table.
                joins.CurrentRef = current;
                sqlexpr.CurrentPath = current.GetRefPath(@"_") + @".";
                sqlexpr.PathAppended = true;
            }

            /// <summary>
            /// Options are the User set's list with back-tracking, so the user can return from
            /// Users to the set that referenced it.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortToken> opts = UserRepoBase.GetSortOptions(true);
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
        /// Back-tracking option for this set, listed as "this" by NextSorters. It has no column of
        /// its own and hands the ordering to Next on the root entity.
        /// </summary>
        public class CurrTableSort : CurrTableSortBase
        {
            override public string SetTypeID
            {
                get
                {
                    return "UserAppMemberSetDS";
                }
            }
            /// <summary>
            /// The option chosen after stepping back; with none chosen, appending does nothing.
            /// </summary>
            private SortNode _next = null;
            /// <summary>
            /// Marked entity-access, so NextSorters keeps offering options after it instead of
            /// asking for a direction.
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

            /// <summary>
            /// Unlike column nodes, Next here is stored, because stepping back still needs a column
            /// to order by.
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

            override public SortNode CreateNode()
            {
                return new CurrTableSort();
            }

            /// <summary>
            /// Checks next for null, which happens when no column is chosen after stepping back.
            /// </summary>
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
            /// Clears Next's Accessor so that Next reads its column straight from the root
            /// parameter instead of from a referenced entity. p is passed through unchanged, and
            /// Next runs through its plain Append.
            /// </summary>
            override public void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Next.Provider.p = Provider.p;
                    // With Accessor null, a column node takes the d.Property branch of its
                    // selector.
                    Next.Provider.Accessor = null;
                    Next.Append<T>(ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// The incoming cac is dropped for the same reason; only the parameter p is kept, so
            /// the column after it is ordered on the root entity.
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
            /// Resets the join cursor and path so that the following column is qualified by its
            /// base table again, and a following reference starts a new root join.
            /// </summary>
            override public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                joins.CurrentRef = null;
                sqlexpr.CurrentPath = "";
                sqlexpr.PathAppended = false;
            }

            /// <summary>
            /// Adds nothing, so this node offers no ThenBys of its own.
            /// </summary>
            protected override void loadOptions()
            {
            }
        }

        #endregion
    }
}
