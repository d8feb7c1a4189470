/*
 * Checks a DataTable row-filter expression against a table's columns and returns an error message
 * instead of letting a bad filter throw later. The constructor tokenizes the text, then a
 * recursive parser works out only the kind of each subexpression (boolean, number, text, date or
 * null), not its value. Parse, Atom and Function call one another and share the token list, the
 * read position and a nesting counter. The whole expression must give a boolean or null and use up
 * every token. DataTable.Select on an empty copy of the schema then compiles it once more as a
 * final check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace ArcEngine.ArcCaches
{
	internal sealed class DxFilterValidator
	{
		/// <summary>
		/// Null is the kind of a NULL literal; each Require* check, Compare and Merge accept it in
		/// place of any other kind.
		/// </summary>
		private enum Kind { Boolean, Number, Text, Date, Null }
		/// <summary>
		/// Literal holds the text only of quoted string constants, so Compare and CONVERT can
		/// test-convert them; values built by operators leave it null.
		/// </summary>
		private sealed class Value { internal Kind Kind; internal string Literal; internal Value(Kind kind, string literal = null) { Kind = kind; Literal = literal; } }
		/// <summary>
		/// Quote is the opening delimiter, or '\0' when unquoted; only unquoted tokens can match
		/// keywords, so 'OR' or [AND] stay operands.
		/// </summary>
		private sealed class Token { internal string Text; internal char Quote; internal Token(string text, char quote = '\0') { Text = text; Quote = quote; } }
		private readonly DataTable _schema;
		private readonly List<Token> _tokens = new List<Token>();
		private int _position;
		private int _depth;
		private DxFilterValidator(DataTable schema, string expression)
		{
			_schema=schema;
			if (expression==null||expression.Length>FilterPreparation.MaxFilterLength) throw new FormatException("Filter exceeds the 16,384 character limit.");
			Tokenize(expression);
		}
		internal static bool IsValid(DataTable schema, string expression) { string error; return TryValidate(schema,expression,out error); }
		internal static bool TryValidate(DataTable schema, string expression, out string error)
		{
			error=null;
			if (string.IsNullOrWhiteSpace(expression)) return true;
			// Clone copies the columns but no rows, so Select only compiles the filter, and
			// setting the locale leaves the caller's table unchanged. Leftover tokens such as a
			// trailing ')' fail even when a valid prefix parsed. Only the listed exception types
			// become false plus a message; DataTable's syntax and evaluation errors derive from
			// DataException, and any other exception reaches the caller.
			try { using (DataTable scratch=schema.Clone()) { scratch.Locale=CultureInfo.InvariantCulture; var validator=new DxFilterValidator(scratch,expression); RequireBoolean(validator.Parse(0)); if (validator._position!=validator._tokens.Count) throw new FormatException("Unexpected filter token."); scratch.Select(expression); } return true; }
			catch (Exception exception) when (exception is FormatException || exception is System.Data.DataException || exception is ArgumentException || exception is InvalidCastException || exception is OverflowException) { error=exception.Message; return false; }
		}
		private void Tokenize(string text)
		{
			for (int index=0; index<text.Length;)
			{
				if (char.IsWhiteSpace(text[index])) { index++; continue; }
				char quote=text[index++];
				if (quote=='\'' || quote=='#' || quote=='[' || quote=='`')
				{
					char close=quote=='[' ? ']' : quote; var value=new System.Text.StringBuilder(); bool done=false;
					// A doubled quote inside '...' becomes one quote, so 'it''s' yields it's;
					// inside [...] a backslash takes the next character as is, so [a\]b] names
					// column a]b.
					while (index<text.Length) { char current=text[index++]; if (current==close) { if (quote=='\'' && index<text.Length && text[index]=='\'') { value.Append('\''); index++; continue; } done=true; break; } if (quote=='[' && current=='\\' && index<text.Length) current=text[index++]; value.Append(current); }
					if (!done) throw new FormatException("Unclosed filter literal.");
					_tokens.Add(new Token(value.ToString(),quote));
				}
				else if (char.IsLetter(quote) || quote=='_')
				{
					// Dots are allowed in identifiers, so a dotted name stays one token and Atom
					// looks it up whole as a column name.
					int start=index-1; while (index<text.Length && (char.IsLetterOrDigit(text[index]) || text[index]=='_' || text[index]=='.')) index++;
					_tokens.Add(new Token(text.Substring(start,index-start)));
				}
				else if (char.IsDigit(quote) || quote=='.')
				{
					int start=index-1; while (index<text.Length && (char.IsDigit(text[index]) || text[index]=='.')) index++;
					// Numbers are scanned loosely, with several dots and an optional exponent such
					// as 1.5e-3; Atom validates the text, and text that doesn't parse, like 1.2.3,
					// falls through to a column lookup.
					if (index<text.Length && (text[index]=='e' || text[index]=='E')) { index++; if (index<text.Length && (text[index]=='+' || text[index]=='-')) index++; while (index<text.Length && char.IsDigit(text[index])) index++; }
					_tokens.Add(new Token(text.Substring(start,index-start)));
				}
				else
				{
					// Only <=, <> and >= are joined, so '> =' with a space stays two tokens;
					// parentheses and commas are single tokens.
					string operatorText=quote.ToString(); if (index<text.Length && ((quote=='<' && (text[index]=='=' || text[index]=='>')) || (quote=='>' && text[index]=='='))) operatorText+=text[index++];
					_tokens.Add(new Token(operatorText));
				}
				// At most 4096 tokens are allowed; adding the 4097th raises the error.
				if (_tokens.Count>4096) throw new FormatException("Too many filter terms.");
			}
		}
		/// <summary>
		/// Matching ignores case and quoted tokens; Take consumes on a match and Need throws naming
		/// the expected text.
		/// </summary>
		private bool At(string text) { return _position<_tokens.Count && _tokens[_position].Quote==0 && string.Equals(_tokens[_position].Text,text,StringComparison.OrdinalIgnoreCase); }
		private bool Take(string text) { if (!At(text)) return false; _position++; return true; }
		private void Need(string text) { if (!Take(text)) throw new FormatException("Expected "+text); }
		private static void RequireBoolean(Value value) { if (value.Kind!=Kind.Boolean && value.Kind!=Kind.Null) throw new FormatException("Boolean clause required."); }
		private static void RequireNumber(Value value) { if (value.Kind!=Kind.Number && value.Kind!=Kind.Null) throw new FormatException("Numeric value required."); }
		private static void RequireText(Value value) { if (value.Kind!=Kind.Text && value.Kind!=Kind.Null) throw new FormatException("Text value required."); }
		/// <summary>
		/// Parses one operand (prefix NOT, sign, parenthesised group or Atom), then absorbs binary
		/// operators whose precedence is at least minimum: OR 10, AND 20, comparisons, LIKE, IN, IS
		/// and NOT 40, + and - 50, * / % 60.
		/// </summary>
		private Value Parse(int minimum)
		{
			// Nesting beyond 128 levels is refused; the finally undoes the increment on every
			// exit, including throws.
			if (++_depth>128) throw new FormatException("Filter nesting is too deep.");
			try
			{
			Value left;
			if (Take("NOT"))
			{
				// Parsing at 30 puts NOT below comparisons but above AND, so NOT a = 1 AND b reads
				// as (NOT (a = 1)) AND b.
				left=Parse(30); RequireBoolean(left); left=new Value(Kind.Boolean);
			}
			else if (Take("+") || Take("-"))
			{
				left=Parse(70); RequireNumber(left);
			}
			else if (Take("("))
			{
				left=Parse(0); Need(")");
			}
			else
			{
				left=Atom();
			}
			while (_position<_tokens.Count)
			{
				string operatorName=_tokens[_position].Quote==0 ? _tokens[_position].Text.ToUpperInvariant() : "";
				// Quoted tokens and non-operators such as ')' or ',' get -1, which ends the loop
				// because minimum is never negative.
				int precedence=operatorName=="OR" ? 10 : operatorName=="AND" ? 20 : (operatorName=="="||operatorName=="<>"||operatorName=="<"||operatorName==">"||operatorName=="<="||operatorName==">="||operatorName=="LIKE"||operatorName=="IN"||operatorName=="IS"||operatorName=="NOT") ? 40 : operatorName=="+"||operatorName=="-" ? 50 : operatorName=="*"||operatorName=="/"||operatorName=="%" ? 60 : -1;
				if (precedence<minimum) break;
				_position++;
				// NOT here is valid only as NOT LIKE or NOT IN; negation does not change the
				// result kind, so they are checked as LIKE and IN.
				if (operatorName=="NOT") { if (Take("LIKE")) operatorName="LIKE"; else { Need("IN"); operatorName="IN"; } }
				if (operatorName=="IS") { Take("NOT"); Need("NULL"); left=new Value(Kind.Boolean); continue; }
				if (operatorName=="IN")
				{
					// Each list item is checked against the left operand, so NumCol IN (1, 'x')
					// fails when 'x' doesn't convert to a number.
					Need("("); Compare(left,Parse(0));
					while (Take(",")) Compare(left,Parse(0));
					Need(")"); left=new Value(Kind.Boolean); continue;
				}
				// Parsing the right side at precedence+1 groups same-level operators from the
				// left: a - b - c becomes (a - b) - c.
				Value right=Parse(precedence+1);
				// + on two texts is concatenation; every other arithmetic case needs numbers, so
				// date arithmetic or text + number fails.
				if (operatorName=="AND" || operatorName=="OR") { RequireBoolean(left); RequireBoolean(right); left=new Value(Kind.Boolean); }
				else if (operatorName=="LIKE") { RequireText(left); RequireText(right); left=new Value(Kind.Boolean); }
				else if (precedence==40) { Compare(left,right); left=new Value(Kind.Boolean); }
				else if (operatorName=="+" && left.Kind==Kind.Text && right.Kind==Kind.Text) left=new Value(Kind.Text);
				else { RequireNumber(left); RequireNumber(right); left=new Value(Kind.Number); }
			}
				return left;
			}
			finally { _depth--; }
		}
		private Value Atom()
		{
			if (_position==_tokens.Count) throw new FormatException("Missing filter operand.");
			Token token=_tokens[_position++];
			if (token.Quote=='\'') return new Value(Kind.Text,token.Text);
			// The date text is not parsed here; the final Select checks it.
			if (token.Quote=='#') return new Value(Kind.Date);
			if (token.Quote==0)
			{
				string upper=token.Text.ToUpperInvariant();
				if (upper=="TRUE" || upper=="FALSE") return new Value(Kind.Boolean);
				if (upper=="NULL") return new Value(Kind.Null);
				double number;
				if (double.TryParse(token.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out number)) return new Value(Kind.Number);
				if (Take("("))
				{
					var args=new List<Value>();
					if (!Take(")")) { args.Add(Parse(0)); while (Take(",")) args.Add(Parse(0)); Need(")"); }
					return Function(upper,args);
				}
			}
			// Bracketed and backquoted names, and unquoted words that are not literals or calls,
			// must be columns of the cloned schema.
			if (!_schema.Columns.Contains(token.Text)) throw new FormatException("Unknown filter field.");
			return new Value(TypeKind(_schema.Columns[token.Text].DataType));
		}
		/// <summary>
		/// Types outside this list, such as Guid or byte[], make the filter invalid.
		/// </summary>
		private static Kind TypeKind(Type type)
		{
			if (type==typeof(bool)) return Kind.Boolean;
			if (type==typeof(string) || type==typeof(char)) return Kind.Text;
			if (type==typeof(DateTime)) return Kind.Date;
			if (type==typeof(byte)||type==typeof(sbyte)||type==typeof(short)||type==typeof(ushort)||type==typeof(int)||type==typeof(uint)||type==typeof(long)||type==typeof(ulong)||type==typeof(float)||type==typeof(double)||type==typeof(decimal)) return Kind.Number;
			throw new FormatException("Unsupported filter value type.");
		}
		/// <summary>
		/// NULL takes the other side's kind and equal kinds keep theirs: IIF(c, 1, 'x') fails,
		/// while IIF(c, NULL, 'x') gives Text.
		/// </summary>
		private static Value Merge(Value first,Value second)
		{
			if (first.Kind==Kind.Null) return second;
			if (second.Kind==Kind.Null || first.Kind==second.Kind) return new Value(first.Kind);
			throw new FormatException("Incompatible conditional values.");
		}
		/// <summary>
		/// A quoted constant against another kind passes only if it converts: NumCol = '12' passes,
		/// NumCol = 'abc' fails in double.Parse; a text column against a number column fails.
		/// </summary>
		private static void Compare(Value left,Value right)
		{
			if (left.Kind==right.Kind || left.Kind==Kind.Null || right.Kind==Kind.Null) return;
			if ((left.Kind==Kind.Boolean && right.Kind==Kind.Number) || (right.Kind==Kind.Boolean && left.Kind==Kind.Number)) return;
			if (left.Kind==Kind.Text && left.Literal!=null) { ConvertLiteral(left.Literal,right.Kind); return; }
			if (right.Kind==Kind.Text && right.Literal!=null) { ConvertLiteral(right.Literal,left.Kind); return; }
			throw new FormatException("Incompatible comparison values.");
		}
		/// <summary>
		/// The parse runs only for its exception; its result is discarded, and Text or Null targets
		/// need no conversion.
		/// </summary>
		private static void ConvertLiteral(string text,Kind target)
		{
			if (target==Kind.Number) double.Parse(text,NumberStyles.Float,CultureInfo.InvariantCulture);
			else if (target==Kind.Boolean) Boolean.Parse(text);
			else if (target==Kind.Date) DateTime.Parse(text,CultureInfo.InvariantCulture);
		}
		private static Value Function(string name,List<Value> args)
		{
			if (name=="IIF" && args.Count==3) { RequireBoolean(args[0]); return Merge(args[1],args[2]); }
			if (name=="ISNULL" && args.Count==2) return Merge(args[0],args[1]);
			if ((name=="LEN"||name=="TRIM") && args.Count==1) { RequireText(args[0]); return new Value(name=="LEN"?Kind.Number:Kind.Text); }
			if (name=="SUBSTRING" && args.Count==3) { RequireText(args[0]); RequireNumber(args[1]); RequireNumber(args[2]); return new Value(Kind.Text); }
			// The type must be a quoted CLR full name, so CONVERT(x, 'System.Int32') gives Number;
			// a quoted first argument is test-converted to that kind.
			if (name=="CONVERT" && args.Count==2 && args[1].Literal!=null)
			{
				foreach (Type candidate in new[]{typeof(bool),typeof(string),typeof(char),typeof(DateTime),typeof(byte),typeof(sbyte),typeof(short),typeof(ushort),typeof(int),typeof(uint),typeof(long),typeof(ulong),typeof(float),typeof(double),typeof(decimal)}) if (args[1].Literal==candidate.FullName) { Kind result=TypeKind(candidate); if (args[0].Literal!=null) ConvertLiteral(args[0].Literal,result); return new Value(result); }
				throw new FormatException("Unknown conversion type.");
			}
			if (args.Count==1 && name=="COUNT") return new Value(Kind.Number);
			if (args.Count==1 && (name=="MIN" || name=="MAX")) return args[0];
			if (args.Count==1 && (name=="SUM" || name=="AVG" || name=="STDEV" || name=="VAR")) { RequireNumber(args[0]); return new Value(Kind.Number); }
			throw new FormatException("Unsupported filter function or arguments.");
		}
	}
}
