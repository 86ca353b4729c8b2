/*
 * Describes the filter vocabulary for Application_ records and turns a filter that reaches into
 * one related collection into either a LINQ Any call or a SQL join path. The constructor fills the
 * option list with three column predicates and four lookup entries for the related sets. Unless
 * the filter is built for member access, it also adds the sub-expression and negation entries.
 * GetFilter lazily creates the nested filter for a lookup lead. ChainTrans and SqlChainTrans later
 * test the four nested fields in a fixed order, handle only the first one that is set, and fall
 * back to the base class when none is set.
 */
using GarreLix.RDB.Data.AspNetMember.Resources;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using System.Reflection;
//
// Module: AspNetMember
// Entity: Application
//
namespace GarreLix.RDB.Data.AspNetMember 
{
	public class Application_Filter : FilterExpr
    {
        /// <summary>
        /// The parameterless form builds a top-level filter, so the sub-expression and negation
        /// options are included and MemberAccess ends up false.
        /// </summary>
        public Application_Filter() : this(false) { }

        /// <summary>
        /// Options offered while no operator is pending. The constructor fills this list once and
        /// nothing else in this class changes it.
        /// </summary>
        List<PredicateMap> _options;
        /// <summary>
        /// Nested filters, one per related set, stay null until GetFilter is called with their
        /// lead. Whichever is non-null first decides the branch taken by ChainTrans and
        /// SqlChainTrans.
        /// </summary>
        EventLogFilter __EventLog = null;
        protected EventLogFilter _EventLog { get { return __EventLog; } set { __EventLog = value; } }
        RoleFilter __Role = null;
        protected RoleFilter _Role { get { return __Role; } set { __Role = value; } }
        UserAppMemberFilter __UserAppMember = null;
        protected UserAppMemberFilter _UserAppMember { get { return __UserAppMember; } set { __UserAppMember = value; } }
        UserProfileFilter __UserProfile = null;
        protected UserProfileFilter _UserProfile { get { return __UserProfile; } set { __UserProfile = value; } }
        /// <summary>
        /// Assigned typeof(Application_) by the constructor.
        /// </summary>
        protected Type EntityType = null;
        /// <summary>
        /// MemberOpts is true when the filter sits under a parent's lookup, which is how GetFilter
        /// builds it. Such a filter gets no '(' or '!' entries, its alternate list stays empty, and
        /// the flag is recorded in MemberAccess.
        /// </summary>
        public Application_Filter(bool MemberOpts)
        {
            _options = new List<PredicateMap>();
            EntityType = typeof(Application_);
            //Properties
            PredicateMap _omapID;
            // Each column gets a StringPredicate bound to dbo.Applications and the Application_
            // type. It is tagged with a value kind and a SQL type, linked back to this filter
            // through Parent_, then wrapped in a PredicateMap and appended, so the list order is
            // the order shown here.
            StringPredicate __oppID = new StringPredicate("dbo", "Applications", typeof(Application_), typeof(string), "ID", "ID", false, false);
            __oppID.xType_ = "GUID";
            __oppID.dbType_ = "UniqueIdentifier NOT NULL";
            __oppID.Parent_ = this;
            _omapID = new PredicateMap("dbo", "Applications", "ID", "ID", __oppID);
            _options.Add( _omapID); 
            PredicateMap _omapName;
            StringPredicate __oppName = new StringPredicate("dbo", "Applications", typeof(Application_), typeof(string), "Name", "Name", false, false);
            __oppName.xType_ = "String";
            __oppName.dbType_ = "NVarChar";
            __oppName.Parent_ = this;
            _omapName = new PredicateMap("dbo", "Applications", "Name", "Name", __oppName);
            _options.Add( _omapName); 
            PredicateMap _omapDisplayName;
            // Set up like Name, except that the first of the two boolean flags is true for
            // DisplayName.
            StringPredicate __oppDisplayName = new StringPredicate("dbo", "Applications", typeof(Application_), typeof(string), "DisplayName", "DisplayName", true, false);
            __oppDisplayName.xType_ = "String";
            __oppDisplayName.dbType_ = "NVarChar";
            __oppDisplayName.Parent_ = this;
            _omapDisplayName = new PredicateMap("dbo", "Applications", "DisplayName", "DisplayName", __oppDisplayName);
            _options.Add( _omapDisplayName);
            //End Properties
            //Lookups
            PredicateMap _mapEventLog;
            // Lookup entries carry no predicate. Their trailing-dot text is the lead that
            // IsParentAccess recognises and GetFilter resolves to a nested filter; the two methods
            // and these four entries must list the same leads.
            _mapEventLog = new PredicateMap("dbo", "Applications", "EventLogDot", "EventLog.", null);
            _options.Add( _mapEventLog);
            PredicateMap _mapRole;
            _mapRole = new PredicateMap("dbo", "Applications", "RoleDot", "Role.", null);
            _options.Add( _mapRole);
            PredicateMap _mapUserAppMember;
            _mapUserAppMember = new PredicateMap("dbo", "Applications", "UserAppMemberDot", "UserAppMember.", null);
            _options.Add( _mapUserAppMember);
            PredicateMap _mapUserProfile;
            _mapUserProfile = new PredicateMap("dbo", "Applications", "UserProfileDot", "UserProfile.", null);
            _options.Add( _mapUserProfile);
            //End Lookups
            //Special operations
            if (!MemberOpts) 
            {
                // Both special entries are skipped for nested filters, so a member-access filter
                // can only offer columns and further lookups.
                PredicateMap _mapOpenPar = new PredicateMap("dbo", "Applications", "", "(", null);
                _mapOpenPar.Description = "Sub-expression";
                _options.Add( _mapOpenPar);
            }
            if (!MemberOpts) 
            {
                PredicateMap _mapNot = new PredicateMap("dbo", "Applications", "", "!", null);
                _mapNot.Description = "Not";
                _options.Add( _mapNot);
            }
            // The alternate list is created even when it stays empty, so either branch of Options
            // yields a list rather than null after construction.
            _alterOptions = new List<PredicateMap>();
            //End Special Operations
            if (!MemberOpts)
            {
                // With MemberOpts false, this is the single entry Options offers while an operator
                // is pending.
                PredicateMap _mapClosePar = new PredicateMap("dbo", "Applications", "", "(", null);
                _mapClosePar.Description = "Sub-expression";
                _alterOptions.Add( _mapClosePar);
            }
            // Stored last, after all lists are built, from the same flag that controlled the
            // special entries.
            MemberAccess = MemberOpts;
        }
        /// <summary>
        /// Returns a fresh top-level filter that shares only EOF with this one. Nested filters, the
        /// MemberAccess flag and any state set later are not carried over.
        /// </summary>
        public override IExpressionNode CreateNew()
        {
            Application_Filter filter = new Application_Filter();
            filter.EOF = this.EOF;
            return filter;
        }
        /// <summary>
        /// Same as CreateNew() but also sets IsHost on the copy from the host argument.
        /// </summary>
        public override FilterExpr CreateNew(bool host)
        {
            Application_Filter filter = new Application_Filter();
            filter.IsHost = host;
            filter.EOF = this.EOF;
            return filter;
        }
        public override List<PredicateMap> Options
        {
            get
            {
                // && binds tighter than ||, so the alternate list is used when childUop is set, or
                // when Uop is set on a non-group node. For example, Uop set, IsGroup true and
                // childUop null gives the main list, while childUop set gives the alternate list
                // whatever IsGroup is.
                if (childUop != null || Uop != null && !IsGroup) return _alterOptions;
                return _options;
            }
        }
        public override bool IsParentAccess(String Lead)
        {
            // Matches exactly the four lookup leads. String == is ordinal and case-sensitive, so
            // "role." or "Role" without the dot is not a parent access.
            return (Lead == "EventLog." || Lead == "Role." || Lead == "UserAppMember." || Lead == "UserProfile.");
        }
        public override IExpressionNode GetFilter(string Lead)
        {
            // Each lead lazily creates its nested filter with MemberOpts true and points its
            // OutterExpr back here. Later calls with the same lead return that same instance, so
            // conditions added through it accumulate. Any other lead, null included, reaches
            // default and returns null without changing state.
            switch (Lead)
            {
                case "EventLog.":
                    if (_EventLog == null)
                    {
                        _EventLog = new EventLogFilter(true);
                        _EventLog.OutterExpr = this;
                    }
                    return _EventLog;
                case "Role.":
                    if (_Role == null)
                    {
                        _Role = new RoleFilter(true);
                        _Role.OutterExpr = this;
                    }
                    return _Role;
                case "UserAppMember.":
                    if (_UserAppMember == null)
                    {
                        _UserAppMember = new UserAppMemberFilter(true);
                        _UserAppMember.OutterExpr = this;
                    }
                    return _UserAppMember;
                case "UserProfile.":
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
        /// d is the expression for the current Application_ and p an optional alternative source.
        /// The result is Any(collection, x =&gt; nested predicate) for the first nested filter set,
        /// checked in the order EventLog, Role, UserAppMember, UserProfile. For example, with only
        /// _Role set and p null, the result is d.RoleEnum.Any(x =&gt; ...), where the body comes
        /// from the Role filter's Output.
        /// </summary>
        public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            MemberExpression ax;
            bool isParentIQ;
            string oppExpr;
            ParameterExpression Px;
            Expression arge;
            LambdaExpression exp_EventLog;
            MethodInfo[] mis;
            MethodInfo anyInfo;
            MethodCallExpression body;
            if (_EventLog != null)
            {
                // When p is given, the collection is read from p. The Enumerable-or-Queryable
                // choice below still rests on the type of d's member, so both members are expected
                // to have the same kind of type.
                if (p != null)
                    p = Expression.PropertyOrField(p, "EventLogEnum");
                ax = Expression.PropertyOrField(d, "EventLogEnum");
                // Any interface whose simple name is IQueryable on the member's type selects
                // Queryable.Any; otherwise Enumerable.Any is used. For example, a List<EventLog>
                // member has no such interface and goes to Enumerable.
                isParentIQ = ax.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                // The nested filter writes its predicate against this parameter, which becomes the
                // lambda's only argument.
                Px = Expression.Parameter(typeof(EventLog), "x");
                Expression translated_exp = _EventLog.Output(Px, null, translatestr, out oppExpr);
                exp_EventLog = Expression.Lambda<Func<EventLog, bool>>(translated_exp, new ParameterExpression[] { Px });
                arge = (p == null) ? ax : p;
                if (!isParentIQ)
                {
                    mis = typeof(Enumerable).GetMethods();
#pragma warning disable 253
                    // Keeps the generic two-parameter Any whose arguments are IEnumerable<T> and
                    // Func<T,bool>. Single throws if the search matches none or several, then the
                    // method is closed over the related element type.
                    anyInfo = mis.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
                    anyInfo = anyInfo.MakeGenericMethod(new Type[] { typeof(EventLog) });
#pragma warning restore 253
                }
                else
                {
                    mis = typeof(Queryable).GetMethods();
#pragma warning disable 253
                    // The Queryable overload takes Expression<Func<T,bool>>. Expression.Call
                    // quotes the lambda to fit it, while for the Enumerable overload the lambda's
                    // delegate type already matches the Func parameter.
                    anyInfo = mis.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
                    anyInfo = anyInfo.MakeGenericMethod(typeof(EventLog));
#pragma warning restore 253
                }
                // Any is a static extension method, hence the null instance. The collection comes
                // first and the predicate lambda second.
                body = Expression.Call(null, anyInfo, new Expression[] { arge, exp_EventLog });
                // Readable text is built only when translatestr is true, by putting the translated
                // relation name and the nested filter's text into MemberAccessFmt. Otherwise
                // strexpr is an empty string.
                strexpr = translatestr ? string.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("EventLog", null), oppExpr) : "";
                return body;
            }
            else if (_Role != null)
            {
                // Same construction as the EventLog branch, using RoleEnum and Role. It runs only
                // when _EventLog is null.
                if (p != null)
                    p = Expression.PropertyOrField(p, "RoleEnum");
                ax = Expression.PropertyOrField(d, "RoleEnum");
                isParentIQ = ax.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                Px = Expression.Parameter(typeof(Role), "x");
                Expression translated_exp = _Role.Output(Px, null, translatestr, out oppExpr);
                exp_EventLog = Expression.Lambda<Func<Role, bool>>(translated_exp, new ParameterExpression[] { Px });
                arge = (p == null) ? ax : p;
                if (!isParentIQ)
                {
                    mis = typeof(Enumerable).GetMethods();
#pragma warning disable 253
                    anyInfo = mis.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
                    anyInfo = anyInfo.MakeGenericMethod(new Type[] { typeof(Role) });
#pragma warning restore 253
                }
                else
                {
                    mis = typeof(Queryable).GetMethods();
#pragma warning disable 253
                    anyInfo = mis.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
                    anyInfo = anyInfo.MakeGenericMethod(typeof(Role));
#pragma warning restore 253
                }
                body = Expression.Call(null, anyInfo, new Expression[] { arge, exp_EventLog });
                strexpr = translatestr ? string.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Role", null), oppExpr) : "";
                return body;
            }
            else if (_UserAppMember != null)
            {
                // Same construction again, using UserAppMemberEnum and UserAppMember. It is
                // reached only when the two earlier nested filters are null.
                if (p != null)
                    p = Expression.PropertyOrField(p, "UserAppMemberEnum");
                ax = Expression.PropertyOrField(d, "UserAppMemberEnum");
                isParentIQ = ax.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                Px = Expression.Parameter(typeof(UserAppMember), "x");
                Expression translated_exp = _UserAppMember.Output(Px, null, translatestr, out oppExpr);
                exp_EventLog = Expression.Lambda<Func<UserAppMember, bool>>(translated_exp, new ParameterExpression[] { Px });
                arge = (p == null) ? ax : p;
                if (!isParentIQ)
                {
                    mis = typeof(Enumerable).GetMethods();
#pragma warning disable 253
                    anyInfo = mis.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
                    anyInfo = anyInfo.MakeGenericMethod(new Type[] { typeof(UserAppMember) });
#pragma warning restore 253
                }
                else
                {
                    mis = typeof(Queryable).GetMethods();
#pragma warning disable 253
                    anyInfo = mis.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
                    anyInfo = anyInfo.MakeGenericMethod(typeof(UserAppMember));
#pragma warning restore 253
                }
                body = Expression.Call(null, anyInfo, new Expression[] { arge, exp_EventLog });
                strexpr = translatestr ? string.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserAppMember", null), oppExpr) : "";
                return body;
            }
            else if (_UserProfile != null)
            {
                // Last related branch, using UserProfileEnum and UserProfile. It is reached only
                // when the other three nested filters are null.
                if (p != null)
                    p = Expression.PropertyOrField(p, "UserProfileEnum");
                ax = Expression.PropertyOrField(d, "UserProfileEnum");
                isParentIQ = ax.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                Px = Expression.Parameter(typeof(UserProfile), "x");
                Expression translated_exp = _UserProfile.Output(Px, null, translatestr, out oppExpr);
                exp_EventLog = Expression.Lambda<Func<UserProfile, bool>>(translated_exp, new ParameterExpression[] { Px });
                arge = (p == null) ? ax : p;
                if (!isParentIQ)
                {
                    mis = typeof(Enumerable).GetMethods();
#pragma warning disable 253
                    anyInfo = mis.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
                    anyInfo = anyInfo.MakeGenericMethod(new Type[] { typeof(UserProfile) });
#pragma warning restore 253
                }
                else
                {
                    mis = typeof(Queryable).GetMethods();
#pragma warning disable 253
                    anyInfo = mis.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
                    anyInfo = anyInfo.MakeGenericMethod(typeof(UserProfile));
#pragma warning restore 253
                }
                body = Expression.Call(null, anyInfo, new Expression[] { arge, exp_EventLog });
                strexpr = translatestr ? string.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserProfile", null), oppExpr) : "";
                return body;
            }
            // No nested filter is set, so the base class translates this filter's own terms.
            return base.ChainTrans(d, p, translatestr, out strexpr);
        }
        /// <summary>
        /// For the first nested filter set, in the same order as ChainTrans, registers a join from
        /// Applications to the related table in the join tree. The nested filter then writes its
        /// SQL under that join's path, and the readable text comes back through expr.
        /// </summary>
        public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            Application_RepoBase s;
            Application_ outter_ent;
            SetRefInfo SetRef;
            SetRefInfo CrSetRef;
            string oppExpr;
            if (_EventLog != null)
            {
                // Marks the query as needing unique rows whenever a related set is joined.
                joins.UniqueRequired = true;
                // The current DB context must be an AspNetMemberRepoBase; otherwise the as-cast
                // gives null and this call throws. The repository created here is attached to the
                // join entry further down.
                s = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateApplication_Repo();
                outter_ent = entity as Application_;
                // When the entity passed in is an Application_, its EventLogs collection is set to
                // null before the join is set up. Any other entity, or null, is left alone.
                if (outter_ent != null)
                {
                    outter_ent.EventLogs = null;
                }
                {
                    // Find-or-add keyed by MemberRef, at the root when no join is current and
                    // otherwise among the current join's children. Reusing an existing entry lets
                    // several conditions on the same relation share one join. Because the lookup
                    // uses SingleOrDefault, two entries with the same key at one level would make
                    // it throw.
                    if (joins.CurrentRef == null)
                    {
                        SetRef = joins.RefRoots.Where(d => d.MemberRef == "_EventLog_").SingleOrDefault();
                        if (SetRef == null)
                        {
                            // A new root entry joins dbo.EventLogs.AppID to dbo.Applications.ID.
                            // Both schema names pass through rspecs.mapSchema, so the repository
                            // specs can remap "dbo".
                            SetRef = new SetRefInfo();
                            SetRef.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.JointSetName_ = "EventLogs";
                            SetRef.JointKeys_ = new String[] { "AppID" };
                            SetRef.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.CurrSetName_ = "Applications";
                            SetRef.CurrKeys_ = new String[] { "ID" };
                            SetRef.MemberRef = "_EventLog_";
                            joins.RefRoots.Add(SetRef);
                        }
                    }
                    else
                    {
                        SetRef = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_EventLog_").SingleOrDefault();
                        if (SetRef == null)
                        {
                            SetRef = new SetRefInfo();
                            SetRef.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.JointSetName_ = "EventLogs";
                            SetRef.JointKeys_ = new String[] { "AppID" };
                            SetRef.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.CurrSetName_ = "Applications";
                            SetRef.CurrKeys_ = new String[] { "ID" };
                            SetRef.MemberRef = "_EventLog_";
                            joins.CurrentRef.ChildRefs.Add(SetRef);
                            // Only child entries get a parent link; root entries are added without
                            // one.
                            SetRef.ParentRef = joins.CurrentRef;
                        }

                    }
                    // CurrentRef is saved, pointed at this join while the nested filter writes its
                    // SQL, and restored afterwards. Lookups inside the nested filter are therefore
                    // added as children of this join, and later terms return to the outer level.
                    // If ToSql throws, the restore does not happen.
                    CrSetRef = joins.CurrentRef;
                    joins.CurrentRef = SetRef;
                    SetRef.SetRef = s;
                    // Column references from the nested filter are prefixed with the path
                    // GetRefPath builds using "_" as separator, followed by a dot. PathAppended
                    // records that this prefix is in place.
                    sqlexpr.CurrentPath = SetRef.GetRefPath("_") + ".";
                    sqlexpr.PathAppended = true;
                    // The entity is not passed down; the nested filter receives null in its place.
                    this._EventLog.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out oppExpr);
                    // As in ChainTrans, text is formatted only when translatestr is true,
                    // otherwise expr is empty.
                    expr = translatestr ? string.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("EventLog", null), oppExpr) : "";
                    joins.CurrentRef = CrSetRef;
                }
            }
            else if (_Role != null)
            {
                // Same steps as the EventLog branch, but the entity's Roles are cleared and the
                // join key on the related side is ApplicationID.
                joins.UniqueRequired = true;
                s = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateApplication_Repo();
                outter_ent = entity as Application_;
                if (outter_ent != null)
                {
                    outter_ent.Roles = null;
                }
                {
                    if (joins.CurrentRef == null)
                    {
                        SetRef = joins.RefRoots.Where(d => d.MemberRef == "_Role_").SingleOrDefault();
                        if (SetRef == null)
                        {
                            SetRef = new SetRefInfo();
                            SetRef.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.JointSetName_ = "Roles";
                            // Roles links through ApplicationID, unlike EventLogs, which uses
                            // AppID.
                            SetRef.JointKeys_ = new String[] { "ApplicationID" };
                            SetRef.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.CurrSetName_ = "Applications";
                            SetRef.CurrKeys_ = new String[] { "ID" };
                            SetRef.MemberRef = "_Role_";
                            joins.RefRoots.Add(SetRef);
                        }
                    }
                    else
                    {
                        SetRef = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_Role_").SingleOrDefault();
                        if (SetRef == null)
                        {
                            SetRef = new SetRefInfo();
                            SetRef.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.JointSetName_ = "Roles";
                            SetRef.JointKeys_ = new String[] { "ApplicationID" };
                            SetRef.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.CurrSetName_ = "Applications";
                            SetRef.CurrKeys_ = new String[] { "ID" };
                            SetRef.MemberRef = "_Role_";
                            joins.CurrentRef.ChildRefs.Add(SetRef);
                            SetRef.ParentRef = joins.CurrentRef;
                        }

                    }
                    CrSetRef = joins.CurrentRef;
                    joins.CurrentRef = SetRef;
                    SetRef.SetRef = s;
                    sqlexpr.CurrentPath = SetRef.GetRefPath("_") + ".";
                    sqlexpr.PathAppended = true;
                    this._Role.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out oppExpr);
                    expr = translatestr ? string.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Role", null), oppExpr) : "";
                    joins.CurrentRef = CrSetRef;
                }
            }
            else if (_UserAppMember != null)
            {
                // Same steps for UserAppMembers, joined on ApplicationID to Applications.ID,
                // clearing the entity's UserAppMembers.
                joins.UniqueRequired = true;
                s = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateApplication_Repo();
                outter_ent = entity as Application_;
                if (outter_ent != null)
                {
                    outter_ent.UserAppMembers = null;
                }
                {
                    if (joins.CurrentRef == null)
                    {
                        SetRef = joins.RefRoots.Where(d => d.MemberRef == "_UserAppMember_").SingleOrDefault();
                        if (SetRef == null)
                        {
                            SetRef = new SetRefInfo();
                            SetRef.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.JointSetName_ = "UserAppMembers";
                            SetRef.JointKeys_ = new String[] { "ApplicationID" };
                            SetRef.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.CurrSetName_ = "Applications";
                            SetRef.CurrKeys_ = new String[] { "ID" };
                            SetRef.MemberRef = "_UserAppMember_";
                            joins.RefRoots.Add(SetRef);
                        }
                    }
                    else
                    {
                        SetRef = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_UserAppMember_").SingleOrDefault();
                        if (SetRef == null)
                        {
                            SetRef = new SetRefInfo();
                            SetRef.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.JointSetName_ = "UserAppMembers";
                            SetRef.JointKeys_ = new String[] { "ApplicationID" };
                            SetRef.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.CurrSetName_ = "Applications";
                            SetRef.CurrKeys_ = new String[] { "ID" };
                            SetRef.MemberRef = "_UserAppMember_";
                            joins.CurrentRef.ChildRefs.Add(SetRef);
                            SetRef.ParentRef = joins.CurrentRef;
                        }

                    }
                    CrSetRef = joins.CurrentRef;
                    joins.CurrentRef = SetRef;
                    SetRef.SetRef = s;
                    sqlexpr.CurrentPath = SetRef.GetRefPath("_") + ".";
                    sqlexpr.PathAppended = true;
                    this._UserAppMember.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out oppExpr);
                    expr = translatestr ? string.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserAppMember", null), oppExpr) : "";
                    joins.CurrentRef = CrSetRef;
                }
            }
            else if (_UserProfile != null)
            {
                // Same steps for UserProfiles, joined on ApplicationID to Applications.ID,
                // clearing the entity's UserProfiles. The final else hands over to the base class
                // when no nested filter is set.
                joins.UniqueRequired = true;
                s = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateApplication_Repo();
                outter_ent = entity as Application_;
                if (outter_ent != null)
                {
                    outter_ent.UserProfiles = null;
                }
                {
                    if (joins.CurrentRef == null)
                    {
                        SetRef = joins.RefRoots.Where(d => d.MemberRef == "_UserProfile_").SingleOrDefault();
                        if (SetRef == null)
                        {
                            SetRef = new SetRefInfo();
                            SetRef.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.JointSetName_ = "UserProfiles";
                            SetRef.JointKeys_ = new String[] { "ApplicationID" };
                            SetRef.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.CurrSetName_ = "Applications";
                            SetRef.CurrKeys_ = new String[] { "ID" };
                            SetRef.MemberRef = "_UserProfile_";
                            joins.RefRoots.Add(SetRef);
                        }
                    }
                    else
                    {
                        SetRef = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_UserProfile_").SingleOrDefault();
                        if (SetRef == null)
                        {
                            SetRef = new SetRefInfo();
                            SetRef.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.JointSetName_ = "UserProfiles";
                            SetRef.JointKeys_ = new String[] { "ApplicationID" };
                            SetRef.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRef.CurrSetName_ = "Applications";
                            SetRef.CurrKeys_ = new String[] { "ID" };
                            SetRef.MemberRef = "_UserProfile_";
                            joins.CurrentRef.ChildRefs.Add(SetRef);
                            SetRef.ParentRef = joins.CurrentRef;
                        }

                    }
                    CrSetRef = joins.CurrentRef;
                    joins.CurrentRef = SetRef;
                    SetRef.SetRef = s;
                    sqlexpr.CurrentPath = SetRef.GetRefPath("_") + ".";
                    sqlexpr.PathAppended = true;
                    this._UserProfile.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out oppExpr);
                    expr = translatestr ? string.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserProfile", null), oppExpr) : "";
                    joins.CurrentRef = CrSetRef;
                }
            }
            else
                base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }
	}
}
