/*
 * Builds the expression filter for user-to-role links. It offers predicate options for RoleID and
 * UserID and member access into the Role and User references, plus sub-expression and negation
 * when it is not a member filter. When a reference is used, it creates a nested RoleFilter or
 * UserFilter on demand and chains it. ChainTrans produces a LINQ expression guarded by a null
 * check on the reference. SqlChainTrans registers a join from UsersInRoles to Roles or Users in
 * the join tree before the nested filter emits its SQL.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;

using GarreLix.RDB.Data.AspNetMember.Resources;

namespace GarreLix.RDB.Data.AspNetMember
{
    public class UsersInRoleFilter : FilterExpr
    {
        private List<PredicateMap> _options;

        public UsersInRoleFilter() : this(false)
        {
        }

        private RoleFilter __RoleRef = null;
        private UserFilter __UserRef = null;

        protected Type EntityType = null;

        /// <summary>
        /// When MemberOpts is true, the "(" and "!" options are not added and _alterOptions stays
        /// empty. GetFilter below builds its nested RoleFilter and UserFilter with true.
        /// </summary>
        public UsersInRoleFilter(bool MemberOpts)
        {
            _options = new List<PredicateMap>();

            EntityType = typeof(UsersInRole);

            PredicateMap predMap;
            // The value conversion lambda uses int.Parse, which throws on non-numeric text.
            NumericPredicate numPred = new NumericPredicate("dbo", "UsersInRoles",
                typeof(UsersInRole), typeof(int),
                "RoleID", "RoleID", false, false, (v) => int.Parse(v));
            numPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "UsersInRoles",
                "RoleID", "RoleID", numPred);
            _options.Add(predMap);
            StringPredicate strPred = new StringPredicate("dbo", "UsersInRoles",
                typeof(UsersInRole), typeof(string),
                "UserID", "UserID", false, false);
            // UserID is matched as a string but is described to the predicate with a GUID type and
            // a non-null uniqueidentifier column type.
            strPred.xType_ = "GUID";
            strPred.dbType_ = "UniqueIdentifier NOT NULL";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "UsersInRoles",
                "UserID", "UserID", strPred);
            _options.Add(predMap);

            // These entries take no value of their own. Their lead text, "RoleRef." or "UserRef.",
            // is what IsParentAccess and GetFilter recognise to switch into the referenced
            // entity's filter.
            predMap = new PredicateMap("dbo", "UsersInRoles", "RoleRefDot",
                "RoleRef.");
            _options.Add(predMap);
            predMap = new PredicateMap("dbo", "UsersInRoles", "UserRefDot",
                "UserRef.");
            _options.Add(predMap);

            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "UsersInRoles", "", "(");
                predMap.Description = "Sub-expression";
                _options.Add(predMap);
            }

            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "UsersInRoles", "", "!");
                predMap.Description = "Not";
                _options.Add(predMap);
            }

            _alterOptions = new List<PredicateMap>();
            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "UsersInRoles", "", "(");
                predMap.Description = "Sub-expression";
                _alterOptions.Add(predMap);
            }

            MemberAccess = MemberOpts;
        }

        protected RoleFilter _RoleRef
        {
            get { return __RoleRef; }
            set { __RoleRef = value; }
        }

        protected UserFilter _UserRef
        {
            get { return __UserRef; }
            set { __UserRef = value; }
        }

        /// <summary>
        /// The new node copies only EOF; nested reference filters are not carried over.
        /// </summary>
        public override IExpressionNode CreateNew()
        {
            return new UsersInRoleFilter() { EOF = EOF };
        }

        public override FilterExpr CreateNew(bool host)
        {
            return new UsersInRoleFilter() { IsHost = host, EOF = EOF };
        }

        /// <summary>
        /// By C# precedence the test reads childUop != null || (Uop != null &amp;&amp; !IsGroup).
        /// When it holds, _alterOptions is offered; otherwise the full option list is.
        /// </summary>
        public override List<PredicateMap> Options
        {
            get {
                if (childUop != null || Uop != null && !IsGroup)
                    return _alterOptions;
                else return _options;
            }
        }

        public override bool IsParentAccess(string Lead)
        {
            return Lead == "RoleRef." || Lead == "UserRef.";
        }

        /// <summary>
        /// Creates the nested filter on first request, with OutterExpr pointing back here, and
        /// returns the same instance afterwards. Any other lead yields null.
        /// </summary>
        public override IExpressionNode GetFilter(string Lead)
        {
            switch (Lead)
            {
                case "RoleRef.":
                    if (_RoleRef == null)
                    {
                        _RoleRef = new RoleFilter(true);
                        _RoleRef.OutterExpr = this;
                    }
                    return _RoleRef;
                case "UserRef.":
                    if (_UserRef == null)
                    {
                        _UserRef = new UserFilter(true);
                        _UserRef.OutterExpr = this;
                    }
                    return _UserRef;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Only one reference is chained, and RoleRef wins if both nested filters exist. For
        /// RoleRef the result is d.RoleRef != null &amp;&amp; nested predicate, and AndAlso
        /// short-circuits so the predicate never reads a null reference. When p is given it is
        /// moved to its RoleRef, so both expressions follow the same member. With no nested filter,
        /// the base class handles the node.
        /// </summary>
        public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            string fmtexpr;
            if (_RoleRef != null)
            {
                if (p != null) p = Expression.PropertyOrField(p, "RoleRef");
                Expression notNull = Expression.NotEqual(Expression.PropertyOrField(d, "RoleRef"), Expression.Constant(null));
                Expression predexpr = _RoleRef.Output(Expression.PropertyOrField(d, "RoleRef"), p, translatestr, out fmtexpr);
                // The readable text is formatted through MemberAccessFmt from the resource text
                // for "RoleRef" and the nested text. It is empty when translatestr is false.
                strexpr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("RoleRef"), fmtexpr) : "";
                return Expression.AndAlso(notNull, predexpr);
            }
            else
            if (_UserRef != null)
            {
                if (p != null) p = Expression.PropertyOrField(p, "UserRef");
                Expression notNull = Expression.NotEqual(Expression.PropertyOrField(d, "UserRef"), Expression.Constant(null));
                Expression predexpr = _UserRef.Output(Expression.PropertyOrField(d, "UserRef"), p, translatestr, out fmtexpr);
                strexpr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("UserRef"), fmtexpr) : "";
                return Expression.AndAlso(notNull, predexpr);
            }
            return base.ChainTrans(d, p, translatestr, out strexpr);
        }

        /// <summary>
        /// Mirrors ChainTrans for SQL, again giving RoleRef precedence. For the chosen reference it
        /// ensures the target entity has that reference loaded and finds or creates the join node.
        /// It makes that node current while the nested filter writes its SQL under the node's path,
        /// then restores the previous current node.
        /// </summary>
        public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr,
            SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            UsersInRoleRepoBase repo;
            UsersInRole target;

            if (_RoleRef != null)
            {
                // The call context's database context must derive from AspNetMemberRepoBase for
                // this cast to yield a repository.
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUsersInRoleRepo();
                target = entity as UsersInRole;
                if (target != null)
                {
                    // Only a missing RoleRef is loaded; a reference already attached is kept.
                    if (target.RoleRef == null)
                        target.RoleRef = repo.LoadUpperRoleRef(cntx, target);
                }
                SetRefInfo newsrci;
                // At the top level the join node is looked up among the roots; otherwise it is
                // looked up among the children of the current node. Matching on MemberRef
                // "_RoleRef_" means repeated use of RoleRef at the same level reuses one join
                // instead of adding another.
                if (joins.CurrentRef == null)
                {
                    newsrci = joins.RefRoots.Where(d => d.MemberRef == "_RoleRef_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        // The join links UsersInRoles.RoleID to Roles.ID, with both schemas mapped
                        // through rspecs.
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "Roles";
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "UsersInRoles";
                        newsrci.CurrKeys_ = new[] { "RoleID", };
                        newsrci.MemberRef = "_RoleRef_";
                        joins.RefRoots.Add(newsrci);
                    }
                }
                else
                {
                    newsrci = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_RoleRef_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "Roles";
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "UsersInRoles";
                        newsrci.CurrKeys_ = new[] { "RoleID", };
                        newsrci.MemberRef = "_RoleRef_";
                        joins.CurrentRef.ChildRefs.Add(newsrci);
                        newsrci.ParentRef = joins.CurrentRef;
                    }
                }
                // The previous current node is saved and restored after the nested ToSql, so later
                // siblings are placed at the original level of the join tree.
                SetRefInfo oldsrci = joins.CurrentRef;
                joins.CurrentRef = newsrci;
                newsrci.SetRef = repo;
                sqlexpr.CurrentPath = newsrci.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
                string membexpr;
                _RoleRef.ToSql(cntx, rspecs, sqlexpr, joins, target == null ? null : target.RoleRef, translatestr, out membexpr);
                expr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("RoleRef"), membexpr) : "";
                joins.CurrentRef = oldsrci;
            }
            else
            if (_UserRef != null)
            {
                // Repeats the RoleRef branch for UserRef, joining UsersInRoles.UserID to Users.ID
                // under MemberRef "_UserRef_".
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUsersInRoleRepo();
                target = entity as UsersInRole;
                if (target != null)
                {
                    if (target.UserRef == null)
                        target.UserRef = repo.LoadUpperUserRef(cntx, target);
                }
                SetRefInfo newsrci;
                if (joins.CurrentRef == null)
                {
                    newsrci = joins.RefRoots.Where(d => d.MemberRef == "_UserRef_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "Users";
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "UsersInRoles";
                        newsrci.CurrKeys_ = new[] { "UserID", };
                        newsrci.MemberRef = "_UserRef_";
                        joins.RefRoots.Add(newsrci);
                    }
                }
                else
                {
                    newsrci = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_UserRef_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "Users";
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "UsersInRoles";
                        newsrci.CurrKeys_ = new[] { "UserID", };
                        newsrci.MemberRef = "_UserRef_";
                        joins.CurrentRef.ChildRefs.Add(newsrci);
                        newsrci.ParentRef = joins.CurrentRef;
                    }
                }
                SetRefInfo oldsrci = joins.CurrentRef;
                joins.CurrentRef = newsrci;
                newsrci.SetRef = repo;
                sqlexpr.CurrentPath = newsrci.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
                string membexpr;
                _UserRef.ToSql(cntx, rspecs, sqlexpr, joins, target == null ? null : target.UserRef, translatestr, out membexpr);
                expr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("UserRef"), membexpr) : "";
                joins.CurrentRef = oldsrci;
            }
            else base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }
    }
}
