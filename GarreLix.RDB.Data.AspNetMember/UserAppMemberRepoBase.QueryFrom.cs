/*
 * Builds the ordered and filtered UserAppMember query for each member a listing can be sorted on,
 * with one provider class per member. Each scalar provider orders Source by its own member in its
 * Sorter token's direction, lets the chosen next step refine that order, and appends the extra
 * keys named in _keys that the chosen chain does not already hold. The two reference providers let
 * the Sorter's node build the ordering through the referenced entity and then append each key
 * token. Every provider then filters with the predicates GenSeqPredicates builds from lastItem and
 * the key names, joined with the current filter, and returns null whenever a step sets suc to
 * false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    public partial class UserAppMemberRepoBase
    {
        #region query provider for each property

        /// <summary>
        /// Orders by ApplicationID; _keys holds the member names that may be appended after the
        /// chosen chain and that GenSeqPredicates receives.
        /// </summary>
        public class QueryFromApplicationID : QueryProvider
        {
            /// <summary>
            /// A null or empty key array appends no extra keys; the same array is also handed to
            /// GenSeqPredicates unchanged.
            /// </summary>
            public QueryFromApplicationID(string[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// The copy gets only p and the key array; the array is shared by reference, so
            /// changing its elements affects both providers.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromApplicationID provider = new QueryFromApplicationID(_keys);
                provider.p = this.p;
                provider._keys = this._keys;
                return provider;
            }

            /// <summary>
            /// The result is a deferred query that runs only when enumerated. A null result means a
            /// node or GenSeqPredicates reported failure through suc.
            /// </summary>
            override public IEnumerable<UserAppMember> GenQuery(CallContext cntx, UserAppMember lastItem, out bool suc)
            {
                IEnumerable<UserAppMember> Qurey;

                // Starts as success, so a chain with no next step and no keys still reports
                // success.
                suc = true;

                // Sorter.Ascending follows CurrDir, except on an entity-access token with a chosen
                // next step, where it takes that step's direction.
                if (Sorter.Ascending)
                {
                    // Calling the Queryable overload keeps the ordering as an expression tree that
                    // a query provider can translate. Calling the Enumerable overload on the same
                    // object would sort in memory.
                    if (Source is IQueryable<UserAppMember>)
                        Qurey = (Source as IQueryable<UserAppMember>).OrderBy(d => d.ApplicationID);
                    else
                        Qurey = Source.OrderBy(d => d.ApplicationID);
                }
                else
                {
                    if (Source is IQueryable<UserAppMember>)
                        Qurey = (Source as IQueryable<UserAppMember>).OrderByDescending(d => d.ApplicationID);
                    else
                        Qurey = Source.OrderByDescending(d => d.ApplicationID);
                }
                // CurrThenBy is set only after a later step has been selected, since
                // IsNodeSelected links each PrevBy to its successor. The next node then adds its
                // ordering to the already ordered query.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // Appends tie-break keys. Every option after the lead whose Name is in _keys gets
                // an ordering, unless it is an entity access, follows one, or already sits on the
                // chosen path.
                if (_keys != null && _keys.Length > 0)
                {
                    // ThenBys is built once per token and cached, so the same option tokens come
                    // back on every call. Direction changes made to them below stay on them.
                    var q = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    // The chosen chain is read once, before the loop, as the lead followed by each
                    // CurrThenBy.
                    SortToken[] path_ = Sorter.ForwardPath;
                    foreach (SortToken s in q)
                    {
                        // An entity access has no value of its own to order by, and a step after
                        // one belongs to the referenced entity, not to this table.
                        if (s.IsEntityAccess || (s.PrevBy != null && s.PrevBy.IsEntityAccess))
                            continue;
                        bool bFound = false;
                        // Tokens are matched by name only. For a chain ApplicationID then UserID
                        // and keys {"UserID", "LastActivityDate"}, UserID is found and skipped,
                        // while LastActivityDate is appended if it is among the options.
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
                            // Setting CurrDir also sets the node's Ascending flag, so the appended
                            // key reports the lead's direction. The same direction is also passed
                            // explicitly to Append.
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                // pred is the expression form for IQueryable sources, pred0 the delegate form for
                // in-memory ones, and refpred the delegate that combines pred0 with the filter
                // delegate.
                Expression<Func<UserAppMember, bool>> pred = null;
                Func<UserAppMember, bool> pred0 = null;
                Func<UserAppMember, bool> refpred = null;
                ParameterExpression para;
                // The filter's own parameter is reused so that the predicate body and the filter
                // body refer to one ParameterExpression. Joining two bodies built on different
                // parameter objects would leave one parameter unbound in the lambda.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    // The fallback parameter is created once and kept on the provider, so later
                    // calls build predicates on the same parameter object.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UserAppMember), "d");
                    para = curr_lambda_para;
                }
                // The key names and lastItem go to GenSeqPredicates, and pred may come back null;
                // both cases are handled below.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                // With a current filter, the rows must satisfy both the sequence predicate and the
                // filter.
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // Both bodies are joined with AndAlso under the single shared parameter,
                        // so the filter is checked only when the sequence predicate holds.
                        pred = Expression.Lambda<Func<UserAppMember, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        // The closure captures this provider, so _currFilter0 is read each time
                        // the delegate runs, not when it is built.
                        refpred = (d_) => pred0(d_) && _currFilter0(d_);
                    }
                    else
                    {
                        // With no sequence predicate, the filter alone applies, in both its
                        // expression form and its delegate form.
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // When there is neither a predicate nor a filter, the ordered query is returned
                // without a Where.
                if(pred != null)
                {
                    // For a queryable, the expression form is used. Otherwise refpred is used when
                    // both a predicate and a filter exist, and pred0 from GenSeqPredicates
                    // otherwise.
                    if (Qurey is IQueryable<UserAppMember>)
                        Qurey = (Qurey as IQueryable<UserAppMember>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                // Ordering comes before the filter, and Where keeps the order, so the returned
                // sequence stays sorted.
                return Qurey;
            }
        }

        /// <summary>
        /// Same steps as the ApplicationID provider, with UserID as the lead ordering.
        /// </summary>
        public class QueryFromUserID : QueryProvider
        {
            public QueryFromUserID(string[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// Shares the key array with the copy; only p and the keys are set here.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromUserID provider = new QueryFromUserID(_keys);
                provider.p = this.p;
                provider._keys = this._keys;
                return provider;
            }

            override public IEnumerable<UserAppMember> GenQuery(CallContext cntx, UserAppMember lastItem, out bool suc)
            {
                IEnumerable<UserAppMember> Qurey;

                suc = true;

                // Direction comes from the Sorter token bound to this provider when that token was
                // built.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<UserAppMember>)
                        Qurey = (Source as IQueryable<UserAppMember>).OrderBy(d => d.UserID);
                    else
                        Qurey = Source.OrderBy(d => d.UserID);
                }
                else
                {
                    if (Source is IQueryable<UserAppMember>)
                        Qurey = (Source as IQueryable<UserAppMember>).OrderByDescending(d => d.UserID);
                    else
                        Qurey = Source.OrderByDescending(d => d.UserID);
                }
                // The chosen next step's node adds its ordering to the UserID order.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                if (_keys != null && _keys.Length > 0)
                {
                    // Extra keys are the cached options after UserID whose names are listed in
                    // _keys.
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
                            // The appended option takes the lead's direction, so every tie-break
                            // key sorts the same way as UserID.
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<UserAppMember, bool>> pred = null;
                Func<UserAppMember, bool> pred0 = null;
                Func<UserAppMember, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UserAppMember), "d");
                    para = curr_lambda_para;
                }
                // The predicates get the same name array that selected the extra keys, so ordering
                // and filtering use one key list.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<UserAppMember, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        // Rows must satisfy both delegates when the query runs in memory.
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
                    if (Qurey is IQueryable<UserAppMember>)
                        Qurey = (Qurey as IQueryable<UserAppMember>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                // Returns a deferred query; failures above have already returned null.
                return Qurey;
            }
        }

        /// <summary>
        /// Same steps as the other scalar providers, with LastActivityDate as the lead ordering.
        /// </summary>
        public class QueryFromLastActivityDate : QueryProvider
        {
            public QueryFromLastActivityDate(string[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// Copy with shared key array and p.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromLastActivityDate provider = new QueryFromLastActivityDate(_keys);
                provider.p = this.p;
                provider._keys = this._keys;
                return provider;
            }

            /// <summary>
            /// Builds the LastActivityDate-led query; null on any failed step.
            /// </summary>
            override public IEnumerable<UserAppMember> GenQuery(CallContext cntx, UserAppMember lastItem, out bool suc)
            {
                IEnumerable<UserAppMember> Qurey;

                suc = true;

                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<UserAppMember>)
                        Qurey = (Source as IQueryable<UserAppMember>).OrderBy(d => d.LastActivityDate);
                    else
                        Qurey = Source.OrderBy(d => d.LastActivityDate);
                }
                else
                {
                    if (Source is IQueryable<UserAppMember>)
                        Qurey = (Source as IQueryable<UserAppMember>).OrderByDescending(d => d.LastActivityDate);
                    else
                        Qurey = Source.OrderByDescending(d => d.LastActivityDate);
                }
                // A selected next step refines the order among rows with equal LastActivityDate.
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
                        // Entity accesses and steps after them are left out of the tie-break keys.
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
                            // Aligns the option's direction with the lead before its ordering is
                            // appended.
                            s.CurrDir = Sorter.CurrDir;
                            SortNode n;
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<UserAppMember, bool>> pred = null;
                Func<UserAppMember, bool> pred0 = null;
                Func<UserAppMember, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UserAppMember), "d");
                    para = curr_lambda_para;
                }
                // Predicates built from lastItem and the key names; suc false stops here.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<UserAppMember, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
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
                    // Expression form for queryables, delegate form otherwise.
                    if (Qurey is IQueryable<UserAppMember>)
                        Qurey = (Qurey as IQueryable<UserAppMember>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Same steps as the other scalar providers, with LastStatusChange as the lead ordering.
        /// </summary>
        public class QueryFromLastStatusChange : QueryProvider
        {
            public QueryFromLastStatusChange(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                QueryFromLastStatusChange provider = new QueryFromLastStatusChange(_keys);
                provider.p = this.p;
                provider._keys = this._keys;
                return provider;
            }

            /// <summary>
            /// Builds the LastStatusChange-led query; null on any failed step.
            /// </summary>
            override public IEnumerable<UserAppMember> GenQuery(CallContext cntx, UserAppMember lastItem, out bool suc)
            {
                IEnumerable<UserAppMember> Qurey;

                suc = true;

                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<UserAppMember>)
                        Qurey = (Source as IQueryable<UserAppMember>).OrderBy(d => d.LastStatusChange);
                    else
                        Qurey = Source.OrderBy(d => d.LastStatusChange);
                }
                else
                {
                    if (Source is IQueryable<UserAppMember>)
                        Qurey = (Source as IQueryable<UserAppMember>).OrderByDescending(d => d.LastStatusChange);
                    else
                        Qurey = Source.OrderByDescending(d => d.LastStatusChange);
                }
                // A selected next step refines the order among rows with equal LastStatusChange.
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
                        // Appended only when no step of the chosen chain has the same name.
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
                Expression<Func<UserAppMember, bool>> pred = null;
                Func<UserAppMember, bool> pred0 = null;
                Func<UserAppMember, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UserAppMember), "d");
                    para = curr_lambda_para;
                }
                // The same filter parameter is passed on, so the sequence predicate can be joined
                // with the filter body.
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<UserAppMember, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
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
                    if (Qurey is IQueryable<UserAppMember>)
                        Qurey = (Qurey as IQueryable<UserAppMember>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Same steps as the other scalar providers, with MemberStatus as the lead ordering.
        /// </summary>
        public class QueryFromMemberStatus : QueryProvider
        {
            public QueryFromMemberStatus(string[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                QueryFromMemberStatus provider = new QueryFromMemberStatus(_keys);
                provider.p = this.p;
                provider._keys = this._keys;
                return provider;
            }

            /// <summary>
            /// Builds the MemberStatus-led query; null on any failed step.
            /// </summary>
            override public IEnumerable<UserAppMember> GenQuery(CallContext cntx, UserAppMember lastItem, out bool suc)
            {
                IEnumerable<UserAppMember> Qurey;

                suc = true;

                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<UserAppMember>)
                        Qurey = (Source as IQueryable<UserAppMember>).OrderBy(d => d.MemberStatus);
                    else
                        Qurey = Source.OrderBy(d => d.MemberStatus);
                }
                else
                {
                    if (Source is IQueryable<UserAppMember>)
                        Qurey = (Source as IQueryable<UserAppMember>).OrderByDescending(d => d.MemberStatus);
                    else
                        Qurey = Source.OrderByDescending(d => d.MemberStatus);
                }
                // A selected next step refines the order among rows with equal MemberStatus.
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
                            // The lead's direction is passed, so the extra key sorts the same way
                            // as MemberStatus.
                            s.Node.Append(ref Qurey, Sorter.Ascending, out n, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }
                Expression<Func<UserAppMember, bool>> pred = null;
                Func<UserAppMember, bool> pred0 = null;
                Func<UserAppMember, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UserAppMember), "d");
                    para = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<UserAppMember, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        // Combined delegate used when the query is not queryable.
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
                    if (Qurey is IQueryable<UserAppMember>)
                        Qurey = (Qurey as IQueryable<UserAppMember>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                return Qurey;
            }
        }

        /// <summary>
        /// Orders through the Application reference. The keys here are whole SortTokens rather than
        /// names, and the two set type IDs name the referenced set and this one.
        /// </summary>
        public class QueryFromApplication_Ref : QueryProvider
        {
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
                    return "UserAppMemberSetDS";
                }
            }

            /// <summary>
            /// Key tokens are appended in array order after the reference chain.
            /// </summary>
            public QueryFromApplication_Ref(SortToken[] keys)
            {
                _skeys = keys;
            }

            /// <summary>
            /// The copy shares the key token array and takes p.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromApplication_Ref provider = new QueryFromApplication_Ref(_skeys);
                provider.p = this.p;
                provider._skeys = this._skeys;
                return provider;
            }

            /// <summary>
            /// The ordering starts at the Sorter's node instead of a fixed member, so the node
            /// decides which member of the reference is read.
            /// </summary>
            override public IEnumerable<UserAppMember> GenQuery(CallContext cntx, UserAppMember lastItem, out bool suc)
            {
                IEnumerable<UserAppMember> Qurey;

                suc = true;
                // An identity Select gives Qurey a value, which passing it by ref requires, and
                // keeps the IQueryable form when Source has it. No ordering is applied yet.
                if (Source is IQueryable<UserAppMember>)
                    Qurey = (Source as IQueryable<UserAppMember>).Select(d => d);
                else
                    Qurey = Source.Select(d => d);
                SortNode node;
                // The node appends the first ordering through the reference and reports, through
                // node, the step it ended on. For an entity access, Sorter.Ascending is the chosen
                // next step's direction.
                Sorter.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                if (!suc)
                    return null;
                // If the step the append ended on has its own chosen next step, that step adds its
                // ordering.
                if (node != null && node.CurrThenBy != null)
                {
                    node.CurrThenBy.UpdateQuery(ref Qurey, out suc);
                    if (!suc)
                        return null;
                }
                // Every key token is appended with the lead's direction. No check against the
                // chosen path is made here, unlike in the scalar providers.
                if (_skeys != null && _skeys.Length > 0)
                {
                    foreach (SortToken s in _skeys)
                    {
                        s.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                        if (!suc)
                            return null;
                    }
                }
                Expression<Func<UserAppMember, bool>> pred = null;
                Func<UserAppMember, bool> pred0 = null;
                Func<UserAppMember, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UserAppMember), "d");
                    para = curr_lambda_para;
                }
                // GenSeqPredicates takes names, so each token's Name is collected in key order.
                List<string> keysname = new List<string>();
                foreach (SortToken sk_ in _skeys)
                    keysname.Add(sk_.Name);
                // The same collected names drive the sequence predicates for this reference-led
                // order.
                GenSeqPredicates(cntx, lastItem, keysname.ToArray(), para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<UserAppMember, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
                        // In memory, both the sequence predicate and the filter must hold.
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
                    if (Qurey is IQueryable<UserAppMember>)
                        Qurey = (Qurey as IQueryable<UserAppMember>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                // Returns the deferred query ordered through the reference and filtered.
                return Qurey;
            }
        }

        /// <summary>
        /// Same steps as the Application reference provider, ordering through the User reference.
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
                    return "UserAppMemberSetDS";
                }
            }

            /// <summary>
            /// Key tokens appended after the User reference chain.
            /// </summary>
            public QueryFromUserRef(SortToken[] keys)
            {
                _skeys = keys;
            }

            /// <summary>
            /// The copy shares the key token array and takes p.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                QueryFromUserRef provider = new QueryFromUserRef(_skeys);
                provider.p = this.p;
                provider._skeys = this._skeys;
                return provider;
            }

            /// <summary>
            /// Builds the query led by the ordering through the User reference; null on any failed
            /// step.
            /// </summary>
            override public IEnumerable<UserAppMember> GenQuery(CallContext cntx, UserAppMember lastItem, out bool suc)
            {
                IEnumerable<UserAppMember> Qurey;

                suc = true;
                if (Source is IQueryable<UserAppMember>)
                    Qurey = (Source as IQueryable<UserAppMember>).Select(d => d);
                else
                    Qurey = Source.Select(d => d);
                SortNode node;
                // The Sorter's node appends the first ordering through the User reference and
                // reports the step it ended on.
                Sorter.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                if (!suc)
                    return null;
                // A chosen next step after that point adds its own ordering.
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
                        // Each key token is appended with the lead's direction, in array order.
                        s.Node.Append(ref Qurey, Sorter.Ascending, out node, out suc);
                        if (!suc)
                            return null;
                    }
                }
                Expression<Func<UserAppMember, bool>> pred = null;
                Func<UserAppMember, bool> pred0 = null;
                Func<UserAppMember, bool> refpred = null;
                ParameterExpression para;
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(UserAppMember), "d");
                    para = curr_lambda_para;
                }
                List<string> keysname = new List<string>();
                foreach (SortToken sk_ in _skeys)
                    keysname.Add(sk_.Name);
                // Key token names drive the sequence predicates.
                GenSeqPredicates(cntx, lastItem, keysname.ToArray(), para, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<UserAppMember, bool>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { para });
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
                    if (Qurey is IQueryable<UserAppMember>)
                        Qurey = (Qurey as IQueryable<UserAppMember>).Where(pred);
                    else
                        Qurey = Qurey.Where(refpred != null ? refpred : pred0);
                }
                // Returns the deferred, ordered and filtered query.
                return Qurey;
            }
        }

        #endregion query properties
    }
}
