using System;
using System.Collections.Generic;
using System.Text;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Splits filter text into tokens the filter helpers rewrite. Every character of the input is
    /// kept in some token, so joining the token texts gives the input back.
    /// </summary>
    internal static class FilterText
    {
        internal enum Kind { Space, Text, Date, Name, Word, Number, Operator, Open, Close, Comma, Other }

        internal sealed class Token
        {
            internal Kind Kind;
            internal string Text;
            /// <summary>For Text tokens: the value between the quotes, escapes undone.</summary>
            internal string Value;
            /// <summary>For Text tokens: false when the input ended before the closing quote.</summary>
            internal bool Closed = true;

            internal Token(Kind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            internal bool Is(string word)
            {
                return Kind == Kind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
            }
        }

        internal static bool IsComparison(Token token)
        {
            if (token == null)
                return false;
            if (token.Kind == Kind.Operator)
            {
                switch (token.Text)
                {
                    case "=": case "<>": case "<": case ">": case "<=": case ">=": case "!=": case "==":
                        return true;
                }
                return false;
            }
            return token.Is("LIKE");
        }

        internal static List<Token> Tokenize(string text)
        {
            var tokens = new List<Token>();
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                var start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                    tokens.Add(new Token(Kind.Space, text.Substring(start, i - start)));
                }
                else if (c == '\'' || c == '"' || c == '`')
                {
                    var value = new StringBuilder();
                    var closed = false;
                    i++;
                    while (i < text.Length)
                    {
                        if (text[i] == c)
                        {
                            if (c != '`' && i + 1 < text.Length && text[i + 1] == c) { value.Append(c); i += 2; continue; }
                            closed = true;
                            i++;
                            break;
                        }
                        value.Append(text[i++]);
                    }
                    tokens.Add(new Token(Kind.Text, text.Substring(start, i - start)) { Value = value.ToString(), Closed = closed });
                }
                else if (c == '#' && StartsValue(tokens))
                {
                    i++;
                    while (i < text.Length && text[i] != '#') i++;
                    i = Math.Min(i + 1, text.Length);
                    tokens.Add(new Token(Kind.Date, text.Substring(start, i - start)));
                }
                else if (c == '[')
                {
                    i++;
                    while (i < text.Length && text[i] != ']')
                    {
                        if (text[i] == '\\' && i + 1 < text.Length) i++;
                        i++;
                    }
                    i = Math.Min(i + 1, text.Length);
                    tokens.Add(new Token(Kind.Name, text.Substring(start, i - start)));
                }
                else if (c == '-' && i + 1 < text.Length && (char.IsDigit(text[i + 1]) || text[i + 1] == '.') && StartsValue(tokens))
                {
                    i++;
                    i = ReadWord(text, i);
                    tokens.Add(new Token(Kind.Number, text.Substring(start, i - start)));
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '*' || c == '%' || c == '/')
                {
                    i = ReadWord(text, i);
                    var word = text.Substring(start, i - start);
                    tokens.Add(new Token(IsNumber(word) ? Kind.Number : Kind.Word, word));
                }
                else if (c == '(') { i++; tokens.Add(new Token(Kind.Open, "(")); }
                else if (c == ')') { i++; tokens.Add(new Token(Kind.Close, ")")); }
                else if (c == ',') { i++; tokens.Add(new Token(Kind.Comma, ",")); }
                else
                {
                    var pair = i + 1 < text.Length ? text.Substring(i, 2) : string.Empty;
                    if (pair == "<=" || pair == ">=" || pair == "<>" || pair == "!=" || pair == "==" || pair == "&&" || pair == "||")
                    {
                        i += 2;
                        tokens.Add(new Token(Kind.Operator, pair));
                    }
                    else
                    {
                        i++;
                        tokens.Add(new Token(c == '=' || c == '<' || c == '>' || c == '+' || c == '-' ? Kind.Operator : Kind.Other, c.ToString()));
                    }
                }
            }
            return tokens;
        }

        /// <summary>
        /// Letters, digits and the characters a bare value such as a callsign may hold
        /// ("VP2V/W1AW", "W1AW-#", "14025.5", "W1*").
        /// </summary>
        private static int ReadWord(string text, int i)
        {
            var start = i;
            while (i < text.Length)
            {
                var c = text[i];
                if (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '/' || c == '*' || c == '%' || c == '?')
                    i++;
                else if (c == '-' && i > start && char.IsLetterOrDigit(text[i - 1]) && i + 1 < text.Length
                    && (char.IsLetterOrDigit(text[i + 1]) || text[i + 1] == '#'))
                    i++;
                else if (c == '#' && i > start && text[i - 1] == '-')
                    i++;
                else
                    break;
            }
            return i;
        }

        internal static bool IsNumber(string word)
        {
            double value;
            return word.Length > 0 && (char.IsDigit(word[0]) || word[0] == '-' || word[0] == '.')
                && double.TryParse(word, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>True when the next token stands where a value may start.</summary>
        private static bool StartsValue(List<Token> tokens)
        {
            var previous = LastSignificant(tokens, tokens.Count);
            return previous == null || previous.Kind == Kind.Operator || previous.Kind == Kind.Open
                || previous.Kind == Kind.Comma || IsComparison(previous) || previous.Is("IN") || previous.Is("AND")
                || previous.Is("OR") || previous.Is("NOT");
        }

        internal static Token LastSignificant(List<Token> tokens, int before)
        {
            for (var i = before - 1; i >= 0; i--)
            {
                if (tokens[i].Kind != Kind.Space)
                    return tokens[i];
            }
            return null;
        }

        internal static int NextSignificant(List<Token> tokens, int after)
        {
            for (var i = after + 1; i < tokens.Count; i++)
            {
                if (tokens[i].Kind != Kind.Space)
                    return i;
            }
            return -1;
        }

        internal static string Join(List<Token> tokens)
        {
            var result = new StringBuilder();
            foreach (var token in tokens)
                result.Append(token.Text);
            return result.ToString();
        }

        internal static string Quote(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}
