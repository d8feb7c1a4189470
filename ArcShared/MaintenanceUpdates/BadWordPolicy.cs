using System;
using System.Collections.Generic;

namespace ArcShared.MaintenanceUpdates
{
    /// <summary>
    /// Spot and message text check built from bad-word list entries. "word:term" and
    /// "phrase:exact phrase" match only at word boundaries; "substring:text" and unprefixed
    /// entries match anywhere. Matching ignores case; spaces are significant; there are no
    /// patterns.
    /// </summary>
    public sealed class BadWordPolicy
    {
        private readonly List<string> _bounded = new List<string>();
        private readonly List<string> _anywhere = new List<string>();

        /// <summary>
        /// Throws ArgumentException for a prefixed entry with no text after its prefix.
        /// </summary>
        public BadWordPolicy(IEnumerable<string> entries)
        {
            if (entries == null) throw new ArgumentNullException("entries");
            foreach (var entry in entries)
            {
                if (string.IsNullOrEmpty(entry)) continue;
                var text = entry.ToLowerInvariant();
                if (text.StartsWith("word:", StringComparison.Ordinal)) Add(_bounded, text.Substring(5));
                else if (text.StartsWith("phrase:", StringComparison.Ordinal)) Add(_bounded, text.Substring(7));
                else if (text.StartsWith("substring:", StringComparison.Ordinal)) Add(_anywhere, text.Substring(10));
                else _anywhere.Add(text);
            }
        }

        /// <summary>True when no entry matches the text; empty text is always allowed.</summary>
        public bool IsAllowed(string text)
        {
            if (string.IsNullOrEmpty(text)) return true;
            var lower = text.ToLowerInvariant();
            foreach (var item in _anywhere)
                if (lower.IndexOf(item, StringComparison.Ordinal) >= 0) return false;
            foreach (var item in _bounded)
                if (ContainsAtBoundary(lower, item)) return false;
            return true;
        }

        private static void Add(List<string> list, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("A bad-word matching rule must contain text after its prefix.");
            list.Add(text);
        }

        private static bool ContainsAtBoundary(string text, string item)
        {
            var start = 0;
            int index;
            while ((index = text.IndexOf(item, start, StringComparison.Ordinal)) >= 0)
            {
                var end = index + item.Length;
                var before = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
                var after = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                if (before && after) return true;
                start = index + 1;
            }
            return false;
        }
    }
}
