/*
 * Provides an abstract repository base for EventLog records, leaving storage work (lookup, add or
 * update, removal, plain, constraint and paged queries) to subclasses. It also provides static
 * helpers that turn the token lists of a query expression into sort chains and filters.
 * GetSortOptions builds a fresh catalogue of SortToken nodes on each call. _buildSorter walks an
 * order-token list through that catalogue and each node's ThenBys. GetRepoQuery and
 * ParseRepoFilter then hand the joined filter text to the lead node's provider, and NextSorters
 * and NextFilters list which tokens may come next while a query is being typed. The nested
 * QueryProvider turns sort nodes into property-path strings on an EventLog and caches compiled
 * predicates built from a given last item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using GarreLix.RDB.Data.AspNetMember;

namespace GarreLix.RDB.Data.AspNetMember
{
  public abstract partial class EventLogRepoBase: IJointSet
  {
    private AspNetMemberRepoBase _RDBContext;

    public abstract string NextJoin (string membname, string psetid);

    public abstract bool RepoDoesExist (CallContext cntx);

    public abstract EventLogUpdateResult RepoAddOrUpdate (CallContext cntx, EventLog entity);

    public abstract void RepoRemove (CallContext cntx, EventLog entity);

    public abstract EventLog RepoLookupByKey (CallContext cntx, string _ID);

    public abstract EventLog RepoLoadEntityGraphRecurs (CallContext cntx, string _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);

    public abstract List<EventLog> RepoLookupByNature (CallContext cntx, string _ID);

    public abstract Tuple<string, bool> RepoLoadEntityExceptionInfo (CallContext cntx, string _ID);

    public abstract Tuple<string, bool> RepoLoadEntityMessageLong (CallContext cntx, string _ID);

    public AspNetMemberRepoBase RDBContext
    {
      get
      {
        return _RDBContext;
      }

      set
      {
        _RDBContext = value;
      }

    }
    /// <summary>
    /// Called by QueryProvider.GetEntityProperty when an entity has an AppID but its
    /// Application_Ref is not loaded yet, so overrides must load the referenced record on demand.
    /// </summary>
    public abstract Application_ LoadUpperApplication_Ref (CallContext cntx, EventLog entity);

    public abstract IEnumerable<EventLocation> RepoQueryLowerEventLocations (CallContext cntx, EventLog entity, SortToken queryptr);

    public abstract IEnumerable<EventLocation> RepoQueryAllLowerEventLocations (CallContext cntx, EventLog entity, SortToken queryptr);

    public abstract long RepoQueryItemCount (CallContext cntx, SortToken queryptr);

    public abstract IEnumerable<EventLog> RepoQuery (CallContext cntx, SortToken queryptr, int? maxcount = null);

    public abstract IEnumerable<EventLog> RepoQueryAll (CallContext cntx, SortToken queryptr, int? maxcount = null);

    public abstract long RepoConstraintQueryCount (CallContext cntx, EventLogSetConstraints constraints, SortToken queryptr);

    public abstract ConstraintsPtr[] RepoConstraintsFindMatches (CallContext cntx, EventLogSetConstraints[] cnstSets, SortToken queryptr);

    public abstract IEnumerable<EventLog> RepoConstraintQuery (CallContext cntx, EventLogSetConstraints constraints, SortToken queryptr, int? maxcount = null);

    public abstract IEnumerable<EventLog> RepoConstraintQueryAll (CallContext cntx, EventLogSetConstraints constraints, SortToken queryptr, int? maxcount = null);

    public abstract EventLogPageBlock RepoGetPageBlocks (CallContext cntx, int pagesize, SortToken queryptr, EventLog prevlast, int? maxblocks = null);

    public abstract IEnumerable<EventLog> RepoGetPageItems (CallContext cntx, int pagesize, SortToken queryptr, EventLog prevlast);


    /// <summary>
    /// Returns the lead node of the sort chain, and that node's provider then carries the parsed
    /// filter. A null qexpr means the top-level "ID" ordering and no tokens, though a non-empty
    /// set.SetFilter is still applied. GetSortOptions creates new tokens on every call, so the
    /// InitQuery state set here belongs to this result alone.
    /// </summary>
    public SortToken GetRepoQuery (QueryExpresion qexpr, EventLogSet set)
    {
      SortToken root;
      List<SortToken> sorters;
      if (qexpr == null)
      {
        // The catalogue holds two ID tokens, but only the one at index 1 is put in the returned
        // list, so this lookup matches a single token.
        sorters = GetSortOptions ();
        root = sorters.Where (d => d.Name == "ID").SingleOrDefault ();
      }
      else
      {
        // Mutates the caller's qexpr: an empty ordering becomes a single "ID" token, and the
        // caller sees that change afterwards.
        if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0) qexpr.OrderTks = new List<QToken> { new QToken{ TkName="ID"} };
        // BuildSorter returns the last node of the chain, but only the lead (first) node is kept
        // here, because its provider is the one that parses and holds the filter.
        BuildSorter (qexpr.OrderTks, out root);
      }
      IExpressionNode _headfilter = new EventLogFilter ();
      string filterexpr = "";
      if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
      {
        // Filter tokens are joined with single spaces, e.g. ["EventLevel", ">", "2"] becomes
        // "EventLevel > 2", so each token must already be a whole lexical unit.
        foreach (QToken tk in qexpr.FilterTks) filterexpr += (filterexpr == "" ? "" : " ") + tk.TkName;
      }
      // A set-level filter is ANDed with the query filter, each side in its own parentheses: query
      // "A" and set filter "B" give "( A ) && ( B )"; with no query tokens the set filter is used
      // alone.
      if ( !string.IsNullOrEmpty(set.SetFilter) )
      {
        if ( string.IsNullOrEmpty(filterexpr) )
          filterexpr = set.SetFilter;
        else
          filterexpr = "( " + filterexpr + " ) && ( " + set.SetFilter + " )";
      }
      if (filterexpr != "")
      {
        // ParseBlock returns the node where parsing stopped. Only a parse that ends back at the
        // head node is accepted, and ending anywhere else raises "filter expression error" before
        // InitQuery is reached.
        IExpressionNode _tailfilter = root.Provider.ParseBlock (_headfilter, filterexpr);
        if (_tailfilter != _headfilter) throw new Exception ("filter expression error");
        (root.Provider as EventLogRepoBase.QueryProvider).InitQuery (_headfilter);
      }
      // When there is no filter text, InitQuery is never called and the returned token carries
      // only the ordering.
      return root;
    }

    /// <summary>
    /// Builds the same lead sort token as GetRepoQuery, because a provider is needed to parse, but
    /// ignores set filters. It returns only the compiled entity predicate, and returns null when
    /// qexpr is null or has no filter tokens.
    /// </summary>
    public static Func<IDbEntity, bool> ParseRepoFilter (QueryExpresion qexpr)
    {
      SortToken root;
      List<SortToken> sorters;
      if (qexpr == null)
      {
        sorters = GetSortOptions ();
        root = sorters.Where (d => d.Name == "ID").SingleOrDefault ();
      }
      else
      {
        if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0) qexpr.OrderTks = new List<QToken> { new QToken{ TkName="ID"} };
        BuildSorter (qexpr.OrderTks, out root);
      }
      IExpressionNode _headfilter = new EventLogFilter ();
      string filterexpr = "";
      if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
      {
        foreach (QToken tk in qexpr.FilterTks) filterexpr += (filterexpr == "" ? "" : " ") + tk.TkName;
      }
      if (filterexpr != "")
      {
        IExpressionNode _tailfilter = root.Provider.ParseBlock (_headfilter, filterexpr);
        // A parse that does not close at the head node throws here, just as GetRepoQuery does.
        if (_tailfilter != _headfilter) throw new Exception ("filter expression error");
        ( root.Provider as EventLogRepoBase.QueryProvider).InitQuery (_headfilter);
        return (root.Provider as EventLogRepoBase.QueryProvider).EntityFilter;
      }
      return null;
    }

    /// <summary>
    /// Each call builds new SortToken objects, so direction and selection flags set by callers
    /// never leak between calls. bkList collects both ID tokens and is used as the key set of the
    /// Application_Ref node, and of the optional current-table node when BackTracking is true.
    /// </summary>
    public static List<SortToken> GetSortOptions (bool BackTracking = false)
    {
      List<SortToken> list = new List<SortToken> ();
      List<SortToken> bkList = new List<SortToken> ();

      // This ID token (index 0) goes only into bkList and is never offered as a top-level sort
      // option.
      SortToken token = new SortToken ( new QueryFromID(new string[0]), new IDSort (false, false, false), 0 );
      bkList.Add (token);

      token = new SortToken ( new QueryFromID(new string[0]), new IDSort (false, false, false), 1 );

      list.Add (token);
      bkList.Add (token);

      // Each non-ID field is given "ID" as its key list, while the ID tokens get an empty one. The
      // first constructor flag is false for ID, EventLevel, LoggerName, Message_ and TimeStamp_,
      // and true for every field that GetEntityProperty checks for null.
      token = new SortToken ( new QueryFromEventLevel(new string[]{"ID"}), new EventLevelSort (false, false, false), 2 );


      list.Add (token);

      token = new SortToken ( new QueryFromLoggerName(new string[]{"ID"}), new LoggerNameSort (false, false, false), 3 );


      list.Add (token);

      token = new SortToken ( new QueryFromMessage_(new string[]{"ID"}), new Message_Sort (false, false, false), 4 );


      list.Add (token);

      token = new SortToken ( new QueryFromTimeStamp_(new string[]{"ID"}), new TimeStamp_Sort (false, false, false), 5 );


      list.Add (token);

      token = new SortToken ( new QueryFromAppAgent(new string[]{"ID"}), new AppAgentSort (true, false, false), 6 );


      list.Add (token);

      token = new SortToken ( new QueryFromAppDomain(new string[]{"ID"}), new AppDomainSort (true, false, false), 7 );


      list.Add (token);

      token = new SortToken ( new QueryFromCallTrackID(new string[]{"ID"}), new CallTrackIDSort (true, false, false), 8 );


      list.Add (token);

      token = new SortToken ( new QueryFromPageUrl(new string[]{"ID"}), new PageUrlSort (true, false, false), 9 );


      list.Add (token);

      token = new SortToken ( new QueryFromReferringUrl(new string[]{"ID"}), new ReferringUrlSort (true, false, false), 10 );


      list.Add (token);

      token = new SortToken ( new QueryFromThreadName_(new string[]{"ID"}), new ThreadName_Sort (true, false, false), 11 );


      list.Add (token);

      token = new SortToken ( new QueryFromThreadPrincipal(new string[]{"ID"}), new ThreadPrincipalSort (true, false, false), 12 );


      list.Add (token);

      token = new SortToken ( new QueryFromUsername(new string[]{"ID"}), new UsernameSort (true, false, false), 13 );


      list.Add (token);

      token = new SortToken ( new QueryFromAppID(new string[]{"ID"}), new AppIDSort (true, false, false), 14 );


      list.Add (token);

      // Application_Ref is the only option whose provider is built from other tokens, namely the
      // two ID tokens gathered in bkList.
      list.Add (new SortToken ( new QueryFromApplication_Ref(bkList.ToArray()), new Application_RefSort (true, false, false), 15 ));

      // Appended only on request, with index 16. NextSorters labels a node of this kind "this" and
      // hides it after an entity access.
      if (BackTracking) list.Add ( new SortToken( new EventLogRepoBase.CurrentTableQueryProvider(bkList.ToArray()), new CurrTableSort(), 16 ) );
      return list;
    }

    /// <summary>
    /// Removes every "," token from the list in place. The loop runs once per original element and
    /// advances trimfrom only past kept tokens: ["TimeStamp_", ",", "ID"] takes one removal at
    /// index 1 and ends as ["TimeStamp_", "ID"]. A token with a null TkName would throw on Trim.
    /// </summary>
    private static void trimOrderExpr (List<QToken> l)
    {
      int ocnt = l.Count;
      int trimfrom = 0;
      for (int i = 0; i < ocnt; i++)
      {
        if (l[trimfrom].TkName.Trim() == ",") l.RemoveAt (trimfrom);
        else trimfrom++;
      }
    }

    /// <summary>
    /// Returns the last node of the chain and gives the first through lead; both are null for an
    /// empty token list.
    /// </summary>
    public static SortToken BuildSorter (List<QToken> sorters, out SortToken lead)
    {
      bool IsDir;
      return _buildSorter (sorters, out IsDir, out lead);
    }

    /// <summary>
    /// The first token must name a top-level option. Each later token is either "asc"/"desc" (in
    /// any case), which sets the current node's direction, or a name that must match one of the
    /// current node's ThenBys, which moves the chain down. IsDir tells whether the final token was
    /// a direction. For ["TimeStamp_", "desc"], lead and the returned node are the TimeStamp_
    /// token, CurrDir is Directions[1], and IsDir is true.
    /// </summary>
    public static SortToken _buildSorter (List<QToken> sorters, out bool IsDir, out SortToken lead)
    {
      SortToken curr = null;
      List<SortToken> list;
      lead = null;

      curr = null;
      trimOrderExpr (sorters);
      int i = 0;
      IsDir = false;

      for (; i < sorters.Count; i++)
      {
        if (i == 0)
        {
          list = GetSortOptions ();
          curr = list.Where (d => d.Name == sorters[i].TkName).SingleOrDefault ();
          // An unknown first token, including a leading "asc" or "desc", has no match and throws.
          // SingleOrDefault would also throw if two options shared a name.
          if (curr == null) throw new Exception ("sort syntax error");
          lead = curr;
        }
        else
        {
          if (sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
          {
            // Directions[0] is used for ascending and Directions[1] for descending, so every node
            // must expose at least two directions.
            curr.CurrDir = sorters[i].TkName.ToLower() == "asc" ? curr.Directions[0] : curr.Directions[1];
            IsDir = true;
          }
          else
          {
            // Names match case-sensitively, unlike the direction keywords. A name that is not
            // offered by the current node throws "sort syntax error".
            curr = curr.ThenBys.Where(d => d.Name == sorters[i].TkName).SingleOrDefault();
            if (curr == null) throw new Exception("sort syntax error");
            IsDir = false;
          }
        }
      }

      // Only the final node is marked as selected; earlier nodes in the chain keep their default
      // flag.
      if (curr != null) curr.IsNodeSelected = true;
      return curr;

    }

    /// <summary>
    /// Tells a query editor which order tokens may follow the given ones. With no tokens it offers
    /// all top-level options. After a direction, or after an entity-access node, it offers the
    /// current node's ThenBys. After a plain field name it offers only asc and desc.
    /// </summary>
    public static TokenOptions NextSorters (List<QToken> sorters)
    {

      SortToken curr, lead;
      bool IsDir;

      curr = _buildSorter (sorters, out IsDir, out lead);

      bool IsEntityAccess = false;

      IEnumerable<SortToken> list;
      if (curr == null)
        list = GetSortOptions ();
      else
      {
        list = curr.ThenBys;
        IsEntityAccess = curr.IsEntityAccess;
      }

      List<QToken> flist = new List<QToken> ();

      TokenOptions opt = new TokenOptions ();
      opt.Hint = "";
      opt.CanBeClosed = false;
      opt.Options = new List<QToken> ();
      // An entity-access node is never followed by a direction: it must be followed by one of its
      // ThenBys, so it takes this branch even when IsDir is false.
      if (curr == null || IsDir || curr.IsEntityAccess)
      {

        foreach (SortToken tk in list)
        {
          // After an entity access, current-table nodes are left out, so only real fields of the
          // related entity are offered.
          if (IsEntityAccess && tk.Node is CurrTableSortBase) continue;
          QToken _t = new QToken ();
          _t.TkName = tk.Name;
          if (tk.Node is CurrTableSortBase) _t.DisplayAs = "this";
          else _t.DisplayAs = tk.DisplayLabel;
          _t.IsEntityAccess = tk.IsEntityAccess;

          opt.Options.Add (_t);
        }
        // A closable state needs at least one chosen sort and must not end on an entity access,
        // which still needs a field after it. CurrentExpr then shows the whole chain starting
        // from the lead node.
        if (lead != null && !IsEntityAccess)
        {
          opt.CurrentExpr = lead.SortExprCode;
          opt.CanBeClosed = true;
        }
        return opt;
      }
      else
      {
        // This branch leaves CanBeClosed false, so a chain that ends on a bare field name cannot
        // close until a direction is chosen: ["TimeStamp_"] offers asc/desc, and ["TimeStamp_",
        // "asc"] can close.
        QToken _t = new QToken ();
        _t.TkName = "asc";
        _t.DisplayAs = Resources.StringResources.Ascending;
        _t.IsExternal = true;
        opt.Options.Add (_t);
        _t = new QToken ();
        _t.TkName = "desc";
        _t.DisplayAs = Resources.StringResources.Descending;
        _t.IsExternal = true;
        opt.Options.Add (_t);
        return opt;
      }

    }

    /// <summary>
    /// Tells a query editor what may follow the filter tokens typed so far, given the partial token
    /// tkstr. qexpr.FilterTks must not be null, since the loop below reads it with no null check.
    /// As in GetRepoQuery, an empty ordering in qexpr is replaced in place with "ID".
    /// </summary>
    public static TokenOptions NextFilters (QueryExpresion qexpr, string tkstr)
    {
      SortToken p;
      if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0) qexpr.OrderTks = new List<QToken> { new QToken{ TkName="ID"} };
      BuildSorter (qexpr.OrderTks, out p);
      IExpressionNode H = new EventLogFilter ();

      string filterexpr = "";
      QToken lasttk = null;
      // lasttk keeps the final typed token, which decides below whether a closing ")" may be
      // offered.
      foreach (QToken tk in qexpr.FilterTks) {
        QToken t = (QToken) tk;
        filterexpr += (filterexpr == "" ? "" : " ") + t.TkName;
        lasttk = t;
      }

      // Unlike GetRepoQuery, a parse that stops inside the expression is allowed here; F is the
      // node where typing will continue.
      IExpressionNode F = p.Provider.ParseBlock (H, filterexpr);

      List<TextToken> opts;
      string hint;
      // MatchOps fills opts and hint for the node reached. A null node or a failed match throws
      // "syntax error".
      if (F == null || !F.MatchOps (0, tkstr.TrimStart (), out opts, out hint)) throw new Exception ("syntax error");
      TokenOptions opt = new TokenOptions ();
      opt.Hint = hint;
      // Closing is allowed only when parsing returned to the head node and that node is a
      // completed FilterExpr.
      opt.CanBeClosed = (F == H && F is FilterExpr && (F as FilterExpr).IsCompleted);
      if (opt.CanBeClosed && qexpr.FilterTks.Count > 0)
      {
        EventLogRepoBase.QueryProvider prov = p.Provider as EventLogRepoBase.QueryProvider;
        // Run only when there are typed tokens, so that FilterExprCode can be shown as the current
        // expression; the true argument is passed only here, and not by GetRepoQuery or
        // ParseRepoFilter.
        prov.InitQuery (F, true);
        opt.CurrentExpr = prov.FilterExprCode;
      }
      opt.Options = new List<QToken> ();
      foreach (TextToken tk in opts)
      {
        QToken _t = new QToken{ TkType = tk.TokenType+"", TkName = tk.Token_, DisplayAs = tk.Token_ };
        opt.Options.Add (_t);
      }
      
      if (opt.Options.Count == 0)
      {
        // No candidate tokens together with the string-value hint means a free text value is
        // expected, so the editor is told to quote it.
        if (hint == Resources.StringResources.StrValHint) opt.QuoteVal = true;
      }
      else if (F is FilterExpr && lasttk != null && lasttk.TkName != "(")
      {
        IExpressionNode _where;
        // Walks up through the parents to the nearest group, and offers ")" once when one is
        // found. It is not offered right after "(", so an empty group cannot be closed.
        for (_where = F; _where != null; _where = _where.Parent_)
        {
          if ((_where is FilterExpr) && (_where as FilterExpr).IsGroup)
          {
            opt.Options.Add (new QToken{ TkType = TextToken.Kind.EndGroup + "", TkName=")", DisplayAs=")"} );
            break;
          }
        }
      }
      return opt;
    }

    /// <summary>
    /// Fixes both the set type and the parent set type to "EventLogSetDS" for every provider
    /// derived from it.
    /// </summary>
    public abstract class QueryProviderBase : QueryGenerator
    {
      public override string SetTypeID
      {
        get { return "EventLogSetDS"; }
      }
      public override string ParentSetTypeID
      {
        get { return "EventLogSetDS"; }
      }
      protected QueryProviderBase ()
      {
      }
    }

    /// <summary>
    /// Provider for the current-table sort node. It returns no parser, and it passes property
    /// lookups on to the next node in the chain.
    /// </summary>
    public class CurrentTableQueryProvider: QueryGenerator
    {
      public override string SetTypeID
      {
        get { return "EventLogSetDS"; }
      }
      public override string ParentSetTypeID
      {
        get { return "EventLogSetDS"; }
      }
      public override IExpressionNode CreateParser ()
      {
        return null;
      }

      private SortToken[] _keys = null;

      public CurrentTableQueryProvider (SortToken[] keys)
      {
        _keys = keys;
      }

      public override QueryGenerator CreateCopy ()
      {
        // The copy shares the same key array; it does not get a new one.
        return new CurrentTableQueryProvider (_keys) { p = p };
      }

      public override string GetEntityProperty (CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
      {

        // A lookup by name always succeeds with an empty string and counts one step.
        suc = true;
        expr = true;
        steps++;
        return "";
      }

      public override string GetEntityProperty (CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
      {
        // Counts a step for this node and returns whatever the provider of the following node
        // (CurrThenBy) yields for the same item. A node with no CurrThenBy would throw here.
        steps++;
        return Node.CurrThenBy.Provider.GetEntityProperty (cntx, item, Node.CurrThenBy, ref steps, ref term, out expr, out suc);
      }

      public override string GetEntityProperty (CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
      {
        steps++;
        return Node.CurrThenBy.Provider.GetEntityProperty (cntx, item, Node.CurrThenBy, Prefix, ref steps, ref term, out expr, out suc);
      }
    }

    public abstract partial class QueryProvider : QueryProviderBase
    {
      /// <summary>
      /// Backing store for Source; this class only holds it and never reads it itself.
      /// </summary>
      private IEnumerable<EventLog> ir;
      /// <summary>
      /// Overrides produce the query results; lastItem is an EventLog whose values GenSeqPredicates
      /// can turn into a predicate, and suc reports failure.
      /// </summary>
      public abstract IEnumerable<EventLog> GenQuery (CallContext cntx, EventLog lastItem, out bool suc);

      protected string[] _keys = null;
      protected SortToken[] _skeys = null;

      /// <summary>
      /// curr_lambda_para, the filter-expression fields and _currFilter/_currFilter0 are not used
      /// by the code in this class itself. FilterExprCode is read by NextFilters after InitQuery.
      /// </summary>
      protected ParameterExpression curr_lambda_para = null;
      protected IExpressionNode LocalFilterExpr = null;
      public IExpressionNode CurrFilterExpr = null;
      public IExpressionNode BuildinFilterExpr = null;
      protected Expression<Func<EventLog, bool>> _currFilter = null;
      protected Func<EventLog, bool> _currFilter0 = null;
      public string FilterExprCode = "";
      public QueryProvider ()
      {
      }

      public IEnumerable<EventLog> Source
      {
        get
        {
          return ir;
        }

        set
        {
          ir = value;
        }

      }
      /// <summary>
      /// Always true for this provider.
      /// </summary>
      public bool IsMainList
      {
        get { return true; }
      }

      /// <summary>
      /// Each call returns a new head node, so separate parses never share parser state.
      /// </summary>
      public override IExpressionNode CreateParser ()
      {
        return new EventLogFilter ();
      }

      /// <summary>
      /// Builds a predicate from the values of lastItem. A null lastItem gives null with suc true
      /// and no predicates. Otherwise the filter text comes from GetSeqFilterExpression, and both
      /// the expression tree (pred) and its compiled delegate (pred0) are returned. They are cached
      /// in SeqFilters under lastItem.ID + "_(" + filter text + ")", and the head node is returned.
      /// </summary>
      protected virtual IExpressionNode GenSeqPredicates (CallContext cntx, EventLog lastItem, string[] Keys, ParameterExpression _lambda_para,
          out Expression<Func<EventLog, bool>> pred, out Func<EventLog, bool> pred0,
          out bool suc)
      {
        suc = true;
        pred = null;
        pred0 = null;
        IExpressionNode l = null;
        if (lastItem != null)
        {
          string seqfilter = GetSeqFilterExpression (cntx, lastItem, Keys, out suc);
          // A failure while building the filter text is reported through suc, and nothing is
          // cached.
          if (!suc) return null;
          string filterKey = lastItem.ID + "_(" + seqfilter + ")";
          ArrayList li = null;
          // The lock covers the whole lookup, parse, compile and store that follows, so concurrent
          // callers cannot add the same key twice.
          lock (SeqFilters)
          if ( ! SeqFilters.TryGetValue (filterKey, out li) || (li[2] as ParameterExpression) != _lambda_para )
          {
            IExpressionNode _headfilter = CreateParser ();
            IExpressionNode _tailfilter = ParseBlock (_headfilter, seqfilter);
            // Only a parse that closes at the head node is compiled; otherwise suc becomes false
            // and null is returned.
            if (_tailfilter != null && _tailfilter == _headfilter)
            {
              // lastItem is embedded as a constant, so the compiled predicate is bound to that one
              // item's values.
              ConstantExpression _clastItem = Expression.Constant (lastItem);

              string __output;

              Expression _predicates = _tailfilter.Output ((_lambda_para), _clastItem, false, out __output);
              pred = Expression.Lambda<Func<EventLog, bool>> (_predicates, _lambda_para);
              pred0 = pred.Compile();
              // Each cache entry is a four-slot list in fixed order: expression, compiled
              // delegate, lambda parameter, head node. A cached entry is reused only when it was
              // built with the same parameter object; otherwise its slots are overwritten, so each
              // key holds one version.
              if (li == null)
              {
                li = new ArrayList ();
                li.Add (pred);
                li.Add (pred0);
                li.Add (_lambda_para);
                li.Add (_headfilter);
                SeqFilters.Add (filterKey, li);
              }
              else
              {
                li[0] = pred;
                li[1] = pred0;
                li[2] = _lambda_para;
                li[3] = _headfilter;
              }
              l = _headfilter;
            }
            else suc = false;
          }
          else
          {
            pred = li [0] as Expression<Func<EventLog, bool>>;
            pred0 = li [1] as Func<EventLog, bool>;
            l = li [3] as IExpressionNode;
          }
          return l;
        }
        else return null;
      }

      /// <summary>
      /// Maps a property name to a path string rooted at lastItem, with Path inserted before the
      /// name: with an empty Path, "TimeStamp_" gives "lastItem.TimeStamp_". For the fields it
      /// null-checks, a null value on the item gives the literal "null" and sets expr to false. An
      /// unknown name sets suc to false and returns "".
      /// </summary>
      public override string GetEntityProperty (CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
      {
        expr = true;
        suc = true;
        EventLog _item = GetItem (item, false);
        switch (Name)
        {
          case "ID":
            term = true;
            return "lastItem." + Path + "ID";
          case "EventLevel":
            term = true;
            return "lastItem." + Path + "EventLevel";
          case "LoggerName":
            term = true;
            return "lastItem." + Path + "LoggerName";
          case "Message_":
            term = true;
            return "lastItem." + Path + "Message_";
          case "TimeStamp_":
            term = true;
            return "lastItem." + Path + "TimeStamp_";
          case "AppAgent":
            term = true;
            if (_item.AppAgent == null) {expr = false; return "null";}
            return "lastItem." + Path + "AppAgent";
          case "AppDomain":
            term = true;
            if (_item.AppDomain == null) {expr = false; return "null";}
            return "lastItem." + Path + "AppDomain";
          case "CallTrackID":
            term = true;
            if (_item.CallTrackID == null) {expr = false; return "null";}
            return "lastItem." + Path + "CallTrackID";
          case "ExceptionInfo":
            term = true;
            if (_item.ExceptionInfo == null) {expr = false; return "null";}
            return "lastItem." + Path + "ExceptionInfo";
          case "MessageLong":
            term = true;
            if (_item.MessageLong == null) {expr = false; return "null";}
            return "lastItem." + Path + "MessageLong";
          case "PageUrl":
            term = true;
            if (_item.PageUrl == null) {expr = false; return "null";}
            return "lastItem." + Path + "PageUrl";
          case "ReferringUrl":
            term = true;
            if (_item.ReferringUrl == null) {expr = false; return "null";}
            return "lastItem." + Path + "ReferringUrl";
          case "ThreadName_":
            term = true;
            if (_item.ThreadName_ == null) {expr = false; return "null";}
            return "lastItem." + Path + "ThreadName_";
          case "ThreadPrincipal":
            term = true;
            if (_item.ThreadPrincipal == null) {expr = false; return "null";}
            return "lastItem." + Path + "ThreadPrincipal";
          case "Username":
            term = true;
            if (_item.Username == null) {expr = false; return "null";}
            return "lastItem." + Path + "Username";
          case "AppID":
            term = true;
            if (_item.AppID == null) {expr = false; return "null";}
            return "lastItem." + Path + "AppID";
          default:
            suc = false;
            return "";
        }
      }

      public override string GetEntityProperty (CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
      {
        // Calling without Prefix means Prefix is true, so the result is rooted at lastItem.
        return GetEntityProperty (cntx, item, Node, true, ref steps, ref term, out expr, out suc);
      }

      /// <summary>
      /// Same mapping as the name overload, but Prefix decides whether "lastItem." is added.
      /// GetItem gets true as its second argument only when the previous node in the chain is an
      /// entity access. Application_Ref is the one case that goes down into the next node.
      /// </summary>
      public override string GetEntityProperty (CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
      {
        expr = true;
        suc = true;
        EventLog _item = GetItem (item, (Node.PrevBy != null && Node.PrevBy.IsEntityAccess));
        switch (Node.Name)
        {
          case "ID":
            term = true;
            if (Prefix) return "lastItem." + Path + "ID";
            return Path + "ID";
          case "EventLevel":
            term = true;
            if (Prefix) return "lastItem." + Path + "EventLevel";
            return Path + "EventLevel";
          case "LoggerName":
            term = true;
            if (Prefix) return "lastItem." + Path + "LoggerName";
            return Path + "LoggerName";
          case "Message_":
            term = true;
            if (Prefix) return "lastItem." + Path + "Message_";
            return Path + "Message_";
          case "TimeStamp_":
            term = true;
            if (Prefix) return "lastItem." + Path + "TimeStamp_";
            return Path + "TimeStamp_";
          case "AppAgent":
            term = true;
            if (_item.AppAgent == null) {expr = false; return "null";}
            if (Prefix) return "lastItem." + Path + "AppAgent";
            return Path + "AppAgent";
          case "AppDomain":
            term = true;
            if (_item.AppDomain == null) {expr = false; return "null";}
            if (Prefix) return "lastItem." + Path + "AppDomain";
            return Path + "AppDomain";
          case "CallTrackID":
            term = true;
            if (_item.CallTrackID == null) {expr = false; return "null";}
            if (Prefix) return "lastItem." + Path + "CallTrackID";
            return Path + "CallTrackID";
          case "ExceptionInfo":
            term = true;
            if (_item.ExceptionInfo == null) {expr = false; return "null";}
            if (Prefix) return "lastItem." + Path + "ExceptionInfo";
            return Path + "ExceptionInfo";
          case "MessageLong":
            term = true;
            if (_item.MessageLong == null) {expr = false; return "null";}
            if (Prefix) return "lastItem." + Path + "MessageLong";
            return Path + "MessageLong";
          case "PageUrl":
            term = true;
            if (_item.PageUrl == null) {expr = false; return "null";}
            if (Prefix) return "lastItem." + Path + "PageUrl";
            return Path + "PageUrl";
          case "ReferringUrl":
            term = true;
            if (_item.ReferringUrl == null) {expr = false; return "null";}
            if (Prefix) return "lastItem." + Path + "ReferringUrl";
            return Path + "ReferringUrl";
          case "ThreadName_":
            term = true;
            if (_item.ThreadName_ == null) {expr = false; return "null";}
            if (Prefix) return "lastItem." + Path + "ThreadName_";
            return Path + "ThreadName_";
          case "ThreadPrincipal":
            term = true;
            if (_item.ThreadPrincipal == null) {expr = false; return "null";}
            if (Prefix) return "lastItem." + Path + "ThreadPrincipal";
            return Path + "ThreadPrincipal";
          case "Username":
            term = true;
            if (_item.Username == null) {expr = false; return "null";}
            if (Prefix) return "lastItem." + Path + "Username";
            return Path + "Username";
          case "AppID":
            term = true;
            if (_item.AppID == null) {expr = false; return "null";}
            if (Prefix) return "lastItem." + Path + "AppID";
            return Path + "AppID";
          case "Application_Ref":
            // A reference node with nothing after it cannot name a field, so the lookup fails with
            // null.
            if ( Node.CurrThenBy == null ) { suc = false; return null; }
            steps++;
            string lpath;
            string ppath = Node.CurrThenBy.Provider.Path;
            // The next node's provider is given this provider's Path plus "Application_Ref.", so
            // its path continues through the reference.
            Node.CurrThenBy.Provider.Path = Path + "Application_Ref.";
            EventLog __entity = _item;
            // Only for an RIAContext, and only when AppID is set but the reference is not loaded:
            // the record is loaded and stored on the entity, so later lookups skip the load.
            if ( cntx is RIAContext && __entity.AppID != null && __entity.Application_Ref == null )
            {
              EventLogRepoBase repo = (cntx as RIAContext).GarreLix_RDB_Data_AspNetMember_EventLog_AppIDprovider as EventLogRepoBase;
              __entity.Application_Ref = repo.LoadUpperApplication_Ref(cntx, __entity);
            }
            // A missing reference gives the literal "null" and leaves term false.
            if ( __entity.Application_Ref == null ) { term=false; lpath = "null"; }
            else if (Node.CurrThenBy == null ) { term=false; lpath = null; }
            else
            {
              if ( Prefix )
              {
                // The next node is asked for an unprefixed path, and "lastItem." is added once
                // here, only when it returned a real expression. For example, "Application_Ref.X"
                // becomes "lastItem.Application_Ref.X", while a "null" literal is left as it is.
                string _lpath = Node.CurrThenBy.Provider.GetEntityProperty (cntx, _item, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                if ( expr ) lpath = "lastItem." + _lpath;
                else lpath = _lpath;
              }
              else lpath = Node.CurrThenBy.Provider.GetEntityProperty (cntx, _item, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
            }
            // A failure in the next node passes up as null, with suc false.
            if ( ! suc ) return null;
            return lpath;
          default:
            suc = false;
            return "";
        }
      }
    }
  }
}
