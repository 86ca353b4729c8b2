/*
 * Builds ordered, filtered user queries, with one nested provider for each User property that can
 * be the primary sort. Each GenQuery orders Source by its property in the Sorter's direction,
 * applies the sorter's current then-by, and appends orderings for the configured key names that
 * are not already on the forward path. It then asks GenSeqPredicates for a condition derived from
 * lastItem and the keys, and ANDs that condition with the current filter. Every condition is kept
 * in two forms: an expression tree used when the sequence is IQueryable, so a query provider can
 * translate it, and a delegate used on in-memory sequences. The first helper that fails sets suc
 * false and makes GenQuery return null, and appending keys writes CurrDir onto the shared Sorter
 * tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    #region UserRepoBase

    public abstract partial class UserRepoBase : IJointSet
    {
        #region QueryProvider

        public partial class QueryFromPassword : QueryProvider
        {
            #region Functions
            /// <summary>
            /// Builds the query with Password as the primary ordering, in this order: primary sort,
            /// then the current then-by, then the key orderings, then the predicate from lastItem
            /// combined with the current filter. It returns null with suc false at the first helper
            /// that fails, so callers must check suc before using the result.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                // suc starts true, and each helper called later overwrites it through its own out
                // parameter. The final value comes from GenSeqPredicates, which runs on every path
                // that gets that far.
                suc = true;
                IEnumerable<User> res;
                // Sorter.Ascending sets the primary direction, and the same flag is passed to
                // Append below, so the key orderings run in the same direction as the primary
                // sort.
                if (Sorter.Ascending)
                {
                    // An IQueryable source gets Queryable.OrderBy, so the lambda becomes an
                    // expression tree that a query provider can translate. Any other sequence gets
                    // Enumerable.OrderBy with a compiled delegate and is sorted in memory.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.Password);
                    else
                        res = Source.OrderBy(d => d.Password);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.Password);
                    else
                        res = Source.OrderByDescending(d => d.Password);
                }
    
                // When the sorter has a current then-by, its node rewrites res in place through
                // ref, placing its ordering after the primary one.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    // A failed then-by aborts the whole query. suc already holds false from
                    // UpdateQuery.
                    if (!suc) return null;
                }
    
                #region sortkeys
                // Key orderings are added only when _keys holds at least one name. With null or
                // empty keys, this whole section is skipped.
                if (_keys != null && _keys.Length > 0)
                {
                    // Only then-by tokens whose Name appears in _keys are candidates, and they are
                    // taken in the order Sorter.ThenBys yields them.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    // ForwardPath holds tokens that are already applied. A candidate found there
                    // by name is not ordered a second time.
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        // A token that is an entity access, or that directly follows one, gets no
                        // ordering from this loop.
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        // Linear search by name. For example, with _keys {A, B} and B already on
                        // ForwardPath, only A is appended.
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        if (tonextp) continue;
                        // The sorter's current direction is written onto the token itself, so this
                        // shared token keeps that direction after the call returns.
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        // Append extends res through ref with this key, in the same direction as
                        // the primary sort.
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        // A failed append stops the method at once, and any later keys are not
                        // applied.
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                // pred is the expression form and pred0 the delegate form of the same condition.
                // pred1 is set only when both a sequence predicate and a current filter exist.
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                // The filter's own parameter is reused so that the filter body and the new
                // predicate body refer to one ParameterExpression. Joining bodies built on
                // different parameter objects into one lambda would leave one parameter unbound,
                // and that fails when the tree is compiled or translated.
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    // With no filter, one parameter is created on first use and cached in
                    // curr_lambda_para, so later calls on this instance share it.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // GenSeqPredicates derives the condition from lastItem and the key names, in both
                // forms, over the parameter de. Its out suc replaces the earlier value.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // Both conditions are ANDed into one lambda whose only parameter is de.
                        // This works only because both bodies were built over that same parameter.
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // A separate variable is needed here. A lambda captures the variable pred0
                        // and not its current value, so assigning this lambda to pred0 would make
                        // it call itself without end. The && operator also skips the filter for
                        // items the sequence predicate rejects.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        // With no sequence predicate, the current filter alone becomes the
                        // condition, in both forms.
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                // With neither a sequence predicate nor a filter, pred stays null and res is
                // returned ordered but unfiltered.
                if (pred != null)
                {
                    // The test is on res rather than Source because the sort steps above replaced
                    // res through ref. A queryable res gets the expression; any other sequence
                    // gets pred1 when it was built and pred0 otherwise.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                // Reaching this line means every helper succeeded, so suc is true here.
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider whose primary ordering is PasswordFormat. It is built from an array of key
        /// names and can be duplicated with CreateCopy.
        /// </summary>
        public class QueryFromPasswordFormat : QueryProvider
        {
            /// <summary>
            /// The array is stored by reference and not copied, so a caller that later edits the
            /// same array changes which key orderings this provider adds.
            /// </summary>
            public QueryFromPasswordFormat(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // The new instance receives the same keys array reference and the same p as this
                // one, so both share that array afterwards.
                return new QueryFromPasswordFormat(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// lastItem is used only by GenSeqPredicates. The sort steps ignore it, so the ordering
            /// does not depend on it.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // For example, a source that comes from a query provider is sorted with a
                    // translatable expression, while a List of users is sorted in memory through
                    // the delegate.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.PasswordFormat);
                    else
                        res = Source.OrderBy(d => d.PasswordFormat);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.PasswordFormat);
                    else
                        res = Source.OrderByDescending(d => d.PasswordFormat);
                }
    
                // The then-by is applied before the key orderings, so the keys are appended after
                // both the primary and the then-by orderings.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        // A key that was found on the forward path is skipped, so the same
                        // property is never ordered twice.
                        if (tonextp) continue;
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // When this step fails the method returns null, even though every sort step
                // succeeded.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // pred1 is a new variable because the lambda captures pred0 itself.
                        // Storing the combined lambda into pred0 would make it recurse into
                        // itself.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        // With no sequence predicate, the current filter alone serves as the
                        // condition, as an expression and as a delegate.
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // The expression goes to a queryable res. Otherwise the combined pred1 is
                    // preferred, and pred0 is used when pred1 was never set.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider that sorts users first by PasswordQuestion and then applies the then-by, key
        /// and predicate steps used throughout this file.
        /// </summary>
        public class QueryFromPasswordQuestion : QueryProvider
        {
            /// <summary>
            /// keys may be null or empty. GenQuery then appends no key orderings, but it still
            /// passes that value to GenSeqPredicates.
            /// </summary>
            public QueryFromPasswordQuestion(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Creates a new PasswordQuestion provider from the same keys, and the copy and the
                // original then share one keys array.
                return new QueryFromPasswordQuestion(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Returns null with suc false at the first helper that fails. Otherwise it returns the
            /// composed res with suc true.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                // The ascending and descending branches differ only in OrderBy versus
                // OrderByDescending. Each branch also chooses the queryable or the enumerable
                // overload.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.PasswordQuestion);
                    else
                        res = Source.OrderBy(d => d.PasswordQuestion);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.PasswordQuestion);
                    else
                        res = Source.OrderByDescending(d => d.PasswordQuestion);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    // On failure suc already holds false from UpdateQuery, so the early return
                    // needs no further assignment.
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        // For example, a key token that is itself an entity access, or whose
                        // PrevBy is one, is passed over, and no ordering is added for it.
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        if (tonextp) continue;
                        // Each appended key takes the sorter's current direction, which is written
                        // onto the token before Append runs.
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                // When a filter is present, its first parameter becomes de, so the new predicate
                // is built over the same parameter object as the filter.
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // One lambda over de now holds both conditions. Without the shared
                        // parameter, the references in the filter body would not be bound by this
                        // lambda.
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // res is tested again because earlier steps reassigned it. A queryable res
                    // receives the expression, and any other res receives a delegate.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider that makes PasswordAnswer the primary ordering of the user query before the
        /// shared then-by, key and predicate stages run.
        /// </summary>
        public class QueryFromPasswordAnswer : QueryProvider
        {
            public QueryFromPasswordAnswer(string[] keys)
            {
                // No validation happens here. A null array is accepted, and GenQuery's length
                // guard then skips the key orderings.
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Returns a PasswordAnswer provider carrying this instance's key array and p.
                return new QueryFromPasswordAnswer(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// The stages run in a fixed order: primary sort, then-by, key orderings, lastItem
            /// predicate and filter. Each stage works on the res left by the stage before it.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // AsQueryable on a sequence that already implements IQueryable returns that
                    // same queryable, so the provider's query is extended and not replaced.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.PasswordAnswer);
                    else
                        res = Source.OrderBy(d => d.PasswordAnswer);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.PasswordAnswer);
                    else
                        res = Source.OrderByDescending(d => d.PasswordAnswer);
                }
    
                // A null CurrThenBy only means that no secondary ordering is requested. The method
                // continues with the key orderings.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Example: with _keys {A, B} and ThenBys named B, C and A, the candidates are
                    // B and then A, and C is never appended.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        if (tonextp) continue;
                        // Writing CurrDir here changes the shared SortToken, so the token keeps
                        // this direction after the call.
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    // curr_lambda_para is created on first need and reused by later calls on the
                    // same instance.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // The delegate form joins pred0 and _currFilter0 with &&, so the filter
                        // delegate runs only for users that pass the sequence predicate.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        // Both forms of the filter are taken over as they are, so pred and pred0
                        // still describe the same condition.
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                // At this point suc is true, and res is ordered and, when any condition exists,
                // filtered.
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider that orders users first by FirstName; its key orderings settle the order of
        /// users who share a first name.
        /// </summary>
        public class QueryFromFirstName : QueryProvider
        {
            /// <summary>
            /// The key names passed here control two things: which tie-breaking orderings GenQuery
            /// appends and which keys reach GenSeqPredicates.
            /// </summary>
            public QueryFromFirstName(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // The copy keeps the key names and p, so it produces the same FirstName-first
                // ordering.
                return new QueryFromFirstName(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Builds the FirstName-first query in stages. A failure in any stage returns null,
            /// with suc set false by that stage.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // Choosing the overload by the runtime type of Source keeps sorting inside a
                    // query provider when there is one, and in memory otherwise.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.FirstName);
                    else
                        res = Source.OrderBy(d => d.FirstName);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.FirstName);
                    else
                        res = Source.OrderByDescending(d => d.FirstName);
                }
    
                // The then-by node receives res by reference and replaces it with a query that
                // includes its own ordering.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                // The key section runs only when at least one key name was given.
                if (_keys != null && _keys.Length > 0)
                {
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        // Tokens tied to entity access are excluded before the name search, so
                        // they never reach Append.
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        if (tonextp) continue;
                        // The direction on the token is synchronised with the sorter just before
                        // the append, because Append uses the token's node.
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        // Append receives Sorter.Ascending, so each key is sorted in the same
                        // direction as FirstName.
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // The predicate built from lastItem and the keys comes back in expression and
                // delegate forms that share the parameter de.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // The && lambda is stored in pred1 rather than pred0 because it reads
                        // pred0 when it runs, and storing it there would make it call itself.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                // When pred is still null, no Where is added, and users come back in FirstName
                // order only.
                if (pred != null)
                {
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider with LastName as the primary ordering of the user query.
        /// </summary>
        public class QueryFromLastName : QueryProvider
        {
            /// <summary>
            /// Stores the key names as given, so a null array simply turns off the key orderings in
            /// GenQuery.
            /// </summary>
            public QueryFromLastName(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Duplicates this provider for reuse with the same keys and p. The keys array is
                // shared, not cloned.
                return new QueryFromLastName(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Orders the source by LastName, extends the ordering, then filters it with the
            /// lastItem predicate and the current filter. The returned value is null exactly when
            /// suc is false.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // With Sorter.Ascending true, users come back in ascending LastName order, and
                    // with false they come back in descending order.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.LastName);
                    else
                        res = Source.OrderBy(d => d.LastName);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.LastName);
                    else
                        res = Source.OrderByDescending(d => d.LastName);
                }
    
                // An existing then-by is applied first, so its ordering directly follows LastName.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Matching is by exact, case-sensitive string equality between token names and
                    // the key names.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        // Skipping here also covers a token whose predecessor is an entity access,
                        // even when the token itself is not one.
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        // A key already present on ForwardPath is not applied again.
                        if (tonextp) continue;
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        // Each successful append reassigns res through ref, so the next key is
                        // appended to the already extended query.
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                // The first parameter of the filter is taken as de, so the filter and the new
                // predicate share one parameter.
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // GenSeqPredicates may return a null pred. That case falls through to using the
                // filter alone, or to no filter at all.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // The new lambda's body is the sequence predicate AND the filter body, and
                        // de is its single declared parameter.
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // Queryable results are filtered with the expression so the condition can be
                    // translated, and in-memory results with a delegate.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider that orders users primarily by CreateOn.
        /// </summary>
        public class QueryFromCreateOn : QueryProvider
        {
            /// <summary>
            /// Keeps the array reference it is given. Tie-breaking keys come from this array each
            /// time GenQuery runs.
            /// </summary>
            public QueryFromCreateOn(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Returns a CreateOn provider built from these keys, with p copied across.
                return new QueryFromCreateOn(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// The result is null on failure. On success it is the CreateOn-ordered query, extended
            /// with keys and narrowed by the lastItem predicate and the current filter.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                // suc begins true, and every helper that runs afterwards sets it again through its
                // out parameter.
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.CreateOn);
                    else
                        res = Source.OrderBy(d => d.CreateOn);
                }
                else
                {
                    // Descending uses OrderByDescending on the same CreateOn selector, again split
                    // between the queryable and enumerable overloads.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.CreateOn);
                    else
                        res = Source.OrderByDescending(d => d.CreateOn);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Only then-by tokens named in _keys take part. Other then-bys are left to the
                    // sorter's own then-by handling.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        // tonextp records whether the candidate was found on the forward path, and
                        // the search stops at the first match.
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        if (tonextp) continue;
                        // The sorter's current direction is copied onto the token so it matches
                        // the direction Append is given.
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    // The parameter is cached in a field, so a later call without a filter reuses
                    // the same ParameterExpression instead of creating one.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // A failure here returns null, and the sort work done so far is discarded.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // The combined delegate evaluates pred0 first and _currFilter0 only when
                        // pred0 returns true.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        // With only a filter, its delegate becomes pred0, which the final Where
                        // uses for in-memory results.
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                // Reaching this return means all helpers reported success.
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider that puts IsAnonymous first in the ordering. Users with equal IsAnonymous
        /// values are then ordered by the then-by and the key orderings.
        /// </summary>
        public class QueryFromIsAnonymous : QueryProvider
        {
            /// <summary>
            /// The key names decide which properties order users that share the same IsAnonymous
            /// value.
            /// </summary>
            public QueryFromIsAnonymous(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // The new IsAnonymous provider shares this one's keys array and takes its p.
                return new QueryFromIsAnonymous(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Each stage can stop the method. UpdateQuery, Append and GenSeqPredicates each report
            /// success through suc, and the method returns null as soon as one reports false.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // IQueryable sources are sorted with an expression, other sources with a
                    // delegate, and the result lands in res either way.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.IsAnonymous);
                    else
                        res = Source.OrderBy(d => d.IsAnonymous);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.IsAnonymous);
                    else
                        res = Source.OrderByDescending(d => d.IsAnonymous);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    // The then-by node receives res by ref and extends the IsAnonymous ordering
                    // with its own.
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // With many users sharing one IsAnonymous value, the keys selected here are
                    // what order those users among themselves.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        // Entity-access tokens and their direct successors are excluded from key
                        // ordering.
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        // A name match on the forward path moves on to the next candidate key
                        // without appending anything.
                        if (tonextp) continue;
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        // Any failed append ends the method with null, and the keys after it are
                        // not added.
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                // The filter's parameter is chosen first so the combined lambda can refer to a
                // single parameter.
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // Because pred and _currFilter share de, their bodies can be joined by
                        // AndAlso and wrapped in one lambda.
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // res is checked, not Source, since the then-by and key steps replaced res.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider with IsApproved as its primary sort.
        /// </summary>
        public class QueryFromIsApproved : QueryProvider
        {
            /// <summary>
            /// Records the key names that GenQuery matches against the sorter's then-by tokens.
            /// </summary>
            public QueryFromIsApproved(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Copies this provider with the same key array and p. Both copies read one shared
                // array.
                return new QueryFromIsApproved(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Orders by IsApproved, appends the then-by and the keys not yet applied, then narrows
            /// by the lastItem and filter conditions. It returns null when a helper fails.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // Queryable sources receive a translatable expression, and in-memory sources
                    // receive a delegate.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.IsApproved);
                    else
                        res = Source.OrderBy(d => d.IsApproved);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.IsApproved);
                    else
                        res = Source.OrderByDescending(d => d.IsApproved);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    // A failing then-by returns null before any key ordering or predicate work is
                    // done.
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Key names select candidate then-by tokens. A key with no matching token adds
                    // nothing.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        if (tonextp) continue;
                        // The token's CurrDir is aligned with the sorter just before Append runs.
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        // Each key is appended in the sorter's direction, which is also the
                        // direction of the IsApproved ordering.
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    // A new parameter is created only when none is cached yet.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // The sequence predicate depends on lastItem and the keys. With no usable
                // condition, pred may come back null.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // Storing the && lambda in pred1 keeps pred0 unchanged, which avoids a
                        // lambda that captures and calls itself.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        // With a filter and no sequence predicate, both forms of the filter become
                        // the condition.
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // The IQueryable check is repeated on the current res because earlier steps
                    // may have replaced it.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider whose primary ordering key is PasswordSalt.
        /// </summary>
        public class QueryFromPasswordSalt : QueryProvider
        {
            /// <summary>
            /// The array is kept as passed, and a later CreateCopy hands the same reference on.
            /// </summary>
            public QueryFromPasswordSalt(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Builds a PasswordSalt provider that reads the same keys array and carries over
                // p.
                return new QueryFromPasswordSalt(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Returns the composed query for PasswordSalt ordering, or null with suc false when
            /// any helper fails.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // Sorting by PasswordSalt through the queryable overload lets a provider
                    // translate the ordering, while plain sequences are sorted in memory.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.PasswordSalt);
                    else
                        res = Source.OrderBy(d => d.PasswordSalt);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.PasswordSalt);
                    else
                        res = Source.OrderByDescending(d => d.PasswordSalt);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    // UpdateQuery works by ref, so after this call res holds the query with the
                    // then-by added.
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Only then-bys named in _keys are considered for the appended orderings.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        // Tokens that are, or directly follow, an entity access are skipped.
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        // Example: if the only candidate is already on ForwardPath, nothing is
                        // appended and res is unchanged.
                        if (tonextp) continue;
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                // With a filter, de is its first parameter, which keeps every later condition on
                // that one parameter.
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // The out parameters pred and pred0 receive the lastItem-based condition in both
                // forms.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // The expression form is rebuilt as one lambda over de that holds both
                        // conditions.
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // Queryable results take the expression. Other results take pred1 when both
                    // conditions exist and pred0 otherwise.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider whose first sort key is Status.
        /// </summary>
        public class QueryFromStatus : QueryProvider
        {
            /// <summary>
            /// The keys passed in decide which properties break ties among users with the same
            /// Status.
            /// </summary>
            public QueryFromStatus(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Duplicates the Status provider with the keys array reference and p carried over.
                return new QueryFromStatus(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Status is sorted first, then the then-by, then the keys, and the two conditions are
            /// applied last. The method stops with null at the first failure.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // The overload is chosen from the runtime type of Source: queryable sources
                    // get an expression and other sources get a delegate.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.Status);
                    else
                        res = Source.OrderBy(d => d.Status);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.Status);
                    else
                        res = Source.OrderByDescending(d => d.Status);
                }
    
                // With no current then-by, this step is skipped and the keys follow Status
                // directly.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Candidates are the then-by tokens whose names match a key, considered in
                    // ThenBys order.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            // Name comparison against each forward-path token, stopping at the
                            // first match.
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        if (tonextp) continue;
                        // The sorter's direction is stored on the token, which the sorter keeps
                        // after this call.
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        // If Append fails, suc holds its false value and the method returns null.
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    // curr_lambda_para is built once, the first time it is needed without a
                    // filter.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // The delegate version applies pred0 and then _currFilter0, using && so
                        // the filter delegate is skipped when pred0 is false.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // res is checked here rather than Source because the sort steps may have
                    // changed it.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider that sorts users primarily by Email.
        /// </summary>
        public class QueryFromEmail : QueryProvider
        {
            /// <summary>
            /// Takes the key names used for the appended orderings and for GenSeqPredicates.
            /// </summary>
            public QueryFromEmail(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Creates an Email provider that shares this instance's key array and has the same
                // p.
                return new QueryFromEmail(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Each stage builds on res from the stage before: Email ordering, then-by, keys, then
            /// filtering. Any failure returns null.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // For an IQueryable source the Email ordering becomes part of the provider's
                    // query. For other sources it runs in memory.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.Email);
                    else
                        res = Source.OrderBy(d => d.Email);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.Email);
                    else
                        res = Source.OrderByDescending(d => d.Email);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    // Returns null on a failed then-by, with suc false as set by UpdateQuery.
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Then-bys named in _keys are gathered here, and each is checked below for
                    // entity access and the forward path.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        // Keys already applied along the forward path are not appended again.
                        if (tonextp) continue;
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        // Append takes res by ref and adds the key in the same direction as the
                        // Email ordering.
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                // The parameter comes from the filter when one exists, so both conditions are
                // written over it.
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // GenSeqPredicates receives de so its expression uses the same parameter as the
                // filter body it may be joined with.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // pred1 holds the combined delegate. pred0 is left as it is because the
                        // lambda reads it when it runs.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // The queryable branch takes the expression and the enumerable branch takes a
                    // delegate.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider with TimeZone as the primary ordering.
        /// </summary>
        public class QueryFromTimeZone : QueryProvider
        {
            /// <summary>
            /// Key names are stored without a copy, and no null check is done here.
            /// </summary>
            public QueryFromTimeZone(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Returns a TimeZone provider with the same keys reference and p.
                return new QueryFromTimeZone(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Composes the TimeZone-first query and returns it, or returns null with suc false
            /// when a helper fails.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // With Sorter.Ascending false, the else branch sorts by descending TimeZone
                    // through the matching overload.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.TimeZone);
                    else
                        res = Source.OrderBy(d => d.TimeZone);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.TimeZone);
                    else
                        res = Source.OrderByDescending(d => d.TimeZone);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    // The then-by node's ordering is added by ref after the TimeZone ordering.
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                // No key orderings are added for a null or empty key array.
                if (_keys != null && _keys.Length > 0)
                {
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        // Entity-access tokens and tokens that follow one are not appended.
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        if (tonextp) continue;
                        // CurrDir is set from the sorter before Append, which changes the shared
                        // token.
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                // de is taken from the filter so that the joined lambda has a single parameter.
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // Failure of GenSeqPredicates ends the method with null.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // The combined delegate is placed in pred1, so the final Where can prefer
                        // it over the bare pred0.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // res is checked after the sort steps, and the matching form of the condition
                    // is applied.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider that orders users primarily by FailedPasswordAnswerAttemptCount.
        /// </summary>
        public class QueryFromFailedPasswordAnswerAttemptCount : QueryProvider
        {
            /// <summary>
            /// The given key names decide which properties break ties when counts are equal.
            /// </summary>
            public QueryFromFailedPasswordAnswerAttemptCount(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Copies the provider with the same keys array and p.
                return new QueryFromFailedPasswordAnswerAttemptCount(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Returns the query ordered by FailedPasswordAnswerAttemptCount and then by the
            /// then-by and keys, filtered by the lastItem and current-filter conditions. It returns
            /// null on failure.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // The Sorter.Ascending flag and the runtime type of Source together pick one
                    // of four OrderBy forms.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.FailedPasswordAnswerAttemptCount);
                    else
                        res = Source.OrderBy(d => d.FailedPasswordAnswerAttemptCount);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.FailedPasswordAnswerAttemptCount);
                    else
                        res = Source.OrderByDescending(d => d.FailedPasswordAnswerAttemptCount);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    // After this call res includes the then-by ordering, provided suc is true.
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Key matching uses token names. Tokens whose names are not in _keys are
                    // ignored.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        // Candidates already on the forward path are skipped.
                        if (tonextp) continue;
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        // Each surviving key is appended to res in the sorter's direction.
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    // Without a filter, the cached parameter is created once and reused.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // The lastItem-based predicate is generated over de, and suc is updated.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // The joined delegate runs both conditions with &&, and it is kept apart
                        // from pred0 so it does not call itself.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // Queryable res receives the expression. Otherwise pred1 ?? pred0 picks the
                    // delegate.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider with FailedPasswordAnswerAttemptWindowStart as the primary sort key.
        /// </summary>
        public class QueryFromFailedPasswordAnswerAttemptWindowStart : QueryProvider
        {
            /// <summary>
            /// Keeps the key array for use by GenQuery and CreateCopy.
            /// </summary>
            public QueryFromFailedPasswordAnswerAttemptWindowStart(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // New provider of this type, carrying the same key array reference and p.
                return new QueryFromFailedPasswordAnswerAttemptWindowStart(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Builds the FailedPasswordAnswerAttemptWindowStart-first query and narrows it by the
            /// lastItem and filter conditions. It returns null when any helper fails.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // Queryable sources get an expression-based ordering, other sources a
                    // delegate-based one.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.FailedPasswordAnswerAttemptWindowStart);
                    else
                        res = Source.OrderBy(d => d.FailedPasswordAnswerAttemptWindowStart);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.FailedPasswordAnswerAttemptWindowStart);
                    else
                        res = Source.OrderByDescending(d => d.FailedPasswordAnswerAttemptWindowStart);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    // The then-by node replaces res through ref.
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Only then-by tokens whose names are in _keys are considered for appending.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        // A match on ForwardPath skips the append for that key.
                        if (tonextp) continue;
                        // The token's direction is set from the sorter just before its ordering is
                        // appended.
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    // A parameter is created and cached only when there is no filter and none
                    // exists yet.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // GenSeqPredicates fills pred and pred0 from lastItem and the keys.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // When both conditions exist, the two bodies are ANDed into one lambda
                        // over de.
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // res is checked again, then filtered with the form of the condition that
                    // suits it.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider that orders users first by FailedPasswordAttemptCount.
        /// </summary>
        public class QueryFromFailedPasswordAttemptCount : QueryProvider
        {
            /// <summary>
            /// Stores the key names that GenQuery uses for tie-breaking orderings and for the
            /// sequence predicate.
            /// </summary>
            public QueryFromFailedPasswordAttemptCount(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Gives back a provider of the same kind with the keys and p of this one.
                return new QueryFromFailedPasswordAttemptCount(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Orders by FailedPasswordAttemptCount, extends the ordering, then filters. Each
            /// helper's failure returns null with suc false.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // Which OrderBy runs depends on whether Source is queryable: an expression for
                    // providers, a delegate in memory.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.FailedPasswordAttemptCount);
                    else
                        res = Source.OrderBy(d => d.FailedPasswordAttemptCount);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.FailedPasswordAttemptCount);
                    else
                        res = Source.OrderByDescending(d => d.FailedPasswordAttemptCount);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    // Applies the sorter's current then-by to res by reference.
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Selects the then-by tokens named by _keys.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        // A key already on the forward path is not appended.
                        if (tonextp) continue;
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        // The key ordering follows in the sorter's direction, and res is replaced
                        // through ref.
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    // The cached lambda parameter is created the first time it is needed.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // Sequence predicates are derived from lastItem and the keys, over parameter de.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // The combined delegate goes into pred1, because assigning it to pred0,
                        // which it captures, would make it recurse.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // The expression is applied to queryable results and a delegate to other
                    // results.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider with FailedPasswordAttemptWindowStart as the primary ordering.
        /// </summary>
        public class QueryFromFailedPasswordAttemptWindowStart : QueryProvider
        {
            /// <summary>
            /// The keys are stored as given, and null or empty arrays turn off the key orderings.
            /// </summary>
            public QueryFromFailedPasswordAttemptWindowStart(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Duplicates this provider with the shared keys array and p.
                return new QueryFromFailedPasswordAttemptWindowStart(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Produces the FailedPasswordAttemptWindowStart-first query, filtered by the lastItem
            /// and current-filter conditions, or null when a helper fails.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // An ascending ordering through Queryable or Enumerable, depending on the
                    // runtime type of Source.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.FailedPasswordAttemptWindowStart);
                    else
                        res = Source.OrderBy(d => d.FailedPasswordAttemptWindowStart);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.FailedPasswordAttemptWindowStart);
                    else
                        res = Source.OrderByDescending(d => d.FailedPasswordAttemptWindowStart);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    // The then-by node rewrites res by ref, after the primary ordering.
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Gathers the then-by tokens whose names appear in _keys.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        // Skips a key that is already on ForwardPath.
                        if (tonextp) continue;
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        // Appends the key ordering in the direction given by Sorter.Ascending.
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                // The filter's parameter becomes de so the conditions share a single parameter.
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // The lastItem-based condition is created here, and a failure returns null.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // Joins the sequence predicate and the filter in one expression over de.
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // Queryable results take the expression form, and others take a delegate.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider whose primary ordering is LastLoginDate.
        /// </summary>
        public class QueryFromLastLoginDate : QueryProvider
        {
            /// <summary>
            /// Key names for tie-breaking among users with the same LastLoginDate.
            /// </summary>
            public QueryFromLastLoginDate(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // Copies the LastLoginDate provider, sharing the keys array and carrying over p.
                return new QueryFromLastLoginDate(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Builds the LastLoginDate-first query through the sort, then-by, key and filter
            /// stages. It returns null with suc false on the first failure.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // Queryable sources get a translatable ordering expression, and enumerable
                    // sources get an in-memory sort.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.LastLoginDate);
                    else
                        res = Source.OrderBy(d => d.LastLoginDate);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.LastLoginDate);
                    else
                        res = Source.OrderByDescending(d => d.LastLoginDate);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    // The then-by is added to res through ref.
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Candidate key tokens are the then-bys named in _keys.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        // Keys found on the forward path are skipped.
                        if (tonextp) continue;
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        // Each remaining key is appended in the primary direction.
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    // The shared parameter is created only once for filterless calls.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // pred and pred0 come back as the two forms of the lastItem-based condition.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // The && delegate is kept in pred1 because it calls pred0 at run time.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // The expression is used for queryable res and a delegate otherwise.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                return res;
            }
    
            #endregion
        }
    
        /// <summary>
        /// Provider that sorts users first by LastPasswordChangedDate.
        /// </summary>
        public class QueryFromLastPasswordChangedDate : QueryProvider
        {
            /// <summary>
            /// Key names that break ties among users with equal LastPasswordChangedDate values.
            /// </summary>
            public QueryFromLastPasswordChangedDate(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                // A new provider of this type with the same keys reference and p.
                return new QueryFromLastPasswordChangedDate(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Composes the LastPasswordChangedDate-first query and returns it, or returns null
            /// with suc false when a helper fails.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // Picks the queryable or enumerable OrderBy from the runtime type of Source.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.LastPasswordChangedDate);
                    else
                        res = Source.OrderBy(d => d.LastPasswordChangedDate);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.LastPasswordChangedDate);
                    else
                        res = Source.OrderByDescending(d => d.LastPasswordChangedDate);
                }
    
                if (Sorter.CurrThenBy != null)
                {
                    // The then-by node extends res through ref.
                    Sorter.CurrThenBy.Node.UpdateQuery<User>(ref res, out suc);
                    if (!suc) return null;
                }
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    // Keeps only the then-by tokens whose names are listed in _keys.
                    IEnumerable<SortToken> pkeyNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var npath = Sorter.ForwardPath;
                    foreach (var pnode in pkeyNodes)
                    {
                        if (pnode.IsEntityAccess || (pnode.PrevBy != null && pnode.PrevBy.IsEntityAccess)) continue;
                        bool tonextp = false;
                        foreach (var np in npath)
                        {
                            if (np.Name == pnode.Name)
                            {
                                tonextp = true;
                                break;
                            }
                        }
                        // A key already applied on the forward path is not appended again.
                        if (tonextp) continue;
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        // Appends the key ordering in the sorter's direction, replacing res
                        // through ref.
                        pnode.Node.Append<User>(ref res, Sorter.Ascending, out node, out suc);
                        if (!suc) return null;
                    }
                }
                #endregion
    
                #region seqkeys
                Expression<Func<User, bool>> pred = null;
                Func<User, bool> pred0 = null;
                Func<User, bool> pred1 = null;
    
                ParameterExpression de;
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    // Creates and caches the lambda parameter when no filter provides one.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // Generates the lastItem-based condition over de, and the method stops on failure.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        // The combined delegate is held in pred1 so that pred0 stays the bare
                        // sequence predicate.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // res is checked again and filtered with the matching form of the condition.
                    if (res is IQueryable<User>)
                        res = res.AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 ?? pred0);
                }
                #endregion
    
                // Every helper succeeded by this point, so suc is true when res is returned.
                return res;
            }
    
            #endregion
        }
        #endregion
    }
    #endregion
}
