/*
 * Builds a filter for EventLocation entities, both as a LINQ expression tree and as SQL. The
 * constructor registers the column predicates and the two navigation leads a user may pick, and
 * Options returns either that list or a shorter one, depending on the unary-operator state.
 * Picking "EventLogRef." or "EventStackFrame." makes GetFilter create a child filter in member
 * mode and link it back through OutterExpr. ChainTrans and SqlChainTrans then translate that
 * child, or defer to the base class when neither child exists. If both children exist, only the
 * log reference is translated.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;

using GarreLix.RDB.Data.AspNetMember.Resources;

namespace GarreLix.RDB.Data.AspNetMember
{
    public class EventLocationFilter : FilterExpr
    {
        /// <summary>
        /// Choices offered when no unary operator forces the shorter list. The constructor fills it
        /// once, in the order the entries are added.
        /// </summary>
        private List<PredicateMap> _options;

        /// <summary>
        /// Passing false builds the top-level option set, which includes the sub-expression and Not
        /// entries.
        /// </summary>
        public EventLocationFilter() : this(false)
        {
        }

        /// <summary>
        /// Child filters stay null until GetFilter creates them. While both are null, ChainTrans
        /// and SqlChainTrans fall through to the base translation.
        /// </summary>
        private EventLogFilter __EventLogRef = null;
        private EventStackFrameFilter __EventStackFrame = null;

        protected Type EntityType = null;

        /// <summary>
        /// MemberOpts is true when this filter is reached through a parent's member access, as
        /// GetFilter does for its own children. In that mode the sub-expression and Not entries are
        /// left out of both option lists, and MemberAccess records the flag.
        /// </summary>
        public EventLocationFilter(bool MemberOpts)
        {
            _options = new List<PredicateMap>();

            EntityType = typeof(EventLocation);

            PredicateMap predMap;
            StringPredicate strPred;
            // Each column pairs a StringPredicate bound to dbo.EventLocations with a PredicateMap
            // offering it under the same name. xType_ and dbType_ then describe the column's value
            // and database types to the predicate.
            strPred = new StringPredicate("dbo", "EventLocations",
                typeof(EventLocation), typeof(string),
                "EventID", "EventID", false, false);
            // The operand type passed above is string, but the column is declared as a GUID stored
            // as UniqueIdentifier NOT NULL.
            strPred.xType_ = "GUID";
            strPred.dbType_ = "UniqueIdentifier NOT NULL";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "EventLocations", 
                "EventID", "EventID", strPred);
            _options.Add(predMap);
            strPred = new StringPredicate("dbo", "EventLocations",
                typeof(EventLocation), typeof(string),
                "ClassName_", "ClassName_", false, false);
            strPred.xType_ = "String";
            strPred.dbType_ = "NVarChar";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "EventLocations", 
                "ClassName_", "ClassName_", strPred);
            _options.Add(predMap);
            strPred = new StringPredicate("dbo", "EventLocations",
                typeof(EventLocation), typeof(string),
                "MethodName_", "MethodName_", false, false);
            strPred.xType_ = "String";
            strPred.dbType_ = "NVarChar";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "EventLocations", 
                "MethodName_", "MethodName_", strPred);
            _options.Add(predMap);
            strPred = new StringPredicate("dbo", "EventLocations",
                typeof(EventLocation), typeof(string),
                "FileName_", "FileName_", true, false);
            strPred.xType_ = "String";
            strPred.dbType_ = "NVarChar";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "EventLocations", 
                "FileName_", "FileName_", strPred);
            _options.Add(predMap);
            strPred = new StringPredicate("dbo", "EventLocations",
                typeof(EventLocation), typeof(string),
                "FullInfo", "FullInfo", true, false);
            strPred.xType_ = "String";
            strPred.dbType_ = "NVarChar";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "EventLocations", 
                "FullInfo", "FullInfo", strPred);
            _options.Add(predMap);
            strPred = new StringPredicate("dbo", "EventLocations",
                typeof(EventLocation), typeof(string),
                "LineNumber", "LineNumber", true, false);
            // LineNumber is handled as a string, and its database type is VarChar rather than the
            // NVarChar used by the other text columns.
            strPred.xType_ = "String";
            strPred.dbType_ = "VarChar";
            strPred.Parent_ = this;
            predMap = new PredicateMap("dbo", "EventLocations", 
                "LineNumber", "LineNumber", strPred);
            _options.Add(predMap);

            // These two entries carry no predicate. Their trailing-dot text is the Lead that
            // IsParentAccess recognises and GetFilter turns into a child filter.
            predMap = new PredicateMap("dbo", "EventLocations", "EventLogRefDot", 
                "EventLogRef.");
            _options.Add(predMap);
            predMap = new PredicateMap("dbo", "EventLocations", "EventStackFrameDot", 
                "EventStackFrame.");
            _options.Add(predMap);

            if (!MemberOpts)
            {
                // Only top-level filters offer a parenthesised sub-expression and a Not, both
                // appended after the columns.
                predMap = new PredicateMap("dbo", "EventLocations", "", "(");
                predMap.Description = "Sub-expression";
                _options.Add(predMap);
            }

            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "EventLocations", "", "!");
                predMap.Description = "Not";
                _options.Add(predMap);
            }

            // Shorter list returned while a unary operator is pending. It holds only the
            // sub-expression entry, and it is empty in member mode.
            _alterOptions = new List<PredicateMap>();
            if (!MemberOpts)
            {
                predMap = new PredicateMap("dbo", "EventLocations", "", "(");
                predMap.Description = "Sub-expression";
                _alterOptions.Add(predMap);
            }

            MemberAccess = MemberOpts;
        }

        protected EventLogFilter _EventLogRef
        {
            get { return __EventLogRef; }
            set { __EventLogRef = value; }
        }

        protected EventStackFrameFilter _EventStackFrame
        {
            get { return __EventStackFrame; }
            set { __EventStackFrame = value; }
        }

        public override IExpressionNode CreateNew()
        {
            // The copy keeps EOF but is always built with MemberOpts false, so it gets the full
            // top-level option set whatever this instance's mode.
            return new EventLocationFilter() { EOF = EOF };
        }

        public override FilterExpr CreateNew(bool host)
        {
            // Same as above, but also sets IsHost from the argument.
            return new EventLocationFilter() { IsHost = host, EOF = EOF };
        }

        public override List<PredicateMap> Options
        {
            get {
                // && binds tighter than ||, so this reads childUop != null || (Uop != null &&
                // !IsGroup). For example, Uop set with IsGroup true still returns _options.
                if (childUop != null || Uop != null && !IsGroup)
                    return _alterOptions;
                else return _options;
            }
        }

        public override bool IsParentAccess(string Lead)
        {
            // Must list exactly the leads handled in GetFilter. A lead accepted here but missing
            // there would make GetFilter return null.
            return Lead == "EventLogRef." || Lead == "EventStackFrame.";
        }

        public override IExpressionNode GetFilter(string Lead)
        {
            // Repeated calls with the same lead return the same child instance, so conditions
            // added through it accumulate. Any other lead gives null.
            switch (Lead)
            {
                case "EventLogRef.":
                    if (_EventLogRef == null)
                    {
                        _EventLogRef = new EventLogFilter(true);
                        _EventLogRef.OutterExpr = this;
                    }
                    return _EventLogRef;
                case "EventStackFrame.":
                    if (_EventStackFrame == null)
                    {
                        _EventStackFrame = new EventStackFrameFilter(true);
                        _EventStackFrame.OutterExpr = this;
                    }
                    return _EventStackFrame;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// d is the expression for the current EventLocation. A non-null p is re-pointed at the
        /// same member so the child or the collection reads from it. strexpr carries the readable
        /// text, or an empty string when translatestr is false.
        /// </summary>
        public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            string fmtexpr;
            if (_EventLogRef != null)
            {
                if (p != null) p = Expression.PropertyOrField(p, "EventLogRef");
                // The null check comes first so the child predicate is never evaluated on a
                // location that has no log.
                Expression notNull = Expression.NotEqual(Expression.PropertyOrField(d, "EventLogRef"), Expression.Constant(null));
                // The child builds its predicate against the log reference itself. Its text is
                // wrapped with the translated member name through MemberAccessFmt.
                Expression predexpr = _EventLogRef.Output(Expression.PropertyOrField(d, "EventLogRef"), p, translatestr, out fmtexpr);
                strexpr = translatestr ? 
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("EventLogRef"), fmtexpr) : "";
                return Expression.AndAlso(notNull, predexpr);
            }
            else
            if (_EventStackFrame != null)
            {
                // The stack-frame branch tests the frame collection with Any instead of following
                // a single reference.
                if (p != null) p = Expression.PropertyOrField(p, "EventStackFrameEnum");
                MemberExpression source = Expression.PropertyOrField(d, "EventStackFrameEnum");
                // Checks for the non-generic IQueryable interface by name, which IQueryable<T>
                // also carries. A queryable source gets Queryable.Any, and anything else gets
                // Enumerable.Any.
                bool isIQ = source.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                ParameterExpression X = Expression.Parameter(typeof(EventStackFrame), "x");
                // The child predicate is built against a fresh parameter x with no alternate
                // source, so it becomes the body of a lambda over one frame.
                Expression predexpr = _EventStackFrame.Output(X, null, translatestr, out fmtexpr);
                LambdaExpression le = Expression.Lambda<Func<EventStackFrame, bool>>(predexpr, new[] { X });
                Expression collecexpr = p == null ? source : p;
                MethodInfo[] minfo;
                MethodInfo finfo;
                if (!isIQ)
                {
                    minfo = typeof(Enumerable).GetMethods();
                    // Reflection selects the two-argument generic Any whose parameters are
                    // IEnumerable<> and Func<,>. Single throws if the framework exposes zero or
                    // several such overloads.
                    finfo = minfo.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && 
                        m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && 
                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) && 
                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
                    finfo = finfo.MakeGenericMethod(typeof(EventStackFrame));
                }
                else
                {
                    minfo = typeof(Queryable).GetMethods();
                    // The queryable overload is the one whose predicate parameter is an
                    // Expression<>, so the lambda is passed as a tree rather than a delegate.
                    finfo = minfo.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && 
                        m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && 
                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) && 
                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
                    finfo = finfo.MakeGenericMethod(typeof(EventStackFrame));
                }
                // Static call, so the instance is null. The result is true when at least one frame
                // satisfies the child predicate, and an empty collection gives false.
                MethodCallExpression expr = Expression.Call(null, finfo, collecexpr, le);
                strexpr = translatestr ? 
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("EventStackFrame"), fmtexpr) : "";
                return expr;
            }
            // With no child filter set, the base class performs the ordinary translation.
            return base.ChainTrans(d, p, translatestr, out strexpr);
        }

        public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr,
            SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            // Both branches get their repository from the current DB context, which must be an
            // AspNetMemberRepoBase.
            EventLocationRepoBase repo;
            EventLocation target;

            if (_EventLogRef != null)
            {
                // The join to the owning EventLog is to-one, so it cannot multiply rows and
                // it leaves UniqueRequired as it is.
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateEventLocationRepo();
                target = entity as EventLocation;
                // With a concrete entity, an unloaded log reference is fetched first so the
                // child's SQL translation receives the actual EventLog.
                if (target != null)
                {
                    if (target.EventLogRef == null)
                        target.EventLogRef = repo.LoadUpperEventLogRef(cntx, target);
                }

                SetRefInfo newsrci;
                // With no current join, the join hangs off the tree's roots; otherwise it becomes
                // a child of the current join. Looking it up by MemberRef lets repeated conditions
                // share one join, and SingleOrDefault throws if duplicates were added.
                if (joins.CurrentRef == null)
                {
                    newsrci = joins.RefRoots.Where(d => d.MemberRef == "_EventLogRef_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        // Joins EventLogs.ID to EventLocations.EventID, with schema names passed
                        // through rspecs.mapSchema.
                        newsrci = new SetRefInfo();
        	            newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
        	            newsrci.JointSetName_ = "EventLogs";
        	            newsrci.JointKeys_ = new[] { "ID", };
        	            newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
        	            newsrci.CurrSetName_ = "EventLocations";
        	            newsrci.CurrKeys_ = new[] { "EventID", };
                        newsrci.MemberRef = "_EventLogRef_";
                        joins.RefRoots.Add(newsrci);
                    }
                }
                else
                {
                    newsrci = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_EventLogRef_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
        	            newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
        	            newsrci.JointSetName_ = "EventLogs";
        	            newsrci.JointKeys_ = new[] { "ID", };
        	            newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
        	            newsrci.CurrSetName_ = "EventLocations";
        	            newsrci.CurrKeys_ = new[] { "EventID", };
                        newsrci.MemberRef = "_EventLogRef_";
                        joins.CurrentRef.ChildRefs.Add(newsrci);
                        // The back link to the parent join is set only for nested joins. Root
                        // joins keep no ParentRef.
                        newsrci.ParentRef = joins.CurrentRef;
                    }
                }
                // CurrentRef is swapped for the child's translation and restored afterwards.
                // Without the restore, later sibling conditions would attach their joins beneath
                // this one.
                SetRefInfo oldsrci = joins.CurrentRef;
                joins.CurrentRef = newsrci;
                newsrci.SetRef = repo;
                // The join path, joined with underscores and ending in a dot, prefixes the child's
                // column references in the generated SQL.
                sqlexpr.CurrentPath = newsrci.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
                string membexpr;
                _EventLogRef.ToSql(cntx, rspecs, sqlexpr, joins, target == null ? null : target.EventLogRef, translatestr, out membexpr);
                expr = translatestr ? 
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("EventLogRef"), membexpr) : "";
                joins.CurrentRef = oldsrci;
            }
            else
            if (_EventStackFrame != null)
            {
                // A join from one location to many stack frames can repeat location rows, so the
                // query is flagged as needing unique results.
                joins.UniqueRequired = true;
                repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateEventLocationRepo();
                target = entity as EventLocation;
                // Any loaded frames on the entity are cleared, and the child is given a null
                // entity instead of a single frame.
                if (target != null)
                {
                    target.EventStackFrames = null;
                }
                SetRefInfo newsrci;
                if (joins.CurrentRef == null)
                {
                    newsrci = joins.RefRoots.Where(d => d.MemberRef == "_EventStackFrame_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
        	            newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
        	            newsrci.JointSetName_ = "EventStackFrames";
        	            // Joins EventStackFrames.EventID to EventLocations.EventID, so every frame
        	            // sharing that EventID matches.
        	            newsrci.JointKeys_ = new[] { "EventID", };
        	            newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
        	            newsrci.CurrSetName_ = "EventLocations";
        	            newsrci.CurrKeys_ = new[] { "EventID", };
                        newsrci.MemberRef = "_EventStackFrame_";
                        joins.RefRoots.Add(newsrci);
                    }
                }
                else
                {
                    newsrci = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_EventStackFrame_").SingleOrDefault();
                    if (newsrci == null)
                    {
                        newsrci = new SetRefInfo();
        	            newsrci.JointSetPath_ = rspecs.mapSchema("dbo");
        	            newsrci.JointSetName_ = "EventStackFrames";
        	            newsrci.JointKeys_ = new[] { "EventID", };
        	            newsrci.CurrSetPath_ = rspecs.mapSchema("dbo");
        	            newsrci.CurrSetName_ = "EventLocations";
        	            newsrci.CurrKeys_ = new[] { "EventID", };
                        newsrci.MemberRef = "_EventStackFrame_";
                        joins.CurrentRef.ChildRefs.Add(newsrci);
                        newsrci.ParentRef = joins.CurrentRef;
                    }
                }
                // CurrentRef is saved and restored here too, so the frame join only scopes the
                // child's conditions.
                SetRefInfo oldsrci = joins.CurrentRef;
                joins.CurrentRef = newsrci;
                newsrci.SetRef = repo;
                sqlexpr.CurrentPath = newsrci.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
                string membexpr;
                _EventStackFrame.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out membexpr);
                // The same wrapping as the log branch, using the translated EventStackFrame name.
                expr = translatestr ? 
                    String.Format(StringResources.MemberAccessFmt,
                    LexicContext.TranslateResource("EventStackFrame"), membexpr) : "";
                joins.CurrentRef = oldsrci;
            }
            else base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }
    }
}
