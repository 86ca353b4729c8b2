/*
 * Builds the LINQ query for one page of UsersInRole rows. There is one provider class per way the
 * rows can be sorted: by RoleID, by UserID, or through the RoleRef or UserRef reference. Each
 * GenQuery starts from Source and applies the primary ordering, then any then-by or key orderings
 * from Sorter. It then asks GenSeqPredicates for a predicate built from lastItem and the key
 * names, ANDs that with the current filter, and returns the composed query. Each step keeps the
 * expression-tree form while the sequence is an IQueryable and uses compiled delegates otherwise;
 * a failure reported through suc makes GenQuery return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class UsersInRoleRepoBase
    {
        #region query provider for each property

        /// <summary>
        /// Orders by RoleID. The constructor's key names are used twice: to append key orderings
        /// after the primary one, and as the key list handed to GenSeqPredicates.
        /// </summary>
        public class QueryFromRoleID : QueryProvider
        {
            /// <summary>
            /// keys may be null or empty; GenQuery then appends no key orderings and passes the
            /// same value on to GenSeqPredicates.
            /// </summary>
            public QueryFromRoleID(string[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// The copy shares the same key array instance rather than a clone, and of this
            /// provider's own state only p is carried over by this method.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromRoleID provider = new QueryFromRoleID(_keys);
                provider.p = this.p;
                return provider;
            }

            /// <summary>
            /// suc starts true and is overwritten by each sort-node and predicate step; the first
            /// step that reports false ends the method with a null result.
            /// </summary>
            override public IEnumerable<UsersInRole> GenQuery(CallContext cntx, UsersInRole lastItem, out bool suc)
            {
                IEnumerable<UsersInRole> Qurey;

                suc = true;

                // The IQueryable check matters: Queryable.OrderBy keeps the lambda as an
                // expression tree that a query provider can translate, while the Enumerable
                // overload compiles it to a delegate that runs in memory.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<UsersInRole>)
                        Qurey = (Source as IQueryable<UsersInRole>).OrderBy(d => d.RoleID);
                    else
                        Qurey = Source.OrderBy(d => d.RoleID);
                }
                else
                {
                    if (Source is IQueryable<UsersInRole>)
                        Qurey = (Source as IQueryable<UsersInRole>).OrderByDescending(d => d.RoleID);
                    else
                        Qurey = Source.OrderByDescending(d => d.RoleID);
                }
                // A then-by chosen after the primary field rewrites the query through its own node
                // before any key orderings are added.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // Each then-by token whose name is in _keys is appended as a further ordering.
                // Tokens that are an entity access, or directly follow one, are skipped, and so
                // are names already on the forward sort path, so no column on that path is ordered
                // twice.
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
                            // The key token takes the sorter's current direction, and Append gets
                            // the same Ascending flag, so the key ordering runs the same way as
                            // the primary one.
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<UsersInRole, bool>> pred = null;
                Func<UsersInRole, bool> pred0 = null;
                Func<UsersInRole, bool> refpred = null;
                ParameterExpression para;
                // The new predicate must use the same ParameterExpression as the current filter;
                // otherwise their bodies could not be joined with AndAlso into one lambda. Without
                // a filter, one parameter is cached in curr_lambda_para and reused on later calls.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UsersInRole), "d");
                    para = curr_lambda_para;
                }
                // pred and pred0 are used as a pair: pred for IQueryable sequences and pred0
                // otherwise. A null pred means this step adds no condition.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                // With both a sequence predicate and a filter, both forms are combined: the trees
                // by AndAlso over the shared parameter, the delegates through refpred. With only a
                // filter, the filter's own pair takes their place.
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<UsersInRole, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        // refpred captures the local pred0, which is not reassigned later, so it
                        // runs the sequence delegate first and the filter delegate only when that
                        // passes.
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // Expression trees go to Queryable.Where. An in-memory sequence uses refpred when
                // both conditions exist and pred0 otherwise; for example, no filter and a non-null
                // pred gives Where(pred0).
                if (pred != null)
                {
                    if (Qurey is IQueryable<UsersInRole>)
                        Qurey = (Qurey as IQueryable<UsersInRole>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Differs from QueryFromRoleID only in the ordered property, UserID; the then-by, key,
        /// parameter and predicate steps match it line for line.
        /// </summary>
        public class QueryFromUserID : QueryProvider
        {
            public QueryFromUserID(string[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// As with the RoleID copy, the key array is shared and p is carried over.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromUserID provider = new QueryFromUserID(_keys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<UsersInRole> GenQuery(CallContext cntx, UsersInRole lastItem, out bool suc)
            {
                IEnumerable<UsersInRole> Qurey;

                suc = true;

                // Same IQueryable versus in-memory choice as above, so a database-backed Source
                // keeps the ordering translatable.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<UsersInRole>)
                        Qurey = (Source as IQueryable<UsersInRole>).OrderBy(d => d.UserID);
                    else
                        Qurey = Source.OrderBy(d => d.UserID);
                }
                else
                {
                    if (Source is IQueryable<UsersInRole>)
                        Qurey = (Source as IQueryable<UsersInRole>).OrderByDescending(d => d.UserID);
                    else
                        Qurey = Source.OrderByDescending(d => d.UserID);
                }
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // Key orderings are appended under the same rules as in the RoleID provider: named
                // in _keys, not through an entity access, and not already on the forward path.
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
                Expression<Func<UsersInRole, bool>> pred = null;
                Func<UsersInRole, bool> pred0 = null;
                Func<UsersInRole, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UsersInRole), "d");
                    para = curr_lambda_para;
                }
                // GenSeqPredicates gets the string key names directly, unlike the reference
                // providers, which first extract names from tokens.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<UsersInRole, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // A null pred, with no filter set, leaves the ordered query unfiltered.
                if (pred != null)
                {
                    if (Qurey is IQueryable<UsersInRole>)
                        Qurey = (Qurey as IQueryable<UsersInRole>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Sorts UsersInRole rows through the RoleRef reference. The ordering comes from
        /// Sorter.Node instead of a fixed property, and the keys arrive as SortToken objects rather
        /// than names.
        /// </summary>
        public class QueryFromRoleRef : QueryProvider
        {
            /// <summary>
            /// The two set identifiers are fixed strings; only the reference providers in this file
            /// override them.
            /// </summary>
            public override string SetTypeID
            {
                get
                {
                    return "RoleSetDS";
                }
            }
            public override string ParentSetTypeID
            {
                get
                {
                    return "UsersInRoleSetDS";
                }
            }

            /// <summary>
            /// Keys are kept as tokens, and GenQuery reads their names for GenSeqPredicates.
            /// </summary>
            public QueryFromRoleRef(SortToken[] keys)
            {
                _skeys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                QueryFromRoleRef provider = new QueryFromRoleRef(_skeys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<UsersInRole> GenQuery(CallContext cntx, UsersInRole lastItem, out bool suc)
            {
                IEnumerable<UsersInRole> Qurey;

                suc = true;
                // An identity projection: the rows stay unchanged and no ordering is applied here,
                // because the reference's sort node adds it next.
                if (Source is IQueryable<UsersInRole>)
                    Qurey = (Source as IQueryable<UsersInRole>).Select(d => d);
                else
                    Qurey = Source.Select(d => d);
                SortNode node;
                // Append reports the node it attached through node. When that node has a current
                // then-by, that then-by updates the query before the key tokens are added.
                Sorter.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                if (!suc)
                    return null;
                if (node != null && node.CurrThenBy != null)
                {
                    node.CurrThenBy.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // Unlike the property providers, every key token is appended in array order,
                // without checking the forward path or entity access.
                if (_skeys != null && _skeys.Length > 0)
                {
                    foreach (SortToken s in _skeys)
                    {
                        s.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                        if (!suc)
                            return null;
                    }
                }
                Expression<Func<UsersInRole, bool>> pred = null;
                Func<UsersInRole, bool> pred0 = null;
                Func<UsersInRole, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UsersInRole), "d");
                    para = curr_lambda_para;
                }
                // GenSeqPredicates takes names, so the token names are copied into a string array
                // in the same order as _skeys.
                List<string> keysname = new List<string>();
                foreach (SortToken sk_ in _skeys)
                    keysname.Add(sk_.Name);
                GenSeqPredicates(cntx, lastItem, keysname.ToArray(), para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                // Filter combination and the final Where follow the same rules as in
                // QueryFromRoleID.
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<UsersInRole, bool>>(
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
                    if (Qurey is IQueryable<UsersInRole>)
                        Qurey = (Qurey as IQueryable<UsersInRole>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Same steps as QueryFromRoleRef, but ordered through the UserRef reference and reporting
        /// UserSetDS as its set identifier.
        /// </summary>
        public class QueryFromUserRef : QueryProvider
        {
            public override string SetTypeID
            {
                get
                {
                    return "UserSetDS";
                }
            }
            public override string ParentSetTypeID
            {
                get
                {
                    return "UsersInRoleSetDS";
                }
            }

            public QueryFromUserRef(SortToken[] keys)
            {
                _skeys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                QueryFromUserRef provider = new QueryFromUserRef(_skeys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<UsersInRole> GenQuery(CallContext cntx, UsersInRole lastItem, out bool suc)
            {
                IEnumerable<UsersInRole> Qurey;

                suc = true;
                if (Source is IQueryable<UsersInRole>)
                    Qurey = (Source as IQueryable<UsersInRole>).Select(d => d);
                else
                    Qurey = Source.Select(d => d);
                SortNode node;
                // The reference's node supplies the primary ordering; its current then-by, if any,
                // is applied right after.
                Sorter.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                if (!suc)
                    return null;
                if (node != null && node.CurrThenBy != null)
                {
                    node.CurrThenBy.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                if (_skeys != null && _skeys.Length > 0)
                {
                    foreach (SortToken s in _skeys)
                    {
                        s.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                        if (!suc)
                            return null;
                    }
                }
                Expression<Func<UsersInRole, bool>> pred = null;
                Func<UsersInRole, bool> pred0 = null;
                Func<UsersInRole, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UsersInRole), "d");
                    para = curr_lambda_para;
                }
                List<string> keysname = new List<string>();
                foreach (SortToken sk_ in _skeys)
                    keysname.Add(sk_.Name);
                // The predicate is built from the key-token names, in the same order as the
                // orderings appended above.
                GenSeqPredicates(cntx, lastItem, keysname.ToArray(), para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<UsersInRole, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // Expression form for IQueryable sequences; for in-memory lists, refpred when a
                // filter was combined, otherwise pred0.
                if (pred != null)
                {
                    if (Qurey is IQueryable<UsersInRole>)
                        Qurey = (Qurey as IQueryable<UsersInRole>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        #endregion query properties
    }
}
