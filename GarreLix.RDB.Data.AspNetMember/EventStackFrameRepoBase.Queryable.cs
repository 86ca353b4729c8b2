/*
 * Builds the sorted, filtered and paged queries for EventStackFrame rows, both as LINQ pipelines
 * and as SQL text. A chain of SortTokens chooses one QueryProvider subclass for the leading sort
 * key. That provider's GenQuery orders Source by its key and lets the selected then-by SortNodes
 * add OrderBy/ThenBy calls. It then appends key columns not already on the path and applies a
 * Where made from the cached filter and a sequence predicate taken from lastItem. Each SortNode
 * subclass handles one column: it appends that column's ordering, writes its ORDER BY fragment and
 * lists the nodes allowed to follow it. Compiled filters are kept in static dictionaries shared by
 * every provider, so InitQuery has to run before GenQuery or RepoSqlQuery when a filter is wanted,
 * and InitGlobalFilter empties that cache.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
	/// <summary>
	/// Query is implemented by using lambda expression chains. 
	/// A LambdaExpression consist of a list of "Node" object which presents each section of the lambda.
	/// </summary>
	public abstract partial class EventStackFrameRepoBase:IJointSet
	{
		/// <summary>
		/// Both set IDs name the EventStackFrame set, so providers derived from this class read
		/// their rows directly from that set; QueryFromEventLocationRef overrides SetTypeID because
		/// it sorts through a referenced set.
		/// </summary>
		public abstract class QueryProviderBase:QueryGenerator
		{
			public override string SetTypeID
			{
				get { return "EventStackFrameSetDS"; }
			}
			public override string ParentSetTypeID
			{
				get { return "EventStackFrameSetDS"; }
			}
		}

		#region CurrentTable
		/// <summary>
		/// For current table query only
		/// </summary>
		public class CurrentTableQueryProvider:QueryGenerator
		{
			/// <summary>
			/// Only passed on by CreateCopy, so a copy holds the same key array as the original.
			/// </summary>
			private SortToken[] _keys = null;

			public override string SetTypeID
			{
				get { return "EventStackFrameSetDS"; }
			}
			public override string ParentSetTypeID
			{
				get { return "EventStackFrameSetDS"; }
			}
			/// <summary>
			/// Returns null, so this provider has no filter parser of its own; filters are parsed
			/// by the lead token's provider.
			/// </summary>
			public override IExpressionNode CreateParser()
			{
				return null;
			}
			public CurrentTableQueryProvider(SortToken[] keys) { _keys = keys; }
			/// <summary>
			/// The copy receives the same key array and the same parameter expression held in p, so
			/// lambdas built from the copy and from the original use one parameter.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
				return new CurrentTableQueryProvider(_keys) {p = this.p};
			}
			/// <summary>
			/// Adds no text to the property path: it reports success and an expression with an
			/// empty string and counts itself as one step.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				suc = true;
				expr = true;
				steps++;
				return "";
			}
			/// <summary>
			/// Counts itself as one step and then passes the selected then-by to that token's own
			/// provider. The current-table token therefore adds nothing to the path; for example,
			/// steps goes from 0 to 1 here, and the nested provider adds its own steps after that.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				steps++;
				return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, ref steps, ref term, out expr, out suc);
			}
			/// <summary>
			/// Same hand-off as the overload above, with Prefix passed through unchanged so the
			/// nested provider decides whether to add the "lastItem." prefix.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				steps++;
				return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, Prefix, ref steps, ref term, out expr, out suc);
			}
		}
		#endregion
		#region Abstract QueryProvider
		/// <summary>
		/// Common machinery for every sort-key provider: filter compilation and caching, the keyset
		/// "sequence" predicate that continues after lastItem, property-path text for lastItem, and
		/// SQL generation. Subclasses supply only GenQuery for their leading column.
		/// </summary>
		public abstract class QueryProvider :QueryProviderBase
		{
			/// <summary>
			/// Used as the Predicates key when InitQuery gets a null filter, because a Dictionary
			/// rejects null keys; with it the unfiltered case gets its own cache entry.
			/// </summary>
			private static IExpressionNode _nullExprKey = new EventStackFrameFilter();
			/// <summary>
			/// Static, so every provider instance and thread shares it, and each access takes a
			/// lock on it. Entries are keyed by the filter node object, and each holds [0] the
			/// filter expression, [1] its code text and [2] the compiled delegate, in the order
			/// InitQuery writes and reads them.
			/// </summary>
			protected static Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();
			/// <summary>
			/// Sequence predicates keyed by lastItem's EventID, its ID and the filter text. Each
			/// entry holds [0] the expression, [1] the compiled delegate, [2] the
			/// ParameterExpression it was built on and [3] the parsed node.
			/// </summary>
			protected static Dictionary<string, ArrayList> SeqFilters = new Dictionary<string, ArrayList>();
			/// <summary>
			/// Global filter built by InitGlobalFilter; its single parameter is reused by every
			/// local filter so the two bodies can be combined into one lambda.
			/// </summary>
			protected static Expression<Func<EventStackFrame, bool>> BuildinFilter = null;
			/// <summary>
			/// Compiled form of BuildinFilter, rebuilt whenever InitGlobalFilter changes it.
			/// </summary>
			protected static Func<EventStackFrame, bool> BuildinFilter0 = null;
			IEnumerable<EventStackFrame> key;
			/// <summary>
			/// Unsorted input that GenQuery starts from; when it is an IQueryable, GenQuery keeps
			/// the whole pipeline on Queryable so the query provider can translate it.
			/// </summary>
			public IEnumerable<EventStackFrame> Source { get { return key; } set { key = value; } }

			/// <summary>
			/// Names of the key columns GenQuery and RepoSqlQuery append as tie-breakers and pass
			/// to the sequence predicate; RepoSqlQuery fills it from _skeys when only tokens were
			/// given.
			/// </summary>
			protected string[] _keys = null;
			protected SortToken[] _skeys = null;
			/// <summary>
			/// Created once and reused when no filter parameter exists. A stable parameter lets
			/// SeqFilters entries, which are rebuilt whenever their stored parameter differs, be
			/// reused across calls.
			/// </summary>
			protected ParameterExpression curr_lambda_para = null;
			/// <summary>
			/// The filter node from the latest InitQuery call, which may be null.
			/// </summary>
			protected IExpressionNode LocalFilterExpr = null;
			/// <summary>
			/// The filter node from the latest InitQuery; RepoSqlQuery turns it into the SQL WHERE
			/// text.
			/// </summary>
			public IExpressionNode CurrFilterExpr = null;
			public IExpressionNode BuildinFilterExpr = null;
			/// <summary>
			/// The combined global and local filter expression, used with IQueryable sources; null
			/// when neither filter exists.
			/// </summary>
			protected Expression<Func<EventStackFrame, bool>> _currFilter = null;
			/// <summary>
			/// Compiled form of _currFilter, used with in-memory sources and by EntityFilter.
			/// </summary>
			protected Func<EventStackFrame, bool> _currFilter0 = null;
			/// <summary>
			/// Text form of the local filter written by pexpr.Output and cached with the predicate,
			/// so a cache hit restores it too.
			/// </summary>
			public string FilterExprCode = "";

			public QueryProvider()
				: base()
			{
			}

			/// <summary>
			/// Always true for these providers.
			/// </summary>
			public bool IsMainList { get { return true; } }
			/// <summary>
			/// Returns the ordered and filtered rows that follow lastItem, or null with suc set to
			/// false when a sort or filter step fails.
			/// </summary>
			public abstract IEnumerable<EventStackFrame> GenQuery(CallContext cntx, EventStackFrame lastItem, out bool suc);
			/// <summary>
			/// Parser used by GenSeqPredicates to read the sequence filter text.
			/// </summary>
			public override IExpressionNode CreateParser() { return new EventStackFrameFilter(); }
			/// <summary>
			/// The sequence is regarded as a filter(predicate) that indicates the position of an item. If 
			/// an item match it, the filter returns true else false.
			/// </summary>
			protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, EventStackFrame lastItem, string[] Keys,
				ParameterExpression d, out Expression<Func<EventStackFrame, bool>> pred, out Func<EventStackFrame, bool> pred0, out bool suc)
			{
				// Every path sets all out values first. A null lastItem means the first page: no
				// sequence predicate, null result and suc left true.
				suc = true;
				pred = null;
				pred0 = null;
				IExpressionNode pexpr = null;
				if (lastItem != null)
				{
					// When the key values cannot be turned into filter text, suc comes back false
					// and this method returns null, which makes the callers stop.
					string filter = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);	// primary keys of current item
					if (!suc)
						return null;

					// Cache key built from the item's keys and the filter text; for example,
					// EventID "E1", ID 7 and filter F give "E1_7_(F)", so each item and filter
					// text pair has its own entry.
					string filter2 = lastItem.EventID + "_" + lastItem.ID + "_(" + filter + ")";
					ArrayList preds;
					// The lookup and the build both run under the lock. A hit is used only if the
					// stored parameter is this d, because a body built on a different
					// ParameterExpression cannot be ANDed into _currFilter's lambda over d.
					lock (SeqFilters)
					if (!SeqFilters.TryGetValue(filter2, out preds) || (preds[2] as ParameterExpression) != d)
					{
						// build parser to parse filter expression
						IExpressionNode pexpr__ = CreateParser();
						// ParseBlock returns the same root node only when the whole text parsed as
						// one block; any other result sets suc to false and caches nothing.
						IExpressionNode pexpr_ = ParseBlock(pexpr__, filter);
						if (pexpr_ != null && pexpr__ == pexpr_)
						{
							// lastItem is embedded as a constant, so the tree Output builds
							// compares each row d against that item's key values.
							ConstantExpression c1 = Expression.Constant(lastItem);
							string exprstr;
							Expression d1 = pexpr_.Output(d, c1, false, out exprstr);
							// The expression serves IQueryable sources and the compiled delegate
							// serves in-memory ones, so both are built and stored together.
							pred = Expression.Lambda<Func<EventStackFrame, bool>>(d1, d);
							pred0 = pred.Compile();
							// A new key gets a fresh four-slot entry. An entry that missed only
							// because of a different parameter is overwritten in place, keeping
							// slot order [expr, delegate, parameter, node].
							if (preds == null)
							{
								preds = new ArrayList();
								preds.Add(pred);
								preds.Add(pred0);
								preds.Add(d);
								preds.Add(pexpr__);
								SeqFilters.Add(filter2, preds);
							}
							else
							{
								preds[0] = pred;
								preds[1] = pred0;
								preds[2] = d;
								preds[3] = pexpr__;
							}
							pexpr = pexpr__;
						}
						else
							suc = false;
					}
					else
					{
						// Cache hit with the same parameter: reuse the stored expression, delegate
						// and node without parsing again.
						pred = preds[0] as Expression<Func<EventStackFrame, bool>>;
						pred0 = preds[1] as Func<EventStackFrame, bool>;
						pexpr = preds[3] as IExpressionNode;
					}
					// Returns the parsed node so RepoSqlQuery can also emit it as SQL; null when
					// parsing failed.
					return pexpr;
				}
				else
					return null;
			}

			/// <summary>
			/// Returns source text for a column of lastItem under Path, with term set to mark a
			/// terminal column. For example, Path "" and Name "ID" give "lastItem.ID". For
			/// FileName_, FullInfo and LineNumber a null value on the item gives the literal "null"
			/// with expr false, so the caller writes a null comparison instead of a member access.
			/// Unknown names give "" with suc false.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				expr = true;
				suc = true;

				// Reads the object that Path points to inside item, so the null checks below look
				// at the right row.
				EventStackFrame ob = GetItem(item, false);

				switch (Name)
				{
					case "ID": term = true; return "lastItem." + Path + "ID";
					case "EventID": term = true; return "lastItem." + Path + "EventID";
					case "ClassName_": term = true; return "lastItem." + Path + "ClassName_";
					case "MethodInfo": term = true; return "lastItem." + Path + "MethodInfo";
					case "FileName_": term = true; if (ob.FileName_ == null) { expr = false; return "null"; } else return "lastItem." + Path + "FileName_";
					case "FullInfo": term = true; if (ob.FullInfo == null) { expr = false; return "null"; } else return "lastItem." + Path + "FullInfo";
					case "LineNumber": term = true; if (ob.LineNumber == null) { expr = false; return "null"; } else return "lastItem." + Path + "LineNumber";
					default: break;
				}
				suc = false;
				return "";
			}

			/// <summary>
			/// Same as the overload below with Prefix set to true.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				return GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
			}

			/// <summary>
			/// When the previous token is an entity access, GetItem reads only the last Path
			/// segment, that is the referenced object itself. With Prefix false the path is
			/// returned bare, for example Path "EventLocationRef." and node ID give
			/// "EventLocationRef.ID", so an outer caller can add "lastItem." once.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				expr = true;
				suc = true;
				EventStackFrame ob = GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess);
				// to see if the prefix indicator are needed.
				switch (Node.Name)
				{
					case "ID": term = true; if (Prefix) return "lastItem." + Path + "ID"; else return Path + "ID";
					case "EventID": term = true; if (Prefix) return "lastItem." + Path + "EventID"; else return Path + "EventID";
					case "ClassName_": term = true; if (Prefix) return "lastItem." + Path + "ClassName_"; else return Path + "ClassName_";
					case "MethodInfo": term = true; if (Prefix) return "lastItem." + Path + "MethodInfo"; else return Path + "MethodInfo";
					case "FileName_": term = true; if (ob.FileName_ == null) { expr = false; return "null"; }
						if (Prefix) return "lastItem." + Path + "FileName_"; else return Path + "FileName_";
					case "FullInfo": term = true; if (ob.FullInfo == null) { expr = false; return "null"; }
						if (Prefix) return "lastItem." + Path + "FullInfo"; else return Path + "FullInfo";
					case "LineNumber": term = true; if (ob.LineNumber == null) { expr = false; return "null"; }
						if (Prefix) return "lastItem." + Path + "LineNumber"; else return Path + "LineNumber";
					// A reference on its own has no column to compare, so it fails unless a
					// then-by inside the reference has been selected.
					case "EventLocationRef": if (Node.CurrThenBy == null) { suc = false; return null; } 
					    // always append prefix
					    steps += 1;
						string exstr;
						string prefix = Node.CurrThenBy.Provider.Path;
						// Points the nested provider's Path through this reference; for example,
						// Path "" becomes "EventLocationRef.", so its names resolve as
						// lastItem.EventLocationRef.X.
						Node.CurrThenBy.Provider.Path = this.Path + "EventLocationRef.";
						EventStackFrame obp = ob as EventStackFrame;
						// With a context, an unloaded reference is loaded through a new repository
						// so the nested provider can read its values; without a context the object
						// is read as it is.
						if (cntx != null && obp.EventLocationRef == null)
						{
							EventStackFrameRepoBase r = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateEventStackFrameRepo();
							obp.EventLocationRef = r.LoadUpperEventLocationRef(cntx, obp);
						}
						// The nested call always uses Prefix false. "lastItem." is added here only
						// when the result is an expression, so a "null" literal stays bare; for
						// example, tx "EventLocationRef.EventID" becomes
						// "lastItem.EventLocationRef.EventID".
						if (Prefix)
						{
							string tx = Node.CurrThenBy.Provider.GetEntityProperty(cntx, ob, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
							if (expr)
								exstr = "lastItem." + tx;
							else
								exstr = tx;
						}
						else
							exstr = Node.CurrThenBy.Provider.GetEntityProperty(cntx, ob, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
						// A failed nested lookup returns null instead of partial text.
						if (suc)
							return exstr;
						else
							return null;
					default: break;
				}
				suc = false;
				return "";
			}

			/// <summary>
			/// Walks Path's dot-separated names by reflection. An empty Path returns item itself.
			/// With last set, only the final name is read from item. For example, Path
			/// "EventLocationRef." gives ["EventLocationRef"], and the loop reads
			/// item.EventLocationRef. The result is cast with "as", so any non-EventStackFrame
			/// value comes back as null.
			/// </summary>
			protected EventStackFrame GetItem(object item, bool last)
			{
				if (Path.Trim() == "")
					return item as EventStackFrame;
				string[] ls = Path.TrimEnd('.').Split('.');
				object o = item;
				System.Reflection.PropertyInfo pi;
				if (last)
				{
					pi = o.GetType().GetProperty(ls[ls.Length - 1]);
					o = pi.GetValue(o, null);
				}
				else
				{
					for (int c = 0; c < ls.Length; c++)
					{
						pi = o.GetType().GetProperty(ls[c]);
						o = pi.GetValue(o, null);
					}
				}
				return o as EventStackFrame;
			}

			#region Filter(defining what should be in the output list)
			/// <summary>
			/// Initializing filter expression delegate from IExpressionNode representing the filter.
			/// The filter expression template is created only if it's null or <paramref name="refresh"/>
			/// is true.
			/// </summary>
			public void InitQuery(IExpressionNode pexpr)
			{
				// Uses the cache when an entry exists instead of rebuilding.
				InitQuery(pexpr, false);
			}

			/// <summary>
			/// Builds or fetches the combined filter for pexpr and loads it into _currFilter,
			/// _currFilter0 and FilterExprCode. The cache key is the node itself, or _nullExprKey
			/// when pexpr is null. A refresh rebuilds even on a hit, which NextFilters uses to get
			/// fresh code text.
			/// </summary>
			public void InitQuery(IExpressionNode pexpr, bool refresh)
			{
				LocalFilterExpr = pexpr;
				ArrayList predicates;
				IExpressionNode key_ = pexpr != null ? pexpr : _nullExprKey;
				// The lock covers lookup, build and store, so two threads cannot both Add the same
				// key.
				lock (Predicates)
				if (refresh || !Predicates.TryGetValue(key_, out predicates))
				{
					predicates = new ArrayList();
					Expression<Func<EventStackFrame, bool>> pred1;
					if (pexpr != null)
					{
						// Reuses the global filter's parameter when one exists, so the local body
						// and the global body refer to the same ParameterExpression and the
						// combined lambda can compile.
						ParameterExpression d1 = BuildinFilter == null ? Expression.Parameter(typeof(EventStackFrame), "d") : BuildinFilter.Parameters[0];
						Expression c1 = pexpr.Output(d1, out FilterExprCode);
						pred1 = Expression.Lambda<Func<EventStackFrame, bool>>(c1, d1);
					}
					else
						pred1 = null;
						
					// With no global filter the local filter is used alone, and it may be null,
					// which leaves both fields null and makes every later Where step a no-op.
					if (BuildinFilter == null)
					{
						_currFilter = pred1;
						_currFilter0 = _currFilter == null ? null : _currFilter.Compile();
					}
					else if (pred1 != null)
					{
						ParameterExpression d1 = BuildinFilter.Parameters[0];
						UnaryExpression c2 = Expression.Not(Expression.PropertyOrField(d1, "IsRecorded"));
						BinaryExpression c1 = Expression.OrElse(c2, BuildinFilter.Body);
						_currFilter = Expression.Lambda<Func<EventStackFrame, bool>>(Expression.AndAlso(c1, pred1.Body), d1);
						_currFilter0 = _currFilter.Compile();
					}
					else
					{
						ParameterExpression d1 = BuildinFilter.Parameters[0];
						UnaryExpression c2 = Expression.Not(Expression.PropertyOrField(d1, "IsRecorded"));
						BinaryExpression c1 = Expression.OrElse(c2, BuildinFilter.Body);
						_currFilter = Expression.Lambda <Func<EventStackFrame, bool>>(c1, d1);
						_currFilter0 = _currFilter.Compile();
					}

					// Slot order must match the reads in the cache-hit branch below.
					predicates.Add(_currFilter);
					predicates.Add(FilterExprCode);
					predicates.Add(_currFilter0);

					// Add throws on an existing key, so a refresh of a key already present
					// overwrites the entry instead.
					if (!refresh || !Predicates.ContainsKey(key_))		// in case refresh repeatedly
						Predicates.Add(key_, predicates);
					else
						Predicates[key_] = predicates;
				}
				else
				{
					// A cache hit also restores FilterExprCode, so callers see the same text as
					// when the entry was built.
					_currFilter = predicates[0] as Expression<Func<EventStackFrame, bool>>;
					FilterExprCode = predicates[1] as string;
					_currFilter0 = predicates[2] as Func<EventStackFrame, bool>;
				}
				// Kept so RepoSqlQuery can write the same filter as SQL.
				CurrFilterExpr = pexpr;
			}

			/// <summary>
			/// Set global filter expression that will be combined with the local ones used for each query. For repository
			/// protecting objects only.
			/// </summary>
			/// <param name="pexpr"></param>
			/// <returns>return expression code of <paramref name="pexpr"/></returns>
			public static string InitGlobalFilter(IExpressionNode pexpr)
			{
				// Passing null clears the global filter and empties Predicates as well, so no cached
				// local predicate keeps the old global filter.
				if (pexpr == null)
				{
					// Clearing Predicates drops every cached local filter that had the old global
					// filter built into it.
					if (Predicates != null) lock (Predicates) Predicates.Clear();
					BuildinFilter = null;
					BuildinFilter0 = null;
					return "";
				}
				
				// A new global filter also empties the cache, because each cached predicate holds
				// a copy of the previous BuildinFilter body.
				if (Predicates != null)
					lock (Predicates) Predicates.Clear();

				string ecode;
				ParameterExpression d1;
				Expression c1;
				BinaryExpression b1;
				// The first global filter creates the shared parameter "d" that every later filter
				// reuses.
				if (BuildinFilter == null)
				{
					d1 = Expression.Parameter(typeof(EventStackFrame), "d");
					c1 = pexpr.Output(d1, true, out ecode);
					BuildinFilter = Expression.Lambda<Func<EventStackFrame, bool>>(c1, d1);
					BuildinFilter0 = BuildinFilter.Compile();
				}
				else
				{
					// Later calls AND the new condition onto the existing body over the same
					// parameter, so filters add up: after A and then B the global filter is A &&
					// B.
					d1 = BuildinFilter.Parameters[0];
					c1 = pexpr.Output(d1, true, out ecode);
					b1 = Expression.AndAlso(BuildinFilter.Body, c1);
					BuildinFilter = Expression.Lambda<Func<EventStackFrame, bool>>(b1, d1);
					BuildinFilter0 = BuildinFilter.Compile();
				}
				// Returns only the code text of the condition just added, not of the whole global
				// filter.
				return ecode;
			}
			/// <summary>
			/// Drops one cached entry so the next InitQuery with that node rebuilds it.
			/// </summary>
			public void RemoveFilter(IExpressionNode key){ lock (Predicates) Predicates.Remove(key); }

			/// <summary>
			/// Wraps the typed compiled filter for IDbEntity callers, casting each entity with
			/// "as"; returns null when no filter is loaded, which ParseRepoFilter passes on.
			/// </summary>
			public Func<IDbEntity, bool> EntityFilter
			{
				get
				{
					if (_currFilter0 == null)
						return null;
					else
						return (e) => _currFilter0(e as EventStackFrame);
				}
			}
			#endregion
			#region Sql Query
			/// <summary>
			/// Builds a SqlQueryExpr with ORDER BY from the sort chain plus tie-breaker keys, and
			/// WHERE from the sequence predicate, the current filter and any context filter,
			/// recording joins in a new SetRefTree. It returns null with suc false when the
			/// sequence predicate fails.
			/// </summary>
			public SqlQueryExpr RepoSqlQuery(CallContext cntx, EventStackFrameRepoBase repo, IRepoSpecs rspecs, EventStackFrame lastItem, out bool suc, out SetRefTree joins)
			{
				// QueryFromEventLocationRef has only tokens, so their names are copied into _keys
				// the first time they are needed.
				if (_keys == null && _skeys != null)
				{
					List<string> l = new List<string>();
					foreach (SortToken t in _skeys)
						l.Add(t.Name);
					_keys = l.ToArray();
				}
				suc = true;
				SqlQueryExpr r = new SqlQueryExpr();
				joins = new SetRefTree();
				// Writes the ORDER BY entries for the selected sort chain first, so key columns
				// added below come after them.
				Sorter.ToSql(cntx, rspecs, r, joins);
				// Tie-breaker keys: each then-by named in _keys that is not already on the forward
				// path is added in the Sorter's direction. Entity accesses, and tokens that follow
				// one, are skipped. For example, a ClassName_ sort with keys {EventID, ID} gives
				// ORDER BY ClassName_, EventID, ID.
				if (_keys != null && _keys.Length > 0)
				{
					IEnumerable<SortToken> l = from d in Sorter.ThenBys
											   where _keys.Contains(d.Name)
											   select d;
					SortToken[] l2 = Sorter.ForwardPath;
					foreach (SortToken t in l)
					{
						if (t.IsEntityAccess || t.PrevBy != null && t.PrevBy.IsEntityAccess)
							continue;

						bool found = false;
						foreach (SortToken f in l2)
						{
							if (f.Name == t.Name)
							{
								found = true;
								break;
							}
						}
						if (!found)	// if not on path
						{
							t.CurrDir = Sorter.CurrDir;
							t.ToSql(cntx, rspecs, r, joins);
						}
					}
				}

				Expression<Func<EventStackFrame, bool>> pred0 = null;
				Func<EventStackFrame, bool> pred1 = null;
				ParameterExpression de;
				// Uses the filter's parameter when there is a filter, so the sequence predicate is
				// built on the same ParameterExpression.
				if (_currFilter != null)
					de = _currFilter.Parameters[0];
				else
				{
					if (curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(EventStackFrame), "d");
					de = curr_lambda_para;
				}
				IExpressionNode pexpr = GenSeqPredicates(cntx, lastItem, _keys, de, out pred0, out pred1, out suc);
				if (!suc)
					return null;

				string s;
				// With a sequence predicate its SQL comes first, and the current filter is added
				// as "( seq ) And ( filter )".
				if (pexpr != null)
				{
					// add sequence filter
					pexpr.ToSql(cntx, rspecs, r, joins, lastItem, false, out s);
					if (this.CurrFilterExpr != null)
					{
						SqlQueryExpr r1 = new SqlQueryExpr();
						CurrFilterExpr.ToSql(cntx, rspecs, r1, joins, lastItem, false, out s);
						r.FilterExpr.Insert(0, "( ");
						r.FilterExpr.Append(" ) And ( " + r1.FilterExpr + " )");
					}
					// If the current filter already wrapped the text in parentheses, the context
					// filter is simply appended; otherwise the text is wrapped here. Either way
					// the result reads "( seq ) And ( filter ) And ( ctx )" or "( seq ) And ( ctx
					// )".
					if (cntx.ContextFilterExpr("EventStackFrame") is IExpressionNode)
					{
						IExpressionNode ccntxFilter = cntx.ContextFilterExpr("EventStackFrame") as IExpressionNode;
						SqlQueryExpr r1 = new SqlQueryExpr();
						ccntxFilter.ToSql(cntx, rspecs, r1, joins, lastItem, false, out s);
						if (CurrFilterExpr != null)
							r.FilterExpr.Append(" And ( " + r1.FilterExpr + " )");
						else
						{
							r.FilterExpr.Insert(0, "( ");
							r.FilterExpr.Append(" ) And ( " + r1.FilterExpr + " )");
						}
					}
				}
				else if (CurrFilterExpr != null)
				{
					// if no last item sequence, only filter the current one
					CurrFilterExpr.ToSql(cntx, rspecs, r, joins, lastItem, false, out s);
					if (cntx.ContextFilterExpr("EventStackFrame") is IExpressionNode)
					{
						IExpressionNode ccntxFilter = cntx.ContextFilterExpr("EventStackFrame") as IExpressionNode;
						SqlQueryExpr r1 = new SqlQueryExpr();
						ccntxFilter.ToSql(cntx, rspecs, r1, joins, lastItem, false, out s);
						r.FilterExpr.Insert(0, "( ");
						r.FilterExpr.Append(" ) And ( " + r1.FilterExpr + " )");
					}
				}
				else if (cntx.ContextFilterExpr("EventStackFrame") is IExpressionNode)
				{
					// if no last item sequence, only filter the current one
					IExpressionNode ccntxFilter = cntx.ContextFilterExpr("EventStackFrame") as IExpressionNode;
					ccntxFilter.ToSql(cntx, rspecs, r, joins, lastItem, false, out s);
				}
				return r;
			}
			#endregion
		}
		#endregion
		#region QueryProvider
		#region QueryProvider - QueryFromID (@Sort:ID)
		/// <summary>
		/// Provider for sorts whose leading column is ID; GetSortOptions gives it the key EventID
		/// as tie-breaker.
		/// </summary>
		public class QueryFromID:QueryProvider
		{
			public QueryFromID(string[] keys) { _keys = keys; }
			/// <summary>
			/// The copy gets the same parameter expression held in p and the same key array.
			/// </summary>
			public override QueryGenerator CreateCopy() {
				return new QueryFromID(_keys) {p=this.p, _keys=this._keys};
			}
			/// <summary>
			/// The pipeline runs in order: order by ID, let the selected then-by chain add its
			/// orderings, append missing key columns, then apply the filter and sequence predicate.
			/// Each step that fails returns null with suc false.
			/// </summary>
			public override IEnumerable<EventStackFrame> GenQuery(CallContext cntx, EventStackFrame lastItem, out bool suc)
			{
				suc = true;
				IEnumerable<EventStackFrame> source;
				// The IQueryable branch calls Queryable.OrderBy so the ordering stays
				// translatable; other sources use Enumerable.OrderBy.
				if(Sorter.Ascending)
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderBy(d=> d.ID);
					else
						source = Source.OrderBy(d => d.ID);
				}
				else
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderByDescending(d => d.ID);
					else
						source = Source.OrderByDescending(d => d.ID);
				}

				// The then-by's UpdateQuery sees an ordered source, so it adds ThenBy calls and
				// the ID ordering keeps first priority.
				if(Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery<EventStackFrame>(ref source, out suc);
					if(!suc)
						return null;
				}

				// creates others sort node
				if(_keys != null && _keys.Length > 0)
				{
					IEnumerable<SortToken> l = from d in Sorter.ThenBys
					                           where _keys.Contains(d.Name)
					                           select d;
					SortToken[] l2 = Sorter.ForwardPath;
					foreach(SortToken t in l)
					{
						if(t.IsEntityAccess || t.PrevBy != null && t.PrevBy.IsEntityAccess)
							continue;

						bool found = false;
						foreach(SortToken f in l2)
						{
							if(f.Name == t.Name)
							{
								found = true;
								break;
							}
						}
						if(!found)	// if not on path
						{
							// Tie-breakers follow the leading key's direction, so with a
							// descending sort the keys are descending too.
							t.CurrDir = Sorter.CurrDir;
							SortNode used;
							t.Node.Append<EventStackFrame>(ref source, Sorter.Ascending, out used, out suc);
							if(!suc)
								return null;
						}
					}
				}

				Expression<Func<EventStackFrame, bool>> pred0 = null;
				Func<EventStackFrame, bool> pred1 = null;
				ParameterExpression de;

				// Shares the filter's parameter when there is one, so the sequence body and the
				// filter body can be ANDed into one lambda.
				if(_currFilter != null)
					de = _currFilter.Parameters[0];
				else
				{
					if(curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(EventStackFrame), "d");
					de = curr_lambda_para;
				}

				IExpressionNode pexpr = GenSeqPredicates(cntx, lastItem, _keys, de, out pred0, out pred1, out suc);
				if(!suc)
					return null;

				// output
				if (_currFilter != null)
				{
					// The sequence predicate is copied into seqPred before pred1 is replaced. If
					// the new lambda called pred1 directly, it would call itself.
					if (pred0 != null)
					{
						pred0 = Expression.Lambda<Func<EventStackFrame, bool>>(Expression.AndAlso(pred0.Body, _currFilter.Body), de);
						Func<EventStackFrame, bool> seqPred = pred1;
						pred1 = (p) => { return seqPred(p) && this._currFilter0(p); };
					}
					else
					{
						// Without a sequence predicate the filter alone is applied.
						pred0 = _currFilter;
						pred1 = _currFilter0;
					}
				}

				if (pred0 != null)
				{
					// Queryable sources get the expression; in-memory sources get the compiled
					// delegate, or compile the expression if no delegate exists.
					if (source is IQueryable<EventStackFrame>)
						source = (source as IQueryable<EventStackFrame>).Where(pred0);
					else
						source = source.Where(pred1 != null ? pred1 : pred0.Compile());
				}
				return source;
			}
		}
		#endregion
		#region QueryProvider - QueryFromEventID (@Sort:EventID)
		/// <summary>
		/// Same pipeline as QueryFromID with EventID as the leading column; GetSortOptions gives it
		/// the key ID as tie-breaker.
		/// </summary>
		public class QueryFromEventID:QueryProvider
		{
			public QueryFromEventID(string[] keys) { _keys = keys; }
			/// <summary>
			/// The copy gets the same parameter expression held in p and the same key array.
			/// </summary>
			public override QueryGenerator CreateCopy() {
				return new QueryFromEventID(_keys) {p=this.p, _keys=this._keys};
			}
			public override IEnumerable<EventStackFrame> GenQuery(CallContext cntx, EventStackFrame lastItem, out bool suc)
			{
				suc = true;
				IEnumerable<EventStackFrame> source;
				// Leading order on EventID, on Queryable when the source is an IQueryable.
				if(Sorter.Ascending)
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderBy(d=> d.EventID);
					else
						source = Source.OrderBy(d => d.EventID);
				}
				else
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderByDescending(d => d.EventID);
					else
						source = Source.OrderByDescending(d => d.EventID);
				}

				if(Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery<EventStackFrame>(ref source, out suc);
					if(!suc)
						return null;
				}

				// creates others sort node
				if(_keys != null && _keys.Length > 0)
				{
					// Adds ID and any other key not already on the path, in the leading key's
					// direction.
					IEnumerable<SortToken> l = from d in Sorter.ThenBys
					                           where _keys.Contains(d.Name)
					                           select d;
					SortToken[] l2 = Sorter.ForwardPath;
					foreach(SortToken t in l)
					{
						if(t.IsEntityAccess || t.PrevBy != null && t.PrevBy.IsEntityAccess)
							continue;

						bool found = false;
						foreach(SortToken f in l2)
						{
							if(f.Name == t.Name)
							{
								found = true;
								break;
							}
						}
						if(!found)	// if not on path
						{
							t.CurrDir = Sorter.CurrDir;
							SortNode used;
							t.Node.Append<EventStackFrame>(ref source, Sorter.Ascending, out used, out suc);
							if(!suc)
								return null;
						}
					}
				}

				Expression<Func<EventStackFrame, bool>> pred0 = null;
				Func<EventStackFrame, bool> pred1 = null;
				ParameterExpression de;

				if(_currFilter != null)
					de = _currFilter.Parameters[0];
				else
				{
					if(curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(EventStackFrame), "d");
					de = curr_lambda_para;
				}

				IExpressionNode pexpr = GenSeqPredicates(cntx, lastItem, _keys, de, out pred0, out pred1, out suc);
				if(!suc)
					return null;

				// output
				if (_currFilter != null)
				{
					// Combines the sequence and filter predicates with a captured seqPred, as in
					// QueryFromID.
					if (pred0 != null)
					{
						pred0 = Expression.Lambda<Func<EventStackFrame, bool>>(Expression.AndAlso(pred0.Body, _currFilter.Body), de);
						Func<EventStackFrame, bool> seqPred = pred1;
						pred1 = (p) => { return seqPred(p) && this._currFilter0(p); };
					}
					else
					{
						pred0 = _currFilter;
						pred1 = _currFilter0;
					}
				}

				if (pred0 != null)
				{
					if (source is IQueryable<EventStackFrame>)
						source = (source as IQueryable<EventStackFrame>).Where(pred0);
					else
						source = source.Where(pred1 != null ? pred1 : pred0.Compile());
				}
				return source;
			}
		}
		#endregion
		#region QueryProvider - QueryFromClassName_ (@Sort:ClassName_)
		/// <summary>
		/// Same pipeline with ClassName_ as the leading column; GetSortOptions gives it the keys
		/// EventID and ID as tie-breakers.
		/// </summary>
		public class QueryFromClassName_:QueryProvider
		{
			public QueryFromClassName_(string[] keys) { _keys = keys; }
			public override QueryGenerator CreateCopy() {
				return new QueryFromClassName_(_keys) {p=this.p, _keys=this._keys};
			}
			public override IEnumerable<EventStackFrame> GenQuery(CallContext cntx, EventStackFrame lastItem, out bool suc)
			{
				suc = true;
				IEnumerable<EventStackFrame> source;
				// Leading order on ClassName_, on Queryable when the source is an IQueryable.
				if(Sorter.Ascending)
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderBy(d=> d.ClassName_);
					else
						source = Source.OrderBy(d => d.ClassName_);
				}
				else
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderByDescending(d => d.ClassName_);
					else
						source = Source.OrderByDescending(d => d.ClassName_);
				}

				if(Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery<EventStackFrame>(ref source, out suc);
					if(!suc)
						return null;
				}

				// creates others sort node
				if(_keys != null && _keys.Length > 0)
				{
					// With keys {EventID, ID}, both are appended after ClassName_ unless the
					// selected then-by chain already orders by them.
					IEnumerable<SortToken> l = from d in Sorter.ThenBys
					                           where _keys.Contains(d.Name)
					                           select d;
					SortToken[] l2 = Sorter.ForwardPath;
					foreach(SortToken t in l)
					{
						if(t.IsEntityAccess || t.PrevBy != null && t.PrevBy.IsEntityAccess)
							continue;

						bool found = false;
						foreach(SortToken f in l2)
						{
							if(f.Name == t.Name)
							{
								found = true;
								break;
							}
						}
						if(!found)	// if not on path
						{
							t.CurrDir = Sorter.CurrDir;
							SortNode used;
							t.Node.Append<EventStackFrame>(ref source, Sorter.Ascending, out used, out suc);
							if(!suc)
								return null;
						}
					}
				}

				Expression<Func<EventStackFrame, bool>> pred0 = null;
				Func<EventStackFrame, bool> pred1 = null;
				ParameterExpression de;

				if(_currFilter != null)
					de = _currFilter.Parameters[0];
				else
				{
					if(curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(EventStackFrame), "d");
					de = curr_lambda_para;
				}

				IExpressionNode pexpr = GenSeqPredicates(cntx, lastItem, _keys, de, out pred0, out pred1, out suc);
				if(!suc)
					return null;

				// output
				if (_currFilter != null)
				{
					// Same combination step as in QueryFromID.
					if (pred0 != null)
					{
						pred0 = Expression.Lambda<Func<EventStackFrame, bool>>(Expression.AndAlso(pred0.Body, _currFilter.Body), de);
						Func<EventStackFrame, bool> seqPred = pred1;
						pred1 = (p) => { return seqPred(p) && this._currFilter0(p); };
					}
					else
					{
						pred0 = _currFilter;
						pred1 = _currFilter0;
					}
				}

				if (pred0 != null)
				{
					if (source is IQueryable<EventStackFrame>)
						source = (source as IQueryable<EventStackFrame>).Where(pred0);
					else
						source = source.Where(pred1 != null ? pred1 : pred0.Compile());
				}
				return source;
			}
		}
		#endregion
		#region QueryProvider - QueryFromMethodInfo (@Sort:MethodInfo)
		/// <summary>
		/// Same pipeline with MethodInfo as the leading column and the keys EventID and ID as
		/// tie-breakers.
		/// </summary>
		public class QueryFromMethodInfo:QueryProvider
		{
			public QueryFromMethodInfo(string[] keys) { _keys = keys; }
			public override QueryGenerator CreateCopy() {
				return new QueryFromMethodInfo(_keys) {p=this.p, _keys=this._keys};
			}
			public override IEnumerable<EventStackFrame> GenQuery(CallContext cntx, EventStackFrame lastItem, out bool suc)
			{
				suc = true;
				IEnumerable<EventStackFrame> source;
				// Leading order on MethodInfo, on Queryable when the source is an IQueryable.
				if(Sorter.Ascending)
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderBy(d=> d.MethodInfo);
					else
						source = Source.OrderBy(d => d.MethodInfo);
				}
				else
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderByDescending(d => d.MethodInfo);
					else
						source = Source.OrderByDescending(d => d.MethodInfo);
				}

				if(Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery<EventStackFrame>(ref source, out suc);
					if(!suc)
						return null;
				}

				// creates others sort node
				if(_keys != null && _keys.Length > 0)
				{
					// Tie-breaker keys are added only when they are not already on the forward
					// path.
					IEnumerable<SortToken> l = from d in Sorter.ThenBys
					                           where _keys.Contains(d.Name)
					                           select d;
					SortToken[] l2 = Sorter.ForwardPath;
					foreach(SortToken t in l)
					{
						if(t.IsEntityAccess || t.PrevBy != null && t.PrevBy.IsEntityAccess)
							continue;

						bool found = false;
						foreach(SortToken f in l2)
						{
							if(f.Name == t.Name)
							{
								found = true;
								break;
							}
						}
						if(!found)	// if not on path
						{
							t.CurrDir = Sorter.CurrDir;
							SortNode used;
							t.Node.Append<EventStackFrame>(ref source, Sorter.Ascending, out used, out suc);
							if(!suc)
								return null;
						}
					}
				}

				Expression<Func<EventStackFrame, bool>> pred0 = null;
				Func<EventStackFrame, bool> pred1 = null;
				ParameterExpression de;

				if(_currFilter != null)
					de = _currFilter.Parameters[0];
				else
				{
					if(curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(EventStackFrame), "d");
					de = curr_lambda_para;
				}

				IExpressionNode pexpr = GenSeqPredicates(cntx, lastItem, _keys, de, out pred0, out pred1, out suc);
				if(!suc)
					return null;

				// output
				if (_currFilter != null)
				{
					// Same combination step as in QueryFromID.
					if (pred0 != null)
					{
						pred0 = Expression.Lambda<Func<EventStackFrame, bool>>(Expression.AndAlso(pred0.Body, _currFilter.Body), de);
						Func<EventStackFrame, bool> seqPred = pred1;
						pred1 = (p) => { return seqPred(p) && this._currFilter0(p); };
					}
					else
					{
						pred0 = _currFilter;
						pred1 = _currFilter0;
					}
				}

				if (pred0 != null)
				{
					if (source is IQueryable<EventStackFrame>)
						source = (source as IQueryable<EventStackFrame>).Where(pred0);
					else
						source = source.Where(pred1 != null ? pred1 : pred0.Compile());
				}
				return source;
			}
		}
		#endregion
		#region QueryProvider - QueryFromFileName_ (@Sort:FileName_)
		/// <summary>
		/// Same pipeline with FileName_ as the leading column. Its sort node is created with
		/// nullable set to true in GetSortOptions, and the keys EventID and ID are tie-breakers.
		/// </summary>
		public class QueryFromFileName_:QueryProvider
		{
			public QueryFromFileName_(string[] keys) { _keys = keys; }
			public override QueryGenerator CreateCopy() {
				return new QueryFromFileName_(_keys) {p=this.p, _keys=this._keys};
			}
			public override IEnumerable<EventStackFrame> GenQuery(CallContext cntx, EventStackFrame lastItem, out bool suc)
			{
				suc = true;
				IEnumerable<EventStackFrame> source;
				// Leading order on FileName_, on Queryable when the source is an IQueryable.
				if(Sorter.Ascending)
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderBy(d=> d.FileName_);
					else
						source = Source.OrderBy(d => d.FileName_);
				}
				else
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderByDescending(d => d.FileName_);
					else
						source = Source.OrderByDescending(d => d.FileName_);
				}

				if(Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery<EventStackFrame>(ref source, out suc);
					if(!suc)
						return null;
				}

				// creates others sort node
				if(_keys != null && _keys.Length > 0)
				{
					// Tie-breaker keys are added only when they are not already on the forward
					// path.
					IEnumerable<SortToken> l = from d in Sorter.ThenBys
					                           where _keys.Contains(d.Name)
					                           select d;
					SortToken[] l2 = Sorter.ForwardPath;
					foreach(SortToken t in l)
					{
						if(t.IsEntityAccess || t.PrevBy != null && t.PrevBy.IsEntityAccess)
							continue;

						bool found = false;
						foreach(SortToken f in l2)
						{
							if(f.Name == t.Name)
							{
								found = true;
								break;
							}
						}
						if(!found)	// if not on path
						{
							t.CurrDir = Sorter.CurrDir;
							SortNode used;
							t.Node.Append<EventStackFrame>(ref source, Sorter.Ascending, out used, out suc);
							if(!suc)
								return null;
						}
					}
				}

				Expression<Func<EventStackFrame, bool>> pred0 = null;
				Func<EventStackFrame, bool> pred1 = null;
				ParameterExpression de;

				if(_currFilter != null)
					de = _currFilter.Parameters[0];
				else
				{
					if(curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(EventStackFrame), "d");
					de = curr_lambda_para;
				}

				IExpressionNode pexpr = GenSeqPredicates(cntx, lastItem, _keys, de, out pred0, out pred1, out suc);
				if(!suc)
					return null;

				// output
				if (_currFilter != null)
				{
					// Same combination step as in QueryFromID.
					if (pred0 != null)
					{
						pred0 = Expression.Lambda<Func<EventStackFrame, bool>>(Expression.AndAlso(pred0.Body, _currFilter.Body), de);
						Func<EventStackFrame, bool> seqPred = pred1;
						pred1 = (p) => { return seqPred(p) && this._currFilter0(p); };
					}
					else
					{
						pred0 = _currFilter;
						pred1 = _currFilter0;
					}
				}

				if (pred0 != null)
				{
					if (source is IQueryable<EventStackFrame>)
						source = (source as IQueryable<EventStackFrame>).Where(pred0);
					else
						source = source.Where(pred1 != null ? pred1 : pred0.Compile());
				}
				return source;
			}
		}
		#endregion
		#region QueryProvider - QueryFromFullInfo (@Sort:FullInfo)
		/// <summary>
		/// Same pipeline with FullInfo as the leading column; its node is nullable and the keys
		/// EventID and ID are tie-breakers.
		/// </summary>
		public class QueryFromFullInfo:QueryProvider
		{
			public QueryFromFullInfo(string[] keys) { _keys = keys; }
			public override QueryGenerator CreateCopy() {
				return new QueryFromFullInfo(_keys) {p=this.p, _keys=this._keys};
			}
			public override IEnumerable<EventStackFrame> GenQuery(CallContext cntx, EventStackFrame lastItem, out bool suc)
			{
				suc = true;
				IEnumerable<EventStackFrame> source;
				// Leading order on FullInfo, on Queryable when the source is an IQueryable.
				if(Sorter.Ascending)
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderBy(d=> d.FullInfo);
					else
						source = Source.OrderBy(d => d.FullInfo);
				}
				else
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderByDescending(d => d.FullInfo);
					else
						source = Source.OrderByDescending(d => d.FullInfo);
				}

				if(Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery<EventStackFrame>(ref source, out suc);
					if(!suc)
						return null;
				}

				// creates others sort node
				if(_keys != null && _keys.Length > 0)
				{
					// Tie-breaker keys are added only when they are not already on the forward
					// path.
					IEnumerable<SortToken> l = from d in Sorter.ThenBys
					                           where _keys.Contains(d.Name)
					                           select d;
					SortToken[] l2 = Sorter.ForwardPath;
					foreach(SortToken t in l)
					{
						if(t.IsEntityAccess || t.PrevBy != null && t.PrevBy.IsEntityAccess)
							continue;

						bool found = false;
						foreach(SortToken f in l2)
						{
							if(f.Name == t.Name)
							{
								found = true;
								break;
							}
						}
						if(!found)	// if not on path
						{
							t.CurrDir = Sorter.CurrDir;
							SortNode used;
							t.Node.Append<EventStackFrame>(ref source, Sorter.Ascending, out used, out suc);
							if(!suc)
								return null;
						}
					}
				}

				Expression<Func<EventStackFrame, bool>> pred0 = null;
				Func<EventStackFrame, bool> pred1 = null;
				ParameterExpression de;

				if(_currFilter != null)
					de = _currFilter.Parameters[0];
				else
				{
					if(curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(EventStackFrame), "d");
					de = curr_lambda_para;
				}

				IExpressionNode pexpr = GenSeqPredicates(cntx, lastItem, _keys, de, out pred0, out pred1, out suc);
				if(!suc)
					return null;

				// output
				if (_currFilter != null)
				{
					// Same combination step as in QueryFromID.
					if (pred0 != null)
					{
						pred0 = Expression.Lambda<Func<EventStackFrame, bool>>(Expression.AndAlso(pred0.Body, _currFilter.Body), de);
						Func<EventStackFrame, bool> seqPred = pred1;
						pred1 = (p) => { return seqPred(p) && this._currFilter0(p); };
					}
					else
					{
						pred0 = _currFilter;
						pred1 = _currFilter0;
					}
				}

				if (pred0 != null)
				{
					if (source is IQueryable<EventStackFrame>)
						source = (source as IQueryable<EventStackFrame>).Where(pred0);
					else
						source = source.Where(pred1 != null ? pred1 : pred0.Compile());
				}
				return source;
			}
		}
		#endregion
		#region QueryProvider - QueryFromLineNumber (@Sort:LineNumber)
		/// <summary>
		/// Same pipeline with LineNumber as the leading column; its node is nullable and the keys
		/// EventID and ID are tie-breakers.
		/// </summary>
		public class QueryFromLineNumber:QueryProvider
		{
			public QueryFromLineNumber(string[] keys) { _keys = keys; }
			public override QueryGenerator CreateCopy() {
				return new QueryFromLineNumber(_keys) {p=this.p, _keys=this._keys};
			}
			public override IEnumerable<EventStackFrame> GenQuery(CallContext cntx, EventStackFrame lastItem, out bool suc)
			{
				suc = true;
				IEnumerable<EventStackFrame> source;
				// Leading order on LineNumber, on Queryable when the source is an IQueryable.
				if(Sorter.Ascending)
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderBy(d=> d.LineNumber);
					else
						source = Source.OrderBy(d => d.LineNumber);
				}
				else
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).OrderByDescending(d => d.LineNumber);
					else
						source = Source.OrderByDescending(d => d.LineNumber);
				}

				if(Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery<EventStackFrame>(ref source, out suc);
					if(!suc)
						return null;
				}

				// creates others sort node
				if(_keys != null && _keys.Length > 0)
				{
					// Tie-breaker keys are added only when they are not already on the forward
					// path.
					IEnumerable<SortToken> l = from d in Sorter.ThenBys
					                           where _keys.Contains(d.Name)
					                           select d;
					SortToken[] l2 = Sorter.ForwardPath;
					foreach(SortToken t in l)
					{
						if(t.IsEntityAccess || t.PrevBy != null && t.PrevBy.IsEntityAccess)
							continue;

						bool found = false;
						foreach(SortToken f in l2)
						{
							if(f.Name == t.Name)
							{
								found = true;
								break;
							}
						}
						if(!found)	// if not on path
						{
							t.CurrDir = Sorter.CurrDir;
							SortNode used;
							t.Node.Append<EventStackFrame>(ref source, Sorter.Ascending, out used, out suc);
							if(!suc)
								return null;
						}
					}
				}

				Expression<Func<EventStackFrame, bool>> pred0 = null;
				Func<EventStackFrame, bool> pred1 = null;
				ParameterExpression de;

				if(_currFilter != null)
					de = _currFilter.Parameters[0];
				else
				{
					if(curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(EventStackFrame), "d");
					de = curr_lambda_para;
				}

				IExpressionNode pexpr = GenSeqPredicates(cntx, lastItem, _keys, de, out pred0, out pred1, out suc);
				if(!suc)
					return null;

				// output
				if (_currFilter != null)
				{
					// Same combination step as in QueryFromID.
					if (pred0 != null)
					{
						pred0 = Expression.Lambda<Func<EventStackFrame, bool>>(Expression.AndAlso(pred0.Body, _currFilter.Body), de);
						Func<EventStackFrame, bool> seqPred = pred1;
						pred1 = (p) => { return seqPred(p) && this._currFilter0(p); };
					}
					else
					{
						pred0 = _currFilter;
						pred1 = _currFilter0;
					}
				}

				if (pred0 != null)
				{
					if (source is IQueryable<EventStackFrame>)
						source = (source as IQueryable<EventStackFrame>).Where(pred0);
					else
						source = source.Where(pred1 != null ? pred1 : pred0.Compile());
				}
				return source;
			}
		}
		#endregion
		#region QueryProvider - QueryFromEventLocationRef (@Sort:EventLocationRef)
		/// <summary>
		/// Provider for sorts led by a column of the referenced EventLocation. Its keys are whole
		/// SortTokens, not names, and it lists EventLocationSetDS as its set with
		/// EventStackFrameSetDS as the parent.
		/// </summary>
		public class QueryFromEventLocationRef:QueryProvider
		{
			public override string SetTypeID{ get { return "EventLocationSetDS"; } }
			public override string ParentSetTypeID{ get { return "EventStackFrameSetDS"; } }
			/// <summary>
			/// Holds tokens because each one must append its own ordering node below.
			/// </summary>
			public QueryFromEventLocationRef(SortToken[] keys) { _skeys = keys; }
			public override QueryGenerator CreateCopy() {
				// The copy gets the same token array and the same parameter expression held in p.
				return new QueryFromEventLocationRef(_skeys) {p=this.p, _skeys=this._skeys};
			}
			public override IEnumerable<EventStackFrame> GenQuery(CallContext cntx, EventStackFrame lastItem, out bool suc)
			{
				suc = true;
				IEnumerable<EventStackFrame> source;
				// Select(d => d) in both branches only starts the pipeline and does not order
				// anything. The leading order comes from the Sorter's node below, which reads
				// through the reference.
				if(Sorter.Ascending)
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).Select(d=> d);
					else
						source = Source.Select(d => d);
				}
				else
				{
					if(this.Source is IQueryable<EventStackFrame>)
						source = ((IQueryable<EventStackFrame>)Source).Select(d => d);
					else
						source = Source.Select(d => d);
				}

				SortNode currSortNode;
				// The reference node passes the ordering to the column chosen inside it and
				// returns that inner node, or null if none was chosen.
				Sorter.Node.Append<EventStackFrame>(ref source, Sorter.Ascending, out currSortNode, out suc);
				if(!suc)
					return null;

				// Continues with the then-by chosen after the inner column, so following keys are
				// added as ThenBy.
				if(currSortNode != null && currSortNode.CurrThenBy != null)
				{
					currSortNode.CurrThenBy.UpdateQuery<EventStackFrame>(ref source, out suc);
					if(!suc)
						return null;
				}

				// Every key token appends its ordering in the leading direction. Unlike the other
				// providers, nothing here checks whether a key is already on the path.
				if(_skeys != null && _skeys.Length > 0)
				{
					foreach(SortToken t in _skeys)
					{
						t.Node.Append<EventStackFrame>(ref source, Sorter.Ascending, out currSortNode, out suc);
						if(!suc)
							return null;
					}
				}

				Expression<Func<EventStackFrame, bool>> pred0 = null;
				Func<EventStackFrame, bool> pred1 = null;
				ParameterExpression de;

				if(_currFilter != null)
					de = _currFilter.Parameters[0];
				else
				{
					if(curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(EventStackFrame), "d");
					de = curr_lambda_para;
				}

				// The sequence predicate needs key names, so they are taken from the tokens in
				// array order.
				List<string> keys = new List<string>();
				foreach(SortToken t in _skeys)
					keys.Add(t.Name);

				IExpressionNode pexpr = GenSeqPredicates(cntx, lastItem, keys.ToArray(), de, out pred0, out pred1, out suc);
				if(!suc)
					return null;

				// output
				if (_currFilter != null)
				{
					// Same combination step as in QueryFromID.
					if (pred0 != null)
					{
						pred0 = Expression.Lambda<Func<EventStackFrame, bool>>(Expression.AndAlso(pred0.Body, _currFilter.Body), de);
						Func<EventStackFrame, bool> seqPred = pred1;
						pred1 = (p) => { return seqPred(p) && this._currFilter0(p); };
					}
					else
					{
						pred0 = _currFilter;
						pred1 = _currFilter0;
					}
				}

				if (pred0 != null)
				{
					// Applies the final Where in the same way as the other providers.
					if (source is IQueryable<EventStackFrame>)
						source = (source as IQueryable<EventStackFrame>).Where(pred0);
					else
						source = source.Where(pred1 != null ? pred1 : pred0.Compile());
				}
				return source;
			}
		}
		#endregion
		#endregion
		#region Sort Nodes
		#region Sort - IDSort
		public partial class IDSort:SortNode
		{
			public IDSort() { }
			/// <summary>
			/// The flags go to IsNullable, IsNullWrapped and IsItemNamed. GetSortOptions uses this
			/// three-flag form, and loadOptions uses the four-flag form, which also sets IsBool.
			/// </summary>
			public IDSort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
			public IDSort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }
			/// <summary>
			/// Returns a blank node of the same type, with the flags left at their defaults.
			/// </summary>
			public override SortNode CreateNode() { return new IDSort(); }
			public override string Name { get { return "ID"; } }
			public override string Property { get { return "ID"; } }
			/// <summary>
			/// A plain column has no inner node, so Next is always null and setting it does
			/// nothing.
			/// </summary>
			public override SortNode Next
			{
				get { return null; }
				set {  }
			}
			/// <summary>
			/// Appends this column and then walks the selected then-by chain one node at a time.
			/// Each node's UpdateQuery adds the next ordering, and the walk stops at the first
			/// failure or at a node with no then-by.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode currSortNode;
				Append<T>(ref Enum, out currSortNode, out Suc);
				if(currSortNode.CurrThenBy != null && Suc)
					currSortNode.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				// A null Asc means the node's own Ascending setting decides the direction.
				Append(ref Enum, null, out next, out Suc);
			}
			/// <summary>
			/// Orders by ID in direction dir. It reuses the provider's parameter when one is set,
			/// and when the provider has an Accessor it reads ID through it, so after a reference
			/// the key becomes d.EventLocationRef.ID instead of d.ID.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;

				Expression<Func<T, int>> de;
				ParameterExpression p;
				if (Provider.p == null)
					p = Expression.Parameter(typeof(T), "d");
				else
					p = Provider.p;
					
				Func<T, int> pe;
				if (Provider.Accessor == null)
				{
					// Expression.Lambda returns a LambdaExpression; the "as" cast gives the typed
					// Expression<Func<T, int>> needed by Queryable.OrderBy.
					de = Expression.Lambda(Expression.PropertyOrField(p, "ID"), p) as Expression<Func<T, int>>;
				}
				else
				{
					de = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "ID"), p) as Expression<Func<T, int>>;
				}
				// The compiled delegate is used only by the Enumerable branches below.
				pe = de.Compile();

				 // An already ordered source gets ThenBy so earlier keys keep priority; an
				 // unordered one gets OrderBy. IOrderedQueryable is tested before IQueryable
				 // because every ordered query is also an IQueryable.
				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Overload called by EventLocationRefSort with the shared parameter p and an accessor
			/// cac such as d.EventLocationRef. It stores p on the provider and orders by cac.ID.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) 
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;
				Provider.p = p;

				Expression<Func<T, int>> de = Expression.Lambda(Expression.PropertyOrField(cac, "ID"), p) as Expression<Func<T, int>>;
				Func<T, int> pe = de.Compile();
				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Adds "ID ASC" or "ID DESC" to ORDER BY, with ", " before it when earlier entries
			/// exist. Without a join path the column is qualified by schema and table; after a
			/// reference node has set PathAppended, it is qualified by that node's CurrentPath
			/// alias.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string strand = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				if(!sqlexpr.PathAppended)
				{
					sqlexpr.OrderExpr.Append(strand + rspecs.mapSchema("dbo") + rspecs._elq + "EventStackFrames" + rspecs._erq + "." + rspecs._elq + "ID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
				else
				{
					sqlexpr.OrderExpr.Append(strand + sqlexpr.CurrentPath + rspecs._elq + "ID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
			}
			/// <summary>
			/// Lists the columns that may follow ID: the other six plain columns and then the
			/// EventLocationRef reference. Below the top of the chain, all options are marked
			/// non-top, and the first CurrTableSortBase option of the previous token (shown as
			/// "this" by NextSorters) is added at the end.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode> mt;
				mt = new List<SortNode>(new SortNode[6] {
				new EventIDSort(false, false, false, false),
				new ClassName_Sort(false, false, false, false),
				new MethodInfoSort(false, false, false, false),
				new FileName_Sort(true, false, false, false),
				new FullInfoSort(true, false, false, false),
				new LineNumberSort(true, false, false, false),
				});
				mt.AddRange(new SortNode[1] {
				new EventLocationRefSort(false, false, false),
				});
				if (!IsTopChain)
				{
					foreach (SortNode t in mt)
						t.IsTopChain = false;
					if (this.PrevBy != null)
					{
						foreach (SortNode t1 in this.PrevBy.ThenBys)
						{
							if (t1 is CurrTableSortBase)
							{
								mt.Add(t1);
								break;
							}
						}
					}
				}
				// The list is stored once here and read through ThenBys by the parser and by the
				// providers.
				_thenBys = mt.ToArray();
			}
		}
		#endregion
		#region Sort - EventIDSort
		public partial class EventIDSort:SortNode
		{
			public EventIDSort() { }
			/// <summary>
			/// Same flag constructor as IDSort; GetSortOptions creates this node with all flags
			/// false.
			/// </summary>
			public EventIDSort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
			public EventIDSort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }
			public override SortNode CreateNode() { return new EventIDSort(); }
			/// <summary>
			/// Name and Property are both "EventID"; Name is what _buildSorter and the key lists
			/// match against.
			/// </summary>
			public override string Name { get { return "EventID"; } }
			public override string Property { get { return "EventID"; } }
			public override SortNode Next
			{
				get { return null; }
				set {  }
			}
			/// <summary>
			/// Appends EventID and then the selected then-by chain, stopping at the first failure.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode currSortNode;
				Append<T>(ref Enum, out currSortNode, out Suc);
				if(currSortNode.CurrThenBy != null && Suc)
					currSortNode.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			/// <summary>
			/// Orders by EventID, read as a string key through the provider's parameter or through
			/// its Accessor after a reference.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;

				Expression<Func<T, string>> de;
				ParameterExpression p;
				if (Provider.p == null)
					p = Expression.Parameter(typeof(T), "d");
				else
					p = Provider.p;
					
				Func<T, string> pe;
				if (Provider.Accessor == null)
				{
					de = Expression.Lambda(Expression.PropertyOrField(p, "EventID"), p) as Expression<Func<T, string>>;
				}
				else
				{
					de = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "EventID"), p) as Expression<Func<T, string>>;
				}
				pe = de.Compile();

				 // ThenBy on an ordered source and OrderBy on an unordered one, on Queryable or
				 // Enumerable to match the source.
				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Reference overload: stores p on the provider and orders by cac.EventID.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) 
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;
				Provider.p = p;

				Expression<Func<T, string>> de = Expression.Lambda(Expression.PropertyOrField(cac, "EventID"), p) as Expression<Func<T, string>>;
				Func<T, string> pe = de.Compile();
				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Adds the EventID entry to ORDER BY, qualified by table or by join alias as IDSort
			/// does.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string strand = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				if(!sqlexpr.PathAppended)
				{
					sqlexpr.OrderExpr.Append(strand + rspecs.mapSchema("dbo") + rspecs._elq + "EventStackFrames" + rspecs._erq + "." + rspecs._elq + "EventID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
				else
				{
					sqlexpr.OrderExpr.Append(strand + sqlexpr.CurrentPath + rspecs._elq + "EventID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
			}
			/// <summary>
			/// Options after EventID: the other six plain columns and then EventLocationRef, with
			/// the same non-top handling as IDSort.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode> mt;
				mt = new List<SortNode>(new SortNode[6] {
				new IDSort(false, false, false, false),
				new ClassName_Sort(false, false, false, false),
				new MethodInfoSort(false, false, false, false),
				new FileName_Sort(true, false, false, false),
				new FullInfoSort(true, false, false, false),
				new LineNumberSort(true, false, false, false),
				});
				mt.AddRange(new SortNode[1] {
				new EventLocationRefSort(false, false, false),
				});
				if (!IsTopChain)
				{
					foreach (SortNode t in mt)
						t.IsTopChain = false;
					if (this.PrevBy != null)
					{
						foreach (SortNode t1 in this.PrevBy.ThenBys)
						{
							if (t1 is CurrTableSortBase)
							{
								mt.Add(t1);
								break;
							}
						}
					}
				}
				_thenBys = mt.ToArray();
			}
		}
		#endregion
		#region Sort - ClassName_Sort
		public partial class ClassName_Sort:SortNode
		{
			/// <summary>
			/// ClassName_Sort: a plain string column node with the same structure as EventIDSort.
			/// </summary>
			public ClassName_Sort() { }
			public ClassName_Sort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
			public ClassName_Sort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }
			public override SortNode CreateNode() { return new ClassName_Sort(); }
			public override string Name { get { return "ClassName_"; } }
			public override string Property { get { return "ClassName_"; } }
			public override SortNode Next
			{
				get { return null; }
				set {  }
			}
			/// <summary>
			/// Appends ClassName_ and then the selected then-by chain.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode currSortNode;
				Append<T>(ref Enum, out currSortNode, out Suc);
				if(currSortNode.CurrThenBy != null && Suc)
					currSortNode.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			/// <summary>
			/// Orders by ClassName_ through the parameter or the Accessor, adding ThenBy when the
			/// source is already ordered.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;

				Expression<Func<T, string>> de;
				ParameterExpression p;
				if (Provider.p == null)
					p = Expression.Parameter(typeof(T), "d");
				else
					p = Provider.p;
					
				Func<T, string> pe;
				if (Provider.Accessor == null)
				{
					de = Expression.Lambda(Expression.PropertyOrField(p, "ClassName_"), p) as Expression<Func<T, string>>;
				}
				else
				{
					de = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "ClassName_"), p) as Expression<Func<T, string>>;
				}
				pe = de.Compile();

				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Reference overload: stores p on the provider and orders by cac.ClassName_.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) 
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;
				Provider.p = p;

				Expression<Func<T, string>> de = Expression.Lambda(Expression.PropertyOrField(cac, "ClassName_"), p) as Expression<Func<T, string>>;
				Func<T, string> pe = de.Compile();
				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Adds the ClassName_ entry to ORDER BY, qualified by table or by join alias.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string strand = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				if(!sqlexpr.PathAppended)
				{
					sqlexpr.OrderExpr.Append(strand + rspecs.mapSchema("dbo") + rspecs._elq + "EventStackFrames" + rspecs._erq + "." + rspecs._elq + "ClassName_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
				else
				{
					sqlexpr.OrderExpr.Append(strand + sqlexpr.CurrentPath + rspecs._elq + "ClassName_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
			}
			/// <summary>
			/// Options after ClassName_: the six other plain columns, EventLocationRef, and the
			/// previous token's current-table option when not at the top.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode> mt;
				mt = new List<SortNode>(new SortNode[6] {
				new IDSort(false, false, false, false),
				new EventIDSort(false, false, false, false),
				new MethodInfoSort(false, false, false, false),
				new FileName_Sort(true, false, false, false),
				new FullInfoSort(true, false, false, false),
				new LineNumberSort(true, false, false, false),
				});
				mt.AddRange(new SortNode[1] {
				new EventLocationRefSort(false, false, false),
				});
				if (!IsTopChain)
				{
					foreach (SortNode t in mt)
						t.IsTopChain = false;
					if (this.PrevBy != null)
					{
						foreach (SortNode t1 in this.PrevBy.ThenBys)
						{
							if (t1 is CurrTableSortBase)
							{
								mt.Add(t1);
								break;
							}
						}
					}
				}
				_thenBys = mt.ToArray();
			}
		}
		#endregion
		#region Sort - MethodInfoSort
		public partial class MethodInfoSort:SortNode
		{
			/// <summary>
			/// MethodInfoSort: a plain string column node with the same structure as EventIDSort.
			/// </summary>
			public MethodInfoSort() { }
			public MethodInfoSort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
			public MethodInfoSort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }
			public override SortNode CreateNode() { return new MethodInfoSort(); }
			public override string Name { get { return "MethodInfo"; } }
			public override string Property { get { return "MethodInfo"; } }
			public override SortNode Next
			{
				get { return null; }
				set {  }
			}
			/// <summary>
			/// Appends MethodInfo and then the selected then-by chain.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode currSortNode;
				Append<T>(ref Enum, out currSortNode, out Suc);
				if(currSortNode.CurrThenBy != null && Suc)
					currSortNode.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			/// <summary>
			/// Orders by MethodInfo through the parameter or the Accessor.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;

				Expression<Func<T, string>> de;
				ParameterExpression p;
				if (Provider.p == null)
					p = Expression.Parameter(typeof(T), "d");
				else
					p = Provider.p;
					
				Func<T, string> pe;
				if (Provider.Accessor == null)
				{
					de = Expression.Lambda(Expression.PropertyOrField(p, "MethodInfo"), p) as Expression<Func<T, string>>;
				}
				else
				{
					de = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "MethodInfo"), p) as Expression<Func<T, string>>;
				}
				pe = de.Compile();

				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Reference overload: stores p on the provider and orders by cac.MethodInfo.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) 
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;
				Provider.p = p;

				Expression<Func<T, string>> de = Expression.Lambda(Expression.PropertyOrField(cac, "MethodInfo"), p) as Expression<Func<T, string>>;
				Func<T, string> pe = de.Compile();
				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Adds the MethodInfo entry to ORDER BY, qualified by table or by join alias.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string strand = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				if(!sqlexpr.PathAppended)
				{
					sqlexpr.OrderExpr.Append(strand + rspecs.mapSchema("dbo") + rspecs._elq + "EventStackFrames" + rspecs._erq + "." + rspecs._elq + "MethodInfo" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
				else
				{
					sqlexpr.OrderExpr.Append(strand + sqlexpr.CurrentPath + rspecs._elq + "MethodInfo" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
			}
			/// <summary>
			/// Options after MethodInfo: the six other plain columns, EventLocationRef, and the
			/// current-table option below the top.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode> mt;
				mt = new List<SortNode>(new SortNode[6] {
				new IDSort(false, false, false, false),
				new EventIDSort(false, false, false, false),
				new ClassName_Sort(false, false, false, false),
				new FileName_Sort(true, false, false, false),
				new FullInfoSort(true, false, false, false),
				new LineNumberSort(true, false, false, false),
				});
				mt.AddRange(new SortNode[1] {
				new EventLocationRefSort(false, false, false),
				});
				if (!IsTopChain)
				{
					foreach (SortNode t in mt)
						t.IsTopChain = false;
					if (this.PrevBy != null)
					{
						foreach (SortNode t1 in this.PrevBy.ThenBys)
						{
							if (t1 is CurrTableSortBase)
							{
								mt.Add(t1);
								break;
							}
						}
					}
				}
				_thenBys = mt.ToArray();
			}
		}
		#endregion
		#region Sort - FileName_Sort
		public partial class FileName_Sort:SortNode
		{
			/// <summary>
			/// FileName_Sort: a column node that GetSortOptions and the option lists create with
			/// nullable set to true.
			/// </summary>
			public FileName_Sort() { }
			public FileName_Sort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
			public FileName_Sort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }
			public override SortNode CreateNode() { return new FileName_Sort(); }
			public override string Name { get { return "FileName_"; } }
			public override string Property { get { return "FileName_"; } }
			public override SortNode Next
			{
				get { return null; }
				set {  }
			}
			/// <summary>
			/// Appends FileName_ and then the selected then-by chain.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode currSortNode;
				Append<T>(ref Enum, out currSortNode, out Suc);
				if(currSortNode.CurrThenBy != null && Suc)
					currSortNode.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			/// <summary>
			/// Orders by FileName_ through the parameter or the Accessor, as a string key.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;

				Expression<Func<T, string>> de;
				ParameterExpression p;
				if (Provider.p == null)
					p = Expression.Parameter(typeof(T), "d");
				else
					p = Provider.p;
					
				Func<T, string> pe;
				if (Provider.Accessor == null)
				{
					de = Expression.Lambda(Expression.PropertyOrField(p, "FileName_"), p) as Expression<Func<T, string>>;
				}
				else
				{
					de = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "FileName_"), p) as Expression<Func<T, string>>;
				}
				pe = de.Compile();

				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Reference overload: stores p on the provider and orders by cac.FileName_.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) 
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;
				Provider.p = p;

				Expression<Func<T, string>> de = Expression.Lambda(Expression.PropertyOrField(cac, "FileName_"), p) as Expression<Func<T, string>>;
				Func<T, string> pe = de.Compile();
				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Adds the FileName_ entry to ORDER BY, qualified by table or by join alias.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string strand = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				if(!sqlexpr.PathAppended)
				{
					sqlexpr.OrderExpr.Append(strand + rspecs.mapSchema("dbo") + rspecs._elq + "EventStackFrames" + rspecs._erq + "." + rspecs._elq + "FileName_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
				else
				{
					sqlexpr.OrderExpr.Append(strand + sqlexpr.CurrentPath + rspecs._elq + "FileName_" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
			}
			/// <summary>
			/// Options after FileName_: the six other plain columns, EventLocationRef, and the
			/// current-table option below the top.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode> mt;
				mt = new List<SortNode>(new SortNode[6] {
				new IDSort(false, false, false, false),
				new EventIDSort(false, false, false, false),
				new ClassName_Sort(false, false, false, false),
				new MethodInfoSort(false, false, false, false),
				new FullInfoSort(true, false, false, false),
				new LineNumberSort(true, false, false, false),
				});
				mt.AddRange(new SortNode[1] {
				new EventLocationRefSort(false, false, false),
				});
				if (!IsTopChain)
				{
					foreach (SortNode t in mt)
						t.IsTopChain = false;
					if (this.PrevBy != null)
					{
						foreach (SortNode t1 in this.PrevBy.ThenBys)
						{
							if (t1 is CurrTableSortBase)
							{
								mt.Add(t1);
								break;
							}
						}
					}
				}
				_thenBys = mt.ToArray();
			}
		}
		#endregion
		#region Sort - FullInfoSort
		public partial class FullInfoSort:SortNode
		{
			/// <summary>
			/// FullInfoSort: a nullable string column node with the same structure as the others.
			/// </summary>
			public FullInfoSort() { }
			public FullInfoSort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
			public FullInfoSort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }
			public override SortNode CreateNode() { return new FullInfoSort(); }
			public override string Name { get { return "FullInfo"; } }
			public override string Property { get { return "FullInfo"; } }
			public override SortNode Next
			{
				get { return null; }
				set {  }
			}
			/// <summary>
			/// Appends FullInfo and then the selected then-by chain.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode currSortNode;
				Append<T>(ref Enum, out currSortNode, out Suc);
				if(currSortNode.CurrThenBy != null && Suc)
					currSortNode.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			/// <summary>
			/// Orders by FullInfo through the parameter or the Accessor.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;

				Expression<Func<T, string>> de;
				ParameterExpression p;
				if (Provider.p == null)
					p = Expression.Parameter(typeof(T), "d");
				else
					p = Provider.p;
					
				Func<T, string> pe;
				if (Provider.Accessor == null)
				{
					de = Expression.Lambda(Expression.PropertyOrField(p, "FullInfo"), p) as Expression<Func<T, string>>;
				}
				else
				{
					de = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "FullInfo"), p) as Expression<Func<T, string>>;
				}
				pe = de.Compile();

				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Reference overload: stores p on the provider and orders by cac.FullInfo.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) 
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;
				Provider.p = p;

				Expression<Func<T, string>> de = Expression.Lambda(Expression.PropertyOrField(cac, "FullInfo"), p) as Expression<Func<T, string>>;
				Func<T, string> pe = de.Compile();
				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Adds the FullInfo entry to ORDER BY, qualified by table or by join alias.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string strand = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				if(!sqlexpr.PathAppended)
				{
					sqlexpr.OrderExpr.Append(strand + rspecs.mapSchema("dbo") + rspecs._elq + "EventStackFrames" + rspecs._erq + "." + rspecs._elq + "FullInfo" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
				else
				{
					sqlexpr.OrderExpr.Append(strand + sqlexpr.CurrentPath + rspecs._elq + "FullInfo" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
			}
			/// <summary>
			/// Options after FullInfo: the six other plain columns, EventLocationRef, and the
			/// current-table option below the top.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode> mt;
				mt = new List<SortNode>(new SortNode[6] {
				new IDSort(false, false, false, false),
				new EventIDSort(false, false, false, false),
				new ClassName_Sort(false, false, false, false),
				new MethodInfoSort(false, false, false, false),
				new FileName_Sort(true, false, false, false),
				new LineNumberSort(true, false, false, false),
				});
				mt.AddRange(new SortNode[1] {
				new EventLocationRefSort(false, false, false),
				});
				if (!IsTopChain)
				{
					foreach (SortNode t in mt)
						t.IsTopChain = false;
					if (this.PrevBy != null)
					{
						foreach (SortNode t1 in this.PrevBy.ThenBys)
						{
							if (t1 is CurrTableSortBase)
							{
								mt.Add(t1);
								break;
							}
						}
					}
				}
				_thenBys = mt.ToArray();
			}
		}
		#endregion
		#region Sort - LineNumberSort
		public partial class LineNumberSort:SortNode
		{
			/// <summary>
			/// LineNumberSort: a nullable column node; its key lambdas are typed Func&lt;T,
			/// string&gt;.
			/// </summary>
			public LineNumberSort() { }
			public LineNumberSort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
			public LineNumberSort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }
			public override SortNode CreateNode() { return new LineNumberSort(); }
			public override string Name { get { return "LineNumber"; } }
			public override string Property { get { return "LineNumber"; } }
			public override SortNode Next
			{
				get { return null; }
				set {  }
			}
			/// <summary>
			/// Appends LineNumber and then the selected then-by chain.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode currSortNode;
				Append<T>(ref Enum, out currSortNode, out Suc);
				if(currSortNode.CurrThenBy != null && Suc)
					currSortNode.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			/// <summary>
			/// Orders by LineNumber through the parameter or the Accessor, with the same four-way
			/// choice between OrderBy and ThenBy.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;

				Expression<Func<T, string>> de;
				ParameterExpression p;
				if (Provider.p == null)
					p = Expression.Parameter(typeof(T), "d");
				else
					p = Provider.p;
					
				Func<T, string> pe;
				if (Provider.Accessor == null)
				{
					de = Expression.Lambda(Expression.PropertyOrField(p, "LineNumber"), p) as Expression<Func<T, string>>;
				}
				else
				{
					de = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "LineNumber"), p) as Expression<Func<T, string>>;
				}
				pe = de.Compile();

				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Reference overload: stores p on the provider and orders by cac.LineNumber.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) 
			{
				Suc = true;
				next = this;
				bool dir = Asc == null ? Ascending : Asc.Value;
				Provider.p = p;

				Expression<Func<T, string>> de = Expression.Lambda(Expression.PropertyOrField(cac, "LineNumber"), p) as Expression<Func<T, string>>;
				Func<T, string> pe = de.Compile();
				 if(Enum is IOrderedQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(de);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(de);
				}
				else if(Enum is IQueryable<T>)
				{
					if(dir)
						Enum = (Enum as IQueryable<T>).OrderBy(de);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(de);
				}
				else if(Enum is IOrderedEnumerable<T>)
				{
					if(dir)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(pe);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(pe);
				}
				else
				{
					if(dir)
						Enum = Enum.OrderBy(pe);
					else
						Enum = Enum.OrderByDescending(pe);
				}
			}
			/// <summary>
			/// Adds the LineNumber entry to ORDER BY, qualified by table or by join alias.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string strand = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				if(!sqlexpr.PathAppended)
				{
					sqlexpr.OrderExpr.Append(strand + rspecs.mapSchema("dbo") + rspecs._elq + "EventStackFrames" + rspecs._erq + "." + rspecs._elq + "LineNumber" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
				else
				{
					sqlexpr.OrderExpr.Append(strand + sqlexpr.CurrentPath + rspecs._elq + "LineNumber" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
			}
			/// <summary>
			/// Options after LineNumber: the six other plain columns, EventLocationRef, and the
			/// current-table option below the top.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode> mt;
				mt = new List<SortNode>(new SortNode[6] {
				new IDSort(false, false, false, false),
				new EventIDSort(false, false, false, false),
				new ClassName_Sort(false, false, false, false),
				new MethodInfoSort(false, false, false, false),
				new FileName_Sort(true, false, false, false),
				new FullInfoSort(true, false, false, false),
				});
				mt.AddRange(new SortNode[1] {
				new EventLocationRefSort(false, false, false),
				});
				if (!IsTopChain)
				{
					foreach (SortNode t in mt)
						t.IsTopChain = false;
					if (this.PrevBy != null)
					{
						foreach (SortNode t1 in this.PrevBy.ThenBys)
						{
							if (t1 is CurrTableSortBase)
							{
								mt.Add(t1);
								break;
							}
						}
					}
				}
				_thenBys = mt.ToArray();
			}
		}
		#endregion
		#region Sort - EventLocationRefSort
		public partial class EventLocationRefSort:SortNode
		{
			/// <summary>
			/// The node chosen inside the reference, such as an EventLocation column, which does
			/// the actual ordering.
			/// </summary>
			private SortNode _next = null;
			/// <summary>
			/// Carried over by CreateCopy so a copied node keeps the same value.
			/// </summary>
			protected EventLocationRepoBase set = null;
			/// <summary>
			/// Marked as an entity access and never top-of-chain, so NextSorters asks for a column
			/// after it instead of offering asc/desc.
			/// </summary>
			public EventLocationRefSort() { IsEntityAccess = true; IsTopChain = false; }
			public EventLocationRefSort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsEntityAccess = true; IsItemNamed = isnamed; IsTopChain = false; }
			public override SortNode CreateNode() { return new EventLocationRefSort(); }
			/// <summary>
			/// The base copy does not know about set, so it is copied over here.
			/// </summary>
			public override SortNode CreateCopy() {
				SortNode c = base.CreateCopy();
				(c as EventLocationRefSort).set = set;
				return c;
			}
			public override string Name { get { return "EventLocationRef"; } }
			public override string Property { get { return "EventLocationRef"; } }
			/// <summary>
			/// Unlike plain columns, Next can be set, because it holds the node chosen inside the
			/// reference.
			/// </summary>
			public override SortNode Next
			{
				get { return _next; }
				set { _next = value; }
			}
			/// <summary>
			/// Append may return a null next when no inner node is set, so that is checked before
			/// going on to the then-by.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode currSortNode;
				Append<T>(ref Enum, out currSortNode, out Suc);
				if((currSortNode != null && currSortNode.CurrThenBy != null) && Suc)
					currSortNode.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			/// <summary>
			/// Orders nothing itself. It builds d.EventLocationRef, or Accessor.EventLocationRef
			/// when this reference is itself nested, gives that accessor and the parameter to Next,
			/// and lets Next order by its column. With no Next it reports success, returns a null
			/// next and leaves Enum unchanged.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = null;
				Expression a;
				ParameterExpression p;
				if(Next != null)
				{
					if (Provider.p == null)
						p = Expression.Parameter(typeof(T), "d");
					else
						p = Provider.p;

					if (Provider.Accessor == null)
					{
						a = Expression.PropertyOrField(p, "EventLocationRef");
					}
					else
					{
						a = Expression.PropertyOrField(Provider.Accessor, "EventLocationRef");
					}
					Next.Provider.p = p;
					Next.Provider.Accessor = a;

					Next.Append(p, a, ref Enum, Asc, out next, out Suc);
				}
			}
			/// <summary>
			/// Nested form: records the incoming accessor on its own provider and extends it; for
			/// example, cac d becomes d.EventLocationRef before Next orders through it.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = null;
				if (Next != null)
				{
					Provider.p = p;
					Provider.Accessor = cac;
					cac = Expression.PropertyOrField(cac, "EventLocationRef");
					Next.Provider.p = p;
					Next.Provider.Accessor = cac;
					Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
				}
			}
			/// <summary>
			/// Finds or adds a join entry named "EventLocationRef" that joins EventLocations to
			/// EventStackFrames on EventID. It looks among the root entries when no reference is
			/// current, and among the current reference's children otherwise. Reusing an existing
			/// entry lets several keys through the same reference share one join.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				SetRefInfo inf;
				SetRefInfo inf2 = null;
				if(joins.CurrentRef == null)
				{
					inf2 = (from d in joins.RefRoots
					        where d.MemberRef == "EventLocationRef"
					        select d).SingleOrDefault();
					if(inf2 == null)
					{
						inf = new SetRefInfo();
	        			inf.JointSetPath_ = rspecs.mapSchema("dbo");
	        			inf.JointSetName_ = "EventLocations";
	        			inf.JointKeys_ = new String[1] {"EventID"};
	        			inf.CurrSetPath_ = rspecs.mapSchema("dbo");
	        			inf.CurrSetName_ = "EventStackFrames";
	        			inf.CurrKeys_ = new String[1] {"EventID"};
	        			inf.MemberRef = "EventLocationRef";
	        			joins.RefRoots.Add(inf);
						inf2 = inf;
					}
				}
				else
				{
					inf2 = (from d in joins.CurrentRef.ChildRefs
					        where d.MemberRef == "EventLocationRef"
					        select d).SingleOrDefault();
					if(inf2 == null)
					{
						inf = new SetRefInfo();
	        			inf.JointSetPath_ = rspecs.mapSchema("dbo");
	        			inf.JointSetName_ = "EventLocations";
	        			inf.JointKeys_ = new String[1] {"EventID"};
	        			inf.CurrSetPath_ = rspecs.mapSchema("dbo");
	        			inf.CurrSetName_ = "EventStackFrames";
	        			inf.CurrKeys_ = new String[1] {"EventID"};
	        			inf.MemberRef = "EventLocationRef";
	        			joins.CurrentRef.ChildRefs.Add(inf);
						// Linking the parent lets GetRefPath build the alias from the whole chain
						// of references.
						inf.ParentRef = joins.CurrentRef;
						inf2 = inf;
					}
				}
				// Makes this join current and points CurrentPath at its alias, so the next column
				// node writes alias-qualified names instead of table-qualified ones.
				joins.CurrentRef = inf2;
				sqlexpr.CurrentPath = inf2.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
			}
			/// <summary>
			/// The options inside the reference are the nodes of EventLocation's own sort tokens,
			/// taken with the backtracking flag set to true and all marked non-top.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortToken> tks = EventLocationRepoBase.GetSortOptions(true);
				List<SortNode> tkNodes = new List<SortNode>();
				foreach (SortToken t in tks)
				{
					tkNodes.Add(t.Node);
					t.Node.IsTopChain = false;
				}
				_thenBys = tkNodes.ToArray();
			}
		}
		#endregion
		#endregion
	}
}
