/*
 * Defines which conditions a query builder may offer for user profiles, and turns a chosen chain
 * into either a LINQ expression or SQL. The constructor fills a menu with a predicate per column
 * and per relation, plus a dotted lead for each relation; GetFilter creates a child filter of the
 * related type when such a lead is chosen. ChainTrans wraps the child's expression in a null check
 * on the relation. SqlChainTrans registers a join in the shared SetRefTree, descends into it while
 * the child writes its SQL, and then restores the previous join. Nodes without a child filter
 * defer to FilterExpr.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;

using GarreLix.RDB.Data.AspNetMember.Resources;

namespace GarreLix.RDB.Data.AspNetMember
{
    public class UserProfileFilter : FilterExpr
    {
        /// <summary>
        /// The full menu offered for a fresh condition; Options switches to the reduced
        /// _alterOptions list, which the constructor fills.
        /// </summary>
        private List<PredicateMap> _options;

        public UserProfileFilter() : this(false)
        {
        }

        /// <summary>
        /// Child filters for the three relations, created on demand by GetFilter. ChainTrans and
        /// SqlChainTrans act only on the first non-null one, in the order Application_Ref,
        /// UserProfileTypeRef, UserRef.
        /// </summary>
        private Application_Filter __Application_Ref = null;
        private UserProfileTypeFilter __UserProfileTypeRef = null;
        private UserFilter __UserRef = null;

        protected Type EntityType = null;

        /// <summary>
        /// With MemberOpts true the filter is built for use behind a relation lead: the
        /// sub-expression and not entries are omitted, the alternative list stays empty, and
        /// MemberAccess records the flag.
        /// </summary>
        public UserProfileFilter(bool MemberOpts)
        {
            _options = new List<PredicateMap>();

            EntityType = typeof(UserProfile);

            PredicateMap predMap;
            StringPredicate strPred;
            NumericPredicate numPred;
            ObjectPredicate objPred;
            // ID and TypeID are numeric predicates whose lambdas parse typed text as long and int.
            // int.Parse throws FormatException on non-digits and OverflowException above
            // 2147483647, so "3000000000" fails for TypeID but parses for ID.
            numPred = new NumericPredicate("dbo", "UserProfiles",
                typeof(UserProfile), typeof(long),
                "ID", "ID", false, false, (v) => long.Parse(v));
            numPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "UserProfiles",
                "ID", "ID", numPred);
            _options.Add(predMap);
            strPred = new StringPredicate("dbo", "UserProfiles",
                typeof(UserProfile), typeof(string),
                "PropName", "PropName", false, false);
            // xType_ and dbType_ record the column's logical and database type. PropName is plain
            // text, while ApplicationID and UserID are tagged as GUID columns although they are
            // held as strings.
            strPred.xType_ = "String";
            strPred.dbType_ = "NVarChar";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "UserProfiles",
                "PropName", "PropName", strPred);
            _options.Add(predMap);
            strPred = new StringPredicate("dbo", "UserProfiles",
                typeof(UserProfile), typeof(string),
                "ApplicationID", "ApplicationID", false, false);
            strPred.xType_ = "GUID";
            strPred.dbType_ = "UniqueIdentifier NOT NULL";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "UserProfiles",
                "ApplicationID", "ApplicationID", strPred);
            _options.Add(predMap);
            numPred = new NumericPredicate("dbo", "UserProfiles",
                typeof(UserProfile), typeof(int),
                "TypeID", "TypeID", false, false, (v) => int.Parse(v));
            numPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "UserProfiles",
                "TypeID", "TypeID", numPred);
            _options.Add(predMap);
            strPred = new StringPredicate("dbo", "UserProfiles",
                typeof(UserProfile), typeof(string),
                "UserID", "UserID", false, false);
            strPred.xType_ = "GUID";
            strPred.dbType_ = "UniqueIdentifier NOT NULL";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "UserProfiles",
                "UserID", "UserID", strPred);
            _options.Add(predMap);

            // Each relation gets two entries. The first is a lead ending in a dot, with no
            // predicate, which IsParentAccess and GetFilter recognise for descending into the
            // related entity's filter. The second is an ObjectPredicate that matches the relation
            // as a whole through its key column, here ApplicationID.
            predMap = new PredicateMap("dbo", "UserProfiles", "Application_RefDot",
                "Application_Ref.", null);
            _options.Add(predMap);
            objPred = new ObjectPredicate("dbo", "UserProfiles",
                typeof(UserProfile), typeof(Application_),
                "Application_Ref", "Application_Ref", "ApplicationID", "ApplicationID", false, false);
            objPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "UserProfiles",
                "Application_Ref", "Application_Ref", objPred);
            _options.Add(predMap);
            predMap = new PredicateMap("dbo", "UserProfiles", "UserProfileTypeRefDot",
                "UserProfileTypeRef.", null);
            _options.Add(predMap);
            // UserProfileTypeRef is matched through TypeID.
            objPred = new ObjectPredicate("dbo", "UserProfiles",
                typeof(UserProfile), typeof(UserProfileType),
                "UserProfileTypeRef", "UserProfileTypeRef", "TypeID", "TypeID", false, false);
            objPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "UserProfiles",
                "UserProfileTypeRef", "UserProfileTypeRef", objPred);
            _options.Add(predMap);
            predMap = new PredicateMap("dbo", "UserProfiles", "UserRefDot",
                "UserRef.", null);
            _options.Add(predMap);
            // UserRef is matched through UserID.
            objPred = new ObjectPredicate("dbo", "UserProfiles",
                typeof(UserProfile), typeof(User),
                "UserRef", "UserRef", "UserID", "UserID", false, false);
            objPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "UserProfiles",
                "UserRef", "UserRef", objPred);
            _options.Add(predMap);

            if (!MemberOpts)
            {
                // A top-level filter also offers "(" for a sub-expression and "!" for negation; a
                // filter built with MemberOpts offers neither.
                predMap = new PredicateMap("dbo", "UserProfiles", "", "(", null);
                predMap.Description = "Sub-expression";
                _options.Add(predMap);
            }

            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "UserProfiles", "", "!", null);
                predMap.Description = "Not";
                _options.Add(predMap);
            }

            // Holds only the sub-expression entry, or nothing at all when MemberOpts is true.
            _alterOptions = new List<PredicateMap>();
            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "UserProfiles", "", "(", null);
                predMap.Description = "Sub-expression";
                _alterOptions.Add(predMap);
            }

            MemberAccess = MemberOpts;
        }

        protected Application_Filter _Application_Ref
        {
            get { return __Application_Ref; }
            set { __Application_Ref = value; }
        }

        protected UserProfileTypeFilter _UserProfileTypeRef
        {
            get { return __UserProfileTypeRef; }
            set { __UserProfileTypeRef = value; }
        }

        protected UserFilter _UserRef
        {
            get { return __UserRef; }
            set { __UserRef = value; }
        }

        public override IExpressionNode CreateNew()
        {
            // Only EOF is copied; the new filter uses MemberOpts false, so it has the full
            // top-level menu and no child filters.
            return new UserProfileFilter() { EOF = EOF };
        }

        public override FilterExpr CreateNew(bool host)
        {
            return new UserProfileFilter() { IsHost = host, EOF = EOF };
        }

        public override List<PredicateMap> Options
        {
            get {
                // && binds tighter than ||, so the reduced list is used when childUop is set, or
                // when Uop is set and this node is not a group.
                if (childUop != null || Uop != null && !IsGroup)
                    return _alterOptions;
                else return _options;
            }
        }

        public override bool IsParentAccess(string Lead)
        {
            // Leads match only with their trailing dot, exactly as registered in the constructor's
            // dot entries.
            return Lead == "Application_Ref." || Lead == "UserProfileTypeRef." || Lead == "UserRef.";
        }

        public override IExpressionNode GetFilter(string Lead)
        {
            // Each child filter is created once with MemberOpts true, linked back through
            // OutterExpr and cached, so repeated calls with the same lead return the same
            // instance; any other lead returns null.
            switch (Lead)
            {
                case "Application_Ref.":
                    if (_Application_Ref == null)
                    {
                        _Application_Ref = new Application_Filter(true);
                        _Application_Ref.OutterExpr = this;
                    }
                    return _Application_Ref;
                case "UserProfileTypeRef.":
                    if (_UserProfileTypeRef == null)
                    {
                        _UserProfileTypeRef = new UserProfileTypeFilter(true);
                        _UserProfileTypeRef.OutterExpr = this;
                    }
                    return _UserProfileTypeRef;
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

        public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            string fmtexpr;
            // Only one relation is translated per node. The first non-null child filter is used,
            // and the base translation runs only when all three are null.
            if (_Application_Ref != null)
            {
                // When given, p is moved along the same member as d, so the child receives the
                // related member on both sides.
                if (p != null) p = Expression.PropertyOrField(p, "Application_Ref");
                // AndAlso short-circuits, so the child predicate is evaluated only when the
                // relation is present: a profile with Application_Ref null yields false instead of
                // dereferencing null.
                Expression notNull = Expression.NotEqual(Expression.PropertyOrField(d, "Application_Ref"), Expression.Constant(null));
                Expression predexpr = _Application_Ref.Output(Expression.PropertyOrField(d, "Application_Ref"), p, translatestr, out fmtexpr);
                // The readable text wraps the child's text in StringResources.MemberAccessFmt with
                // the translated relation name; without translatestr it is empty.
                strexpr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("Application_Ref"), fmtexpr) : "";
                return Expression.AndAlso(notNull, predexpr);
            }
            else
            if (_UserProfileTypeRef != null)
            {
                // Same shape as the Application_Ref branch, applied to UserProfileTypeRef.
                if (p != null) p = Expression.PropertyOrField(p, "UserProfileTypeRef");
                Expression notNull = Expression.NotEqual(Expression.PropertyOrField(d, "UserProfileTypeRef"), Expression.Constant(null));
                Expression predexpr = _UserProfileTypeRef.Output(Expression.PropertyOrField(d, "UserProfileTypeRef"), p, translatestr, out fmtexpr);
                strexpr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("UserProfileTypeRef"), fmtexpr) : "";
                return Expression.AndAlso(notNull, predexpr);
            }
            else
            if (_UserRef != null)
            {
                // Same shape again, applied to UserRef.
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
        /// Descends into the first non-null relation's child filter in SQL terms. It loads the
        /// related entity when one is given, finds or adds the join node for the relation, makes
        /// that node current while the child writes its SQL, and then restores the previous current
        /// node.
        /// </summary>
        public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr,
            SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            UserProfileRepoBase repo;
            UserProfile target;

            if (_Application_Ref != null)
            {
                // The repository comes from the current database context; it loads the related
                // entity and is also attached to the join as its SetRef.
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUserProfileRepo();
                target = entity as UserProfile;
                if (target != null)
                {
                    // When an entity is supplied and its relation is not yet loaded, the
                    // repository loads it so the child filter receives the related object; with no
                    // entity the child gets null.
                    if (target.Application_Ref == null)
                        target.Application_Ref = repo.LoadUpperApplication_Ref(cntx, target);
                }
                SetRefInfo newsrci;
                // Find-or-create keyed by MemberRef: at root level under RefRoots when no join is
                // current, otherwise under the current node's ChildRefs with ParentRef linked
                // back. Reusing an existing node lets several conditions on the same relation
                // share one join, and keeps each list to at most one match for SingleOrDefault.
                if (joins.CurrentRef == null)
                {
                    newsrci = joins.RefRoots.Where(d => d.MemberRef == "_Application_Ref_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "Applications";
                        // Join condition: Applications.ID equals UserProfiles.ApplicationID, with
                        // both schemas mapped from dbo through rspecs.
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "UserProfiles";
                        newsrci.CurrKeys_ = new[] { "ApplicationID", };
                        newsrci.MemberRef = "_Application_Ref_";
                        joins.RefRoots.Add(newsrci);
                    }
                }
                else
                {
                    newsrci = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_Application_Ref_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "Applications";
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "UserProfiles";
                        newsrci.CurrKeys_ = new[] { "ApplicationID", };
                        newsrci.MemberRef = "_Application_Ref_";
                        joins.CurrentRef.ChildRefs.Add(newsrci);
                        newsrci.ParentRef = joins.CurrentRef;
                    }
                }
                // The new node becomes current while the child builds its SQL, so nested relations
                // attach beneath it. Restoring the old node afterwards keeps later conditions of
                // this node at the original level instead of under this join.
                SetRefInfo oldsrci = joins.CurrentRef;
                joins.CurrentRef = newsrci;
                newsrci.SetRef = repo;
                // Column references written by the child are prefixed with this join's path, its
                // parts joined by "_", followed by a dot.
                sqlexpr.CurrentPath = newsrci.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
                string membexpr;
                _Application_Ref.ToSql(cntx, rspecs, sqlexpr, joins, target == null ? null : target.Application_Ref, translatestr, out membexpr);
                expr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("Application_Ref"), membexpr) : "";
                joins.CurrentRef = oldsrci;
            }
            else
            if (_UserProfileTypeRef != null)
            {
                // Same steps as the Application_Ref branch, applied to UserProfileTypeRef.
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUserProfileRepo();
                target = entity as UserProfile;
                if (target != null)
                {
                    if (target.UserProfileTypeRef == null)
                        target.UserProfileTypeRef = repo.LoadUpperUserProfileTypeRef(cntx, target);
                }
                SetRefInfo newsrci;
                if (joins.CurrentRef == null)
                {
                    newsrci = joins.RefRoots.Where(d => d.MemberRef == "_UserProfileTypeRef_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        // Join condition: UserProfileTypes.ID equals UserProfiles.TypeID.
                        newsrci.JointSetName_ = "UserProfileTypes";
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "UserProfiles";
                        newsrci.CurrKeys_ = new[] { "TypeID", };
                        newsrci.MemberRef = "_UserProfileTypeRef_";
                        joins.RefRoots.Add(newsrci);
                    }
                }
                else
                {
                    newsrci = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_UserProfileTypeRef_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "UserProfileTypes";
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "UserProfiles";
                        newsrci.CurrKeys_ = new[] { "TypeID", };
                        newsrci.MemberRef = "_UserProfileTypeRef_";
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
                _UserProfileTypeRef.ToSql(cntx, rspecs, sqlexpr, joins, target == null ? null : target.UserProfileTypeRef, translatestr, out membexpr);
                expr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("UserProfileTypeRef"), membexpr) : "";
                // Restored so that sibling conditions are not built under the UserProfileTypeRef
                // join.
                joins.CurrentRef = oldsrci;
            }
            else
            if (_UserRef != null)
            {
                // Same steps again, applied to UserRef.
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateUserProfileRepo();
                target = entity as UserProfile;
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
                        // Join condition: Users.ID equals UserProfiles.UserID.
                        newsrci.JointSetName_ = "Users";
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "UserProfiles";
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
                        newsrci.CurrSetName_ = "UserProfiles";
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
                // Restored so that sibling conditions are not built under the UserRef join.
                joins.CurrentRef = oldsrci;
            }
            else base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }
    }
}
