/*
 * Builds sort chains and filter predicates for the users-in-role set from lists of query tokens,
 * and suggests the next tokens while a query is being typed. Order tokens are first stripped of
 * commas. The first one is matched against the top-level options from GetSortOptions, and each
 * later one moves down through the current node's ThenBys or sets its direction. GetRepoQuery and
 * ParseRepoFilter then parse the space-joined filter tokens into the lead token's provider. When
 * no order is given, both methods fill in RoleID then UserID, which changes the caller's
 * QueryExpresion in place. A derived class supplies the storage operations declared as abstract.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using StringResources = GarreLix.RDB.Data.AspNetMember.Resources.StringResources;

namespace GarreLix.RDB.Data.AspNetMember
{
    public abstract partial class UsersInRoleRepoBase : IJointSet
    {
        private AspNetMemberRepoBase _RDBContext;
        /// <summary>
        /// Plain get and set over _RDBContext with no validation, so null is stored as given.
        /// </summary>
        public AspNetMemberRepoBase RDBContext
        {
            get { return _RDBContext; }
            set { _RDBContext = value; }
        }

        /// <summary>
        /// Returns the lead sort token and, when any filter text exists, parses that text into its
        /// provider. Filter token names are joined with single spaces. The set's own SetFilter is
        /// then combined with &amp;&amp; inside parentheses: tokens RoleID, ==, 3 with SetFilter S
        /// give "( RoleID == 3 ) &amp;&amp; ( S )". A null set throws when SetFilter is read.
        /// </summary>
        public SortToken GetRepoQuery(QueryExpresion qexpr, UsersInRoleSet set)
        {
            // A null expression is replaced by a fresh instance. A non-null one is changed in
            // place, so the caller's empty OrderTks gain the default RoleID, UserID order.
            if (qexpr == null)
                qexpr = new QueryExpresion() { OrderTks = new List<QToken>() };
            if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0)
            {
                if (qexpr.OrderTks == null)
                    qexpr.OrderTks = new List<QToken>();
                qexpr.OrderTks.Add(new QToken() { TkName = "RoleID" });
                qexpr.OrderTks.Add(new QToken() { TkName = "UserID" });
            }
            SortToken qptr;
            // Only the out value is kept. qptr is the lead token of the chain, not the final node
            // that BuildSorter returns.
            BuildSorter(qexpr.OrderTks, out qptr);
            IExpressionNode PredLambda = new UsersInRoleFilter();
            string filterString = "";
            if (qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
            {
                foreach (QToken tk in qexpr.FilterTks)
                    filterString += (filterString == "" ? "" : " ") + tk.TkName;
            }
            if (!string.IsNullOrEmpty(set.SetFilter))
            {
                if (string.IsNullOrEmpty(filterString))
                    filterString = set.SetFilter;
                else
                    filterString = "( " + filterString + " ) && ( " + set.SetFilter + " )";
            }
            if (filterString != "")
            {
                // ParseBlock fills PredLambda. Any result other than that same root node counts as
                // a failed parse, and the provider is initialised only after this check.
                IExpressionNode expr = qptr.Provider.ParseBlock(PredLambda, filterString);
                if (expr != PredLambda)
                    throw new Exception("filter expression error");
                (qptr.Provider as QueryProvider).InitQuery(PredLambda);
            }
            return qptr;
        }

        /// <summary>
        /// Uses the same order defaulting and filter parsing as GetRepoQuery, without a set filter,
        /// and returns the provider's EntityFilter delegate. With no filter tokens it returns null,
        /// not an always-true predicate.
        /// </summary>
        public static Func<IDbEntity, bool> ParseRepoFilter(QueryExpresion qexpr)
        {
            if (qexpr == null)
                qexpr = new QueryExpresion() { OrderTks = new List<QToken>() };
            if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0)
            {
                if (qexpr.OrderTks == null)
                    qexpr.OrderTks = new List<QToken>();
                qexpr.OrderTks.Add(new QToken() { TkName = "RoleID" });
                qexpr.OrderTks.Add(new QToken() { TkName = "UserID" });
            }
            SortToken qptr;
            BuildSorter(qexpr.OrderTks, out qptr);
            IExpressionNode PredLambda = new UsersInRoleFilter();
            string filterString = "";
            if (qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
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
        /// Creates new top-level sort tokens on every call, so one caller's changes to them do not
        /// reach another caller. The result holds the RoleID and UserID tokens numbered 1 and 3,
        /// RoleRef numbered 4 and UserRef numbered 5. CurrentTable, numbered 6, is added only when
        /// BackTracking is true. Tokens 0 and 2 exist only in _opts, which the reference and
        /// current-table providers receive.
        /// </summary>
        public static List<SortToken> GetSortOptions(bool BackTracking = false)
        {
            List<SortToken> opts = new List<SortToken>();
            List<SortToken> _opts = new List<SortToken>();
            SortToken opt;
            opt = new SortToken(new QueryFromRoleID(new string[] { "UserID" }), new RoleIDSort(false, false, false), 0);
            _opts.Add(opt);
            opt = new SortToken(new QueryFromRoleID(new string[] { "UserID" }), new RoleIDSort(false, false, false), 1);
            opts.Add(opt);
            _opts.Add(opt);
            opt = new SortToken(new QueryFromUserID(new string[] { "RoleID" }), new UserIDSort(false, false, false), 2);
            _opts.Add(opt);
            opt = new SortToken(new QueryFromUserID(new string[] { "RoleID" }), new UserIDSort(false, false, false), 3);
            opts.Add(opt);
            _opts.Add(opt);
            // Each ToArray call gives its provider a separate array holding the same four column
            // tokens.
            opts.Add(new SortToken(new QueryFromRoleRef(_opts.ToArray()), new RoleRefSort(false, false, false), 4));
            opts.Add(new SortToken(new QueryFromUserRef(_opts.ToArray()), new UserRefSort(false, false, false), 5));
            if (BackTracking)
                opts.Add(new SortToken(new CurrentTableQueryProvider(_opts.ToArray()), new CurrTableSort(), 6));

            return opts;
        }

        /// <summary>
        /// Removes comma tokens in place: j counts the original items, while i only moves past the
        /// ones kept. For RoleID , desc the comma at index 1 is removed and i stays at 1, so desc
        /// is checked next at that index. A null TkName throws.
        /// </summary>
        private static void trimOrderExpr(List<QToken> l)
        {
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
        /// Walks the order tokens from the top-level options down through each node's ThenBys. The
        /// first token must name a top-level option. Each later token either sets the current
        /// node's direction (asc or desc, in any case) or moves to a child of that name; anything
        /// else throws sort syntax error. IsDir tells whether the last token was a direction.
        /// Example: RoleID desc UserID gives lead RoleID set to Directions[1] and returns the
        /// UserID child. An empty list returns null with a null lead.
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
                    // SingleOrDefault also throws if two options share a name.
                    node = defaultSorters.Where(d => d.Name == sorters[i].TkName).SingleOrDefault();
                    if (node == null)
                        throw new Exception("sort syntax error");
                    lead = node;
                }
                else
                {
                    // A direction token applies to whichever node is current, so a second
                    // direction in a row overwrites the first.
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

            // Only the final node of the chain is flagged as selected.
            if (node != null)
                node.IsNodeSelected = true;

            return node;
        }

        /// <summary>
        /// Suggests what may follow the current order tokens. After no tokens, after a direction or
        /// after an entity reference, it lists the next nodes by name. After a bare column it
        /// offers only asc and desc. CanBeClosed is set only in the listing branch and only when a
        /// lead exists; CurrentExpr then carries the lead's SortExprCode.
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

            TokenOptions toks = new TokenOptions() { Hint = "", CanBeClosed = false, Options = new List<QToken>() };

            if (node == null || IsDir || node.IsEntityAccess)
            {
                foreach (SortToken o in options)
                {
                    // Below an entity reference the current-table back link is left out. Elsewhere
                    // it is listed with the label this.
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
                if (lead != null)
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
        /// Suggests the next filter tokens for the partly typed text tkstr. The filter tokens so
        /// far are parsed against a fresh root, then MatchOps supplies the candidates and a hint. A
        /// null parse or a failed match throws syntax error. FilterTks must not be null, because
        /// the foreach reads it directly.
        /// </summary>
        public static TokenOptions NextFilters(QueryExpresion qexpr, string tkstr)
        {
            SortToken qptr;
            if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0) qexpr.OrderTks = new List<QToken> { new QToken { TkName = "RoleID" }, new QToken { TkName = "UserID" } };
            BuildSorter(qexpr.OrderTks, out qptr);
            UsersInRoleFilter PredLambda = new UsersInRoleFilter();
            string filterString = "";
            QToken lastTk = null;
            foreach (QToken tk in qexpr.FilterTks)
            {
                filterString += (filterString == "" ? "" : " ") + tk.TkName;
                lastTk = tk;
            }
            IExpressionNode expr = qptr.Provider.ParseBlock(PredLambda, filterString);
            List<TextToken> _opts;
            string hint;
            // TrimStart with an empty char array trims leading white space.
            if (expr == null || !expr.MatchOps(0, tkstr.TrimStart(new char[] { }), out _opts, out hint))
                throw new Exception("syntax error");
            // The filter can be closed only when parsing ended on the root itself and that root
            // reports IsCompleted.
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
            // When there are no candidates, QuoteVal tells the caller whether the hint asks for a
            // string value.
            if (toks.Options.Count == 0)
            {
                toks.QuoteVal = hint == StringResources.StrValHint;
            }
            else if (expr is FilterExpr)
            {
                // After any token except an opening parenthesis, a ) is offered if the parse node
                // or one of its ancestors is a group. The loop stops at the first group, so at
                // most one ) is added.
                if (lastTk != null && lastTk.TkName != "(")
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

        /// <summary>
        /// Storage operations left to a derived class. Entities are keyed by an int RoleID together
        /// with a string UserID, and each queryptr argument is a SortToken such as the one
        /// GetRepoQuery returns.
        /// </summary>
        abstract public string NextJoin(string membname, string psetid);

        abstract public bool RepoDoesExist(CallContext cntx);

        abstract public UsersInRoleUpdateResult RepoAddOrUpdate(CallContext cntx, UsersInRole entity);

        abstract public void RepoRemove(CallContext cntx, UsersInRole entity);

        abstract public UsersInRole RepoLookupByKey(CallContext cntx, int _RoleID, string _UserID);

        abstract public UsersInRole RepoLoadEntityGraphRecurs(CallContext cntx, int _RoleID, string _UserID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);

        abstract public List<UsersInRole> RepoLookupByNature(CallContext cntx, int _RoleID, string _UserID);

        abstract public Role LoadUpperRoleRef(CallContext cntx, UsersInRole entity);

        abstract public User LoadUpperUserRef(CallContext cntx, UsersInRole entity);

        abstract public long RepoQueryItemCount(CallContext cntx, SortToken queryptr);

        abstract public IEnumerable<UsersInRole> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null);

        abstract public IEnumerable<UsersInRole> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null);

        abstract public long RepoConstraintQueryCount(CallContext cntx, UsersInRoleSetConstraints constraints, SortToken queryptr);

        abstract public ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, UsersInRoleSetConstraints[] cnstSets, SortToken queryptr);

        abstract public IEnumerable<UsersInRole> RepoConstraintQuery(CallContext cntx, UsersInRoleSetConstraints constraints, SortToken queryptr, int? maxcount = null);

        abstract public IEnumerable<UsersInRole> RepoConstraintQueryAll(CallContext cntx, UsersInRoleSetConstraints constraints, SortToken queryptr, int? maxcount = null);

        abstract public UsersInRolePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, UsersInRole prevlast, int? maxblocks = null);

        abstract public IEnumerable<UsersInRole> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, UsersInRole prevlast);

        #endregion
    }
}
