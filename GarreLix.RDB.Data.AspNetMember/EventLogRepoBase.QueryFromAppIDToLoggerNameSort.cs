/*
 * Builds ordered and filtered EventLog sequences for the repository's query providers, and defines
 * the sort nodes those providers chain together. Each provider's GenQuery starts from Source and
 * orders it. QueryFromAppID orders by AppID, while QueryFromApplication_Ref orders through the
 * Sorter's node chain. The provider then appends further sort tokens and ANDs the sequence
 * predicates from GenSeqPredicates with the current filter before applying a Where. Every sort
 * node adds one column to an ordering: ThenBy when the sequence is already ordered, OrderBy
 * otherwise, with expression trees for IQueryable sources and compiled delegates for in-memory
 * ones. A failing step clears the out flag suc, and the provider then returns null at once.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
	public abstract partial class EventLogRepoBase : IJointSet
	{
		#region Class QueryProvider

		public partial class QueryFromAppID : QueryProvider
		{
			/// <summary>
			/// Applies the steps in a fixed order: AppID as the primary key in the Sorter's
			/// direction, then the current then-by chain, then the key sorts not already on the
			/// forward path, and finally the combined filter.
			/// </summary>
			public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
			{
				IEnumerable<EventLog> tbl;
				suc = true;

				if (Sorter.Ascending)
				{
					// For an IQueryable source the ordering stays an expression that the query
					// provider can translate. Any other source is sorted in memory by
					// Enumerable.OrderBy.
					if (Source is IQueryable<EventLog>)
						tbl = (Source as IQueryable<EventLog>).AsQueryable().OrderBy(d0 => d0.AppID);
					else
						tbl = Source.OrderBy(d1 => d1.AppID);
				}
				else
				{
					if (Source is IQueryable<EventLog>)
						tbl = (Source as IQueryable<EventLog>).AsQueryable().OrderByDescending(d0 => d0.AppID);
					else
						tbl = Source.OrderByDescending(d1 => d1.AppID);
				}

				// UpdateQuery appends this node and keeps following each node's CurrThenBy, so the
				// whole chained ordering is added here.
				if (Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery<EventLog>(ref tbl, out suc);
					if (!suc)
						return null;
				}
				
				// The same _keys are later passed to GenSeqPredicates with lastItem, so each key
				// named here is also made part of the ordering.
				if (_keys != null && _keys.Length > 0)
				{
					// Where keeps the order of Sorter.ThenBys, so tokens are appended in that
					// order, not in the order of _keys.
					IEnumerable<SortToken> sentries = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
					SortToken[] fpath = Sorter.ForwardPath;

					foreach (SortToken currSentry in sentries)
					{
						// Tokens that reach into a related entity, directly or through their
						// previous token, are not appended.
						if (currSentry.IsEntityAccess || (currSentry.PrevBy != null && currSentry.PrevBy.IsEntityAccess))
							continue;

						// Linear search of ForwardPath by name. For example, if _keys holds ID and
						// EventLevel and ForwardPath already contains EventLevel, only the ID
						// token gets appended.
						bool checkFound = false;
						foreach (SortToken currPath in fpath)
							if (currPath.Name == currSentry.Name)
							{
								checkFound = true;
								break;
							}

						if (!checkFound)
						{
							// The token takes the Sorter's direction, and Append is also passed
							// Sorter.Ascending explicitly, so the key sorts follow the primary
							// direction.
							currSentry.CurrDir = Sorter.CurrDir;
							SortNode next;
							currSentry.Node.Append(ref tbl, Sorter.Ascending, out next, out suc);
							if (!suc)
								return null;
						}
					}
				}


				// pred is the expression form for IQueryable sequences and pred0 the delegate
				// form. pred0ex is set only when a filter must be combined with pred0.
				Expression<Func<EventLog, bool>> pred = null;
				Func<EventLog, bool> pred0 = null, pred0ex = null;
                
				ParameterExpression fPar;
                
				// Reusing the filter's own parameter lets its body and the sequence predicate's
				// body share one ParameterExpression, which AndAlso under a single lambda
				// requires. Otherwise a parameter is created once and cached in curr_lambda_para
				// for later calls.
				if (_currFilter != null)
					fPar = _currFilter.Parameters[0];
				else
					fPar = curr_lambda_para = curr_lambda_para != null ? curr_lambda_para : Expression.Parameter(typeof(EventLog), "d");

				GenSeqPredicates(cntx, lastItem, _keys, fPar, out pred, out pred0, out suc);
                
				if (!suc)
					return null;

				// When there are both a sequence predicate and a filter, the bodies are joined
				// with AndAlso under fPar and the delegate form calls both. With only a filter,
				// the filter is used unchanged in both forms.
				if (_currFilter != null)
				{
					if (pred != null)
					{
						pred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), fPar);
						pred0ex = delegate(EventLog d)
						{
							return pred0(d) && _currFilter0(d);
						};
					}
					else
					{
						pred = _currFilter;
						pred0 = _currFilter0;
					}

				}
                

				// A null pred after the merge means there is neither a sequence predicate nor a
				// filter, so the ordered sequence is returned unfiltered.
				if (pred != null)
				{
					if (tbl is IQueryable<EventLog>)
						tbl = (tbl as IQueryable<EventLog>).AsQueryable().Where(pred);
					else
						tbl = tbl.Where(pred0ex != null ? pred0ex : pred0);
				}

				return tbl;
			}
		}
        
        
		/// <summary>
		/// Provider whose ordering comes from the Sorter's node chain plus the explicit sort tokens
		/// held in _skeys.
		/// </summary>
		public class QueryFromApplication_Ref : QueryProvider
		{
			public override string SetTypeID
			{
				get { return "Application_SetDS"; }
			}

			public override string ParentSetTypeID
			{
				get { return "EventLogSetDS"; }
			}

			public QueryFromApplication_Ref(SortToken[] keys)
			{
				_skeys = keys;
			}

			/// <summary>
			/// The copy shares this instance's _skeys array and parameter p.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
				return new QueryFromApplication_Ref(_skeys)
				{
					p = p,
					_skeys = _skeys
				};
			}


			/// <summary>
			/// Same pipeline as the AppID provider, but the primary ordering comes from Sorter.Node
			/// and every key in _skeys is appended without a forward-path check.
			/// </summary>
			public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
			{
				IEnumerable<EventLog> tbl;
				SortNode currNode;
                
				suc = true;
				// Both branches produce the same identity projection of Source. The direction is
				// applied afterwards by the Append calls.
				if (Sorter.Ascending)
				{
					if (Source is IQueryable<EventLog>)
						tbl = (Source as IQueryable<EventLog>).AsQueryable().Select(d => d);
					else
						tbl = Source.Select(d => d);
				}
				else
				{
					if (Source is IQueryable<EventLog>)
						tbl = (Source as IQueryable<EventLog>).AsQueryable().Select(d => d);
					else
						tbl = Source.Select(d => d);
				}

				// currNode receives the node reached by the append, and its then-by chain is
				// followed next.
				Sorter.Node.Append(ref tbl, Sorter.Ascending, out currNode, out suc);

				if (!suc)
					return null;

				if (currNode != null && currNode.CurrThenBy != null)
				{
					currNode.CurrThenBy.UpdateQuery<EventLog>(ref tbl, out suc);
					if (!suc)
						return null;
				}

				// Keys are appended in array order, all in Sorter.Ascending's direction.
				if (_skeys != null && _skeys.Length > 0)
					foreach (SortToken s_key in _skeys)
					{
						s_key.Node.Append(ref tbl, Sorter.Ascending, out currNode, out suc);
						if (!suc)
							return null;
					}
				
                
				Expression<Func<EventLog, bool>> pred = null;
				Func<EventLog, bool> pred0 = null, pred0ex = null;
                
				ParameterExpression fPar;
				if (_currFilter != null)
					fPar = _currFilter.Parameters[0];
				else
					fPar = curr_lambda_para = curr_lambda_para != null ? curr_lambda_para : Expression.Parameter(typeof(EventLog), "d");

				// The token names become the key array for GenSeqPredicates. It is empty when
				// _skeys is null.
				List<string> strKeys = new List<string>();
				if (_skeys != null)
					foreach (SortToken curr in _skeys)
						strKeys.Add(curr.Name);
				GenSeqPredicates(cntx, lastItem, strKeys.ToArray(), fPar, out pred, out pred0, out suc);
                
				if (!suc)
					return null;
                
				if (_currFilter != null)
				{
					if (pred != null)
					{
						pred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), fPar);
						pred0ex = delegate(EventLog d)
						{
							return pred0(d) && _currFilter0(d);
						};
					}
					else
					{
						pred = _currFilter;
						pred0 = _currFilter0;
					}

				}


				if (pred != null)
				{
					if (tbl is IQueryable<EventLog>)
						tbl = (tbl as IQueryable<EventLog>).AsQueryable().Where(pred);
					else
						tbl = tbl.Where(pred0ex != null ? pred0ex : pred0);
				}

				return tbl;
			}
		}

		#endregion Class QueryProvider
		#region IFilterSort List/Value/Element

		/// <summary>
		/// Sort node for the ID column of EventLog rows. It is reached directly or through
		/// Provider.Accessor.
		/// </summary>
		public class IDSort : SortNode
		{
			public IDSort()
			{ }
			/// <summary>
			/// The flags record whether the column is nullable, wrapped for nulls, or named. The
			/// four-argument form also sets IsBool.
			/// </summary>
			public IDSort(bool nullable, bool wrapped, bool isnamed)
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
			
			public override string Name { get { return "ID"; } }
			public override string Property { get { return "ID"; } }
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Because Append returns this node as next, the chain continues with this node's own
			/// CurrThenBy, recursing until a node has none or a step fails.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// A null direction makes the overload below use the node's own Ascending.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds the key selector d =&gt; d.ID, or Accessor.ID when the provider reaches
			/// EventLog through an accessor expression, then adds it to the sequence.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;
                
				// Provider.p is reused when set, because Provider.Accessor is built over that
				// parameter and the lambda must bind the same one.
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "ID"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "ID"), p) as Expression<Func<T, string>>;
                
				// The compiled delegate is used only by the in-memory branches below.
				Func<T, string> pred0 = pred.Compile();
                
				// IOrderedQueryable is tested before IQueryable because every ordered queryable is
				// also queryable. ThenBy keeps earlier keys primary; for example, a sequence
				// ordered by AppID becomes AppID, then ID.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Takes the parameter and the accessor expression cac from the caller. It stores p in
			/// Provider.p, so later appends on the same provider reuse it.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
                
				Provider.p = p;
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "ID"), p) as Expression<Func<T, string>>;
                
				Func<T, string> pred0 = pred.Compile();
                
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Adds this column to the ORDER BY text, separated by ", " when OrderExpr already
			/// holds a column. Without an appended path the column is qualified with the mapped
			/// schema and the EventLogs table; otherwise CurrentPath is used as the prefix. The
			/// direction comes from Ascending alone.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "EventLogs" + rspecs._erq + "." +
												rspecs._elq + "ID" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "ID" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// Lists the nodes allowed after ID: the other EventLog columns, constructed with
			/// nullable true for the nullable ones, plus Application_RefSort. The list is stored in
			/// _thenBys.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new EventLevelSort(false, false, false, false),
							new LoggerNameSort(false, false, false, false),
							new Message_Sort(false, false, false, false),
							new TimeStamp_Sort(false, false, false, false),
							
							new AppAgentSort(true, false, false, false) ,
							new AppDomainSort(true, false, false, false) ,
							new CallTrackIDSort(true, false, false, false) ,
							new PageUrlSort(true, false, false, false) ,
							new ReferringUrlSort(true, false, false, false) ,
							new ThreadName_Sort(true, false, false, false) ,
							new ThreadPrincipalSort(true, false, false, false) ,
							new UsernameSort(true, false, false, false) ,
							new AppIDSort(true, false, false, false),
							
						});
				ff.AddRange(new SortNode[] { new Application_RefSort(true, false, false) });

				// Below the top of a chain, all options are marked as non-top. The first
				// CurrTableSortBase among the previous node's then-bys is also offered.
				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				_thenBys = ff.ToArray();
			}
		}
        
		/// <summary>
		/// Same behaviour as IDSort, but for the EventLevel column. Its option list offers IDSort
		/// in place of itself.
		/// </summary>
		public class EventLevelSort : SortNode
		{
			public EventLevelSort()
			{ }
			public EventLevelSort(bool nullable, bool wrapped, bool isnamed)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			}

			public EventLevelSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}
			public override SortNode CreateNode()
			{
				return new EventLevelSort();
			}
			
			public override string Name { get { return "EventLevel"; } }
			public override string Property { get { return "EventLevel"; } }
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Appends EventLevel and then follows this node's CurrThenBy chain.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}


			/// <summary>
			/// Builds d =&gt; d.EventLevel, or Accessor.EventLevel, and applies ThenBy or OrderBy
			/// in the same type order as IDSort.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum,
								Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
				Expression<Func<T, string>>	pred;
                
				ParameterExpression		p = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

				if (Provider.Accessor == null)
					pred = Expression.Lambda(Expression.PropertyOrField(p, "EventLevel"), p) as Expression<Func<T, string>>;
				else
					pred = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "EventLevel"), p) as Expression<Func<T, string>>;
                
				Func<T, string> pred0 = pred.Compile();
                
				// Ordered queryables are checked first so an existing ordering is extended rather
				// than replaced.
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Stores p in Provider.p as a side effect, so later appends on the same provider build
			/// their selectors over it.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<bool> Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool					dir = Asc.HasValue ? Asc.Value : Ascending;
                
				Provider.p = p;
				Expression<Func<T, string>>	pred = 
					Expression.Lambda(Expression.PropertyOrField(cac, "EventLevel"), p) as Expression<Func<T, string>>;
                
				Func<T, string> pred0 = pred.Compile();
                
				if (Enum is IOrderedQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(pred);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(pred);
				}
				else if (Enum is IQueryable<T>)
				{
					if (dir)
						Enum = (Enum as IQueryable<T>).OrderBy(pred);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(pred);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pred0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pred0);
				}
				else
				{
					if (dir)
						Enum = Enum.OrderBy(pred0);
					else
						Enum = Enum.OrderByDescending(pred0);
				}
			}


			/// <summary>
			/// Same ORDER BY construction as IDSort, naming EventLevel.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string delimiter = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delimiter + rspecs.mapSchema("dbo") +
												rspecs._elq + "EventLogs" + rspecs._erq + "." +
												rspecs._elq + "EventLevel" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(delimiter + sqlexpr.CurrentPath + rspecs._elq + "EventLevel" + rspecs._erq + " " +
												(Ascending ? "ASC" : "DESC"));
			}


			/// <summary>
			/// Options after EventLevel: every other EventLog column and the Application_Ref sort.
			/// Non-top chains also get one CurrTableSortBase taken from PrevBy.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode>	ff = new List<SortNode>(new SortNode[]
						{
							new IDSort(false, false, false, false),
							new LoggerNameSort(false, false, false, false),
							new Message_Sort(false, false, false, false),
							new TimeStamp_Sort(false, false, false, false),
							
							new AppAgentSort(true, false, false, false) ,
							new AppDomainSort(true, false, false, false) ,
							new CallTrackIDSort(true, false, false, false) ,
							new PageUrlSort(true, false, false, false) ,
							new ReferringUrlSort(true, false, false, false) ,
							new ThreadName_Sort(true, false, false, false) ,
							new ThreadPrincipalSort(true, false, false, false) ,
							new UsernameSort(true, false, false, false) ,
							new AppIDSort(true, false, false, false),
							
						});
				ff.AddRange(new SortNode[] { new Application_RefSort(true, false, false) });

				if (!IsTopChain)
				{
					foreach (SortNode currSN in ff)
					{
						currSN.IsTopChain = false;
					}

					if (PrevBy != null)
					{
						foreach (SortNode currSN in PrevBy.ThenBys)
						{
							if (currSN is CurrTableSortBase)
							{
								ff.Add(currSN);
								break;
							}
						}
					}
				}

				_thenBys = ff.ToArray();
			}
		}
        
		public partial class LoggerNameSort : SortNode
		{
			/// <summary>
			/// Sort node for LoggerName. Its constructors set the same flags as the other column
			/// nodes.
			/// </summary>
			public LoggerNameSort()
			{ }
			public LoggerNameSort(bool nullable, bool wrapped, bool isnamed)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			}

			public LoggerNameSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}
			public override SortNode CreateNode()
			{
				return new LoggerNameSort();
			}
			
			/// <summary>
			/// Name and Property both match the EventLog member name, and the provider's key
			/// filtering compares against Name.
			/// </summary>
			public override string Name { get { return "LoggerName"; } }
			public override string Property { get { return "LoggerName"; } }
			public override SortNode Next { get { return null; } set { } }


			/// <summary>
			/// Appends LoggerName through the Append overloads of this class, then continues with
			/// this node's CurrThenBy chain.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				this.Append<T>(ref Enum, out next, out Suc);

				if (next.CurrThenBy != null && Suc)
					next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}


			/// <summary>
			/// Passes a null direction, so the node's own Ascending decides the order.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				this.Append<T>(ref Enum, default(Nullable<bool>), out next, out Suc);
			}
		}

		#endregion IFilterSort List/Value/Element
	}
}
