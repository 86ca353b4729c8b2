/*
 * Turns the token lists from a query editor into EventLocation sort chains and filters, and tells
 * the editor which tokens may come next. Each chain starts from a fresh option list from
 * GetSortOptions. _buildSorter then follows token names through each node's ThenBys and applies
 * "asc" and "desc" as directions. GetRepoQuery and ParseRepoFilter join the filter token names
 * into text, parse it with the lead token's provider and call InitQuery. NextSorters and
 * NextFilters list the allowed next tokens and report whether the expression can be closed.
 * Reading and writing storage is left to derived repositories through the abstract members.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GarreLix.RDB.Data.AspNetMember;

using StringResources = GarreLix.RDB.Data.AspNetMember.Resources.StringResources;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class EventLocationRepoBase: IJointSet
    {
        private AspNetMemberRepoBase _RDBContext;
        public AspNetMemberRepoBase RDBContext
        {
            get { return _RDBContext; }
            set { _RDBContext = value; }
        }

        /// <summary>
        /// Returns the lead sort token, with its provider's filter set from the query's filter
        /// tokens and the set's SetFilter. A null qexpr gives the default EventID token, but
        /// SetFilter still applies. For example, tokens "A", "==", "1" and set filter S give "( A
        /// == 1 ) &amp;&amp; ( S )". The method reads set.SetFilter, so set must not be null. A
        /// missing order list is written back into qexpr.
        /// </summary>
        public SortToken GetRepoQuery(QueryExpresion qexpr, EventLocationSet set)
        {
            SortToken qptr;
            if (qexpr == null)
            {
                List<SortToken> defaultSorters = GetSortOptions();
                qptr = defaultSorters.Where(d => d.Name == "EventID").SingleOrDefault();
            }
            else
            {
                // A missing or empty order list is given an "EventID" token so the chain always has
                // a lead node.
                if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0)
                    qexpr.OrderTks = new List<QToken>() { new QToken() { TkName = "EventID" } };
                // Only the lead out value is kept; the tail node that BuildSorter returns is
                // ignored.
                BuildSorter(qexpr.OrderTks, out qptr);
            }
            IExpressionNode PredLambda = new EventLocationFilter();
            string filterString = "";
            if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
            {
                foreach (QToken tk in qexpr.FilterTks)
                    filterString += (filterString == "" ? "" : " ") + tk.TkName;
            }
            if (!string.IsNullOrEmpty(set.SetFilter))
            {
                if(string.IsNullOrEmpty(filterString))
                    filterString = set.SetFilter;
                else
                    filterString = "( " + filterString + " ) && ( " + set.SetFilter + " )";
            }
            if (filterString != "")
            {
                // Parsing must return the root node it was given; any other result throws "filter
                // expression error".
                IExpressionNode expr = qptr.Provider.ParseBlock(PredLambda, filterString);
                if (expr != PredLambda)
                    throw new Exception("filter expression error");
                (qptr.Provider as QueryProvider).InitQuery(PredLambda);
            }
            return qptr;
        }

        /// <summary>
        /// Works like GetRepoQuery without a set filter. It returns the compiled entity filter of
        /// the lead provider, or null when there are no filter tokens.
        /// </summary>
        public static Func<IDbEntity, bool> ParseRepoFilter(QueryExpresion qexpr)
        {
            SortToken qptr;
            if (qexpr == null)
            {
                List<SortToken> defaultSorters = GetSortOptions();
                qptr = defaultSorters.Where(d => d.Name == "EventID").SingleOrDefault();
            }
            else
            {
                if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0)
                    qexpr.OrderTks = new List<QToken>() { new QToken() { TkName = "EventID" } };
                BuildSorter(qexpr.OrderTks, out qptr);
            }
            IExpressionNode PredLambda = new EventLocationFilter();
            string filterString = "";
            if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
            {
                foreach (QToken tk in qexpr.FilterTks)
                    filterString += (filterString == "" ? "" : " ") + tk.TkName;
            }
            if (filterString != "")
            {
                IExpressionNode expr = qptr.Provider.ParseBlock(PredLambda, filterString);
                if (expr != PredLambda)
                    throw new Exception("filter expression error");
                (qptr.Provider as QueryProvider).InitQuery(PredLambda);
                return (qptr.Provider as QueryProvider).EntityFilter;
            }
            return null;
        }

        /// <summary>
        /// Builds new tokens on every call, so callers can set directions and selection on them
        /// without touching other lists. The EventID token at index 0 goes only into _opts, and the
        /// one at index 1 goes into both lists. That gives the EventLogRef and current-table
        /// providers two EventID tokens, while opts holds one. The field providers each get the key
        /// list containing "EventID". BackTracking adds a ninth option.
        /// </summary>
        public static List<SortToken> GetSortOptions(bool BackTracking = false)
        {
            List<SortToken> opts = new List<SortToken>();
            List<SortToken> _opts = new List<SortToken>();
            SortToken opt = new SortToken(new QueryFromEventID(new string[] { }), new EventIDSort(false, false, false), 0);
            _opts.Add(opt);
            opt = new SortToken(new QueryFromEventID(new string[] { }), new EventIDSort(false, false, false), 1);
            opts.Add(opt);
            _opts.Add(opt);
            opt = new SortToken(new QueryFromClassName_(new string[] { "EventID" }), new ClassName_Sort(false, false, false), 2);
            opts.Add(opt);
            opt = new SortToken(new QueryFromMethodName_(new string[] { "EventID" }), new MethodName_Sort(false, false, false), 3);
            opts.Add(opt);
            opt = new SortToken(new QueryFromFileName_(new string[] { "EventID" }), new FileName_Sort(true, false, false), 4);
            opts.Add(opt);
            opt = new SortToken(new QueryFromFullInfo(new string[] { "EventID" }), new FullInfoSort(true, false, false), 5);
            opts.Add(opt);
            opt = new SortToken(new QueryFromLineNumber(new string[] { "EventID" }), new LineNumberSort(true, false, false), 6);
            opts.Add(opt);
            opts.Add(new SortToken(new QueryFromEventLogRef(_opts.ToArray()), new EventLogRefSort(false, false, false), 7));

            if(BackTracking)
                opts.Add(new SortToken(new CurrentTableQueryProvider(_opts.ToArray()), new CurrTableSort(), 8));

            return opts;
                     
        }

        /// <summary>
        /// Removes comma tokens in place. The loop runs once for each original token and moves i
        /// forward only past a kept token. For example, ["A", ",", "B"] becomes ["A", "B"].
        /// </summary>
        private static void trimOrderExpr(List<QToken> l)
        {
            // trim
            for (int n = l.Count, i = 0, j = 0; j < n; j++)
            {
                if (l[i].TkName.Trim() == ",")
                    l.RemoveAt(i);
                else
                    i++;
            }
        }

        public static SortToken BuildSorter(List<QToken> sorters, out SortToken lead)
        {
            bool IsDir;
            return _buildSorter(sorters, out IsDir, out lead);
        }

        /// <summary>
        /// The first name must match a default option and becomes the lead. Each later name is
        /// either a direction, applied to the current node with asc as Directions[0] and desc as
        /// Directions[1], or the name of one of the current node's ThenBys. An unknown name throws
        /// "sort syntax error". IsDir reports whether the last token was a direction. For example,
        /// ["ClassName_", "asc", "EventID"] sets ClassName_ to ascending and ends on its EventID
        /// ThenBy with IsDir false. An empty list returns null.
        /// </summary>
        public static SortToken _buildSorter(List<QToken> sorters, out bool IsDir, out SortToken lead)
        {
            lead = null;
            SortToken node = null;
            trimOrderExpr(sorters);
            IsDir = false;

            for (int i = 0; i < sorters.Count; i++)
            {
                if (i == 0)
                {
                    List<SortToken> defaultSorters = GetSortOptions();
                    node = defaultSorters.Where(d => d.Name == sorters[i].TkName).SingleOrDefault();
                    if (node == null)
                        throw new Exception("sort syntax error");
                    lead = node;
                }
                else
                {
                    if (sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
                    {
                        node.CurrDir = sorters[i].TkName.ToLower() == "asc" ? node.Directions[0] : node.Directions[1];
                            
                        IsDir = true;
                    }
                    else
                    {
                        node = (node.ThenBys).Where(d => d.Name == sorters[i].TkName).SingleOrDefault();
                        if (node == null)
                            throw new Exception("sort syntax error");
                        IsDir = false;
                    }
                }
            }

            // Only the final node of the chain is marked as selected.
            if (node != null)
                node.IsNodeSelected = true;

            return node;
        }

        /// <summary>
        /// Lists what may follow the current sort tokens. After an empty list, a direction or an
        /// entity access, it offers token names: the default options when there is no node, and the
        /// node's ThenBys otherwise. After a plain field name, it offers only "asc" and "desc". For
        /// example, ["ClassName_"] offers the directions, and ["ClassName_", "asc"] offers the
        /// ThenBys of ClassName_ and allows closing.
        /// </summary>
        public static TokenOptions NextSorters(List<QToken> sorters)
        {
            SortToken node, lead;
            bool IsDir;
            node = _buildSorter(sorters, out IsDir, out lead);

            bool IsEntityNode = false;

            IEnumerable<SortToken> options;
            if (node == null)
                options = GetSortOptions();
            else
            {
                options = node.ThenBys;
                IsEntityNode = node.IsEntityAccess;
            }
            
            List<QToken> opts = new List<QToken>();
            TokenOptions toks = new TokenOptions() { Hint = "", CanBeClosed = false , Options = new List<QToken>() };

            if (node == null || IsDir || node.IsEntityAccess)
            {
                foreach (SortToken o in options)
                {
                    // Under an entity access, current-table options are left out; elsewhere they
                    // are shown as "this".
                    if (IsEntityNode && o.Node is CurrTableSortBase)
                        continue;
                    QToken opt = new QToken();
                    opt.TkName = o.Name;
                    if (o.Node is CurrTableSortBase)
                        opt.DisplayAs = "this";
                    else
                        opt.DisplayAs = o.DisplayLabel;
                    opt.IsEntityAccess = o.IsEntityAccess;
                    toks.Options.Add(opt);
                }
                // The chain can be closed only once a lead exists, meaning at least one valid sort
                // name was given, and not on an entity access, which still needs a field after it.
                if (lead != null && !IsEntityNode)
                {
                    toks.CurrentExpr = lead.SortExprCode;
                    toks.CanBeClosed = true;
                }
            }
            else
            {
                QToken opt = new QToken();
                opt.TkName = "asc";
                opt.DisplayAs = StringResources.Ascending;
                opt.IsExternal = true;
                toks.Options.Add(opt);
                opt = new QToken();
                opt.TkName = "desc";
                opt.DisplayAs = StringResources.Descending;
                opt.IsExternal = true;
                toks.Options.Add(opt);
            }

            return toks;
        }

        /// <summary>
        /// Joins the filter tokens, parses them with the lead provider and asks the parsed node
        /// which tokens can follow tkstr. It throws "syntax error" when parsing gives null or
        /// nothing matches. qexpr.FilterTks must not be null. The expression can be closed when
        /// parsing returned the root node and that node reports IsCompleted.
        /// </summary>
        public static TokenOptions NextFilters(QueryExpresion qexpr, string tkstr)
        {
            SortToken qptr;
            if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0)
                qexpr.OrderTks = new List<QToken>() { new QToken() { TkName = "EventID" } };
            BuildSorter(qexpr.OrderTks, out qptr);
            EventLocationFilter PredLambda = new EventLocationFilter();
            string filterString = "";
            QToken lastTk = null;
            foreach (QToken tk in qexpr.FilterTks)
            {
                QToken qtoken = tk;
                filterString += (filterString == "" ? "" : " ") + qtoken.TkName;
                lastTk = qtoken;
            }
            IExpressionNode expr = qptr.Provider.ParseBlock(PredLambda, filterString);
            List<TextToken> _opts;
            string hint;
            // TrimStart with an empty char array removes leading whitespace.
            if (expr == null || !expr.MatchOps(0, tkstr.TrimStart(new char[] { }), out _opts, out hint))
                throw new Exception("syntax error");
            TokenOptions toks = new TokenOptions() 
            { 
                Hint = hint,
                CanBeClosed = (expr == PredLambda && expr is FilterExpr && (expr as FilterExpr).IsCompleted)
            };
            if (toks.CanBeClosed)
            {
                if (qexpr.FilterTks.Count > 0)
                {
                    QueryProvider qp = qptr.Provider as QueryProvider;
                    // refresh forces the filter to be rebuilt and stored even if Predicates
                    // already holds an entry for this node, and CurrentExpr gets its code text.
                    qp.InitQuery(expr, true);
                    toks.CurrentExpr = qp.FilterExprCode;
                }
            }
            toks.Options = new List<QToken>();
            foreach (TextToken o in _opts)
            {
                QToken opt = new QToken() 
                { 
                    TkType = o.TokenType.ToString(), 
                    TkName = o.Token_, 
                    DisplayAs = o.Token_
                };
                toks.Options.Add(opt);
            }
            // With nothing to offer, QuoteVal is set when the hint asks for a string value.
            if (toks.Options.Count == 0)
            {
                toks.QuoteVal = hint == StringResources.StrValHint;
            }
            else if (expr is FilterExpr)
            {
                // A ")" is offered only when an enclosing node is an open group and the last token
                // is not the "(" that was just typed.
                if (lastTk != null && lastTk.TkName!= "(")
                {
                    IExpressionNode e = expr;
                    for (; e != null; e = e.Parent_)
                    {
                        if (e is FilterExpr && (e as FilterExpr).IsGroup)
                        {
                            toks.Options.Add(new QToken() 
                            { 
                                TkType = TextToken.Kind.EndGroup.ToString(), 
                                TkName = ")", 
                                DisplayAs = ")" 
                            });
                            break;
                        }
                    }
                }
            }
            return toks;
        }


        #region Repository app implement

        // Queries 
        abstract public String NextJoin(String membname, String psetid);

        abstract public bool RepoDoesExist(CallContext cntx);

        abstract public EventLocationUpdateResult RepoAddOrUpdate(CallContext cntx, EventLocation entity);

        abstract public void RepoRemove(CallContext cntx, EventLocation entity);

        abstract public EventLocation RepoLookupByKey(CallContext cntx, string _EventID);

        abstract public EventLocation RepoLoadEntityGraphRecurs(CallContext cntx, string _EventID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);

        abstract public List<EventLocation> RepoLookupByNature(CallContext cntx, string _EventID);

        /// <summary>
        /// Called from the EventLogRef case of GetEntityProperty to load a missing reference before
        /// its fields are read.
        /// </summary>
        abstract public EventLog LoadUpperEventLogRef(CallContext cntx, EventLocation entity);

        abstract public IEnumerable<EventStackFrame> RepoQueryLowerEventStackFrames(CallContext cntx, EventLocation entity, SortToken queryptr);

        abstract public IEnumerable<EventStackFrame> RepoQueryAllLowerEventStackFrames(CallContext cntx, EventLocation entity, SortToken queryptr);

        abstract public long RepoQueryItemCount(CallContext cntx, SortToken queryptr);

        abstract public IEnumerable<EventLocation> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null);

        abstract public IEnumerable<EventLocation> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null);

        abstract public long RepoConstraintQueryCount(CallContext cntx, EventLocationSetConstraints constraints, SortToken queryptr);

        abstract public ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, EventLocationSetConstraints[] cnstSets, SortToken queryptr);

        abstract public IEnumerable<EventLocation> RepoConstraintQuery(CallContext cntx, EventLocationSetConstraints constraints, SortToken queryptr, int? maxcount = null);

        abstract public IEnumerable<EventLocation> RepoConstraintQueryAll(CallContext cntx, EventLocationSetConstraints constraints, SortToken queryptr, int? maxcount = null);

        abstract public EventLocationPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, EventLocation prevlast, int? maxblocks = null);

        abstract public IEnumerable<EventLocation> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, EventLocation prevlast);

        #endregion
    }
}
