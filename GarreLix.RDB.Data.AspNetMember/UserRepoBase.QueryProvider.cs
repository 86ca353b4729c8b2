/*
 * Builds the filters, SQL and LINQ queries used to page through User records in a fixed order. A
 * static global filter is built by InitGlobalFilter, and InitQuery folds it into each per-query
 * filter. Per-query filters are cached in Predicates, a static dictionary shared by every provider
 * and guarded by locks. Because each cached entry embeds the global filter that was current when
 * it was built, InitGlobalFilter clears the cache, and it should run before InitQuery. InitQuery
 * sets the current expression and delegate that GenQuery, RepoSqlQuery and EntityFilter read.
 * GetEntityProperty turns a sort token into either a member path or a literal value taken from the
 * last item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    #region UserRepoBase

    public abstract partial class UserRepoBase : IJointSet
    {
        #region QueryProvider

        public abstract partial class QueryProvider : QueryProviderBase
        {
            private static IExpressionNode _nullExprKey = new UserFilter();
            /// <summary>
            /// Each entry holds exactly three items in fixed order: index 0 is the combined filter
            /// expression, 1 is the filter code string and 2 is its compiled delegate. It is
            /// static, so all providers share it, and every access goes through lock(Predicates).
            /// </summary>
            protected static Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();
            protected static Dictionary<string, ArrayList> SeqFilters = new Dictionary<string, ArrayList>();

            /// <summary>
            /// Global filter that InitGlobalFilter grows by AndAlso; null means no global filter.
            /// InitQuery reuses its parameter so that both bodies bind to the same
            /// ParameterExpression.
            /// </summary>
            protected static Expression<Func<User, bool>> BuildinFilter = null;
            /// <summary>
            /// Compiled form of BuildinFilter; InitGlobalFilter sets or clears both fields
            /// together.
            /// </summary>
            protected static Func<User, bool> BuildinFilter0 = null;

            #region Functions
            /// <summary>
            /// Maps a sort token name to text. For most properties it returns a member path, and
            /// with expr true the caller treats that as an expression. When the value on the item
            /// is null, or the property is a date, it sets expr false and returns a literal built
            /// from the item's value instead. term is set true for every known name. An unknown
            /// name gives suc false and an empty string. Example: for token "ID" with Prefix true
            /// and Path "A.", the result is "lastItem.A.ID"; with Prefix false it is "A.ID".
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                expr = true;
                suc = true;
                                
                    // Resolves the User along Path. If the previous token is an entity access,
                    // only the last path segment is followed. item0 is read only by the nullable
                    // and date cases; the plain value cases return a path without touching it.
                    var item0 = GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess) as User;
            switch (Node.Name)
            {
            // Non-nullable value properties need no null check, so the path is returned directly.
            case "ID": term = (true); 
            if (Prefix)return "lastItem." + Path + "ID";
    		else return Path + "ID";
    
 
                 
            case "Username": term = (true); 
            if (Prefix)return "lastItem." + Path + "Username";
    		else return Path + "Username";
    
 
                 
            case "Password": term = (true); 
            if (Prefix)return "lastItem." + Path + "Password";
    		else return Path + "Password";
    
 
                 
            case "PasswordFormat": term = (true); 
            if (Prefix)return "lastItem." + Path + "PasswordFormat";
    		else return Path + "PasswordFormat";
    
 
                 
            case "PasswordQuestion": term = (true); 
            // A null value cannot be compared through a path, so the literal "null" is returned
            // with expr false.
            if (item0.PasswordQuestion == null)
    		{
                expr = false; return "null";
    		}
    
     
            if (Prefix)return "lastItem." + Path + "PasswordQuestion";
    		else return Path + "PasswordQuestion";
    
 
                 
            case "PasswordAnswer": term = (true); 
            if (item0.PasswordAnswer == null)
    		{
                expr = false; return "null";
    		}
    
     
            if (Prefix)return "lastItem." + Path + "PasswordAnswer";
    		else return Path + "PasswordAnswer";
    
 
                 
            case "FirstName": term = (true); 
            if (item0.FirstName == null)
    		{
                expr = false; return "null";
    		}
    
     
            if (Prefix)return "lastItem." + Path + "FirstName";
    		else return Path + "FirstName";
    
 
                 
            case "LastName": term = (true); 
            if (item0.LastName == null)
    		{
                expr = false; return "null";
    		}
    
     
            if (Prefix)return "lastItem." + Path + "LastName";
    		else return Path + "LastName";
    
 
                 
            // Dates become literal text in the invariant culture with millisecond precision and a
            // " Utc" suffix. expr is false, so the text is used as a value, not as a path.
            case "CreateOn": expr = false; term = (true); 
            return item0.CreateOn.ToString("yyyy-MM-dd HH:mm:ss.fff",  System.Globalization.CultureInfo.InvariantCulture) + " Utc";
    
                 
            case "IsAnonymous": term = (true); 
            if (Prefix)return "lastItem." + Path + "IsAnonymous";
    		else return Path + "IsAnonymous";
    
 
                 
            case "IsApproved": term = (true); 
            if (Prefix)return "lastItem." + Path + "IsApproved";
    		else return Path + "IsApproved";
    
 
                 
            case "PasswordSalt": term = (true); 
            if (Prefix)return "lastItem." + Path + "PasswordSalt";
    		else return Path + "PasswordSalt";
    
 
                 
            case "Status": term = (true); 
            if (Prefix)return "lastItem." + Path + "Status";
    		else return Path + "Status";
    
 
                 
            case "Email": term = (true); 
            if (item0.Email == null)
    		{
                expr = false; return "null";
    		}
    
     
            if (Prefix)return "lastItem." + Path + "Email";
    		else return Path + "Email";
    
 
                 
            case "TimeZone": term = (true); 
            // Nullable value types are checked with HasValue; the path is returned only when a
            // value is present.
            if (!item0.TimeZone.HasValue)
    		{
                expr = false; return "null";
    		}
    
     
            if (Prefix)return "lastItem." + Path + "TimeZone";
    		else return Path + "TimeZone";
    
 
                 
            case "FailedPasswordAnswerAttemptCount": term = (true); 
            if (!item0.FailedPasswordAnswerAttemptCount.HasValue)
    		{
                expr = false; return "null";
    		}
    
     
            if (Prefix)return "lastItem." + Path + "FailedPasswordAnswerAttemptCount";
    		else return Path + "FailedPasswordAnswerAttemptCount";
    
 
                 
            // expr is cleared before the null check, so both outcomes return a literal: either
            // "null" or the formatted date.
            case "FailedPasswordAnswerAttemptWindowStart": expr = false; term = (true); 
            if (!item0.FailedPasswordAnswerAttemptWindowStart.HasValue)
    		{
                expr = false; return "null";
    		}
    
     
            return item0.FailedPasswordAnswerAttemptWindowStart.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
    
                 
            case "FailedPasswordAttemptCount": term = (true); 
            if (!item0.FailedPasswordAttemptCount.HasValue)
    		{
                expr = false; return "null";
    		}
    
     
            if (Prefix)return "lastItem." + Path + "FailedPasswordAttemptCount";
    		else return Path + "FailedPasswordAttemptCount";
    
 
                 
            case "FailedPasswordAttemptWindowStart": expr = false; term = (true); 
            if (!item0.FailedPasswordAttemptWindowStart.HasValue)
    		{
                expr = false; return "null";
    		}
    
     
            return item0.FailedPasswordAttemptWindowStart.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
    
                 
            case "LastLoginDate": expr = false; term = (true); 
            if (!item0.LastLoginDate.HasValue)
    		{
                expr = false; return "null";
    		}
    
     
            return item0.LastLoginDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
    
                 
            case "LastPasswordChangedDate": expr = false; term = (true); 
            if (!item0.LastPasswordChangedDate.HasValue)
    		{
                expr = false; return "null";
    		}
    
     
            return item0.LastPasswordChangedDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
    
            }
            // Reached only when the name matches no case; suc false tells the caller that the name
            // is not a User property.
            suc = false;
            return "";
            }
    
            /// <summary>
            /// Walks Path by reflection, one property per dot-separated segment, and returns the
            /// result cast to User. A blank Path returns item itself. Example: Path "A.B." is
            /// trimmed and split into ["A","B"]. With last true only property B is read from item;
            /// otherwise A is read first, then B on that value. A final value that is not a User
            /// gives null.
            /// </summary>
            protected User GetItem(object item, bool last)
            {
                if (Path.Trim() == "") return item as User;
    
                var paths = Path.TrimEnd('.').Split('.');
                var obj = item;
                if (last)
                {
                    var p = obj.GetType().GetProperty(paths[paths.Length - 1]);
                    obj = p.GetValue(obj, null);
                }
                else for (int i = 0; i < paths.Length; i++)
                {
                    var p = obj.GetType().GetProperty(paths[i]);
                    obj = p.GetValue(obj, null);
                }
                return obj as User;
            }
    
            /// <summary>
            /// Uses the cached predicate when one exists for this filter.
            /// </summary>
            public void InitQuery(IExpressionNode pexpr)
            {
                InitQuery(pexpr, false);
            }
            /// <summary>
            /// The lock is needed because Predicates is static and shared across providers.
            /// </summary>
            private static bool TryGetPredicate(IExpressionNode key, out ArrayList predata)
            {
                lock (Predicates) return Predicates.TryGetValue(key, out predata);
            }
            /// <summary>
            /// Sets the current filter for this provider from the cache, or builds it when refresh
            /// is true or no entry exists. When a global filter is set, the result is
            /// (!d.IsRecorded || global) &amp;&amp; local, or just the first part when there is no
            /// local filter. Example: a User with IsRecorded false passes the global part, so only
            /// the local filter decides for it.
            /// </summary>
            public void InitQuery(IExpressionNode pexpr, bool refresh)
            {
                // Recorded before the cache lookup, so it is set on both the hit and the miss
                // path.
                LocalFilterExpr = pexpr;
    
                var key = pexpr ?? _nullExprKey ;
                ArrayList predata = null;
                if (refresh || !TryGetPredicate(key, out predata))
                {
                    predata = new ArrayList();
                    Expression<Func<User, bool>> pred = null;
                    if (pexpr != null)
                    {
                        // Reuses the global filter's parameter so pred.Body can be merged with
                        // BuildinFilter.Body in one lambda. Bodies built on different parameters
                        // could not share a single lambda parameter.
                        var d = BuildinFilter == null ? Expression.Parameter(typeof(User), "d") : BuildinFilter.Parameters[0];
                        // Output also fills FilterExprCode, which is cached alongside the
                        // expression.
                        var bd = pexpr.Output(d, out FilterExprCode);
                        pred = Expression.Lambda<Func<User, bool>>(bd, new ParameterExpression[] { d });
                    }
                    else pred = null;
    
                    // Three cases: no global filter, where the local filter is used as is and may
                    // be null; global plus local; and global only.
                    if (BuildinFilter == null)
                    {
                        _currFilter = pred;
                        _currFilter0 = (_currFilter == null) ? null: _currFilter.Compile();
                    }
                    else if (pred != null)
                    {
                        var de = BuildinFilter.Parameters[0];
                        // The global filter applies only to items whose IsRecorded is true; other
                        // items pass it unconditionally.
                        var ne = Expression.Not(Expression.PropertyOrField(de, "IsRecorded"));
                        var ex = Expression.OrElse(ne, BuildinFilter.Body);
                        _currFilter = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(ex, pred.Body), new ParameterExpression[] { de });
                        _currFilter0 = _currFilter.Compile();
                    }
                    else
                    {
                        var de = BuildinFilter.Parameters[0];
                        var ne = Expression.Not(Expression.PropertyOrField(de, "IsRecorded"));
                        var ex = Expression.OrElse(ne, BuildinFilter.Body);
                        _currFilter = Expression.Lambda<Func<User, bool>>(ex, new ParameterExpression[] { de });
                        _currFilter0 = _currFilter.Compile();
                    }
    
                    // This order must match the index reads on the cache-hit path below.
                    predata.Add(_currFilter);
                    predata.Add(FilterExprCode);
                    predata.Add(_currFilter0);
    
                    // An absent key is added. An existing entry, whether refreshed or added by
                    // another call since the lookup, is overwritten in place.
                    lock (Predicates)
                    {
                    if (!Predicates.ContainsKey(key))
                        Predicates.Add(key, predata);
                    else Predicates[key] = predata;
                    }
                }
                else
                {
                    // On a cache hit the three fields are restored by index, including
                    // FilterExprCode, which Output would otherwise have set.
                    _currFilter = predata[0] as Expression<Func<User, bool>>;
                    FilterExprCode = predata[1] as string;
                    _currFilter0 = predata[2] as Func<User, bool>;
                }
                // Set on both paths; RepoSqlQuery renders this node to SQL separately from the
                // compiled filter.
                CurrFilterExpr = pexpr;
            }
    
            /// <summary>
            /// With null, clears the cache and the global filter and returns an empty string.
            /// Otherwise it ANDs pexpr onto any existing global filter, so repeated calls
            /// accumulate conditions rather than replace them. Returns the representation text
            /// produced by Output for the newly added part only.
            /// </summary>
            public static string InitGlobalFilter(IExpressionNode pexpr)
            {
                if (pexpr == null)
                {
                    if (Predicates != null) lock (Predicates) Predicates.Clear();
                    BuildinFilter = null;
                    BuildinFilter0 = null;
                    return "";
                }
                // Every cached predicate was built against the previous global filter, so the
                // cache must be cleared before the global filter changes. The null-reset path
                // above clears it as well before returning.
                if (Predicates != null) lock (Predicates) Predicates.Clear();
                string repr;
                if (BuildinFilter == null)
                {
                    // First global filter: a fresh parameter named "d" becomes the shared
                    // parameter for later merges.
                    var d = System.Linq.Expressions.Expression.Parameter(typeof(User), "d");
                    var bd = pexpr.Output(d, true, out repr);
                    BuildinFilter = Expression.Lambda<Func<User, bool>>(bd, new ParameterExpression[] { d });
                    BuildinFilter0 = BuildinFilter.Compile();
                }
                else
                {
                    // Reuses the existing parameter so the old body and the new body bind to the
                    // same ParameterExpression in the combined lambda.
                    var de = BuildinFilter.Parameters[0];
                    var bd = pexpr.Output(de, true, out repr);
                    var ex = Expression.AndAlso(BuildinFilter.Body, bd);
                    BuildinFilter = Expression.Lambda<Func<User, bool>>(ex, new ParameterExpression[] { de });
                    BuildinFilter0 = BuildinFilter.Compile();
                }
                return repr;
            }
    
            /// <summary>
            /// Drops one cached entry so that the next InitQuery with this key rebuilds it against
            /// the current global filter.
            /// </summary>
            public void RemoveFilter(IExpressionNode key)
            {
                lock (Predicates) Predicates.Remove(key);
            }
    
            /// <summary>
            /// Adapts the current compiled filter to IDbEntity; it is null when no filter is set.
            /// The returned lambda reads _currFilter0 each time it is called, so it follows later
            /// InitQuery calls. An entity that is not a User reaches the filter as null.
            /// </summary>
            public Func<IDbEntity, bool> EntityFilter
            {
                get
                {
                    if (_currFilter0 == null) return null;
                    return (e) => _currFilter0((e as User));
                }
            }
    
            /// <summary>
            /// Builds the SQL for one page. It adds ordering from Sorter, then the extra key sorts,
            /// then the filter text. The filter is the sequence predicate derived from lastItem and
            /// the keys, ANDed with the current filter node and with any "User" context filter.
            /// Returns null with suc false when GenSeqPredicates fails.
            /// </summary>
            public SqlQueryExpr RepoSqlQuery(CallContext cntx, UserRepoBase repo, IRepoSpecs rspecs, User lastItem, out bool suc, out SetRefTree joins)
            {
    			// Key names are filled in from _skeys once, and only when _keys was not given.
    			if (_keys == null && _skeys != null)
                {
                    var ss = new System.Collections.Generic.List<string>();
                    foreach (var s in _skeys) ss.Add(s.Name);
                    _keys = ss.ToArray();
                }
                suc = true;
                SqlQueryExpr query = new SqlQueryExpr();
                joins = new SetRefTree();
                Sorter.ToSql(cntx, rspecs, query, joins);
    
                #region sortkeys
                if (_keys != null && _keys.Length > 0)
                {
                    var ppkeys = Sorter.ThenBys;
                    // Only ThenBy tokens named in _keys are candidates. Tokens that are entity
                    // accesses, or that follow one, are skipped, and so are tokens already on
                    // ForwardPath, so no key is ordered twice. Example: with keys ["ID"] and ID
                    // already on ForwardPath, nothing is added.
                    IEnumerable<SortToken> pkeyNodes = ppkeys.Where(d => _keys.Contains(d.Name));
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
                        // Extra key sorts take the sorter's current direction so that the whole
                        // order stays consistent.
                        pnode.CurrDir = Sorter.CurrDir;
                        pnode.ToSql(cntx, rspecs, query, joins);
                    }
                }
                #endregion
    
                #region seqkeys
    
                Expression<Func<User, bool>> pred;
                Func<User, bool> pred0 = null;
    
                ParameterExpression de;
                // Uses the current filter's parameter when there is one so predicates can be
                // combined with it. Otherwise a parameter is created once and kept in
                // curr_lambda_para.
                if (_currFilter != null)
                    de = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(User), "d");
                    de = curr_lambda_para;
                }
                // Only the returned node is used here. The pred and pred0 outputs serve the LINQ
                // path in GenQuery.
                var seqExpr = GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (seqExpr != null)
                {
                    string r;
                    // The sequence predicate is written first into query.FilterExpr; later parts
                    // wrap or extend it.
                    seqExpr.ToSql(cntx, rspecs, query, joins, lastItem, false, out r);
    
                    if (CurrFilterExpr != null)
                    {
                        var query1 = new SqlQueryExpr();
                        CurrFilterExpr.ToSql(cntx, rspecs, query1, joins, lastItem, false, out r);
                        // Produces "( seq ) And ( current )".
                        query.FilterExpr.Insert(0, "( ");
                        query.FilterExpr.Append(" ) And ( " + query1.FilterExpr + " )");
                    }
    
                    if (cntx.ContextFilterExpr("User") != null && cntx.ContextFilterExpr("User") is IExpressionNode)
                    {
                        var filter = cntx.ContextFilterExpr("User") as IExpressionNode;
                        var query2 = new SqlQueryExpr();
                        filter.ToSql(cntx, rspecs, query2, joins, lastItem, false, out r);
                        // If the text is already wrapped, another And clause is appended;
                        // otherwise it is wrapped first. Example with all three parts: "( seq )
                        // And ( current ) And ( context )".
                        if (CurrFilterExpr != null)
                            query.FilterExpr.Append(" And ( " + query2.FilterExpr + " )");
                        else
                        {
                            query.FilterExpr.Insert(0, "( ");
                            query.FilterExpr.Append(" ) And ( " + query2.FilterExpr + " )");
                        }
                    }
                    
                }
                else if (CurrFilterExpr != null)
                {
                    string r;
                    // With no sequence predicate, the current filter's SQL is written straight
                    // into query.FilterExpr, then the context filter is ANDed on.
                    CurrFilterExpr.ToSql(cntx, rspecs, query, joins, lastItem, false, out r);
                    if (cntx.ContextFilterExpr("User") != null && cntx.ContextFilterExpr("User") is IExpressionNode)
                    {
                        var filter = cntx.ContextFilterExpr("User") as IExpressionNode;
                        var query2 = new SqlQueryExpr();
                        filter.ToSql(cntx, rspecs, query2, joins, lastItem, false, out r);
                        query.FilterExpr.Insert(0, "( ");
                        query.FilterExpr.Append(" ) And ( " + query2.FilterExpr + " )");
                    }
                }
                else if (cntx.ContextFilterExpr("User") != null && cntx.ContextFilterExpr("User") is IExpressionNode)
                {
                    string r;
                    var filter = cntx.ContextFilterExpr("User") as IExpressionNode;
                    // Only the context filter applies, so it is written directly without
                    // parentheses.
                    filter.ToSql(cntx, rspecs, query, joins, lastItem, false, out r);
                }
                #endregion
    
                return query;
            }
            #endregion
        }
    
        /// <summary>
        /// LINQ query generator whose primary order is ID; _keys names the extra sort keys used for
        /// sorting and for the sequence predicate.
        /// </summary>
        public class QueryFromID : QueryProvider
        {
            public QueryFromID(string[] keys)
            {
                _keys = keys;
            }
    
            /// <summary>
            /// The copy shares the same _keys array and p value with the original.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromID(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Orders Source by ID in the sorter's direction, applies the current ThenBy and the
            /// extra key sorts, then filters by the sequence predicate from lastItem combined with
            /// the current filter. Returns null with suc false if any step fails.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    // The runtime check picks the Queryable overload so that an IQueryable source
                    // receives an expression tree instead of a delegate.
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.ID);
                    else
                        res = Source.OrderBy(d => d.ID);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.ID);
                    else
                        res = Source.OrderByDescending(d => d.ID);
                }
    
                // Applies the current secondary ordering after the primary one.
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
                        // Same skipping rules as in RepoSqlQuery: entity-access tokens and tokens
                        // already on ForwardPath are not appended.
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
                        pnode.CurrDir = Sorter.CurrDir;
                        SortNode node;
                        // Adds each remaining key as a further ordering of res; the node output is
                        // not used here.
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
                // Fills pred (expression) and pred0 (delegate) from lastItem and the keys; either
                // may be null when there is no sequence predicate.
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // Both forms are ANDed: the expression for IQueryable sources, and pred1
                        // for in-memory sources, so pred0 keeps only the sequence predicate.
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        // With no sequence predicate, the current filter alone is applied.
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                if (pred != null)
                {
                    // In-memory sources take pred1 when both predicates exist, otherwise pred0.
                    // Example: with a sequence predicate and no current filter, pred1 stays null
                    // and pred0 is used.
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
        /// Same generator as QueryFromID, except that the primary order is Username.
        /// </summary>
        public class QueryFromUsername : QueryProvider
        {
            public QueryFromUsername(string[] keys)
            {
                _keys = keys;
            }
    
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromUsername(_keys) { p = p, _keys = _keys };
            }
    
            #region Functions
            /// <summary>
            /// Orders by Username, then applies the ThenBy, the key sorts and the combined filter
            /// exactly as the ID variant does.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> res;
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderBy(d => d.Username);
                    else
                        res = Source.OrderBy(d => d.Username);
                }
                else
                {
                    if (Source is IQueryable<User>)
                        res = Source.AsQueryable().OrderByDescending(d => d.Username);
                    else
                        res = Source.OrderByDescending(d => d.Username);
                }
    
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
                GenSeqPredicates(cntx, lastItem, _keys, de, out pred, out pred0, out suc);
                if (!suc) return null;
    
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        // Expression and delegate forms of sequence predicate AND current filter,
                        // kept separate so that each source kind gets a matching form.
                        pred = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), new ParameterExpression[] { de });
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
    
                // Skips the Where call entirely when neither a sequence predicate nor a current
                // filter exists.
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
    
        public partial class QueryFromPassword : QueryProvider
        {
            /// <summary>
            /// Stores the extra sort key names used for ordering and for the sequence predicate.
            /// </summary>
            public QueryFromPassword(string[] keys)
            {
                _keys = keys;
            }
    
            /// <summary>
            /// The copy carries over p and the same _keys array.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromPassword(_keys) { p = p, _keys = _keys };
            }
        }
        #endregion
    }
    #endregion
}
