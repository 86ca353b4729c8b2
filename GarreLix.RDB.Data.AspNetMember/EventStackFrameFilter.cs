/*
 * Builds the query-filter node for EventStackFrame rows, with one PredicateMap per column and a
 * dotted entry point for the single EventLocationRef parent. GetFilter creates and keeps the
 * EventLocation child filter on first use of "EventLocationRef.". ChainTrans then guards and
 * chains into it for LINQ, and SqlChainTrans registers a join to EventLocations for SQL; when the
 * child is absent, both defer to the base class.
 */
using System;
using System.Linq;
using GarreLix.RDB.Data.AspNetMember;

namespace GarreLix.RDB.Data.AspNetMember
{
public class EventStackFrameFilter: FilterExpr
{
	/// <summary>
	/// Full option list, returned by Options while no unary operator is pending.
	/// </summary>
	private System.Collections.Generic.List<PredicateMap> _options;
	public EventStackFrameFilter():this(false) {}
	/// <summary>
	/// Set only by GetFilter; while it is non-null, both translators route through it.
	/// </summary>
	private EventLocationFilter __EventLocationRef = null;
	protected Type EntityType = null;
	/// <summary>
	/// When MemberOpts is true, this filter is a dotted member of another filter, so the "(" and
	/// "!" options are omitted and MemberAccess is set.
	/// </summary>
	public EventStackFrameFilter(bool MemberOpts): base()
	{
		_options = new System.Collections.Generic.List<PredicateMap>();
		EntityType = typeof(EventStackFrame);
		PredicateMap pred;
		// ID values are parsed with int.Parse, so non-numeric or out-of-range text throws.
		NumericPredicate nexpr = new NumericPredicate("dbo", "EventStackFrames", typeof(EventStackFrame), typeof(int), "ID", "ID", false, false, (v) => int.Parse(v));
		nexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventStackFrames", "ID", "ID", nexpr);
		_options.Add(pred);
		StringPredicate sexpr = new StringPredicate("dbo", "EventStackFrames", typeof(EventStackFrame), typeof(string), "EventID", "EventID", false, false);
		sexpr.xType_ = "GUID";
		sexpr.dbType_ = "UniqueIdentifier NOT NULL";
		sexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventStackFrames", "EventID", "EventID", sexpr);
		_options.Add(pred);
		sexpr = new StringPredicate("dbo", "EventStackFrames", typeof(EventStackFrame), typeof(string), "ClassName_", "ClassName_", false, false);
		sexpr.xType_ = "String";
		sexpr.dbType_ = "NVarChar";
		sexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventStackFrames", "ClassName_", "ClassName_", sexpr);
		_options.Add(pred);
		sexpr = new StringPredicate("dbo", "EventStackFrames", typeof(EventStackFrame), typeof(string), "MethodInfo", "MethodInfo", false, false);
		sexpr.xType_ = "String";
		sexpr.dbType_ = "NVarChar";
		sexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventStackFrames", "MethodInfo", "MethodInfo", sexpr);
		_options.Add(pred);
		sexpr = new StringPredicate("dbo", "EventStackFrames", typeof(EventStackFrame), typeof(string), "FileName_", "FileName_", true, false);
		sexpr.xType_ = "String";
		sexpr.dbType_ = "NVarChar";
		sexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventStackFrames", "FileName_", "FileName_", sexpr);
		_options.Add(pred);
		sexpr = new StringPredicate("dbo", "EventStackFrames", typeof(EventStackFrame), typeof(string), "FullInfo", "FullInfo", true, false);
		sexpr.xType_ = "String";
		sexpr.dbType_ = "NVarChar";
		sexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventStackFrames", "FullInfo", "FullInfo", sexpr);
		_options.Add(pred);
		sexpr = new StringPredicate("dbo", "EventStackFrames", typeof(EventStackFrame), typeof(string), "LineNumber", "LineNumber", true, false);
		sexpr.xType_ = "String";
		sexpr.dbType_ = "VarChar";
		sexpr.Parent_ = this;
		pred = new PredicateMap("dbo", "EventStackFrames", "LineNumber", "LineNumber", sexpr);
		_options.Add(pred);
		// Dotted lead with no predicate; it is handled by IsParentAccess and GetFilter.
		pred = new PredicateMap("dbo", "EventStackFrames", "EventLocationRefDot", "EventLocationRef.", null);
		_options.Add(pred);
		if (!MemberOpts)
		{
			pred = new PredicateMap("dbo", "EventStackFrames", "", "(", null);
			pred.Description = "Sub-expression";
			_options.Add(pred);
		}
		if (!MemberOpts)
		{
			pred = new PredicateMap("dbo", "EventStackFrames", "", "!", null);
			pred.Description = "Not";
			_options.Add(pred);
		}
		// While a unary operator is pending, only "(" is offered, and nothing at all in a member
		// filter.
		_alterOptions = new System.Collections.Generic.List<PredicateMap>();
		if (!MemberOpts)
		{
			pred = new PredicateMap("dbo", "EventStackFrames", "", "(", null);
			pred.Description = "Sub-expression";
			_alterOptions.Add(pred);
		}
		MemberAccess = MemberOpts;
	}
	protected EventLocationFilter _EventLocationRef { get { return __EventLocationRef; } set { __EventLocationRef = value; } }
	public override IExpressionNode CreateNew() 
	{
		return new EventStackFrameFilter() { EOF = EOF };
	}
	/// <summary>
	/// Only IsHost and EOF are set on the copy; child filters are not carried over.
	/// </summary>
	public override FilterExpr CreateNew(bool host)
	{
		return new EventStackFrameFilter() { IsHost = host, EOF = EOF };
	}
	public override System.Collections.Generic.List<PredicateMap> Options 
	{ 
		get 
		{
			// A pending unary operator limits the choices to _alterOptions, for example only "("
			// after "!".
			if (childUop != null || (Uop != null && !IsGroup))
				return _alterOptions;
			return _options;
		} 
	}
	public override bool IsParentAccess(string Lead)
	{
		// The match is exact, including the trailing dot.
		return (Lead == "EventLocationRef.");
	}
	public override IExpressionNode GetFilter(string Lead) 
	{
		// The child is created once and then reused, so later member tokens build up in one
		// EventLocationFilter; any other lead returns null.
		switch (Lead)
		{
		case "EventLocationRef.":
		{
			if (_EventLocationRef == null)
			{
				_EventLocationRef = new EventLocationFilter(true);
				_EventLocationRef.OutterExpr = this;
			}
			return _EventLocationRef;
		}
		}
		return null;
	}
	public override System.Linq.Expressions.Expression ChainTrans(System.Linq.Expressions.Expression d, System.Linq.Expressions.Expression p, bool translatestr, out string strexpr)
	{
		if (_EventLocationRef != null)
		{
			// When a second expression p is given, it is stepped into EventLocationRef in step
			// with d.
			if (p != null)
				p = System.Linq.Expressions.Expression.PropertyOrField(p, "EventLocationRef");
			// As for Application_Ref in EventLogFilter, the null check is combined with AndAlso so
			// the child predicate is never evaluated on a frame that has no location.
			System.Linq.Expressions.Expression notNull = System.Linq.Expressions.Expression.NotEqual(System.Linq.Expressions.Expression.PropertyOrField(d, "EventLocationRef"), System.Linq.Expressions.Expression.Constant(null));
			System.Linq.Expressions.Expression chained1 = _EventLocationRef.Output(System.Linq.Expressions.Expression.PropertyOrField(d, "EventLocationRef"), p, translatestr, out string _strexpr);
			strexpr = translatestr? string.Format(Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("EventLocationRef"), _strexpr): "";
			return System.Linq.Expressions.Expression.AndAlso(notNull, chained1);
		}
		return base.ChainTrans(d, p, translatestr, out strexpr);
	}
	public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
	{
		if (_EventLocationRef != null)
		{
			EventStackFrameRepoBase repo = (cntx.CurrentDBContext as AspNetMemberRepoBase).CreateEventStackFrameRepo();
			EventStackFrame item = entity as EventStackFrame;
			if (item != null)
			{
				// Unlike the AppID check in EventLogFilter, the reference is loaded whenever it is
				// null, with no key tested first.
				if (item.EventLocationRef == null)
					item.EventLocationRef = repo.LoadUpperEventLocationRef(cntx, item);
			}
			SetRefInfo xref;
			if (joins.CurrentRef == null)
			{
				// The join links EventStackFrames.EventID to EventLocations.EventID, is keyed by
				// "_EventLocationRef_" so that it is reused, and leaves UniqueRequired unchanged.
				xref = joins.RefRoots.Where((d) => d.MemberRef == "_EventLocationRef_")
					.SingleOrDefault();
				if (xref == null)
				{
					xref = new SetRefInfo();
					xref.JointSetPath_ = rspecs.mapSchema("dbo");
					xref.JointSetName_ = "EventLocations";
					xref.JointKeys_ = new string[] { "EventID" };
					xref.CurrSetPath_ = rspecs.mapSchema("dbo");
					xref.CurrSetName_ = "EventStackFrames";
					xref.CurrKeys_ = new string[] { "EventID" };
					xref.MemberRef = "_EventLocationRef_";
					joins.RefRoots.Add(xref);
				}
			}
			else
			{
				xref = joins.CurrentRef.ChildRefs.Where((d) => d.MemberRef == "_EventLocationRef_")
					.SingleOrDefault();
				if (xref == null)
				{
					xref = new SetRefInfo();
					xref.JointSetPath_ = rspecs.mapSchema("dbo");
					xref.JointSetName_ = "EventLocations";
					xref.JointKeys_ = new string[] { "EventID" };
					xref.CurrSetPath_ = rspecs.mapSchema("dbo");
					xref.CurrSetName_ = "EventStackFrames";
					xref.CurrKeys_ = new string[] { "EventID" };
					xref.MemberRef = "_EventLocationRef_";
					joins.CurrentRef.ChildRefs.Add(xref);
					xref.ParentRef = joins.CurrentRef;
				}
			}
			// CurrentRef is moved onto this join for the child's SQL and restored afterwards,
			// keeping later conditions at the caller's level.
			SetRefInfo saveRef = joins.CurrentRef;
			joins.CurrentRef = xref;
			xref.SetRef = repo;
			sqlexpr.CurrentPath = xref.GetRefPath("_")+".";
			sqlexpr.PathAppended = true;

			// The child receives the loaded EventLocationRef when an entity was passed in, and
			// null otherwise.
			_EventLocationRef.ToSql(cntx, rspecs, sqlexpr, joins, item != null ? item.EventLocationRef : null, translatestr, out string _expr);
			expr = translatestr? string.Format(Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("EventLocationRef"), _expr): "";
			joins.CurrentRef = saveRef;
			return;
		}
		// Without a child filter, SQL translation is left to the base class.
		base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
	}
}
}
