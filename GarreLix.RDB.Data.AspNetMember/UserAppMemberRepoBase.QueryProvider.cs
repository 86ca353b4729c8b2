/*
 * Supplies the query-generation side for UserAppMember sets. It turns a filter expression into a
 * cached, compiled predicate, builds predicates relative to a given last item from key names, and
 * resolves sort-token names into expression text that refers to that last item. InitQuery must run
 * before EntityFilter returns anything, because it fills the instance fields the delegate wraps.
 * Both caches are static dictionaries of ArrayLists shared by all providers, each locked on
 * itself. CurrentTableQueryProvider has no entity logic of its own and passes sort tokens on to
 * the provider of the next token.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class UserAppMemberRepoBase
    {
        #region Query Provider

        /// <summary>
        /// Gives both set identifiers the same value.
        /// </summary>
        public abstract class QueryProviderBase : QueryGenerator
        {
            override public string SetTypeID
            {
                get
                {
                    return "UserAppMemberSetDS";
                }
            }

            override public string ParentSetTypeID
            {
                get
                {
                    return "UserAppMemberSetDS";
                }
            }
        }

        /// <summary>
        /// Provider without a parser: it answers plain name lookups with empty text, and forwards
        /// sort-token lookups to the next token's provider, adding one to steps.
        /// </summary>
        public class CurrentTableQueryProvider : QueryGenerator
        {
            override public string SetTypeID
            {
                get
                {
                    return "UserAppMemberSetDS";
                }
            }

            override public string ParentSetTypeID
            {
                get
                {
                    return "UserAppMemberSetDS";
                }
            }

            /// <summary>
            /// No parser, so this provider cannot turn filter text into an expression.
            /// </summary>
            override public IExpressionNode CreateParser()
            {
                 return null;
            }

            private SortToken[] _keys = null;

            public CurrentTableQueryProvider(SortToken[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// The copy shares the same keys array and p value.
            /// </summary>
            override public QueryGenerator CreateCopy()
            {
                CurrentTableQueryProvider provider = new CurrentTableQueryProvider(_keys);
                provider.p = this.p;
                return provider;
            }

            /// <summary>
            /// Every plain name counts as found and yields empty text; steps still goes up by one.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                suc = true;
                expr = true;
                steps++;
                return "";
            }

            /// <summary>
            /// Adds one step, then lets the provider of Node.CurrThenBy resolve that token, so
            /// Node.CurrThenBy must not be null.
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

        public abstract class QueryProvider : QueryProviderBase
        {
            private IEnumerable<UserAppMember> _source;
            public IEnumerable<UserAppMember> Source
            {
                get { return _source; }
                set { _source = value; }
            }

            public abstract IEnumerable<UserAppMember> GenQuery(CallContext cntx, UserAppMember lastItem, out bool suc);

            #region query operation

            /// <summary>
            /// Used as the Predicates key when InitQuery gets a null expression, since a Dictionary
            /// key cannot be null.
            /// </summary>
            static private IExpressionNode _nullExprKey = new UserAppMemberFilter();
            /// <summary>
            /// Predicates maps an expression node to [lambda, code text, compiled delegate];
            /// SeqFilters maps a text key to [lambda, compiled delegate, parameter, parser]. The
            /// slot order must match the reads below.
            /// </summary>
            static protected Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();
            static protected Dictionary<string, ArrayList> SeqFilters = new Dictionary<string, ArrayList>();

            protected string[] _keys = null;
            protected SortToken[] _skeys = null;
            protected ParameterExpression curr_lambda_para = null;

            protected Expression<Func<UserAppMember, bool>> _currFilter = null;
            protected Func<UserAppMember, bool> _currFilter0 = null;
            public string FilterExprCode = "";

            override public IExpressionNode CreateParser()
            {
                return new UserAppMemberFilter();
            }

            /// <summary>
            /// Returns the parsed filter node, with its lambda and compiled forms, for records
            /// relative to lastItem on the given keys. With no lastItem it returns null and leaves
            /// suc true. Parsing is skipped when the cache already holds an entry for the same key
            /// built on the same parameter object d.
            /// </summary>
            protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, UserAppMember lastItem, string[] Keys, ParameterExpression d, out Expression<Func<UserAppMember, bool>> pred, out Func<UserAppMember, bool> pred0, out bool suc)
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

                    // For example, ApplicationID "a", UserID "u" and text "X" give "a_u_(X)", so
                    // the same keys and text reuse one entry.
                    string SeqHashKey = lastItem.ApplicationID + "_" + lastItem.UserID + "_(" + predString + ")";
                    ArrayList SeqFilter;
                    // The lock covers the whole if/else below. A cached entry is rebuilt when its
                    // stored parameter is a different ParameterExpression from d, because the
                    // stored lambda is bound to its own parameter and would not fit a tree built
                    // on d.
                    lock (SeqFilters)
                    if (!SeqFilters.TryGetValue(SeqHashKey, out SeqFilter) || (SeqFilter[2] as ParameterExpression) != d)
                    {
                        IExpressionNode PredLambda = CreateParser();
                        IExpressionNode expr = ParseBlock(PredLambda, predString);
                        // The text counts as parsed only when ParseBlock returns the parser node
                        // itself; any other result, including null, sets suc false and returns
                        // null.
                        if (expr != null && PredLambda == expr)
                        {
                            // lastItem is passed as a constant on the p side, so terms that refer
                            // to lastItem read from that fixed object.
                            ConstantExpression c = Expression.Constant(lastItem);
                            string entityKey;
                            Expression probj = expr.Output(d, c, false, out entityKey);
                            pred = Expression.Lambda<Func<UserAppMember, bool>>(probj, new ParameterExpression[] { d });
                            pred0 = pred.Compile();
                            // A new key gets a new four-slot list; an outdated entry is
                            // overwritten slot by slot in the same order.
                            if (SeqFilter == null)
                            {
                                SeqFilter = new ArrayList();
                                SeqFilter.Add(pred);
                                SeqFilter.Add(pred0);
                                SeqFilter.Add(d);
                                SeqFilter.Add(PredLambda);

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
                        // On a cache hit, the stored lambda, delegate and parser are returned as
                        // they are.
                        pred = SeqFilter[0] as Expression<Func<UserAppMember, bool>>;
                        pred0 = SeqFilter[1] as Func<UserAppMember, bool>;
                        rtExpr = SeqFilter[3] as IExpressionNode;
                    }
                    return rtExpr;
                }
                return null;
            }

            #endregion query operation

            #region common EntityProperty

            /// <summary>
            /// Maps a column name to text on lastItem plus the current Path; for example, Path ""
            /// and Name "UserID" give "lastItem.UserID". For the three nullable columns, a null
            /// value on the resolved item yields "null" with expr false, and that item must not be
            /// null. term is set for every known column, and an unknown name gives suc false and
            /// empty text.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                expr = true;
                suc = true;
                UserAppMember item0 = GetItem(item, false);
                switch (Name)
                {
                    case "ApplicationID":
                        term = true;
                        return "lastItem." + Path + "ApplicationID";
                    case "UserID":
                        term = true;
                        return "lastItem." + Path + "UserID";
                    case "LastActivityDate":
                        term = true;
                        if (item0.LastActivityDate == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "LastActivityDate";
                    case "LastStatusChange":
                        term = true;
                        if (item0.LastStatusChange == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "LastStatusChange";
                    case "MemberStatus":
                        term = true;
                        if (item0.MemberStatus == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "MemberStatus";
                }
                suc = false;
                return "";
            }

            /// <summary>
            /// Uses Prefix true.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                return GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
            }

            /// <summary>
            /// Works like the name overload, but Prefix decides whether "lastItem." goes in front,
            /// and the two reference names descend into the next sort token. The item is read with
            /// GetItem's single-step mode when the previous token was an entity access.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                expr = true;
                suc = true;
                UserAppMember item0 = GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess);
                switch (Node.Name)
                {
                    case "ApplicationID":
                        term = true;
                        if (Prefix)
                            return "lastItem." + Path + "ApplicationID";
                        else
                            return Path + "ApplicationID";
                    case "UserID":
                        term = true;
                        if (Prefix)
                            return "lastItem." + Path + "UserID";
                        else
                            return Path + "UserID";
                    case "LastActivityDate":
                        term = true;
                        if (item0.LastActivityDate == null) { expr = false; return "null"; }
                        if (Prefix)
                            return "lastItem." + Path + "LastActivityDate";
                        else
                            return Path + "LastActivityDate";
                    case "LastStatusChange":
                        term = true;
                        if (item0.LastStatusChange == null) { expr = false; return "null"; }
                        if (Prefix)
                            return "lastItem." + Path + "LastStatusChange";
                        else
                            return Path + "LastStatusChange";
                    case "MemberStatus":
                        term = true;
                        if (item0.MemberStatus == null) { expr = false; return "null"; }
                        if (Prefix)
                            return "lastItem." + Path + "MemberStatus";
                        else
                            return Path + "MemberStatus";
                    case "Application_Ref":
                    {
                        // A reference name needs a following token; without one the lookup fails
                        // and returns null.
                        if (Node.CurrThenBy == null) { suc = false; return null; }
                        steps++;
                        string code;
                        // The next provider's Path grows by this reference, e.g. Path "" becomes
                        // "Application_Ref.", so its text reads through the reference.
                        Node.CurrThenBy.Provider.Path = Path + "Application_Ref.";
                        UserAppMember entity = item0;
                        // With a context and an unloaded reference, the reference is fetched
                        // through a repository from cntx.CurrentDBContext and stored on the
                        // entity, so later lookups see it. item0 must not be null here.
                        if (cntx != null && entity.Application_Ref == null)
                        {
                            UserAppMemberRepoBase repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUserAppMemberRepo();
                            entity.Application_Ref = repo.LoadUpperApplication_Ref(cntx, entity);
                        }
                        // The next provider is always asked without prefix. "lastItem." is added
                        // here only when it returned an expression, so a "null" literal stays
                        // unprefixed.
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
                    // Same steps for UserRef.
                    case "UserRef":
                    {
                        if (Node.CurrThenBy == null) { suc = false; return null; }
                        steps++;
                        string code;
                        Node.CurrThenBy.Provider.Path = Path + "UserRef.";
                        UserAppMember entity = item0;
                        if (cntx != null && entity.UserRef == null)
                        {
                            UserAppMemberRepoBase repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUserAppMemberRepo();
                            entity.UserRef = repo.LoadUpperUserRef(cntx, entity);
                        }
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
                }
                suc = false;
                return "";
            }

            /// <summary>
            /// Returns the object the current Path points at: the item itself when Path is blank,
            /// otherwise the Path split on dots after dropping the trailing one, e.g. "A.B." gives
            /// A and B. With last set, only the final segment is read from item, in one step;
            /// otherwise every segment is followed in turn. Each segment must name a public
            /// property of the object reached so far. A final object that is not a UserAppMember
            /// gives null.
            /// </summary>
            protected UserAppMember GetItem(object item, bool last)
            {
                string[] keysA;
                object item_ = item;
                if (Path.Trim() == "")
                    return item_ as UserAppMember;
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
                return item_ as UserAppMember;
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
            /// Builds or restores the filter for pexpr. The lambda uses a parameter named "d", and
            /// its compiled delegate and the code text from Output are cached with it under pexpr,
            /// so later providers given the same node only copy the three values into their fields.
            /// refresh forces a rebuild and replaces the cached entry.
            /// </summary>
            public void InitQuery(IExpressionNode pexpr, bool refresh)
            {
                ArrayList exprFilter;
                IExpressionNode rekey = pexpr != null ? pexpr : _nullExprKey;
                // The lock covers the whole if/else below, so the lookup and the insert happen
                // together.
                lock (Predicates)
                if (refresh || !Predicates.TryGetValue(rekey, out exprFilter))
                {
                    exprFilter = new ArrayList();

                    // With no expression, both filters are null and FilterExprCode keeps the value
                    // this instance already had; that value is cached too.
                    if (pexpr != null)
                    {
                        var d = Expression.Parameter(typeof(UserAppMember), "d");
                        Expression pobj = pexpr.Output(d, out FilterExprCode);
                        _currFilter = Expression.Lambda<Func<UserAppMember, bool>>(pobj, new ParameterExpression[] { d }); // linq One
                    }
                    else
                        _currFilter = null;
                    _currFilter0 = _currFilter == null ? null : _currFilter.Compile(); // linq One

                    exprFilter.Add(_currFilter);
                    exprFilter.Add(FilterExprCode);
                    exprFilter.Add(_currFilter0);
                    // This point is reached only when refresh is set or the key is absent. With
                    // refresh false the key is known to be absent, so Add cannot throw; with
                    // refresh true an existing entry is replaced.
                    if (!refresh || !Predicates.ContainsKey(rekey))
                        Predicates.Add(rekey, exprFilter);
                    else
                        Predicates[rekey] = exprFilter;
                }
                else
                {
                    // Slot order matches the Add calls above: lambda, code text, delegate.
                    _currFilter = exprFilter[0] as Expression<Func<UserAppMember, bool>>;
                    FilterExprCode = exprFilter[1] as string;
                    _currFilter0 = exprFilter[2] as Func<UserAppMember, bool>;
                }
            }

            #region interface to observable objects

            /// <summary>
            /// Null until InitQuery has produced a compiled filter. The wrapper casts with as, so
            /// an entity that is not a UserAppMember reaches the delegate as null.
            /// </summary>
            public Func<IDbEntity, bool> EntityFilter
            {
                get
                {
                    if (_currFilter0 == null)
                        return null;
                    return (e) => _currFilter0(e as UserAppMember);
                }
            }

            #endregion
        }

        #endregion query provider
    }
}
