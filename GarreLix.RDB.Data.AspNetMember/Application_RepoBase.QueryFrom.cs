/*
 * Supplies three ordering strategies for pages of Application_ rows, ordered first by ID, by Name
 * or by DisplayName. Each GenQuery sorts Source in the direction given by Sorter.Ascending,
 * applies the current secondary ordering and any extra key orderings, then filters to the rows
 * after lastItem with the predicate GenSeqPredicates builds, joined by AND to the filter InitQuery
 * prepared. When Source is an IQueryable, the expression-tree overloads keep the query composable
 * for the provider behind it; otherwise the compiled delegates filter in memory. A failing step
 * sets suc to false and returns null rather than a partial query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class Application_RepoBase
    {
        #region query provider for each property

        /// <summary>
        /// Orders by ID. The other two providers here follow the same steps and differ only in the
        /// primary sort key.
        /// </summary>
        public class QueryFromID : QueryProvider
        {
            /// <summary>
            /// keys names the sort tokens that may be appended after the primary ordering. A null
            /// or empty array appends none.
            /// </summary>
            public QueryFromID(string[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// The copy shares the same keys array instance and takes over p. Source, the current
            /// filter and the cached lambda parameter start empty on the copy, so it needs its own
            /// Source and InitQuery before GenQuery.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromID provider = new QueryFromID(_keys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<Application_> GenQuery(CallContext cntx, Application_ lastItem, out bool suc)
            {
                IEnumerable<Application_> Qurey;

                suc = true;

                if (Sorter.Ascending)
                {
                    // Testing for IQueryable picks the Queryable overloads, which keep an
                    // expression tree a query provider can translate. A plain IEnumerable is
                    // sorted in memory.
                    if (Source is IQueryable<Application_>)
                        Qurey = (Source as IQueryable<Application_>).OrderBy(d => d.ID);
                    else
                        Qurey = Source.OrderBy(d => d.ID);
                }
                else
                {
                    if (Source is IQueryable<Application_>)
                        Qurey = (Source as IQueryable<Application_>).OrderByDescending(d => d.ID);
                    else
                        Qurey = Source.OrderByDescending(d => d.ID);
                }
                // The current ThenBy node rewrites the ordered query in place through ref. A
                // failure there aborts the whole query with suc false.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // Appends tie-breaking orderings for the requested keys. For example, with keys
                // {"Name","ID"} and a ForwardPath token named "Name", only the ID token is
                // appended.
                if (_keys != null && _keys.Length > 0)
                {
                    var q = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] path_ = Sorter.ForwardPath;
                    foreach (SortToken s in q)
                    {
                        // Tokens that are entity accesses, or that follow one, are skipped here
                        // and contribute no ordering.
                        if (s.IsEntityAccess || (s.PrevBy != null && s.PrevBy.IsEntityAccess))
                            continue;
                        bool bFound = false;
                        // A key already named in Sorter.ForwardPath is not appended a second time.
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
                            // Each appended key takes the primary direction, so all extra keys
                            // sort the same way as ID.
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<Application_, bool>> pred = null;
                Func<Application_, bool> pred0 = null;
                Func<Application_, bool> refpred = null;
                ParameterExpression para;
                // Reusing the filter's own parameter lets its body and the sequence predicate
                // share one ParameterExpression when they are joined. With no filter, the
                // parameter is cached on the instance so GenSeqPredicates can find its cached
                // entry, which matches only on the same parameter object.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Application_), "d");
                    para = curr_lambda_para;
                }
                // With no lastItem, pred and pred0 come back null and only the filter, if any,
                // restricts the rows.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                // The two conditions are joined with AndAlso on their bodies under the shared
                // parameter. A matching delegate pair is built for the in-memory path.
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Application_, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        // With no sequence predicate the filter stands alone, and refpred stays
                        // null so the Where below falls back to pred0.
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                if (pred != null)
                {
                    // Qurey can still be an IQueryable after ordering and ThenBy updates, and only
                    // then does the expression tree go to Where. Otherwise a compiled delegate is
                    // used.
                    if (Qurey is IQueryable<Application_>)
                        Qurey = (Qurey as IQueryable<Application_>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Orders by Name. Paging, key appending and filtering follow the same steps as the ID
        /// provider.
        /// </summary>
        public class QueryFromName : QueryProvider
        {
            public QueryFromName(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                QueryFromName provider = new QueryFromName(_keys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<Application_> GenQuery(CallContext cntx, Application_ lastItem, out bool suc)
            {
                IEnumerable<Application_> Qurey;

                suc = true;

                if (Sorter.Ascending)
                {
                    // In memory, Comparer<string>.Default places null Names before any string when
                    // ascending and after them when descending.
                    if (Source is IQueryable<Application_>)
                        Qurey = (Source as IQueryable<Application_>).OrderBy(d => d.Name);
                    else
                        Qurey = Source.OrderBy(d => d.Name);
                }
                else
                {
                    if (Source is IQueryable<Application_>)
                        Qurey = (Source as IQueryable<Application_>).OrderByDescending(d => d.Name);
                    else
                        Qurey = Source.OrderByDescending(d => d.Name);
                }
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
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
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<Application_, bool>> pred = null;
                Func<Application_, bool> pred0 = null;
                Func<Application_, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Application_), "d");
                    para = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Application_, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                if (pred != null)
                {
                    if (Qurey is IQueryable<Application_>)
                        Qurey = (Qurey as IQueryable<Application_>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Orders by DisplayName. Paging, key appending and filtering follow the same steps as the
        /// ID provider.
        /// </summary>
        public class QueryFromDisplayName : QueryProvider
        {
            public QueryFromDisplayName(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                QueryFromDisplayName provider = new QueryFromDisplayName(_keys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<Application_> GenQuery(CallContext cntx, Application_ lastItem, out bool suc)
            {
                IEnumerable<Application_> Qurey;

                suc = true;

                if (Sorter.Ascending)
                {
                    // DisplayName is optional, so rows with a null value group at one end. In
                    // memory that is the start when ascending; for an IQueryable the backing
                    // provider decides.
                    if (Source is IQueryable<Application_>)
                        Qurey = (Source as IQueryable<Application_>).OrderBy(d => d.DisplayName);
                    else
                        Qurey = Source.OrderBy(d => d.DisplayName);
                }
                else
                {
                    if (Source is IQueryable<Application_>)
                        Qurey = (Source as IQueryable<Application_>).OrderByDescending(d => d.DisplayName);
                    else
                        Qurey = Source.OrderByDescending(d => d.DisplayName);
                }
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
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
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<Application_, bool>> pred = null;
                Func<Application_, bool> pred0 = null;
                Func<Application_, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Application_), "d");
                    para = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Application_, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                if (pred != null)
                {
                    if (Qurey is IQueryable<Application_>)
                        Qurey = (Qurey as IQueryable<Application_>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        #endregion query properties
    }
}
