/*
 * Rewrites a filter expression so that rows that are FT4 or FT8 skimmer spots must also satisfy a
 * derived Yes condition, and separately reports whether a filter has a branch that uses ftskimmer
 * together with a skim field. Both paths lex the text into tokens and split it recursively at the
 * last top-level OR, then AND, then a leading NOT or a "(...) = literal" wrapper, down to leaf
 * comparisons. Apply turns each leaf into Value, Yes and No expressions and combines them by
 * operator rules; HasCt1bohFtBranch collects one bit mask per alternative branch. Apply's results
 * are cached under one lock with FIFO limits on entries and bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ArcEngine.ArcCaches
{
    internal static class FtFilterPolicy
    {
        /// <summary>
        /// Cache, CacheOrder and _cacheBytes change together and only while Cache is locked;
        /// CacheOrder holds each cached key once, oldest first.
        /// </summary>
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();
        private static readonly Queue<string> CacheOrder = new Queue<string>();
        internal const string IsFt = "(ISNULL(Skimmer,False) AND (ISNULL(Mode,'')='FT4' OR ISNULL(Mode,'')='FT8'))";
        internal const int CacheEntryLimit = 4096;
        internal const int CacheByteLimit = 16 * 1024 * 1024;
        private static int _cacheBytes;

        /// <summary>
        /// These builders fold only the literal text "False": And("x","False") gives "False" and
        /// Or("False","y") gives "y"; "True" is never folded.
        /// </summary>
        private static string And(string a, string b) { return a == "False" || b == "False" ? "False" : "(" + a + " AND " + b + ")"; }
        private static string Or(string a, string b) { return a == "False" ? b : b == "False" ? a : "(" + a + " OR " + b + ")"; }
        private static string Not(string a) { return "(NOT " + a + ")"; }
        private static string Bool(string a) { return "IIF(" + a + ",True,False)"; }


        /// <summary>
        /// True when some branch's mask has bits 1 and 4 set and bit 2 clear. For example
        /// "ftskimmer AND skimvalid" gives {1}×{4} = {5} and returns true, while "ftskimmer OR
        /// skimvalid" gives {1, 4} and returns false. A blank filter returns false; a malformed one
        /// throws FormatException.
        /// </summary>
        internal static bool HasCt1bohFtBranch(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return false;
            var tokens = Lex(filter);
            foreach (int mask in WarningBranches(tokens, 0, tokens.Count, false, 0))
                if ((mask & 7) == 5) return true;
            return false;
        }

        /// <summary>
        /// Returns one mask per branch: bit 1 marks ftskimmer in its plain sense, bit 2 ftskimmer
        /// negated, and bit 4 any of the six skim fields. The inverted flag tracks an odd number of
        /// enclosing NOTs or false-comparison wrappers, so De Morgan decides how the two sides of
        /// an operator combine.
        /// </summary>
        private static HashSet<int> WarningBranches(List<Token> tokens, int start, int end, bool inverted, int depth)
        {
            // Recursion deeper than 128 levels and empty ranges, as in "a AND" or "()", are
            // rejected.
            if (depth > 128 || start >= end) throw new FormatException("Invalid filter grouping.");
            if (tokens[start].Text == "(" && Closing(tokens, start, end) == end - 1) return WarningBranches(tokens, start + 1, end - 1, inverted, depth + 1);
            foreach (var op in new[] { "OR", "AND" })
            {
                int depthBefore = 0;
                // Scanning right to left at parenthesis depth zero finds the last top-level OR
                // before any AND, so OR binds loosest and both operators group from the left.
                for (int i = end - 1; i >= start; --i)
                {
                    if (tokens[i].Text == ")") { ++depthBefore; continue; }
                    if (tokens[i].Text == "(") { --depthBefore; continue; }
                    if (depthBefore == 0 && tokens[i].Is(op))
                    {
                        var left = WarningBranches(tokens, start, i, inverted, depth + 1);
                        var right = WarningBranches(tokens, i + 1, end, inverted, depth + 1);
                        // OR, or AND under inversion, gives separate branches, so the mask sets
                        // are united; AND, or OR under inversion, must hold together, so every
                        // left mask is ORed with every right mask.
                        bool parentInvertedBranches = (op == "AND") == inverted;
                        if (parentInvertedBranches) { left.UnionWith(right); return left; }
                        var result = new HashSet<int>();
                        foreach (int a in left) foreach (int b in right) result.Add(a | b);
                        return result;
                    }
                }
            }

            if (tokens[start].Is("NOT"))
                return WarningBranches(tokens, start + 1, end, !inverted, depth + 1);
            // A parenthesised expression compared with TRUE, FALSE, 1 or 0 is unwrapped, flipping
            // the inversion when it is compared equal to false or unequal to true.
            if (tokens[start].Text == "(" && Closing(tokens, start, end) == end - 3 &&
                (tokens[end - 2].Text == "=" || tokens[end - 2].Text == "<>") &&
                (tokens[end - 1].Is("TRUE") || tokens[end - 1].Is("FALSE") ||
                 tokens[end - 1].Text == "0" || tokens[end - 1].Text == "1"))
            {
                bool literal = tokens[end - 1].Is("FALSE") || tokens[end - 1].Text == "0";
                if (tokens[end - 2].Text == "<>") literal = !literal;
                return WarningBranches(tokens, start + 1, end - 3, inverted != literal, depth + 1);
            }

            int mask = 0;
            for (int i = start; i < end; ++i)
            {
                var token = tokens[i];
                string name = token.Text;
                // Bracketed or backquoted names are unwrapped; other non-identifier tokens such as
                // numbers and strings are ignored.
                if (name.StartsWith("[") || name.StartsWith("`")) name = name.Substring(1, name.Length - 2);
                else if (!token.Identifier) continue;
                if (name.Equals("ftskimmer", StringComparison.OrdinalIgnoreCase))
                {
                    bool boolean = inverted;
                    // In a three-token comparison the literal on the other side sets the sense:
                    // for non-inverted "ftskimmer = 0", boolean becomes false ^ (true ^ false) =
                    // true and bit 2 is set, while a bare "ftskimmer" sets bit 1.
                    if (end - start == 3 &&
                        (tokens[start + 1].Text == "=" || tokens[start + 1].Text == "<>"))
                    {
                        var literal = tokens[i == start ? end - 1 : start];
                        bool literalIsFalse = literal.Is("FALSE") || literal.Text == "0";
                        boolean ^= literalIsFalse ^ tokens[start + 1].Text == "<>";
                    }
                    mask |= boolean ? 2 : 1;
                }
                foreach (string field in new[] { "skimvalid", "skimbusted", "skimqsy", "skimunknown", "skimctycnt", "skimfreqqsy" })
                    if (name.Equals(field, StringComparison.OrdinalIgnoreCase)) mask |= 4;
            }
            return new HashSet<int> { mask };
        }

        internal static string Apply(string filter)
        {
            // A blank filter is treated as "True", so it is rewritten and cached like any other.
            filter = string.IsNullOrWhiteSpace(filter) ? "True" : filter;
            string cached;
            lock (Cache)
            {
                if (Cache.TryGetValue(filter, out cached)) return cached;
                // The length limit is checked only on a cache miss; any text already cached passed
                // it when it was added.
                if (filter.Length > FilterPreparation.MaxFilterLength) throw new FormatException("FT filter is too long.");
                var tokens = Lex(filter);
                var p = Parse(tokens, 0, tokens.Count, 0);
                // The middle clause is the IsFt text: the original filter must still hold, and
                // rows matching IsFt must also satisfy Yes. Results over the size limit below
                // throw and are not cached.
                string result = "(" + filter + ") AND (NOT (ISNULL(Skimmer,False) AND (ISNULL(Mode,'')='FT4' OR ISNULL(Mode,'')='FT8')) OR " + p.Yes + ")";
                if (result.Length > 16 * 1024) throw new FormatException("FT filter is too complex.");
                int entryBytes = FilterCacheBudget.EstimateEntryBytes(filter, result);
                // An entry larger than the whole byte budget is returned without caching, so it
                // cannot empty the cache.
                if (entryBytes > CacheByteLimit) return result;
                while (Cache.Count >= CacheEntryLimit || _cacheBytes + entryBytes > CacheByteLimit)
                {
                    string oldest = CacheOrder.Dequeue();
                    string evicted;
                    if (Cache.TryGetValue(oldest, out evicted))
                    {
                        Cache.Remove(oldest);
                        _cacheBytes -= FilterCacheBudget.EstimateEntryBytes(oldest, evicted);
                    }
                }
                Cache.Add(filter, result);
                CacheOrder.Enqueue(filter);
                _cacheBytes += entryBytes;
                return result;
            }
        }

        // value = filter IS boolean; yes = filter IS true; no = filter IS false.
        private static Proof Parse(List<Token> tokens, int start, int end, int depth)
        {
            if (depth > 128 || start >= end) throw new FormatException("Invalid FT filter grouping.");
            if (tokens[start].Text == "(" && Closing(tokens, start, end) == end - 1) return Parse(tokens, start + 1, end - 1, depth + 1);
            foreach (var op in new[] { "OR", "AND" })
            {
                int depthBefore = 0;
                for (int i = end - 1; i >= start; --i)
                {
                    if (tokens[i].Text == ")") { ++depthBefore; continue; }
                    if (tokens[i].Text == "(") { --depthBefore; continue; }
                    if (depthBefore == 0 && tokens[i].Is(op))
                    {
                        var left = Parse(tokens, start, i, depth + 1);
                        var right = Parse(tokens, i + 1, end, depth + 1);
                        // For AND, Yes holds when one side is Yes and the other side's Value
                        // holds; No holds when either side is No.
                        if (op == "AND")
                            return new Proof(And(left.Value, right.Value), Or(And(left.Yes, right.Value), And(right.Yes, left.Value)), Or(left.No, right.No));
                        // For OR, Yes holds when either side is Yes; No holds when one side is No
                        // and the other side's Value is false.
                        return new Proof(Or(left.Value, right.Value), Or(left.Yes, right.Yes), Or(And(left.No, Not(right.Value)), And(right.No, Not(left.Value))));
                    }
                }
            }
            if (tokens[start].Is("NOT"))
            {
                var inner = Parse(tokens, start + 1, end, depth + 1);
                // NOT negates Value and swaps Yes with No.
                return new Proof(Not(inner.Value), inner.No, inner.Yes);
            }
            if (tokens[start].Text == "(" && Closing(tokens, start, end) == end - 3 &&
                (tokens[end - 2].Text == "=" || tokens[end - 2].Text == "<>") &&
                (tokens[end - 1].Is("TRUE") || tokens[end - 1].Is("FALSE") ||
                 tokens[end - 1].Text == "0" || tokens[end - 1].Text == "1"))
            {
                var inner = Parse(tokens, start + 1, end - 3, depth + 1);
                bool inverted = tokens[end - 1].Is("FALSE") || tokens[end - 1].Text == "0";
                if (tokens[end - 2].Text == "<>") inverted = !inverted;
                // Comparing with FALSE or 0, or with <> TRUE or 1, is handled like NOT; the other
                // forms return the inner proof unchanged.
                return inverted ? new Proof(Not(inner.Value), inner.No, inner.Yes) : inner;
            }
            // Fallback for ordinary data-column comparisons: the expression is
            // rendered with ftskimmer true and false, so OR and NOT stay three-valued.
            string value = Render(tokens, start, end, "True");
            // For the leaf "ftskimmer" the two renderings are "True" and "False", so Yes becomes
            // (IIF(True,True,False) AND (NOT IIF(False,True,False))); a leaf without ftskimmer
            // renders the same both times and gets Yes and No of "False".
            string negative = Render(tokens, start, end, "False");
            string b = Bool(value);
            if (value == negative) return new Proof(b, "False", "False");
            return new Proof(b, And(b, Not(Bool(negative))), And(Not(b), Bool(negative)));
        }

        /// <summary>
        /// Returns the index of the parenthesis closing the one at start, or -1; callers compare it
        /// with the range end so "(a) OR (b)" is not stripped as one group.
        /// </summary>
        private static int Closing(List<Token> tokens, int start, int end)
        {
            int depth = 0;
            for (int i = start; i < end; ++i)
            {
                if (tokens[i].Text == "(") ++depth;
                if (tokens[i].Text == ")" && --depth == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Joins tokens with single spaces, replacing each ftskimmer identifier with the given
        /// literal; quoted tokens keep their raw text.
        /// </summary>
        private static string Render(List<Token> tokens, int start, int end, string ft)
        {
            var sb = new StringBuilder();
            for (int i = start; i < end; ++i)
            {
                if (i > start) sb.Append(' ');
                sb.Append(tokens[i].Is("ftskimmer") ? ft : tokens[i].Text);
            }
            return sb.ToString();
        }

        sealed class Token
        {
            internal string Text; internal bool Identifier;
            internal Token(string text, bool identifier) { Text = text; Identifier = identifier; }
            /// <summary>
            /// Only identifier tokens match, so a quoted 'OR' or a bracketed [AND] never acts as an
            /// operator.
            /// </summary>
            internal bool Is(string text) { return Identifier && Text.Equals(text, StringComparison.OrdinalIgnoreCase); }
        }

        sealed class Proof
        {
            internal string Value, Yes, No;
            internal Proof(string value, string yes, string no) { Value = value; Yes = yes; No = no; }
        }

        private static List<Token> Lex(string text)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i])) { ++i; continue; }
                int start = i; char c = text[i++];
                bool identifier = false;
                // Quoted strings, #...# literals and [..] or `..` names become single
                // non-identifier tokens; a doubled quote continues a string, and inside brackets a
                // backslash skips the next character.
                if (c == '\'' || c == '#' || c == '[' || c == '`')
                {
                    char closing = c == '[' ? ']' : c; bool closed = false;
                    while (i < text.Length)
                    {
                        char q = text[i++];
                        if (c == '[' && q == '\\' && i < text.Length) { ++i; continue; }
                        if (q == closing)
                        {
                            if (c == '\'' && i < text.Length && text[i] == '\'') { ++i; continue; }
                            closed = true; break;
                        }
                    }
                    if (!closed) throw new FormatException("Unclosed FT filter token.");
                    string raw = text.Substring(start, i - start);
                    // A bracketed or backquoted ftskimmer becomes the bare identifier, so Render
                    // and Is treat every spelling alike.
                    if ((c == '[' || c == '`') && raw.Substring(1, raw.Length - 2).Equals("ftskimmer", StringComparison.OrdinalIgnoreCase)) tokens.Add(new Token("ftskimmer", true));
                    else tokens.Add(new Token(raw, false));
                    continue;
                }
                if (char.IsLetter(c) || c == '_')
                {
                    identifier = true;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.')) ++i;
                }
                else if (char.IsDigit(c) || c == '.')
                {
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.')) ++i;
                    if (i < text.Length && (text[i] == 'e' || text[i] == 'E'))
                    {
                        ++i;
                        if (i < text.Length && (text[i] == '+' || text[i] == '-')) ++i;
                        while (i < text.Length && char.IsDigit(text[i])) ++i;
                    }
                }
                else if (i < text.Length && ((c == '<' && (text[i] == '=' || text[i] == '>')) || (c == '>' && text[i] == '=')))
                    ++i;
                // Any other character, such as =, ( or -, becomes a one-character token, except
                // that <=, <> and >= are read as one token.
                tokens.Add(new Token(text.Substring(start, i - start), identifier));
            }
            return tokens;
        }
    }
}
