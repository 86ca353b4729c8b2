/*
 * Turns a role filter, typed token by token, into a LINQ predicate or an SQL condition, and also
 * offers the options for the next token. The constructor builds the option list from the Role
 * columns and from four navigation leads. GetFilter creates one child filter per lead the first
 * time that lead is used. ChainTrans and SqlChainTrans then go down into whichever child exists.
 * For SQL, each lead also finds or adds a join node in the shared SetRefTree, and repository data
 * comes from cntx.CurrentDBContext, which RepoLoader.SetupRepoDatabase sets, so that call has to
 * come first.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;

using GarreLix.RDB.Data.AspNetMember.Resources;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Filter node for Role entities; the FilterExpr base handles plain column terms, and this
    /// class adds Role's own columns and its reference and collection navigations.
    /// </summary>
    public class RoleFilter : FilterExpr
    {
        /// <summary>
        /// Options offered while no operator is pending; Options switches to _alterOptions
        /// otherwise.
        /// </summary>
        private List<PredicateMap> _options;

        /// <summary>
        /// A top-level filter: MemberOpts false, so the sub-expression "(" and negation "!" options
        /// are included.
        /// </summary>
        public RoleFilter() : this(false)
        {
        }

        /// <summary>
        /// Child filters, one per navigation lead, built lazily by GetFilter; they stay null until
        /// their lead is used, and ChainTrans and SqlChainTrans test them in this order.
        /// </summary>
        private Application_Filter __Application_Ref = null;
        private RoleFilter __UpperRef = null;
        private RoleFilter __Role = null;
        private UsersInRoleFilter __UsersInRole = null;

        /// <summary>
        /// The entity type this filter predicates over.
        /// </summary>
        protected Type EntityType = null;

        /// <summary>
        /// MemberOpts is true for a filter reached through a member lead such as "UpperRef."; such
        /// filters offer columns and leads but no "(" or "!".
        /// </summary>
        public RoleFilter(bool MemberOpts)
        {
            _options = new List<PredicateMap>();

            EntityType = typeof(Role);

            PredicateMap predMap;
            // ID uses int.Parse, so a non-numeric value throws instead of yielding a predicate.
            NumericPredicate numPred = new NumericPredicate("dbo", "Roles",
                typeof(Role), typeof(int),
                "ID", "ID", false, false, (v) => int.Parse(v));
            numPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "Roles",
                "ID", "ID", numPred);
            _options.Add(predMap);
            StringPredicate strPred;
            strPred = new StringPredicate("dbo", "Roles",
                typeof(Role), typeof(string),
                "RoleName", "RoleName", false, false);
            // The value and database type names attached to the predicate for later SQL rendering.
            strPred.xType_ = "String";
            strPred.dbType_ = "NVarChar";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "Roles",
                "RoleName", "RoleName", strPred);
            _options.Add(predMap);
            strPred = new StringPredicate("dbo", "Roles",
                typeof(Role), typeof(string),
                "DisplayName", "DisplayName", true, false);
            strPred.xType_ = "String";
            strPred.dbType_ = "NVarChar";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "Roles",
                "DisplayName", "DisplayName", strPred);
            _options.Add(predMap);
            strPred = new StringPredicate("dbo", "Roles",
                typeof(Role), typeof(string),
                "ApplicationID", "ApplicationID", false, false);
            // ApplicationID is handled as a string predicate even though its attached type is
            // GUID, so values are compared as text on the LINQ side.
            strPred.xType_ = "GUID";
            strPred.dbType_ = "UniqueIdentifier NOT NULL";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "Roles",
                "ApplicationID", "ApplicationID", strPred);
            _options.Add(predMap);
            // ParentID is nullable: TryParse maps unparsable input to null, so "abc" becomes a
            // null comparison value rather than an error.
            numPred = new NumericPredicate("dbo", "Roles",
                typeof(Role), typeof(int?),
                "ParentID", "ParentID", true, true, (v) => { int i; if (int.TryParse(v, out i)) return i; else return (int?)null; });
            numPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "Roles",
                "ParentID", "ParentID", numPred);
            _options.Add(predMap);

            // Lead options ending in a dot; choosing one moves token entry into the child filter
            // that GetFilter returns for the same lead text.
            predMap = new PredicateMap("dbo", "Roles", "Application_RefDot",
                "Application_Ref.");
            _options.Add(predMap);
            predMap = new PredicateMap("dbo", "Roles", "UpperRefDot",
                "UpperRef.");
            _options.Add(predMap);
            // UpperRef as an object predicate, tied to the ParentID foreign key so the referenced
            // role can be compared as a whole.
            ObjectPredicate objPred = new ObjectPredicate("dbo", "Roles",
                typeof(Role), typeof(Role),
                "UpperRef", "UpperRef", "ParentID", "ParentID", true, false);
            objPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "Roles",
                "UpperRef", "UpperRef", objPred);
            _options.Add(predMap);
            predMap = new PredicateMap("dbo", "Roles", "RoleDot",
                "Role.");
            _options.Add(predMap);
            predMap = new PredicateMap("dbo", "Roles", "UsersInRoleDot",
                "UsersInRole.");
            _options.Add(predMap);

            // Grouping and negation are only offered at top level, never inside a member access.
            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "Roles", "", "(");
                predMap.Description = "Sub-expression";
                _options.Add(predMap);
            }

            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "Roles", "", "!");
                predMap.Description = "Not";
                _options.Add(predMap);
            }

            // Options once an operator is pending: only "(" for a top-level filter, and an empty
            // list for a member filter.
            _alterOptions = new List<PredicateMap>();
            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "Roles", "", "(");
                predMap.Description = "Sub-expression";
                _alterOptions.Add(predMap);
            }

            // Records whether this node is reached as a member access, for the base class to use.
            MemberAccess = MemberOpts;
        }

        protected Application_Filter _Application_Ref
        {
            get { return __Application_Ref; }
            set { __Application_Ref = value; }
        }

        protected RoleFilter _UpperRef
        {
            get { return __UpperRef; }
            set { __UpperRef = value; }
        }

        protected RoleFilter _Role
        {
            get { return __Role; }
            set { __Role = value; }
        }

        protected UsersInRoleFilter _UsersInRole
        {
            get { return __UsersInRole; }
            set { __UsersInRole = value; }
        }

        /// <summary>
        /// Creates a fresh top-level RoleFilter carrying over only EOF; child filters and options
        /// state are not copied.
        /// </summary>
        public override IExpressionNode CreateNew()
        {
            return new RoleFilter() { EOF = EOF };
        }

        /// <summary>
        /// Same as CreateNew, and also sets IsHost from the argument.
        /// </summary>
        public override FilterExpr CreateNew(bool host)
        {
            return new RoleFilter() { IsHost = host, EOF = EOF };
        }

        public override List<PredicateMap> Options
        {
            get {
                // && binds tighter than ||, so this reads childUop != null || (Uop != null &&
                // !IsGroup); a group node with only Uop set still gets the full option list.
                if (childUop != null || Uop != null && !IsGroup)
                    return _alterOptions;
                else return _options;
            }
        }

        /// <summary>
        /// Must list exactly the leads handled by GetFilter, ChainTrans and SqlChainTrans; each
        /// includes the trailing dot.
        /// </summary>
        public override bool IsParentAccess(string Lead)
        {
            return Lead == "Application_Ref." || Lead == "UpperRef." || Lead == "Role." || Lead == "UsersInRole.";
        }

        /// <summary>
        /// Returns the cached child filter for a lead, creating it on first use, or null for any
        /// other text. Repeated calls with the same lead return the same instance, so further
        /// tokens add to one child.
        /// </summary>
        public override IExpressionNode GetFilter(string Lead)
        {
            switch (Lead)
            {
                case "Application_Ref.":
                    if (_Application_Ref == null)
                    {
                        // Children are built with MemberOpts true and linked back through
                        // OutterExpr.
                        _Application_Ref = new Application_Filter(true);
                        _Application_Ref.OutterExpr = this;
                    }
                    return _Application_Ref;
                case "UpperRef.":
                    if (_UpperRef == null)
                    {
                        _UpperRef = new RoleFilter(true);
                        _UpperRef.OutterExpr = this;
                    }
                    return _UpperRef;
                case "Role.":
                    if (_Role == null)
                    {
                        _Role = new RoleFilter(true);
                        _Role.OutterExpr = this;
                    }
                    return _Role;
                case "UsersInRole.":
                    if (_UsersInRole == null)
                    {
                        _UsersInRole = new UsersInRoleFilter(true);
                        _UsersInRole.OutterExpr = this;
                    }
                    return _UsersInRole;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Builds the LINQ predicate for entity expression d. Only the first non-null child in the
        /// order Application_Ref, UpperRef, Role, UsersInRole is used; with none set, the base
        /// class handles the plain column terms. strexpr receives "Lead.childtext" when
        /// translatestr is true.
        /// </summary>
        public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            string fmtexpr;
            if (_Application_Ref != null)
            {
                // p, when given, is an alternative source expression moved down the same member so
                // the child sees the matching level.
                if (p != null) p = Expression.PropertyOrField(p, "Application_Ref");
                // Guards the dereference: for an UpperRef child testing RoleName, the result is
                // d.UpperRef != null && (child predicate on d.UpperRef).
                Expression notNull = Expression.NotEqual(Expression.PropertyOrField(d, "Application_Ref"), Expression.Constant(null));
                Expression predexpr = _Application_Ref.Output(Expression.PropertyOrField(d, "Application_Ref"), p, translatestr, out fmtexpr);
                strexpr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("Application_Ref"), fmtexpr) : "";
                return Expression.AndAlso(notNull, predexpr);
            }
            else
            if (_UpperRef != null)
            {
                if (p != null) p = Expression.PropertyOrField(p, "UpperRef");
                Expression notNull = Expression.NotEqual(Expression.PropertyOrField(d, "UpperRef"), Expression.Constant(null));
                Expression predexpr = _UpperRef.Output(Expression.PropertyOrField(d, "UpperRef"), p, translatestr, out fmtexpr);
                strexpr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("UpperRef"), fmtexpr) : "";
                return Expression.AndAlso(notNull, predexpr);
            }
            else
            if (_Role != null)
            {
                // Role and UsersInRole are collections (RoleEnum, UsersInRoleEnum), so the child
                // predicate becomes a lambda x => pred passed to Any, meaning at least one element
                // matches.
                if (p != null) p = Expression.PropertyOrField(p, "RoleEnum");
                MemberExpression source = Expression.PropertyOrField(d, "RoleEnum");
                // Chooses Queryable.Any when the member's type implements an interface named
                // IQueryable, so a query provider gets an expression tree instead of a compiled
                // delegate.
                bool isIQ = source.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                ParameterExpression X = Expression.Parameter(typeof(Role), "x");
                // The child works on its own parameter x with no alternative source, since it
                // predicates over elements and not over d.
                Expression predexpr = _Role.Output(X, null, translatestr, out fmtexpr);
                LambdaExpression le = Expression.Lambda<Func<Role, bool>>(predexpr, new[] { X });
                // The alternative source p takes precedence over d's member as the collection to
                // test.
                Expression collecexpr = p == null ? source : p;
                MethodInfo[] minfo;
                MethodInfo finfo;
                if (!isIQ)
                {
                    minfo = typeof(Enumerable).GetMethods();
                    // Picks the two-argument Any(IEnumerable<T>, Func<T,bool>) overload by shape;
                    // Single throws if the overload set ever matches zero or several methods.
                    finfo = minfo.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod &&
                        m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType &&
                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
                    finfo = finfo.MakeGenericMethod(typeof(Role));
                }
                else
                {
                    // The Queryable overload takes Expression<Func<T,bool>>, which the typed
                    // lambda built above already is.
                    minfo = typeof(Queryable).GetMethods();
                    finfo = minfo.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod &&
                        m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType &&
                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) &&
                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
                    finfo = finfo.MakeGenericMethod(typeof(Role));
                }
                // Static call, hence the null instance: Any(collection, x => pred).
                MethodCallExpression expr = Expression.Call(null, finfo, collecexpr, le);
                strexpr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("Role"), fmtexpr) : "";
                return expr;
            }
            else
            if (_UsersInRole != null)
            {
                // Same scheme as the Role branch, over the UsersInRoleEnum collection with
                // UsersInRole elements.
                if (p != null) p = Expression.PropertyOrField(p, "UsersInRoleEnum");
                MemberExpression source = Expression.PropertyOrField(d, "UsersInRoleEnum");
                bool isIQ = source.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                ParameterExpression X = Expression.Parameter(typeof(UsersInRole), "x");
                Expression predexpr = _UsersInRole.Output(X, null, translatestr, out fmtexpr);
                LambdaExpression le = Expression.Lambda<Func<UsersInRole, bool>>(predexpr, new[] { X });
                Expression collecexpr = p == null ? source : p;
                MethodInfo[] minfo;
                MethodInfo finfo;
                if (!isIQ)
                {
                    minfo = typeof(Enumerable).GetMethods();
                    finfo = minfo.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod &&
                        m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType &&
                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
                    finfo = finfo.MakeGenericMethod(typeof(UsersInRole));
                }
                else
                {
                    minfo = typeof(Queryable).GetMethods();
                    finfo = minfo.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod &&
                        m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType &&
                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) &&
                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
                    finfo = finfo.MakeGenericMethod(typeof(UsersInRole));
                }
                MethodCallExpression expr = Expression.Call(null, finfo, collecexpr, le);
                strexpr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("UsersInRole"), fmtexpr) : "";
                return expr;
            }
            // No navigation child exists, so plain column terms are handled by the base class.
            return base.ChainTrans(d, p, translatestr, out strexpr);
        }

        /// <summary>
        /// SQL counterpart of ChainTrans: for the first non-null child it records a join node in
        /// joins, points sqlexpr at that node's path, and lets the child render its terms. When
        /// entity is a Role, its references are loaded or reset so the child can evaluate against
        /// it.
        /// </summary>
        public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr,
            SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            RoleRepoBase repo;
            Role target;

            if (_Application_Ref != null)
            {
                // The repository comes from the family set on the call by
                // RepoLoader.SetupRepoDatabase; without it the as-cast gives null and this throws.
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateRoleRepo();
                target = entity as Role;
                if (target != null)
                {
                    // Loads the application reference on demand so the child filter can see it; an
                    // already loaded one is kept.
                    if (target.Application_Ref == null)
                        target.Application_Ref = repo.LoadUpperApplication_Ref(cntx, target);
                }
                SetRefInfo newsrci;
                // Join nodes are keyed by MemberRef: at root level they live in RefRoots,
                // otherwise under the current node, so two terms on Application_Ref share one join
                // instead of adding a second.
                if (joins.CurrentRef == null)
                {
                    newsrci = joins.RefRoots.Where(d => d.MemberRef == "_Application_Ref_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "Applications";
                        // Join condition Applications.ID = Roles.ApplicationID; each key array has
                        // one column, paired by position.
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "Roles";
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
                        newsrci.CurrSetName_ = "Roles";
                        newsrci.CurrKeys_ = new[] { "ApplicationID", };
                        newsrci.MemberRef = "_Application_Ref_";
                        joins.CurrentRef.ChildRefs.Add(newsrci);
                        newsrci.ParentRef = joins.CurrentRef;
                    }
                }
                // CurrentRef is moved to the new node while the child renders, so that nested
                // leads attach below it.
                SetRefInfo oldsrci = joins.CurrentRef;
                joins.CurrentRef = newsrci;
                newsrci.SetRef = repo;
                // Column references inside the child are prefixed with this node's path, joined by
                // "_" and ending in a dot.
                sqlexpr.CurrentPath = newsrci.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
                string membexpr;
                _Application_Ref.ToSql(cntx, rspecs, sqlexpr, joins, target == null ? null : target.Application_Ref, translatestr, out membexpr);
                expr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("Application_Ref"), membexpr) : "";
                // Restores the previous node so that sibling terms after this one join from the
                // original level.
                joins.CurrentRef = oldsrci;
            }
            else
            if (_UpperRef != null)
            {
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateRoleRepo();
                target = entity as Role;
                if (target != null)
                {
                    // Loads the parent role only when a ParentID exists; a root role keeps a null
                    // UpperRef and the child gets null.
                    if (target.ParentID != null && target.UpperRef == null)
                        target.UpperRef = repo.LoadUpperUpperRef(cntx, target);
                }
                SetRefInfo newsrci;
                if (joins.CurrentRef == null)
                {
                    newsrci = joins.RefRoots.Where(d => d.MemberRef == "_UpperRef_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "Roles";
                        // Self join: the parent row's Roles.ID = this row's Roles.ParentID.
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "Roles";
                        newsrci.CurrKeys_ = new[] { "ParentID", };
                        newsrci.MemberRef = "_UpperRef_";
                        joins.RefRoots.Add(newsrci);
                    }
                }
                else
                {
                    newsrci = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_UpperRef_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "Roles";
                        newsrci.JointKeys_ = new[] { "ID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "Roles";
                        newsrci.CurrKeys_ = new[] { "ParentID", };
                        newsrci.MemberRef = "_UpperRef_";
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
                _UpperRef.ToSql(cntx, rspecs, sqlexpr, joins, target == null ? null : target.UpperRef, translatestr, out membexpr);
                expr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("UpperRef"), membexpr) : "";
                joins.CurrentRef = oldsrci;
            }
            else
            if (_Role != null)
            {
                // A one-to-many join can repeat the outer row once per match, so the tree is
                // marked as needing unique results.
                joins.UniqueRequired = true;
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateRoleRepo();
                target = entity as Role;
                if (target != null)
                {
                    // Clears the loaded child roles on the entity, since this branch hands the
                    // child no entity.
                    target.Roles = null;
                }
                SetRefInfo newsrci;
                if (joins.CurrentRef == null)
                {
                    newsrci = joins.RefRoots.Where(d => d.MemberRef == "_Role_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "Roles";
                        // Reverse of UpperRef: child rows whose Roles.ParentID equals this
                        // Roles.ID.
                        newsrci.JointKeys_ = new[] { "ParentID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "Roles";
                        newsrci.CurrKeys_ = new[] { "ID", };
                        newsrci.MemberRef = "_Role_";
                        joins.RefRoots.Add(newsrci);
                    }
                }
                else
                {
                    newsrci = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_Role_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "Roles";
                        newsrci.JointKeys_ = new[] { "ParentID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "Roles";
                        newsrci.CurrKeys_ = new[] { "ID", };
                        newsrci.MemberRef = "_Role_";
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
                // No entity is passed, because the child filters over many rows, not over one
                // reference.
                _Role.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out membexpr);
                expr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("Role"), membexpr) : "";
                joins.CurrentRef = oldsrci;
            }
            else
            if (_UsersInRole != null)
            {
                joins.UniqueRequired = true;
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateRoleRepo();
                target = entity as Role;
                if (target != null)
                {
                    // Clears the loaded membership rows on the entity, as the Role branch does for
                    // Roles.
                    target.UsersInRoles = null;
                }
                SetRefInfo newsrci;
                if (joins.CurrentRef == null)
                {
                    newsrci = joins.RefRoots.Where(d => d.MemberRef == "_UsersInRole_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "UsersInRoles";
                        // Join condition UsersInRoles.RoleID = Roles.ID.
                        newsrci.JointKeys_ = new[] { "RoleID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "Roles";
                        newsrci.CurrKeys_ = new[] { "ID", };
                        newsrci.MemberRef = "_UsersInRole_";
                        joins.RefRoots.Add(newsrci);
                    }
                }
                else
                {
                    newsrci = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_UsersInRole_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
                        newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.JointSetName_ = "UsersInRoles";
                        newsrci.JointKeys_ = new[] { "RoleID", };
                        newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
                        newsrci.CurrSetName_ = "Roles";
                        newsrci.CurrKeys_ = new[] { "ID", };
                        newsrci.MemberRef = "_UsersInRole_";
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
                // As in the Role branch, the child gets no entity because it works on a
                // collection.
                _UsersInRole.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out membexpr);
                expr = translatestr ?
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("UsersInRole"), membexpr) : "";
                // Restores the previous join node, as in the other branches.
                joins.CurrentRef = oldsrci;
            }
            else base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }
    }
}
