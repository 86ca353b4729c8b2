/*
 * Builds the filter-expression node that a parser uses for UserProfileType. The constructor
 * registers the choices the parser may take next: a numeric comparison on ID, the "UserProfile."
 * lead into the related profiles, and, unless the filter is nested as member access, a "("
 * sub-expression and a "!" negation. When the "UserProfile." lead is taken, GetFilter creates a
 * nested UserProfileFilter once. ChainTrans then turns that nested filter into a LINQ Any over
 * UserProfileEnum, and SqlChainTrans adds a join from UserProfileTypes.ID to UserProfiles.TypeID
 * and writes the nested SQL under that join. Without a nested filter, both translation methods
 * defer to the base class.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;

using GarreLix.RDB.Data.AspNetMember.Resources;

namespace GarreLix.RDB.Data.AspNetMember
{
    public class UserProfileTypeFilter : FilterExpr
    {
        /// <summary>
        /// The choices offered in the normal state; the Options getter switches to _alterOptions
        /// after an operator.
        /// </summary>
        private List<PredicateMap> _options;

        public UserProfileTypeFilter() : this(false)
        {
        }

        /// <summary>
        /// Stays null until the parser takes the "UserProfile." lead; its presence is what switches
        /// both translation methods to the member-access path.
        /// </summary>
        private UserProfileFilter __UserProfile = null;

        protected Type EntityType = null;

        /// <summary>
        /// With MemberOpts true this node sits under another entity's member access: it omits "("
        /// and "!" and leaves _alterOptions empty.
        /// </summary>
        public UserProfileTypeFilter(bool MemberOpts)
        {
            _options = new List<PredicateMap>();

            EntityType = typeof(UserProfileType);

            PredicateMap predMap;
            NumericPredicate numPred;
            // Values are parsed with int.Parse, so "12" becomes 12 and non-numeric text throws
            // FormatException.
            numPred = new NumericPredicate("dbo", "UserProfileTypes",
                typeof(UserProfileType), typeof(int),
                "ID", "ID", false, false, (v) => int.Parse(v));
            numPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "UserProfileTypes",
                "ID", "ID", numPred);
            _options.Add(predMap);

            // No predicate is attached here; IsParentAccess and GetFilter handle this lead.
            predMap = new PredicateMap("dbo", "UserProfileTypes", "UserProfileDot",
                "UserProfile.", null);
            _options.Add(predMap);

            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "UserProfileTypes", "", "(", null);
                predMap.Description = "Sub-expression";
                _options.Add(predMap);
            }

            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "UserProfileTypes", "", "!", null);
                predMap.Description = "Not";
                _options.Add(predMap);
            }

            // After an operator the only choice offered is a parenthesised sub-expression.
            _alterOptions = new List<PredicateMap>();
            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "UserProfileTypes", "", "(", null);
                predMap.Description = "Sub-expression";
                _alterOptions.Add(predMap);
            }

            MemberAccess = MemberOpts;
        }

        protected UserProfileFilter _UserProfile
        {
            get { return __UserProfile; }
            set { __UserProfile = value; }
        }

        public override IExpressionNode CreateNew()
        {
            // The new node keeps EOF but is always built with MemberOpts false.
            return new UserProfileTypeFilter() { EOF = EOF };
        }

        public override FilterExpr CreateNew(bool host)
        {
            return new UserProfileTypeFilter() { IsHost = host, EOF = EOF };
        }

        public override List<PredicateMap> Options
        {
            get {
                // && binds tighter than ||, so the alternative list is used when a child operator
                // exists, or when this node has an operator and is not a group.
                if (childUop != null || Uop != null && !IsGroup)
                    return _alterOptions;
                else return _options;
            }
        }

        public override bool IsParentAccess(string Lead)
        {
            // Matches only the exact lead, trailing dot included.
            return Lead == "UserProfile.";
        }

        public override IExpressionNode GetFilter(string Lead)
        {
            switch (Lead)
            {
                case "UserProfile.":
                    // Repeated calls return the same nested filter, so its state builds up across
                    // the parse; OutterExpr links it back to this node.
                    if (_UserProfile == null)
                    {
                        _UserProfile = new UserProfileFilter(true);
                        _UserProfile.OutterExpr = this;
                    }
                    return _UserProfile;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// d is the entity expression and p, when given, supplies the collection instead; the
        /// result is Any(collection, x =&gt; nested predicate).
        /// </summary>
        public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            string fmtexpr;
            if (_UserProfile != null)
            {
                // The collection comes from p when present, but the IQueryable check below always
                // uses the member's declared type on d.
                if (p != null) p = Expression.PropertyOrField(p, "UserProfileEnum");
                MemberExpression source = Expression.PropertyOrField(d, "UserProfileEnum");
                // The check is by interface name, so it matches the non-generic IQueryable
                // interface.
                bool isIQ = source.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                ParameterExpression X = Expression.Parameter(typeof(UserProfile), "x");
                Expression predexpr = _UserProfile.Output(X, null, translatestr, out fmtexpr);
                LambdaExpression le = Expression.Lambda<Func<UserProfile, bool>>(predexpr, new[] { X });
                Expression collecexpr = p == null ? source : p;
                MethodInfo[] minfo;
                MethodInfo finfo;
                if (!isIQ)
                {
                    minfo = typeof(Enumerable).GetMethods();
                    // Picks the Any<T>(IEnumerable<T>, Func<T,bool>) overload; Single throws if
                    // the match is not exactly one method.
                    finfo = minfo.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod &&
                        m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType &&
                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
                    finfo = finfo.MakeGenericMethod(typeof(UserProfile));
                }
                else
                {
                    minfo = typeof(Queryable).GetMethods();
                    // Picks Any<T>(IQueryable<T>, Expression<Func<T,bool>>) so that a queryable
                    // source keeps the predicate as an expression tree.
                    finfo = minfo.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod &&
                        m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType &&
                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) &&
                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
                    finfo = finfo.MakeGenericMethod(typeof(UserProfile));
                }
                MethodCallExpression expr = Expression.Call(null, finfo, collecexpr, le);
                // The text form is built only when translatestr is set; otherwise it is empty.
                strexpr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("UserProfile"), fmtexpr) : "";
                return expr;
            }
            return base.ChainTrans(d, p, translatestr, out strexpr);
        }

        public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr,
            SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            UserProfileTypeRepoBase repo;
            UserProfileType target;

            if (_UserProfile != null)
            {
                joins.UniqueRequired = true;
                // If the current DB context is not an AspNetMemberRepoBase, the cast gives null
                // and this call throws.
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUserProfileTypeRepo();
                target = entity as UserProfileType;
                if (target != null)
                {
                    // Clears the entity's loaded profiles; the UserProfiles getter then returns a
                    // fresh empty set.
                    target.UserProfiles = null;
                }
                SetRefInfo newsrci;
                // At the root, a ref tagged "_UserProfile_" is looked up among RefRoots, otherwise
                // among the current ref's children, so the same member at the same level is joined
                // only once.
                if (joins.CurrentRef == null)
                {
                    newsrci = joins.RefRoots.Where(d => d.MemberRef == "_UserProfile_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        // Join condition: UserProfiles.TypeID equals UserProfileTypes.ID, with the
                        // schema "dbo" passed through rspecs.mapSchema.
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "UserProfiles";
                        newsrci.JointKeys_ = new[] { "TypeID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "UserProfileTypes";
                        newsrci.CurrKeys_ = new[] { "ID", };
                        newsrci.MemberRef = "_UserProfile_";
                        joins.RefRoots.Add(newsrci);
                    }
                }
                else
                {
                    newsrci = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_UserProfile_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "UserProfiles";
                        newsrci.JointKeys_ = new[] { "TypeID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "UserProfileTypes";
                        newsrci.CurrKeys_ = new[] { "ID", };
                        newsrci.MemberRef = "_UserProfile_";
                        joins.CurrentRef.ChildRefs.Add(newsrci);
                        newsrci.ParentRef = joins.CurrentRef;
                    }
                }
                // The nested ToSql must run with the new ref as current; the previous ref is
                // restored afterwards, though an exception from ToSql would skip the restore.
                SetRefInfo oldsrci = joins.CurrentRef;
                joins.CurrentRef = newsrci;
                newsrci.SetRef = repo;
                sqlexpr.CurrentPath = newsrci.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
                string membexpr;
                // The nested filter gets a null entity, so nothing below this level clears loaded
                // data.
                _UserProfile.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out membexpr);
                expr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("UserProfile"), membexpr) : "";
                joins.CurrentRef = oldsrci;
            }
            else base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }
    }
}
