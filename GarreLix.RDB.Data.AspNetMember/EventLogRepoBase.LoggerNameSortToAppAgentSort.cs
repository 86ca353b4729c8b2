/*
 * Nested sort nodes order event log records by one column each. They work on in-memory sequences
 * and on LINQ queries, and three of them also write their column into a SQL ORDER BY clause.
 * Append builds a key lambda for its column and compiles it, then picks OrderBy or ThenBy from the
 * runtime type of the sequence, so a chain of nodes gives a primary key followed by tie breakers.
 * The expression-based Append stores its parameter in Provider.p, and later calls of the other
 * overload read it back along with Provider.Accessor. loadOptions fills _thenBys with the columns
 * that may follow the current one.
 */
namespace GarreLix.RDB.Data.AspNetMember
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;

	public abstract partial class EventLogRepoBase : IJointSet
	{
		#region LoggerNameSort

		public partial class LoggerNameSort : SortNode
		{
			/// <summary>
			/// Sorts Enum in place by LoggerName. Suc is always true and next is always this node,
			/// so the caller goes on with this node's own then-by choice.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
			    Suc = true;
			    next = this;

			    // A null Asc falls back to the Ascending property; Asc false gives a descending
			    // sort even when Ascending is true.
			    var ascending = Asc.HasValue ? Asc.Value : Ascending;
			    Expression<Func<T, String>> expr;
			    // Reuses a parameter left in Provider.p by an earlier expression-based call, so a
			    // key read through Provider.Accessor can share that parameter; a fresh parameter
			    // named d is made only when none is stored.
			    var d = Provider.p == null ?
			        Expression.Parameter(typeof (T), "d")
				:Provider.p;

                Func<T, String> func;
			    // Without an accessor the key is d.LoggerName, read straight off the element; with
			    // one, the member is read off the accessor expression while the lambda still takes
			    // the element as its parameter. The cast gives a typed lambda only when the member
			    // is of type String.
			    if (Provider.Accessor == null)
			        expr = Expression.Lambda(Expression.PropertyOrField(d, "LoggerName"), d) as Expression<Func<T, String>>;
                else
                    expr = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "LoggerName"), d) as Expression<Func<T, String>>;
                // The compiled delegate serves the in-memory branches, while the queryable
                // branches take the expression tree so a query provider can translate it.
                func = expr.Compile();

                // Ordered sources are tested before unordered ones, so an existing ordering is
                // extended with ThenBy rather than replaced. Queryable sources are tested before
                // the enumerable ones, so a query keeps the expression form.
                if (Enum is IOrderedQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr);
                }
                else if (Enum is IQueryable<T>)
                {
                    // An unordered query starts its ordering here, which makes LoggerName the
                    // primary key.
                    if (ascending)
                        Enum = (Enum as IQueryable<T>).OrderBy(expr);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(expr);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    // An ordered in-memory sequence takes LoggerName as a secondary key, used only
                    // among elements tied on earlier keys.
                    if (ascending)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(func);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(func);
                }
                else
                {
                    // A plain sequence gets a fresh ordering; any earlier order survives only as
                    // the tie order, because LINQ to Objects OrderBy is stable.
                    if (ascending)
                        Enum = Enum.OrderBy(func);
                    else
                        Enum = Enum.OrderByDescending(func);
                }
            }

			/// <summary>
			/// Variant where the caller supplies the element parameter p and an expression cac from
			/// which the column is read.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
			    Suc = true;
			    next = this;

			    var ascending = Asc.HasValue ? Asc.Value : Ascending;
                // Writes p into shared Provider state, so later calls of the parameterless
                // overload build their lambdas over this parameter instead of a new one.
                Provider.p = p;
                // The key is cac.LoggerName inside a lambda over p. Any parameter that cac refers
                // to must be p, or Compile cannot bind it.
                Expression<Func<T, String>> expr = Expression.Lambda(Expression.PropertyOrField(cac, "LoggerName"), p) as Expression<Func<T, String>>;
			    Func<T, String> func = expr.Compile();


                // Same four-way choice as the other overload: ThenBy for ordered sources, OrderBy
                // otherwise, the expression tree for queries and the delegate for in-memory
                // sequences.
                if (Enum is IOrderedQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IQueryable<T>).OrderBy(expr);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(expr);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(func);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(func);
                }
                else
                {
                    if (ascending)
                        Enum = Enum.OrderBy(func);
                    else
                        Enum = Enum.OrderByDescending(func);
                }
			}

            /// <summary>
            /// Appends this column to the ORDER BY text. The direction comes from Ascending alone;
            /// an Asc override given to Append has no effect here.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// An empty clause gets no prefix, and each later term is preceded by ", ". With
				// two nodes this gives the first term, a comma and then the second term.
				var delim = (sqlexpr.OrderExpr.Length > 0) ? ", " : "";
                // Without an appended path, the column is qualified by the mapped dbo schema and
                // the EventLogs table, quoted with _elq and _erq. No separator is inserted after
                // mapSchema's result, so it joins straight onto the table name. With a path,
                // CurrentPath is prefixed exactly as it stands.
                if (!sqlexpr.PathAppended)
                    sqlexpr.OrderExpr.Append(delim + "" + rspecs.mapSchema("dbo") + "" + rspecs._elq + "EventLogs" + rspecs._erq + "." + rspecs._elq + "LoggerName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                    sqlexpr.OrderExpr.Append(delim + "" + sqlexpr.CurrentPath + "" + rspecs._elq + "LoggerName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
			}

			/// <summary>
			/// Builds the columns that may follow LoggerName as a later sort key. LoggerName itself
			/// is not among the fixed options.
			/// </summary>
			protected override void loadOptions()
			{
				// The first four options are built with nullable false and the rest with nullable
				// true. The four-argument constructors also set IsBool, which is false for all of
				// them.
				var froms = new List<SortNode>(
					new SortNode[] {
							new IDSort (false, false, false, false),
							new EventLevelSort (false, false, false, false),
						new Message_Sort (false, false, false, false),
						new TimeStamp_Sort (false, false, false, false),
						new AppAgentSort (true, false, false, false),
						new AppDomainSort (true, false, false, false),
						new CallTrackIDSort (true, false, false, false),
						new PageUrlSort (true, false, false, false),
						new ReferringUrlSort (true, false, false, false),
						new ThreadName_Sort (true, false, false, false),
						new ThreadPrincipalSort (true, false, false, false),
						new UsernameSort (true, false, false, false),
						new AppIDSort (true, false, false, false)}
				);

				// The related application option uses the three-argument constructor, so its
				// IsBool is never set here.
				froms.AddRange(new SortNode[] { new Application_RefSort(true, false, false) });

				// Only a node below the top of a chain marks its options as non-top and may borrow
				// an option from the previous node.
				if (!IsTopChain)
				{
					foreach (SortNode s in froms)
					{
						s.IsTopChain = false;
					}

					if (PrevBy != null)
					{
						// Adds the first CurrTableSortBase found among the previous node's
						// options, then stops, so at most one is added. That same instance is
						// shared; no new node is created for it.
						foreach (SortNode chain in PrevBy.ThenBys)
						{
							if (chain is CurrTableSortBase)
							{
								froms.Add(chain);
								break;
							}
						}
					}
				}

				// _thenBys is replaced as a whole, so each call discards the options built by an
				// earlier call.
				_thenBys = froms.ToArray();
			}
		}

		#endregion

		#region Message_Sort

		/// <summary>
		/// Sorts by Message_. It follows LoggerNameSort except for the column name and its option
		/// list.
		/// </summary>
		public class Message_Sort : SortNode
		{
			public Message_Sort() : base() { }

			/// <summary>
			/// The three-argument form leaves IsBool unset.
			/// </summary>
			public Message_Sort(bool nullable, bool wrapped, bool isnamed) : base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			}

			public Message_Sort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}


			/// <summary>
			/// Returns a node with default flags; the flags and state of this node are not carried
			/// over.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new Message_Sort();
			}

			public override string Name
			{
				get { return "Message_"; }
			}

			public override string Property
			{
				get { return "Message_"; }
			}

			/// <summary>
			/// Next always reads null and ignores assignments, so chaining runs through CurrThenBy
			/// instead.
			/// </summary>
			public override SortNode Next
			{
				get { return null; }
				set { }
			}

			/// <summary>
			/// Applies this column, then hands the sequence to the then-by node chosen on it, which
			/// repeats down the chain. Because next is this node, its CurrThenBy is the one that
			/// runs, and a false Suc stops the recursion.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				Append(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}

			/// <summary>
			/// Passes a null Asc, so the Ascending property decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}

			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
			    Suc = true;
			    next = this;

			    // Asc true forces ascending whatever Ascending says; Asc null defers to it.
			    var ascending = Asc.HasValue ? Asc.Value : Ascending;
			    Expression<Func<T, String>> expr;
			    var d = Provider.p == null ?
			        Expression.Parameter(typeof (T), "d")
				:Provider.p;

                Func<T, String> func;
			    // The key is read from Provider.Accessor when one is set, and directly as
			    // d.Message_ otherwise.
			    if (Provider.Accessor == null)
			        expr = Expression.Lambda(Expression.PropertyOrField(d, "Message_"), d) as Expression<Func<T, String>>;
                else
                    expr = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Message_"), d) as Expression<Func<T, String>>;
                func = expr.Compile();

                // An IOrderedQueryable source gets ThenBy with the untranslated expression, so
                // this column breaks ties left by earlier keys in the query.
                if (Enum is IOrderedQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IQueryable<T>).OrderBy(expr);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(expr);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(func);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(func);
                }
                else
                {
                    if (ascending)
                        Enum = Enum.OrderBy(func);
                    else
                        Enum = Enum.OrderByDescending(func);
                }
			}

			/// <summary>
			/// Expression variant for Message_, with the same side effect of storing p in
			/// Provider.p.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
			    Suc = true;
			    next = this;

			    var ascending = Asc.HasValue ? Asc.Value : Ascending;
                Provider.p = p;
                // The cast succeeds only when cac.Message_ is typed String.
                Expression<Func<T, String>> expr = Expression.Lambda(Expression.PropertyOrField(cac, "Message_"), p) as Expression<Func<T, String>>;
			    Func<T, String> func = expr.Compile();


                if (Enum is IOrderedQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IQueryable<T>).OrderBy(expr);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(expr);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(func);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(func);
                }
                else
                {
                    if (ascending)
                        Enum = Enum.OrderBy(func);
                    else
                        Enum = Enum.OrderByDescending(func);
                }
			}

			/// <summary>
			/// For example, when PathAppended is false, Ascending is true and the clause already
			/// has terms, the text added is a comma and space, the mapped schema, the quoted
			/// EventLogs table, a dot, the quoted Message_ column, a space and ASC.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				var delim = (sqlexpr.OrderExpr.Length > 0) ? ", " : "";
                if (!sqlexpr.PathAppended)
                    sqlexpr.OrderExpr.Append(delim + "" + rspecs.mapSchema("dbo") + "" + rspecs._elq + "EventLogs" + rspecs._erq + "." + rspecs._elq + "Message_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                    sqlexpr.OrderExpr.Append(delim + "" + sqlexpr.CurrentPath + "" + rspecs._elq + "Message_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
			}

			/// <summary>
			/// Options here include LoggerName but not Message_, so either column can follow the
			/// other.
			/// </summary>
			protected override void loadOptions()
			{
				var froms = new List<SortNode>(
					new SortNode[] {
							new IDSort (false, false, false, false),
							new EventLevelSort (false, false, false, false),
						new LoggerNameSort (false, false, false, false),
						new TimeStamp_Sort (false, false, false, false),
						new AppAgentSort (true, false, false, false),
						new AppDomainSort (true, false, false, false),
						new CallTrackIDSort (true, false, false, false),
						new PageUrlSort (true, false, false, false),
						new ReferringUrlSort (true, false, false, false),
						new ThreadName_Sort (true, false, false, false),
						new ThreadPrincipalSort (true, false, false, false),
						new UsernameSort (true, false, false, false),
						new AppIDSort (true, false, false, false)}
				);

				froms.AddRange(new SortNode[] { new Application_RefSort(true, false, false) });

				// For non-top nodes, setting IsTopChain on every option happens before any
				// borrowed option is added, so a borrowed option keeps its own flag.
				if (!IsTopChain)
				{
					foreach (SortNode s in froms)
					{
						s.IsTopChain = false;
					}

					if (PrevBy != null)
					{
						foreach (SortNode chain in PrevBy.ThenBys)
						{
							if (chain is CurrTableSortBase)
							{
								froms.Add(chain);
								break;
							}
						}
					}
				}

				// Replaces the options in full on each call.
				_thenBys = froms.ToArray();
			}
		}

		#endregion

		#region TimeStamp_Sort

		/// <summary>
		/// Sorts by TimeStamp_, read as a long, so keys compare as numbers rather than as text.
		/// </summary>
		public class TimeStamp_Sort : SortNode
		{
			public TimeStamp_Sort() : base() { }

			/// <summary>
			/// The three-argument form leaves IsBool unset, as in the other columns.
			/// </summary>
			public TimeStamp_Sort(bool nullable, bool wrapped, bool isnamed) : base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			}

			public TimeStamp_Sort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}


			/// <summary>
			/// Returns a node with default flags only.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new TimeStamp_Sort();
			}

			public override string Name
			{
				get { return "TimeStamp_"; }
			}

			public override string Property
			{
				get { return "TimeStamp_"; }
			}

			/// <summary>
			/// Chaining does not use Next; it always returns null.
			/// </summary>
			public override SortNode Next
			{
				get { return null; }
				set { }
			}

			/// <summary>
			/// Sorts by TimeStamp_ first, then passes the sequence to this node's CurrThenBy while
			/// Suc stays true.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				Append(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}

			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}

			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
			    Suc = true;
			    next = this;

			    var ascending = Asc.HasValue ? Asc.Value : Ascending;
			    // The key type is long, so the cast gives a typed lambda only when TimeStamp_ is
			    // exactly long; a nullable long does not match.
			    Expression<Func<T, long>> expr;
			    var d = Provider.p == null ?
			        Expression.Parameter(typeof (T), "d")
				:Provider.p;

                Func<T, long> func;
			    if (Provider.Accessor == null)
			        expr = Expression.Lambda(Expression.PropertyOrField(d, "TimeStamp_"), d) as Expression<Func<T, long>>;
                else
                    expr = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "TimeStamp_"), d) as Expression<Func<T, long>>;
                // Compiled once per call for the in-memory branches; queryable sources use expr
                // itself.
                func = expr.Compile();

                // Ordered sources get ThenBy, so for a source already sorted by LoggerName, equal
                // names are ordered by their timestamps.
                if (Enum is IOrderedQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IQueryable<T>).OrderBy(expr);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(expr);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(func);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(func);
                }
                else
                {
                    if (ascending)
                        Enum = Enum.OrderBy(func);
                    else
                        Enum = Enum.OrderByDescending(func);
                }
			}

			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
			    Suc = true;
			    next = this;

			    var ascending = Asc.HasValue ? Asc.Value : Ascending;
                Provider.p = p;
                // The key is cac.TimeStamp_ over parameter p, and it also has to be of type long
                // for the cast to hold.
                Expression<Func<T, long>> expr = Expression.Lambda(Expression.PropertyOrField(cac, "TimeStamp_"), p) as Expression<Func<T, long>>;
			    Func<T, long> func = expr.Compile();


                if (Enum is IOrderedQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IQueryable<T>).OrderBy(expr);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(expr);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(func);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(func);
                }
                else
                {
                    if (ascending)
                        Enum = Enum.OrderBy(func);
                    else
                        Enum = Enum.OrderByDescending(func);
                }
			}

			/// <summary>
			/// Ascending alone sets ASC or DESC in the SQL, as in the other columns.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				var delim = (sqlexpr.OrderExpr.Length > 0) ? ", " : "";
                // The unqualified case names the dbo-mapped EventLogs table; the path case relies
                // on CurrentPath alone to identify the source.
                if (!sqlexpr.PathAppended)
                    sqlexpr.OrderExpr.Append(delim + "" + rspecs.mapSchema("dbo") + "" + rspecs._elq + "EventLogs" + rspecs._erq + "." + rspecs._elq + "TimeStamp_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                    sqlexpr.OrderExpr.Append(delim + "" + sqlexpr.CurrentPath + "" + rspecs._elq + "TimeStamp_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
			}

			/// <summary>
			/// Options here leave out TimeStamp_ and keep the same nullable split as the other
			/// columns: the first four false, the rest true.
			/// </summary>
			protected override void loadOptions()
			{
				var froms = new List<SortNode>(
					new SortNode[] {
							new IDSort (false, false, false, false),
									new EventLevelSort (false, false, false, false),
						new LoggerNameSort (false, false, false, false),
						new Message_Sort (false, false, false, false),
						new AppAgentSort (true, false, false, false),
						new AppDomainSort (true, false, false, false),
						new CallTrackIDSort (true, false, false, false),
						new PageUrlSort (true, false, false, false),
						new ReferringUrlSort (true, false, false, false),
						new ThreadName_Sort (true, false, false, false),
						new ThreadPrincipalSort (true, false, false, false),
						new UsernameSort (true, false, false, false),
						new AppIDSort (true, false, false, false)}
				);

				froms.AddRange(new SortNode[] { new Application_RefSort(true, false, false) });

				if (!IsTopChain)
				{
					foreach (SortNode s in froms)
					{
						s.IsTopChain = false;
					}

					// Borrowing needs a previous node; at the top of a chain, or without PrevBy,
					// only the fixed options remain.
					if (PrevBy != null)
					{
						foreach (SortNode chain in PrevBy.ThenBys)
						{
							if (chain is CurrTableSortBase)
							{
								froms.Add(chain);
								break;
							}
						}
					}
				}

				// Stores the options in _thenBys.
				_thenBys = froms.ToArray();
			}
		}

		#endregion

		#region AppAgentSort

		public partial class AppAgentSort : SortNode
		{
			/// <summary>
			/// Default constructor; the flags keep their base values until set.
			/// </summary>
			public AppAgentSort() : base() { }

			/// <summary>
			/// Sets nullability, wrapping and naming but leaves IsBool unset.
			/// </summary>
			public AppAgentSort(bool nullable, bool wrapped, bool isnamed) : base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			}

			public AppAgentSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}


			/// <summary>
			/// Returns a new node with default flags.
			/// </summary>
			public override SortNode CreateNode()
			{
				return new AppAgentSort();
			}

			public override string Name
			{
				get { return "AppAgent"; }
			}

			public override string Property
			{
				get { return "AppAgent"; }
			}

			/// <summary>
			/// Next is fixed at null; setting it has no effect.
			/// </summary>
			public override SortNode Next
			{
				get { return null; }
				set { }
			}

			/// <summary>
			/// Applies the AppAgent key and recurses into this node's CurrThenBy only while Suc
			/// stays true.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				Append(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}

			/// <summary>
			/// Passes a null Asc, so the Ascending property sets the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}

			/// <summary>
			/// AppAgent keys are strings. As with the other columns, Provider.Accessor decides
			/// whether the member is read through the accessor or directly off the element.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
			    Suc = true;
			    next = this;

			    var ascending = Asc.HasValue ? Asc.Value : Ascending;
			    Expression<Func<T, String>> expr;
			    // A parameter stored by an earlier expression-based call is reused; otherwise a
			    // new parameter named d is made.
			    var d = Provider.p == null ?
			        Expression.Parameter(typeof (T), "d")
				:Provider.p;

                Func<T, String> func;
			    if (Provider.Accessor == null)
			        expr = Expression.Lambda(Expression.PropertyOrField(d, "AppAgent"), d) as Expression<Func<T, String>>;
                else
                    expr = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "AppAgent"), d) as Expression<Func<T, String>>;
                // The delegate is used only when Enum is not queryable.
                func = expr.Compile();

                // Ordered queries get ThenBy and unordered queries get OrderBy, both with the
                // expression tree.
                if (Enum is IOrderedQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (ascending)
                        Enum = (Enum as IQueryable<T>).OrderBy(expr);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(expr);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    // Ordered in-memory sequences keep their earlier keys and use AppAgent only to
                    // break ties.
                    if (ascending)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(func);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(func);
                }
                else
                {
                    // A plain sequence is sorted afresh with AppAgent as its primary key.
                    if (ascending)
                        Enum = Enum.OrderBy(func);
                    else
                        Enum = Enum.OrderByDescending(func);
                }
			}
		}

		#endregion
	}
}
