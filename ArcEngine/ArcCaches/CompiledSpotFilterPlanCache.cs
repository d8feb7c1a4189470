/*
 * Parses a small filter language against a DataTable schema, compiles it to a delegate and caches
 * the result by exact filter text. Failed compilations are cached too, as entries with no
 * delegate. Prepare lexes and parses outside the lock, then stores the entry under the lock,
 * evicting oldest-first to stay within an entry count and an estimated byte total. TryMatch finds
 * a prepared entry and returns false without running it when any referenced field is null or
 * DBNull. Otherwise it runs the delegate on a row array indexed by column ordinal. Predicates
 * yield 1, 0 or -1 (unknown), and a row matches only when the tree yields 1 and IsFt is false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace ArcEngine.ArcCaches
{
    /// <summary>
    /// Bounded cache of compiled delegates for a supported subset of spot filter expressions.
    /// Filters are keyed by their exact text and evaluated with three-valued logic against
    /// row values laid out by the schema's column ordinals.
    /// </summary>
    internal sealed class CompiledSpotFilterPlanCache
    {
        /// <summary>
        /// Maximum number of cached entries; the eviction loop in Prepare makes room before a new
        /// key pushes the count past this.
        /// </summary>
        internal const int EntryLimit = 2048;
        /// <summary>
        /// Budget for the sum of FilterCacheBudget estimates of all cached keys, not measured
        /// memory.
        /// </summary>
        internal const int ByteLimit = 16 * 1024 * 1024;
        /// <summary>
        /// Lex throws once a filter produces more than this many tokens, excluding the End
        /// sentinel.
        /// </summary>
        internal const int TokenLimit = 4096;
        /// <summary>
        /// Counted by Parser.Add for every created node; parentheses add no node.
        /// </summary>
        internal const int NodeLimit = 2048;
        /// <summary>
        /// Depth grows by one per grammar level, so one parenthesised group costs four levels (Or,
        /// And, Not, Primary) and nesting is limited to about 31 groups.
        /// </summary>
        internal const int DepthLimit = 128;

        private readonly DataTable schema;
        /// <summary>
        /// Holds both compiled and failed entries under the exact filter text, compared ordinally,
        /// so filters differing only in case or spacing are separate keys.
        /// </summary>
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Insertion order of the keys in entries, used for oldest-first eviction; a key is
        /// enqueued only when it is added.
        /// </summary>
        private readonly Queue<string> order = new Queue<string>();
        private readonly object gate = new object();
        /// <summary>
        /// Running sum of EstimateEntryBytes over the cached keys; it is recomputed from the key on
        /// eviction, so the two estimates must agree.
        /// </summary>
        private int cacheBytes;

        internal CompiledSpotFilterPlanCache(DataTable schema)
        {
            if (schema == null) throw new ArgumentNullException("schema");
            this.schema = schema;
        }

        /// <summary>
        /// Returns true when the filter compiles to a delegate. Either way the outcome is cached,
        /// so a rejected filter is not parsed again while it remains cached.
        /// </summary>
        internal bool Prepare(string filter)
        {
            // Blank or overlong text is rejected without creating a cache entry.
            if (string.IsNullOrWhiteSpace(filter) || filter.Length > FilterPreparation.MaxFilterLength) return false;

            lock (gate)
            {
                Entry existing;
                // A cached failure returns false here without compiling again.
                if (entries.TryGetValue(filter, out existing)) return existing.Match != null;
            }

            // Compilation runs outside the lock; concurrent first callers may compile the same filter,
            // and the first one to reach the second lock stores its entry.
            Entry compiled = TryCompile(filter);
            int incomingBytes = FilterCacheBudget.EstimateEntryBytes(filter);
            // An entry that alone exceeds the byte budget is compiled and reported but never
            // stored, so it is compiled again on every call.
            if (incomingBytes > ByteLimit) return compiled.Match != null;
            lock (gate)
            {
                Entry existingAfterCompile;
                // Another thread may have stored this filter while compilation ran outside the
                // lock; its entry wins and this compiled one is discarded.
                if (entries.TryGetValue(filter, out existingAfterCompile)) return existingAfterCompile.Match != null;
                // Evicts oldest keys until both limits fit. Example: with 2048 entries cached, one
                // key is dequeued before adding; with 10 entries filling 16 MiB minus 50 bytes,
                // entries are removed until the incoming estimate fits.
                while (order.Count > 0 && (entries.Count >= EntryLimit || cacheBytes + incomingBytes > ByteLimit))
                {
                    string evicted = order.Dequeue();
                    // Remove is checked so the byte total is only reduced for a key that was
                    // actually present.
                    if (entries.Remove(evicted)) cacheBytes -= FilterCacheBudget.EstimateEntryBytes(evicted);
                }
                entries.Add(filter, compiled);
                order.Enqueue(filter);
                cacheBytes += incomingBytes;
            }
            return compiled.Match != null;
        }

        /// <summary>
        /// Returns false when there is no compiled entry, a referenced field is null or DBNull, or
        /// evaluation throws one of the listed exception types; result is then false. True means
        /// result holds the match outcome.
        /// </summary>
        internal bool TryMatch(string filter, object[] values, out bool result)
        {
            result = false;
            Entry entry;
            // Only the lookup is locked; the delegate runs outside the lock, since compiled
            // entries are never modified after creation.
            lock (gate) { if (!entries.TryGetValue(filter, out entry) || entry.Match == null) return false; }
            // Any required field lacking a value declines the match, so within this path
            // comparisons on required fields never reach their -1 branches.
            foreach (int ordinal in entry.RequiredOrdinals)
            {
                if (values[ordinal] == null || values[ordinal] == DBNull.Value) return false;
            }
            try { result = entry.Match(values); return true; }
            catch (Exception exception)
            {
                // These types cover bad casts, conversions, out-of-range ordinals in a short
                // values array and similar data problems; they decline the match, while any other
                // exception propagates.
                if (exception is DataException || exception is FormatException || exception is InvalidCastException ||
                    exception is ArgumentException || exception is ArithmeticException || exception is IndexOutOfRangeException) return false;
                throw;
            }
        }

        /// <summary>
        /// Builds the delegate from the parse tree, or an entry with a null delegate when parsing
        /// or building fails with one of the caught exception types.
        /// </summary>
        private Entry TryCompile(string filter)
        {
            try
            {
                Parser parser = new Parser(schema, filter);
                Node tree = parser.Parse();
                ParameterExpression row = Expression.Parameter(typeof(object[]), "spot");
                // Only a strict 1 is accepted, so unknown (-1) and false (0) both reject the row.
                Expression strict = Expression.Equal(tree.Build(row), Expression.Constant((sbyte)1));
                // The IsFt check below needs both columns, so a schema without them makes every
                // filter fail to compile.
                if (!schema.Columns.Contains("Skimmer") || !schema.Columns.Contains("Mode")) throw new ArgumentException("The native schema lacks Skimmer or Mode.");
                Expression notFt = Expression.Not(Call("IsFt", row,
                    Expression.Constant(schema.Columns["Skimmer"].Ordinal),
                    Expression.Constant(schema.Columns["Mode"].Ordinal),
                    Expression.Constant(schema.Locale.CompareInfo),
                    Expression.Constant(schema.CaseSensitive)));
                // AndAlso short-circuits, so IsFt only runs for rows the filter tree already
                // accepted.
                return new Entry(Expression.Lambda<Func<object[], bool>>(Expression.AndAlso(strict, notFt), row).Compile(), parser.RequiredOrdinals);
            }
            catch (Exception exception)
            {
                // Parser Fail throws NotSupportedException and Lex throws FormatException for
                // unclosed strings; these become a cached failure rather than an error for the
                // caller.
                if (exception is NotSupportedException || exception is FormatException || exception is ArgumentException ||
                    exception is InvalidOperationException || exception is OverflowException) return new Entry(null, null);
                throw;
            }
        }

        private enum TokenKind { Identifier, Number, String, Symbol, End }
        /// <summary>
        /// A null Match marks a filter that failed to compile; RequiredOrdinals lists the columns
        /// the parser resolved.
        /// </summary>
        private sealed class Entry { internal readonly Func<object[], bool> Match; internal readonly int[] RequiredOrdinals; internal Entry(Func<object[], bool> match, int[] requiredOrdinals) { Match = match; RequiredOrdinals = requiredOrdinals; } }
        private sealed class Token
        {
            internal readonly TokenKind Kind; internal readonly string Text;
            internal Token(TokenKind kind, string text) { Kind = kind; Text = text; }
            /// <summary>
            /// Case-insensitive, so keywords such as and, Or and NOT match in any case.
            /// </summary>
            internal bool Is(string value) { return Text.Equals(value, StringComparison.OrdinalIgnoreCase); }
        }
        /// <summary>
        /// Build returns an expression of type sbyte carrying the three-valued result 1, 0 or -1.
        /// </summary>
        private abstract class Node { internal abstract Expression Build(ParameterExpression row); }
        private sealed class BooleanFieldNode : Node
        {
            private readonly int ordinal;
            internal BooleanFieldNode(int value) { ordinal = value; }
            /// <summary>
            /// A bare Boolean field acts as a predicate; ReadBoolean maps a missing value to 0, not
            /// -1.
            /// </summary>
            internal override Expression Build(ParameterExpression row) { return Call("ReadBoolean", row, Expression.Constant(ordinal)); }
        }
        /// <summary>
        /// Folded constant: TRUE or a number-to-number comparison fixed at parse time.
        /// </summary>
        private sealed class ConstantNode : Node { private readonly sbyte value; internal ConstantNode(bool accepted) { value = (sbyte)(accepted ? 1 : 0); } internal override Expression Build(ParameterExpression row) { return Expression.Constant(value); } }
        private sealed class NotNode : Node { private readonly Node child; internal NotNode(Node value) { child = value; } internal override Expression Build(ParameterExpression row) { return Call("TriNot", child.Build(row)); } }
        private sealed class BinaryNode : Node
        {
            private readonly Node left; private readonly Node right; private readonly bool and;
            internal BinaryNode(Node a, Node b, bool conjunction) { left = a; right = b; and = conjunction; }
            /// <summary>
            /// Both operands are always evaluated because they are method arguments; TriAnd and
            /// TriOr only combine the two sbyte results.
            /// </summary>
            internal override Expression Build(ParameterExpression row) { return Call(and ? "TriAnd" : "TriOr", left.Build(row), right.Build(row)); }
        }
        private sealed class ComparisonNode : Node
        {
            private readonly int ordinal; private readonly string operation; private readonly object value; private readonly Type type;
            private readonly CompareInfo compareInfo; private readonly bool caseSensitive;
            internal ComparisonNode(DataColumn column, string op, object literal)
            {
                // The table's locale and case sensitivity are captured at parse time and baked
                // into the compiled expression as constants.
                ordinal = column.Ordinal; operation = op; value = literal; type = column.DataType; compareInfo = column.Table.Locale.CompareInfo; caseSensitive = column.Table.CaseSensitive;
            }
            internal override Expression Build(ParameterExpression row)
            {
                if (type == typeof(string))
                    return Call("CompareText", row, Expression.Constant(ordinal), Expression.Constant((string)value),
                        Expression.Constant(operation), Expression.Constant(compareInfo), Expression.Constant(caseSensitive));
                if (type == typeof(bool)) return Call("CompareBoolean", row, Expression.Constant(ordinal), Expression.Constant((bool)value), Expression.Constant(operation));
                // Numeric literals and column values are both compared as double, so decimal and
                // long values lose precision beyond double range.
                return Call("CompareNumber", row, Expression.Constant(ordinal), Expression.Constant(Convert.ToDouble(value, CultureInfo.InvariantCulture)), Expression.Constant(operation));
            }
        }
        private sealed class LikeNode : Node
        {
            private readonly int ordinal; private readonly int mode; private readonly string literal; private readonly bool negate;
            private readonly CompareInfo compareInfo; private readonly bool caseSensitive;
            internal LikeNode(DataColumn column, string pattern, bool inverted)
            {
                ordinal = column.Ordinal; negate = inverted; compareInfo = column.Table.Locale.CompareInfo; caseSensitive = column.Table.CaseSensitive;
                // Mode 0 for both ends (contains), 1 for a leading percent only (suffix), 2 for a
                // trailing percent only (prefix); AllowLike has already required at least one.
                bool leading = pattern[0] == '%'; bool trailing = pattern[pattern.Length - 1] == '%';
                mode = leading && trailing ? 0 : leading ? 1 : 2;
                // Strips the wildcard ends, for example "%abc%" gives mode 0 and "abc", "%abc"
                // gives mode 1 and "abc", and "abc%" gives mode 2 and "abc".
                literal = pattern.Substring(leading ? 1 : 0, pattern.Length - (leading ? 1 : 0) - (trailing ? 1 : 0));
            }
            internal override Expression Build(ParameterExpression row) { return Call("CompareLike", row, Expression.Constant(ordinal), Expression.Constant(literal), Expression.Constant(mode), Expression.Constant(negate), Expression.Constant(compareInfo), Expression.Constant(caseSensitive)); }
        }

        private sealed class Parser
        {
            /// <summary>
            /// Position indexes tokens; nodes counts created nodes against NodeLimit; required
            /// collects every field ordinal the filter refers to.
            /// </summary>
            private readonly DataTable schema; private readonly List<Token> tokens; private int position; private int nodes;
            private readonly HashSet<int> required = new HashSet<int>();
            internal Parser(DataTable schema, string filter) { this.schema = schema; tokens = Lex(filter); }
            /// <summary>
            /// Returns a fresh copy of the set each time, in set enumeration order.
            /// </summary>
            internal int[] RequiredOrdinals { get { int[] result = new int[required.Count]; required.CopyTo(result); return result; } }
            private Token Current { get { return tokens[position]; } }
            /// <summary>
            /// Past the end it returns the End sentinel, so lookahead never indexes out of range.
            /// </summary>
            private Token Next { get { return position + 1 < tokens.Count ? tokens[position + 1] : tokens[tokens.Count - 1]; } }
            private Token Take() { return tokens[position++]; }
            private bool Eat(string text) { if (!Current.Is(text)) return false; position++; return true; }

            /// <summary>
            /// Precedence is OR lowest, then AND, then NOT, then primaries; any token left over
            /// after a full parse fails the filter.
            /// </summary>
            internal Node Parse()
            {
                Node result = ParseOr(0);
                if (Current.Kind != TokenKind.End) Fail("Unsupported filter token.");
                return result;
            }
            private Node ParseOr(int depth)
            {
                Guard(depth); Node left = ParseAnd(depth + 1);
                while (Eat("OR")) left = Add(new BinaryNode(left, ParseAnd(depth + 1), false));
                return left;
            }
            private Node ParseAnd(int depth)
            {
                Guard(depth); Node left = ParseNot(depth + 1);
                while (Eat("AND")) left = Add(new BinaryNode(left, ParseNot(depth + 1), true));
                return left;
            }
            /// <summary>
            /// NOT recurses on itself, so NOT NOT x nests two NotNodes, each costing one depth
            /// level.
            /// </summary>
            private Node ParseNot(int depth) { Guard(depth); if (Eat("NOT")) return Add(new NotNode(ParseNot(depth + 1))); return ParsePrimary(depth + 1); }
            private Node ParsePrimary(int depth)
            {
                Guard(depth);
                if (Eat("("))
                {
                    Node inner = ParseOr(depth + 1); if (!Eat(")")) Fail("Missing closing parenthesis."); return inner;
                }
                // Take consumes the keyword and its text decides the constant value.
                if (Current.Is("TRUE") || Current.Is("FALSE")) return Add(new ConstantNode(Take().Is("TRUE")));
                if (Current.Kind == TokenKind.Number)
                {
                    double left = ParseNumber(Take()); string numericOperation = ReadOperator();
                    if (Current.Kind != TokenKind.Number) Fail("Constant comparison requires a number.");
                    // A comparison between two numbers is folded at parse time, for example "1 <
                    // 2" becomes a constant 1 node.
                    return Add(new ConstantNode(CompareDoubles(left, ParseNumber(Take()), numericOperation)));
                }
                if (Current.Kind != TokenKind.Identifier) Fail("Expected an allowlisted field.");
                string name = Take().Text;
                // This field name is rejected explicitly even if the schema has it.
                if (name.Equals("FTSkimmer", StringComparison.OrdinalIgnoreCase)) Fail("FT proof is not allowlisted.");
                if (!schema.Columns.Contains(name)) Fail("The native schema does not resolve this field.");
                // Columns with an Expression are computed columns and are rejected.
                DataColumn column = schema.Columns[name]; if (!string.IsNullOrEmpty(column.Expression)) Fail("Computed fields are not allowlisted.");
                // Recorded before the operator is known, so even bare Boolean fields make TryMatch
                // decline rows where they are null.
                required.Add(column.Ordinal);
                // A field followed by AND, OR, a closing parenthesis or the end is a bare
                // predicate and must be Boolean.
                if (Current.Is("AND") || Current.Is("OR") || Current.Is(")") || Current.Kind == TokenKind.End)
                {
                    if (column.DataType != typeof(bool)) Fail("A non-Boolean field cannot be a predicate.");
                    return Add(new BooleanFieldNode(column.Ordinal));
                }
                string operation;
                // LIKE and NOT LIKE are recognised only for string columns; NOT LIKE needs a
                // two-token lookahead since NOT alone is also a prefix operator.
                if (column.DataType == typeof(string) && Eat("LIKE")) operation = "LIKE";
                else if (column.DataType == typeof(string) && Current.Is("NOT") && Next.Is("LIKE")) { position += 2; operation = "NOT LIKE"; }
                else operation = ReadOperator();
                object literal = null;
                if (column.DataType == typeof(string))
                {
                    if (Current.Kind != TokenKind.String) Fail("Text operation is not allowlisted.");
                    literal = Take().Text;
                    if (operation == "LIKE" || operation == "NOT LIKE")
                    {
                        if (!AllowLike((string)literal)) Fail("LIKE pattern is not allowlisted.");
                        return Add(new LikeNode(column, (string)literal, operation == "NOT LIKE"));
                    }
                    if (operation != "=" && operation != "<>") Fail("Text operation is not allowlisted.");
                }
                else if (column.DataType == typeof(bool))
                {
                    // Boolean fields only support equal or not-equal against TRUE or FALSE.
                    if ((!Current.Is("TRUE") && !Current.Is("FALSE")) || (operation != "=" && operation != "<>")) Fail("Boolean operation is not allowlisted.");
                    literal = Take().Is("TRUE");
                }
                else if (IsNumeric(column.DataType)) { if (Current.Kind != TokenKind.Number) Fail("Numeric comparison requires a number."); literal = ParseNumber(Take()); }
                else Fail("Field type is not allowlisted.");
                return Add(new ComparisonNode(column, operation, literal));
            }
            /// <summary>
            /// Increments before checking, so the 2049th node fails the filter.
            /// </summary>
            private Node Add(Node node) { if (++nodes > NodeLimit) Fail("Compiled filter node limit exceeded."); return node; }
            private void Guard(int depth) { if (depth > DepthLimit) Fail("Compiled filter depth limit exceeded."); }
            private string ReadOperator()
            {
                // Single-character symbols and two-character pairs come from Lex; anything else,
                // such as "!", fails here.
                if (Current.Kind != TokenKind.Symbol || (Current.Text != "=" && Current.Text != "<>" && Current.Text != ">" && Current.Text != "<" && Current.Text != ">=" && Current.Text != "<=")) Fail("Comparison operation is not allowlisted.");
                return Take().Text;
            }
            private static double ParseNumber(Token token)
            {
                // Overflowing literals such as "1e400" parse to infinity and are rejected, as is
                // any text the invariant parser cannot read.
                double value; if (!double.TryParse(token.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value)) Fail("Invalid numeric literal.");
                return value;
            }
            private static void Fail(string message) { throw new NotSupportedException(message); }
            /// <summary>
            /// Accepts only a single literal with a percent at one or both ends: "%abc%" and "abc%"
            /// pass, while "abc", "%", "%a%b%", "% abc%" and patterns with star or brackets fail.
            /// </summary>
            private static bool AllowLike(string pattern)
            {
                if (string.IsNullOrEmpty(pattern) || pattern.IndexOf('*') >= 0 || pattern.IndexOf('[') >= 0 || pattern.IndexOf(']') >= 0) return false;
                bool leading = pattern[0] == '%'; bool trailing = pattern[pattern.Length - 1] == '%';
                if (!leading && !trailing) return false;
                int start = leading ? 1 : 0; int length = pattern.Length - start - (trailing ? 1 : 0);
                if (length <= 0) return false; string inner = pattern.Substring(start, length);
                // The inner text may not contain another percent or begin or end with a space.
                return inner.IndexOf('%') < 0 && inner.Trim(' ') == inner;
            }
        }

        /// <summary>
        /// Splits the filter into identifiers, quoted strings, numbers and symbols; whitespace only
        /// separates tokens.
        /// </summary>
        private static List<Token> Lex(string filter)
        {
            List<Token> tokens = new List<Token>(); int i = 0;
            while (i < filter.Length)
            {
                if (char.IsWhiteSpace(filter[i])) { i++; continue; }
                char current = filter[i];
                if (char.IsLetter(current) || current == '_')
                {
                    int start = i++;
                    while (i < filter.Length && (char.IsLetterOrDigit(filter[i]) || filter[i] == '_')) i++;
                    tokens.Add(new Token(TokenKind.Identifier, filter.Substring(start, i - start)));
                }
                else if (current == '\'')
                {
                    i++; StringBuilder value = new StringBuilder(); bool closed = false;
                    while (i < filter.Length)
                    {
                        // A doubled quote inside a string is one literal quote, so 'O''Brien'
                        // yields O'Brien; a single quote closes the string.
                        if (filter[i] == '\'') { if (i + 1 < filter.Length && filter[i + 1] == '\'') { value.Append('\''); i += 2; continue; } i++; closed = true; break; }
                        value.Append(filter[i++]);
                    }
                    if (!closed) throw new FormatException("Unclosed compiled-filter string.");
                    tokens.Add(new Token(TokenKind.String, value.ToString()));
                }
                else if (char.IsDigit(current) || current == '.' || ((current == '-' || current == '+') && i + 1 < filter.Length && (char.IsDigit(filter[i + 1]) || filter[i + 1] == '.')))
                {
                    int start = i++;
                    while (i < filter.Length && (char.IsDigit(filter[i]) || filter[i] == '.')) i++;
                    // Optional exponent with its own sign; digits after it are consumed and
                    // validity is checked later by ParseNumber.
                    if (i < filter.Length && (filter[i] == 'e' || filter[i] == 'E')) { i++; if (i < filter.Length && (filter[i] == '+' || filter[i] == '-')) i++; while (i < filter.Length && char.IsDigit(filter[i])) i++; }
                    tokens.Add(new Token(TokenKind.Number, filter.Substring(start, i - start)));
                }
                else
                {
                    // Only <=, <> and >= form two-character symbols; every other character,
                    // including >, < and parentheses, becomes a one-character symbol.
                    int width = i + 1 < filter.Length && ((current == '<' && (filter[i + 1] == '=' || filter[i + 1] == '>')) || (current == '>' && filter[i + 1] == '=')) ? 2 : 1;
                    tokens.Add(new Token(TokenKind.Symbol, filter.Substring(i, width))); i += width;
                }
                if (tokens.Count > TokenLimit) throw new NotSupportedException("Compiled filter token limit exceeded.");
            }
            // The End sentinel lets Current and Next stay in range after the last real token.
            tokens.Add(new Token(TokenKind.End, "<end>")); return tokens;
        }

        // Private static methods in this outer type are the only delegate targets.
        private static Expression Call(string method, params Expression[] arguments)
        {
            // Resolves helper methods of this class by name at build time; each name used with
            // Call must match one of the private static methods below.
            return Expression.Call(typeof(CompiledSpotFilterPlanCache).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static), arguments);
        }
        private static bool IsNumeric(Type type)
        {
            // Only these seven types count as numeric; other types such as uint or ulong fail in
            // ParsePrimary.
            return type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
        }
        private static bool CompareDoubles(double left, double right, string operation)
        {
            if (operation == "=") return left == right;
            if (operation == "<>") return left != right;
            if (operation == ">") return left > right;
            if (operation == "<") return left < right;
            if (operation == ">=") return left >= right;
            // Falls through to less-or-equal, the only remaining operator ReadOperator allows.
            return left <= right;
        }
        private static sbyte ReadBoolean(object[] row, int ordinal)
        {
            object value = row[ordinal];
            // Missing values read as 0 (false), not as unknown.
            return value == null || value == DBNull.Value ? (sbyte)0 : (((bool)value) ? (sbyte)1 : (sbyte)0);
        }
        private static sbyte CompareBoolean(object[] row, int ordinal, bool expected, string operation)
        {
            object value = row[ordinal]; if (value == null || value == DBNull.Value) return -1;
            // Unknown becomes -1; otherwise equality with the literal is inverted for "<>".
            bool result = ((bool)value) == expected; return (operation == "=" ? result : !result) ? (sbyte)1 : (sbyte)0;
        }
        private static sbyte CompareNumber(object[] row, int ordinal, double expected, string operation)
        {
            object value = row[ordinal]; if (value == null || value == DBNull.Value) return -1;
            // The value must convert to double; a failed conversion throws and TryMatch declines
            // the row.
            return CompareDoubles(Convert.ToDouble(value, CultureInfo.InvariantCulture), expected, operation) ? (sbyte)1 : (sbyte)0;
        }
        private static sbyte CompareText(object[] row, int ordinal, string expected, string operation, CompareInfo compareInfo, bool caseSensitive)
        {
            object value = row[ordinal]; if (value == null || value == DBNull.Value) return -1;
            // Trailing spaces on both sides are ignored, so "ab  " equals "ab"; leading spaces
            // still count.
            string actual = ((string)value).TrimEnd(' ');
            string right = expected.TrimEnd(' ');
            // A case-insensitive table also ignores kana type and width during comparison.
            CompareOptions options = caseSensitive ? CompareOptions.None : (CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth);
            bool result = compareInfo.Compare(actual, right, options) == 0;
            return (operation == "=" ? result : !result) ? (sbyte)1 : (sbyte)0;
        }
        private static sbyte CompareLike(object[] row, int ordinal, string literal, int mode, bool negate, CompareInfo compareInfo, bool caseSensitive)
        {
            object value = row[ordinal]; if (value == null || value == DBNull.Value) return -1;
            string actual = ((string)value).TrimEnd(' ');
            CompareOptions options = caseSensitive ? CompareOptions.None : (CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth);
            // Trailing spaces are trimmed only from the value, since AllowLike already rules out
            // edge spaces in the literal.
            bool result = mode == 0 ? compareInfo.IndexOf(actual, literal, options) >= 0 : mode == 1 ? compareInfo.IsSuffix(actual, literal, options) : compareInfo.IsPrefix(actual, literal, options);
            return (negate ? !result : result) ? (sbyte)1 : (sbyte)0;
        }
        // Values: 1 true, 0 false, -1 unknown.
        private static sbyte TriNot(sbyte value) { return value < 0 ? (sbyte)-1 : (value == 1 ? (sbyte)0 : (sbyte)1); }
        private static sbyte TriAnd(sbyte left, sbyte right) { return left == 0 || right == 0 ? (sbyte)0 : (left < 0 || right < 0 ? (sbyte)-1 : (sbyte)1); }
        private static sbyte TriOr(sbyte left, sbyte right) { return left == 1 || right == 1 ? (sbyte)1 : (left < 0 || right < 0 ? (sbyte)-1 : (sbyte)0); }
        /// <summary>
        /// True when Skimmer is true and Mode, with trailing spaces trimmed, equals FT4 or FT8
        /// under the table's comparison rules; such rows never match.
        /// </summary>
        private static bool IsFt(object[] row, int skimmerOrdinal, int modeOrdinal, CompareInfo compareInfo, bool caseSensitive)
        {
            object skimmer = row[skimmerOrdinal];
            // Missing Skimmer or Mode values count as not FT, so the row can still match.
            object mode = row[modeOrdinal]; if (skimmer == null || skimmer == DBNull.Value || !(bool)skimmer || mode == null || mode == DBNull.Value) return false;
            string actually = ((string)mode).TrimEnd(' ');
            CompareOptions options = caseSensitive ? CompareOptions.None : (CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth);
            return compareInfo.Compare(actually, "FT4", options) == 0 || compareInfo.Compare(actually, "FT8", options) == 0;
        }
    }

    /// <summary>
    /// Rough size estimate for one cached filter entry, counting two bytes per string character.
    /// </summary>
    internal static class FilterCacheBudget
    {
        /// <summary>
        /// Fixed per-entry allowance added to the character cost.
        /// </summary>
        private const int EntryOverheadBytes = 96;

        internal static int EstimateEntryBytes(string key)
        {
            // Example: a 10-character key gives 96 + 20 = 116 bytes; a null key gives 96.
            return EntryOverheadBytes + (key == null ? 0 : key.Length * 2);
        }

        internal static int EstimateEntryBytes(string key, string value)
        {
            // Adds the value's characters at the same two-byte rate.
            return EntryOverheadBytes + (key == null ? 0 : key.Length * 2) + (value == null ? 0 : value.Length * 2);
        }
    }
}
