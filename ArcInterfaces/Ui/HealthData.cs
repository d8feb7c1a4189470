/*
 * Plain data holders for process health reporting. A HealthSample records counters, resource use,
 * spot rates and per-feed HealthFeed states for one moment. HealthWindow holds aggregates over a
 * time span. HealthOperation and HistoryQuerySample record individual operations and history
 * queries. HealthData gathers the current sample, its history, the windows and the summary
 * counters into one snapshot. The Copy methods let a caller take a snapshot that later changes to
 * the source cannot reach, and HealthSample also copies its nested feed arrays.
 */
using System;
using System.IO;

namespace ArcInterfaces.Ui
{
    /// <summary>
    /// Pairs a callsign with a connection Guid and UI connection type. All three values are set in
    /// the constructor and can be changed afterwards.
    /// </summary>
    public sealed class LocalConnect
    {
        public string Call { get; set; }
        public Guid Id { get; set; }
        public UiConnectType Type { get; set; }

        public LocalConnect(string call, Guid id, UiConnectType type)
        {
            Call = call;
            Id = id;
            Type = type;
        }
    }

    /// <summary>
    /// Many counters are nullable so a sample can carry no value for a figure. The ResourceError,
    /// TcpError and ConnectionError strings sit beside the figures they relate to.
    /// </summary>
    public sealed class HealthSample
    {
        public DateTime Utc;
        public double Seconds;
        public int Threads;
        public int Handles;
        public int WorkersActive;
        public int IoActive;
        public long QueuedReceiveClients;
        public long ActiveReceiveCallbacks;
        public long InputOverflowDisconnects;
        public int CommandsQueued;
        public int CommandsActive;
        public long CommandsCompleted;
        public long CommandsFailed;
        public long CommandsRejected;
        public long CommandsCancelled;
        public int NodeCommandsQueued;
        public int NodeCommandsActive;
        public long NodeCommandsCompleted;
        public long NodeCommandsFailed;
        public long NodeCommandsRejected;
        public long NodeCommandsCancelled;
        public double NodeCommandOldestQueuedMilliseconds;
        public int WorkersMinimum;
        public int WorkersMaximum;
        public int IoMinimum;
        public int IoMaximum;
        public long PrivateBytes;
        public long WorkingSetBytes;
        public double? CpuPercent;
        public double? TotalDxPerMinute;
        public double? DxPerMinute;
        public double? CwRttyPerMinute;
        public double? FtPerMinute;
        public double? OtherSkimmerPerMinute;
        public int? TcpEstablished;
        public int? TcpCloseWait;
        public int? TcpListening;
        public int? TcpOther;
        public int? Users;
        public int? Peers;
        public int? PendingLogins;
        public int? ConnectedFeeds;
        public int? EnabledFeeds;
        public string ResourceError;
        public string TcpError;
        public string ConnectionError;
        public HealthStatus Status;
        public string StatusReason;
        /// <summary>
        /// Both arrays start empty rather than null because Copy passes them to Array.ConvertAll,
        /// which throws ArgumentNullException on a null array. A null element would also fail when
        /// its Copy is called.
        /// </summary>
        public HealthFeed[] Upstreams = new HealthFeed[0];
        public HealthFeed[] Feeds = new HealthFeed[0];

        /// <summary>
        /// MemberwiseClone copies every field, but the two arrays would still be shared with the
        /// source. They are replaced below so the clone owns its own arrays and feed objects.
        /// Strings and nullable values need no extra step.
        /// </summary>
        public HealthSample Copy()
        {
            HealthSample value = (HealthSample)MemberwiseClone();
            // Each HealthFeed is cloned one by one, so changing Connected on a copied feed leaves
            // the original sample's feed unchanged.
            value.Feeds = Array.ConvertAll(Feeds, delegate(HealthFeed feed) { return feed.Copy(); });
            value.Upstreams = Array.ConvertAll(Upstreams, delegate(HealthFeed feed) { return feed.Copy(); });
            return value;
        }
    }

