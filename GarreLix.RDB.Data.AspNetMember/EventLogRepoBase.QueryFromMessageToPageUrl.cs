/*
 * A family of query providers for EventLog, each ordering the rows by one column (Message_,
 * TimeStamp_, AppAgent, AppDomain or CallTrackID), with a smaller PageUrl part that only sets keys
 * and copies itself. GenQuery on each provider always works in the same order. It sets the primary
 * ordering, applies the sorter's current then-by, then appends then-by nodes named in _keys that
 * are not on the sorter's forward path. Last, it builds a filter from lastItem and _keys and ANDs
 * it with any current filter. Every step reports failure through suc; a failed step makes GenQuery
 * return null at once, with no partial query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class EventLogRepoBase
    {
        #region QueryProvider Group
        public partial class QueryFromMessage_ : EventLogRepoBase.QueryProvider
        {
            /// <summary>
            /// Builds a deferred query over Source ordered primarily by Message_, and nothing is
            /// run here. The result is null exactly when suc comes back false from a sort node or
            /// from GenSeqPredicates.
            /// </summary>
            public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
            {
                IEnumerable <EventLog> seqs;
                suc = true;

                // When Source is IQueryable, the cast picks the Queryable overloads, so ordering
                // and filtering stay an expression tree for the provider to translate. Otherwise
                // the Enumerable overloads sort in memory with compiled lambdas. Direction comes
                // only from Sorter.Ascending.
                if (Sorter.Ascending)
                    if (Source is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)Source).OrderBy(d => d.Message_);
                    else
                        seqs = Source.OrderBy(d => d.Message_);
                else
                    if (Source is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)Source).OrderByDescending(d => d.Message_);
                    else
                        seqs = Source.OrderByDescending(d => d.Message_);
                // Runs after the primary OrderBy because UpdateQuery rewrites seqs through ref and
                // builds on the ordering already set. A false suc here drops the whole query.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<EventLog>(ref seqs, out suc);
                    if (!suc)
                        return null;
                }
                // With null or empty _keys, no extra sort nodes are appended, and GenSeqPredicates
                // still receives _keys as it stands.
                if ((_keys != null) && (_keys.Length > 0))
                {
                    // Lazily selects only the sorter's then-by entries whose Name appears in
                    // _keys; each name is compared as a whole string.
                    var consumedKeys = Sorter.ThenBys.Where( d => _keys.Contains(d.Name) );
                    var tmpPath = Sorter.ForwardPath;

                    foreach (var thenBy in consumedKeys)
                    {
                        // Entries that are entity-access nodes, or that directly follow one, are
                        // never appended here.
                        if (thenBy.IsEntityAccess || (thenBy.PrevBy != null && thenBy.PrevBy.IsEntityAccess))
                            continue;
                        else
                        {
                            var inuse = false;
                            // Linear search of the forward path by name. For example, with _keys
                            // {"A","B"} and a forward path holding a node named "A", only B's node
                            // is appended, so no column is ordered twice.
                            foreach (var b in tmpPath)
                                if (b.Name == thenBy.Name)
                                {
                                    inuse = true;
                                    break;
                                }
                            if (!inuse)
                            {
                                // The appended node takes the sorter's current direction before
                                // Append runs, so its stored direction matches the Ascending flag
                                // passed alongside it.
                                thenBy.CurrDir = Sorter.CurrDir;
                                SortNode appended;
                                thenBy.Node.Append<EventLog>(ref seqs, Sorter.Ascending, out appended, out suc);
                                if (!suc)
                                    return null;
                            }
                        }
                    }
                }
                Expression<Func<EventLog, bool>> pred;
                Func<EventLog, bool> seqPred = null;
                Func<EventLog, bool> totalPred = null;
                ParameterExpression para;
                // The filter and the generated predicate must share one ParameterExpression.
                // AndAlso merges their bodies under a single lambda, and a body that mentions a
                // different parameter would be left unbound, which fails when the lambda is
                // compiled or translated.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    // Created once and cached in curr_lambda_para, so later calls with no current
                    // filter reuse the same parameter instance.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLog), "d");
                    para = curr_lambda_para;
                }
                // Produces two forms of the lastItem/_keys condition: pred as an expression for
                // IQueryable sources and seqPred as a delegate for in-memory ones. Either may come
                // back null when there is no condition to apply.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out seqPred, out suc );
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // Both bodies already use para, so they can be joined directly; the
                        // generated condition is tested first, then the current filter.
                        var combPred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para);
                        pred = combPred;
                        // The delegate form of the same AND, kept for the in-memory path. It reads
                        // _currFilter0 when the query is enumerated, not when it is built.
                        totalPred = d => seqPred(d) && _currFilter0(d);
                    }
                    else
                    {
                        // With no generated condition, the current filter is used alone in both
                        // its expression and its delegate form.
                        pred = _currFilter;
                        seqPred = _currFilter0;
                    }
                }
                // pred being null means there is no condition of any kind, and seqs is returned
                // only sorted.
                if (pred != null)
                {
                    if (seqs is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)seqs).Where(pred);
                    else
                        seqs = seqs.Where(totalPred != null? totalPred : seqPred);
                }
                return seqs;
            }
        }

        /// <summary>
        /// TimeStamp_-ordered provider, following the same order of steps as the Message_ one.
        /// </summary>
        public class QueryFromTimeStamp_ : EventLogRepoBase.QueryProvider
        {
            /// <summary>
            /// Stores the caller's array reference; _keys is read later both to pick then-by
            /// entries and by GenSeqPredicates.
            /// </summary>
            public QueryFromTimeStamp_ ( string[] keys )
            {
                _keys = keys;
            }
            /// <summary>
            /// The copy shares p and the same _keys array instance, so editing that array affects
            /// both copies.
            /// </summary>
            public override QueryGenerator CreateCopy ()
            {
                return new QueryFromTimeStamp_ (_keys)
                {
                    p = this.p,
                    _keys = this._keys
                };
            }
            /// <summary>
            /// Like the Message_ provider, but the primary key is TimeStamp_; suc false always
            /// pairs with a null return.
            /// </summary>
            public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
            {
                IEnumerable <EventLog> seqs;
                suc = true;

                // The IQueryable check keeps provider translation when available; otherwise
                // OrderBy runs over Source in memory once the result is enumerated.
                if (Sorter.Ascending)
                    if (Source is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)Source).OrderBy(d => d.TimeStamp_);
                    else
                        seqs = Source.OrderBy(d => d.TimeStamp_);
                else
                    if (Source is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)Source).OrderByDescending(d => d.TimeStamp_);
                    else
                        seqs = Source.OrderByDescending(d => d.TimeStamp_);
                // The sorter's current then-by is applied on top of the TimeStamp_ ordering before
                // any appended keys.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<EventLog>(ref seqs, out suc);
                    if (!suc)
                        return null;
                }
                if ((_keys != null) && (_keys.Length > 0))
                {
                    var consumedKeys = Sorter.ThenBys.Where( d => _keys.Contains(d.Name) );
                    // Read once and reused for every candidate, so the in-use check sees the
                    // forward path as it was before this loop's appends.
                    var tmpPath = Sorter.ForwardPath;

                    foreach (var thenBy in consumedKeys)
                    {
                        if (thenBy.IsEntityAccess || (thenBy.PrevBy != null && thenBy.PrevBy.IsEntityAccess))
                            continue;
                        else
                        {
                            var inuse = false;
                            foreach (var b in tmpPath)
                                if (b.Name == thenBy.Name)
                                {
                                    inuse = true;
                                    break;
                                }
                            if (!inuse)
                            {
                                // Direction is copied per appended entry, just before Append.
                                thenBy.CurrDir = Sorter.CurrDir;
                                SortNode appended;
                                thenBy.Node.Append<EventLog>(ref seqs, Sorter.Ascending, out appended, out suc);
                                if (!suc)
                                    return null;
                            }
                        }
                    }
                }
                Expression<Func<EventLog, bool>> pred;
                Func<EventLog, bool> seqPred = null;
                Func<EventLog, bool> totalPred = null;
                ParameterExpression para;
                // Taking the filter's own parameter lets the generated and current conditions be
                // fused into one expression.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLog), "d");
                    para = curr_lambda_para;
                }
                // Receives the shared parameter so that pred's body can be combined with
                // _currFilter.Body without rebinding.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out seqPred, out suc );
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // A single lambda over para with both bodies ANDed; a query provider sees
                        // it as one Where.
                        var combPred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para); pred = combPred;
                        totalPred = d => seqPred(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        seqPred = _currFilter0;
                    }
                }
                if (pred != null)
                {
                    // Expression Where for IQueryable. Otherwise totalPred is used when both
                    // conditions exist, else seqPred, which then holds either the generated
                    // delegate or _currFilter0.
                    if (seqs is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)seqs).Where(pred);
                    else
                        seqs = seqs.Where(totalPred != null? totalPred : seqPred);
                }
                return seqs;
            }
        }

        /// <summary>
        /// AppAgent-ordered provider; only the primary sort key differs from its siblings.
        /// </summary>
        public class QueryFromAppAgent : EventLogRepoBase.QueryProvider
        {
            public QueryFromAppAgent ( string[] keys )
            {
                _keys = keys;
            }
            /// <summary>
            /// Returns a fresh provider of the same kind with p carried over and the keys array
            /// shared.
            /// </summary>
            public override QueryGenerator CreateCopy ()
            {
                return new QueryFromAppAgent (_keys)
                {
                    p = this.p,
                    _keys = this._keys
                };
            }
            /// <summary>
            /// Sorts by AppAgent, then applies then-by nodes and the combined filter; returns null
            /// with suc false on the first failed step.
            /// </summary>
            public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
            {
                IEnumerable <EventLog> seqs;
                suc = true;

                if (Sorter.Ascending)
                    if (Source is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)Source).OrderBy(d => d.AppAgent);
                    else
                        seqs = Source.OrderBy(d => d.AppAgent);
                else
                    if (Source is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)Source).OrderByDescending(d => d.AppAgent);
                    else
                        seqs = Source.OrderByDescending(d => d.AppAgent);
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<EventLog>(ref seqs, out suc);
                    if (!suc)
                        return null;
                }
                // Appends only sort nodes whose names appear in _keys and are not already on the
                // forward path.
                if ((_keys != null) && (_keys.Length > 0))
                {
                    var consumedKeys = Sorter.ThenBys.Where( d => _keys.Contains(d.Name) );
                    var tmpPath = Sorter.ForwardPath;

                    foreach (var thenBy in consumedKeys)
                    {
                        // Entity-access entries, and entries right after one, are skipped and
                        // never appended here.
                        if (thenBy.IsEntityAccess || (thenBy.PrevBy != null && thenBy.PrevBy.IsEntityAccess))
                            continue;
                        else
                        {
                            var inuse = false;
                            foreach (var b in tmpPath)
                                if (b.Name == thenBy.Name)
                                {
                                    inuse = true;
                                    break;
                                }
                            if (!inuse)
                            {
                                thenBy.CurrDir = Sorter.CurrDir;
                                SortNode appended;
                                // Direction passed is Sorter.Ascending; the appended node is
                                // returned through an out parameter, and failure ends the call
                                // with null.
                                thenBy.Node.Append<EventLog>(ref seqs, Sorter.Ascending, out appended, out suc);
                                if (!suc)
                                    return null;
                            }
                        }
                    }
                }
                Expression<Func<EventLog, bool>> pred;
                Func<EventLog, bool> seqPred = null;
                Func<EventLog, bool> totalPred = null;
                ParameterExpression para;
                // Parameter choice: the current filter's first parameter, or the cached
                // curr_lambda_para when there is no filter.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLog), "d");
                    para = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out seqPred, out suc );
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        var combPred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para); pred = combPred;
                        // Captures the local seqPred and reads the field _currFilter0 when the
                        // query is evaluated.
                        totalPred = d => seqPred(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        seqPred = _currFilter0;
                    }
                }
                if (pred != null)
                {
                    if (seqs is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)seqs).Where(pred);
                    else
                        seqs = seqs.Where(totalPred != null? totalPred : seqPred);
                }
                return seqs;
            }
        }

        /// <summary>
        /// AppDomain-ordered provider with the same order of steps.
        /// </summary>
        public class QueryFromAppDomain : EventLogRepoBase.QueryProvider
        {
            public QueryFromAppDomain ( string[] keys )
            {
                _keys = keys;
            }
            /// <summary>
            /// The copy keeps p and the same _keys reference.
            /// </summary>
            public override QueryGenerator CreateCopy ()
            {
                return new QueryFromAppDomain (_keys)
                {
                    p = this.p,
                    _keys = this._keys
                };
            }
            /// <summary>
            /// Primary ordering by AppDomain. The returned sequence is deferred, so provider errors
            /// surface on enumeration.
            /// </summary>
            public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
            {
                IEnumerable <EventLog> seqs;
                suc = true;

                if (Sorter.Ascending)
                    if (Source is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)Source).OrderBy(d => d.AppDomain);
                    else
                        seqs = Source.OrderBy(d => d.AppDomain);
                else
                    if (Source is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)Source).OrderByDescending(d => d.AppDomain);
                    else
                        seqs = Source.OrderByDescending(d => d.AppDomain);
                // Skipped when the sorter has no current then-by.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<EventLog>(ref seqs, out suc);
                    if (!suc)
                        return null;
                }
                if ((_keys != null) && (_keys.Length > 0))
                {
                    var consumedKeys = Sorter.ThenBys.Where( d => _keys.Contains(d.Name) );
                    var tmpPath = Sorter.ForwardPath;

                    foreach (var thenBy in consumedKeys)
                    {
                        if (thenBy.IsEntityAccess || (thenBy.PrevBy != null && thenBy.PrevBy.IsEntityAccess))
                            continue;
                        else
                        {
                            var inuse = false;
                            // Stops at the first forward-path node whose name matches; an
                            // unmatched entry is appended.
                            foreach (var b in tmpPath)
                                if (b.Name == thenBy.Name)
                                {
                                    inuse = true;
                                    break;
                                }
                            if (!inuse)
                            {
                                thenBy.CurrDir = Sorter.CurrDir;
                                SortNode appended;
                                thenBy.Node.Append<EventLog>(ref seqs, Sorter.Ascending, out appended, out suc);
                                if (!suc)
                                    return null;
                            }
                        }
                    }
                }
                Expression<Func<EventLog, bool>> pred;
                Func<EventLog, bool> seqPred = null;
                Func<EventLog, bool> totalPred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLog), "d");
                    para = curr_lambda_para;
                }
                // A false suc here stops the call before any Where is added.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out seqPred, out suc );
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        var combPred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para); pred = combPred;
                        totalPred = d => seqPred(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        seqPred = _currFilter0;
                    }
                }
                // The Where is added after all ordering, so the result stays ordered by the keys
                // set above.
                if (pred != null)
                {
                    if (seqs is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)seqs).Where(pred);
                    else
                        seqs = seqs.Where(totalPred != null? totalPred : seqPred);
                }
                return seqs;
            }
        }

        /// <summary>
        /// CallTrackID-ordered provider following the same order of steps.
        /// </summary>
        public class QueryFromCallTrackID : EventLogRepoBase.QueryProvider
        {
            public QueryFromCallTrackID ( string[] keys )
            {
                _keys = keys;
            }
            /// <summary>
            /// Builds an independent provider object but shares p and the keys array with this one.
            /// </summary>
            public override QueryGenerator CreateCopy ()
            {
                return new QueryFromCallTrackID (_keys)
                {
                    p = this.p,
                    _keys = this._keys
                };
            }
            /// <summary>
            /// Primary ordering by CallTrackID; other steps match the sibling providers.
            /// </summary>
            public override IEnumerable<EventLog> GenQuery(CallContext cntx, EventLog lastItem, out bool suc)
            {
                IEnumerable <EventLog> seqs;
                suc = true;

                if (Sorter.Ascending)
                    if (Source is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)Source).OrderBy(d => d.CallTrackID);
                    else
                        seqs = Source.OrderBy(d => d.CallTrackID);
                else
                    if (Source is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)Source).OrderByDescending(d => d.CallTrackID);
                    else
                        seqs = Source.OrderByDescending(d => d.CallTrackID);
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<EventLog>(ref seqs, out suc);
                    if (!suc)
                        return null;
                }
                // No key-driven appends run when _keys is null or has zero length.
                if ((_keys != null) && (_keys.Length > 0))
                {
                    var consumedKeys = Sorter.ThenBys.Where( d => _keys.Contains(d.Name) );
                    var tmpPath = Sorter.ForwardPath;

                    foreach (var thenBy in consumedKeys)
                    {
                        if (thenBy.IsEntityAccess || (thenBy.PrevBy != null && thenBy.PrevBy.IsEntityAccess))
                            continue;
                        else
                        {
                            var inuse = false;
                            foreach (var b in tmpPath)
                                if (b.Name == thenBy.Name)
                                {
                                    inuse = true;
                                    break;
                                }
                            if (!inuse)
                            {
                                // Keeps the appended node's stored direction in step with the
                                // sorter's current one.
                                thenBy.CurrDir = Sorter.CurrDir;
                                SortNode appended;
                                thenBy.Node.Append<EventLog>(ref seqs, Sorter.Ascending, out appended, out suc);
                                if (!suc)
                                    return null;
                            }
                        }
                    }
                }
                Expression<Func<EventLog, bool>> pred;
                Func<EventLog, bool> seqPred = null;
                Func<EventLog, bool> totalPred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    // The parameter is made once and then reused on later calls without a current
                    // filter.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLog), "d");
                    para = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out seqPred, out suc );
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // When a generated condition and the current filter both exist, they are
                        // merged into one lambda; the delegate version is built on the next line.
                        var combPred = Expression.Lambda<Func<EventLog, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para); pred = combPred;
                        totalPred = d => seqPred(d) && _currFilter0(d);
                    }
                    else
                    {
                        // The filter's delegate form is stored in seqPred so that the in-memory
                        // Where below still has a delegate to use.
                        pred = _currFilter;
                        seqPred = _currFilter0;
                    }
                }
                if (pred != null)
                {
                    if (seqs is IQueryable<EventLog>)
                        seqs = ((IQueryable<EventLog>)seqs).Where(pred);
                    else
                        seqs = seqs.Where(totalPred != null? totalPred : seqPred);
                }
                // Null only on failure; otherwise a deferred, ordered and possibly filtered
                // sequence.
                return seqs;
            }
        }

        public partial class QueryFromPageUrl : EventLogRepoBase.QueryProvider
        {
            /// <summary>
            /// Keeps the given keys; this part defines no ordering of its own.
            /// </summary>
            public QueryFromPageUrl ( string[] keys )
            {
                _keys = keys;
            }
            /// <summary>
            /// Copies p and shares the _keys array with the new PageUrl provider.
            /// </summary>
            public override QueryGenerator CreateCopy ()
            {
                return new QueryFromPageUrl (_keys)
                {
                    p = this.p,
                    _keys = this._keys
                };
            }
        }
        #endregion QueryProvider Group
    }
}
