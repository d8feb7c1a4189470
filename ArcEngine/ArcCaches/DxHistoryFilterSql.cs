/*
 * Translates a DataColumn-style filter expression into SQL text for SQL Server or, in SQLite mode,
 * into SQL that calls ARC_* functions and the ARC_FILTER collation. The constructor splits the
 * expression into tokens. Translate or TranslateSqlite then runs a precedence-climbing Parse over
 * those tokens, using shared position and depth state, and builds a tree of Value nodes. Parse
 * only returns if every token was consumed. The root is then rendered through AsPredicate. Names
 * are resolved against the schema DataTable's columns, and CheckLength caps every fragment it is
 * applied to at 64 KiB by throwing FormatException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace ArcEngine.ArcCaches
{
    // Translates the supported DataColumn.Expression subset to SQL.
    internal sealed class DxHistoryFilterSql
    {
        /// <summary>
        /// Size cap applied to generated fragments. Checks run before most concatenations, so
        /// repeated wrapping fails early instead of building huge strings.
        /// </summary>
        private const int MaxSqlLength = 64 * 1024;
        /// <summary>
        /// Function names that may pass through unchanged as ordinary calls once none of Atom's
        /// special translations match.
        /// </summary>
        private static readonly string[] KnownFunctions = { "CONVERT", "IIF", "ISNULL", "LEN", "SUBSTRING", "TRIM" };
        /// <summary>
        /// Collects every UTF-16 code unit that char.IsWhiteSpace accepts, except the space itself,
        /// because TrimSql maps all of these onto space. The loop counter is an int so it can reach
        /// char.MaxValue without wrapping.
        /// </summary>
        private static char[] GetTrimWhitespace()
        {
            var values = new List<char>();
            for (var index = 0; index <= char.MaxValue; index++)
                if (index != ' ' && char.IsWhiteSpace((char)index))
                    values.Add((char)index);

            return values.ToArray();
        }
        private static readonly char[] TrimWhitespace = GetTrimWhitespace();
        /// <summary>
        /// Nests one REPLACE per whitespace character so that every whitespace becomes a space.
        /// LTRIM/RTRIM on that normalized copy then locate the first and last kept characters, and
        /// SUBSTRING cuts those positions out of the original. N'#' is appended before each LEN
        /// because SQL Server LEN ignores trailing spaces. Example: tab,'a','b',space gives value "
        /// ab ", start 5-4+1=2, length LEN("ab#")-1=2, so the result is "ab".
        /// </summary>
        private static string TrimSql(string original)
        {
            // SQL Server TRIM defaults to SPACE; DataColumn trims all Unicode whitespace.
            var value = original;
            foreach (var character in TrimWhitespace)
            {
                // Checked on every pass; the margin of 30 covers the REPLACE wrapper text added
                // around the growing value.
                CheckLength(value.Length + 30);
                value = "REPLACE(" + value + ",N'" + character + "',N' ')";
            }

            // The final text holds the original once, the normalized value three times, and fixed
            // SUBSTRING/LEN text.
            CheckLength(original.Length + value.Length * 3 + 120);
            return "SUBSTRING(" + original + ",LEN(" + value + "+N'#')-LEN(LTRIM(" + value +
                ")+N'#')+1,LEN(LTRIM(RTRIM(" + value + "))+N'#')-1)";
        }
        /// <summary>
        /// Throws the same exception type the parser uses for syntax errors.
        /// </summary>
        private static void CheckLength(int length)
        {
            if (length > MaxSqlLength) throw new FormatException("Translated history filter is too long.");
        }
        /// <summary>
        /// Sums each argument plus one comma before joining, so an oversized argument list fails
        /// before the joined string is built.
        /// </summary>
        private static string JoinArguments(List<string> values)
        {
            var length = 0;
            foreach (var value in values)
            {
                length += value.Length + 1; CheckLength(length);
            }
            return string.Join(",", values.ToArray());
        }

        /// <summary>
        /// Text keeps the raw token, delimiters and escapes included. Quote holds the opening
        /// delimiter (' [ ` #), or '\0' for bare words, numbers and operators. Take matches only
        /// unquoted tokens, so 'AND' or [OR] never acts as a keyword.
        /// </summary>
        private sealed class Token
        {
            internal string Text; internal char Quote;
            internal Token(string text, char quote = '\0') { Text = text; Quote = quote; }
        }
        private readonly List<Token> tokens = new List<Token>();
        private readonly DataTable schema;
        private readonly bool sqlite;
        /// <summary>
        /// Index of the next unconsumed token, shared by Take, Parse and Atom.
        /// </summary>
        private int position;
        /// <summary>
        /// Current Parse recursion depth, limited to 128.
        /// </summary>
        private int depth;
        /// <summary>
        /// One parsed subexpression. Boolean marks 0/1/NULL truth values. Predicate marks Sql that
        /// is already a SQL condition rather than a value. Trimmed lets TRIM skip re-wrapping a
        /// trimmed result. ClrType, where known, drives SQLite concatenation and CONVERT to CAST.
        /// </summary>
        private sealed class Value
        {
            internal string Sql; private string logicalOperator; private Value left, right;
            internal bool Boolean, Predicate, Trimmed; internal Type ClrType;
            internal Value(string sql, bool boolean = false, bool predicate = false, bool trimmed = false, Type clrType = null)
            { CheckLength(sql.Length); Sql = sql; Boolean = boolean; Predicate = predicate; Trimmed = trimmed; ClrType = clrType; }
            /// <summary>
            /// Keeps AND/OR as a tree with empty Sql, because its rendering depends on whether the
            /// parent asks for a predicate or a scalar.
            /// </summary>
            internal static Value Logical(string op, Value a, Value b)
            { return new Value("", true){ logicalOperator = op, left = a, right = b }; }
            /// <summary>
            /// Logical nodes render as parenthesized conditions. A Boolean scalar is compared to 1,
            /// so both 0 and NULL fail the filter. A non-Boolean scalar here is a FormatException.
            /// </summary>
            internal string AsPredicate()
            {
                if (logicalOperator != null)
                {
                    var first = left.AsPredicate(); var second = right.AsPredicate();
                    CheckLength(first.Length + second.Length + 8);
                    return "(" + first + " " + logicalOperator + " " + second + ")";
                }
                if (Predicate) return Sql;
                if (!Boolean) throw new FormatException("History filter requires a Boolean clause.");
                return "(" + Sql + " = 1)";
            }
            /// <summary>
            /// Renders a 0/1/NULL value. An OR chain becomes one CASE: 1 if any term is 1, else 0
            /// if any term is 0, else NULL. Example: terms 0 and NULL match the second WHEN and
            /// give 0.
            /// </summary>
            internal string AsScalar()
            {
                if (logicalOperator != null)
                {
                    if (logicalOperator == "OR")
                    {
                        var orTerms = new List<Value>(); CollectOrTerms(orTerms);
                        var yesTerms = new List<string>(); var noTerms = new List<string>();
                        // 80 covers the fixed CASE text. Each term appears twice, plus its " =
                        // 1"/" = 0" suffix and the " OR " joiner.
                        var orLength = 80;
                        foreach (var term in orTerms)
                        {
                            var scalar = term.AsScalar();
                            orLength += scalar.Length * 2 + 24;
                            CheckLength(orLength);
                            yesTerms.Add(scalar + " = 1"); noTerms.Add(scalar + " = 0");
                        }
                        return "(CASE WHEN " + string.Join(" OR ", yesTerms.ToArray()) + " THEN 1 WHEN " +
                            string.Join(" OR ", noTerms.ToArray()) + " THEN 0 ELSE NULL END)";
                    }
                    // AND yields 0 when a is 0, b when a is 1, and NULL otherwise. Example: a NULL
                    // and b 0 gives NULL. Each side appears twice, hence the doubled length check.
                    var a = left.AsScalar(); var b = right.AsScalar();
                    CheckLength(a.Length * 2 + b.Length * 2 + 120);
                    return "(CASE WHEN " + a + " = 0 THEN 0 WHEN " + a + " = 1 THEN " + b + " ELSE NULL END)";
                }
                // Non-predicate Sql is already scalar. A predicate maps TRUE to 1 and FALSE to 0,
                // and when it is UNKNOWN neither WHEN holds, so it maps to NULL.
                if (!Predicate) return Sql;
                CheckLength(Sql.Length * 2 + 80);
                return "(CASE WHEN " + Sql + " THEN 1 WHEN NOT (" + Sql + ") THEN 0 ELSE NULL END)";
            }
            /// <summary>
            /// Flattens nested ORs left to right, so A OR B OR C becomes one three-term CASE rather
            /// than nested CASEs.
            /// </summary>
            private void CollectOrTerms(List<Value> terms)
            {
                if (logicalOperator == "OR") { left.CollectOrTerms(terms); right.CollectOrTerms(terms); return; }
                terms.Add(this);
            }
        }

        private DxHistoryFilterSql(DataTable schema, string expression, bool sqlite=false)
        {
            this.schema = schema; this.sqlite = sqlite;
            // Null and over-long input are rejected before tokenizing.
            if (expression == null || expression.Length > FilterPreparation.MaxFilterLength)
                throw new FormatException("History filter exceeds the 16,384 character limit.");

            for (var index = 0; index < expression.Length; )
            {
                if (char.IsWhiteSpace(expression[index])) { index++; continue; }
                var start = index; var c = expression[index++];
                // Delimited tokens: '...' strings, [..] and `..` names, and #..# dates. Inside
                // brackets a backslash skips the next character; inside quotes a doubled
                // apostrophe stays part of the literal. Atom strips the delimiters later.
                if (c == '\'' || c == '[' || c == '`' || c == '#')
                {
                    var terminator = c == '[' ? ']' : c; var closed = false;
                    while (index < expression.Length)
                    {
                        var ch = expression[index++];
                        if (c == '[' && ch == '\\' && index < expression.Length) index++;
                        else if (ch == terminator)
                        {
                            // A doubled apostrophe does not close the string literal.
                            if (c == '\'' && index < expression.Length && expression[index] == terminator) index++;
                            else { closed = true; break; }
                        }
                    }
                    if (!closed) throw new FormatException("Unclosed history literal or identifier.");
                    AddToken(expression.Substring(start, index - start), c);
                    continue;
                }
                // Identifiers may contain dots, so a.b is one token.
                if (char.IsLetter(c) || c == '_')
                {
                    while (index < expression.Length &&
                        (char.IsLetterOrDigit(expression[index]) || expression[index] == '_' || expression[index] == '.')) index++;
                    AddToken(expression.Substring(start, index - start));
                    continue;
                }
                // Numbers are digits and dots with an optional exponent and sign; their text is
                // passed through unchanged.
                if (char.IsDigit(c) || c == '.')
                {
                    while (index < expression.Length && (char.IsDigit(expression[index]) || expression[index] == '.')) index++;
                    if (index < expression.Length && (expression[index] == 'e' || expression[index] == 'E'))
                    {
                        index++;
                        if (index < expression.Length && (expression[index] == '+' || expression[index] == '-')) index++;
                        while (index < expression.Length && char.IsDigit(expression[index])) index++;
                    }
                    AddToken(expression.Substring(start, index - start));
                    continue;
                }
                // Any other character is a one-character token, except <=, <> and >=, which are
                // kept as pairs.
                if (index < expression.Length && ((c == '<' && (expression[index] == '=' || expression[index] == '>')) ||
                    (c == '>' && expression[index] == '='))) index++;
                AddToken(expression.Substring(start, index - start));
            }
        }
        private void AddToken(string text, char quote = '\0')
        {
            tokens.Add(new Token(text, quote));
            // Caps the token count at 4096.
            if (tokens.Count > 4096) throw new FormatException("Too many history filter terms.");
        }
        /// <summary>
        /// Whitespace-only input gives "" (no filter). Leftover tokens such as a trailing ")"
        /// throw. A root that is not Boolean, such as "Freq + 1", fails in AsPredicate.
        /// </summary>
        internal static string Translate(DataTable schema, string expression)
        {
            if (string.IsNullOrWhiteSpace(expression)) return "";
            var parser = new DxHistoryFilterSql(schema, expression);
            var value = parser.Parse(0);
            if (parser.position != parser.tokens.Count) throw new FormatException("Unexpected history filter token.");
            var sql = value.AsPredicate(); CheckLength(sql.Length); return sql;
        }
        /// <summary>
        /// Same flow as Translate, with the SQLite-specific rendering enabled.
        /// </summary>
        internal static string TranslateSqlite(DataTable schema, string expression)
        {
            if (string.IsNullOrWhiteSpace(expression)) return "";
            var parser = new DxHistoryFilterSql(schema, expression, true);
            var value = parser.Parse(0);
            if (parser.position != parser.tokens.Count) throw new FormatException("Unexpected history filter token.");
            var sql = value.AsPredicate(); CheckLength(sql.Length); return sql;
        }
        /// <summary>
        /// Case-insensitive match on the current unquoted token; position advances only on a match.
        /// </summary>
        private bool Take(string word)
        {
            if (position >= tokens.Count || tokens[position].Quote != 0 ||
                !string.Equals(tokens[position].Text, word, StringComparison.OrdinalIgnoreCase)) return false;
            position++; return true;
        }
        private void Need(string word) { if (!Take(word)) throw new FormatException("Expected " + word); }
        /// <summary>
        /// Precedence climbing: the levels are OR 10, AND 20, comparisons/LIKE/IN/IS/NOT 40, + -
        /// 50, * / % 60. Right operands parse at level+1, so A - B - C becomes ((A - B) - C).
        /// Prefix NOT parses at 30, so NOT A = 1 means NOT (A = 1). Unary signs parse at 70,
        /// tighter than any binary operator.
        /// </summary>
        private Value Parse(int minimum)
        {
            if (++depth > 128) throw new FormatException("History filter nesting is too deep.");
            try
            {
            Value left;
            if (Take("NOT"))
            {
                var operand = Parse(30); if (!operand.Boolean) throw new FormatException("History Boolean operand required.");
                // NOT renders as scalar = 0, so NOT NULL stays NULL and fails as a filter.
                left = new Value("(" + operand.AsScalar() + " = 0)", true, true);
            }
            else if (Take("+")) left = new Value("(+" + Parse(70).AsScalar() + ")");
            else if (Take("-")) left = new Value("(-" + Parse(70).AsScalar() + ")");
            else if (Take("(")) { left = Parse(0); Need(")"); }
            else left = Atom();

            while (position < tokens.Count)
            {
                // Quoted tokens and unknown symbols such as ")" or "," get level -1. This ends the
                // loop and leaves them for the caller that expects them.
                var op = tokens[position].Quote == 0 ? tokens[position].Text.ToUpperInvariant() : "";
                var level = op == "OR" ? 10 : op == "AND" ? 20 : op == "=" || op == "<>" || op == "<" ||
                    op == ">" || op == "<=" || op == ">=" || op == "LIKE" || op == "IN" || op == "IS" || op == "NOT" ? 40 :
                    op == "+" || op == "-" ? 50 : op == "*" || op == "/" || op == "%" ? 60 : -1;
                if (level < minimum) break;
                position++;
                // A NOT after an operand is accepted only as NOT LIKE or NOT IN.
                if (op == "NOT") { if (Take("LIKE")) op = "NOT LIKE"; else { Need("IN"); op = "NOT IN"; } }
                // IS takes no right operand, only NULL or NOT NULL.
                if (op == "IS")
                {
                    var negative = Take("NOT"); Need("NULL");
                    left = new Value("(" + left.AsScalar() + (negative ? " IS NOT NULL)" : " IS NULL)"), true, true);
                    continue;
                }
                if (op == "IN" || op == "NOT IN")
                {
                    // Each IN list item is a full expression parsed from level 0.
                    Need("("); var values = new List<string>(); values.Add(Parse(0).AsScalar());
                    while (Take(",")) values.Add(Parse(0).AsScalar()); Need(")");
                    left = new Value("(" + left.AsScalar() + " " + op + " (" + JoinArguments(values) + "))", true, true);
                    continue;
                }
                var right = Parse(level + 1);
                if (op == "AND" || op == "OR")
                {
                    // Comparisons are Boolean, so A = 1 AND B works only if B is Boolean too (a
                    // bool column, TRUE/FALSE/NULL, or a comparison).
                    if (!left.Boolean || !right.Boolean) throw new FormatException("History Boolean operands required.");
                    left = Value.Logical(op, left, right); continue;
                }
                // SQLite LIKE goes through ARC_LIKE, whose 1/0 result is compared to pick LIKE or
                // NOT LIKE.
                if (sqlite && (op == "LIKE" || op == "NOT LIKE"))
                {
                    left = new Value("(ARC_LIKE(" + left.AsScalar() + "," + right.AsScalar() + ") = " +
                        (op == "LIKE" ? "1" : "0") + ")", true, true); continue;
                }
                // In SQLite, + concatenates with || only when both sides are known strings. /
                // multiplies by 1.0 so it is not integer division. Other operators render infix,
                // and comparisons (level 40) become Boolean predicates.
                if (sqlite && op == "+" && left.ClrType == typeof(string) && right.ClrType == typeof(string))
                    left = new Value("((" + left.AsScalar() + " || " + right.AsScalar() + ") COLLATE ARC_FILTER)", clrType: typeof(string));
                else if (sqlite && op == "/")
                    left = new Value("(1.0 * " + left.AsScalar() + " / " + right.AsScalar() + ")");
                else
                    left = new Value("(" + left.AsScalar() + " " + op + " " + right.AsScalar() + ")",
                    level == 40, level == 40);
            }
            return left;
            }
            finally { depth--; }
        }
        /// <summary>
        /// Consumes a single operand: a literal, a function call or a column reference.
        /// </summary>
        private Value Atom()
        {
            if (position == tokens.Count) throw new FormatException("Missing history operand.");
            var token = tokens[position++];
            // String literals keep their quotes and doubled apostrophes, which matches SQL string
            // syntax.
            if (token.Quote == '\'') return new Value(token.Text, clrType: typeof(string));
            // Date literals become ticks in SQLite and a quoted string otherwise; in SQLite an
            // unparseable date throws FormatException from DateTime.Parse.
            if (token.Quote == '#')
            {
                var literal = token.Text.Substring(1, token.Text.Length - 2);
                if (sqlite) return new Value(DateTime.Parse(literal, CultureInfo.InvariantCulture).Ticks.ToString(CultureInfo.InvariantCulture), clrType: typeof(DateTime));
                return new Value("'" + literal.Replace("'", "''") + "'");
            }
            var name = token.Text;
            // Delimited names are unescaped and never treated as keywords or function names.
            if (token.Quote == '[' || token.Quote == '`') name = name.Substring(1, name.Length - 2).Replace("\\]", "]").Replace("\\\\", "\\");
            else
            {
                // NULL is marked Boolean so it can be an operand of AND, OR and NOT.
                if (string.Equals(name, "TRUE", StringComparison.OrdinalIgnoreCase)) return new Value("1", true);
                if (string.Equals(name, "FALSE", StringComparison.OrdinalIgnoreCase)) return new Value("0", true);
                if (string.Equals(name, "NULL", StringComparison.OrdinalIgnoreCase)) return new Value("NULL", true);
                if (char.IsDigit(name[0]) || name[0] == '.') return new Value(name);
                // A bare name followed by "(" is a function call, and its argument list may be
                // empty.
                if (Take("("))
                {
                    var arguments = new List<Value>();
                    if (!Take(")"))
                    {
                        arguments.Add(Parse(0));
                        while (Take(",")) arguments.Add(Parse(0));
                        Need(")");
                    }
                    // The IIF condition renders as a predicate; the result is Boolean only when
                    // both branches are.
                    if (string.Equals(name, "IIF", StringComparison.OrdinalIgnoreCase) && arguments.Count == 3)
                        return new Value("(CASE WHEN " + arguments[0].AsPredicate() + " THEN " +
                            arguments[1].AsScalar() + " ELSE " + arguments[2].AsScalar() + " END)",
                            arguments[1].Boolean && arguments[2].Boolean);
                    var convertedArgument = new List<string>();
                    foreach (var argument in arguments) convertedArgument.Add(argument.AsScalar());
                    // CONVERT to Int32 becomes CAST only for these small integral and Boolean
                    // types; in SQLite any other CONVERT runs as ARC_CONVERT, elsewhere it passes
                    // through unchanged.
                    if (string.Equals(name, "CONVERT", StringComparison.OrdinalIgnoreCase) && arguments.Count == 2 && convertedArgument[1] == "'System.Int32'" &&
                        (arguments[0].ClrType == typeof(bool) || arguments[0].ClrType == typeof(byte) ||
                        arguments[0].ClrType == typeof(short) || arguments[0].ClrType == typeof(int)))
                        return new Value("CAST(" + convertedArgument[0] + " AS int)", clrType: typeof(int));
                    if (sqlite && string.Equals(name, "CONVERT", StringComparison.OrdinalIgnoreCase) && arguments.Count == 2)
                        return convertedArgument[1] == "'System.String'" ?
                            new Value("(ARC_CONVERT(" + JoinArguments(convertedArgument) + ") COLLATE ARC_FILTER)", clrType: typeof(string)) :
                            new Value("ARC_CONVERT(" + JoinArguments(convertedArgument) + ")", convertedArgument[1] == "'System.Boolean'");
                    if (string.Equals(name, "TRIM", StringComparison.OrdinalIgnoreCase) && convertedArgument.Count == 1)
                        return arguments[0].Trimmed ?
                            arguments[0] : new Value(sqlite ? "(ARC_TRIM(" + convertedArgument[0] + ") COLLATE ARC_FILTER)" : TrimSql(convertedArgument[0]), trimmed: true, clrType: typeof(string));
                    if (string.Equals(name, "ISNULL", StringComparison.OrdinalIgnoreCase) && arguments.Count == 2)
                        return new Value("(CASE WHEN " + convertedArgument[0] + " IS NULL THEN " +
                            convertedArgument[1] + " ELSE " + convertedArgument[0] + " END)",
                            arguments[0].Boolean && arguments[1].Boolean);
                    // SQL Server LEN drops trailing spaces, so '#' is appended and 1 subtracted:
                    // 'ab ' gives LEN('ab #')-1 = 3.
                    if (string.Equals(name, "LEN", StringComparison.OrdinalIgnoreCase) && convertedArgument.Count == 1)
                        return new Value(sqlite ? "ARC_LEN(" + convertedArgument[0] + ")" : "(LEN(" + convertedArgument[0] + " + N'#') - 1)");
                    if (sqlite && string.Equals(name, "SUBSTRING", StringComparison.OrdinalIgnoreCase) && convertedArgument.Count == 3)
                        return new Value("(ARC_SUBSTRING(" + JoinArguments(convertedArgument) + ") COLLATE ARC_FILTER)", clrType: typeof(string));
                    // Any remaining known function is emitted under the name as typed; an unknown
                    // name throws.
                    if (Array.IndexOf(KnownFunctions, name.ToUpperInvariant()) < 0)
                        throw new FormatException("Unsupported history function: " + name);
                    return new Value(name + "(" + JoinArguments(convertedArgument) + ")");
                }
            }
            // First case-insensitive column match wins. Every name, Snr, FtSkimmer and Beacon
            // included, must exist in the schema.
            DataColumn column = null;
            foreach (DataColumn candidate in schema.Columns)
                if (string.Equals(candidate.ColumnName, name, StringComparison.OrdinalIgnoreCase)) { column = candidate; break; }
            if (column == null) throw new FormatException("Unknown history field: " + name);
            // Snr reads the SkimDb column when the schema has one, and otherwise stays on Snr.
            if (string.Equals(name, "Snr", StringComparison.OrdinalIgnoreCase))
                foreach (DataColumn candidate in schema.Columns)
                    if (string.Equals(candidate.ColumnName, "SkimDb", StringComparison.OrdinalIgnoreCase))
                    {
                        column = candidate; break;
                    }
            // FtSkimmer expands to a fixed predicate over the Skimmer and Mode columns.
            if (string.Equals(name, "FtSkimmer", StringComparison.OrdinalIgnoreCase))
                return new Value("(COALESCE([Skimmer],0)=1 AND (COALESCE([Mode],'')='FT4' OR COALESCE([Mode],'')='FT8'))",
                    true, true);
            // Beacon tests Call suffixes and Comment keywords; SQLite delegates this to
            // ARC_BEACON.
            if (string.Equals(name, "Beacon", StringComparison.OrdinalIgnoreCase))
            {
                if (sqlite) return new Value("ARC_BEACON([Call],[Comment])", true);
                return new Value("(RIGHT(UPPER(ISNULL([Call],N'')),2)=N'/B' OR RIGHT(UPPER(ISNULL([Call],N'')),4)=N'/BCN' OR " +
                    "CHARINDEX(N'BEACON',UPPER(ISNULL([Comment],N'')))>0 OR CHARINDEX(N'NCDXF',UPPER(ISNULL([Comment],N'')))>0 OR " +
                    "CHARINDEX(N'BCN',UPPER(ISNULL([Comment],N'')))>0 OR CHARINDEX(N'IBP',UPPER(ISNULL([Comment],N'')))>0)",
                    true, true);
            }
            // Column names are bracket-quoted, with ] doubled.
            var sql = "[" + column.ColumnName.Replace("]", "]]") + "]";
            // In SQLite, dates go through ARC_DATE and strings get the ARC_FILTER collation.
            if (sqlite && column.DataType == typeof(DateTime)) sql = "ARC_DATE(" + sql + ")";
            if (sqlite && column.DataType == typeof(string)) sql = "(" + sql + " COLLATE ARC_FILTER)";
            // A column is Boolean only when its DataType is bool, and it is never a predicate.
            return new Value(sql, column.DataType == typeof(bool), false, false, column.DataType);
        }
    }
}
