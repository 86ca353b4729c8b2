/*
 * Parses the operator-and-value half of a filter term and turns it into either a LINQ expression
 * over an entity or a SQL condition appended to a query. A FilterLexer feeds ParseRest or
 * ContinueWith, which move each instance's state from operator to value to complete. MatchOps
 * reads that same state to offer completions for a partly typed term. Output builds the expression
 * on the member named by LeftMember, and ToSql writes a column reference; both map a null value to
 * the same null tests. Subclasses supply the operator list, value parsing, completion values and
 * SQL literal for strings, numbers, dates, bools, listed values and to-one references.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace GarreLix.RDB.Data.AspNetMember
{
    /// <summary>
    /// The "&lt;operator&gt; &lt;value&gt;" part of a filter term on one member. The value is a
    /// literal, "null", or a "lastItem.&lt;path&gt;" operand that reads the member exprOperand of
    /// the parallel lastItem expression. Against a null value the order operators treat null as
    /// the least value ("&gt; null" is "!= null"); a null member compared with a value gives false.
    /// </summary>
    public abstract class PredicateBase : IExpressionNode
    {
        /// <summary>
        /// The six equality and order operators. NumericPredicate and DateTimePredicate offer
        /// exactly these, StringPredicate extends them, and BoolPredicate accepts them while
        /// offering only two.
        /// </summary>
        protected static readonly string[] Comparisons = new string[] { "==", "!=", "<", "<=", ">", ">=" };

        /// <summary>
        /// Schema and set names are used by ToSql only when the query has no appended path; they go
        /// through rspecs.mapSchema and the identifier quotes.
        /// </summary>
        protected readonly string _schemaName;
        protected readonly string _setName;
        /// <summary>
        /// Names the member read by default. It is always the name put into the translated text,
        /// even where LeftMember is overridden.
        /// </summary>
        protected readonly string _property;
        /// <summary>
        /// The member read from the lastItem object for a "lastItem." value, unless RightMember is
        /// overridden.
        /// </summary>
        protected readonly string _exprOperand;
        /// <summary>
        /// When true, the numeric, date, bool and listed-value predicates offer "null" as a
        /// completion. Parsing accepts the word null either way.
        /// </summary>
        protected readonly bool _nullable;

        // 0: operator expected, 1: value expected, 2: complete
        protected int _state = 0;
        /// <summary>
        /// Parse results, all cleared by Reset before each parse. _op is the accepted operator and
        /// _value the typed literal; _isNull and _isMember mark a null or "lastItem." value;
        /// _valueText is the normalized text shown back in strexpr.
        /// </summary>
        protected string _op = null;
        protected object _value = null;
        protected bool _isNull = false;
        protected bool _isMember = false;
        protected string _valueText = null;

        /// <summary>
        /// Stores the names that drive column naming and member access, and the nullability used
        /// for completions. The parse state starts at 0.
        /// </summary>
        protected PredicateBase(string schemaName, string setName, Type hostType, Type valueType, string property, string exprOperand, bool nullable, bool isArray)
        {
            _schemaName = schemaName;
            _setName = setName;
            _property = property;
            _exprOperand = exprOperand;
            _nullable = nullable;
        }

        /// <summary>
        /// Parent node in the expression tree. DiscreteValuePredicate copies its own parent onto
        /// the predicate it hands a term to.
        /// </summary>
        public IExpressionNode Parent_ { get; set; }

        /// <summary>
        /// True only after a value has been parsed; an operator alone leaves the state at 1.
        /// </summary>
        internal virtual bool IsCompleted
        {
            get { return _state == 2; }
        }

        /// <summary>
        /// The operators offered after the field.
        /// </summary>
        protected internal abstract string[] Operators { get; }

        /// <summary>
        /// The operators ParseRest and ContinueWith accept, which may be more than the ones
        /// offered. BoolPredicate accepts all six comparisons but offers only == and !=.
        /// </summary>
        protected internal virtual string[] AcceptedOperators
        {
            get { return Operators; }
        }

        /// <summary>
        /// The entity-side member, used both in Output and as the SQL column; ObjectPredicate
        /// substitutes the foreign-key member.
        /// </summary>
        protected virtual string LeftMember
        {
            get { return _property; }
        }

        /// <summary>
        /// The member read from lastItem for a "lastItem." value, in both Output and ToSql.
        /// </summary>
        protected virtual string RightMember
        {
            get { return _exprOperand; }
        }

        /// <summary>
        /// Reads a literal value (not "null" and not "lastItem."); false when it is not valid.
        /// </summary>
        private protected abstract bool ParseValue(FilterLexer lx);

        /// <summary>
        /// The values offered, the hint, and whether a value outside the offered ones may be typed.
        /// </summary>
        protected abstract void ValueOptions(List<string> values, out string hint, out bool free);

        /// <summary>
        /// Brings the parsed literal to the member's type, looking through Nullable. A value
        /// already of that type is kept; any other is converted with the invariant culture.
        /// Example: a parser returning the long 5 for an int? member gives the int 5, which Operand
        /// wraps as Constant(5, int?). A value that cannot be converted makes ChangeType throw.
        /// </summary>
        protected virtual object ConvertValue(Type t)
        {
            Type u = Nullable.GetUnderlyingType(t) ?? t;
            return _value == null || u.IsInstanceOfType(_value) ? _value : Convert.ChangeType(_value, u, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// By default the literal is the value's invariant string, unquoted. The subclasses for
        /// text, dates, bools, listed values and keys override it.
        /// </summary>
        protected virtual string SqlLiteral(IRepoSpecs rspecs, object v)
        {
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses from the operator onward, after the member name. Reset runs first so that
        /// re-parsing the same node starts clean. Input that ends before the operator makes this
        /// node lx.EndNode and returns Incomplete so completion can use it; an operator outside
        /// AcceptedOperators is an Error.
        /// </summary>
        internal ParseStatus ParseRest(FilterLexer lx)
        {
            Reset();
            lx.SkipWs();
            if (lx.AtEnd)
            {
                lx.EndNode = this;
                return ParseStatus.Incomplete;
            }
            string op = lx.ReadOperator();
            if (!AcceptedOperators.Contains(op)) return ParseStatus.Error;
            _op = op;
            _state = 1;
            return ParseAfterOp(lx);
        }

        /// <summary>
        /// Works like ParseRest for an operator that another node has already read;
        /// DiscreteValuePredicate uses it to hand a term over.
        /// </summary>
        internal ParseStatus ContinueWith(string op, FilterLexer lx)
        {
            Reset();
            if (!AcceptedOperators.Contains(op)) return ParseStatus.Error;
            _op = op;
            _state = 1;
            return ParseAfterOp(lx);
        }

        /// <summary>
        /// Reads the value after the operator. The word null and words starting with "lastItem."
        /// are handled here for every subclass. Any other word is rewound to where it began, so
        /// ParseValue sees the raw text, such as the opening quote of a string. Running out of
        /// input leaves the state at 1 and sets lx.EndNode, so MatchOps offers values.
        /// </summary>
        private protected virtual ParseStatus ParseAfterOp(FilterLexer lx)
        {
            lx.SkipWs();
            if (lx.AtEnd)
            {
                lx.EndNode = this;
                return ParseStatus.Incomplete;
            }
            int start = lx.Pos;
            string w = lx.ReadWord();
            if (w == "null")
            {
                _isNull = true;
                _valueText = w;
            }
            else if (w.StartsWith("lastItem.", StringComparison.Ordinal))
            {
                _isMember = true;
                _valueText = w;
            }
            else
            {
                lx.Pos = start;
                if (!ParseValue(lx)) return ParseStatus.Error;
            }
            _state = 2;
            return ParseStatus.Complete;
        }

        /// <summary>
        /// Clears every parse result. Overrides must call this method so the base state is cleared
        /// as well.
        /// </summary>
        protected virtual void Reset()
        {
            _state = 0;
            _op = null;
            _value = null;
            _isNull = false;
            _isMember = false;
            _valueText = null;
        }

        /// <summary>
        /// Both short overloads pass no lastItem expression, so a term with a "lastItem." value
        /// throws from Operand when it is output through them.
        /// </summary>
        public Expression Output(Expression d, out string strexpr)
        {
            return Output(d, null, true, out strexpr);
        }

        public Expression Output(Expression d, bool translatestr, out string strexpr)
        {
            return Output(d, null, translatestr, out strexpr);
        }

        /// <summary>
        /// Builds the left side as d.LeftMember and compares it with the operand. The lastItem
        /// expression p is used only for "lastItem." values. strexpr is the translated member name,
        /// the operator and the normalized value text, or empty when translatestr is false.
        /// </summary>
        public virtual Expression Output(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            Expression left = Expression.PropertyOrField(d, LeftMember);
            strexpr = translatestr ? LexicContext.TranslateResource(_property) + " " + _op + " " + _valueText : "";
            return Compare(left, _op, Operand(left.Type, p));
        }

        /// <summary>
        /// The right side; null stands for a null value.
        /// </summary>
        private Expression Operand(Type t, Expression p)
        {
            // Returns null for a null value, so Compare builds a null test instead of a comparison
            // with a constant.
            if (_isNull) return null;
            if (_isMember)
            {
                // A "lastItem." value cannot be built without a lastItem expression.
                if (p == null) throw new InvalidOperationException("\"" + _valueText + "\" needs a last item");
                object pv;
                // A null reference on the way to lastItem's member gives a null value.
                if (TryEvaluate(p, out pv) && pv == null) return null;
                // When p cannot be evaluated, as with a parameter, or when it evaluates to an
                // object, the member access stays in the tree and is read when the expression
                // runs.
                return Expression.PropertyOrField(p, RightMember);
            }
            // Literal path: the constant is typed as the member type t, nullable included, so
            // Compare needs no conversion.
            object v = ConvertValue(t);
            return v == null ? null : Expression.Constant(v, t);
        }

        /// <summary>
        /// Evaluates e immediately when it is a constant or a chain of property or field reads
        /// rooted at a constant, using reflection. A null object partway along returns true with v
        /// null. Any other node, such as a parameter or a method call, returns false.
        /// </summary>
        private static bool TryEvaluate(Expression e, out object v)
        {
            v = null;
            ConstantExpression c = e as ConstantExpression;
            if (c != null)
            {
                v = c.Value;
                return true;
            }
            MemberExpression m = e as MemberExpression;
            object o;
            if (m == null || !TryEvaluate(m.Expression, out o)) return false;
            if (o != null) v = m.Member is PropertyInfo ? (m.Member as PropertyInfo).GetValue(o, null) : (m.Member as FieldInfo).GetValue(o);
            return true;
        }

        /// <summary>
        /// Builds the boolean for one operator. A null right side is handled on its own. Otherwise
        /// the two sides are brought to one type, equality and text matching are built directly,
        /// strings and bools get order comparisons of their own, and the rest use the lifted
        /// operators, which give false when either nullable side is null.
        /// </summary>
        protected virtual Expression Compare(Expression left, string op, Expression right)
        {
            Type t = left.Type;
            Type u = Nullable.GetUnderlyingType(t);
            if (right == null)
            {
                // null sorts first: "> null" is "!= null", ">= null" always holds.
                Expression isNull = !t.IsValueType || u != null ? Expression.Equal(left, Expression.Constant(null, t)) : (Expression)Expression.Constant(false);
                switch (op)
                {
                    case "==":
                    case "<=":
                        return isNull;
                    case "!=":
                    case ">":
                        return Expression.Not(isNull);
                    case ">=":
                        return Expression.Constant(true);
                    default:
                        return Expression.Constant(false);
                }
            }
            // The types differ when only one side of a lastItem comparison is nullable. Example:
            // an int member against an int? operand lifts the left side to int?, while an int?
            // member against an int operand converts the right side.
            if (right.Type != t)
            {
                if (Nullable.GetUnderlyingType(right.Type) == t) left = Expression.Convert(left, right.Type);
                else right = Expression.Convert(right, t);
                t = left.Type;
                u = Nullable.GetUnderlyingType(t);
            }
            switch (op)
            {
                case "==":
                    return Expression.Equal(left, right);
                case "!=":
                    return Expression.NotEqual(left, right);
                // Only StringPredicate lists these operators. The null check keeps the instance
                // call from running on a null member.
                case "contains":
                case "starts-with":
                case "ends-with":
                    string name = op == "contains" ? "Contains" : op == "starts-with" ? "StartsWith" : "EndsWith";
                    return Expression.AndAlso(Expression.NotEqual(left, Expression.Constant(null, t)),
                        Expression.Call(left, typeof(string).GetMethod(name, new Type[] { typeof(string) }), right));
            }
            // string has no < operator, so order goes through string.Compare against 0, guarded so
            // that a null on either side gives false. Example: Name < 'm' becomes Name != null &&
            // 'm' != null && string.Compare(Name, 'm') < 0.
            if (t == typeof(string))
            {
                Expression cmp = Expression.Call(typeof(string).GetMethod("Compare", new Type[] { typeof(string), typeof(string) }), left, right);
                Expression guard = Expression.AndAlso(Expression.NotEqual(left, Expression.Constant(null, t)), Expression.NotEqual(right, Expression.Constant(null, t)));
                return Expression.AndAlso(guard, Relation(op, cmp, Expression.Constant(0)));
            }
            // bool has no order operators either, so each side maps to 1 or 0. For bool?, both
            // HasValue checks run first, so Value is never read on a null.
            if ((u ?? t) == typeof(bool))
            {
                // false < true
                Expression l = u != null ? Expression.Property(left, "Value") : left;
                Expression r = u != null ? Expression.Property(right, "Value") : right;
                Expression rel = Relation(op, Expression.Condition(l, Expression.Constant(1), Expression.Constant(0)), Expression.Condition(r, Expression.Constant(1), Expression.Constant(0)));
                if (u != null) rel = Expression.AndAlso(Expression.AndAlso(Expression.Property(left, "HasValue"), Expression.Property(right, "HasValue")), rel);
                return rel;
            }
            // Other types, numeric and DateTime included, use the built-in or lifted relational
            // operators.
            return Relation(op, left, right);
        }

        /// <summary>
        /// Maps the four order operators. Any other operator that reaches it, such as a text
        /// operator on a non-string member, throws InvalidOperationException.
        /// </summary>
        protected static Expression Relation(string op, Expression left, Expression right)
        {
            switch (op)
            {
                case "<":
                    return Expression.LessThan(left, right);
                case "<=":
                    return Expression.LessThanOrEqual(left, right);
                case ">":
                    return Expression.GreaterThan(left, right);
                case ">=":
                    return Expression.GreaterThanOrEqual(left, right);
                default:
                    throw new InvalidOperationException("unknown operator " + op);
            }
        }

        /// <summary>
        /// Writes the same condition as Output in SQL and appends it to sqlexpr.FilterExpr. The
        /// column is qualified by the current path when one has been appended, otherwise by the
        /// mapped schema and the set name, each name in the repository's identifier quotes. For a
        /// "lastItem." value the right side is read now from entity by reflection on RightMember,
        /// so a null entity or a missing property counts as a null value.
        /// </summary>
        public virtual void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            string col = sqlexpr.PathAppended ?
                sqlexpr.CurrentPath + rspecs._elq + LeftMember + rspecs._erq :
                rspecs.mapSchema(_schemaName) + rspecs._elq + _setName + rspecs._erq + "." + rspecs._elq + LeftMember + rspecs._erq;
            object v = _value;
            if (_isMember)
            {
                PropertyInfo pi = entity == null ? null : entity.GetType().GetProperty(RightMember);
                v = pi == null ? null : pi.GetValue(entity, null);
            }
            string sql;
            // Null handling mirrors Compare: "== null" becomes IS NULL, "> null" becomes IS NOT
            // NULL, ">= null" becomes the always-true 1 = 1, and the rest become the always-false
            // 1 = 0.
            if (_isNull || v == null)
            {
                switch (_op)
                {
                    case "==":
                    case "<=":
                        sql = col + " IS NULL";
                        break;
                    case "!=":
                    case ">":
                        sql = col + " IS NOT NULL";
                        break;
                    case ">=":
                        sql = "1 = 1";
                        break;
                    default:
                        sql = "1 = 0";
                        break;
                }
            }
            else
            {
                switch (_op)
                {
                    case "==":
                        sql = col + " = " + SqlLiteral(rspecs, v);
                        break;
                    case "!=":
                        sql = col + " <> " + SqlLiteral(rspecs, v);
                        break;
                    // The wildcards are added before SqlLiteral quotes the text, so a value abc
                    // turns into the literal for %abc%.
                    case "contains":
                        sql = col + " LIKE " + SqlLiteral(rspecs, "%" + v + "%");
                        break;
                    case "starts-with":
                        sql = col + " LIKE " + SqlLiteral(rspecs, v + "%");
                        break;
                    case "ends-with":
                        sql = col + " LIKE " + SqlLiteral(rspecs, "%" + v);
                        break;
                    // Only the four order operators reach this branch, and their text is valid SQL
                    // as written; == and != are rewritten above to = and <>.
                    default:
                        sql = col + " " + _op + " " + SqlLiteral(rspecs, v);
                        break;
                }
            }
            sqlexpr.FilterExpr.Append(sql);
            // Produces the same text as Output's strexpr, so callers get one display form from
            // either path.
            expr = translatestr ? LexicContext.TranslateResource(_property) + " " + _op + " " + _valueText : "";
        }

        /// <summary>
        /// Offers completions for what follows the member, taking the typed prefix from tkstr at
        /// start, or an empty prefix when tkstr is null or start is past its end. At state 0 it
        /// lists the offered operators, not the wider accepted ones, that start with the prefix,
        /// and returns true only if one does. At state 1 it lists the value options with that
        /// prefix and returns true when free text is allowed, nothing is typed yet, or an option
        /// matches. A complete term has no completions. Example: prefix &lt; on a numeric member
        /// gives &lt; and &lt;=.
        /// </summary>
        public virtual bool MatchOps(int start, string tkstr, out List<TextToken> expects, out string hint)
        {
            expects = new List<TextToken>();
            hint = "";
            string pre = tkstr == null || start >= tkstr.Length ? "" : tkstr.Substring(start);
            if (_state == 0)
            {
                foreach (string op in Operators)
                    if (op.StartsWith(pre, StringComparison.Ordinal)) expects.Add(new TextToken(op, TextToken.Kind.Operator));
                return expects.Count > 0;
            }
            if (_state == 1)
            {
                List<string> values = new List<string>();
                bool free;
                ValueOptions(values, out hint, out free);
                foreach (string v in values)
                    if (v.StartsWith(pre, StringComparison.Ordinal)) expects.Add(new TextToken(v, TextToken.Kind.Value));
                return free || pre == "" || expects.Count > 0;
            }
            return false;
        }
    }

    /// <summary>
    /// Equality, order and text matching on a string member; values are quoted.
    /// </summary>
    public class StringPredicate : PredicateBase
    {
        /// <summary>
        /// Adds the three text operators to the six comparisons.
        /// </summary>
        private static readonly string[] _operators = Comparisons.Concat(new string[] { "contains", "starts-with", "ends-with" }).ToArray();

        public StringPredicate(string schemaName, string setName, Type hostType, Type valueType, string property, string exprOperand, bool nullable, bool isArray)
            : base(schemaName, setName, hostType, valueType, property, exprOperand, nullable, isArray)
        {
        }

        /// <summary>
        /// Type names passed to the repository's value-quote functions when literals are built.
        /// </summary>
        public string xType_ { get; set; }

        public string dbType_ { get; set; }

        protected internal override string[] Operators
        {
            get { return _operators; }
        }

        /// <summary>
        /// Accepts only a quoted string. The display text re-quotes it with backslash escapes,
        /// doubling backslashes first so each quote escape stays single: it's is shown as 'it\'s'.
        /// </summary>
        private protected override bool ParseValue(FilterLexer lx)
        {
            string s;
            if (!lx.ReadQuoted(out s)) return false;
            _value = s;
            _valueText = "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            return true;
        }

        protected override void ValueOptions(List<string> values, out string hint, out bool free)
        {
            hint = Resources.StringResources.StrValHint;
            free = true;
        }

        /// <summary>
        /// Escapes the text through rspecs and then wraps it in the value quotes chosen from xType_
        /// and dbType_. The text operators pass the value with its % wildcards already added.
        /// </summary>
        protected override string SqlLiteral(IRepoSpecs rspecs, object v)
        {
            string s = v as string;
            rspecs.escapestring(ref s);
            return rspecs._lvq(xType_, dbType_) + s + rspecs._rvq(xType_, dbType_);
        }
    }

    /// <summary>
    /// Comparisons on a numeric member; the value text goes through the given parser.
    /// </summary>
    public class NumericPredicate : PredicateBase
    {
        /// <summary>
        /// Turns the raw value text into the member's value. An exception or a null result decides
        /// how ParseValue ends.
        /// </summary>
        private readonly Func<string, object> _parser;

        public NumericPredicate(string schemaName, string setName, Type hostType, Type valueType, string property, string exprOperand, bool nullable, bool isArray, Func<string, object> parser)
            : base(schemaName, setName, hostType, valueType, property, exprOperand, nullable, isArray)
        {
            _parser = parser;
        }

        protected internal override string[] Operators
        {
            get { return Comparisons; }
        }

        /// <summary>
        /// Reads the raw token. An empty token or a parser exception fails the parse; a parser
        /// result of null is taken as a null value, like the word null. The raw token is kept as
        /// the display text.
        /// </summary>
        private protected override bool ParseValue(FilterLexer lx)
        {
            string s = lx.ReadRaw();
            if (s == "") return false;
            try
            {
                _value = _parser(s);
            }
            catch (Exception)
            {
                return false;
            }
            _isNull = _value == null;
            _valueText = s;
            return true;
        }

        /// <summary>
        /// Numbers are typed freely; only "null" is offered, and only on a nullable member.
        /// </summary>
        protected override void ValueOptions(List<string> values, out string hint, out bool free)
        {
            if (_nullable) values.Add("null");
            hint = "";
            free = true;
        }
    }

    /// <summary>
    /// Comparisons on a date member. Values are written "yyyy-MM-dd[ HH:mm[:ss[.fff]]][ Utc|Local]";
    /// a member value is compared at millisecond precision, the precision of the written form.
    /// </summary>
    public class DateTimePredicate : PredicateBase
    {
        /// <summary>
        /// The millisecond format used for the display text, the hint and SQL literals.
        /// </summary>
        private const string Format = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Accepted input forms; the FFFFFFF part takes up to seven fraction digits.
        /// </summary>
        private static readonly string[] _formats = new string[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF" };

        /// <summary>
        /// Kind given to a value that does not name one.
        /// </summary>
        private readonly DateTimeKind _kind;

        public DateTimePredicate(string schemaName, string setName, Type hostType, Type valueType, string property, string exprOperand, bool nullable, bool isArray, DateTimeKind kind)
            : base(schemaName, setName, hostType, valueType, property, exprOperand, nullable, isArray)
        {
            _kind = kind;
        }

        protected internal override string[] Operators
        {
            get { return Comparisons; }
        }

        /// <summary>
        /// Reads a date token, then peeks at the next token and joins it as the time only if it
        /// contains a colon. Otherwise the position goes back, leaving that token for the kind word
        /// or for whatever follows. An optional Utc, Local or Unspecified word overrides _kind.
        /// Example: a date followed by 10:30 Utc parses with yyyy-MM-dd HH:mm, gets kind Utc, and
        /// displays with 10:30:00.000 Utc.
        /// </summary>
        private protected override bool ParseValue(FilterLexer lx)
        {
            string text = lx.ReadRaw();
            int pos = lx.Pos;
            lx.SkipWs();
            string time = lx.ReadRaw();
            if (time.IndexOf(':') >= 0)
            {
                text += " " + time;
                pos = lx.Pos;
            }
            lx.Pos = pos;
            lx.SkipWs();
            DateTimeKind kind = _kind;
            string word = lx.ReadWord();
            if (word == "Utc" || word == "Local" || word == "Unspecified")
                kind = (DateTimeKind)Enum.Parse(typeof(DateTimeKind), word);
            else lx.Pos = pos;
            DateTime dt;
            if (!DateTime.TryParseExact(text, _formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return false;
            // SpecifyKind relabels the value without converting it between UTC and local time.
            _value = DateTime.SpecifyKind(dt, kind);
            _valueText = dt.ToString(Format, CultureInfo.InvariantCulture) + " " + kind;
            return true;
        }

        /// <summary>
        /// The hint shows the full format followed by a kind word.
        /// </summary>
        protected override void ValueOptions(List<string> values, out string hint, out bool free)
        {
            if (_nullable) values.Add("null");
            hint = Format + " Utc";
            free = true;
        }

        /// <summary>
        /// Against a literal, the member value is cut to whole milliseconds by subtracting Ticks
        /// modulo TicksPerMillisecond (10,000) before the comparison. Example: a value 12,345 ticks
        /// past a second becomes 10,000 ticks past it, so it equals a literal written to that
        /// millisecond. DateTime comparison looks only at ticks, so the kind on either side does
        /// not change the result. A lastItem operand is not a constant and is compared at full
        /// precision.
        /// </summary>
        protected override Expression Compare(Expression left, string op, Expression right)
        {
            if (right != null && right is ConstantExpression)
            {
                Type u = Nullable.GetUnderlyingType(left.Type);
                Expression v = u != null ? Expression.Property(left, "Value") : left;
                Expression ms = Expression.Call(v, typeof(DateTime).GetMethod("AddTicks"),
                    Expression.Negate(Expression.Modulo(Expression.Property(v, "Ticks"), Expression.Constant(TimeSpan.TicksPerMillisecond))));
                // The literal is rebuilt as a plain DateTime because the truncated member side is
                // no longer nullable; for a nullable member, HasValue guards the result.
                Expression rel = base.Compare(ms, op, Expression.Constant(((ConstantExpression)right).Value, typeof(DateTime)));
                if (u != null) rel = Expression.AndAlso(Expression.Property(left, "HasValue"), rel);
                return rel;
            }
            return base.Compare(left, op, right);
        }

        /// <summary>
        /// The SQL literal uses the millisecond format inside the repository's DateTime value
        /// quotes; the kind is not written.
        /// </summary>
        protected override string SqlLiteral(IRepoSpecs rspecs, object v)
        {
            return rspecs._lvq("DateTime", "DateTime") + ((DateTime)v).ToString(Format, CultureInfo.InvariantCulture) + rspecs._rvq("DateTime", "DateTime");
        }
    }

    /// <summary>
    /// "== true|false" and "!=" on a bool member (false sorts before true).
    /// </summary>
    public class BoolPredicate : PredicateBase
    {
        private static readonly string[] _operators = new string[] { "==", "!=" };

        public BoolPredicate(string schemaName, string setName, Type hostType, Type valueType, string property, string exprOperand, bool nullable, bool isArray)
            : base(schemaName, setName, hostType, valueType, property, exprOperand, nullable, isArray)
        {
        }

        protected internal override string[] Operators
        {
            get { return _operators; }
        }

        /// <summary>
        /// Parsing accepts all six comparisons although only == and != are offered; Compare orders
        /// false as 0 and true as 1.
        /// </summary>
        protected internal override string[] AcceptedOperators
        {
            get { return Comparisons; }
        }

        /// <summary>
        /// Only the bare words true and false are values here; the base class takes null before
        /// this method runs.
        /// </summary>
        private protected override bool ParseValue(FilterLexer lx)
        {
            string w = lx.ReadWord();
            if (w != "true" && w != "false") return false;
            _value = w == "true";
            _valueText = w;
            return true;
        }

        /// <summary>
        /// The values are closed: with free set to false, MatchOps rejects a typed prefix that
        /// matches none of them.
        /// </summary>
        protected override void ValueOptions(List<string> values, out string hint, out bool free)
        {
            values.Add("true");
            values.Add("false");
            if (_nullable) values.Add("null");
            hint = "";
            free = false;
        }

        /// <summary>
        /// The repository decides how a bool is written in SQL.
        /// </summary>
        protected override string SqlLiteral(IRepoSpecs rspecs, object v)
        {
            return rspecs.booleanValue((bool)v);
        }
    }

    /// <summary>
    /// "==" and "!=" with one of the listed values; the other operators of ValueFilter (order and
    /// text matching over the same member) are handed to it.
    /// </summary>
    public class DiscreteValuePredicate<T> : PredicateBase
    {
        private static readonly string[] _operators = new string[] { "==", "!=" };

        /// <summary>
        /// The allowed values, compared by their invariant-culture text.
        /// </summary>
        private readonly T[] _values;
        /// <summary>
        /// Set while the current term uses an operator handled by ValueFilter. Reset clears it, and
        /// while it is set, Output, ToSql and IsCompleted go to it.
        /// </summary>
        private PredicateBase _delegate = null;

        public DiscreteValuePredicate(string schemaName, string setName, Type hostType, Type valueType, string property, string exprOperand, bool nullable, bool isArray, T[] values, bool flag)
            : base(schemaName, setName, hostType, valueType, property, exprOperand, nullable, isArray)
        {
            _values = values;
        }

        /// <summary>
        /// Optional predicate on the same member for operators other than == and !=. When it is
        /// null, only those two are offered or accepted, so the delegate path is never taken.
        /// </summary>
        public PredicateBase ValueFilter { get; set; }

        internal override bool IsCompleted
        {
            get { return _delegate != null ? _delegate.IsCompleted : base.IsCompleted; }
        }

        protected internal override string[] Operators
        {
            // == and != come first, and Union drops the duplicates from ValueFilter.
            get { return ValueFilter == null ? _operators : _operators.Union(ValueFilter.Operators).ToArray(); }
        }

        protected internal override string[] AcceptedOperators
        {
            get { return ValueFilter == null ? _operators : _operators.Union(ValueFilter.AcceptedOperators).ToArray(); }
        }

        protected override void Reset()
        {
            base.Reset();
            _delegate = null;
        }

        /// <summary>
        /// == and != are always parsed here against the listed values, even when ValueFilter also
        /// has them. Any other accepted operator came from ValueFilter, which receives this node's
        /// parent and resumes parsing at the value.
        /// </summary>
        private protected override ParseStatus ParseAfterOp(FilterLexer lx)
        {
            if (_operators.Contains(_op)) return base.ParseAfterOp(lx);
            _delegate = ValueFilter;
            _delegate.Parent_ = Parent_;
            return _delegate.ContinueWith(_op, lx);
        }

        /// <summary>
        /// The value may be quoted or bare and must equal the invariant text of a listed value; the
        /// first match wins. Example: with values 1, 2 and 3, "== 2" parses to the element 2 and
        /// "== 4" fails.
        /// </summary>
        private protected override bool ParseValue(FilterLexer lx)
        {
            string s;
            if (!lx.ReadQuoted(out s)) s = lx.ReadWord();
            foreach (T v in _values)
            {
                if (Convert.ToString(v, CultureInfo.InvariantCulture) == s)
                {
                    _value = v;
                    _valueText = s;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Completion lists every value, plus null on a nullable member, and allows nothing else.
        /// </summary>
        protected override void ValueOptions(List<string> values, out string hint, out bool free)
        {
            values.AddRange(_values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
            if (_nullable) values.Add("null");
            hint = "";
            free = false;
        }

        public override Expression Output(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            if (_delegate != null) return _delegate.Output(d, p, translatestr, out strexpr);
            return base.Output(d, p, translatestr, out strexpr);
        }

        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            if (_delegate != null) _delegate.ToSql(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
            else base.ToSql(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }

        /// <summary>
        /// String values are escaped and quoted as strings; values of other types fall back to
        /// their unquoted invariant text.
        /// </summary>
        protected override string SqlLiteral(IRepoSpecs rspecs, object v)
        {
            if (!(v is string)) return base.SqlLiteral(rspecs, v);
            string s = v as string;
            rspecs.escapestring(ref s);
            return rspecs._lvq("String", null) + s + rspecs._rvq("String", null);
        }
    }

    /// <summary>
    /// "==" / "!=" on a to-one reference, decided on its foreign key: "null", a quoted key, or the
    /// key of lastItem's reference.
    /// </summary>
    public class ObjectPredicate : PredicateBase
    {
        private static readonly string[] _operators = new string[] { "==", "!=" };

        /// <summary>
        /// _fkProperty is the entity's foreign-key member and _fkOperand the member read from
        /// lastItem; they replace the reference member on both sides of the comparison.
        /// </summary>
        private readonly string _fkProperty;
        private readonly string _fkOperand;

        public ObjectPredicate(string schemaName, string setName, Type hostType, Type valueType, string property, string exprOperand, string fkProperty, string fkOperand, bool nullable, bool isArray)
            : base(schemaName, setName, hostType, valueType, property, exprOperand, nullable, isArray)
        {
            _fkProperty = fkProperty;
            _fkOperand = fkOperand;
        }

        protected internal override string[] Operators
        {
            get { return _operators; }
        }

        /// <summary>
        /// The comparison and the SQL column use the foreign key, while the display text still
        /// names the reference member.
        /// </summary>
        protected override string LeftMember
        {
            get { return _fkProperty; }
        }

        protected override string RightMember
        {
            get { return _fkOperand; }
        }

        /// <summary>
        /// A key is given as a quoted string and is re-quoted for display with the same escapes as
        /// StringPredicate.
        /// </summary>
        private protected override bool ParseValue(FilterLexer lx)
        {
            string s;
            if (!lx.ReadQuoted(out s)) return false;
            _value = s;
            _valueText = "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            return true;
        }

        protected override void ValueOptions(List<string> values, out string hint, out bool free)
        {
            // null is always offered, whatever the nullability, and any key may be typed.
            values.Add("null");
            hint = "";
            free = true;
        }

        /// <summary>
        /// The key is escaped and written as a GUID-typed literal in the repository's value quotes.
        /// </summary>
        protected override string SqlLiteral(IRepoSpecs rspecs, object v)
        {
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            rspecs.escapestring(ref s);
            return rspecs._lvq("GUID", null) + s + rspecs._rvq("GUID", null);
        }
    }
}
