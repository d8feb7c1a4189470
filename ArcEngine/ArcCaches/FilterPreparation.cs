/*
 * Turns typed filter text into stored filter strings and checks or repairs saved ones, with
 * special handling for a skimfirstvalid term that either leads the filter or sits inside it.
 * TryPrepareCommand tries the raw text and then an operator-normalized copy through
 * TryFormatCommand. TryFormatCommand strips a leading term, expands, scrubs and formats the rest,
 * puts the term back and calls Validate. Validate checks compound terms read both as True and as
 * False, then checks the history form against several probe conditions. ResolveDxDefault,
 * RecoverSavedDx and TryRepairSaved reuse these steps to replace saved filters that fail
 * validation, falling back to the configured default or to "not skimmer".
 */
using ArcShared.ArcUtils;
using System;
using System.Data;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace ArcEngine.ArcCaches {
    public static class FilterPreparation {
        /// <summary>Maximum retained filter length accepted by live or defaults setters.</summary>
        public const int MaxFilterLength = 16 * 1024;
        /// <summary>
        /// Case-insensitive and culture-invariant, so the keyword matches in any letter case
        /// whatever the current culture is.
        /// </summary>
        private const RegexOptions PatternOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        /// <summary>
        /// Matches only a leading keyword, followed either by AND and at least one more character
        /// (captured as "filter") or by nothing. For example "SkimFirstValid AND mode='CW'" and
        /// "skimfirstvalid " match, but "skimfirstvalid OR x" does not.
        /// </summary>
        private static readonly Regex FirstValidPrefix = new Regex(
            @"\A\s*skimfirstvalid\b(?:\s+and\b(?<filter>[\s\S]+)|\s*\z)",
            PatternOptions);
        /// <summary>
        /// Used both for the cheap substring pre-check and when putting the keyword back in front
        /// of a formatted filter.
        /// </summary>
        private const string FirstValid = "skimfirstvalid";
        /// <summary>
        /// Condition that takes the place of the keyword in the history form of a filter.
        /// </summary>
        private const string FirstValidEligibility =
            "(Skimmer AND SkimValid AND Mode IN ('CW','RTTY'))";
        /// <summary>
        /// ConditionalWeakTable compares keys by reference, so equal text held in another string
        /// object gets its own entry, and an entry can be dropped once its key string is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<string, FirstValidTerms> FirstValidExpressions =
            new ConditionalWeakTable<string, FirstValidTerms>();

        /// <summary>
        /// Holds three rewrites of one expression, with the term replaced by False, by True and by
        /// the eligibility condition.
        /// </summary>
        internal sealed class FirstValidTerms {
            internal readonly string WithoutFirst;
            internal readonly string WithFirst;
            internal readonly string ForHistory;

            internal FirstValidTerms(string expression) {
                // false.ToString() gives "False". If nothing was replaced, the other two fields
                // stay null, and CompoundFirstValid uses that null to report no term.
                WithoutFirst = UtilsString.ReplaceDxFirstValidTerm(expression, false.ToString());
                if (WithoutFirst == expression) return;
                WithFirst = UtilsString.ReplaceDxFirstValidTerm(expression, true.ToString());
                ForHistory = UtilsString.ReplaceDxFirstValidTerm(expression, FirstValidEligibility);
            }
        }

        /// <summary>
        /// Returns null for empty text, for text without the keyword, or when
        /// ReplaceDxFirstValidTerm replaced nothing. The IndexOf test only skips the cache lookup
        /// when the keyword cannot be present.
        /// </summary>
        internal static FirstValidTerms CompoundFirstValid(string expression) {
            if (string.IsNullOrEmpty(expression)
                    || expression.IndexOf(FirstValid, StringComparison.OrdinalIgnoreCase) < 0)
                return null;
            FirstValidTerms terms = FirstValidExpressions.GetValue(
                expression, key => new FirstValidTerms(key));
            return terms.ForHistory != null ? terms : null;
        }

        /// <summary>
        /// Returns true only for a leading keyword. The predicate is then the trimmed remainder, or
        /// "" for a bare keyword. Otherwise the predicate is the input unchanged.
        /// </summary>
        internal static bool SplitFirstValid(string expression, out string predicate) {
            predicate = expression;
            if (string.IsNullOrEmpty(expression)
                    || expression.IndexOf(FirstValid, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            Match match = FirstValidPrefix.Match(expression);
            if (!match.Success) return false;
            predicate = match.Groups["filter"].Success ? match.Groups["filter"].Value.Trim() : "";
            return true;
        }

        /// <summary>
        /// For "skimfirstvalid AND call='X'" this yields "(Skimmer AND SkimValid AND Mode IN
        /// ('CW','RTTY')) AND (call='X')". A bare keyword yields just the eligibility condition,
        /// and compound terms inside the remainder are rewritten first.
        /// </summary>
        internal static string FirstValidHistoryPredicate(string expression) {
            string predicate;
            if (!SplitFirstValid(expression, out predicate)) {
                FirstValidTerms terms = CompoundFirstValid(expression);
                return terms != null ? terms.ForHistory : expression;
            }
            FirstValidTerms filterTerms = CompoundFirstValid(predicate);
            if (filterTerms != null) predicate = filterTerms.ForHistory;
            return predicate.Length > 0
                ? FirstValidEligibility + " AND (" + predicate + ")"
                : FirstValidEligibility;
        }

        /// <summary>Canonicalizes common Boolean spellings outside SQL literals to SQL keywords.</summary>
        public static string NormalizeOperators(string input) {
            // Both FormatExceptions reach TryPrepareCommand, which turns them into error text.
            if (input == null) throw new FormatException("Filter text is missing.");
            if (input.Length > MaxFilterLength)
                throw new FormatException("Filter exceeds the 16,384 character limit.");
            var result = new System.Text.StringBuilder();
            // '\0' means the scan is outside any quoted region. Otherwise it holds the character
            // that ends the current region.
            char delimiter = '\0';
            for (int i = 0; i < input.Length; i++) {
                char c = input[i];
                if (delimiter != '\0') {
                    result.Append(c);
                    // Inside brackets, a backslash carries the next character through unchanged.
                    // Inside single or double quotes, a doubled quote stays in the literal and
                    // does not close it.
                    if (delimiter == ']' && c == '\\' && i + 1 < input.Length) result.Append(input[++i]);
                    else if (c == delimiter) {
                        if ((delimiter == '\'' || delimiter == '"') && i + 1 < input.Length
                                && input[i + 1] == delimiter) result.Append(input[++i]);
                        else delimiter = '\0';
                    }
                    continue;
                }
                // Quoted, backquoted, #-delimited and bracketed text is copied untouched. '[' is
                // closed by ']'.
                if (c == '\'' || c == '"' || c == '`' || c == '#' || c == '[') {
                    delimiter = c == '[' ? ']' : c;
                    result.Append(c);
                    continue;
                }
                // For "a==1 && b!='x&&y'" the scan gives "a=1  AND  b<>'x&&y'". The && inside the
                // literal is left alone.
                string pair = i + 1 < input.Length ? input.Substring(i, 2) : "";
                string op = pair == "&&" ? " AND " : pair == "||" ? " OR "
                    : pair == "==" ? "=" : pair == "!=" ? "<>" : null;
                if (op != null) { result.Append(op); i++; continue; }
                result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>Converts only complete word tokens; unrelated DX.* qualifiers remain unchanged.</summary>
        private static string NormalizeDxFieldAliases(string input) {
            // Uses the same quote tracking as NormalizeOperators, so aliases inside literals are
            // never rewritten.
            var result = new System.Text.StringBuilder(input.Length);
            char delimiter = '\0';
            int index = 0;
            while (index < input.Length) {
                char c = input[index];
                if (delimiter != '\0') {
                    result.Append(c); index++;
                    if (delimiter == ']' && c == '\\' && index < input.Length) result.Append(input[index++]);
                    else if (c == delimiter) {
                        if ((delimiter == '\'' || delimiter == '"') && index < input.Length
                                && input[index] == delimiter) result.Append(input[index++]);
                        else delimiter = '\0';
                    }
                } else if (c == '\'' || c == '"' || c == '`' || c == '#' || c == '[') {
                    delimiter = c == '[' ? ']' : c; result.Append(c); index++;
                } else if (char.IsLetter(c) || c == '_') {
                    // Dots count as part of a token, so "DX.Beacons" is one token that does not
                    // equal "Beacons" and is left as written.
                    int start = index; index++;
                    while (index < input.Length && (char.IsLetterOrDigit(input[index])
                            || input[index] == '_' || input[index] == '.')) index++;
                    string token = input.Substring(start, index - start);
                    result.Append(string.Equals(token, "Beacons",
                        StringComparison.OrdinalIgnoreCase) ? "Beacon" : token);
                } else { result.Append(c); index++; }
            }
            return result.ToString();
        }

        /// <summary>Validates DX history/live predicates while allowing empty defaults and lane-specific HST fields.</summary>
        public static bool Validate(DataTable schema, string filter, SqlFilterType type, out string error) {
            // For DX, compound terms must validate with the keyword read as True and as False.
            // After that, the history rewrite is what gets validated.
            if (type == SqlFilterType.Dx) {
                string predicate;
                bool anchored = SplitFirstValid(filter, out predicate);
                FirstValidTerms compoundTerms = CompoundFirstValid(predicate);
                if (compoundTerms != null) {
                    if (!DxFilterValidator.TryValidate(schema,
                            compoundTerms.WithFirst, out error)
                        || !DxFilterValidator.TryValidate(schema,
                            compoundTerms.WithoutFirst, out error)) return false;
                    predicate = compoundTerms.ForHistory;
                }
                // A leading keyword becomes the eligibility AND remainder form. Otherwise the
                // compound history form is used when one exists. predicate is null only when
                // filter is null.
                filter = anchored ? FirstValidHistoryPredicate(filter) : (predicate ?? filter);
            }
            // Non-DX filters need only this check.
            if (!DxFilterValidator.TryValidate(schema, filter, out error)) return false;
            if (type != SqlFilterType.Dx) return true;
            try {
                // An empty or whitespace-only filter is tried as True, so empty defaults pass.
                string left = string.IsNullOrWhiteSpace(filter) ? "True" : filter;
                // Each probe is ANDed with the filter, passed through FtFilterPolicy and
                // translated to history SQL. A FormatException from any of them fails validation.
                // Other exception types are not caught here.
                string[] probes = { "True", "skimmer AND mode='CW'", "NOT skimmer",
                    "ftskimmer AND skimvalid", "Call='ZZ0TEST'" };
                foreach (string probe in probes)
                    DxHistoryFilterSql.Translate(schema,
                        FtFilterPolicy.Apply("(" + left + ") AND (" + probe + ")"));
                return true;
            } catch (FormatException ex) { error = "History filter: " + ex.Message; return false; }
        }

        /// <summary>Normalizes, expands, scrubs, formats, and validates the first recoverable candidate.</summary>
        public static bool TryPrepareCommand(DataTable schema, string input, string call,
            SqlFilterType type, out string saved, out string error, out bool corrected) {
            saved = null; error = null; corrected = false;
            try {
                // Normalizing first means null or oversized input throws before either attempt and
                // is reported through the FormatException handler.
                string normalized = NormalizeOperators(input);
                // The raw text is tried first. If normalizing changed nothing, the error from this
                // attempt is the one returned.
                if (TryFormatCommand(schema, input, call, type, out saved, out error)) return true;
                if (normalized == input) return false;
                // corrected tells the caller that the saved text is the operator-normalized
                // version rather than the input.
                if (!TryFormatCommand(schema, normalized, call, type, out saved, out error)) return false;
                corrected = true; return true;
            } catch (FormatException ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Pipeline order: split off the leading keyword, expand frequency ranges, scrub, rewrite
        /// aliases, expand macros, format, put the keyword back, then validate. The listed
        /// exception types become error text and a false result.
        /// </summary>
        private static bool TryFormatCommand(DataTable schema, string input, string call,
            SqlFilterType type, out string saved, out string error) {
            saved = null; error = null;
            try {
                string formatInput = input;
                bool anchored = type == SqlFilterType.Dx && SplitFirstValid(input, out formatInput);
                if (anchored) {
                    // "skimfirstvalid and   " gives an empty predicate, but its trimmed text is
                    // not the bare keyword, so it is rejected. A bare "skimfirstvalid" passes.
                    if (formatInput.Length == 0 && !string.Equals(
                            input.Trim(), FirstValid, StringComparison.OrdinalIgnoreCase))
                        throw new FormatException("Expected a filter expression after SKIMFIRSTVALID AND.");
                    input = formatInput;
                }
                string expanded = input;
                if (type == SqlFilterType.Dx) expanded = FrequencyRangeFilter.Expand(expanded);
                string scrubbed = UtilsSql.ScrubSql(expanded);
                if (type == SqlFilterType.Dx) {
                    scrubbed = NormalizeDxFieldAliases(scrubbed);
                    // When call is null, the overload without a call is used.
                    scrubbed = call == null
                        ? UtilsMacros.ExpandDxFilterMacros(scrubbed)
                        : UtilsMacros.ExpandDxFilterMacros(scrubbed, call);
                    scrubbed = UtilsMacros.ExpandRepeatableFilterMacros(scrubbed);
                }
                // A bare keyword skips formatting, which would otherwise be given empty text.
                string formatted = anchored && input.Length == 0
                    ? "" : UtilsSql.FormatSqlFilter(scrubbed, type);
                // Non-blank input must still yield an expression after scrubbing and formatting.
                // Blank input may yield a blank filter.
                if (!string.IsNullOrWhiteSpace(input) && string.IsNullOrWhiteSpace(formatted))
                    throw new FormatException("Filter did not produce an expression.");
                // The keyword goes back on in the form SplitFirstValid recognizes, so the saved
                // text can be split again later.
                if (anchored) formatted = string.IsNullOrWhiteSpace(formatted)
                    ? FirstValid : FirstValid + " AND " + formatted;
                if (!Validate(schema, formatted, type, out error)) return false;
                saved = formatted; return true;
            } catch (Exception ex) when (ex is FormatException || ex is DataException
                    || ex is ArgumentException || ex is OverflowException) { error = ex.Message; return false; }
        }

        /// <summary>Resolves a configured default before it is stored in live filter memory.</summary>
        public static string ResolveDxDefault(DataTable schema, string configured,
                string call, out string reason) {
            string normalized, error; bool corrected;
            // A null configured value goes straight to the fallback.
            if (configured != null && TryPrepareCommand(schema, configured, call,
                    SqlFilterType.Dx, out normalized, out error, out corrected)) {
                reason = "Validated sysop DX default";
                return normalized;
            }
            // A fixed "not skimmer" filter is returned whenever the configured default is missing
            // or fails.
            reason = "Missing or invalid sysop DX default; defensive not skimmer fallback";
            return "not skimmer";
        }

        /// <summary>Repairs a saved invalid filter, falling back to the configured default. Returns false if unchanged.</summary>
        public static bool RecoverSavedDx(DataTable schema, string original,
                string configured, string call, out string repaired, out string reason) {
            repaired = original; reason = null; string error;
            // A filter that already validates is returned unchanged with false.
            if (Validate(schema, original, SqlFilterType.Dx, out error)) return false;
            string normalized;
            // Only the operator-normalization repair is accepted here. The numeric repair is
            // passed over, so that case uses the configured default instead.
            if (TryRepairSaved(schema, original, SqlFilterType.Dx, out normalized, out reason)
                    && reason == "Normalized Boolean/comparison operator aliases") {
                repaired = normalized; return true;
            }
            // error still holds the message from the first validation, and it is put in front of
            // the default's reason.
            repaired = ResolveDxDefault(schema, configured, call, out reason);
            reason = "Invalid saved DX filter: " + error + "; " + reason;
            return true;
        }

        /// <summary>Repairs a saved live/default filter when a clearly unambiguous compatibility rule exists.</summary>
        public static bool TryRepairSaved(DataTable schema, string original,
                SqlFilterType type, out string repaired, out string reason) {
            repaired = original; reason = null; string error;
            // Null or oversized input returns false early, which also keeps NormalizeOperators
            // below from throwing.
            if (original == null || original.Length > MaxFilterLength) return false;
            string trimmed = original.Trim();
            if (Validate(schema, original, type, out error)) return false;
            // True only for a non-empty, all-digit trimmed filter such as "12".
            bool numeric = trimmed.Length > 0; foreach (char c in trimmed) if (c < '0' || c > '9') numeric = false;
            if (type == SqlFilterType.Dx && numeric) {
                repaired = "not skimmer";
                reason = "Invalid numeric DX filter replaced with the existing human-only login fallback";
                return true;
            }
            // The repair is accepted only when normalizing changed the text and the result
            // validates.
            string normalized = NormalizeOperators(original);
            if (normalized != original && Validate(schema, normalized, type, out error)) {
                repaired = normalized; reason = "Normalized Boolean/comparison operator aliases"; return true;
            }
            return false;
        }
    }
}
