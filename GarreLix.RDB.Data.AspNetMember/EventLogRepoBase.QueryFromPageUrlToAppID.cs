/*
 * Each nested provider builds a deferred EventLog sequence ordered on one column: PageUrl,
 * ReferringUrl, ThreadName_, ThreadPrincipal or Username. GenQuery orders Source by that column,
 * then layers on the sorter's current then-by and any then-bys named in _keys. It then narrows the
 * result with predicates from GenSeqPredicates, joined with _currFilter when one is set.
 * IQueryable sources keep expression trees throughout so a LINQ provider can translate them, while
 * other sources get compiled delegates. Any step that fails leaves suc false and returns null;
 * CreateCopy clones a provider with its keys and p.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class EventLogRepoBase : IJointSet
    {
		public partial class QueryFromPageUrl: QueryProvider 
		{ 
		    /// <summary>
		    /// The result is ordered first by PageUrl, then by the sorter's then-by orderings, and
		    /// only then filtered. Filtering runs last so the Where sits on top of the full
		    /// ordering chain.
		    /// </summary>
		    public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
	        {
				// suc starts true, and the callees below set it false on failure. A null return
				// always comes with suc false, so callers must check suc before using the
				// sequence.
				suc = true;
	            IEnumerable<EventLog> seq;
	            // Ordering an IQueryable through its own OrderBy keeps an expression tree, while a
	            // plain sequence is sorted in memory. The cast to IEnumerable gives both branches
	            // of the conditional a common type.
	            if (Sorter.Ascending)
	                seq = Source is IQueryable<EventLog> ? (Source as IQueryable<EventLog>).OrderBy(d => d.PageUrl) as IEnumerable<EventLog> : Source.OrderBy(d => d.PageUrl);
	            else
	                seq = Source is IQueryable<EventLog> ? (Source as IQueryable<EventLog>).OrderByDescending(d => d.PageUrl) as IEnumerable<EventLog> : Source.OrderByDescending(d => d.PageUrl);
                // The current then-by node updates seq right after the primary ordering, so its
                // ordering ranks below PageUrl. If the update fails, the method returns at once
                // without applying any filter.
                if (Sorter.CurrThenBy != null) { Sorter.CurrThenBy.Node.UpdateQuery<EventLog>(ref seq, out suc); if (!suc) return null; }
                // With null or empty _keys, no extra then-by orderings are appended, and only the
                // primary column and CurrThenBy decide the order.
                if(_keys!=null && _keys.Length>0) {
	                // Only then-bys whose Name appears in _keys are visited. For example, with
	                // _keys {"PageUrl","ID"} and then-bys named "ID" and "Username", only "ID" is
	                // considered.
	                foreach (var by in Sorter.ThenBys.Where(d => _keys.Contains(d.Name)))
	                {
	                    // A then-by is skipped when it, or the one before it, is an entity access,
	                    // so such orderings are never appended here.
	                    if (by.IsEntityAccess || ( by.PrevBy!=null && by.PrevBy.IsEntityAccess )) continue;
	                    bool found = false;
	                    // This is a linear name match against the sorter's forward path. A then-by
	                    // already on that path is treated as present and is not appended a second
	                    // time.
	                    foreach (var tk in Sorter.ForwardPath)
	                    {
	                        if (tk.Name == by.Name)
	                        {
	                            found = true;
	                            break;
	                        }
	                    }
	                    // A missing then-by first takes the sorter's current direction, then
	                    // Append adds its ordering to seq in the Sorter.Ascending direction. A
	                    // failed append aborts with null.
	                    if (!found)
	                    {
	                        by.CurrDir = Sorter.CurrDir;
	                        SortNode node;
	                        by.Node.Append<EventLog>(ref seq, Sorter.Ascending, out node, out suc);
	                        if (!suc) return null; 
	                    }
	                }
				}
	
				// pred is the expression form used for IQueryable, pred0 the delegate form for
				// in-memory sequences, and pred0_ holds the delegate only when it must also check
				// _currFilter0.
				Expression<Func<EventLog, bool>> pred = null;
				Func<EventLog, bool> pred0 = null;
	            Func<EventLog, bool> pred0_ = null;
	            // When a filter exists, its own parameter is reused. Otherwise one parameter is
	            // created once and cached in curr_lambda_para for later calls. Sharing the
	            // parameter matters: a body built on a different ParameterExpression than its
	            // lambda leaves that parameter unbound and cannot be compiled or translated.
	            ParameterExpression param = _currFilter==null ? (curr_lambda_para = curr_lambda_para??Expression.Parameter(typeof(EventLog), "d")) : _currFilter.Parameters[0];
	            // GenSeqPredicates builds pred and pred0 from lastItem and _keys, over the shared
	            // param. Either may be null, in which case only _currFilter, if set, narrows the
	            // sequence.
	            GenSeqPredicates(cntx, lastItem,_keys, param, out pred, out pred0, out suc);
				if(!suc) return null;
				if(_currFilter!=null) {
	                if(pred!=null) {
					    // The two bodies can be joined with AndAlso under one lambda only because
					    // both were built on param.
					    pred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), param);
	                    // This delegate mirrors the combined expression for in-memory sequences,
	                    // requiring both pred0 and _currFilter0 to accept an item.
	                    pred0_ = (d) => pred0(d) && _currFilter0(d);
						} else
						{ pred = _currFilter; pred0 = _currFilter0; }
				}
				// If neither a generated predicate nor _currFilter exists, the ordered sequence is
				// returned unfiltered.
				if(pred != null) {
				    // An IQueryable gets the expression so the provider can translate it.
				    // Otherwise pred0_ is preferred over pred0, because pred0_ is set only when
				    // both filters apply.
				    seq = seq is IQueryable<EventLog> ? (seq as IQueryable<EventLog>).Where(pred)
	                : seq.Where(pred0_ ?? pred0);
				}
				// Nothing is enumerated here; the ordering and filters run when the caller
				// iterates the result.
				return seq;
	        }
		}
		/// <summary>
		/// ReferringUrl provider: the same pipeline as the PageUrl GenQuery, with ReferringUrl as
		/// the primary ordering column.
		/// </summary>
		public class QueryFromReferringUrl: QueryProvider 
		{ 
			/// <summary>
			/// Only the keys are stored; Sorter, Source and the filters used by GenQuery are not
			/// set by this constructor.
			/// </summary>
			public QueryFromReferringUrl(string[] keys)
			{
				_keys = keys;
			}
			/// <summary>
			/// The copy gets the same p and the same _keys array reference, so the keys array is
			/// shared rather than cloned between the copies.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
			    return new QueryFromReferringUrl(_keys)
	            {
	                p = p,
					_keys = _keys 
	            };
			}
		    /// <summary>
		    /// Follows the PageUrl GenQuery step by step: order by ReferringUrl, apply CurrThenBy,
		    /// append keyed then-bys, then filter.
		    /// </summary>
		    public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
	        {
				suc = true;
	            IEnumerable<EventLog> seq;
	            if (Sorter.Ascending)
	                seq = Source is IQueryable<EventLog> ? (Source as IQueryable<EventLog>).OrderBy(d => d.ReferringUrl) as IEnumerable<EventLog> : Source.OrderBy(d => d.ReferringUrl);
	            else
	                seq = Source is IQueryable<EventLog> ? (Source as IQueryable<EventLog>).OrderByDescending(d => d.ReferringUrl) as IEnumerable<EventLog> : Source.OrderByDescending(d => d.ReferringUrl);
                if (Sorter.CurrThenBy != null) { Sorter.CurrThenBy.Node.UpdateQuery<EventLog>(ref seq, out suc); if (!suc) return null; }
                if(_keys!=null && _keys.Length>0) {
	                foreach (var by in Sorter.ThenBys.Where(d => _keys.Contains(d.Name)))
	                {
	                    if (by.IsEntityAccess || ( by.PrevBy!=null && by.PrevBy.IsEntityAccess )) continue;
	                    bool found = false;
	                    foreach (var tk in Sorter.ForwardPath)
	                    {
	                        if (tk.Name == by.Name)
	                        {
	                            found = true;
	                            break;
	                        }
	                    }
	                    if (!found)
	                    {
	                        by.CurrDir = Sorter.CurrDir;
	                        SortNode node;
	                        by.Node.Append<EventLog>(ref seq, Sorter.Ascending, out node, out suc);
	                        if (!suc) return null; 
	                    }
	                }
				}
	
				Expression<Func<EventLog, bool>> pred = null;
				Func<EventLog, bool> pred0 = null;
	            Func<EventLog, bool> pred0_ = null;
	            // The filter's parameter is reused here as well, so the AndAlso below combines
	            // bodies that share one ParameterExpression.
	            ParameterExpression param = _currFilter==null ? (curr_lambda_para = curr_lambda_para??Expression.Parameter(typeof(EventLog), "d")) : _currFilter.Parameters[0];
	            GenSeqPredicates(cntx, lastItem,_keys, param, out pred, out pred0, out suc);
				if(!suc) return null;
				if(_currFilter!=null) {
	                if(pred!=null) {
					    pred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), param);
	                    pred0_ = (d) => pred0(d) && _currFilter0(d);
						} else
						{ pred = _currFilter; pred0 = _currFilter0; }
				}
				if(pred != null) {
				    seq = seq is IQueryable<EventLog> ? (seq as IQueryable<EventLog>).Where(pred)
	                : seq.Where(pred0_ ?? pred0);
				}
				return seq;
	        }
		}
		/// <summary>
		/// ThreadName_ provider: the same ordering, then-by and filter steps, keyed on the
		/// ThreadName_ column.
		/// </summary>
		public class QueryFromThreadName_: QueryProvider 
		{ 
			public QueryFromThreadName_(string[] keys)
			{
				_keys = keys;
			}
			/// <summary>
			/// The copy carries over p and shares the _keys array with the original.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
			    return new QueryFromThreadName_(_keys)
	            {
	                p = p,
					_keys = _keys 
	            };
			}
		    /// <summary>
		    /// Orders by ThreadName_ in the sorter's direction, then applies then-bys and
		    /// predicates exactly as the PageUrl variant does.
		    /// </summary>
		    public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
	        {
				suc = true;
	            IEnumerable<EventLog> seq;
	            if (Sorter.Ascending)
	                seq = Source is IQueryable<EventLog> ? (Source as IQueryable<EventLog>).OrderBy(d => d.ThreadName_) as IEnumerable<EventLog> : Source.OrderBy(d => d.ThreadName_);
	            else
	                seq = Source is IQueryable<EventLog> ? (Source as IQueryable<EventLog>).OrderByDescending(d => d.ThreadName_) as IEnumerable<EventLog> : Source.OrderByDescending(d => d.ThreadName_);
                if (Sorter.CurrThenBy != null) { Sorter.CurrThenBy.Node.UpdateQuery<EventLog>(ref seq, out suc); if (!suc) return null; }
                if(_keys!=null && _keys.Length>0) {
	                foreach (var by in Sorter.ThenBys.Where(d => _keys.Contains(d.Name)))
	                {
	                    if (by.IsEntityAccess || ( by.PrevBy!=null && by.PrevBy.IsEntityAccess )) continue;
	                    bool found = false;
	                    foreach (var tk in Sorter.ForwardPath)
	                    {
	                        if (tk.Name == by.Name)
	                        {
	                            found = true;
	                            break;
	                        }
	                    }
	                    if (!found)
	                    {
	                        by.CurrDir = Sorter.CurrDir;
	                        SortNode node;
	                        by.Node.Append<EventLog>(ref seq, Sorter.Ascending, out node, out suc);
	                        if (!suc) return null; 
	                    }
	                }
				}
	
				Expression<Func<EventLog, bool>> pred = null;
				Func<EventLog, bool> pred0 = null;
	            Func<EventLog, bool> pred0_ = null;
	            ParameterExpression param = _currFilter==null ? (curr_lambda_para = curr_lambda_para??Expression.Parameter(typeof(EventLog), "d")) : _currFilter.Parameters[0];
	            GenSeqPredicates(cntx, lastItem,_keys, param, out pred, out pred0, out suc);
				if(!suc) return null;
				if(_currFilter!=null) {
	                if(pred!=null) {
					    pred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), param);
	                    // The combined delegate is used only for non-queryable sequences;
	                    // queryable ones take the combined expression.
	                    pred0_ = (d) => pred0(d) && _currFilter0(d);
						} else
						{ pred = _currFilter; pred0 = _currFilter0; }
				}
				if(pred != null) {
				    seq = seq is IQueryable<EventLog> ? (seq as IQueryable<EventLog>).Where(pred)
	                : seq.Where(pred0_ ?? pred0);
				}
				return seq;
	        }
		}
		/// <summary>
		/// ThreadPrincipal provider: the same pipeline, with ThreadPrincipal as the primary
		/// ordering column.
		/// </summary>
		public class QueryFromThreadPrincipal: QueryProvider 
		{ 
			public QueryFromThreadPrincipal(string[] keys)
			{
				_keys = keys;
			}
			/// <summary>
			/// The copy carries over p and shares the _keys array with the original.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
			    return new QueryFromThreadPrincipal(_keys)
	            {
	                p = p,
					_keys = _keys 
	            };
			}
		    /// <summary>
		    /// Orders by ThreadPrincipal, then appends CurrThenBy and keyed then-bys, returning
		    /// null with suc false on any failure.
		    /// </summary>
		    public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
	        {
				suc = true;
	            IEnumerable<EventLog> seq;
	            if (Sorter.Ascending)
	                seq = Source is IQueryable<EventLog> ? (Source as IQueryable<EventLog>).OrderBy(d => d.ThreadPrincipal) as IEnumerable<EventLog> : Source.OrderBy(d => d.ThreadPrincipal);
	            else
	                seq = Source is IQueryable<EventLog> ? (Source as IQueryable<EventLog>).OrderByDescending(d => d.ThreadPrincipal) as IEnumerable<EventLog> : Source.OrderByDescending(d => d.ThreadPrincipal);
                if (Sorter.CurrThenBy != null) { Sorter.CurrThenBy.Node.UpdateQuery<EventLog>(ref seq, out suc); if (!suc) return null; }
                if(_keys!=null && _keys.Length>0) {
	                foreach (var by in Sorter.ThenBys.Where(d => _keys.Contains(d.Name)))
	                {
	                    if (by.IsEntityAccess || ( by.PrevBy!=null && by.PrevBy.IsEntityAccess )) continue;
	                    bool found = false;
	                    foreach (var tk in Sorter.ForwardPath)
	                    {
	                        if (tk.Name == by.Name)
	                        {
	                            found = true;
	                            break;
	                        }
	                    }
	                    if (!found)
	                    {
	                        by.CurrDir = Sorter.CurrDir;
	                        SortNode node;
	                        by.Node.Append<EventLog>(ref seq, Sorter.Ascending, out node, out suc);
	                        if (!suc) return null; 
	                    }
	                }
				}
	
				Expression<Func<EventLog, bool>> pred = null;
				Func<EventLog, bool> pred0 = null;
	            Func<EventLog, bool> pred0_ = null;
	            ParameterExpression param = _currFilter==null ? (curr_lambda_para = curr_lambda_para??Expression.Parameter(typeof(EventLog), "d")) : _currFilter.Parameters[0];
	            GenSeqPredicates(cntx, lastItem,_keys, param, out pred, out pred0, out suc);
				if(!suc) return null;
				if(_currFilter!=null) {
	                if(pred!=null) {
					    pred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), param);
	                    pred0_ = (d) => pred0(d) && _currFilter0(d);
						} else
						{ pred = _currFilter; pred0 = _currFilter0; }
				}
				if(pred != null) {
				    seq = seq is IQueryable<EventLog> ? (seq as IQueryable<EventLog>).Where(pred)
	                : seq.Where(pred0_ ?? pred0);
				}
				return seq;
	        }
		}
		/// <summary>
		/// Username provider: the same pipeline, with Username as the primary ordering column.
		/// </summary>
		public class QueryFromUsername: QueryProvider 
		{ 
			public QueryFromUsername(string[] keys)
			{
				_keys = keys;
			}
			/// <summary>
			/// The copy carries over p and shares the _keys array with the original.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
			    return new QueryFromUsername(_keys)
	            {
	                p = p,
					_keys = _keys 
	            };
			}
		    /// <summary>
		    /// Orders by Username, then adds then-bys and predicates. Keys listed in _keys drive
		    /// both the extra orderings and GenSeqPredicates.
		    /// </summary>
		    public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
	        {
				suc = true;
	            IEnumerable<EventLog> seq;
	            if (Sorter.Ascending)
	                seq = Source is IQueryable<EventLog> ? (Source as IQueryable<EventLog>).OrderBy(d => d.Username) as IEnumerable<EventLog> : Source.OrderBy(d => d.Username);
	            else
	                seq = Source is IQueryable<EventLog> ? (Source as IQueryable<EventLog>).OrderByDescending(d => d.Username) as IEnumerable<EventLog> : Source.OrderByDescending(d => d.Username);
                if (Sorter.CurrThenBy != null) { Sorter.CurrThenBy.Node.UpdateQuery<EventLog>(ref seq, out suc); if (!suc) return null; }
                if(_keys!=null && _keys.Length>0) {
	                foreach (var by in Sorter.ThenBys.Where(d => _keys.Contains(d.Name)))
	                {
	                    if (by.IsEntityAccess || ( by.PrevBy!=null && by.PrevBy.IsEntityAccess )) continue;
	                    bool found = false;
	                    foreach (var tk in Sorter.ForwardPath)
	                    {
	                        if (tk.Name == by.Name)
	                        {
	                            found = true;
	                            break;
	                        }
	                    }
	                    if (!found)
	                    {
	                        by.CurrDir = Sorter.CurrDir;
	                        SortNode node;
	                        by.Node.Append<EventLog>(ref seq, Sorter.Ascending, out node, out suc);
	                        if (!suc) return null; 
	                    }
	                }
				}
	
				Expression<Func<EventLog, bool>> pred = null;
				Func<EventLog, bool> pred0 = null;
	            Func<EventLog, bool> pred0_ = null;
	            ParameterExpression param = _currFilter==null ? (curr_lambda_para = curr_lambda_para??Expression.Parameter(typeof(EventLog), "d")) : _currFilter.Parameters[0];
	            GenSeqPredicates(cntx, lastItem,_keys, param, out pred, out pred0, out suc);
				if(!suc) return null;
				if(_currFilter!=null) {
	                if(pred!=null) {
					    pred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), param);
	                    pred0_ = (d) => pred0(d) && _currFilter0(d);
						} else
						{ pred = _currFilter; pred0 = _currFilter0; }
				}
				// As in the other providers, the Where is skipped when no predicate exists, so the
				// full ordered sequence comes back.
				if(pred != null) {
				    seq = seq is IQueryable<EventLog> ? (seq as IQueryable<EventLog>).Where(pred)
	                : seq.Where(pred0_ ?? pred0);
				}
				return seq;
	        }
		}
		public partial class QueryFromAppID: QueryProvider 
		{ 
			/// <summary>
			/// The constructor stores the given keys array.
			/// </summary>
			public QueryFromAppID(string[] keys)
			{
				_keys = keys;
			}
			/// <summary>
			/// The copy carries over p and shares the _keys array with the original, as the other
			/// providers' CreateCopy methods do.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
			    return new QueryFromAppID(_keys)
	            {
	                p = p,
					_keys = _keys 
	            };
			}
	    }   
    }
}
