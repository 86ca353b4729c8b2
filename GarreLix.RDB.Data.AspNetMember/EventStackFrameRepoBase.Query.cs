using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreLix.RDB.Data.AspNetMember
{
	/// <summary>
	/// Query is implemented by building lambda expression chains. 
	/// A LambdaExpression consist of a list of "Node" object which presents each section of the lambda.
	/// </summary>
	public abstract partial class EventStackFrameRepoBase:IJointSet
	{
		/// <summary>
		/// Get or create the search node section by query expression. If <paramref name="qexpr"/> is null,
		/// the default sort keys are used. Root node is the default first search section  
		/// for EventStackFrame repository. 
		/// </summary>
		public SortToken GetRepoQuery(QueryExpresion qexpr, EventStackFrameSet set)
		{
			// if sort is not defined, default is the first key ID			
			if (qexpr == null) 
				qexpr = new QueryExpresion() { OrderTks = new List<QToken>() };
			// A missing or empty sort falls back to ID then EventID, so the key pair always gives
			// a total order that paging can resume from.
			if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0)
			{
				// The caller's QueryExpresion is changed in place, so the added default keys stay
				// on the object after this call.
				if (qexpr.OrderTks == null)
					qexpr.OrderTks = new List<QToken>();
				qexpr.OrderTks.Add(new QToken() {TkName = "ID"});
				qexpr.OrderTks.Add(new QToken() {TkName = "EventID"});
			}
			SortToken lead;
			// BuildSorter strips commas from OrderTks and throws on any token that is not a known
			// sort key.
			BuildSorter(qexpr.OrderTks, out lead);

			// Parse root node; ParseBlock must hand back this same instance for the filter to
			// count as complete.
			IExpressionNode f = new EventStackFrameFilter();

			// join the set filter and the expression filter with "&&"
			string exprstr = "";
			// Filter tokens are joined with single spaces, so for example "ID", ">", "5" becomes
			// "ID > 5".
			if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
			{
				foreach (QToken c in qexpr.FilterTks)
					exprstr += (exprstr == "" ? "" : " ") + c.TkName;
			}
			// The set filter is ANDed in with both sides put in parentheses, so an "||" inside
			// either side cannot regroup the other.
			if (!string.IsNullOrEmpty(set.SetFilter))
			{
				if (string.IsNullOrEmpty(exprstr))
					exprstr = set.SetFilter;
				else
					exprstr = "( " + exprstr + " ) " + "&& ( " + set.SetFilter + " )";
			}
			
			// build filter chain
			if (exprstr != "")
			{
				// parse the filter trunk
				IExpressionNode f1 = lead.Provider.ParseBlock(f, exprstr);
				// A different node back from ParseBlock means parsing stopped partway, so the
				// expression is rejected rather than only partly applied.
				if (f1 != f)
					throw new Exception("filter expression error");

				// build the filter lambda
				(lead.Provider as QueryProvider).InitQuery(f);
			}
			// The lead sort token carries the provider that now holds the compiled filter.
			return lead;
		}

		/// <summary>
		/// Create filter expression on global cached filter list. It's a static function
		/// that means it can be called anywhere regardless to DBContext.
		/// </summary>
		public static Func<IDbEntity, bool> ParseRepoFilter(QueryExpresion qexpr)
		{
			// if sort is not defined, default is the first key ID			
			if (qexpr == null) 
				qexpr = new QueryExpresion() { OrderTks = new List<QToken>() };
			// The same default key pair as in GetRepoQuery is used, so both methods parse filters
			// against the same sorter.
			if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0)
			{
				if (qexpr.OrderTks == null)
					qexpr.OrderTks = new List<QToken>();
				qexpr.OrderTks.Add(new QToken() {TkName = "ID"});
				qexpr.OrderTks.Add(new QToken() {TkName = "EventID"});
			}
			SortToken lead;
			// A sorter is built only to reach a provider able to parse the filter; the sort order
			// itself is thrown away.
			BuildSorter(qexpr.OrderTks, out lead);

			IExpressionNode f = new EventStackFrameFilter();

			string exprstr = "";
			if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
			{
				foreach (QToken c in qexpr.FilterTks)
					exprstr += (exprstr == "" ? "" : " ") + c.TkName;
			}
			
			// No filter tokens gives null rather than a predicate that always returns true;
			// callers must check for null.
			if (exprstr != "")
			{
				// parse the trunk expression
				IExpressionNode f1 = lead.Provider.ParseBlock(f, exprstr);
				if (f1 != f)
					throw new Exception("filter expression error");

				// build the filter lambda
				(lead.Provider as QueryProvider).InitQuery(f);
				// The result wraps the provider's compiled predicate and takes IDbEntity; an
				// entity of another type is passed in as null.
				return (lead.Provider as QueryProvider).EntityFilter;
			}
			else
				return null;
		}

		/// <summary>
		/// Properties that can be queryed
		/// </summary>
		public static List<SortToken> GetSortOptions(bool BackTracking = false)
		{
			// tks holds the options offered to the caller. sltoks holds only the key sorters that
			// the EventLocationRef provider uses as its own tie-breakers.
			List<SortToken> tks = new List<SortToken>();
			List<SortToken> sltoks = new List<SortToken>();
			SortToken tk;
			// Tokens with index 0 and 2 go into sltoks only, so they are not offered as top-level
			// options.
			tk = new SortToken(new QueryFromID(new string[] { "EventID" }), new IDSort(false, false, false), 0); sltoks.Add(tk);
			tk = new SortToken(new QueryFromID(new string[] { "EventID" }), new IDSort(false, false, false), 1); tks.Add(tk); sltoks.Add(tk);
			tk = new SortToken(new QueryFromEventID(new string[] { "ID" }), new EventIDSort(false, false, false), 2); sltoks.Add(tk);
			tk = new SortToken(new QueryFromEventID(new string[] { "ID" }), new EventIDSort(false, false, false), 3); tks.Add(tk); sltoks.Add(tk);
			// Every non-key column sorts by its value and then by EventID and ID, so items with
			// equal values still keep a stable order.
			tk = new SortToken(new QueryFromClassName_(new string[] { "EventID", "ID" }), new ClassName_Sort(false, false, false), 4); tks.Add(tk);
			tk = new SortToken(new QueryFromMethodInfo(new string[] { "EventID", "ID" }), new MethodInfoSort(false, false, false), 5); tks.Add(tk);
			// The first constructor argument is true for FileName_, FullInfo and LineNumber, which
			// the getter code compares against null.
			tk = new SortToken(new QueryFromFileName_(new string[] { "EventID", "ID" }), new FileName_Sort(true, false, false), 6); tks.Add(tk);
			tk = new SortToken(new QueryFromFullInfo(new string[] { "EventID", "ID" }), new FullInfoSort(true, false, false), 7); tks.Add(tk);
			tk = new SortToken(new QueryFromLineNumber(new string[] { "EventID", "ID" }), new LineNumberSort(true, false, false), 8); tks.Add(tk);
			// The reference sort takes SortToken keys rather than names; its provider keeps them
			// in _skeys.
			tks.Add(new SortToken(new QueryFromEventLocationRef(sltoks.ToArray()), new EventLocationRefSort(false, false, false), 9));
			return tks;
		}

		/// <summary>
		/// Removes every "," token in place. c only moves forward past tokens that are kept, so the
		/// loop still runs exactly the original Count times.
		/// </summary>
		static void trimOrderExpr(List<QToken> l)
		{
			int c, n, i;
			for (n = l.Count, c = 0, i = 0; i < n; i++)
			{
				// Tokens are trimmed before the comparison, so " , " is removed as well.
				if (l[c].TkName.Trim() == ",")
					l.RemoveAt(c);
				else
					c = c + 1;
			}
		}

		/// <summary>
		/// Create query sorter by query string tokens.
		/// </summary>
		/// <param name="sorters"></param>
		/// <param name="lead">return the first "sort key" parsed.</param>
		/// <returns></returns>
		public static SortToken BuildSorter(List<QToken> sorters, out SortToken lead)
		{
			bool IsDir;
			// The flag saying whether the last token was a direction is thrown away here;
			// NextSorters is the caller that needs it.
			return _buildSorter(sorters, out IsDir, out lead);
		}
		/// <summary>
		/// Walks the tokens left to right and returns the last sort token selected, or null when
		/// the list is empty. lead receives the first token; IsDir is true when the final token was
		/// asc or desc.
		/// </summary>
		public static SortToken _buildSorter(List<QToken>sorters, out bool IsDir, out SortToken lead)
		{
			SortToken sort = null, nextSt;
			IsDir = false;
			lead = null;
			List<SortToken> mtk;
			// The caller's list is changed by this call.
			trimOrderExpr(sorters);	// remove "," from sort expression
			for (int i = 0; i < sorters.Count; i++)
			{
				if (i == 0)
				{
					// first sort key
					mtk = GetSortOptions();
					// The first token must match exactly one top-level option by name;
					// SingleOrDefault throws if two options share a name.
					sort = (from d in mtk
							where d.Name == sorters[i].TkName
							select d).SingleOrDefault();
					// Also hit when the expression opens with asc or desc, since that name is not
					// in the option list.
					if (sort == null)
						throw new Exception("sort syntax error");
					lead = sort;
				}
				else
				{
					// else the rest
					if (sorters[i].TkName.ToLower() == "asc" ||
						sorters[i].TkName.ToLower() == "desc")
					{
						// The keyword and the choice both ignore case, so "ASC" takes Directions[0].
						sort.CurrDir = sorters[i].TkName.ToLower() == "asc" ? sort.Directions[0] : sort.Directions[1];
						IsDir = true;
					}
					else
					{
						// Each further name must be one of the ThenBys options offered by the sort
						// token before it.
						sort = (from d in sort.ThenBys
								where d.Name == sorters[i].TkName
								select d).SingleOrDefault();
						if (sort == null)
							throw new Exception("sort syntax error");
						IsDir = false;
					}
				}
			}
			// the last one is current
			if (sort != null)
				sort.IsNodeSelected = true;
			// The returned token has IsNodeSelected set so the chain is marked up to the point the
			// user reached.
			return sort;
		}

		/// <summary>
		/// Based on the current sort expression, extract possible next key strokes. 
		/// </summary>
		/// <param name="sorters"></param>
		/// <returns></returns>
		public static TokenOptions NextSorters(List<QToken> sorters)
		{
			// curr is the last parsed token; IsDir tells the editor whether the next step is a
			// column or a direction.
			SortToken curr, lead;
			bool IsDir;
			List<QToken> tokenlist = new List<QToken>();
			// The same rules as BuildSorter apply, so an invalid expression throws here rather
			// than returning empty options.
			curr = _buildSorter(sorters, out IsDir, out lead);
			bool ise = false;
			IEnumerable<SortToken> thenbys;
			// An empty expression offers the full top-level list, with no closing option because
			// lead is null.
			if (curr == null)
			{
				// empty expression, return lead options
				thenbys = GetSortOptions();
			}
			else
			{
				thenbys = curr.ThenBys;
				// After an entity reference, options that point back to the current table are left
				// out, since they would lead back to the starting set.
				ise = curr.IsEntityAccess;
			}

			TokenOptions tko = new TokenOptions();
			tko.Hint = "";
			tko.CanBeClosed = false;
			tko.Options = new List<QToken>();
			QToken qtk;
			// Column names are offered after a direction, after an entity reference, or at the
			// start; a plain column must be followed by asc or desc first.
			if (curr == null || IsDir || curr.IsEntityAccess)
			{
				foreach (SortToken t in thenbys)
				{
					// This branch is skipped on purpose: current-table options are hidden while an
					// entity reference is open.
					if (ise && t.Node is CurrTableSortBase)
					{
					}
					else
					{
						qtk = new QToken();
						qtk.TkName = t.Name;
						// A current-table option is labelled "this" rather than with its own
						// display label.
						if (t.Node is CurrTableSortBase)
							qtk.DisplayAs = "this";
						else
							qtk.DisplayAs = t.DisplayLabel;
						qtk.IsEntityAccess = t.IsEntityAccess;
						tko.Options.Add(qtk);
					}
				}
				// The expression may only be closed once at least one key has been parsed, and not on
				// an entity reference, which still needs a column after it.
				if (lead != null && !ise)
				{
					tko.CurrentExpr = lead.SortExprCode;
					tko.CanBeClosed = true;
				}
			}
			else
			{
				// The asc and desc options are marked external and use localized labels, while
				// TkName keeps the literal keyword that the parser expects.
				qtk = new QToken();
				qtk.TkName = "asc";
				qtk.DisplayAs = Resources.StringResources.Ascending;
				qtk.IsExternal = true;
				tko.Options.Add(qtk);
				qtk = new QToken();
				qtk.TkName = "desc";
				qtk.DisplayAs = Resources.StringResources.Descending;
				qtk.IsExternal = true;
				tko.Options.Add(qtk);
			}
			return tko;
		}

		/// <summary>
		/// Based on the current filter expression and the next key stroke, guess
		/// the next key strokes.
		/// </summary>
		public static TokenOptions NextFilters(QueryExpresion qexpr, string tkstr)
		{
			// FilterTks must be non-null. A missing or empty sort falls back to ID, since the
			// filter is parsed by the lead's provider.
			if (qexpr.OrderTks == null || qexpr.OrderTks.Count == 0) qexpr.OrderTks = new List<QToken>() { new QToken() { TkName = "ID" } };
			SortToken lead;
			BuildSorter(qexpr.OrderTks, out lead);

			IExpressionNode f = new EventStackFrameFilter();

			string exprstr = "";
			QToken ta = null;
			foreach (QToken c in qexpr.FilterTks)
			{
				exprstr += (exprstr == "" ? "" : " ") + c.TkName;
				// ta ends as the last filter token, used below to decide whether a closing bracket
				// may be offered.
				ta = c;
			}

			// ParseBlock returns the node where parsing stopped, so completions come from that
			// point in the expression.
			IExpressionNode f1 = lead.Provider.ParseBlock(f, exprstr);
			List<TextToken> tks;
			string hint;
			// MatchOps returns the tokens that can follow tkstr there; any leading whitespace the
			// user typed is ignored.
			if (f1 == null || !f1.MatchOps(0, tkstr.TrimStart(), out tks, out hint))
				throw new Exception("syntax error");

			TokenOptions tko = new TokenOptions();
			tko.Hint = hint;
			// The expression can be closed only when parsing came back to the root and that root
			// reports itself complete.
			tko.CanBeClosed = f1 == f && f1 is FilterExpr && (f1 as FilterExpr).IsCompleted;
			if (tko.CanBeClosed && qexpr.FilterTks.Count > 0)
			{
				(lead.Provider as QueryProvider).InitQuery(f1, true);
				// refresh is true so the cached predicate for this node is rebuilt each time; the
				// preview code can then follow the edit.
				tko.CurrentExpr = (lead.Provider as QueryProvider).FilterExprCode;
			}

			tko.Options = new List<QToken>();
			QToken qtk;
			foreach (TextToken t in tks)
			{
				qtk = new QToken() {TkType = t.TokenType.ToString(), TkName = t.Token_, DisplayAs = t.Token_};
				tko.Options.Add(qtk);
			}
			// With no options left, the editor is told to quote the value only when the hint is
			// the string-value hint.
			if (tko.Options.Count == 0)
				tko.QuoteVal = hint == Resources.StringResources.StrValHint;
			else if (f1 is FilterExpr && ta != null && ta.TkName != "(")
			{
				// Walks up from the current node, and offers ")" only when some enclosing node is
				// an open group and the last token was not "(".
				for (IExpressionNode n = f1; n != null; n = n.Parent_)
				{
					if (n is FilterExpr && (n as FilterExpr).IsGroup)
					{
						tko.Options.Add(new QToken() { TkType = TextToken.Kind.EndGroup.ToString(), TkName = ")", DisplayAs = ")" });
						break;
					}
				}
			}
			return tko;
		}
	}
}
