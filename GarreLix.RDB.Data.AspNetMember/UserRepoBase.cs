/*
 * Declares the abstract data-access contract for User entities and the static helpers that turn a
 * QueryExpresion of order and filter tokens into a ready SortToken chain. GetSortOptions builds a
 * fresh list of sort tokens, one per User field. _buildSorter walks the order tokens through that
 * list and each token's ThenBys. GetRepoQuery and ParseRepoFilter join the filter tokens into one
 * string, parse it with the lead token's provider into a UserFilter, and load the result into that
 * provider. NextSorters and NextFilters run the same steps on partial input and return the tokens
 * that may come next. The nested QueryProvider builds predicates relative to a previous item and
 * caches them, compiled, in SeqFilters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using RepoDb = GarreLix.RDB.Data.AspNetMember;

namespace GarreLix.RDB.Data.AspNetMember
{
	public abstract partial class UserRepoBase : IJointSet
	{
		/// <summary>
		/// Backing field for RDBContext; the property does no checking and only stores what it is
		/// given.
		/// </summary>
		private AspNetMemberRepoBase _RDBContext;
        public AspNetMemberRepoBase RDBContext { get { return _RDBContext; } set { _RDBContext = value; } }

		public abstract string NextJoin(string membname, string psetid);

		public abstract bool RepoDoesExist(CallContext cntx);

		public abstract UserUpdateResult RepoAddOrUpdate(CallContext cntx, RepoDb.User entity);

		public abstract void RepoRemove(CallContext cntx, RepoDb.User entity);

		public abstract RepoDb.User RepoLookupByKey(CallContext cntx, String _ID);

		public abstract RepoDb.User RepoLoadEntityGraphRecurs(CallContext cntx, String _ID, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);

		public abstract List<RepoDb.User> RepoLookupByNature(CallContext cntx, String _Username);

		public abstract IEnumerable<RepoDb.UserAppMember> RepoQueryLowerUserAppMembers(CallContext cntx, RepoDb.User entity, SortToken queryptr);

		public abstract IEnumerable<RepoDb.UserAppMember> RepoQueryAllLowerUserAppMembers(CallContext cntx, RepoDb.User entity, SortToken queryptr);

		public abstract IEnumerable<RepoDb.UserProfile> RepoQueryLowerUserProfiles(CallContext cntx, RepoDb.User entity, SortToken queryptr);

		public abstract IEnumerable<RepoDb.UserProfile> RepoQueryAllLowerUserProfiles(CallContext cntx, RepoDb.User entity, SortToken queryptr);

		public abstract IEnumerable<RepoDb.UsersInRole> RepoQueryLowerUsersInRoles(CallContext cntx, RepoDb.User entity, SortToken queryptr);

		public abstract IEnumerable<RepoDb.UsersInRole> RepoQueryAllLowerUsersInRoles(CallContext cntx, RepoDb.User entity, SortToken queryptr);

		public abstract long RepoQueryItemCount(CallContext cntx, SortToken queryptr);

		public abstract IEnumerable<RepoDb.User> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount=null);

		public abstract IEnumerable<RepoDb.User> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount=null);

		public abstract UserPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, RepoDb.User prevlast, int? maxblocks=null);

		public abstract IEnumerable<RepoDb.User> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, RepoDb.User prevlast);

        /// <summary>
        /// Returns the lead sort token for a query. Its provider has been given the parsed filter
        /// whenever there is any filter text. set must not be null, because set.SetFilter is always
        /// read. If qexpr is null, only the set filter applies and the sort is the ID entry.
        /// </summary>
        public SortToken GetRepoQuery(QueryExpresion qexpr, UserSet set)
        {
            SortToken lead;
            if (qexpr == null)
            {
                List<SortToken> sortoptions = GetSortOptions();
                // With no expression, a fresh option list is built and its ID entry becomes the
                // lead, keeping the direction the SortToken constructor gave it.
                lead = sortoptions.Where(d => d.Name == "ID").SingleOrDefault();
            }
            else
            {
                // A missing or empty order list falls back to ID so every query still has a sort
                // chain. This adds the token to the caller's own list.
                if (qexpr.OrderTks == null) qexpr.OrderTks = new List<QToken>();
                if (qexpr.OrderTks.Count == 0) qexpr.OrderTks.Add(new QToken() { TkName = "ID" });
                // Only the out lead is kept; the returned tail of the chain is not needed here. An
                // order token that names no known sort throws "sort syntax error".
                BuildSorter(qexpr.OrderTks, out lead);
            }

            UserFilter parser = new UserFilter();
            string filterstr = "";
            // Filter tokens are joined with single spaces, so tokens Status, ==, 1 become "Status
            // == 1".
            if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
            {
                foreach (QToken token in qexpr.FilterTks)
                    filterstr = filterstr + (filterstr == "" ? "" : " ") + token.TkName;
            }
            // A set-level filter is ANDed onto the user's filter with both sides in parentheses:
            // user "A" and set "B" give "( A ) && ( B )". Without a user filter, the set filter is
            // used alone.
            if (!string.IsNullOrEmpty(set.SetFilter))
            {
                if (string.IsNullOrEmpty(filterstr)) filterstr = set.SetFilter;
                else filterstr = "( " + filterstr + " ) && ( " + set.SetFilter + " )";
            }
            if (filterstr != "")
            {
                // The code treats any result other than the same parser object, null included, as
                // a failed parse and throws.
                IExpressionNode node = lead.Provider.ParseBlock(parser, filterstr);
                if (node != parser) throw new Exception("filter expression error");
                (lead.Provider as UserRepoBase.QueryProvider).InitQuery(parser);
            }
            // When the filter string is empty, InitQuery is not called and the lead's provider
            // keeps whatever filter state its constructor gave it.
            return lead;
        }

        /// <summary>
        /// Runs the same sort and filter resolution as GetRepoQuery without a UserSet, so no set
        /// filter is ANDed in. Returns the provider's EntityFilter delegate, or null when there are
        /// no filter tokens. Like GetRepoQuery, it adds an ID order token to qexpr when the order
        /// list is empty.
        /// </summary>
        public static Func<IDbEntity, bool> ParseRepoFilter(QueryExpresion qexpr)
        {
            SortToken lead;
            if (qexpr == null)
            {
                List<SortToken> sortoptions = GetSortOptions();
                lead = sortoptions.Where(d => d.Name == "ID").SingleOrDefault();
            }
            else
            {
                if (qexpr.OrderTks == null) qexpr.OrderTks = new List<QToken>();
                if (qexpr.OrderTks.Count == 0) qexpr.OrderTks.Add(new QToken() { TkName = "ID" });
                BuildSorter(qexpr.OrderTks, out lead);
            }

            UserFilter parser = new UserFilter();
            string filterstr = "";
            if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
            {
                foreach (QToken token in qexpr.FilterTks)
                    filterstr = filterstr + (filterstr == "" ? "" : " ") + token.TkName;
            }
            if (filterstr != "")
            {
                IExpressionNode node = lead.Provider.ParseBlock(parser, filterstr);
                if (node != parser) throw new Exception("filter expression error");
                (lead.Provider as UserRepoBase.QueryProvider).InitQuery(parser);
                // EntityFilter is read only after InitQuery has loaded the parsed filter into the
                // same provider instance.
                return (lead.Provider as UserRepoBase.QueryProvider).EntityFilter;
            }
            else return null;
        }

        /// <summary>
        /// Builds new SortToken objects on every call. Callers can therefore set CurrDir and
        /// IsNodeSelected without affecting other calls. The returned list holds the sorts numbered
        /// 1 to 21, plus 22 when BackTracking is set. The field sorts pass {"ID"} as their provider
        /// key list, while the ID sorts pass an empty one.
        /// </summary>
        public static List<SortToken> GetSortOptions(bool BackTracking = false)
        {
            List<SortToken> InstNextSorters = new List<SortToken>();
            List<SortToken> CurrentSorters = new List<SortToken>();

            SortToken sorter;
            // The ID token numbered 0 goes only into CurrentSorters. The one numbered 1 goes into
            // both lists, so the first returned entry is the ID sort numbered 1.
            sorter = new SortToken(new UserRepoBase.QueryFromID(new string[0]), new UserRepoBase.IDSort(), 0);
            CurrentSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromID(new string[0]), new UserRepoBase.IDSort(), 1);
            InstNextSorters.Add(sorter);
            CurrentSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromUsername(new string[] { "ID" }), new UserRepoBase.UsernameSort(), 2);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromPassword(new string[] { "ID" }), new UserRepoBase.PasswordSort(), 3);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromPasswordFormat(new string[] { "ID" }), new UserRepoBase.PasswordFormatSort(), 4);
            InstNextSorters.Add(sorter);
            // Each sort built with flag arguments is for a field that
            // QueryProvider.GetEntityProperty checks for null. Those with one flag and those with
            // two are defined by their sort classes.
            sorter = new SortToken(new UserRepoBase.QueryFromPasswordQuestion(new string[] { "ID" }), new UserRepoBase.PasswordQuestionSort(true), 5);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromPasswordAnswer(new string[] { "ID" }), new UserRepoBase.PasswordAnswerSort(true), 6);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromFirstName(new string[] { "ID" }), new UserRepoBase.FirstNameSort(true), 7);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromLastName(new string[] { "ID" }), new UserRepoBase.LastNameSort(true), 8);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromCreateOn(new string[] { "ID" }), new UserRepoBase.CreateOnSort(), 9);
            InstNextSorters.Add(sorter);
            // IsAnonymous and IsApproved are the only sorts that pass a fourth argument, true, to
            // SortToken.
            sorter = new SortToken(new UserRepoBase.QueryFromIsAnonymous(new string[] { "ID" }), new UserRepoBase.IsAnonymousSort(), 10, true);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromIsApproved(new string[] { "ID" }), new UserRepoBase.IsApprovedSort(), 11, true);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromPasswordSalt(new string[] { "ID" }), new UserRepoBase.PasswordSaltSort(), 12);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromStatus(new string[] { "ID" }), new UserRepoBase.StatusSort(), 13);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromEmail(new string[] { "ID" }), new UserRepoBase.EmailSort(true), 14);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromTimeZone(new string[] { "ID" }), new UserRepoBase.TimeZoneSort(true, true), 15);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromFailedPasswordAnswerAttemptCount(new string[] { "ID" }), new UserRepoBase.FailedPasswordAnswerAttemptCountSort(true, true), 16);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromFailedPasswordAnswerAttemptWindowStart(new string[] { "ID" }), new UserRepoBase.FailedPasswordAnswerAttemptWindowStartSort(true, true), 17);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromFailedPasswordAttemptCount(new string[] { "ID" }), new UserRepoBase.FailedPasswordAttemptCountSort(true, true), 18);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromFailedPasswordAttemptWindowStart(new string[] { "ID" }), new UserRepoBase.FailedPasswordAttemptWindowStartSort(true, true), 19);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromLastLoginDate(new string[] { "ID" }), new UserRepoBase.LastLoginDateSort(true, true), 20);
            InstNextSorters.Add(sorter);
            sorter = new SortToken(new UserRepoBase.QueryFromLastPasswordChangedDate(new string[] { "ID" }), new UserRepoBase.LastPasswordChangedDateSort(true, true), 21);
            InstNextSorters.Add(sorter);

            // The backtracking entry wraps both ID tokens in a CurrentTableQueryProvider and uses
            // a CurrTableSort node; NextSorters shows such nodes as "this".
            if (BackTracking)
                InstNextSorters.Add(new SortToken(new UserRepoBase.CurrentTableQueryProvider(CurrentSorters.ToArray()), new UserRepoBase.CurrTableSort(), 22));

            return InstNextSorters;
        }

        /// <summary>
        /// Removes comma tokens in place, ignoring surrounding spaces. dst only advances past kept
        /// tokens because RemoveAt shifts later items down, and the loop runs once per original
        /// token. [Username, ",", ID] becomes [Username, ID].
        /// </summary>
        private static void trimOrderExpr(List<QToken> l)
        {
            int len = l.Count;
            for (int i = 0, dst = 0; i < len; i++)
            {
                if (l[dst].TkName.Trim() == ",") 
                    l.RemoveAt(dst);
                else 
                    dst++;
            }
        }

        /// <summary>
        /// Returns the last token in the chain and gives the first one through lead; the flag
        /// saying whether the last token was a direction is dropped.
        /// </summary>
        public static SortToken BuildSorter(List<QToken> sorters, out SortToken lead)
        {
            bool IsDir;
            return _buildSorter(sorters, out IsDir, out lead);
        }

        /// <summary>
        /// The first token must name a root sort option. Each later token is either asc or desc, in
        /// any case, which sets CurrDir on the current sort, or a name looked up in the current
        /// sort's ThenBys. For [Username, desc, ID], lead is the Username sort with CurrDir set to
        /// Directions[1], the result is its ThenBys entry named ID, and IsDir ends false. An empty
        /// list returns null with lead null. The caller's list loses its comma tokens.
        /// </summary>
        public static SortToken _buildSorter(List<QToken> sorters, out bool IsDir, out SortToken lead)
        {
            lead = null;
            SortToken sort = null;
            List<SortToken> sorters0 = null;

            trimOrderExpr(sorters);
            int i = 0;
            IsDir = false;
            while (i < sorters.Count)
            {
                if (i == 0)
                {
                    // Fresh options are taken for each call, so the CurrDir and IsNodeSelected set
                    // below only touch this chain.
                    sorters0 = GetSortOptions();
                    sort = sorters0.Where(avs => avs.Name == sorters[i].TkName).SingleOrDefault();
                    if (sort == null) throw new Exception("sort syntax error");
                    lead = sort;
                }
                else
                {
                    if (sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
                    {
                        sort.CurrDir = sorters[i].TkName.ToLower() == "asc" ? sort.Directions[0] : sort.Directions[1];
                        IsDir = true;
                    }
                    else
                    {
                        // A direction token does not move sort, so asc followed by a name looks
                        // the name up in the ThenBys of the same sort.
                        sort = sort.ThenBys.Where(avt => avt.Name == sorters[i].TkName).SingleOrDefault();
                        if (sort == null) throw new Exception("sort syntax error");
                        IsDir = false;
                    }
                }
                i++;
            }
            // Only the final node of the chain is marked as selected.
            if (sort != null) 
                sort.IsNodeSelected = true;
            return sort;
        }

        /// <summary>
        /// Lists what may follow the order tokens typed so far. With no tokens, it offers root sort
        /// names. After a direction or an entity-access sort, it offers the current sort's ThenBys.
        /// Directly after a field name, it offers only asc and desc.
        /// </summary>
        public static TokenOptions NextSorters(List<QToken> sorters)
        {
            SortToken curr;
            SortToken lead;
            bool IsDir;
            curr = _buildSorter(sorters, out IsDir, out lead);

            bool IsEntityAccess = false;
            IEnumerable<SortToken> sortoptions;
            if (curr == null)
                sortoptions = GetSortOptions();
            else
            {
                sortoptions = curr.ThenBys;
                IsEntityAccess = curr.IsEntityAccess;
            }

            List<QToken> q = new List<QToken>();
            TokenOptions result = new TokenOptions();
            result.Hint = "";
            result.CanBeClosed = false;
            result.Options = new List<QToken>();
            // The flag tested here and IsEntityAccess both come from curr.IsEntityAccess, so they
            // always agree when curr is not null.
            if (curr == null || IsDir || curr.IsEntityAccess)
            {
                foreach (SortToken sortops in sortoptions)
                {
                    // Beneath an entity-access sort, the backtracking "this" entry is not offered.
                    if (IsEntityAccess &&
                        sortops.Node is CurrTableSortBase) continue;

                    QToken option = new QToken();
                    option.TkName = sortops.Name;
                    if (sortops.Node is CurrTableSortBase)
                        option.DisplayAs = "this";
                    else
                        option.DisplayAs = sortops.DisplayLabel;
                    option.IsEntityAccess = sortops.IsEntityAccess;
                    result.Options.Add(option);
                }
                // CanBeClosed is set only in this branch. Right after a field name with no
                // direction, the expression cannot be closed until asc or desc is picked.
                if (lead != null)
                {
                    result.CurrentExpr = lead.SortExprCode;
                    result.CanBeClosed = true;
                }
            }
            else
            {
                // Direction options are marked IsExternal and carry their display text from the
                // resources.
                QToken option = new QToken();
                option.TkName = "asc";
                option.DisplayAs = Resources.StringResources.Ascending;
                option.IsExternal = true;
                result.Options.Add(option);

                option = new QToken();
                option.TkName = "desc";
                option.DisplayAs = Resources.StringResources.Descending;
                option.IsExternal = true;
                result.Options.Add(option);
            }
            return result;
        }

        /// <summary>
        /// Suggests the next filter tokens for the expression typed so far plus the partial text
        /// tkstr. qexpr, its FilterTks and tkstr must not be null, because each is used directly.
        /// Unlike GetRepoQuery, it parses the joined string even when that string is empty.
        /// </summary>
        public static TokenOptions NextFilters(QueryExpresion qexpr, String tkstr)
        {
            SortToken lead;

            if (qexpr.OrderTks == null) qexpr.OrderTks = new List<QToken>();
            if (qexpr.OrderTks.Count == 0) qexpr.OrderTks.Add(new QToken() { TkName = "ID" });
            BuildSorter(qexpr.OrderTks, out lead);

            UserFilter target = new UserFilter();
            string filterstr = "";
            QToken filterLast = null;
            foreach (QToken token in qexpr.FilterTks)
            {
                filterstr = filterstr + (filterstr == "" ? "" : " ") + token.TkName;
                filterLast = token;
            }
            List<TextToken> expects;
            string hint;
            IExpressionNode result = lead.Provider.ParseBlock(target, filterstr);
            // MatchOps runs from position 0 against tkstr with leading spaces removed, and fills
            // in the expected tokens and a hint. A null parse or a failed match throws "syntax
            // error".
            if (result == null || !result.MatchOps(0, tkstr.TrimStart(), out expects, out hint)) throw new Exception("syntax error");

            TokenOptions output = new TokenOptions();
            output.Hint = hint;
            // The filter can be closed only when parsing ended on the root UserFilter itself and
            // that node reports IsCompleted.
            output.CanBeClosed = (result == target && result is FilterExpr && (result as FilterExpr).IsCompleted);
            if (output.CanBeClosed && qexpr.FilterTks.Count > 0)
            {
                UserRepoBase.QueryProvider root = (lead.Provider as UserRepoBase.QueryProvider);
                // The completed filter is loaded into the lead's provider, and its FilterExprCode
                // is returned as the current expression text. This happens only when at least one
                // filter token exists.
                root.InitQuery(result, true);
                output.CurrentExpr = root.FilterExprCode;
            }

            output.Options = new List<QToken>();
            foreach (TextToken t in expects)
            {
                // Each expected token becomes an option whose TkType is the name of its TextToken
                // kind.
                QToken option = new QToken() { TkType = t.TokenType.ToString(), TkName = t.Token_, DisplayAs = t.Token_ };
                output.Options.Add(option);
            }
            // When no tokens are expected, a free value is due; it is quoted when the hint is the
            // resource's string-value hint.
            if (output.Options.Count == 0)
                output.QuoteVal = hint == RepoDb.Resources.StringResources.StrValHint;
            else if (result is FilterExpr)
            {
                // A closing ")" is never offered right after "(", so an empty group cannot be
                // closed. Otherwise the Parent_ chain is walked up from the parse result, and one
                // ")" is added if any enclosing FilterExpr is a group.
                if (filterLast != null && filterLast.TkName != "(")
                {
                    IExpressionNode n;
                    for (n = result; n != null; n = n.Parent_)
	                {
                        if (n is FilterExpr && (n as FilterExpr).IsGroup)
                        {
                            output.Options.Add(new QToken() { TkType = TextToken.Kind.EndGroup.ToString(), TkName = ")", DisplayAs = ")" });
                            break;
                        }
		            }
                }
            }
            return output;
        }

		protected UserRepoBase()
		{
		}

		#region QueryGenerator
		/// <summary>
		/// Both set type ids return "UserSetDS", so a User query names its own set type as its
		/// parent.
		/// </summary>
		public abstract class QueryProviderBase : QueryGenerator
		{
			public override string SetTypeID {
				get {
					return "UserSetDS";
				}
			}

			public override string ParentSetTypeID {
				get {
					return "UserSetDS";
				}
			}

			protected QueryProviderBase()
			{
			}
		}

		/// <summary>
		/// Provider behind the backtracking "this" sort. It has no filter parser, since
		/// CreateParser returns null. It holds the ID sort tokens given to its constructor.
		/// </summary>
		public class CurrentTableQueryProvider : QueryGenerator
		{
			public override string SetTypeID {
				get {
					return "UserSetDS";
				}
			}

			public override string ParentSetTypeID {
				get {
					return "UserSetDS";
				}
			}

			public override IExpressionNode CreateParser()
			{
				return null;
			}

			SortToken[] _keys = null;
			public CurrentTableQueryProvider (SortToken[] keys)
			{
				_keys = keys;
			}

			/// <summary>
			/// The copy shares the same _keys array and carries over p.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
				return new CurrentTableQueryProvider (_keys) { p = this.p };
			}

			/// <summary>
			/// A lookup by name always succeeds with an empty string marked as an expression and
			/// counts one step.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, Object item, String Name, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				suc = true;
				expr = true;
				steps += 1;
				return "";
			}

			/// <summary>
			/// A lookup by node counts one step for this hop, then hands the work to the provider
			/// of the node's CurrThenBy, which adds its own steps.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, Object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				steps += 1;
				return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, ref steps, ref term, out expr, out suc);
			}

			public override string GetEntityProperty(CallContext cntx, Object item, SortToken Node, Boolean Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				steps += 1;
				return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, Prefix, ref steps, ref term, out expr, out suc);
			}
		}

		public abstract partial class QueryProvider : QueryProviderBase
		{
			/// <summary>
			/// Backing field for Source; it holds whatever sequence is assigned, unchecked.
			/// </summary>
			IEnumerable<RepoDb.User> vn;
			public IEnumerable<RepoDb.User> Source
			{
				get { return vn; }
				set { vn = value; }
			}

			/// <summary>
			/// lastItem is the item the generated query is built relative to; suc reports whether
			/// the query could be built.
			/// </summary>
			public abstract IEnumerable<RepoDb.User> GenQuery(CallContext cntx, RepoDb.User lastItem, out bool suc);

			public bool IsMainList
			{
				get { return true; }
			}

            public QueryProvider() : base() { }

            /// <summary>
            /// Uses the same UserFilter parser type as the static helpers, so filter text parses
            /// the same way for both.
            /// </summary>
            public override IExpressionNode CreateParser()
            {
                return new UserFilter();
            }

			protected String[] _keys = null;
			protected SortToken[] _skeys = null;
			protected ParameterExpression curr_lambda_para = null;
            protected IExpressionNode LocalFilterExpr = null;
            public IExpressionNode CurrFilterExpr = null;
            public IExpressionNode BuildinFilterExpr = null;
			/// <summary>
			/// The filter is kept both as an expression tree and as a compiled delegate, the same
			/// pair GenSeqPredicates returns.
			/// </summary>
			protected Expression<Func<RepoDb.User, bool>> _currFilter = null;
			protected Func<RepoDb.User, bool> _currFilter0 = null;
			/// <summary>
			/// NextFilters reads FilterExprCode after InitQuery to show the current filter text.
			/// </summary>
			public string FilterExprCode = "";

			/// <summary>
			/// With no lastItem, returns null with suc true and both predicates null. Otherwise,
			/// GetSeqFilterExpression builds predicate text for Keys; if that fails, the method
			/// returns null with suc false. The cache key joins lastItem.ID with that text: ID "u1"
			/// and text X give "u1_(X)". Returns the parser the predicate came from.
			/// </summary>
			protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, RepoDb.User lastItem, String[] Keys, ParameterExpression d, out Expression<Func<RepoDb.User, bool>> pred, out Func<RepoDb.User, bool> pred0, out bool suc)
			{
				suc = true;
				pred = null;
				pred0 = null;
				IExpressionNode parser = null;
				if (lastItem != null)
				{
					String seqexpr = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);
					if (!suc) return null;
					string seqid = lastItem.ID + "_(" + seqexpr + ")";
					ArrayList seq = null;
					// A cached entry is reused only if it was built with the same parameter
					// expression and the same lastItem instance. A lambda bound to another parameter
					// cannot be combined with the caller's tree, and one built on another instance
					// compares with that instance's values, so it is rebuilt and the slots are
					// overwritten.
					lock (SeqFilters)
					if (!SeqFilters.TryGetValue(seqid, out seq) || (seq[2] as ParameterExpression) != d || seq[4] != lastItem) {
						// A new parser is made for every rebuild because it is stored in the cache
						// entry and handed to the caller.
						parser = CreateParser ();
						IExpressionNode result = ParseBlock (parser, seqexpr);
						if (result != null && result == parser) {
							// lastItem is put into the tree as a constant, so the predicate
							// compares each row with that exact instance.
							ConstantExpression c = Expression.Constant (lastItem);
							string expr;
							Expression body = result.Output (d, c, false, out expr);
							pred = Expression.Lambda<Func<RepoDb.User, bool>> (body, new ParameterExpression[] { d });
							// The lambda is compiled once per cache build; later hits reuse the
							// delegate from slot 1.
							pred0 = pred.Compile ();
							if (seq == null) {
								// Slot order is fixed and read back by index below: 0 expression,
								// 1 compiled delegate, 2 parameter, 3 parser, 4 lastItem.
								seq = new ArrayList ();
								seq.Add (pred);
								seq.Add (pred0);
								seq.Add (d);
								seq.Add (parser);
								seq.Add (lastItem);
								SeqFilters.Add (seqid, seq);
							} else {
								seq [0] = pred;
								seq [1] = pred0;
								seq [2] = d;
								seq [3] = parser;
								seq [4] = lastItem;
							}
						} else {
							// On a failed parse, the method returns with suc false and null
							// predicates, and any existing cache entry for this key stays as it
							// was.
							suc = false;
							parser = null;
						}
					} else {
						// On a cache hit, the stored expression, delegate and parser are returned
						// unchanged.
						pred = seq [0] as Expression<Func<RepoDb.User, bool>>;
						pred0 = seq [1] as Func<RepoDb.User, bool>;
						parser = seq [3] as IExpressionNode;
					}
					return parser;
				}
				else
					return null;
			}

			/// <summary>
			/// Maps a field name to the text a filter expression uses for that field of item. Every
			/// known name sets term to true. Most fields return "lastItem." plus Path plus the
			/// field name, with expr true. A nullable field whose value is null returns "null" with
			/// expr false. An unknown name sets suc to false and returns "".
			/// </summary>
			public override String GetEntityProperty(CallContext cntx, Object item, String Name, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				expr = true;
				suc = true;
				RepoDb.User entity;
				// entity is read only for null checks and date values; the other fields are turned
				// into member paths without looking at their values.
				entity = GetItem(item, false);
				switch (Name)
				{
				 case "ID":
					term = true;
					return "lastItem." + Path + "ID";
				 case "Username":
					term = true;
					   return "lastItem." + Path + "Username";
				 case "Password":
					term = true;
					   return "lastItem." + Path + "Password";
				 case "PasswordFormat":
					term = true;
					   return "lastItem." + Path + "PasswordFormat";
				 case "PasswordQuestion":
					term = true;
					   if (entity.PasswordQuestion == null) { expr = false; return "null"; }
					   return "lastItem." + Path +"PasswordQuestion";
				 case "PasswordAnswer":
					term = true;
					   if (entity.PasswordAnswer == null) { expr = false; return "null"; }
					   return "lastItem." + Path + "PasswordAnswer";
				 case "FirstName":
					term = true;
					   if (entity.FirstName == null) { expr = false; return "null"; }
					   return "lastItem." + Path + "FirstName";
				 case "LastName":
					term = true;
					   if (entity.LastName == null) { expr = false; return "null"; }
					   return "lastItem." + Path + "LastName";
				 // Date fields are written as literals in the form yyyy-MM-dd HH:mm:ss.fff, using
				 // the invariant culture, with " Utc" appended. expr is false because the text is
				 // a value, not a path. CreateOn has no null check.
				 case "CreateOn":
					expr = false;
					term = true;
					return entity.CreateOn.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
				 case "IsAnonymous":
					term = true;
					   return "lastItem." + Path + "IsAnonymous";
				 case "IsApproved":
					term = true;
					   return "lastItem." + Path + "IsApproved";
				 case "PasswordSalt":
					term = true;
					   return "lastItem." + Path + "PasswordSalt";
				 case "Status":
					term = true;
					   return "lastItem." + Path + "Status";
				 case "Email":
					term = true;
					   if (entity.Email == null) { expr = false; return "null"; }
					   return "lastItem." + Path + "Email";
				 case "TimeZone":
					term = true;
					   if (entity.TimeZone == null) { expr = false; return "null"; }
					   return "lastItem." + Path + "TimeZone";
				 case "FailedPasswordAnswerAttemptCount":
					term = true;
					   if (entity.FailedPasswordAnswerAttemptCount == null) { expr = false; return "null"; }
					   return "lastItem." + Path + "FailedPasswordAnswerAttemptCount";
				 case "FailedPasswordAnswerAttemptWindowStart":
					// expr is cleared before the null check, so both the "null" result and the
					// date literal are reported as non-expressions.
					expr = false;
					term = true;
					   if (entity.FailedPasswordAnswerAttemptWindowStart == null) { expr = false; return "null"; }
					   return entity.FailedPasswordAnswerAttemptWindowStart.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
				 case "FailedPasswordAttemptCount":
					term = true;
					   if (entity.FailedPasswordAttemptCount == null) { expr = false; return "null"; }
					   return "lastItem." + Path + "FailedPasswordAttemptCount";
				 case "FailedPasswordAttemptWindowStart":
					expr = false;
					term = true;
					   if (entity.FailedPasswordAttemptWindowStart == null) { expr = false; return "null"; }
					   return entity.FailedPasswordAttemptWindowStart.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
				 case "LastLoginDate":
					expr = false;
					term = true;
					   if (entity.LastLoginDate == null) { expr = false; return "null"; }
					   return entity.LastLoginDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
				 case "LastPasswordChangedDate":
					expr = false;
					term = true;
					   if (entity.LastPasswordChangedDate == null) { expr = false; return "null"; }
					   return entity.LastPasswordChangedDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
				 default:
					break;
				}
				suc = false;
				return "";
			}

			/// <summary>
			/// Forwards to the overload that also takes a Prefix, with Prefix set to true.
			/// </summary>
			public override String GetEntityProperty(CallContext cntx, Object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				return GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
			}
		}

		#endregion
	}
}
