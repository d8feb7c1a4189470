using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using ArcEngine.ArcCaches;
using ArcInterfaces;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.Callbook
{
    /// <summary>
    /// Look-ups in the published US (FCC) and Canadian callbooks of this instance. The published
    /// directory is replaced as a whole by Publish; each generation is opened afresh, so a
    /// look-up never mixes files of two generations.
    /// </summary>
    public sealed class UsVeCallbook : IUsVeCallbook
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly object _gate = new object();
        private readonly string _directory;
        private UsCallbook _us;
        private VeCallbook _ve;
        private bool _opened;
        private long _revision;

        public UsVeCallbook() : this(ServerDataRuntime.Paths.CallbookRoot)
        {
        }

        internal UsVeCallbook(string directory)
        {
            _directory = Path.GetFullPath(directory);
        }

        public long Revision
        {
            get { lock (_gate) { return _revision; } }
        }

        /// <summary>
        /// When the published callbook was prepared (UTC), or null when none is published.
        /// </summary>
        public string CallbookDts
        {
            get
            {
                string marker = Path.Combine(_directory, CallbookFileActivation.IndexFormatFile);
                return File.Exists(marker)
                    ? File.GetLastWriteTimeUtc(marker).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "Z"
                    : null;
            }
        }

        /// <summary>
        /// Finishes an interrupted publication, rebuilds obsolete indexes and opens the current
        /// generation. Returns false when no complete callbook is published.
        /// </summary>
        private bool Open()
        {
            lock (_gate)
            {
                if (_opened) return _us != null;
                _opened = true;
                try
                {
                    CallbookFileActivation.Recover(_directory);
                    CallbookFileActivation.EnsureCurrentIndexes(_directory);
                    CallbookFileActivation.Validate(_directory);
                    var us = new UsCallbook(new CallBookExtCache(), _directory);
                    var ve = new VeCallbook(_directory, true);
                    us.Load();
                    ve.Load();
                    _us = us;
                    _ve = ve;
                    _log.Info("US/VE callbook loaded from " + _directory);
                }
                catch (Exception ex)
                {
                    _us = null;
                    _ve = null;
                    _log.Warn("US/VE callbook unavailable: " + ex.Message);
                }
                return _us != null;
            }
        }

        private void Current(out UsCallbook us, out VeCallbook ve)
        {
            Open();
            lock (_gate)
            {
                us = _us;
                ve = _ve;
            }
        }

        /// <summary>
        /// Loads the published callbook now rather than on the first look-up.
        /// </summary>
        public void PreLoad()
        {
            Open();
        }

        /// <summary>
        /// Looks the call up in the US callbook, then in the Canadian one.
        /// </summary>
        public CallbookData Search(string call)
        {
            UsCallbook us; VeCallbook ve;
            Current(out us, out ve);
            if (us == null) return null;
            return us.Search(call) ?? ve.Search(call);
        }

        /// <summary>
        /// Looks the call up in the callbook of its country: "VE" is Canadian, "K" and the other
        /// FCC-licensed entities (KH6, KL7, KP4...) are US; any other country has none.
        /// </summary>
        public CallbookData Search(string call, string cty)
        {
            UsCallbook us; VeCallbook ve;
            Current(out us, out ve);
            if (us == null || string.IsNullOrEmpty(cty)) return null;
            if (cty == "VE") return ve.Search(call);
            if (cty[0] == 'K') return us.Search(call);
            return null;
        }

        /// <summary>
        /// The licence record of a callsign; with no country known both callbooks are tried.
        /// </summary>
        public CallbookData SearchLicense(string call, string cty)
        {
            return string.IsNullOrEmpty(cty) ? Search(call) : Search(call, cty);
        }

        public string StateSearch(string call)
        {
            var data = Search(call);
            return data == null ? null : data.State;
        }

        /// <summary>
        /// The callbook entry as text lines for the sysop screen, or null when the call is not
        /// listed.
        /// </summary>
        public string ShowHam(string call)
        {
            var data = Search(call);
            return data == null ? null : string.Join(Environment.NewLine, data.GetFullDescription());
        }

        /// <summary>
        /// Publishes a prepared directory as the live callbook and opens it.
        /// </summary>
        public void Publish(string preparedDirectory)
        {
            CallbookFileActivation.Activate(preparedDirectory, _directory, null);
            lock (_gate)
            {
                _opened = false;
                _us = null;
                _ve = null;
                _revision++;
            }
            if (!Open()) throw new InvalidDataException("The published callbook could not be opened.");
        }

        /// <summary>
        /// Rebuilds the ARC4 callsign database from the published callbook.
        /// </summary>
        public Arc4ExportResult Arc4CallbookBuild()
        {
            string settingsDirectory = Arc4CallbookExporter.SettingsPath;
            string missing = Arc4CallbookExporter.MissingPrerequisite(settingsDirectory);
            if (missing != null) throw new FileNotFoundException("ARC4 export prerequisite missing: " + missing);
            var result = Arc4CallbookExporter.Build(_directory, Path.Combine(settingsDirectory, "JalnoRaCallSignEmpty.mdb"),
                Path.Combine(settingsDirectory, "JalnoRaCallSign.mdb"), Arc4CallbookExporter.ReadSettings());
            _log.Info("ARC4 callbook built: US " + result.UsWritten + ", VE " + result.VeWritten + ", rejected " + result.Rejected);
            return result;
        }
    }
}
