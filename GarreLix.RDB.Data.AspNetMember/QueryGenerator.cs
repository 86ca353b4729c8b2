using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// Base of the query providers: it holds the lead sort token, the member path state shared
    /// with the sort nodes, the filter parser entry and the text of the paging filter.
    /// </summary>
    public abstract class QueryGenerator
    {
        private string _path = "";

        protected QueryGenerator()
        {
        }

        public abstract string SetTypeID { get; }

        public abstract string ParentSetTypeID { get; }

        public abstract IExpressionNode CreateParser();

        public abstract QueryGenerator CreateCopy();

        public abstract string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc);

        public abstract string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc);

        public abstract string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc);

        public ParameterExpression p { get; set; }

        public Expression Accessor { get; set; }

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public SortToken Sorter { get; internal set; }

        /// <summary>
        /// Parses text under root. Returns root when the text is one complete expression, the node
        /// where an incomplete text stops, and null on a syntax error.
        /// </summary>
        public IExpressionNode ParseBlock(IExpressionNode root, string text)
        {
            FilterExpr f = root as FilterExpr;
            if (f == null) return null;
            return f.ParseText(text);
        }

        /// <summary>
        /// Filter text that holds exactly for the rows after lastItem in the current order: the
        /// steps of the sort chain, then the key fields that the query appends, compared
        /// lexicographically, for example "( ID > lastItem.ID )" or
        /// "( LoggerName > lastItem.LoggerName ) || ( LoggerName == lastItem.LoggerName &amp;&amp; ID > lastItem.ID )".
        /// Nulls sort first, as in the ordering.
        /// </summary>
        protected string GetSeqFilterExpression(CallContext cntx, object lastItem, string[] Keys, out bool suc)
        {
            suc = true;
            List<string> fields = new List<string>();
            List<string> values = new List<string>();
            List<bool> ascs = new List<bool>();
            List<string> nullRefs = new List<string>();
            SortToken[] path = Sorter.ForwardPath;
            string rowPrefix = "";
            bool nullRef = false;
            for (int i = 0; i < path.Length; )
            {
                SortToken tk = path[i];
                if (tk.Node is CurrTableSortBase)
                {
                    rowPrefix = "";
                    nullRef = false;
                    i++;
                    continue;
                }
                if (nullRef)
                {
                    // The reference before this step is null on lastItem, so every member read
                    // through it is null.
                    if (tk.IsEntityAccess)
                    {
                        if (tk.Node.IsNullable) nullRefs.Add(rowPrefix + tk.Name);
                        rowPrefix += tk.Name + ". ";
                    }
                    else
                    {
                        fields.Add(rowPrefix + tk.Name);
                        values.Add("null");
                        ascs.Add(tk.Ascending);
                    }
                    i++;
                    continue;
                }
                int steps = 0;
                bool term = true, expr;
                string val = tk.Provider.GetEntityProperty(cntx, lastItem, tk, ref steps, ref term, out expr, out suc);
                if (!suc || val == null || i + steps >= path.Length)
                {
                    suc = false;
                    return null;
                }
                for (int k = i; k < i + steps; k++)
                    if (path[k].IsEntityAccess && !(path[k].Node is CurrTableSortBase))
                    {
                        if (path[k].Node.IsNullable) nullRefs.Add(rowPrefix + path[k].Name);
                        rowPrefix += path[k].Name + ". ";
                    }
                if (!term && path[i + steps].IsEntityAccess)
                {
                    // The null reference leads to a further reference, which the loop goes on through.
                    nullRef = true;
                    i += steps;
                    continue;
                }
                fields.Add(rowPrefix + path[i + steps].Name);
                values.Add(val);
                ascs.Add(path[i + steps].Ascending);
                if (!term) nullRef = true;
                i += steps + 1;
            }
            // The keys are the tie-breakers that GenQuery appends: a reference-led query appends
            // all of them in their order, another query those of its then-by options that are
            // not already on the path, in the order of the options.
            string[] keys = Keys ?? new string[0];
            if (!Sorter.IsEntityAccess)
                keys = Sorter.ThenBys.Where(st => keys.Contains(st.Name) && !st.IsEntityAccess && !(st.PrevBy != null && st.PrevBy.IsEntityAccess)
                    && !path.Any(t => t.Name == st.Name)).Select(st => st.Name).ToArray();
            List<string> used = new List<string>();
            foreach (string k in keys)
            {
                if (used.Contains(k)) continue;
                used.Add(k);
                int steps = 0;
                bool term = true, expr;
                string val = GetEntityProperty(cntx, lastItem, k, ref steps, ref term, out expr, out suc);
                if (!suc) return null;
                fields.Add(k);
                values.Add(val);
                ascs.Add(Sorter.Ascending);
            }
            if (fields.Count == 0)
            {
                suc = false;
                return null;
            }
            List<string> ors = new List<string>();
            for (int k = 0; k < fields.Count; k++)
            {
                string after;
                if (values[k] == "null")
                    after = ascs[k] ? nullTest(fields[k], nullRefs, false) : null;
                else
                    after = ascs[k] ? fields[k] + " > " + values[k] : "( " + fields[k] + " < " + values[k] + " || " + nullTest(fields[k], nullRefs, true) + " )";
                // Nothing sorts after a null in descending order.
                if (after == null) continue;
                List<string> parts = new List<string>();
                for (int j = 0; j < k; j++) parts.Add(values[j] == "null" ? nullTest(fields[j], nullRefs, true) : fields[j] + " == " + values[j]);
                parts.Add(after);
                ors.Add("( " + string.Join(" && ", parts) + " )");
            }
            if (ors.Count == 0) return "( " + fields[0] + " == null && " + fields[0] + " != null )";
            return string.Join(" || ", ors);
        }

        /// <summary>
        /// "field == null" (isNull) or "field != null" on the rows. A member read through a
        /// reference matches only where the reference exists, so a null nullable reference on
        /// the field's path, which the ordering reads as a null key, counts as a null field.
        /// </summary>
        private static string nullTest(string field, List<string> nullRefs, bool isNull)
        {
            List<string> parts = nullRefs.Where(r => field.StartsWith(r + ". ")).Distinct().Concat(new string[] { field })
                .Select(f => f + (isNull ? " == null" : " != null")).ToList();
            return parts.Count == 1 ? parts[0] : "( " + string.Join(isNull ? " || " : " && ", parts) + " )";
        }
    }
}
