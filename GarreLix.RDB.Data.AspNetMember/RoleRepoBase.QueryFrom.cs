/*
 * Builds the LINQ query that reads Role entities, with one nested provider class per way of
 * ordering. Five providers order by a single Role property, and two start from the sorter's own
 * node and a list of sort tokens. Each GenQuery takes the base class's Source and orders it in the
 * Sorter's direction, then lets sort nodes add further orderings. It then asks GenSeqPredicates
 * for a predicate built from lastItem and the key names, and ANDs it with the current filter if
 * there is one. IQueryable queries get expression trees and plain sequences get compiled
 * delegates; any step that clears suc makes GenQuery return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class RoleRepoBase
    {
        #region query provider for each property

        /// <summary>
        /// Orders Roles by ID first. _keys names the then-by tokens that may be appended after that
        /// ordering, and it is also the key list handed to GenSeqPredicates.
        /// </summary>
        public class QueryFromID : QueryProvider
        {
            /// <summary>
            /// The array is stored, not copied, so later changes the caller makes to it show
            /// through in this provider and in every copy made from it.
            /// </summary>
            public QueryFromID(string[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// Builds a new provider that shares this one's _keys array and p. Only those two are
            /// set here, so other state of this instance, such as _currFilter, is not copied by
            /// this method.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromID provider = new QueryFromID(_keys);
                provider.p = this.p;
                return provider;
            }

            /// <summary>
            /// Returns a deferred query, so nothing runs against Source here. suc starts true and
            /// each helper can clear it, after which the method returns null at once. A caller must
            /// check suc or null before using the result. lastItem is only passed on to
            /// GenSeqPredicates.
            /// </summary>
            override public IEnumerable<Role> GenQuery(CallContext cntx, Role lastItem, out bool suc)
            {
                IEnumerable<Role> Qurey;

                suc = true;

                // The primary ordering is on ID. The IQueryable branch passes an expression tree
                // that a query provider can translate, while the other branch sorts in memory with
                // a compiled delegate.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<Role>)
                        Qurey = (Source as IQueryable<Role>).OrderBy(d => d.ID);
                    else
                        Qurey = Source.OrderBy(d => d.ID);
                }
                else
                {
                    if (Source is IQueryable<Role>)
                        Qurey = (Source as IQueryable<Role>).OrderByDescending(d => d.ID);
                    else
                        Qurey = Source.OrderByDescending(d => d.ID);
                }
                // A then-by already current on the sorter is applied to the ordered query before
                // any key token below is appended.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // With null or empty _keys nothing is appended, and GenSeqPredicates still runs
                // with that same key list.
                if (_keys != null && _keys.Length > 0)
                {
                    // Only then-by tokens whose Name is in _keys take part. Example: _keys =
                    // {"RoleName", "ID"} with ThenBys named RoleName and DisplayName yields just
                    // the RoleName token.
                    var q = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] path_ = Sorter.ForwardPath;
                    foreach (SortToken s in q)
                    {
                        // A token that accesses an entity, or follows one that does, is never
                        // appended by this loop.
                        if (s.IsEntityAccess || (s.PrevBy != null && s.PrevBy.IsEntityAccess))
                            continue;
                        // The scan compares names only: a token whose name already appears in
                        // ForwardPath is skipped. In the example above, a ForwardPath holding a
                        // RoleName token leaves nothing to append.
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
                            // The token takes the sorter's current direction before its node
                            // appends it with Sorter.Ascending. A failed append ends the call with
                            // null.
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                // pred is the expression form used on IQueryable queries and pred0 the delegate
                // form used in memory. refpred is set only when pred0 has to be joined with the
                // filter delegate.
                Expression<Func<Role, bool>> pred = null;
                Func<Role, bool> pred0 = null;
                Func<Role, bool> refpred = null;
                ParameterExpression para;
                // GenSeqPredicates is given the filter's own parameter, so the body it builds and
                // _currFilter.Body can share one ParameterExpression when AndAlso puts both into
                // one lambda over para.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    // Without a filter, a parameter named d is created on first use and kept in
                    // curr_lambda_para, so later calls reuse the same one.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Role), "d");
                    para = curr_lambda_para;
                }
                // Builds the predicate from lastItem and the key names over para. A null pred is
                // handled below by using the filter alone, or no Where at all.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                // Example: with _currFilter d => d.ApplicationID == 3 and a generated pred, pred
                // becomes d => (generated body) && d.ApplicationID == 3, and refpred calls pred0
                // first, then _currFilter0 only when pred0 is true.
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Role, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        // The lambda captures the local pred0, which is not reassigned after this
                        // point, so it always calls the delegate returned by GenSeqPredicates.
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        // With no generated predicate, the filter alone is used in both its
                        // expression and delegate forms.
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // When there is neither a generated predicate nor a filter, the ordered query is
                // returned without a Where.
                if (pred != null)
                {
                    // Qurey is tested rather than Source because the sort-node calls above take it
                    // by ref and may have replaced it.
                    if (Qurey is IQueryable<Role>)
                        Qurey = (Qurey as IQueryable<Role>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Same steps as QueryFromID, with RoleName as the primary ordering. The key loop,
        /// predicate joining and null-on-failure rules match, so a change to the shared steps must
        /// be repeated in each of the five property providers.
        /// </summary>
        public class QueryFromRoleName : QueryProvider
        {
            /// <summary>
            /// Keeps the caller's array itself as _keys.
            /// </summary>
            public QueryFromRoleName(string[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// Copies only _keys and p into a new QueryFromRoleName.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromRoleName provider = new QueryFromRoleName(_keys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<Role> GenQuery(CallContext cntx, Role lastItem, out bool suc)
            {
                IEnumerable<Role> Qurey;

                suc = true;

                // Orders by RoleName, translated when Source is IQueryable and sorted in memory
                // otherwise.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<Role>)
                        Qurey = (Source as IQueryable<Role>).OrderBy(d => d.RoleName);
                    else
                        Qurey = Source.OrderBy(d => d.RoleName);
                }
                else
                {
                    if (Source is IQueryable<Role>)
                        Qurey = (Source as IQueryable<Role>).OrderByDescending(d => d.RoleName);
                    else
                        Qurey = Source.OrderByDescending(d => d.RoleName);
                }
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // Appends the then-by tokens named in _keys that are neither entity access nor
                // already on ForwardPath, each in the sorter's current direction.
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
                Expression<Func<Role, bool>> pred = null;
                Func<Role, bool> pred0 = null;
                Func<Role, bool> refpred = null;
                ParameterExpression para;
                // The parameter comes from _currFilter when there is one, so its body can be
                // joined with the generated predicate.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Role), "d");
                    para = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Role, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // IQueryable queries get the expression predicate. In-memory queries get refpred,
                // or pred0 when there was nothing to join.
                if (pred != null)
                {
                    if (Qurey is IQueryable<Role>)
                        Qurey = (Qurey as IQueryable<Role>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Same steps as QueryFromID, with DisplayName as the primary ordering.
        /// </summary>
        public class QueryFromDisplayName : QueryProvider
        {
            public QueryFromDisplayName(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                // The copy shares the _keys array and p with this provider.
                QueryFromDisplayName provider = new QueryFromDisplayName(_keys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<Role> GenQuery(CallContext cntx, Role lastItem, out bool suc)
            {
                IEnumerable<Role> Qurey;

                suc = true;

                // Orders by DisplayName, ascending or descending according to Sorter.Ascending.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<Role>)
                        Qurey = (Source as IQueryable<Role>).OrderBy(d => d.DisplayName);
                    else
                        Qurey = Source.OrderBy(d => d.DisplayName);
                }
                else
                {
                    if (Source is IQueryable<Role>)
                        Qurey = (Source as IQueryable<Role>).OrderByDescending(d => d.DisplayName);
                    else
                        Qurey = Source.OrderByDescending(d => d.DisplayName);
                }
                // If the then-by update fails, the call ends with null and suc false.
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
                Expression<Func<Role, bool>> pred = null;
                Func<Role, bool> pred0 = null;
                Func<Role, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Role), "d");
                    para = curr_lambda_para;
                }
                // Gets both predicate forms, built from lastItem and _keys over para.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Role, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // Without either a generated predicate or a filter, the query keeps only its
                // ordering.
                if (pred != null)
                {
                    if (Qurey is IQueryable<Role>)
                        Qurey = (Qurey as IQueryable<Role>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Same steps as QueryFromID, with ApplicationID as the primary ordering.
        /// </summary>
        public class QueryFromApplicationID : QueryProvider
        {
            public QueryFromApplicationID(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                // The copy shares the _keys array and p with this provider.
                QueryFromApplicationID provider = new QueryFromApplicationID(_keys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<Role> GenQuery(CallContext cntx, Role lastItem, out bool suc)
            {
                IEnumerable<Role> Qurey;

                suc = true;

                // Orders by ApplicationID in the sorter's direction.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<Role>)
                        Qurey = (Source as IQueryable<Role>).OrderBy(d => d.ApplicationID);
                    else
                        Qurey = Source.OrderBy(d => d.ApplicationID);
                }
                else
                {
                    if (Source is IQueryable<Role>)
                        Qurey = (Source as IQueryable<Role>).OrderByDescending(d => d.ApplicationID);
                    else
                        Qurey = Source.OrderByDescending(d => d.ApplicationID);
                }
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // The key loop skips entity-access tokens and names already on ForwardPath,
                // exactly as in the other property providers.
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
                Expression<Func<Role, bool>> pred = null;
                Func<Role, bool> pred0 = null;
                Func<Role, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Role), "d");
                    para = curr_lambda_para;
                }
                // A failure reported by GenSeqPredicates discards the ordered query and returns
                // null.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Role, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // The filter is added as an expression for IQueryable queries and as a delegate
                // otherwise.
                if (pred != null)
                {
                    if (Qurey is IQueryable<Role>)
                        Qurey = (Qurey as IQueryable<Role>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Same steps as QueryFromID, with ParentID as the primary ordering.
        /// </summary>
        public class QueryFromParentID : QueryProvider
        {
            public QueryFromParentID(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                // The copy shares the _keys array and p with this provider.
                QueryFromParentID provider = new QueryFromParentID(_keys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<Role> GenQuery(CallContext cntx, Role lastItem, out bool suc)
            {
                IEnumerable<Role> Qurey;

                suc = true;

                // Orders by ParentID in the sorter's direction.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<Role>)
                        Qurey = (Source as IQueryable<Role>).OrderBy(d => d.ParentID);
                    else
                        Qurey = Source.OrderBy(d => d.ParentID);
                }
                else
                {
                    if (Source is IQueryable<Role>)
                        Qurey = (Source as IQueryable<Role>).OrderByDescending(d => d.ParentID);
                    else
                        Qurey = Source.OrderByDescending(d => d.ParentID);
                }
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // Then-by tokens named in _keys follow the ParentID ordering, unless they are
                // entity access or already on ForwardPath.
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
                Expression<Func<Role, bool>> pred = null;
                Func<Role, bool> pred0 = null;
                Func<Role, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Role), "d");
                    para = curr_lambda_para;
                }
                // Builds the predicate from lastItem and _keys over the same parameter as the
                // filter.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Role, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // The filtered query is returned still deferred.
                if (pred != null)
                {
                    if (Qurey is IQueryable<Role>)
                        Qurey = (Qurey as IQueryable<Role>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Starts from the sorter's own node instead of a Role property: that node supplies the
        /// first ordering, and every token in _skeys is appended after it.
        /// </summary>
        public class QueryFromApplication_Ref : QueryProvider
        {
            /// <summary>
            /// Reports Application_SetDS as the set and RoleSetDS as the parent set.
            /// QueryFromUpperRef reports RoleSetDS for both.
            /// </summary>
            public override string SetTypeID
            {
                get
                {
                    return "Application_SetDS";
                }
            }
            public override string ParentSetTypeID
            {
                get
                {
                    return "RoleSetDS";
                }
            }

            /// <summary>
            /// Takes sort tokens rather than names. They are stored as _skeys, and their names are
            /// extracted in GenQuery.
            /// </summary>
            public QueryFromApplication_Ref(SortToken[] keys)
            {
                _skeys = keys;
            }

            /// <summary>
            /// The copy shares the _skeys array and p with this provider.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromApplication_Ref provider = new QueryFromApplication_Ref(_skeys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<Role> GenQuery(CallContext cntx, Role lastItem, out bool suc)
            {
                IEnumerable<Role> Qurey;

                suc = true;
                // Select(d => d) makes a new, unordered query of the same kind over Source, so the
                // sorter's node adds the first ordering itself.
                if (Source is IQueryable<Role>)
                    Qurey = (Source as IQueryable<Role>).Select(d => d);
                else
                    Qurey = Source.Select(d => d);
                SortNode node;
                // The sorter's node appends the first ordering and returns, through node, the sort
                // node it produced. A null node skips the then-by step.
                Sorter.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                if (!suc)
                    return null;
                if (node != null && node.CurrThenBy != null)
                {
                    // That node's then-by is applied next, before the key tokens.
                    node.CurrThenBy.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // Unlike the property providers, every token in _skeys is appended, in array
                // order, with no check for entity access or ForwardPath. node is overwritten by
                // each append.
                if (_skeys != null && _skeys.Length > 0)
                {
                    foreach (SortToken s in _skeys)
                    {
                        s.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                        if (!suc)
                            return null;
                    }
                }
                Expression<Func<Role, bool>> pred = null;
                Func<Role, bool> pred0 = null;
                Func<Role, bool> refpred = null;
                ParameterExpression para;
                // The filter's parameter is reused so the generated predicate and the filter can
                // share one lambda.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Role), "d");
                    para = curr_lambda_para;
                }
                // GenSeqPredicates takes names, so the tokens' names are copied in _skeys order.
                // Example: tokens named ID and RoleName give {"ID", "RoleName"}.
                List<string> keysname = new List<string>();
                foreach (SortToken sk_ in _skeys)
                    keysname.Add(sk_.Name);
                GenSeqPredicates(cntx, lastItem, keysname.ToArray(), para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                // The predicate and the filter are joined exactly as in the property providers.
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Role, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // IQueryable queries get the expression. In-memory queries get refpred, or pred0
                // when there was nothing to join.
                if (pred != null)
                {
                    if (Qurey is IQueryable<Role>)
                        Qurey = (Qurey as IQueryable<Role>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Same steps as QueryFromApplication_Ref, but both set IDs are RoleSetDS, so the set and
        /// its parent set are the same.
        /// </summary>
        public class QueryFromUpperRef : QueryProvider
        {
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
                    return "RoleSetDS";
                }
            }

            public QueryFromUpperRef(SortToken[] keys)
            {
                _skeys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                // The copy shares the _skeys array and p with this provider.
                QueryFromUpperRef provider = new QueryFromUpperRef(_skeys);
                provider.p = this.p;
                return provider;
            }

            override public IEnumerable<Role> GenQuery(CallContext cntx, Role lastItem, out bool suc)
            {
                IEnumerable<Role> Qurey;

                suc = true;
                // Starts unordered, so the sorter's node decides the first ordering.
                if (Source is IQueryable<Role>)
                    Qurey = (Source as IQueryable<Role>).Select(d => d);
                else
                    Qurey = Source.Select(d => d);
                SortNode node;
                // A failed append by the sorter's node ends the call with null and suc false.
                Sorter.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                if (!suc)
                    return null;
                if (node != null && node.CurrThenBy != null)
                {
                    node.CurrThenBy.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // Each key token is appended after the sorter's ordering, with no filtering of
                // tokens.
                if (_skeys != null && _skeys.Length > 0)
                {
                    foreach (SortToken s in _skeys)
                    {
                        s.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                        if (!suc)
                            return null;
                    }
                }
                Expression<Func<Role, bool>> pred = null;
                Func<Role, bool> pred0 = null;
                Func<Role, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Role), "d");
                    para = curr_lambda_para;
                }
                // The token names, in _skeys order, form the key list for GenSeqPredicates.
                List<string> keysname = new List<string>();
                foreach (SortToken sk_ in _skeys)
                    keysname.Add(sk_.Name);
                GenSeqPredicates(cntx, lastItem, keysname.ToArray(), para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Role, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // The predicate is applied last, after all orderings, and the query is returned
                // still deferred.
                if (pred != null)
                {
                    if (Qurey is IQueryable<Role>)
                        Qurey = (Qurey as IQueryable<Role>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        #endregion query properties
    }
}