    /// <summary>
    /// One upstream or peer feed inside a sample. IsPeer separates the two kinds. The nullable
    /// times can carry no value, for example when no spot has been seen.
    /// </summary>
    public sealed class HealthFeed
    {
        public string Name;
        public Guid Id;
        public bool IsPeer;
        public string ConfigurationKey;
        public DateTime? SessionUtc;
        public bool Enabled;
        public bool Connected;
        public bool ProtocolReady;
        public DateTime? LastSpotUtc;
        public int CommandsQueued;
        public int CommandsActive;
        public double OldestQueuedMilliseconds;

        /// <summary>
        /// A shallow clone is a full copy here, because every field is a value type, a nullable
        /// value or an immutable string.
        /// </summary>
        public HealthFeed Copy()
        {
            return (HealthFeed)MemberwiseClone();
        }
    }

    /// <summary>
    /// Aggregates over a span of samples. It has no Copy method, and HealthData holds three of
    /// these by reference.
    /// </summary>
    public sealed class HealthWindow
    {
        public int SampleCount;
        public int ThreadPeak;
        public double SpanSeconds;
        public bool Partial;
        public double? ThreadAverage;
        public double? CpuAverage;
        public double? TcpAverage;
        public int? TcpPeak;
        public int? ThreadChange;
        public int? HandleChange;
        public long? PrivateBytesChange;
    }

    public sealed class HealthOperation
    {
        public string Name;
        public string Result;
        public int Active;
        public DateTime StartedUtc;
        public DateTime? CompletedUtc;
        public double ElapsedSeconds;

        /// <summary>
        /// The fields are values and strings only, so MemberwiseClone yields a fully separate
        /// record.
        /// </summary>
        public HealthOperation Copy()
        {
            return (HealthOperation)MemberwiseClone();
        }
    }

    public sealed class HistoryQuerySample
    {
        public DateTime Utc;
        public string Call;
        public string Path;
        public int Requested;
        public int CachedRows;
        public int Matches;
        public int Returned;
        public bool Success;
        public double TotalSeconds;
        public double CacheWaitSeconds;
        public double SelectSeconds;
        public double CopySeconds;
        public double SaveSeconds;
        public double SqlSeconds;
        public double FormatSeconds;
        public double OutputSeconds;

        /// <summary>
        /// The timing parts, such as the cache wait, select, SQL, format and output seconds, are
        /// separate fields beside TotalSeconds. The clone needs no deeper copy.
        /// </summary>
        public HistoryQuerySample Copy()
        {
            return (HistoryQuerySample)MemberwiseClone();
        }
    }

    /// <summary>
    /// Top-level snapshot with no Copy method of its own. Current, the windows and LastSlowHistory
    /// are references, so copying one of these objects shares those parts.
    /// </summary>
    public sealed class HealthData
    {
        public string Call;
        public string Version;
        public string SampleError;
        public int ProcessId;
        public int PeakThreads;
        public TimeSpan Uptime;
        public DateTime ObservedUtc;
        public double SampleAgeSeconds;
        public HealthSample Current;
        /// <summary>
        /// History and Operations start as empty arrays, so a freshly built snapshot can be
        /// enumerated without a null check.
        /// </summary>
        public HealthSample[] History = new HealthSample[0];
        public HealthWindow FiveMinutes;
        public HealthWindow FifteenMinutes;
        public HealthWindow Hour;
        public HealthOperation[] Operations = new HealthOperation[0];
        public long Disconnects15Minutes;
        public long Errors15Minutes;
        public long SlowActivities15Minutes;
        public DateTime? LastErrorUtc;
        public DateTime? LastSaveSuccessUtc;
        public DateTime? LastSlowActivityUtc;
        public string LastSlowActivityCall;
        public string LastSlowActivityName;
        public double LastSlowActivitySeconds;
        public int LastSaveRows;
        public long HistoryQueries;
        public long HistoryCacheHits;
        public long HistoryDatabaseQueries;
        public long HistoryFailures;
        public long HistoryDetailLogsSuppressed;
        public HistoryQuerySample LastSlowHistory;
        public int DxRate;
        public double DxPerMinute;
        public double CwRttyPerMinute;
        public double FtPerMinute;
        public double OtherSkimmerPerMinute;
        public double TotalDxPerMinute;
        public bool ActivityAlert;
        public HealthStatus Status;
        public string StatusReason;
        public bool ErrorCaptureAvailable;
        public DateTime? ErrorCaptureStartedUtc;
    }
}
