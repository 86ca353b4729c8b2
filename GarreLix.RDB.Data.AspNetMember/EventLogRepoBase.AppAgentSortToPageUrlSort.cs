/*
 * Turns a sort request on EventLogs text columns into either a LINQ ordering or a SQL ORDER BY
 * fragment, one node class per column (AppAgent, AppDomain, CallTrackID, PageUrl). The Append
 * overloads add the node's key to an IEnumerable<T>. They pick OrderBy or ThenBy according to
 * whether the source is already ordered, and expression trees or compiled delegates according to
 * whether it is queryable. ToSql writes the same column into SqlQueryExpr.OrderExpr instead.
 * loadOptions fills _thenBys with the column nodes that may follow this one in a chain. Provider.p
 * is state shared between nodes so that chained keys use one lambda parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using GarreLix.RDB.Data.AspNetMember;

namespace GarreLix.RDB.Data.AspNetMember
{
	public abstract partial class EventLogRepoBase : IJointSet
	{
		public partial class AppAgentSort : SortNode
		{
			/// <summary>
			/// Builds the key as a member access on cac rather than on p, so the sorted property
			/// can sit behind a path expression; the resulting lambda still takes p as its only
			/// parameter.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				var asc = Asc.HasValue ? Asc.Value : this.Ascending;
				// Storing p here lets later Append calls that get no parameter reuse it instead of
				// creating a fresh "d" parameter, so every key in the chain is bound to the same
				// lambda parameter.
				Provider.p = p;
				var param_expression = Expression.Lambda(Expression.PropertyOrField(cac, "AppAgent"), p) as Expression<Func<T, string>>;
				var asc_comparer = param_expression.Compile();

				// IOrderedQueryable<T> is tested before IQueryable<T> because it derives from it.
				// An already ordered source gets ThenBy so earlier keys stay primary, while an
				// unordered one gets OrderBy and this key becomes the first.
				if (Enum is IOrderedQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(param_expression);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(param_expression);
				}
				else if (Enum is IQueryable<T>)
				{
					// Queryable sources receive the expression tree, not the delegate, so the LINQ
					// provider can translate the key into its own query.
					if (asc)
						Enum = (Enum as IQueryable<T>).OrderBy(param_expression);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(param_expression);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					// In-memory sources are sorted with the compiled delegate.
					// IOrderedEnumerable<T> is checked before the plain IEnumerable<T> case for
					// the same ThenBy-versus-OrderBy reason as the queryable branches.
					if (asc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(asc_comparer);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(asc_comparer);
				}
				else
				{
					if (asc)
						Enum = Enum.OrderBy(asc_comparer);
					else
						Enum = Enum.OrderByDescending(asc_comparer);
				}
			} //..Append.

			/// <summary>
			/// Appends this column to the ORDER BY text rather than sorting objects, so the
			/// database does the ordering.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// With OrderExpr already holding "A ASC", the result becomes "A ASC, <this column>
				// DESC"; on an empty builder nothing is prefixed.
				string sep = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				
				// With no path appended, the column is qualified by the schema that mapSchema
				// returns for "dbo" and the EventLogs table, each name wrapped in _elq/_erq;
				// otherwise sqlexpr.CurrentPath is the prefix.
				if (!sqlexpr.PathAppended)
				sqlexpr.OrderExpr.Append(sep + rspecs.mapSchema("dbo") + rspecs._elq+ "EventLogs" + rspecs._erq + "." + rspecs._elq + "AppAgent" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				else
				sqlexpr.OrderExpr.Append(sep + sqlexpr.CurrentPath+ rspecs._elq + "AppAgent" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));

			} //..ToSql.

			#region Options.
			/// <summary>
			/// Builds the set of column nodes that may follow this one; AppAgent itself is left out
			/// so a chain cannot sort twice on the same column.
			/// </summary>
			protected override void loadOptions()
			{
				// The first five entries are constructed with false as their first argument and
				// the rest with true; for the classes defined here, that argument is the nullable
				// flag.
				var l = new List<SortNode>(new SortNode[] {
				new IDSort(false, false, false, false),
new EventLevelSort(false, false, false, false),
new LoggerNameSort(false, false, false, false),
new Message_Sort(false, false, false, false),
new TimeStamp_Sort(false, false, false, false),
new AppDomainSort(true, false, false, false),
new CallTrackIDSort(true, false, false, false),
new PageUrlSort(true, false, false, false),
new ReferringUrlSort(true, false, false, false),
new ThreadName_Sort(true, false, false, false),
new ThreadPrincipalSort(true, false, false, false),
new UsernameSort(true, false, false, false),
new AppIDSort(true, false, false, false),
				});
				// Application_RefSort is built through a three-argument constructor, unlike the
				// column nodes above.
				l.AddRange(new SortNode[] {
				new Application_RefSort(true, false, false),


				});

				// Nodes below the top of a chain flag every option as non-top as well, so the flag
				// carries down through later loadOptions calls.
				if (!IsTopChain)
				{
					foreach (var item in l)
					{
						var node = (item as SortNode);
						node.IsTopChain = false;
					}

					if (PrevBy != null)
					{
						foreach (var item in PrevBy.ThenBys)
						{
							var node = (item as SortNode);

							// Only the first CurrTableSortBase from the previous node's options is
							// carried over, so at most one such node is added.
							if (node is CurrTableSortBase)
							{ l.Add(node); break; }
						}
					}
				}

				// Replaces any earlier option set wholesale with the list built here.
				_thenBys = l.ToArray();
			} //..method.
			#endregion
		} //..class.
		
		/// <summary>
		/// Sort node for the EventLogs AppDomain column; its structure matches the other column
		/// nodes in this class, with only the column name and its own exclusion from the options
		/// differing.
		/// </summary>
		public class AppDomainSort : SortNode
		{
			public AppDomainSort() : base() { }

			/// <summary>
			/// This overload leaves IsBool at whatever the base constructor sets; the four-argument
			/// overload below also sets it.
			/// </summary>
			public AppDomainSort(bool nullable, bool wrapped, bool isnamed) 
			: base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			} //..Ctor.

			public AppDomainSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
			: base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			} //..Ctor.

			/// <summary>
			/// Returns a new instance with default flags, not a copy of this node's settings.
			/// </summary>
			public override SortNode CreateNode() 
			{ 
				return new EventLogRepoBase.AppDomainSort();
			}
	
			/// <summary>
			/// Name and Property are both the column name, so the same string identifies the node
			/// and the member read by Append.
			/// </summary>
			public override string Name { get { return "AppDomain"; } }
			
			public override string Property { get { return "AppDomain"; } }
			/// <summary>
			/// The getter always returns null and the setter ignores its value; chaining goes
			/// through CurrThenBy in UpdateQuery instead.
			/// </summary>
			public override SortNode Next { get { return null; } set { } }

			/// <summary>
			/// Applies this key with the node's default direction, then recurses into CurrThenBy.
			/// Because Append sets next to this, the chain follows this node's own CurrThenBy until
			/// one is null or Suc is false.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				Append(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
			} //..method.
			/// <summary>
			/// Passing null for Asc makes the next overload fall back to the node's Ascending
			/// property.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			} //..method.

			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				// An explicit Asc overrides the node's setting: Asc = false on a node with
				// Ascending = true sorts descending, while Asc = null keeps ascending.
				var asc = Asc.HasValue ? Asc.Value : this.Ascending;
				// Reuses the parameter stored by a previous cac-based Append when there is one;
				// otherwise a new parameter of type T named "d" is created.
				var p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
				Expression<Func<T, string>> param_expression;
				// When Provider.Accessor is set, the member is read from that expression instead
				// of directly from p, which lets the key reach through an intermediate object.
				if (Provider.Accessor == null)
					param_expression = Expression.Lambda(Expression.PropertyOrField(p, "AppDomain"), p) as Expression<Func<T, string>>;
				else
					param_expression = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "AppDomain"), p) as Expression<Func<T, string>>;
				var asc_comparer = param_expression.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(param_expression);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(param_expression);
				}
				else if (Enum is IQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IQueryable<T>).OrderBy(param_expression);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(param_expression);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(asc_comparer);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(asc_comparer);
				}
				else
				{
					if (asc)
						Enum = Enum.OrderBy(asc_comparer);
					else
						Enum = Enum.OrderByDescending(asc_comparer);
				}
			} //..method.
			/// <summary>
			/// Same as the cac overload on AppAgentSort, but for AppDomain; it also overwrites
			/// Provider.p for the nodes that follow.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				var asc = Asc.HasValue ? Asc.Value : this.Ascending;
				Provider.p = p;
				var param_expression = Expression.Lambda(Expression.PropertyOrField(cac, "AppDomain"), p) as Expression<Func<T, string>>;
				var asc_comparer = param_expression.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(param_expression);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(param_expression);
				}
				else if (Enum is IQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IQueryable<T>).OrderBy(param_expression);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(param_expression);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(asc_comparer);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(asc_comparer);
				}
				else
				{
					if (asc)
						Enum = Enum.OrderBy(asc_comparer);
					else
						Enum = Enum.OrderByDescending(asc_comparer);
				}
			} //..Append.

			/// <summary>
			/// The direction written here comes only from the node's Ascending property; there is
			/// no per-call override as in Append.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string sep = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				
				if (!sqlexpr.PathAppended)
				sqlexpr.OrderExpr.Append(sep + rspecs.mapSchema("dbo") + rspecs._elq+ "EventLogs" + rspecs._erq + "." + rspecs._elq + "AppDomain" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				else
				sqlexpr.OrderExpr.Append(sep + sqlexpr.CurrentPath+ rspecs._elq + "AppDomain" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));

			} //..ToSql.

			#region Options.
			/// <summary>
			/// Same option list as AppAgentSort except that AppAgentSort takes the place of this
			/// node, so AppDomain is the column excluded.
			/// </summary>
			protected override void loadOptions()
			{
				var l = new List<SortNode>(new SortNode[] {
				new IDSort(false, false, false, false),
new EventLevelSort(false, false, false, false),
new LoggerNameSort(false, false, false, false),
new Message_Sort(false, false, false, false),
new TimeStamp_Sort(false, false, false, false),
new AppAgentSort(true, false, false, false),
new CallTrackIDSort(true, false, false, false),
new PageUrlSort(true, false, false, false),
new ReferringUrlSort(true, false, false, false),
new ThreadName_Sort(true, false, false, false),
new ThreadPrincipalSort(true, false, false, false),
new UsernameSort(true, false, false, false),
new AppIDSort(true, false, false, false),
				});
				l.AddRange(new SortNode[] {
				new Application_RefSort(true, false, false),


				});

				if (!IsTopChain)
				{
					foreach (var item in l)
					{
						var node = (item as SortNode);
						node.IsTopChain = false;
					}

					if (PrevBy != null)
					{
						foreach (var item in PrevBy.ThenBys)
						{
							var node = (item as SortNode);

							if (node is CurrTableSortBase)
							{ l.Add(node); break; }
						}
					}
				}

				_thenBys = l.ToArray();
			} //..method.
			#endregion
		} //..class.
		
		/// <summary>
		/// Sort node for the EventLogs CallTrackID column, typed as a string key like the other
		/// nodes here.
		/// </summary>
		public class CallTrackIDSort : SortNode
		{
			public CallTrackIDSort() : base() { }

			public CallTrackIDSort(bool nullable, bool wrapped, bool isnamed) 
			: base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			} //..Ctor.

			public CallTrackIDSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
			: base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			} //..Ctor.

			public override SortNode CreateNode() 
			{ 
				return new EventLogRepoBase.CallTrackIDSort();
			}
	
			public override string Name { get { return "CallTrackID"; } }
			
			public override string Property { get { return "CallTrackID"; } }
			public override SortNode Next { get { return null; } set { } }

			/// <summary>
			/// Runs the same Append-then-CurrThenBy recursion as AppDomainSort, ending when
			/// CurrThenBy is null or Suc is false.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				Append(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
			} //..method.
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			} //..method.

			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				var asc = Asc.HasValue ? Asc.Value : this.Ascending;
				// Provider.p is read before the key is built, so a cac-based Append run earlier in
				// the chain decides which parameter this lambda uses.
				var p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
				Expression<Func<T, string>> param_expression;
				if (Provider.Accessor == null)
					param_expression = Expression.Lambda(Expression.PropertyOrField(p, "CallTrackID"), p) as Expression<Func<T, string>>;
				else
					param_expression = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "CallTrackID"), p) as Expression<Func<T, string>>;
				var asc_comparer = param_expression.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(param_expression);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(param_expression);
				}
				else if (Enum is IQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IQueryable<T>).OrderBy(param_expression);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(param_expression);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(asc_comparer);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(asc_comparer);
				}
				else
				{
					if (asc)
						Enum = Enum.OrderBy(asc_comparer);
					else
						Enum = Enum.OrderByDescending(asc_comparer);
				}
			} //..method.
			/// <summary>
			/// Sets Provider.p to p before building the key, so non-cac Append calls that run
			/// afterwards share this parameter.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				var asc = Asc.HasValue ? Asc.Value : this.Ascending;
				Provider.p = p;
				var param_expression = Expression.Lambda(Expression.PropertyOrField(cac, "CallTrackID"), p) as Expression<Func<T, string>>;
				var asc_comparer = param_expression.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(param_expression);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(param_expression);
				}
				else if (Enum is IQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IQueryable<T>).OrderBy(param_expression);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(param_expression);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(asc_comparer);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(asc_comparer);
				}
				else
				{
					if (asc)
						Enum = Enum.OrderBy(asc_comparer);
					else
						Enum = Enum.OrderByDescending(asc_comparer);
				}
			} //..Append.

			/// <summary>
			/// Produces "&lt;schema&gt;&lt;table&gt;.&lt;column&gt; ASC|DESC" with CallTrackID as
			/// the column, or CurrentPath followed by the quoted column once a path has been
			/// appended.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string sep = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				
				if (!sqlexpr.PathAppended)
				sqlexpr.OrderExpr.Append(sep + rspecs.mapSchema("dbo") + rspecs._elq+ "EventLogs" + rspecs._erq + "." + rspecs._elq + "CallTrackID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				else
				sqlexpr.OrderExpr.Append(sep + sqlexpr.CurrentPath+ rspecs._elq + "CallTrackID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));

			} //..ToSql.

			#region Options.
			/// <summary>
			/// CallTrackID is the column left out here; the Application_RefSort handling and the
			/// carry-over of one CurrTableSortBase are the same as in the other nodes.
			/// </summary>
			protected override void loadOptions()
			{
				var l = new List<SortNode>(new SortNode[] {
				new IDSort(false, false, false, false),
new EventLevelSort(false, false, false, false),
new LoggerNameSort(false, false, false, false),
new Message_Sort(false, false, false, false),
new TimeStamp_Sort(false, false, false, false),
new AppAgentSort(true, false, false, false),
new AppDomainSort(true, false, false, false),
new PageUrlSort(true, false, false, false),
new ReferringUrlSort(true, false, false, false),
new ThreadName_Sort(true, false, false, false),
new ThreadPrincipalSort(true, false, false, false),
new UsernameSort(true, false, false, false),
new AppIDSort(true, false, false, false),
				});
				l.AddRange(new SortNode[] {
				new Application_RefSort(true, false, false),


				});

				if (!IsTopChain)
				{
					foreach (var item in l)
					{
						var node = (item as SortNode);
						node.IsTopChain = false;
					}

					if (PrevBy != null)
					{
						foreach (var item in PrevBy.ThenBys)
						{
							var node = (item as SortNode);

							if (node is CurrTableSortBase)
							{ l.Add(node); break; }
						}
					}
				}

				_thenBys = l.ToArray();
			} //..method.
			#endregion
		} //..class.
		
		public partial class PageUrlSort : SortNode
		{
			/// <summary>
			/// Sort node for the EventLogs PageUrl column; unlike the three nodes above, no
			/// loadOptions override is defined in this class body.
			/// </summary>
			public PageUrlSort() : base() { }

			public PageUrlSort(bool nullable, bool wrapped, bool isnamed) 
			: base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			} //..Ctor.

			public PageUrlSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
			: base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			} //..Ctor.

			/// <summary>
			/// Gives callers a blank PageUrl node for building new chains; constructor flags are
			/// not carried over.
			/// </summary>
			public override SortNode CreateNode() 
			{ 
				return new EventLogRepoBase.PageUrlSort();
			}
	
			public override string Name { get { return "PageUrl"; } }
			
			public override string Property { get { return "PageUrl"; } }
			public override SortNode Next { get { return null; } set { } }

			/// <summary>
			/// Sorts by PageUrl, then hands the possibly reordered sequence to CurrThenBy through
			/// the same ref argument, so each link in the chain sees the previous links' ordering.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				Append(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
			} //..method.
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			} //..method.

			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				var asc = Asc.HasValue ? Asc.Value : this.Ascending;
				// Creates a new parameter only when none has been stored, so the first non-cac
				// node in a chain fixes "d" as the parameter for later keys.
				var p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
				Expression<Func<T, string>> param_expression;
				if (Provider.Accessor == null)
					param_expression = Expression.Lambda(Expression.PropertyOrField(p, "PageUrl"), p) as Expression<Func<T, string>>;
				else
					param_expression = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "PageUrl"), p) as Expression<Func<T, string>>;
				var asc_comparer = param_expression.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(param_expression);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(param_expression);
				}
				else if (Enum is IQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IQueryable<T>).OrderBy(param_expression);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(param_expression);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(asc_comparer);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(asc_comparer);
				}
				else
				{
					if (asc)
						Enum = Enum.OrderBy(asc_comparer);
					else
						Enum = Enum.OrderByDescending(asc_comparer);
				}
			} //..method.
			/// <summary>
			/// Builds the PageUrl key from the cac member path while keeping p as the lambda
			/// parameter, and stores p for the nodes that follow.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				var asc = Asc.HasValue ? Asc.Value : this.Ascending;
				Provider.p = p;
				var param_expression = Expression.Lambda(Expression.PropertyOrField(cac, "PageUrl"), p) as Expression<Func<T, string>>;
				var asc_comparer = param_expression.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(param_expression);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(param_expression);
				}
				else if (Enum is IQueryable<T>)
				{
					if (asc)
						Enum = (Enum as IQueryable<T>).OrderBy(param_expression);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(param_expression);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (asc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(asc_comparer);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(asc_comparer);
				}
				else
				{
					if (asc)
						Enum = Enum.OrderBy(asc_comparer);
					else
						Enum = Enum.OrderByDescending(asc_comparer);
				}
			} //..Append.

			/// <summary>
			/// Adds PageUrl to OrderExpr using the node's Ascending property, separated by ", "
			/// from any columns already written.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string sep = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				
				// The EventLogs table name is written here; on the CurrentPath branch the table
				// comes from the path instead.
				if (!sqlexpr.PathAppended)
				sqlexpr.OrderExpr.Append(sep + rspecs.mapSchema("dbo") + rspecs._elq+ "EventLogs" + rspecs._erq + "." + rspecs._elq + "PageUrl" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				else
				sqlexpr.OrderExpr.Append(sep + sqlexpr.CurrentPath+ rspecs._elq + "PageUrl" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));

			} //..ToSql.

		} //..class.
}//..partial Class.

} //..namespace.
