/*
 * Supplies the query generators for user-to-role links. QueryProviderBase and
 * CurrentTableQueryProvider name the set type, and CurrentTableQueryProvider only forwards sort
 * nodes to the next provider. QueryProvider turns a filter node into a compiled predicate in
 * InitQuery and builds a predicate relative to a last item in GenSeqPredicates. Its
 * GetEntityProperty overloads resolve sort-key names into expression text rooted at "lastItem.".
 * Compiled predicates are cached in static dictionaries shared by all instances and guarded by
 * locks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class UsersInRoleRepoBase
    {
        #region Query Provider

        public abstract class QueryProviderBase : QueryGenerator
        {
            override public string SetTypeID
            {
                get
                {
                    return "UsersInRoleSetDS";
                }
            }

            override public string ParentSetTypeID
            {
                get
                {
                    return "UsersInRoleSetDS";
                }
            }
        }

        /// <summary>
        /// Has no parser and resolves no names itself. A plain name yields an empty string, and
        /// sort nodes are handed to the provider of their CurrThenBy.
        /// </summary>
        public class CurrentTableQueryProvider : QueryGenerator
        {
            override public string SetTypeID
            {
                get
                {
                    return "UsersInRoleSetDS";
                }
            }

            override public string ParentSetTypeID
            {
                get
                {
                    return "UsersInRoleSetDS";
                }
            }

            override public IExpressionNode CreateParser()
            {
                return null;
            }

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

            public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                suc = true;
                expr = true;
                steps++;
                return "";
            }

            /// <summary>
            /// Adds one step before delegating, so steps counts this hop as well as those of the
            /// next provider.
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
            private IEnumerable<UsersInRole> _source;
            public IEnumerable<UsersInRole> Source
            {
                get { return _source; }
                set { _source = value; }
            }

            public abstract IEnumerable<UsersInRole> GenQuery(CallContext cntx, UsersInRole lastItem, out bool suc);

            #region query operation

            /// <summary>
            /// Serves as the Predicates key when InitQuery receives a null filter, because a
            /// Dictionary key cannot be null.
            /// </summary>
            static private IExpressionNode _nullExprKey = new UsersInRoleFilter();
            /// <summary>
            /// Both caches are static and so are shared by every provider instance. Entries are
            /// positional ArrayLists, and the slot order must match between the branches that write
            /// and read them.
            /// </summary>
            static protected Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();
            static protected Dictionary<string, ArrayList> SeqFilters = new Dictionary<string, ArrayList>();

            protected string[] _keys = null;
            protected SortToken[] _skeys = null;
            protected ParameterExpression curr_lambda_para = null;

            protected Expression<Func<UsersInRole, bool>> _currFilter = null;
            protected Func<UsersInRole, bool> _currFilter0 = null;
            public string FilterExprCode = "";

            override public IExpressionNode CreateParser()
            {
                return new UsersInRoleFilter();
            }

            /// <summary>
            /// With no lastItem it returns null, with suc true and null predicates. Otherwise it
            /// gets filter text from GetSeqFilterExpression and parses it with a fresh
            /// UsersInRoleFilter. It then outputs the result against parameter d with lastItem as a
            /// constant and compiles the lambda. The result is cached under the last item's keys
            /// plus the text; for example, RoleID 3, UserID "abc" and text T give "3_abc_(T)".
            /// </summary>
            protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, UsersInRole lastItem, string[] Keys, ParameterExpression d, out Expression<Func<UsersInRole, bool>> pred, out Func<UsersInRole, bool> pred0, out bool suc)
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

                    string SeqHashKey = lastItem.RoleID + "_" + lastItem.UserID + "_(" + predString + ")";
                    ArrayList SeqFilter;
                    // The lock covers the whole lookup-and-build statement. A cached entry is
                    // reused only when it was built for this same ParameterExpression object,
                    // because the tree is bound to its parameter; a different d forces a rebuild
                    // that overwrites the entry's slots.
                    lock (SeqFilters)
                    if (!SeqFilters.TryGetValue(SeqHashKey, out SeqFilter) || (SeqFilter[2] as ParameterExpression) != d)
                    {
                        IExpressionNode PredLambda = CreateParser();
                        IExpressionNode expr = ParseBlock(PredLambda, predString);
                        // Parsing counts as successful only when it returns the parser node
                        // itself. Otherwise suc is false and null is returned.
                        if (expr != null && PredLambda == expr)
                        {
                            // The last item enters the expression as the p argument of Output,
                            // wrapped as a constant.
                            ConstantExpression c = Expression.Constant(lastItem);
                            string entityKey;
                            Expression probj = expr.Output(d, c, false, out entityKey);
                            pred = Expression.Lambda<Func<UsersInRole, bool>>(probj, new ParameterExpression[] { d });
                            pred0 = pred.Compile();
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
                        pred = SeqFilter[0] as Expression<Func<UsersInRole, bool>>;
                        pred0 = SeqFilter[1] as Func<UsersInRole, bool>;
                        rtExpr = SeqFilter[3] as IExpressionNode;
                    }
                    return rtExpr;
                }
                return null;
            }

            #endregion query operation

            #region common EntityProperty

            /// <summary>
            /// Maps a plain key name to text rooted at "lastItem.", for example Path "" and
            /// "RoleID" give "lastItem.RoleID". Either key sets term to true, and any other name
            /// gives suc false with an empty string.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                expr = true;
                suc = true;
                UsersInRole item0 = GetItem(item, false);
                switch (Name)
                {
                    case "RoleID":
                        term = true;
                        return "lastItem." + Path + "RoleID";
                    case "UserID":
                        term = true;
                        return "lastItem." + Path + "UserID";
                }
                suc = false;
                return "";
            }

            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                return GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
            }

            /// <summary>
            /// Prefix chooses between text rooted at "lastItem." and bare text for the key fields.
            /// For RoleRef or UserRef the node must have a CurrThenBy, and the nested provider's
            /// Path is extended by the reference name. The reference is loaded through the
            /// repository when a context is given and the reference is missing. A reference that is
            /// still missing yields the literal "null" with term false.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                expr = true;
                suc = true;
                // item0 is the object reached through Path. When the previous sort node is an
                // entity access, only the last Path segment is read from item.
                UsersInRole item0 = GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess);
                string code;
                switch (Node.Name)
                {
                    case "RoleID":
                        term = true;
                        if (Prefix)
                            return "lastItem." + Path + "RoleID";
                        else
                            return Path + "RoleID";
                    case "UserID":
                        term = true;
                        if (Prefix)
                            return "lastItem." + Path + "UserID";
                        else
                            return Path + "UserID";
                    case "RoleRef":
                        if (Node.CurrThenBy == null) { suc = false; return null; }
                        steps++;
                        Node.CurrThenBy.Provider.Path = Path + "RoleRef.";
                        // The loaded reference is written into item0.RoleRef, so the entity keeps
                        // it for later calls.
                        if (cntx != null && item0.RoleRef == null)
                        {
                            UsersInRoleRepoBase repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUsersInRoleRepo();
                            item0.RoleRef = repo.LoadUpperRoleRef(cntx, item0);
                        }
                        if (item0.RoleRef == null) { term = false; return "null"; }
                        // The nested call always gets Prefix false, so "lastItem." is added only
                        // here, and only when the nested call reports expr true.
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
                    // Repeats the RoleRef steps for UserRef.
                    case "UserRef":
                        if (Node.CurrThenBy == null) { suc = false; return null; }
                        steps++;
                        Node.CurrThenBy.Provider.Path = Path + "UserRef.";
                        if (cntx != null && item0.UserRef == null)
                        {
                            UsersInRoleRepoBase repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUsersInRoleRepo();
                            item0.UserRef = repo.LoadUpperUserRef(cntx, item0);
                        }
                        if (item0.UserRef == null) { term = false; return "null"; }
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
            /// Follows Path as a chain of property names by reflection; for example, Path
            /// "RoleRef." gives the single name RoleRef. With last false every segment is followed
            /// from item; with last true only the final segment is read from item itself. A blank
            /// Path returns item cast directly, and a result that is not a UsersInRole becomes
            /// null.
            /// </summary>
            protected UsersInRole GetItem(object item, bool last)
            {
                string[] keysA;
                object item_ = item;
                if (Path.Trim() == "")
                    return item_ as UsersInRole;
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
                return item_ as UsersInRole;
            }

            #endregion common

            /// <summary>
            /// Calls InitQuery with refresh false, so a cached predicate for the node is reused.
            /// </summary>
            public void InitQuery(IExpressionNode pexpr)
            {
                InitQuery(pexpr, false);
            }

            /// <summary>
            /// On a cache miss, or when refresh is true, the filter node is output against a new
            /// parameter "d", wrapped in a lambda and compiled. The lambda, its text in
            /// FilterExprCode and the compiled delegate are then stored, and a null node stores
            /// null predicates. On a hit, the three values are copied back into this instance. The
            /// lock spans both lookup and build.
            /// </summary>
            public void InitQuery(IExpressionNode pexpr, bool refresh)
            {
                ArrayList exprFilter;
                IExpressionNode rekey = pexpr != null ? pexpr : _nullExprKey;
                lock (Predicates)
                if (refresh || !Predicates.TryGetValue(rekey, out exprFilter))
                {
                    exprFilter = new ArrayList();
                    if (pexpr != null)
                    {
                        var d = Expression.Parameter(typeof(UsersInRole), "d");
                        Expression pobj = pexpr.Output(d, out FilterExprCode);
                        _currFilter = Expression.Lambda<Func<UsersInRole, bool>>(pobj, new ParameterExpression[] { d });
                        _currFilter0 = _currFilter.Compile();
                    }
                    else
                    {
                        _currFilter = null;
                        _currFilter0 = null;
                    }
                    exprFilter.Add(_currFilter);
                    exprFilter.Add(FilterExprCode);
                    exprFilter.Add(_currFilter0);
                    Predicates[rekey] = exprFilter;
                }
                else
                {
                    _currFilter = exprFilter[0] as Expression<Func<UsersInRole, bool>>;
                    FilterExprCode = exprFilter[1] as string;
                    _currFilter0 = exprFilter[2] as Func<UsersInRole, bool>;
                }
            }

            /// <summary>
            /// Returns null when no filter is set. Otherwise it adapts the compiled predicate to
            /// IDbEntity through an as-cast to UsersInRole.
            /// </summary>
            public Func<IDbEntity, bool> EntityFilter
            {
                get
                {
                    if (_currFilter0 == null)
                        return null;
                    return (e) => _currFilter0(e as UsersInRole);
                }
            }
        }

        #endregion query provider
    }
}
