/*
 * Reads and changes the levelMin value of the LevelRangeFilter under the RollingLogFileAppender in
 * a log4net XML file, and pushes a new minimum into the in-memory filters of FileAppenders writing
 * ArcServer.log. Read and Save both parse the file through Load and find the element through
 * MinimumNode, so a file with a different layout makes both throw instead of touching another
 * node. Save writes a sibling temporary file and swaps it in with File.Replace. ApplyLive changes
 * only running filters and reports whether it found any.
 */
using System;
using System.IO;
using System.Xml;
using log4net.Appender;
using log4net.Core;
using log4net.Filter;
using log4net.Repository;

namespace ArcServer
{
    // Reads and writes the minimum level of the ArcServer.log appender and applies it to running repositories.
    internal static class ApplicationLogLevelSettings
    {
        internal static string FilePath
        {
            get { return ArcShared.ArcUtils.ServerDataRuntime.LogPolicyPath; }
        }

        /// <summary>
        /// Returns whatever value the file holds, upper-cased, so "info" reads as "INFO" and a
        /// value such as "ERROR" is returned unchanged apart from case.
        /// </summary>
        internal static string Read(string path)
        {
            return MinimumNode(Load(path)).GetAttribute("value").ToUpperInvariant();
        }

        internal static void Save(string path, string level)
        {
            // Only these three exact upper-case strings pass; "info" or null throw before the file
            // is opened.
            if (level != "WARN" && level != "INFO" && level != "DEBUG")
                throw new ArgumentException("Choose WARN, INFO or DEBUG.", "level");
            var document = Load(path);
            MinimumNode(document).SetAttribute("value", level);
            // Write to a temporary file beside the original, then swap it in.
            var temporary = Path.Combine(Path.GetDirectoryName(path), ".ArcServerLog4net-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                document.Save(temporary);
                // File.Replace needs the destination to exist already, so Save edits an existing
                // file and never creates one; a null backup name keeps no copy of the old file.
                File.Replace(temporary, path, null);
            }
            finally
            {
                // After a successful replace the temporary name is gone and this finds nothing;
                // after a failure it removes the leftover copy.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        internal static bool ApplyLive(ILoggerRepository repository, string level)
        {
            var minimum = level == "WARN" ? Level.Warn : level == "INFO" ? Level.Info : level == "DEBUG" ? Level.Debug : null;
            if (minimum == null)
                throw new ArgumentException("Choose WARN, INFO or DEBUG.", "level");
            var applied = false;
            // Each repository is searched separately, so a caller that wants every assembly's
            // logging changed calls this once per repository.
            foreach (IAppender appender in repository.GetAppenders())
            {
                var fileAppender = appender as FileAppender;
                // Appenders are matched by file name alone, ignoring case and directory, so an
                // ArcServer.log in any folder counts.
                if (fileAppender == null || !string.Equals(Path.GetFileName(fileAppender.File), "ArcServer.log", StringComparison.OrdinalIgnoreCase))
                    continue;
                for (IFilter filter = fileAppender.FilterHead; filter != null; filter = filter.Next)
                {
                    var range = filter as LevelRangeFilter;
                    if (range == null) continue;
                    // Every LevelRangeFilter in the chain of a matching appender is changed, not
                    // just the first; LevelMax is left as it is.
                    range.LevelMin = minimum;
                    range.ActivateOptions();
                    applied = true;
                }
            }
            // False means this repository had no LevelRangeFilter on an ArcServer.log
            // FileAppender, so nothing changed live.
            return applied;
        }

        private static XmlDocument Load(string path)
        {
            // DTDs are prohibited and no resolver is set on either object, so no external document
            // is fetched; PreserveWhitespace keeps the file's layout when Save writes it back.
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersFromEntities = 0 };
            using (var reader = XmlReader.Create(path, settings))
                document.Load(reader);
            return document;
        }

        private static XmlElement MinimumNode(XmlDocument document)
        {
            var nodes = document.SelectNodes("/log4net/appender[@name='RollingLogFileAppender']/filter[@type='log4net.Filter.LevelRangeFilter']/levelMin");
            // No match, several matches, a non-element node or a levelMin without a value
            // attribute all throw, so neither Read nor Save has to choose among nodes.
            if (nodes == null || nodes.Count != 1 || !(nodes[0] is XmlElement) || !((XmlElement)nodes[0]).HasAttribute("value"))
                throw new InvalidOperationException("ArcServer.log file minimum is not a single standard levelMin setting.");
            return (XmlElement)nodes[0];
        }
    }
}
