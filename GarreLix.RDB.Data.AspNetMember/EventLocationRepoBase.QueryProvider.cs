/*
 * Turns the sort keys and filters of EventLocation queries into LINQ predicates and SQL query
 * parts, so that results can be filtered and read page by page. QueryProvider parses filter text
 * into expression nodes and compiles them into delegates. It stores these in two static caches
 * guarded by one lock: Predicates, keyed by filter node, and SeqFilters, keyed by event id plus
 * predicate text. InitGlobalFilter builds a static built-in filter, and InitQuery merges it into
 * each provider's current filter. EntityFilter and RepoSqlQuery then read the fields that
 * InitQuery filled. CurrentTableQueryProvider passes every token lookup on to the provider of the
 * node's CurrThenBy token.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract  partial class EventLocationRepoBase
    {
        #region Query Provider

        /// <summary>
        /// Both set type ids return the same string, so providers derived from this class report
        /// the set as its own parent set.
        /// </summary>
        public abstract class QueryProviderBase : QueryGenerator
        {
            override public string SetTypeID
            {
                get
                {
                    return "EventLocationSetDS";
                }
            }

            override public string ParentSetTypeID
            {
                get
                {
                    return "EventLocationSetDS";
                }
            }
        }

        /// <summary>
        /// Provider for the back-tracking option that GetSortOptions adds as token 8. Its token
        /// lookups resolve nothing themselves; they pass each request on to the next token in the
        /// chain.
        /// </summary>
        public class CurrentTableQueryProvider : QueryGenerator
        {
            override public string SetTypeID
            {
                get
                {
                    return "EventLocationSetDS";
                }
            }

            override public string ParentSetTypeID
            {
                get
                {
                    return "EventLocationSetDS";
                }
            }

            override public IExpressionNode CreateParser()
            {
                 return null;
            }

            /// <summary>
            /// Sort tokens given at construction; CreateCopy passes the same array reference on to
            /// the copy.
            /// </summary>
            private SortToken[] _keys = null;

            public CurrentTableQueryProvider(SortToken[] keys)
            {
                _keys = keys;
            }

            override public QueryGenerator CreateCopy()
            {
                CurrentTableQueryProvider provider = new CurrentTableQueryProvider(_keys);
                provider.p = this.p;
                return provider;
            }

            /// <summary>
            /// A lookup by name always succeeds. It returns an empty string, marks the result as an
            /// expression and counts one step.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                suc = true;
                expr = true;
                steps++;
                return "";
            }
            /// <summary>
            /// Counts one step and then asks the provider of the following token. Node.CurrThenBy
            /// must be set, or the member access throws.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                steps++;
                return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, ref steps, ref term, out expr, out suc);
            }

            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                steps++;
                return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, Prefix, ref steps, ref term, out expr, out suc);
            }
        }

        /// <summary>
        /// Base provider for EventLocation sort tokens. It turns a last-seen item into seek
        /// conditions, merges the per-query filter with the built-in filter, and writes order and
        /// filter clauses into a SqlQueryExpr.
        /// </summary>
        public abstract class QueryProvider : QueryProviderBase
        {
            private IEnumerable<EventLocation> _source;
            public IEnumerable<EventLocation> Source
            {
                get { return _source; }
                set { _source = value; }
            }

            public bool IsMainList
            {
                get { return true; }
            }

            public abstract IEnumerable<EventLocation> GenQuery(CallContext cntx, EventLocation lastItem, out bool suc);

            #region query operation

            /// <summary>
            /// A Dictionary cannot take a null key, so this node stands in as the Predicates key
            /// when InitQuery receives a null filter.
            /// </summary>
            static private IExpressionNode _nullExprKey = new EventLocationFilter();
            /// <summary>
            /// Each entry is an ArrayList holding the expression, the filter code text and the
            /// compiled delegate, in that order. InitQuery reads them back by index. The field is
            /// static, so every QueryProvider instance shares it.
            /// </summary>
            static protected Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();
            /// <summary>
            /// Each entry holds the expression, the compiled delegate, the lambda parameter and the
            /// parsed node, in that order. GenSeqPredicates reads and overwrites them by index.
            /// </summary>
            static protected Dictionary<string, ArrayList> SeqFilters = new Dictionary<string, ArrayList>();
            /// <summary>
            /// One lock guards both static caches.
            /// </summary>
            static private readonly object _cacheLock = new object();

            /// <summary>
            /// Names of the sort keys. RepoSqlQuery fills this from the Name of each token in
            /// _skeys the first time it runs with _keys still null.
            /// </summary>
            protected string[] _keys = null;
            protected SortToken[] _skeys = null;
            /// <summary>
            /// A lambda parameter kept for the life of the instance. When there is no current
            /// filter, RepoSqlQuery passes this same parameter object on every call, so a cached
            /// seek filter built with it still matches.
            /// </summary>
            protected ParameterExpression curr_lambda_para = null;

            protected IExpressionNode LocalFilterExpr = null;
            public IExpressionNode CurrFilterExpr = null;
            public IExpressionNode BuildinFilterExpr = null;
            /// <summary>
            /// Global filter shared by all instances. Each InitGlobalFilter call ANDs a new
            /// condition onto it, and a null argument resets it.
            /// </summary>
            static protected Expression<Func<EventLocation, bool>> BuildinFilter = null;
            static protected Func<EventLocation, bool> BuildinFilter0 = null;

            /// <summary>
            /// The local filter of this instance, combined with the built-in filter when one
            /// exists. InitQuery sets it, either freshly built or taken from Predicates.
            /// </summary>
            protected Expression<Func<EventLocation, bool>> _currFilter = null;
            protected Func<EventLocation, bool> _currFilter0 = null;
            /// <summary>
            /// Code text written by the filter node's Output call; it is cached together with the
            /// compiled filter.
            /// </summary>
            public string FilterExprCode = "";

            override public IExpressionNode CreateParser()
            {
                return new EventLocationFilter();
            }

            /// <summary>
            /// Builds the seek condition that selects rows after lastItem. A null lastItem returns
            /// null with suc true, so no seek condition is added. Otherwise GetSeqFilterExpression
            /// writes the predicate text from lastItem's key values. A cached entry is reused only
            /// when its stored parameter is the same object as d. If not, the text is parsed again,
            /// compiled with lastItem as a constant, and stored. suc is false when the text cannot
            /// be produced or cannot be parsed.
            /// </summary>
            protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, EventLocation lastItem, string[] Keys, ParameterExpression d, out Expression<Func<EventLocation, bool>> pred, out Func<EventLocation, bool> pred0, out bool suc)
            {
                suc = true;
                pred = null;
                pred0 = null;
                IExpressionNode rtExpr = null;
                if (lastItem != null)
                {
                    string predString = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);
                    if (!suc)
                        return null;

                    // For example, an EventID of "E" and predicate text "P" give the cache key
                    // "E_(P)".
                    string SeqHashKey = lastItem.EventID + "_(" + predString + ")";
                    ArrayList SeqFilter;
                    // The lock covers the whole if/else that follows, so the lookup and any write
                    // happen as one step.
                    lock (_cacheLock)
                    if (!SeqFilters.TryGetValue(SeqHashKey, out SeqFilter) || (SeqFilter[2] as ParameterExpression) != d)
                    {
                        IExpressionNode PredLambda = CreateParser();
                        IExpressionNode expr = ParseBlock(PredLambda, predString);
                        // ParseBlock returning the very node it was given marks a complete parse.
                        // Any other result, including null, sets suc to false.
                        if (expr != null && PredLambda == expr)
                        {
                            // lastItem is built into the expression as a constant, so the compiled
                            // predicate compares each row against that item's values.
                            ConstantExpression c = Expression.Constant(lastItem);
                            string entityKey;
                            Expression probj = expr.Output(d, c, false, out entityKey);
                            pred = Expression.Lambda<Func<EventLocation, bool>>(probj, new ParameterExpression[] { d });
                            pred0 = pred.Compile();
                            if (SeqFilter == null)
                            {
                                SeqFilter = new ArrayList();
                                SeqFilter.Add(pred);
                                SeqFilter.Add(pred0);
                                SeqFilter.Add(d);
                                SeqFilter.Add(PredLambda);

                                // A new key is added here. An existing key whose parameter differs
                                // has its four slots overwritten in place below.
                                SeqFilters.Add(SeqHashKey, SeqFilter);
                            }
                            else
                            {
                                SeqFilter[0] = pred;
                                SeqFilter[1] = pred0;
                                SeqFilter[2] = d;
                                SeqFilter[3] = PredLambda;
                            }
                            rtExpr = PredLambda;
                        }
                        else
                            suc = false;
                    }
                    else
                    {
                        pred = SeqFilter[0] as Expression<Func<EventLocation, bool>>;
                        pred0 = SeqFilter[1] as Func<EventLocation, bool>;
                        rtExpr = SeqFilter[3] as IExpressionNode;
                    }
                    return rtExpr;
                }
                return null;
            }

            #endregion query operation

            #region common EntityProperty

            /// <summary>
            /// Maps an EventLocation property name to code text that reads it from lastItem through
            /// Path. For example, an empty Path and "ClassName_" give "lastItem.ClassName_". For
            /// FileName_, FullInfo and LineNumber, a null value on the item returns the literal
            /// "null" with expr false, marking literal text rather than a member access. Every
            /// known name sets term to true. An unknown name sets suc to false and returns an empty
            /// string.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                expr = true;
                suc = true;
                // Passing false makes GetItem follow every segment of Path starting from item.
                EventLocation item0 = GetItem(item, false);
                switch (Name)
                {
                    case "EventID":
                        term = true;
                        return "lastItem." + Path + "EventID";
                    case "ClassName_":
                        term = true;
                        return "lastItem." + Path + "ClassName_";
                    case "MethodName_":
                        term = true;
                        return "lastItem." + Path + "MethodName_";
                    case "FileName_":
                        term = true;
                        if (item0.FileName_ == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "FileName_";
                    case "FullInfo":
                        term = true;
                        if (item0.FullInfo == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "FullInfo";
                    case "LineNumber":
                        term = true;
                        if (item0.LineNumber == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "LineNumber";
                }
                suc = false;
                return "";
            }

            /// <summary>
            /// Same lookup, with the "lastItem." prefix always added.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                return GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
            }

            /// <summary>
            /// Like the name lookup, but Prefix decides whether "lastItem." is put in front. The
            /// EventLogRef case calls the next provider with Prefix false, so only the outermost
            /// call adds the prefix. The case also sets the next provider's Path and loads the
            /// reference when needed.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                expr = true;
                suc = true;
                // When the previous token is an entity access, the caller passes the entity that
                // owns the last Path segment, so only that last segment is read from it.
                EventLocation item0 = GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess);
                switch (Node.Name)
                {
                    case "EventID":
                        term = true;
                        if (Prefix)
                            return "lastItem." + Path + "EventID";
                        else
                            return Path + "EventID";
                    case "ClassName_":
                        term = true;
                        if (Prefix)
                            return "lastItem." + Path + "ClassName_";
                        else
                            return Path + "ClassName_";
                    case "MethodName_":
                        term = true;
                        if (Prefix)
                            return "lastItem." + Path + "MethodName_";
                        else
                            return Path + "MethodName_";
                    case "FileName_":
                        term = true;
                        if (item0.FileName_ == null) { expr = false; return "null"; }
                        if (Prefix)
                            return "lastItem." + Path + "FileName_";
                        else
                            return Path + "FileName_";
                    case "FullInfo":
                        term = true;
                        if (item0.FullInfo == null) { expr = false; return "null"; }
                        if (Prefix)
                            return "lastItem." + Path + "FullInfo";
                        else
                            return Path + "FullInfo";
                    case "LineNumber":
                        term = true;
                        if (item0.LineNumber == null) { expr = false; return "null"; }
                        if (Prefix)
                            return "lastItem." + Path + "LineNumber";
                        else
                            return Path + "LineNumber";
                    // EventLogRef needs a following token naming the field to read. Without one,
                    // the method returns null with suc false.
                    case "EventLogRef":
                        if (Node.CurrThenBy == null) { suc = false; return null; }
                        steps++;
                        string code; 
                        string svpath = Node.CurrThenBy.Provider.Path;
                        // Makes the next provider build its text under this path. For example,
                        // with an empty Path it writes "EventLogRef.F" for a field F.
                        Node.CurrThenBy.Provider.Path = Path + "EventLogRef.";
                        EventLocation entity = item0;
                        // Loads the referenced EventLog through a repository made from the
                        // context's database context, but only when a context exists and the
                        // reference is not loaded yet. This lets the next provider read its
                        // values.
                        if (cntx != null && entity.EventLogRef == null)
                        {
                            EventLocationRepoBase repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateEventLocationRepo();
                            entity.EventLogRef = repo.LoadUpperEventLogRef(cntx, entity);
                        }

                        // With Prefix, a member path such as "EventLogRef.F" becomes
                        // "lastItem.EventLogRef.F", while a literal "null" (expr false) is kept as
                        // it is.
                        if (Prefix)
                        {
                            string code1 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, item0, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                            if (expr)
                                code = "lastItem." + code1;
                            else
                                code = code1;
                        }
                        else
                            code = Node.CurrThenBy.Provider.GetEntityProperty(cntx, item0, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                        if (!suc)
                            return null;
                        return code;
                        
                }
                suc = false;
                return "";
            }

            /// <summary>
            /// Finds the EventLocation that Path points to inside item, using reflection. A blank
            /// Path returns item itself. Otherwise the trailing dot is trimmed and the path is
            /// split, so "EventLogRef." becomes one segment. With last set, only the final segment
            /// is read; otherwise every segment is followed in order. The result is cast with as,
            /// so a value of another type comes back as null.
            /// </summary>
            protected EventLocation GetItem(object item, bool last)
            {
                string[] keysA;
                object item_ = item;
                if (Path.Trim() == "")
                    return item_ as EventLocation;
                else
                {
                    string p_ = Path;
                    keysA = p_.TrimEnd('.').Split('.');
                }
                if (last)
                {
                    PropertyInfo info_ = item_.GetType().GetProperty(keysA[keysA.Length - 1]);
                    item_ = info_.GetValue(item_, null);
                }
                else
                {
                    for (int i_ = 0; i_ < keysA.Length; i_++)
                    {
                        PropertyInfo info_ = item_.GetType().GetProperty(keysA[i_]);
                        item_ = info_.GetValue(item_, null);
                    }
                }
                return item_ as EventLocation;
            }

            #endregion common

            public QueryProvider()
            {
            }

            public void InitQuery(IExpressionNode pexpr)
            {
                InitQuery(pexpr, false);
            }

            /// <summary>
            /// Sets this instance's current filter for node pexpr, using the Predicates cache. The
            /// key is pexpr, or _nullExprKey when pexpr is null. On a cache miss, or when refresh
            /// is set, it builds the lambda, merges in the built-in filter, compiles the result and
            /// stores the three values. On a hit it restores them.
            /// </summary>
            public void InitQuery(IExpressionNode pexpr, bool refresh)
            {
                LocalFilterExpr = pexpr;
                ArrayList exprFilter;
                IExpressionNode rekey = pexpr != null ? pexpr : _nullExprKey;
                lock (_cacheLock)
                if (refresh || !Predicates.TryGetValue(rekey, out exprFilter))
                {
                    exprFilter = new ArrayList();

                    Expression<Func<EventLocation, bool>> currQeuryExpr = null;
                    if (pexpr != null)
                    {
                        // Reuses the built-in filter's parameter, so the local body and the
                        // built-in body share one parameter inside the combined lambda.
                        var d = BuildinFilter == null ? Expression.Parameter(typeof(EventLocation), "d") : BuildinFilter.Parameters[0];
                        Expression pobj = pexpr.Output(d, out FilterExprCode);
                        currQeuryExpr = Expression.Lambda<Func<EventLocation, bool>>(pobj, new ParameterExpression[] { d }); // linq One
                    }
                    else
                        currQeuryExpr = null;
                    
                    if (BuildinFilter == null)
                    {
                        _currFilter = currQeuryExpr;
                        _currFilter0 = _currFilter == null ? null : _currFilter.Compile(); // linq One
                    }
                    else if (currQeuryExpr != null)
                    {
                        var d = BuildinFilter.Parameters[0];
                        // The combined rule is (!IsRecorded || built-in) && local. For an item
                        // whose IsRecorded is false, only the local condition decides; when
                        // IsRecorded is true, both conditions must hold.
                        var inval = Expression.Not(Expression.PropertyOrField(d, "IsRecorded"));
                        var orexpr = Expression.OrElse(inval, BuildinFilter.Body);
                        var andexpr = Expression.AndAlso(orexpr, currQeuryExpr.Body);
                        _currFilter = Expression.Lambda<Func<EventLocation, bool>>(andexpr, new ParameterExpression[] { d }); // linq One
                        _currFilter0 =  _currFilter.Compile(); // linq One
                    }
                    else
                    {
                        var d = BuildinFilter.Parameters[0];
                        var inval = Expression.Not(Expression.PropertyOrField(d, "IsRecorded"));
                        var orexpr = Expression.OrElse(inval, BuildinFilter.Body);
                        _currFilter = Expression.Lambda<Func<EventLocation, bool>>(orexpr, new ParameterExpression[] { d }); // linq One
                        _currFilter0 = _currFilter.Compile(); // linq One
                    }

                    exprFilter.Add(_currFilter);
                    exprFilter.Add(FilterExprCode);
                    exprFilter.Add(_currFilter0);
                    // A cache miss without refresh means the key is absent, so it is added. A
                    // refresh replaces an existing entry or adds one.
                    if (!refresh || !Predicates.ContainsKey(rekey))
                        Predicates.Add(rekey, exprFilter);
                    else
                        Predicates[rekey] = exprFilter;
                }
                else
                {
                    // A cache hit restores the three values in the order they were stored.
                    _currFilter = exprFilter[0] as Expression<Func<EventLocation, bool>>;
                    FilterExprCode = exprFilter[1] as string;
                    _currFilter0 = exprFilter[2] as Func<EventLocation, bool>;
                }
                // The node is kept for RepoSqlQuery, which writes it out as SQL.
                CurrFilterExpr = pexpr;
            }

            /// <summary>
            /// Clears Predicates, because each cached filter contains the old built-in filter. A
            /// null node removes the built-in filter and returns an empty string. Otherwise the new
            /// condition is ANDed onto any existing built-in filter, so repeated calls narrow it.
            /// The method returns the code text of the part just added.
            /// </summary>
            public static string InitGlobalFilter(IExpressionNode pexpr)
            {
                lock (_cacheLock)
                if (Predicates != null)
                    Predicates.Clear();
                if( pexpr == null)
                {
                    BuildinFilter = null;
                    BuildinFilter0 = null;
                    return "";
                }

                string code;
                if (BuildinFilter == null)
                {
                    var d = Expression.Parameter(typeof(EventLocation), "d");
                    var pobj = pexpr.Output(d, true, out code);
                    BuildinFilter = Expression.Lambda<Func<EventLocation, bool>>(pobj, new ParameterExpression[] { d }); // linq One
                    BuildinFilter0 = BuildinFilter.Compile(); // linq One
                }
                else
                {
                    var d = BuildinFilter.Parameters[0];
                    var pobj = pexpr.Output(d, true, out code);
                    var andexpr = Expression.AndAlso(BuildinFilter.Body, pobj);
                    BuildinFilter = Expression.Lambda<Func<EventLocation, bool>>(andexpr, new ParameterExpression[] { d }); // linq One
                    BuildinFilter0 = BuildinFilter.Compile(); // linq One
                }
                return code;
            }

            /// <summary>
            /// Removes the cached entry for a filter node, so the next InitQuery with that node
            /// builds its filter again.
            /// </summary>
            public void RemoveFilter(IExpressionNode key)
            {
                lock (_cacheLock)
                    Predicates.Remove(key);
            }


            #region interface to observable objects

            /// <summary>
            /// Wraps the compiled current filter for callers working with IDbEntity; an entity that
            /// is not an EventLocation reaches the predicate as null. The lambda reads the field
            /// each time it runs, so a later InitQuery changes the result of a delegate handed out
            /// earlier.
            /// </summary>
            public Func<IDbEntity, bool> EntityFilter
            {
                get
                {
                    if (_currFilter0 == null)
                        return null;
                    return (e) => _currFilter0(e as EventLocation);
                }
            }

            #endregion

            #region sql query express

            /// <summary>
            /// Builds the SQL for one query. Sorter writes the main order and the joins, and the
            /// key tokens add further order clauses. The seek condition for lastItem, the current
            /// filter and the context filter for "EventLocation" are then joined with And. For
            /// example, seek S, filter F and context C give "( S ) And ( F ) And ( C )". When
            /// GenSeqPredicates fails, it returns null with suc false.
            /// </summary>
            public SqlQueryExpr RepoSqlQuery(CallContext cntx, 
                EventLocationRepoBase repo, IRepoSpecs rspecs, EventLocation lastItem, out bool suc, out SetRefTree joins)
            {
                if (_keys == null && _skeys != null)
                {
                    List<string> strs = new List<string>();
                    foreach (SortToken sk in _skeys)
                        strs.Add(sk.Name);
                    _keys = strs.ToArray();
                }

                suc = true;
                SqlQueryExpr expr = new SqlQueryExpr();

                joins = new SetRefTree();
                Sorter.ToSql(cntx, rspecs, expr, joins);
                // Each ThenBy named as a key and not already on the forward path adds its own
                // order clause, using the sorter's current direction. A token that is an entity
                // access, or that comes directly after one, is skipped.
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
                            s.ToSql(cntx, rspecs, expr, joins);
                        }
                    }
                }
                Expression<Func<EventLocation, bool>> pred = null;
                Func<EventLocation, bool> pred0 = null;
                ParameterExpression d1;
                // Uses the current filter's parameter, or the stable instance parameter, so a
                // cached seek filter built earlier with the same parameter is reused.
                if (_currFilter != null)
                    d1 = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(EventLocation), "d");
                    d1 = curr_lambda_para;
                }
                IExpressionNode expr_ = GenSeqPredicates(cntx, lastItem, _keys, d1, out pred, out pred0, out suc);
                if (!suc)
                    return null;
                if(expr_ != null)
                {
                    string cond;
                    expr_.ToSql(cntx, rspecs, expr, joins, lastItem, false, out cond);
                    if(CurrFilterExpr != null)
                    {
                        // The current filter is written into a separate query object and appended
                        // with its own parentheses, so it cannot change how the seek condition
                        // groups.
                        SqlQueryExpr subexpr = new SqlQueryExpr();
                        CurrFilterExpr.ToSql(cntx, rspecs, subexpr, joins, lastItem, false, out cond);
                        expr.FilterExpr.Insert(0, "( ");
                        expr.FilterExpr.Append(" ) And ( " + subexpr.FilterExpr + " )");
                    }
                    var cfref = cntx.ContextFilterExpr("EventLocation");
                    if(cfref != null && cfref is IExpressionNode)
                    {
                        IExpressionNode cfexpr = cfref as IExpressionNode;
                        SqlQueryExpr subexpr = new SqlQueryExpr();
                        cfexpr.ToSql(cntx, rspecs, subexpr, joins, lastItem, false, out cond);
                        if (CurrFilterExpr != null)
                            expr.FilterExpr.Append(" And ( " + subexpr.FilterExpr + " )");
                        else
                        {
                            expr.FilterExpr.Insert(0, "( ");
                            expr.FilterExpr.Append(" ) And ( " + subexpr.FilterExpr + " )");
                        }
                    }
                }
                else if (CurrFilterExpr != null)
                {
                    string cond;
                    CurrFilterExpr.ToSql(cntx, rspecs, expr, joins, lastItem, false, out cond);
                    var cfref = cntx.ContextFilterExpr("EventLocation");
                    if (cfref != null && cfref is IExpressionNode)
                    {
                        IExpressionNode cfexpr = cfref as IExpressionNode;
                        SqlQueryExpr subexpr = new SqlQueryExpr();
                        cfexpr.ToSql(cntx, rspecs, subexpr, joins, lastItem, false, out cond);
                        expr.FilterExpr.Insert(0, "( ");
                        expr.FilterExpr.Append(" ) And ( " + subexpr.FilterExpr + " )");
                    }
                }
                else
                {
                    // With neither a seek condition nor a current filter, only a context filter,
                    // if present, is written.
                    var cfref = cntx.ContextFilterExpr("EventLocation");
                    if (cfref != null && cfref is IExpressionNode)
                    {
                        IExpressionNode cfexpr = cfref as IExpressionNode;
                        string cond;
                        cfexpr.ToSql(cntx, rspecs, expr, joins, lastItem, false, out cond);
                    }
                }
                return expr;
            }

            #endregion
        }

        #endregion query provider
    }
}
