/*
 * Builds the query-filter node for EventLog rows. The constructor registers one PredicateMap per
 * column, plus dotted entry points for the Application_Ref parent and the EventLocation
 * collection. GetFilter creates a child filter for a dotted lead on first use and keeps it in a
 * field. ChainTrans and SqlChainTrans check those fields to decide whether to translate through
 * that child, into a LINQ expression or a SQL join, or to defer to the base class. GetFilter must
 * therefore run before translation for a member branch to be taken.
 */
using System;
using System.Linq;
using GarreLix.RDB.Data.AspNetMember;

namespace GarreLix.RDB.Data.AspNetMember
{
public class EventLogFilter: FilterExpr
{
	/// <summary>
	/// Option list offered while no unary operator is pending. It is filled once by the
	/// constructor, and its order is the order of the Add calls.
	/// </summary>
	private System.Collections.Generic.List<PredicateMap> _options;
	/// <summary>
	/// Parameterless form builds a top-level filter (MemberOpts false), so the "(" and "!" options
	/// are included; both CreateNew overloads use it.
	/// </summary>
	public EventLogFilter():this(false) {}
	/// <summary>
	/// Set only by GetFilter; while it is non-null, ChainTrans and SqlChainTrans translate through
	/// it. It is tested before __EventLocation, so if both are set only Application_Ref is
	/// translated.
	/// </summary>
	private Application_Filter __Application_Ref = null;
	/// <summary>
	/// Set only by GetFilter; while it is non-null, and __Application_Ref is null, the translators
	/// emit an Any call or a join to EventLocations.
	/// </summary>
	private EventLocationFilter __EventLocation = null;
	protected Type EntityType = null;
	/// <summary>
	/// MemberOpts is true when this filter is created as the child of another filter's dotted
	/// member; such children get no "(" or "!" options, and MemberAccess records the flag.
	/// </summary>
	public EventLogFilter(bool MemberOpts): base()
	{
		_options = new System.Collections.Generic.List<PredicateMap>();
		EntityType = typeof(EventLog);
		PredicateMap pred;
		StringPredicate pexpr;
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "ID", "ID", false, false);
		pexpr.xType_ = "GUID";
		pexpr.dbType_ = "UniqueIdentifier NOT NULL";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "ID", "ID", pexpr);
		_options.Add(pred);
		// EventLevel accepts only the seven listed strings; its ValueFilter is a plain string
		// predicate over the same column.
		DiscreteValuePredicate<string> iexpr = new DiscreteValuePredicate<string>("dbo", "EventLogs", typeof(EventLog), typeof(string), "EventLevel", "EventLevel", false, false, (new string[]{"OFF", "FATAL", "ERROR", "WARN", "INFO", "DEBUG", "ALL" } ) , false);
		iexpr.ValueFilter = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "EventLevel", "EventLevel", false, false);
		(iexpr.ValueFilter as StringPredicate).xType_ = "String";
		(iexpr.ValueFilter as StringPredicate).dbType_ = "VarChar";
		iexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "EventLevel", "EventLevel", iexpr);
		_options.Add(pred);
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "LoggerName", "LoggerName", false, false);
		pexpr.xType_ = "String";
		pexpr.dbType_ = "VarChar";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "LoggerName", "LoggerName", pexpr);
		_options.Add(pred);
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "Message_", "Message_", false, false);
		pexpr.xType_ = "String";
		pexpr.dbType_ = "NVarChar";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "Message_", "Message_", pexpr);
		_options.Add(pred);
		// TimeStamp_ values are parsed with long.Parse, so non-numeric text throws FormatException
		// and values outside the long range throw OverflowException.
		NumericPredicate nexpr = new NumericPredicate("dbo", "EventLogs", typeof(EventLog), typeof(long), "TimeStamp_", "TimeStamp_", false, false, (v) => long.Parse(v));
		nexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "TimeStamp_", "TimeStamp_", nexpr);
		_options.Add(pred);
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "AppAgent", "AppAgent", true, false);
		pexpr.xType_ = "String";
		pexpr.dbType_ = "NVarChar";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "AppAgent", "AppAgent", pexpr);
		_options.Add(pred);
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "AppDomain", "AppDomain", true, false);
		pexpr.xType_ = "String";
		pexpr.dbType_ = "NVarChar";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "AppDomain", "AppDomain", pexpr);
		_options.Add(pred);
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "CallTrackID", "CallTrackID", true, false);
		pexpr.xType_ = "String";
		pexpr.dbType_ = "VarChar";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "CallTrackID", "CallTrackID", pexpr);
		_options.Add(pred);
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "PageUrl", "PageUrl", true, false);
		pexpr.xType_ = "String";
		pexpr.dbType_ = "NVarChar";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "PageUrl", "PageUrl", pexpr);
		_options.Add(pred);
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "ReferringUrl", "ReferringUrl", true, false);
		pexpr.xType_ = "String";
		pexpr.dbType_ = "NVarChar";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "ReferringUrl", "ReferringUrl", pexpr);
		_options.Add(pred);
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "ThreadName_", "ThreadName_", true, false);
		pexpr.xType_ = "String";
		pexpr.dbType_ = "VarChar";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "ThreadName_", "ThreadName_", pexpr);
		_options.Add(pred);
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "ThreadPrincipal", "ThreadPrincipal", true, false);
		pexpr.xType_ = "String";
		pexpr.dbType_ = "NVarChar";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "ThreadPrincipal", "ThreadPrincipal", pexpr);
		_options.Add(pred);
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "Username", "Username", true, false);
		pexpr.xType_ = "String";
		pexpr.dbType_ = "NVarChar";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "Username", "Username", pexpr);
		_options.Add(pred);
		pexpr = new StringPredicate("dbo", "EventLogs", typeof(EventLog), typeof(string), "AppID", "AppID", true, false);
		pexpr.xType_ = "GUID";
		pexpr.dbType_ = "UniqueIdentifier NULL";
		pexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "AppID", "AppID", pexpr);
		_options.Add(pred);
		// A map with a null predicate marks a dotted lead; typing "Application_Ref." leads to
		// IsParentAccess and GetFilter rather than to a column test.
		pred = new PredicateMap("dbo", "EventLogs", "Application_RefDot", "Application_Ref.", null);
		_options.Add(pred);
		// Object-level predicate on the Application_Ref member, tied to the AppID column.
		ObjectPredicate oexpr = new ObjectPredicate("dbo", "EventLogs", typeof(EventLog), typeof(Application_), "Application_Ref", "Application_Ref", "AppID", "AppID", true, false);
		oexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventLogs", "Application_Ref", "Application_Ref", oexpr);
		_options.Add(pred);
		// EventLocation gets only the dotted lead and no ObjectPredicate; it is reached only
		// through the Any call that ChainTrans builds.
		pred = new PredicateMap("dbo", "EventLogs", "EventLocationDot", "EventLocation.", null);
		_options.Add(pred);
		if (!MemberOpts)
		{
			// The empty-named "(" and "!" entries are offered only in top-level filters.
			pred = new PredicateMap("dbo", "EventLogs", "", "(", null);
			pred.Description = "Sub-expression";
			_options.Add(pred);
		}
		if (!MemberOpts)
		{
			pred = new PredicateMap("dbo", "EventLogs", "", "!", null);
			pred.Description = "Not";
			_options.Add(pred);
		}
		// Reduced list used while a unary operator is pending: just "(" for a top-level filter,
		// and empty when MemberOpts is true.
		_alterOptions = new System.Collections.Generic.List<PredicateMap>();
		if (!MemberOpts)
		{
			pred = new PredicateMap("dbo", "EventLogs", "", "(", null);
			pred.Description = "Sub-expression";
			_alterOptions.Add(pred);
		}
		MemberAccess = MemberOpts;
	}
	protected Application_Filter _Application_Ref { get { return __Application_Ref; } set { __Application_Ref = value; } }
	protected EventLocationFilter _EventLocation { get { return __EventLocation; } set { __EventLocation = value; } }
	/// <summary>
	/// The copy carries only EOF; options are rebuilt by the constructor, and child filters start
	/// out null.
	/// </summary>
	public override IExpressionNode CreateNew() 
	{
		return new EventLogFilter() { EOF = EOF };
	}
	public override FilterExpr CreateNew(bool host)
	{
		return new EventLogFilter() { IsHost = host, EOF = EOF };
	}
	public override System.Collections.Generic.List<PredicateMap> Options 
	{ 
		get 
		{
			// If a unary operator is pending on a child, or on this node when it is not a group,
			// only _alterOptions are offered. For example, after "!" the next token can only be
			// "(".
			if (childUop != null || (Uop != null && !IsGroup))
				return _alterOptions;
			return _options;
		} 
	}
	public override bool IsParentAccess(string Lead)
	{
		// Matching is exact and includes the trailing dot, so "Application_Ref" without the dot is
		// not a parent access.
		return ((Lead == "Application_Ref.")||(Lead == "EventLocation."));
	}
	public override IExpressionNode GetFilter(string Lead) 
	{
		// Each lead's child is created once and then reused, so later tokens after the same lead
		// build up in one child filter. Any other lead returns null.
		switch (Lead)
		{
		case "Application_Ref.":
		{
			if (_Application_Ref == null)
			{
				_Application_Ref = new Application_Filter(true);
				_Application_Ref.OutterExpr = this;
			}
			return _Application_Ref;
		}
		case "EventLocation.":
		{
			if (_EventLocation == null)
			{
				_EventLocation = new EventLocationFilter(true);
				_EventLocation.OutterExpr = this;
			}
			return _EventLocation;
		}
		}
		return null;
	}
	public override System.Linq.Expressions.Expression ChainTrans(System.Linq.Expressions.Expression d, System.Linq.Expressions.Expression p, bool translatestr, out string strexpr)
	{
		// d is the entity expression being filtered; p, when given, is a second expression that is
		// stepped into the same member.
		if (_Application_Ref != null)
		{
			if (p != null)
				p = System.Linq.Expressions.Expression.PropertyOrField(p, "Application_Ref");
			// The null test is joined with AndAlso, so the child predicate is evaluated only when
			// Application_Ref is non-null.
			System.Linq.Expressions.Expression notNull = System.Linq.Expressions.Expression.NotEqual(System.Linq.Expressions.Expression.PropertyOrField(d, "Application_Ref"), System.Linq.Expressions.Expression.Constant(null));
			System.Linq.Expressions.Expression chained1 = _Application_Ref.Output(System.Linq.Expressions.Expression.PropertyOrField(d, "Application_Ref"), p, translatestr, out string _strexpr);
			// The text form wraps the child's text in MemberAccessFmt with the translated member
			// name; it is empty when translatestr is false.
			strexpr = translatestr? string.Format(Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("Application_Ref"), _strexpr): "";
			return System.Linq.Expressions.Expression.AndAlso(notNull, chained1);
		}
		if (_EventLocation != null)
		{
			if (p != null)
				p = System.Linq.Expressions.Expression.PropertyOrField(p, "EventLocationEnum");
			// For the collection, the child predicate becomes the lambda x => predicate and is
			// applied as collection.Any(lambda).
			System.Linq.Expressions.MemberExpression collection = System.Linq.Expressions.Expression.PropertyOrField(d, "EventLocationEnum");
			// The type is queryable if any of its interfaces is named exactly "IQueryable".
			// IQueryable<T> also implements that non-generic interface, so generic queryables
			// match too.
			bool isQueryable = collection.Type.GetInterfaces().Where((t) => t.Name == "IQueryable").Any();
			System.Linq.Expressions.ParameterExpression x = System.Linq.Expressions.Expression.Parameter(typeof(EventLocation), "x");
			// The child predicate is built over a fresh parameter x with p null, so it only ever
			// sees one EventLocation at a time.
			System.Linq.Expressions.Expression predicate = _EventLocation.Output(x, null, translatestr, out string _strexpr);
			System.Linq.Expressions.LambdaExpression lambda = System.Linq.Expressions.Expression.Lambda<System.Func<EventLocation, bool>>(predicate, x);
			// When p is given, Any runs over p.EventLocationEnum instead of d's collection.
			System.Linq.Expressions.Expression source = p == null ? collection : p;
			System.Reflection.MethodInfo anyMethod;
			if (!isQueryable)
			{
				// This selects Enumerable.Any(IEnumerable<T>, Func<T,bool>) by its parameter
				// shapes; Single throws unless exactly one overload matches.
				anyMethod = typeof(System.Linq.Enumerable).GetMethods().Where((m) => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod
					&& m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType
					&& m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>)
					&& m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(System.Func<,>)).Single();
				anyMethod = anyMethod.MakeGenericMethod(typeof(EventLocation));
			}
			else
			{
				// The Queryable overload takes Expression<Func<T,bool>>, so the lambda is passed
				// as an expression tree rather than as a delegate.
				anyMethod = typeof(System.Linq.Queryable).GetMethods().Where((m) => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod
					&& m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType
					&& m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(System.Linq.IQueryable<>)
					&& m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(System.Linq.Expressions.Expression<>)).Single();
				anyMethod = anyMethod.MakeGenericMethod(typeof(EventLocation));
			}
			// Any is static, so the instance argument is null.
			System.Linq.Expressions.Expression anyCall = System.Linq.Expressions.Expression.Call(null, anyMethod, source, lambda);
			strexpr = translatestr? string.Format(Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("EventLocation"), _strexpr): "";
			return anyCall;
		}
		return base.ChainTrans(d, p, translatestr, out strexpr);
	}
	public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
	{
		if (_Application_Ref != null)
		{
			// A join to the single parent row keeps the results unique, so it leaves UniqueRequired
			// as it is; the one-to-many EventLocation branch below sets it to true.
			EventLogRepoBase repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateEventLogRepo();
			// If an entity is given, its AppID is set and its parent is not yet loaded, the parent
			// is fetched so the child's ToSql receives a real Application_ as its entity.
			EventLog item = entity as EventLog;
			if (item != null)
			{
				if (item.AppID != null && item.Application_Ref == null)
					item.Application_Ref = repo.LoadUpperApplication_Ref(cntx, item);
			}
			SetRefInfo xref;
			// Join nodes are keyed by MemberRef: at the root they are looked up in RefRoots,
			// otherwise under CurrentRef.ChildRefs. Repeated conditions on Application_Ref
			// therefore share one join, and SingleOrDefault throws if duplicates exist.
			if (joins.CurrentRef == null)
			{
				xref = joins.RefRoots.Where((d) => d.MemberRef == "_Application_Ref_")
					.SingleOrDefault();
				if (xref == null)
				{
					// The join node links EventLogs.AppID to Applications.ID, with both schemas
					// mapped from "dbo" by rspecs.
					xref = new SetRefInfo();
					xref.JointSetPath_ = rspecs.mapSchema("dbo");
					xref.JointSetName_ = "Applications";
					xref.JointKeys_ = new string[] { "ID" };
					xref.CurrSetPath_ = rspecs.mapSchema("dbo");
					xref.CurrSetName_ = "EventLogs";
					xref.CurrKeys_ = new string[] { "AppID" };
					xref.MemberRef = "_Application_Ref_";
					joins.RefRoots.Add(xref);
				}
			}
			else
			{
				xref = joins.CurrentRef.ChildRefs.Where((d) => d.MemberRef == "_Application_Ref_")
					.SingleOrDefault();
				if (xref == null)
				{
					xref = new SetRefInfo();
					xref.JointSetPath_ = rspecs.mapSchema("dbo");
					xref.JointSetName_ = "Applications";
					xref.JointKeys_ = new string[] { "ID" };
					xref.CurrSetPath_ = rspecs.mapSchema("dbo");
					xref.CurrSetName_ = "EventLogs";
					xref.CurrKeys_ = new string[] { "AppID" };
					xref.MemberRef = "_Application_Ref_";
					joins.CurrentRef.ChildRefs.Add(xref);
					xref.ParentRef = joins.CurrentRef;
				}
			}
			// CurrentRef points at this join only while the child emits SQL and is restored
			// afterwards, so later sibling conditions resolve at the original level.
			SetRefInfo saveRef = joins.CurrentRef;
			joins.CurrentRef = xref;
			xref.SetRef = repo;
			// The child's columns are prefixed with this join's path, joined by "_" and followed
			// by ".".
			sqlexpr.CurrentPath = xref.GetRefPath("_")+".";
			sqlexpr.PathAppended = true;

			// The child receives the loaded parent when an EventLog was passed in, and null
			// otherwise.
			_Application_Ref.ToSql(cntx, rspecs, sqlexpr, joins, item != null ? item.Application_Ref : null, translatestr, out string _expr);
			expr = translatestr? string.Format(Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("Application_Ref"), _expr): "";
			joins.CurrentRef = saveRef;
			return;
		}
		if (_EventLocation != null)
		{
			joins.UniqueRequired = true;
			EventLogRepoBase repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateEventLogRepo();
			EventLog item = entity as EventLog;
			if (item != null)
			{
				// The entity's EventLocations collection is reset to null, and the child ToSql
				// below is given no entity.
				item.EventLocations = null;
			}
			SetRefInfo xref;
			if (joins.CurrentRef == null)
			{
				xref = joins.RefRoots.Where((d) => d.MemberRef == "_EventLocation_")
					.SingleOrDefault();
				if (xref == null)
				{
					xref = new SetRefInfo();
					xref.JointSetPath_ = rspecs.mapSchema("dbo");
					// The join node links EventLogs.ID to EventLocations.EventID, keyed under
					// "_EventLocation_" in the same find-or-create way as above.
					xref.JointSetName_ = "EventLocations";
					xref.JointKeys_ = new string[] { "EventID" };
					xref.CurrSetPath_ = rspecs.mapSchema("dbo");
					xref.CurrSetName_ = "EventLogs";
					xref.CurrKeys_ = new string[] { "ID" };
					xref.MemberRef = "_EventLocation_";
					joins.RefRoots.Add(xref);
				}
			}
			else
			{
				xref = joins.CurrentRef.ChildRefs.Where((d) => d.MemberRef == "_EventLocation_")
					.SingleOrDefault();
				if (xref == null)
				{
					xref = new SetRefInfo();
					xref.JointSetPath_ = rspecs.mapSchema("dbo");
					xref.JointSetName_ = "EventLocations";
					xref.JointKeys_ = new string[] { "EventID" };
					xref.CurrSetPath_ = rspecs.mapSchema("dbo");
					xref.CurrSetName_ = "EventLogs";
					xref.CurrKeys_ = new string[] { "ID" };
					xref.MemberRef = "_EventLocation_";
					joins.CurrentRef.ChildRefs.Add(xref);
					xref.ParentRef = joins.CurrentRef;
				}
			}
			SetRefInfo saveRef = joins.CurrentRef;
			joins.CurrentRef = xref;
			xref.SetRef = repo;
			sqlexpr.CurrentPath = xref.GetRefPath("_")+".";
			sqlexpr.PathAppended = true;

			_EventLocation.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out string _expr);
			expr = translatestr? string.Format(Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("EventLocation"), _expr): "";
			joins.CurrentRef = saveRef;
			return;
		}
		// If neither child filter has been created, translation falls back to the base class.
		base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
	}
}	
}
