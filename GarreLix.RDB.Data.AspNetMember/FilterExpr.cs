using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// A node of a parsed filter: an expression, a group, a term or a field predicate.
    /// </summary>
    public interface IExpressionNode
    {
        Expression Output(Expression d, out string strexpr);

        Expression Output(Expression d, bool translatestr, out string strexpr);

        /// <summary>
        /// The bool body over d. p is the parallel expression of lastItem for "lastItem." operands
        /// (null outside paging filters); strexpr is the readable text when translatestr is set.
        /// </summary>
        Expression Output(Expression d, Expression p, bool translatestr, out string strexpr);

        void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr);

        /// <summary>
        /// The tokens that may come next at this node and start with tkstr (from start), and a hint
        /// for a free value; false when tkstr cannot continue here.
        /// </summary>
        bool MatchOps(int start, string tkstr, out List<TextToken> expects, out string hint);

        IExpressionNode Parent_ { get; set; }
    }

    /// <summary>
    /// Filter node of one entity set. The root and each "( … )" group hold operands joined by
    /// "&amp;&amp;" and "||"; each operand term is a fresh node (CreateNew) that holds one field
    /// predicate of its own options, or a member lead whose child filter holds the term.
    /// </summary>
    public abstract class FilterExpr : IExpressionNode
    {
        protected List<PredicateMap> _alterOptions;

        private List<FilterExpr> _items = new List<FilterExpr>();
        private List<string> _conns = new List<string>();
        private PredicateBase _pred = null;
        private FilterExpr _member = null;
        private bool _closed = false;

        protected FilterExpr()
        {
        }

        public abstract IExpressionNode CreateNew();

        public abstract FilterExpr CreateNew(bool host);

        public abstract List<PredicateMap> Options { get; }

        public abstract bool IsParentAccess(string Lead);

        public abstract IExpressionNode GetFilter(string Lead);

        /// <summary>
        /// Translates the node's own field predicate; subclasses translate a member child first.
        /// </summary>
        public virtual Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            if (_pred == null) throw new InvalidOperationException("filter term has no predicate");
            return _pred.Output(d, p, translatestr, out strexpr);
        }

        public virtual void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            if (_pred == null) throw new InvalidOperationException("filter term has no predicate");
            _pred.ToSql(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }

        /// <summary>
        /// "!" while it waits for its group, on the node it applies to.
        /// </summary>
        public string Uop { get; private set; }

        /// <summary>
        /// "!" while a child of this node waits for its group.
        /// </summary>
        public string childUop { get; private set; }

        public bool IsGroup { get; private set; }

        public bool MemberAccess { get; set; }

        public bool EOF { get; set; }

        public bool IsHost { get; set; }

        public FilterExpr OutterExpr { get; set; }

        public IExpressionNode Parent_ { get; set; }

        public bool IsCompleted
        {
            get
            {
                if (_member != null) return _member.IsCompleted;
                if (_pred != null) return _pred.IsCompleted;
                if (_items.Count == 0 || _conns.Count != _items.Count - 1) return false;
                if (IsGroup && !_closed) return false;
                return _items.All(n => n.IsCompleted);
            }
        }

        private bool IsTerm
        {
            get { return _pred != null || _member != null; }
        }

        private bool ExpectsOperand
        {
            get { return !IsTerm && _conns.Count == _items.Count; }
        }

        public Expression Output(Expression d, out string strexpr)
        {
            return Output(d, null, true, out strexpr);
        }

        public Expression Output(Expression d, bool translatestr, out string strexpr)
        {
            return Output(d, null, translatestr, out strexpr);
        }

        public Expression Output(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            if (IsTerm) return ChainTrans(d, p, translatestr, out strexpr);
            // "&&" binds before "||".
            Expression result = null, chain = null;
            string text = "";
            for (int i = 0; i < _items.Count; i++)
            {
                string s;
                Expression e = _items[i].Output(d, p, translatestr, out s);
                if (i == 0) chain = e;
                else if (_conns[i - 1] == "&&") chain = Expression.AndAlso(chain, e);
                else
                {
                    result = result == null ? chain : Expression.OrElse(result, chain);
                    chain = e;
                }
                text += (i == 0 ? "" : " " + _conns[i - 1] + " ") + s;
            }
            if (chain == null) chain = Expression.Constant(true);
            result = result == null ? chain : Expression.OrElse(result, chain);
            if (IsGroup) text = "( " + text + " )";
            if (Uop != null)
            {
                result = Expression.Not(result);
                text = Uop + " " + text;
            }
            strexpr = translatestr ? text : "";
            return result;
        }

        public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            if (IsTerm)
            {
                // A member term moves the column path to its join; the next term starts from this
                // node's path again.
                string path = sqlexpr.CurrentPath;
                bool appended = sqlexpr.PathAppended;
                SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
                sqlexpr.CurrentPath = path;
                sqlexpr.PathAppended = appended;
                return;
            }
            string text = "";
            if (Uop != null) sqlexpr.FilterExpr.Append("NOT ");
            if (IsGroup) sqlexpr.FilterExpr.Append("( ");
            for (int i = 0; i < _items.Count; i++)
            {
                if (i > 0) sqlexpr.FilterExpr.Append(_conns[i - 1] == "&&" ? " AND " : " OR ");
                string s;
                _items[i].ToSql(cntx, rspecs, sqlexpr, joins, entity, translatestr, out s);
                text += (i == 0 ? "" : " " + _conns[i - 1] + " ") + s;
            }
            if (IsGroup) sqlexpr.FilterExpr.Append(" )");
            if (IsGroup) text = "( " + text + " )";
            if (Uop != null) text = Uop + " " + text;
            expr = translatestr ? text : "";
        }

        public bool MatchOps(int start, string tkstr, out List<TextToken> expects, out string hint)
        {
            expects = new List<TextToken>();
            hint = "";
            string pre = tkstr == null || start >= tkstr.Length ? "" : tkstr.Substring(start);
            if (ExpectsOperand)
            {
                foreach (PredicateMap m in Options)
                    if (m.Text.StartsWith(pre, StringComparison.Ordinal)) expects.Add(new TextToken(m.Text, m.Kind));
                return expects.Count > 0;
            }
            if (IsTerm) return false;
            foreach (string c in new string[] { "&&", "||" })
                if (c.StartsWith(pre, StringComparison.Ordinal)) expects.Add(new TextToken(c, TextToken.Kind.Connective));
            // ")" itself is offered by the caller.
            return expects.Count > 0 || (pre.StartsWith(")", StringComparison.Ordinal) && InOpenGroup);
        }

        private bool InOpenGroup
        {
            get
            {
                for (IExpressionNode n = this; n != null; n = n.Parent_)
                {
                    FilterExpr f = n as FilterExpr;
                    if (f != null && f.IsGroup && !f._closed) return true;
                }
                return false;
            }
        }

        internal IExpressionNode ParseText(string text)
        {
            _items.Clear();
            _conns.Clear();
            _pred = null;
            _member = null;
            _closed = false;
            childUop = null;
            FilterLexer lx = new FilterLexer(text);
            switch (ParseSeq(this, IsGroup, lx))
            {
                case ParseStatus.Complete:
                    return this;
                case ParseStatus.Incomplete:
                    return lx.EndNode;
                default:
                    return null;
            }
        }

        /// <summary>
        /// operand { ("&amp;&amp;" | "||") operand }, closed by ")" in a group.
        /// </summary>
        private static ParseStatus ParseSeq(FilterExpr seq, bool group, FilterLexer lx)
        {
            while (true)
            {
                lx.SkipWs();
                if (lx.AtEnd)
                {
                    // After a connective the next operand is a fresh node, not yet attached.
                    lx.EndNode = seq._items.Count == 0 ? seq : seq.CreateNew();
                    return ParseStatus.Incomplete;
                }
                ParseStatus st = ParseOperand(seq, lx);
                if (st != ParseStatus.Complete) return st;
                lx.SkipWs();
                if (lx.AtEnd)
                {
                    if (!group) return ParseStatus.Complete;
                    lx.EndNode = seq;
                    return ParseStatus.Incomplete;
                }
                if (lx.TryRead(")"))
                {
                    if (!group) return ParseStatus.Error;
                    seq._closed = true;
                    return ParseStatus.Complete;
                }
                if (lx.TryRead("&&")) seq._conns.Add("&&");
                else if (lx.TryRead("||")) seq._conns.Add("||");
                else return ParseStatus.Error;
            }
        }

        /// <summary>
        /// "!" "(" … ")" | "(" … ")" | term
        /// </summary>
        private static ParseStatus ParseOperand(FilterExpr seq, FilterLexer lx)
        {
            if (lx.TryRead("!"))
            {
                FilterExpr node = seq.CreateNew(true);
                node.Uop = "!";
                seq.childUop = "!";
                lx.SkipWs();
                if (lx.AtEnd)
                {
                    lx.EndNode = node;
                    return ParseStatus.Incomplete;
                }
                if (!lx.TryRead("(")) return ParseStatus.Error;
                seq.childUop = null;
                return OpenGroup(seq, node, lx);
            }
            if (lx.TryRead("(")) return OpenGroup(seq, seq.CreateNew(true), lx);
            FilterExpr t = seq.CreateNew() as FilterExpr;
            t.Parent_ = seq;
            seq._items.Add(t);
            return ParseTerm(t, lx);
        }

        private static ParseStatus OpenGroup(FilterExpr seq, FilterExpr node, FilterLexer lx)
        {
            node.IsGroup = true;
            node.Parent_ = seq;
            seq._items.Add(node);
            return ParseSeq(node, true, lx);
        }

        /// <summary>
        /// field operator value | lead term-of-the-member, e.g. "Application_Ref. Name == 'x'"
        /// ("Application_Ref.Name" as one word is read the same way).
        /// </summary>
        private static ParseStatus ParseTerm(FilterExpr t, FilterLexer lx)
        {
            lx.SkipWs();
            if (lx.AtEnd)
            {
                lx.EndNode = t;
                return ParseStatus.Incomplete;
            }
            int start = lx.Pos;
            string w = lx.ReadWord();
            if (w == "") return ParseStatus.Error;
            int dot = w.IndexOf('.');
            if (dot >= 0)
            {
                string lead = w.Substring(0, dot + 1);
                if (!t.IsParentAccess(lead)) return ParseStatus.Error;
                FilterExpr child = t.GetFilter(lead) as FilterExpr;
                if (child == null) return ParseStatus.Error;
                t._member = child;
                lx.Pos = start + dot + 1;
                return ParseTerm(child, lx);
            }
            foreach (PredicateMap m in t.Options)
            {
                PredicateBase pred = m.Predicate as PredicateBase;
                if (pred != null && m.Text == w)
                {
                    t._pred = pred;
                    return pred.ParseRest(lx);
                }
            }
            return ParseStatus.Error;
        }
    }

    /// <summary>
    /// One option of a filter: a field with its predicate, a member lead ("X."), "(" or "!".
    /// </summary>
    public class PredicateMap
    {
        public PredicateMap(string schemaName, string setName, string name, string text, IExpressionNode predicate = null)
        {
            Text = text;
            Predicate = predicate;
        }

        public string Text { get; private set; }

        public IExpressionNode Predicate { get; private set; }

        public string Description { get; set; }

        internal TextToken.Kind Kind
        {
            get
            {
                if (Predicate != null) return TextToken.Kind.Field;
                if (Text == "(") return TextToken.Kind.BeginGroup;
                if (Text == "!") return TextToken.Kind.Not;
                return TextToken.Kind.Member;
            }
        }
    }

    /// <summary>
    /// A token that may come next in a filter text.
    /// </summary>
    public class TextToken
    {
        public enum Kind
        {
            Field,
            Member,
            BeginGroup,
            Not,
            Operator,
            Value,
            Connective,
            EndGroup
        }

        public TextToken(string token, Kind kind)
        {
            Token_ = token;
            TokenType = kind;
        }

        public string Token_ { get; private set; }

        public Kind TokenType { get; private set; }
    }

    internal enum ParseStatus
    {
        Complete,
        Incomplete,
        Error
    }

    /// <summary>
    /// Reading position in a filter text; EndNode is the node where an incomplete text stops.
    /// </summary>
    internal class FilterLexer
    {
        private readonly string _text;

        public FilterLexer(string text)
        {
            _text = text ?? "";
        }

        public int Pos { get; set; }

        public IExpressionNode EndNode { get; set; }

        public bool AtEnd
        {
            get { return Pos >= _text.Length; }
        }

        public void SkipWs()
        {
            while (Pos < _text.Length && char.IsWhiteSpace(_text[Pos])) Pos++;
        }

        public bool TryRead(string s)
        {
            if (Pos + s.Length > _text.Length || string.CompareOrdinal(_text, Pos, s, 0, s.Length) != 0) return false;
            Pos += s.Length;
            return true;
        }

        private string ReadWhile(Func<char, bool> accept)
        {
            int start = Pos;
            while (Pos < _text.Length && accept(_text[Pos])) Pos++;
            return _text.Substring(start, Pos - start);
        }

        /// <summary>
        /// A name, a member path or a lead: letters, digits, "_" and ".".
        /// </summary>
        public string ReadWord()
        {
            return ReadWhile(c => char.IsLetterOrDigit(c) || c == '_' || c == '.');
        }

        /// <summary>
        /// "==", "!=", "&lt;", "&lt;=", "&gt;", "&gt;=" or a word operator such as "starts-with".
        /// </summary>
        public string ReadOperator()
        {
            if (!AtEnd && "=!<>".IndexOf(_text[Pos]) >= 0) return ReadWhile(c => "=!<>".IndexOf(c) >= 0);
            return ReadWhile(c => char.IsLetter(c) || c == '-');
        }

        /// <summary>
        /// A value written without quotes, up to a blank or a parenthesis.
        /// </summary>
        public string ReadRaw()
        {
            return ReadWhile(c => !char.IsWhiteSpace(c) && c != '(' && c != ')');
        }

        /// <summary>
        /// A string in single or double quotes; a backslash takes the next character as it is.
        /// </summary>
        public bool ReadQuoted(out string s)
        {
            s = null;
            if (AtEnd || (_text[Pos] != '\'' && _text[Pos] != '"')) return false;
            char q = _text[Pos];
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = Pos + 1; i < _text.Length; i++)
            {
                char c = _text[i];
                if (c == '\\' && i + 1 < _text.Length) sb.Append(_text[++i]);
                else if (c == q)
                {
                    Pos = i + 1;
                    s = sb.ToString();
                    return true;
                }
                else sb.Append(c);
            }
            return false;
        }
    }
}
