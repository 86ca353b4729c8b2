/*
 * Builds, caches and applies row filters and sort orders for EventLog queries, as LINQ expression
 * trees, compiled delegates and SQL text. InitGlobalFilter ANDs conditions into the static
 * BuildinFilter. InitQuery combines that global filter with a per-query node and caches the
 * resulting expression, code string and delegate in the static Predicates dictionary, keyed by
 * node. It then sets the instance fields _currFilter, _currFilter0 and CurrFilterExpr.
 * RepoSqlQuery turns the sort order, the sequence predicate and the filter nodes into a
 * SqlQueryExpr. Each GenQuery orders its source by one EventLog property and applies the filter
 * that InitQuery last set on the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Linq;

using GarreLix.RDB.Data.AspNetMember;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class EventLogRepoBase : IJointSet
    {
        public abstract partial class QueryProvider : QueryProviderBase
        {
            
            /// <summary>
            /// Dictionary keys cannot be null, so InitQuery files the filter built for a null node
            /// under this single shared instance.
            /// </summary>
            static IExpressionNode _nullExprKey = new EventLogFilter();
            /// <summary>
            /// A cache shared by every provider instance. Each value is an ArrayList holding three
            /// entries in fixed order: [0] the filter expression, [1] the filter code string, [2]
            /// the compiled delegate. All access goes through a lock on the dictionary itself.
            /// </summary>
            protected static Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();
            protected static Dictionary<string,ArrayList> SeqFilters = new Dictionary<string,ArrayList>();
            /// <summary>
            /// The global filter. Each non-null InitGlobalFilter call ANDs a new condition onto its
            /// body. Its parameter is reused by InitQuery, so combined lambdas all bind one
            /// ParameterExpression.
            /// </summary>
            protected static Expression<Func<EventLog, bool>> BuildinFilter = null;
            /// <summary>
            /// The compiled form of BuildinFilter. InitGlobalFilter sets or clears it together with
            /// the expression.
            /// </summary>
            protected static Func<EventLog, bool> BuildinFilter0 = null;
            
			/// <summary>
			/// Follows Path, a dot-separated list of property names, through item by reflection and
			/// returns the final value as EventLog. A blank path returns item itself. The result is
			/// null when the final value is not an EventLog. A segment naming no property makes
			/// GetProperty return null, so GetValue then throws a NullReferenceException.
			/// </summary>
			protected EventLog GetItem(object item, bool last)
			{
              if (Path.Trim() == "")
                   return item as EventLog;
              
				// Trailing dots are trimmed before splitting, so a Path of "Owner.Log." yields
				// ["Owner", "Log"] rather than a trailing empty segment.
				string[] pathes = Path.TrimEnd(new char[]{'.'}).Split(new char[]{'.'});
                object curr = item;
                
                if (last)
                {
           		    // With last set, only the final segment is read, directly on item, skipping
           		    // the earlier segments. For ["Owner", "Log"] this reads item.Log.
           		    PropertyInfo fi = curr.GetType().GetProperty(pathes[pathes.Length-1]);
                    curr = fi.GetValue(curr, null);
                }
                else
                {
                    // Otherwise each segment is read in turn from the previous value. For
                    // ["Owner", "Log"] this reads item.Owner, then Owner.Log.
                    for (int i=0; i<pathes.Length; i++)
                    {
           		        PropertyInfo fi = curr.GetType().GetProperty(pathes[i]);
                        curr = fi.GetValue(curr, null);
                    }   
                }
                
                return curr as EventLog;
			}
                 
            /// <summary>
            /// Uses the cached entry for pexpr when there is one.
            /// </summary>
            public void InitQuery(IExpressionNode pexpr)
            {
              InitQuery(pexpr, false);
            }

            /// <summary>
            /// Sets the current filter for this provider. Under the lock it looks pexpr up in
            /// Predicates. On a miss, or when refresh is true, it builds the filter and stores it.
            /// Otherwise it restores the three cached parts into the instance fields.
            /// </summary>
            public void InitQuery(IExpressionNode pexpr, bool refresh)
            {
               LocalFilterExpr = pexpr;
               
               ArrayList arr;
               
               var key = pexpr != null ? pexpr : _nullExprKey;
               
               bool found;
               // The lock covers only the lookup. The build below runs unlocked, so two callers
               // can build the same key, and the later store replaces the earlier one.
               lock (Predicates) found = Predicates.TryGetValue(key, out arr);
               if (refresh || !found)
               {  
                  arr = new ArrayList();
                  
                    Expression<Func<EventLog, bool>> pred = null;
                    
                    if (pexpr != null)
                    {
                       // The global filter's parameter is reused so that pred.Body and
                       // BuildinFilter.Body can share one lambda. A body that refers to a
                       // parameter the lambda does not declare fails when compiled.
                       ParameterExpression para = BuildinFilter == null ? Expression.Parameter(typeof(EventLog), "d") : BuildinFilter.Parameters[0];
               
                       // Output also fills FilterExprCode, which is cached as entry [1].
                       pred = Expression.Lambda<Func<EventLog, bool>>(pexpr.Output(para, out FilterExprCode), para);
                    }
                   
                    // There are three cases. With no global filter, the per-query predicate is
                    // used alone, or null when there is no node. With a global filter and a node,
                    // both are combined. With a global filter only, the gated global filter is
                    // used.
                    if (BuildinFilter == null)
                    {
                       _currFilter = pred;
                       _currFilter0 = (_currFilter == null) ? (Func<EventLog, bool>) null : _currFilter.Compile();
                    }
                    else if (pred != null)
                    {
                    var para = BuildinFilter.Parameters[0];
                    // The global filter is gated: a row passes it when IsRecorded is false or when
                    // BuildinFilter holds. The result is then ANDed with the per-query predicate.
                    // For example, a row with IsRecorded false is judged only by pred.
                    var expr2 = Expression.Not(Expression.PropertyOrField(para, "IsRecorded"));
                    var expr3 = Expression.OrElse(expr2, BuildinFilter.Body);
                        
                          _currFilter = Expression.Lambda<Func<EventLog, bool>>(
                                                     Expression.AndAlso(expr3, pred.Body),
                                                     para);
                          _currFilter0 = _currFilter.Compile();

                    }
                    else
                    {
                    // With no per-query node, the filter is just !IsRecorded || global.
                    var para = BuildinFilter.Parameters[0];
                    var expr2 = Expression.Not(Expression.PropertyOrField(para, "IsRecorded"));
                    var expr3 = Expression.OrElse(expr2, BuildinFilter.Body);
                        
                          _currFilter = Expression.Lambda<Func<EventLog, bool>>(expr3, para);
                          _currFilter0 = _currFilter.Compile();
                    }

                    // Insertion order fixes the indexes that the cache-hit branch reads back.
                    arr.Add(_currFilter);
            	    arr.Add(FilterExprCode); 
		            arr.Add(_currFilter0); 
           
                    // The key may already be present (on refresh or when added concurrently), so it
                    // is overwritten rather than added; Dictionary.Add would throw on a duplicate key.
                    lock (Predicates)
                    {
                    if (!Predicates.ContainsKey(key))
                       Predicates.Add(key, arr);
                    else
                       Predicates[key] = arr;
                    }
               }
               else
               {
				  // The casts follow the layout stored above. On a hit for a null node, all three
				  // entries are null, so the provider ends up with no filter when no global filter
				  // existed at build time.
				  _currFilter = arr[0] as Expression<Func<EventLog, bool>>;
				  FilterExprCode = arr[1] as string;
				  _currFilter0 = arr[2] as Func<EventLog, bool>;
               }

               // RepoSqlQuery translates this node to SQL. The expression fields serve the
               // in-memory and LINQ paths.
               CurrFilterExpr = pexpr;

            }
            
            /// <summary>
            /// Sets or extends the process-wide filter and returns the code string produced by
            /// Output. Non-null calls accumulate: a call with A and then a call with B leave a
            /// filter equal to A &amp;&amp; B. A null argument drops the global filter and returns
            /// an empty string.
            /// </summary>
            public static string InitGlobalFilter(IExpressionNode pexpr)
            {
              if (pexpr == null)
              {
                  BuildinFilter = null;
                  BuildinFilter0 = null;
                  if (Predicates != null) lock (Predicates) Predicates.Clear();
                  return "";
              }
              
              // Cached per-query filters embed the old global filter body, so the cache is emptied
              // whenever the global filter changes, including a reset with a null argument.
              if (Predicates != null) lock (Predicates) Predicates.Clear();
              
              string globalfilterExprCode;
              if (BuildinFilter == null)
              {
                  // The first call creates the parameter "d". Later calls and InitQuery reuse it.
                  var para = Expression.Parameter(typeof(EventLog), "d");
                  var pred = pexpr.Output(para, true, out globalfilterExprCode);
                  BuildinFilter = Expression.Lambda<Func<EventLog, bool>>(pred, para);

                  BuildinFilter0 = BuildinFilter.Compile();
              }
              else
              {
                  var para = BuildinFilter.Parameters[0];
                  var pred = pexpr.Output(para, true, out globalfilterExprCode);

                  // The new condition is ANDed onto the existing body under the same parameter,
                  // and the filter is recompiled.
                  var expr2 = Expression.AndAlso(BuildinFilter.Body, pred);
                  BuildinFilter = Expression.Lambda<Func<EventLog, bool>>(expr2, para);
                  
                  BuildinFilter0 = BuildinFilter.Compile();
              }
              return globalfilterExprCode;
            }
            
            /// <summary>
            /// Drops one cached entry so that the next InitQuery with this node rebuilds it.
            /// Dictionary.Remove throws on a null key. The entry made for a null node is stored
            /// under _nullExprKey.
            /// </summary>
            public void RemoveFilter(IExpressionNode key)
            {
            	lock (Predicates) Predicates.Remove(key);
            }                        
            
            
            /// <summary>
            /// Adapts the compiled filter to IDbEntity. The value is null when no compiled filter
            /// is set. A non-EventLog entity reaches the delegate as null through the as-cast.
            /// </summary>
            public Func<IDbEntity, bool> EntityFilter 
            {
                get
                {
                    if (_currFilter0 == null) return null;

                    return e => _currFilter0(e as EventLog);
                }
            }
             
            /// <summary>
            /// Builds the SQL for a query step. It writes the primary sort, then any missing key
            /// sorts, then the sequence predicate relative to lastItem, and finally the current and
            /// context filters joined with And. It returns null with suc false when
            /// GenSeqPredicates fails.
            /// </summary>
            public SqlQueryExpr RepoSqlQuery(CallContext cntx, EventLogRepoBase repo, IRepoSpecs rspecs, EventLog lastItem, out bool suc, out SetRefTree joins)
            {
                // When only _skeys is set, _keys is derived once from their names and kept for
                // later calls.
                if (_keys == null && _skeys != null)
                {
                   var keys = new List<string>();
                  
                   foreach (var sk in _skeys)
                      keys.Add(sk.Name);
                   
                   _keys = keys.ToArray();
                }
                 
                   suc = true;
                   
            	   SqlQueryExpr qexpr = new SqlQueryExpr();
            	   joins = new SetRefTree();
                   string filterCode;
                   
            	   // The primary sort is written first, so its ordering precedes any key sorts
            	   // appended below.
            	   Sorter.ToSql(cntx, rspecs, qexpr, joins);

                   // ThenBys named in _keys are appended in the sorter's current direction. Those
                   // that are entity access, or that follow one, are skipped, as are those already
                   // in ForwardPath.
                   if (_keys != null && _keys.Length > 0)
                   {
                      var skeys = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                      
                      var tks = Sorter.ForwardPath;
                       
                      foreach (var skey in skeys)
                      {
                       	  if (skey.IsEntityAccess || (skey.PrevBy != null && skey.PrevBy.IsEntityAccess))
                             continue;
                        
                          bool added = false;
                          // This is a linear name match. If ForwardPath holds "ID" and the keys
                          // are "ID" and "Name", only the Name sort is appended.
                          foreach (var tk in tks)
                             if (tk.Name == skey.Name)
                             {
                                added = true;
                                break;
                             }
                           
                          if (!added)
                          {
                            skey.CurrDir = Sorter.CurrDir;
                            skey.ToSql(cntx, rspecs, qexpr, joins);
                          }
                      }
                   }
                   
                   Expression<Func<EventLog, bool>> pred0 = null;
                   Func<EventLog, bool> pred = null;
                   // The filter's parameter is preferred. Otherwise a parameter created once and
                   // cached in curr_lambda_para is reused, so repeated calls share one parameter.
                   ParameterExpression para = _currFilter != null ? _currFilter.Parameters[0] : (curr_lambda_para == null ? (curr_lambda_para = Expression.Parameter(typeof(EventLog), "d")) : curr_lambda_para);
                   var segpred = GenSeqPredicates(cntx, lastItem, _keys, para, out pred0, out pred, out suc);

                   // When the sequence predicate cannot be generated, no SQL is returned.
                   if (!suc) return null;
                   
                   if (segpred != null)
                   {
                      // The sequence predicate is written straight into qexpr.FilterExpr. Later
                      // clauses wrap or extend that text.
                      segpred.ToSql(cntx, rspecs, qexpr, joins, lastItem, false, out filterCode);
                      
                      
                      // The current filter is rendered into a separate SqlQueryExpr so that its
                      // text can be joined as "( S ) And ( C )".
                      if (CurrFilterExpr != null)
                      {
                      
                         var ft = new SqlQueryExpr();
                      
                         CurrFilterExpr.ToSql(cntx, rspecs, ft, joins, lastItem, false, out filterCode);
                         
                         qexpr.FilterExpr.Insert(0, "( ");                         
                         qexpr.FilterExpr.Append($" ) And ( { ft.FilterExpr } )");
                      }


                      // A context filter for "EventLog" is appended last. If the text was already
                      // wrapped above, it only needs " And ( X )", giving "( S ) And ( C ) And ( X
                      // )". Otherwise it is wrapped now.
                      if (cntx.ContextFilterExpr("EventLog") != null && cntx.ContextFilterExpr("EventLog") is IExpressionNode)
                      {
                      var _filterExpr = cntx.ContextFilterExpr("EventLog") as IExpressionNode;
                      var ft = new SqlQueryExpr();
                      
                         _filterExpr.ToSql(cntx, rspecs, ft, joins, lastItem, false, out filterCode);
                         
                      if (CurrFilterExpr != null)
                         qexpr.FilterExpr.Append($" And ( { ft.FilterExpr } )");
                      else
                      {
                         qexpr.FilterExpr.Insert(0, "( ");                         
                         qexpr.FilterExpr.Append($" ) And ( { ft.FilterExpr } )");
                      }
                         
                      }

                   }
                   else if (CurrFilterExpr != null)
                   {
                         // With no sequence predicate, the current filter is written directly, and
                         // a context filter wraps it as "( C ) And ( X )".
                         CurrFilterExpr.ToSql(cntx, rspecs, qexpr, joins, lastItem, false, out filterCode);

                      if (cntx.ContextFilterExpr("EventLog") != null && cntx.ContextFilterExpr("EventLog") is IExpressionNode)
                      {
                      var _filterExpr = cntx.ContextFilterExpr("EventLog") as IExpressionNode;
                      var ft = new SqlQueryExpr();
                      
                         _filterExpr.ToSql(cntx, rspecs, ft, joins, lastItem, false, out filterCode);
                         
                         qexpr.FilterExpr.Insert(0, "( ");                         
                         qexpr.FilterExpr.Append($" ) And ( { ft.FilterExpr } )");
                      }
                         
                   }    
                   else
                   {
                      // With no sequence or current filter, only the context filter, if any, is
                      // written.
                      if (cntx.ContextFilterExpr("EventLog") != null && cntx.ContextFilterExpr("EventLog") is IExpressionNode)
                      {
                      var _filterExpr = cntx.ContextFilterExpr("EventLog") as IExpressionNode;
                      
                         _filterExpr.ToSql(cntx, rspecs, qexpr, joins, lastItem, false, out filterCode);
                         
                      }
                   }
                   
                   // The filterCode values are discarded. Only qexpr carries the result, and joins
                   // is returned through the out parameter.
                   return qexpr;                                      
            }            
        }

            /// <summary>
            /// Orders by ID, then applies key sorts and filters.
            /// </summary>
            public class QueryFromID : QueryProvider
            {
                /// <summary>
                /// The keys name the ThenBy sorts that GenQuery appends and that GenSeqPredicates
                /// compares against.
                /// </summary>
                public QueryFromID(string[] keys)
                {
                    _keys = keys;
                }

                /// <summary>
                /// The copy shares the same _keys array reference rather than cloning it.
                /// </summary>
                public override QueryGenerator CreateCopy()
                {
                    return new QueryFromID(_keys)
                    {
                        p = p,

                        _keys = _keys
                    };
                }

                /// <summary>
                /// Returns the source ordered by ID, then by the current ThenBy and any missing key
                /// sorts, and then filtered. The result is null with suc false when any step fails.
                /// </summary>
                public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
                {
				   IEnumerable<EventLog> rtn;
                   suc = true;
                   
                   // An IQueryable source keeps the IQueryable overloads, so the ordering stays an
                   // expression tree for its provider. Other sources use in-memory LINQ.
                   if (Source is IQueryable<EventLog>)
                        rtn = Sorter.Ascending ? (Source as IQueryable<EventLog>).OrderBy(d => d.ID) : (Source as IQueryable<EventLog>).OrderByDescending(d => d.ID);
                   else
                        rtn = Sorter.Ascending ? Source.OrderBy(d => d.ID) : Source.OrderByDescending(d => d.ID);
                   
                   // The current ThenBy adjusts the ordered query in place through ref.
                   if (Sorter.CurrThenBy != null)
                   {
                     Sorter.CurrThenBy.Node.UpdateQuery(ref rtn, out suc);
                     if (!suc) return null;
                   }
                   
                   // This follows the same skip rules as RepoSqlQuery but appends LINQ orderings
                   // through Node.Append.
                   if (_keys != null && _keys.Length > 0)
                   {
                      var skeys = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                      
                      var tks = Sorter.ForwardPath;
                       
                      foreach (var skey in skeys)
                      {
                       	  if (skey.IsEntityAccess || (skey.PrevBy != null && skey.PrevBy.IsEntityAccess))
                             continue;
                        
                          bool added = false;
                          foreach (var tk in tks)
                             if (tk.Name == skey.Name)
                             {
                                added = true;
                                break;
                             }
                           
                          if (!added)
                          {
                            skey.CurrDir = Sorter.CurrDir;
                            SortNode dummy;
                            skey.Node.Append<EventLog>(ref rtn, Sorter.Ascending, out dummy, out suc);
                            if (!suc)
                               return null;
                          }
                      }
                   }
                   
                   Expression<Func<EventLog, bool>> pred0 = null;
                   Func<EventLog, bool> pred = null, combined = null;
                   ParameterExpression para = _currFilter != null ? _currFilter.Parameters[0] : (curr_lambda_para == null ? (curr_lambda_para = Expression.Parameter(typeof(EventLog), "d")) : curr_lambda_para);
                   // Only the predicate outputs are used here. The node that GenSeqPredicates
                   // returns is ignored.
                   GenSeqPredicates(cntx, lastItem, _keys, para, out pred0, out pred, out suc);
                   
                   if (!suc) return null;
                   
                   // When both a sequence predicate and a filter exist, they are ANDed twice: as
                   // an expression for IQueryable sources and as a delegate for in-memory ones.
                   if (_currFilter != null)
                   {
                     if (pred0 != null)
                     {
                         pred0 = Expression.Lambda<Func<EventLog, bool>>(
                                                     Expression.AndAlso(pred0.Body, _currFilter.Body),
                                                     new ParameterExpression[]{para});
                         // The lambda reads _currFilter0 on the instance each time a row is
                         // tested, not when the lambda is created.
                         combined = d => pred(d) && _currFilter0(d);
                     }
                     else
                     {
                         // With no sequence predicate, the current filter serves as both forms.
                         pred0 = _currFilter;
                         pred = _currFilter0;
                     }
                   }
                    

                   // An IQueryable takes the expression form. Otherwise the combined delegate is
                   // preferred over pred. When pred0 is null, rtn is returned unfiltered.
                   if(pred0 != null)
                        rtn = rtn is IQueryable<EventLog> ? (rtn as IQueryable<EventLog>).Where(pred0) : rtn.Where(combined != null ? combined : pred); 

                   return rtn;
                }
            }

            /// <summary>
            /// Follows the same pipeline as QueryFromID, but the primary order is by EventLevel.
            /// </summary>
            public class QueryFromEventLevel : QueryProvider
            {
                public QueryFromEventLevel(string[] keys)
                {
                    _keys = keys;
                }

                public override QueryGenerator CreateCopy()
                {
                    return new QueryFromEventLevel(_keys)
                    {
                        p = p,

                        _keys = _keys
                    };
                }

                /// <summary>
                /// Steps match QueryFromID.GenQuery, with EventLevel as the first sort key.
                /// </summary>
                public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
                {
				   IEnumerable<EventLog> rtn;
                   suc = true;
                   
                   if (Source is IQueryable<EventLog>)
                        rtn = Sorter.Ascending ? (Source as IQueryable<EventLog>).OrderBy(d => d.EventLevel) : (Source as IQueryable<EventLog>).OrderByDescending(d => d.EventLevel);
                   else
                        rtn = Sorter.Ascending ? Source.OrderBy(d => d.EventLevel) : Source.OrderByDescending(d => d.EventLevel);
                   
                   if (Sorter.CurrThenBy != null)
                   {
                     Sorter.CurrThenBy.Node.UpdateQuery(ref rtn, out suc);
                     if (!suc) return null;
                   }
                   
                   if (_keys != null && _keys.Length > 0)
                   {
                      var skeys = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                      
                      var tks = Sorter.ForwardPath;
                       
                      foreach (var skey in skeys)
                      {
                       	  if (skey.IsEntityAccess || (skey.PrevBy != null && skey.PrevBy.IsEntityAccess))
                             continue;
                        
                          bool added = false;
                          foreach (var tk in tks)
                             if (tk.Name == skey.Name)
                             {
                                added = true;
                                break;
                             }
                           
                          if (!added)
                          {
                            skey.CurrDir = Sorter.CurrDir;
                            SortNode dummy;
                            skey.Node.Append<EventLog>(ref rtn, Sorter.Ascending, out dummy, out suc);
                            if (!suc)
                               return null;
                          }
                      }
                   }
                   
                   Expression<Func<EventLog, bool>> pred0 = null;
                   Func<EventLog, bool> pred = null, combined = null;
                   ParameterExpression para = _currFilter != null ? _currFilter.Parameters[0] : (curr_lambda_para == null ? (curr_lambda_para = Expression.Parameter(typeof(EventLog), "d")) : curr_lambda_para);
                   // The returned node is ignored. Only pred0, pred and suc are used.
                   GenSeqPredicates(cntx, lastItem, _keys, para, out pred0, out pred, out suc);
                   
                   if (!suc) return null;
                   
                   if (_currFilter != null)
                   {
                     if (pred0 != null)
                     {
                         pred0 = Expression.Lambda<Func<EventLog, bool>>(
                                                     Expression.AndAlso(pred0.Body, _currFilter.Body),
                                                     new ParameterExpression[]{para});
                         combined = d => pred(d) && _currFilter0(d);
                     }
                     else
                     {
                         pred0 = _currFilter;
                         pred = _currFilter0;
                     }
                   }
                    

                   // The filter form is chosen by source type, as in QueryFromID.
                   if(pred0 != null)
                        rtn = rtn is IQueryable<EventLog> ? (rtn as IQueryable<EventLog>).Where(pred0) : rtn.Where(combined != null ? combined : pred); 

                   return rtn;
                }
            }

            /// <summary>
            /// Follows the same pipeline as QueryFromID, but the primary order is by LoggerName.
            /// </summary>
            public class QueryFromLoggerName : QueryProvider
            {
                public QueryFromLoggerName(string[] keys)
                {
                    _keys = keys;
                }

                public override QueryGenerator CreateCopy()
                {
                    return new QueryFromLoggerName(_keys)
                    {
                        p = p,

                        _keys = _keys
                    };
                }

                /// <summary>
                /// Steps match QueryFromID.GenQuery, with LoggerName as the first sort key.
                /// </summary>
                public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
                {
				   IEnumerable<EventLog> rtn;
                   suc = true;
                   
                   if (Source is IQueryable<EventLog>)
                        rtn = Sorter.Ascending ? (Source as IQueryable<EventLog>).OrderBy(d => d.LoggerName) : (Source as IQueryable<EventLog>).OrderByDescending(d => d.LoggerName);
                   else
                        rtn = Sorter.Ascending ? Source.OrderBy(d => d.LoggerName) : Source.OrderByDescending(d => d.LoggerName);
                   
                   if (Sorter.CurrThenBy != null)
                   {
                     Sorter.CurrThenBy.Node.UpdateQuery(ref rtn, out suc);
                     if (!suc) return null;
                   }
                   
                   if (_keys != null && _keys.Length > 0)
                   {
                      var skeys = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                      
                      var tks = Sorter.ForwardPath;
                       
                      foreach (var skey in skeys)
                      {
                       	  if (skey.IsEntityAccess || (skey.PrevBy != null && skey.PrevBy.IsEntityAccess))
                             continue;
                        
                          bool added = false;
                          foreach (var tk in tks)
                             if (tk.Name == skey.Name)
                             {
                                added = true;
                                break;
                             }
                           
                          if (!added)
                          {
                            skey.CurrDir = Sorter.CurrDir;
                            SortNode dummy;
                            skey.Node.Append<EventLog>(ref rtn, Sorter.Ascending, out dummy, out suc);
                            if (!suc)
                               return null;
                          }
                      }
                   }
                   
                   Expression<Func<EventLog, bool>> pred0 = null;
                   Func<EventLog, bool> pred = null, combined = null;
                   ParameterExpression para = _currFilter != null ? _currFilter.Parameters[0] : (curr_lambda_para == null ? (curr_lambda_para = Expression.Parameter(typeof(EventLog), "d")) : curr_lambda_para);
                   // The returned node is ignored. Only pred0, pred and suc are used.
                   GenSeqPredicates(cntx, lastItem, _keys, para, out pred0, out pred, out suc);
                   
                   if (!suc) return null;
                   
                   if (_currFilter != null)
                   {
                     if (pred0 != null)
                     {
                         pred0 = Expression.Lambda<Func<EventLog, bool>>(
                                                     Expression.AndAlso(pred0.Body, _currFilter.Body),
                                                     new ParameterExpression[]{para});
                         combined = d => pred(d) && _currFilter0(d);
                     }
                     else
                     {
                         pred0 = _currFilter;
                         pred = _currFilter0;
                     }
                   }
                    

                   // The filter form is chosen by source type, as in QueryFromID.
                   if(pred0 != null)
                        rtn = rtn is IQueryable<EventLog> ? (rtn as IQueryable<EventLog>).Where(pred0) : rtn.Where(combined != null ? combined : pred); 

                   return rtn;
                }
            }

            public partial class QueryFromMessage_ : QueryProvider
            {
                /// <summary>
                /// Stores the key names used for key sorts and sequence predicates.
                /// </summary>
                public QueryFromMessage_(string[] keys)
                {
                    _keys = keys;
                }

                /// <summary>
                /// The copy shares the same _keys array reference.
                /// </summary>
                public override QueryGenerator CreateCopy()
                {
                    return new QueryFromMessage_(_keys)
                    {
                        p = p,

                        _keys = _keys
                    };
                }
            }
        }
}
