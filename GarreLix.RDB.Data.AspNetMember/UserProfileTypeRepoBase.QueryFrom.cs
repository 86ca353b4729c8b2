/*
 * Query provider that orders a UserProfileType source by ID and narrows it for paged reading.
 * GenQuery orders the source ascending or descending by ID and applies the current then-by node.
 * It then appends any requested sort keys that are not already on the forward path. Finally it
 * adds the seek predicate that positions the query after lastItem, combined with the filter that
 * InitQuery set. Each step keeps a queryable source queryable and uses compiled delegates
 * otherwise. Any failed step returns null with suc false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    public partial class UserProfileTypeRepoBase
    {
        #region query provider for each property

        public class QueryFromID : QueryProvider
        {
            /// <summary>
            /// keys are sort-key names used to pick extra then-bys and to build the seek predicate.
            /// </summary>
            public QueryFromID(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                // The copy shares p and the key array only; Source and the current filter are not
                // carried over.
                QueryFromID provider = new QueryFromID(_keys);
                provider.p = this.p;
                provider._keys = this._keys;
                return provider;
            }

            override public IEnumerable<UserProfileType> GenQuery(CallContext cntx, UserProfileType lastItem, out bool suc)
            {
                IEnumerable<UserProfileType> Qurey;

                suc = true;

                if (Sorter.Ascending)
                {
                    // Queryable.OrderBy keeps an IQueryable source translatable by its provider
                    // instead of ordering it in memory.
                    if (Source is IQueryable<UserProfileType>)
                        Qurey = (Source as IQueryable<UserProfileType>).OrderBy(d => d.ID);
                    else
                        Qurey = Source.OrderBy(d => d.ID);
                }
                else
                {
                    if (Source is IQueryable<UserProfileType>)
                        Qurey = (Source as IQueryable<UserProfileType>).OrderByDescending(d => d.ID);
                    else
                        Qurey = Source.OrderByDescending(d => d.ID);
                }
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                if (_keys != null && _keys.Length > 0)
                {
                    // Keys that are entity accesses or follow one are skipped, and so are keys
                    // already on ForwardPath; the rest are appended in the current direction.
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
                Expression<Func<UserProfileType, bool>> pred = null;
                Func<UserProfileType, bool> pred0 = null;
                Func<UserProfileType, bool> refpred = null;
                ParameterExpression para;
                // The seek predicate must use the filter's own parameter, because the two bodies
                // are joined with AndAlso under one lambda.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    // The parameter is kept per instance because the seek-predicate cache also
                    // compares the parameter and rebuilds on a mismatch.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UserProfileType), "d");
                    para = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<UserProfileType, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        // The in-memory counterpart of the combined expression, used when the
                        // query is not queryable.
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        // With no lastItem, only the filter applies.
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                if(pred != null)
                {
                    // Queryable sources take the expression; others take the combined delegate, or
                    // pred0 alone when there is nothing to combine.
                    if (Qurey is IQueryable<UserProfileType>)
                        Qurey = (Qurey as IQueryable<UserProfileType>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        #endregion query properties
    }
}
