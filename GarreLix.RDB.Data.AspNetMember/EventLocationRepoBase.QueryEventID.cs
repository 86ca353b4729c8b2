/*
 * Builds the LINQ query for one page of event locations, with one provider class per sortable
 * column and one for the related event log. The column providers order Source by their own column,
 * while the event-log provider leaves the first ordering to its sort node chain. Each provider
 * then appends the user's next sort steps through the sort nodes, adds key columns as final
 * tie-breakers, and filters with the seek predicate from GenSeqPredicates joined with the compiled
 * current filter. Queryable sources keep expression trees so ordering and filter stay
 * translatable, and other sources are ordered and filtered in memory with compiled delegates. The
 * providers depend on base state: Source, Sorter, the keys, the current filter set by InitQuery,
 * and a lambda parameter kept across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    public partial class EventLocationRepoBase
    {
        #region query provider for each property

        /// <summary>
        /// Provider whose primary order is EventID.
        /// </summary>
        public class QueryFromEventID : QueryProvider
        {
            /// <summary>
            /// Stores the tie-breaker column names without copying the array. The same names are
            /// later handed to GenSeqPredicates, so the columns that order ties and the columns
            /// compared against lastItem come from one list.
            /// </summary>
            public QueryFromEventID(string[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// The copy gets only p and _keys. Source, the current filter and curr_lambda_para
            /// start at their defaults on the new instance, so the caller has to set Source and run
            /// InitQuery on the copy before GenQuery. The _keys array is shared, not cloned.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromEventID provider = new QueryFromEventID(_keys);
                provider.p = this.p;
                // The constructor already sets _keys; this repeat is harmless. p is copied so the
                // copy builds its lambdas on the same parameter.
                provider._keys = this._keys;
                return provider;
            }

            /// <summary>
            /// Pipeline: primary order, then the chosen next sorts, then key tie-breakers, then the
            /// seek and current filters. Order steps must come before Where, because ThenBy needs
            /// an ordered source.
            /// </summary>
            override public IEnumerable<EventLocation> GenQuery(CallContext cntx, EventLocation lastItem, out bool suc)
            {
                // Each LINQ operator returns a new query object and does not change its input.
                // Qurey is therefore reassigned at every step, and it is passed by ref to the sort
                // nodes, which replace it in turn.
                IEnumerable<EventLocation> Qurey;

                // suc starts true so that a call with no chosen secondary sort, no keys and no
                // lastItem still reports success. Each later step overwrites it with its own
                // result.
                suc = true;

                // Sorter.Ascending picks the operator for the primary column. A descending lead
                // makes this OrderByDescending(d => d.EventID), and the tie-breakers appended
                // below follow that same choice.
                if (Sorter.Ascending)
                {
                    // IQueryable is checked first so that the order becomes an expression the
                    // store can translate. Otherwise it runs in memory.
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderBy(d => d.EventID);
                    else
                        Qurey = Source.OrderBy(d => d.EventID);
                }
                else
                {
                    // The descending branch splits the same way as the ascending one. A queryable
                    // source stays an IQueryable so the ordering remains an expression, and
                    // anything else is sorted in memory with the lambda compiled.
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderByDescending(d => d.EventID);
                    else
                        Qurey = Source.OrderByDescending(d => d.EventID);
                }
                // CurrThenBy is the step the user chose after the lead. When there is none, only
                // the key tie-breakers below follow the primary order.
                if (Sorter.CurrThenBy != null)
                {
                    // Appends the user's chosen secondary sorts as ThenBy calls on the ordered
                    // query.
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    // Returning null here stops a half-built ordering from being filtered and
                    // handed back. suc already holds false for the caller.
                    if (!suc)
                        return null;
                }
                // Adds key columns not already in the sort path as final tie-breakers. This gives
                // a total order, so "after lastItem" seeks neither skip nor repeat rows.
                if (_keys != null && _keys.Length > 0)
                {
                    // The candidates keep the order in which Sorter.ThenBys lists them, not the
                    // order of _keys, because Where preserves source order.
                    var q = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] path_ = Sorter.ForwardPath;
                    foreach (SortToken s in q)
                    {
                        if (s.IsEntityAccess || (s.PrevBy != null && s.PrevBy.IsEntityAccess))
                            continue;
                        bool bFound = false;
                        // A linear scan by name over the chain. For example, with a chain of
                        // ClassName_ then EventID and the key EventID, the match is found and
                        // EventID is not appended a second time.
                        foreach (SortToken p in path_)
                        {
                            if (p.Name == s.Name)
                            {
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            // The key token takes the lead's direction before it is appended.
                            // After a descending lead, EventID is therefore appended as a
                            // descending ThenBy as well.
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            // Sorter.Ascending is passed as the direction, so it overrides the
                            // node's own setting. The returned node n is not needed afterwards.
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                // pred is the expression form used on queryables, and pred0 is its compiled
                // delegate for in-memory sequences. refpred gets a value only when both a seek
                // predicate and a current filter exist.
                Expression<Func<EventLocation, bool>> pred = null;
                Func<EventLocation, bool> pred0 = null;
                Func<EventLocation, bool> refpred = null;
                ParameterExpression para;
                // The seek predicate must use the same parameter as _currFilter so that their
                // bodies can be joined by AndAlso.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    // curr_lambda_para is created once per provider instance and kept. Passing the
                    // same parameter on every call lets GenSeqPredicates reuse its cached entry,
                    // because that entry is used only when its stored parameter matches.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLocation), "d");
                    para = curr_lambda_para;
                }
                // The same _keys that decided the tie-breakers name the columns compared against
                // lastItem, so the ordering and the seek stay aligned.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                // The seek predicate and the current filter are merged only when InitQuery
                // produced a filter. Otherwise pred and pred0 stay exactly as GenSeqPredicates
                // returned them.
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // For queryables the joined expression tree is used. For in-memory sources
                        // the two compiled delegates are combined in refpred instead.
                        pred = Expression.Lambda<Func<EventLocation, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        // The delegate captures the local pred0 and the field _currFilter0, and
                        // reads them when each item is tested. Because && short-circuits, the
                        // filter runs only on items that pass the seek test.
                        if ((refpred == null))
                            refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        // On the first page pred is null, so the current filter is used on its
                        // own, in both its expression form and its compiled form.
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }

                }
                // With no last item and no filter, the ordered query is returned unfiltered.
                if(pred != null)
                {
                    // The test is on Qurey, not on Source. An ordered queryable is still an
                    // IQueryable, so the expression pred goes to the store, while an in-memory
                    // sequence gets a delegate.
                    if (Qurey is IQueryable<EventLocation>)
                        Qurey = (Qurey as IQueryable<EventLocation>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                // The result is lazy: Source is not read until the caller enumerates it.
                return Qurey;
            }
        }

        /// <summary>
        /// Provider whose primary order is ClassName_, with EventID as the tie-breaker key. Same
        /// pipeline as QueryFromEventID.
        /// </summary>
        public class QueryFromClassName_ : QueryProvider
        {
            /// <summary>
            /// The array is kept as given. GetSortOptions passes a single "EventID" here, so that
            /// is the only name the tie-breaker loop looks for.
            /// </summary>
            public QueryFromClassName_(string[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// The copy shares p and the key array with this provider. It has no Source or filter
            /// until the caller sets them.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromClassName_ provider = new QueryFromClassName_(_keys);
                provider.p = this.p;
                provider._keys = this._keys;
                return provider;
            }

            override public IEnumerable<EventLocation> GenQuery(CallContext cntx, EventLocation lastItem, out bool suc)
            {
                IEnumerable<EventLocation> Qurey;

                suc = true;

                // Sorter.Ascending comes from the token's chosen direction and controls only this
                // first ordering step.
                if (Sorter.Ascending)
                {
                    // For example, ascending rows with ClassName_ values "B", "A", "A" come out as
                    // A, A, B. The two A rows are then ordered by whatever ThenBy steps are
                    // appended below.
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderBy(d => d.ClassName_);
                    else
                        Qurey = Source.OrderBy(d => d.ClassName_);
                }
                else
                {
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderByDescending(d => d.ClassName_);
                    else
                        Qurey = Source.OrderByDescending(d => d.ClassName_);
                }
                if (Sorter.CurrThenBy != null)
                {
                    // UpdateQuery appends the chosen node and then recurses into each node picked
                    // after it. A whole chain such as MethodName_ then FileName_ is therefore
                    // added here in one call.
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                if (_keys != null && _keys.Length > 0)
                {
                    // Only options whose names are in _keys are used, here EventID. It is skipped
                    // if the user already sorted by it.
                    var q = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] path_ = Sorter.ForwardPath;
                    foreach (SortToken s in q)
                    {
                        if (s.IsEntityAccess || (s.PrevBy != null && s.PrevBy.IsEntityAccess))
                            continue;
                        // bFound stays false when no step of the chain sorts by the key. For
                        // example, with a chain of ClassName_ then MethodName_, EventID is missing
                        // and is appended as the third ordering.
                        bool bFound = false;
                        foreach (SortToken p in path_)
                        {
                            if (p.Name == s.Name)
                            {
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            // Appending after the user's chain makes EventID the last and least
                            // significant sort, so it only decides ties left by the columns before
                            // it.
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<EventLocation, bool>> pred = null;
                Func<EventLocation, bool> pred0 = null;
                Func<EventLocation, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    // The parameter is created lazily and then reused. A provider without a filter
                    // therefore builds every seek predicate on this one parameter.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLocation), "d");
                    para = curr_lambda_para;
                }
                // GenSeqPredicates returns the parsed node, which is not needed here. Only pred
                // and pred0 are used.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // Both bodies already refer to para, so the joined lambda is valid without
                        // rebinding. A body built on a different parameter would fail when the
                        // lambda is compiled.
                        pred = Expression.Lambda<Func<EventLocation, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        if ((refpred == null))
                            refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        // pred0 must be set together with pred, because the in-memory branch below
                        // reads pred0 when refpred is null.
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }

                }
                // pred is null only when there is neither a seek predicate nor a current filter.
                if(pred != null)
                {
                    if (Qurey is IQueryable<EventLocation>)
                        Qurey = (Qurey as IQueryable<EventLocation>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Provider whose primary order is MethodName_, with EventID as the tie-breaker key. Same
        /// pipeline as QueryFromEventID.
        /// </summary>
        public class QueryFromMethodName_ : QueryProvider
        {
            /// <summary>
            /// As in the other column providers, the key array is stored by reference.
            /// </summary>
            public QueryFromMethodName_(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                QueryFromMethodName_ provider = new QueryFromMethodName_(_keys);
                provider.p = this.p;
                provider._keys = this._keys;
                return provider;
            }

            /// <summary>
            /// GenQuery reads Source, Sorter, _keys and the current filter fields. It writes
            /// curr_lambda_para the first time a parameter is needed without a filter.
            /// </summary>
            override public IEnumerable<EventLocation> GenQuery(CallContext cntx, EventLocation lastItem, out bool suc)
            {
                IEnumerable<EventLocation> Qurey;

                suc = true;

                if (Sorter.Ascending)
                {
                    // In memory, the default comparer of the property's type decides this order. A
                    // queryable source leaves the comparison to the store.
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderBy(d => d.MethodName_);
                    else
                        Qurey = Source.OrderBy(d => d.MethodName_);
                }
                else
                {
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderByDescending(d => d.MethodName_);
                    else
                        Qurey = Source.OrderByDescending(d => d.MethodName_);
                }
                // A failed secondary sort aborts with null, and the caller should check suc before
                // using the result.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                if (_keys != null && _keys.Length > 0)
                {
                    // Only key names that appear among the lead's ThenBy options can be appended.
                    // A key with no matching option adds no sort.
                    var q = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] path_ = Sorter.ForwardPath;
                    foreach (SortToken s in q)
                    {
                        if (s.IsEntityAccess || (s.PrevBy != null && s.PrevBy.IsEntityAccess))
                            continue;
                        bool bFound = false;
                        foreach (SortToken p in path_)
                        {
                            if (p.Name == s.Name)
                            {
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            // A tie-breaker follows the lead sorter's direction so that the seek
                            // comparison stays consistent with the ordering.
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<EventLocation, bool>> pred = null;
                Func<EventLocation, bool> pred0 = null;
                Func<EventLocation, bool> refpred = null;
                ParameterExpression para;
                // When a filter exists, its parameter wins over curr_lambda_para, so the seek
                // predicate is built on the filter's parameter.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLocation), "d");
                    para = curr_lambda_para;
                }
                // GenSeqPredicates caches by lastItem.EventID plus the predicate text. Paging
                // again after the same item on the same parameter reuses the compiled predicate.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<EventLocation, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        // refpred stays null unless both parts exist. This assignment is what lets
                        // the in-memory branch apply both conditions.
                        if ((refpred == null))
                            refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }

                }
                if(pred != null)
                {
                    if (Qurey is IQueryable<EventLocation>)
                        Qurey = (Qurey as IQueryable<EventLocation>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Provider whose primary order is FileName_, with EventID as the tie-breaker key. Null
        /// file names are ordered by the default string comparer of the underlying LINQ provider.
        /// </summary>
        public class QueryFromFileName_ : QueryProvider
        {
            /// <summary>
            /// GetSortOptions supplies { "EventID" } here, as for the other column providers.
            /// </summary>
            public QueryFromFileName_(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                QueryFromFileName_ provider = new QueryFromFileName_(_keys);
                provider.p = this.p;
                provider._keys = this._keys;
                return provider;
            }

            /// <summary>
            /// The steps are those of the other column providers. The difference lies in the nulls
            /// this column may hold.
            /// </summary>
            override public IEnumerable<EventLocation> GenQuery(CallContext cntx, EventLocation lastItem, out bool suc)
            {
                IEnumerable<EventLocation> Qurey;

                suc = true;

                if (Sorter.Ascending)
                {
                    // In memory the default comparer ranks null below any other value. Null file
                    // names therefore come first in ascending order and last in descending order.
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderBy(d => d.FileName_);
                    else
                        Qurey = Source.OrderBy(d => d.FileName_);
                }
                else
                {
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderByDescending(d => d.FileName_);
                    else
                        Qurey = Source.OrderByDescending(d => d.FileName_);
                }
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                if (_keys != null && _keys.Length > 0)
                {
                    // With EventID appended after FileName_, rows that share a file name, null
                    // included, still get a fixed order among themselves.
                    var q = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] path_ = Sorter.ForwardPath;
                    foreach (SortToken s in q)
                    {
                        if (s.IsEntityAccess || (s.PrevBy != null && s.PrevBy.IsEntityAccess))
                            continue;
                        bool bFound = false;
                        foreach (SortToken p in path_)
                        {
                            if (p.Name == s.Name)
                            {
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            // The token's direction is set before Append, so the token state
                            // matches the ThenBy actually added.
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<EventLocation, bool>> pred = null;
                Func<EventLocation, bool> pred0 = null;
                Func<EventLocation, bool> refpred = null;
                ParameterExpression para;
                // A filter's parameter takes precedence, so the seek body and the filter body can
                // be combined below.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLocation), "d");
                    para = curr_lambda_para;
                }
                // When lastItem is null, pred stays null and only the current filter applies.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // For a queryable, the combined expression is sent as one predicate, so
                        // the store evaluates the seek and the filter together.
                        pred = Expression.Lambda<Func<EventLocation, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        if ((refpred == null))
                            refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }

                }
                // The final Where comes after all ordering steps, so the page filter does not
                // disturb the ThenBy chain built above.
                if(pred != null)
                {
                    if (Qurey is IQueryable<EventLocation>)
                        Qurey = (Qurey as IQueryable<EventLocation>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Provider whose primary order is FullInfo, with EventID as the tie-breaker key. Same
        /// pipeline as QueryFromEventID.
        /// </summary>
        public class QueryFromFullInfo : QueryProvider
        {
            /// <summary>
            /// GetSortOptions passes { "EventID" } for FullInfo, and the array is stored by
            /// reference.
            /// </summary>
            public QueryFromFullInfo(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                QueryFromFullInfo provider = new QueryFromFullInfo(_keys);
                provider.p = this.p;
                provider._keys = this._keys;
                return provider;
            }

            /// <summary>
            /// FullInfo can be null on an item, which GetEntityProperty handles when the seek text
            /// is built. The ordering code here treats it like any other column.
            /// </summary>
            override public IEnumerable<EventLocation> GenQuery(CallContext cntx, EventLocation lastItem, out bool suc)
            {
                IEnumerable<EventLocation> Qurey;

                suc = true;

                if (Sorter.Ascending)
                {
                    // On a queryable source, the store's own collation and null placement decide
                    // where FullInfo values fall. In memory, the default comparer decides.
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderBy(d => d.FullInfo);
                    else
                        Qurey = Source.OrderBy(d => d.FullInfo);
                }
                else
                {
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderByDescending(d => d.FullInfo);
                    else
                        Qurey = Source.OrderByDescending(d => d.FullInfo);
                }
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // A null or empty key array skips the whole tie-breaker step. Ties on FullInfo are
                // then not decided by any further key.
                if (_keys != null && _keys.Length > 0)
                {
                    var q = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] path_ = Sorter.ForwardPath;
                    foreach (SortToken s in q)
                    {
                        if (s.IsEntityAccess || (s.PrevBy != null && s.PrevBy.IsEntityAccess))
                            continue;
                        bool bFound = false;
                        foreach (SortToken p in path_)
                        {
                            if (p.Name == s.Name)
                            {
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            // CurrDir is changed on the token held by Sorter.ThenBys, and the
                            // change stays on that token after GenQuery returns.
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<EventLocation, bool>> pred = null;
                Func<EventLocation, bool> pred0 = null;
                Func<EventLocation, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLocation), "d");
                    para = curr_lambda_para;
                }
                // If building the seek predicate fails, no partial query is returned.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<EventLocation, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        if ((refpred == null))
                            refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }

                }
                // The query reaches the caller unfiltered only when there is no lastItem and no
                // current filter.
                if(pred != null)
                {
                    if (Qurey is IQueryable<EventLocation>)
                        Qurey = (Qurey as IQueryable<EventLocation>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Provider whose primary order is LineNumber, with EventID as the tie-breaker key. Same
        /// pipeline as QueryFromEventID.
        /// </summary>
        public class QueryFromLineNumber : QueryProvider
        {
            /// <summary>
            /// As for the other column providers, GetSortOptions supplies { "EventID" }.
            /// </summary>
            public QueryFromLineNumber(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                QueryFromLineNumber provider = new QueryFromLineNumber(_keys);
                provider.p = this.p;
                provider._keys = this._keys;
                return provider;
            }

            /// <summary>
            /// When LineNumber is null on the last item, GetEntityProperty reports it as a null
            /// literal for the seek text. The ordering here is unaffected.
            /// </summary>
            override public IEnumerable<EventLocation> GenQuery(CallContext cntx, EventLocation lastItem, out bool suc)
            {
                IEnumerable<EventLocation> Qurey;

                suc = true;

                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderBy(d => d.LineNumber);
                    else
                        Qurey = Source.OrderBy(d => d.LineNumber);
                }
                else
                {
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).OrderByDescending(d => d.LineNumber);
                    else
                        Qurey = Source.OrderByDescending(d => d.LineNumber);
                }
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // The key loop reads Sorter.ThenBys and Sorter.ForwardPath on each call, so
                // changes to the chain between calls are picked up.
                if (_keys != null && _keys.Length > 0)
                {
                    var q = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] path_ = Sorter.ForwardPath;
                    foreach (SortToken s in q)
                    {
                        if (s.IsEntityAccess || (s.PrevBy != null && s.PrevBy.IsEntityAccess))
                            continue;
                        bool bFound = false;
                        foreach (SortToken p in path_)
                        {
                            if (p.Name == s.Name)
                            {
                                bFound = true;
                                break;
                            }
                        }
                        if (!bFound)
                        {
                            // Because Sorter.CurrDir is copied first, the token and the appended
                            // ThenBy agree on direction. RepoSqlQuery sets the same direction when
                            // it writes this key to SQL.
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<EventLocation, bool>> pred = null;
                Func<EventLocation, bool> pred0 = null;
                Func<EventLocation, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLocation), "d");
                    para = curr_lambda_para;
                }
                // Only pred and pred0 are read back. A false suc ends the call before any filter
                // is applied.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<EventLocation, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        if ((refpred == null))
                            refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }

                }                
                // In-memory sources get the delegate form. With both a seek predicate and a
                // filter, Where(refpred) tests each item against both in turn.
                if(pred != null)
                {
                    if (Qurey is IQueryable<EventLocation>)
                        Qurey = (Qurey as IQueryable<EventLocation>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Provider that orders by properties of the related event log. Keys are sort tokens, so
        /// they can be appended as nodes directly.
        /// </summary>
        public class QueryFromEventLogRef : QueryProvider
        {
            /// <summary>
            /// The event-log set is reported as this provider's own set type and the event-location
            /// set as its parent. The column providers inherit the event-location set for both.
            /// </summary>
            public override string SetTypeID
            {
                get
                {
                    return "EventLogSetDS";
                }
            }
            public override string ParentSetTypeID
            {
                get
                {
                    return "EventLocationSetDS";
                }
            }

            /// <summary>
            /// Keys are stored as tokens in _skeys. RepoSqlQuery later derives _keys from their
            /// names when _keys is still null.
            /// </summary>
            public QueryFromEventLogRef(SortToken[] keys)
            {
                _skeys = keys;
            }

            /// <summary>
            /// The copy shares the token array and p with this provider. Nothing else is carried
            /// over.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromEventLogRef provider = new QueryFromEventLogRef(_skeys);
                provider.p = this.p;
                provider._skeys = this._skeys;
                return provider;
            }

            /// <summary>
            /// This provider has no column of its own. The order comes entirely from Sorter.Node,
            /// the EventLogRef navigation, followed by the key tokens.
            /// </summary>
            override public IEnumerable<EventLocation> GenQuery(CallContext cntx, EventLocation lastItem, out bool suc)
            {
                IEnumerable<EventLocation> Qurey;

                // Subset elements
                suc = true;
                // Select(d => d) only turns Source into a plain sequence, so the node's Append
                // below starts with OrderBy. Both branches are the same because direction is
                // applied later.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).Select(d => d);
                    else
                        Qurey = Source.Select(d => d);
                }
                else
                {
                    if (Source is IQueryable<EventLocation>)
                        Qurey = (Source as IQueryable<EventLocation>).Select(d => d);
                    else
                        Qurey = Source.Select(d => d);
                }
                // sorter (temp
                SortNode node;
                // The entity-ref node goes down to its chosen child and orders by that property.
                // node becomes the child node. If no child was chosen node stays null and only
                // the keys order the result.
                Sorter.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                // A failure inside the navigation chain ends the call here, before the child's
                // further steps or the keys are appended.
                if (!suc)
                    return null;
                // node is the child column inside the event log. Its CurrThenBy is the step chosen
                // after it, and UpdateQuery appends that step together with every step chosen
                // after it.
                if (node != null && node.CurrThenBy != null)
                {   // sorter (from child node
                    node.CurrThenBy.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                if (_skeys != null && _skeys.Length > 0)
                {
                    // Every key is appended in order. Unlike the property providers, keys already
                    // on the path are not skipped.
                    foreach (SortToken s in _skeys)
                    {   // sorter (from list keys one by one
                        // Each key is appended in the lead direction, which Sorter.Ascending
                        // passes in as an override of the token's own setting.
                        s.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                        if (!suc)
                            return null;
                    }
                }
                Expression<Func<EventLocation, bool>> pred = null;
                Func<EventLocation, bool> pred0 = null;
                Func<EventLocation, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLocation), "d");
                    para = curr_lambda_para;
                }
                List<string> keysname = new List<string>();
                // _skeys is iterated without a null check, so this provider must always be built
                // with keys, as GetSortOptions does.
                foreach (SortToken sk_ in _skeys)
                    keysname.Add(sk_.Name);
                // With the tokens GetSortOptions supplies, every name in keysname is "EventID", so
                // GenSeqPredicates receives only that key name.
                GenSeqPredicates(cntx, lastItem, keysname.ToArray(), para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                // From here on, the filter merge is the same as in the column providers.
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<EventLocation, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        if ((refpred == null))
                            refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }

                }
                if(pred != null)
                {
                    if (Qurey is IQueryable<EventLocation>)
                        Qurey = (Qurey as IQueryable<EventLocation>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                // The returned query is lazy, like the column providers' results. It is ordered
                // first by the event-log column and then by the keys.
                return Qurey;
            }
        }

        #endregion query properties
    }
}
