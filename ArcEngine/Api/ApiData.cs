/*
 * Defines the data contracts the read API serializes (diagnostics, status, spot pages, observation
 * pages, spotters, propagation reports, errors and receiver locations) plus one timestamp
 * formatter. All timestamp members are strings rather than DateTime, and ApiTime.Utc turns
 * DateTime values into that text so times go out in one round-trip UTC form. Members marked
 * EmitDefaultValue = false are left out of the output when null or, for bool, false, so a missing
 * member means null or false. Field initializers supply defaults for objects built in code, such
 * as the "committed" history label and the window and spotter limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace ArcEngine.Api
{
    /// <summary>
    /// A sampled health snapshot: SampleUtc and SampleAgeSeconds are always sent, while each
    /// nullable metric is dropped from the output when null rather than sent as zero.
    /// </summary>
    [DataContract]
    internal sealed class ApiDiagnostics
    {
        [DataMember(Name = "sampleUtc")] public string SampleUtc;
        [DataMember(Name = "sampleAgeSeconds")] public double SampleAgeSeconds;
        [DataMember(Name = "cpuPercent", EmitDefaultValue = false)] public double? CpuPercent;
        [DataMember(Name = "privateBytes", EmitDefaultValue = false)] public long? PrivateBytes;
        [DataMember(Name = "workingSetBytes", EmitDefaultValue = false)] public long? WorkingSetBytes;
        [DataMember(Name = "uptimeSeconds", EmitDefaultValue = false)] public double? UptimeSeconds;
        [DataMember(Name = "connectedPeers", EmitDefaultValue = false)] public int? ConnectedPeers;
        [DataMember(Name = "connectedUsers", EmitDefaultValue = false)] public int? ConnectedUsers;
        [DataMember(Name = "pendingLogins", EmitDefaultValue = false)] public int? PendingLogins;
        [DataMember(Name = "enabledFeeds", EmitDefaultValue = false)] public int? EnabledFeeds;
        [DataMember(Name = "connectedFeeds", EmitDefaultValue = false)] public int? ConnectedFeeds;
        [DataMember(Name = "cwRttyPerMinute", EmitDefaultValue = false)] public double? CwRttyPerMinute;
        [DataMember(Name = "ftPerMinute", EmitDefaultValue = false)] public double? FtPerMinute;
        [DataMember(Name = "otherSkimmerPerMinute", EmitDefaultValue = false)] public double? OtherSkimmerPerMinute;
        /// <summary>
        /// Omitted when null; Truncated below is likewise dropped when false, so it only appears
        /// once set true.
        /// </summary>
        [DataMember(Name = "feeds", EmitDefaultValue = false)] public ApiDiagnosticFeed[] Feeds;
        [DataMember(Name = "truncated", EmitDefaultValue = false)] public bool Truncated;
    }

    [DataContract]
    internal sealed class ApiDiagnosticFeed
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "enabled")] public bool Enabled;
        [DataMember(Name = "connected")] public bool Connected;
        /// <summary>
        /// Both feed times are dropped from the output when null.
        /// </summary>
        [DataMember(Name = "sessionUtc", EmitDefaultValue = false)] public string SessionUtc;
        [DataMember(Name = "lastSpotUtc", EmitDefaultValue = false)] public string LastSpotUtc;
    }

    [DataContract]
    internal sealed class ApiStatus
    {
        [DataMember(Name = "callsign")] public string Callsign;
        [DataMember(Name = "instanceId")] public string InstanceId;
        [DataMember(Name = "softwareVersion")] public string SoftwareVersion;
        [DataMember(Name = "startedUtc")] public string StartedUtc;
        [DataMember(Name = "capturedUtc")] public string CapturedUtc;
        /// <summary>
        /// These defaults hold for instances built in code; nothing in this file assigns them
        /// otherwise.
        /// </summary>
        [DataMember(Name = "apiVersion")] public string ApiVersion = "1";
        [DataMember(Name = "scope")] public string Scope = "read";
    }

    /// <summary>
    /// One page of spots; ApiRecentSpots.Read sets History to "recent", WindowScope to "matching"
    /// and Snapshot to the snapshot id, WindowFull when that snapshot holds exactly 5000 spots, and
    /// HasMore when at least one further match lies past this page.
    /// </summary>
    [DataContract]
    internal sealed class ApiSpots
    {
        [DataMember(Name = "capturedUtc")] public string CapturedUtc;
        [DataMember(Name = "windowScope", EmitDefaultValue = false)] public string WindowScope;
        [DataMember(Name = "snapshot", EmitDefaultValue = false)] public string Snapshot;
        [DataMember(Name = "windowFull")] public bool WindowFull;
        [DataMember(Name = "hasMore")] public bool HasMore;
        [DataMember(Name = "history")] public string History = "committed";
        /// <summary>
        /// 5000 is also the cap ApiRecentSpots applies to snapshots and to Copy results; Read
        /// leaves this default as it is.
        /// </summary>
        [DataMember(Name = "windowLimit")] public int WindowLimit = 5000;
        /// <summary>
        /// Initialized so Read can Add to it without a null check.
        /// </summary>
        [DataMember(Name = "spots")] public List<ApiSpot> Spots = new List<ApiSpot>();
    }

    [DataContract]
    internal sealed class ApiSpotObservation
    {
        /// <summary>
        /// ReadObservations builds this as the epoch in 32-digit hex, a dot, then the observation
        /// sequence, so sequence 17 gives an id ending in ".17"; unlike the cursor, it carries no
        /// window hash.
        /// </summary>
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "spot")] public ApiSpot Spot;
    }

    [DataContract]
    internal sealed class ApiSpotObservations
    {
        /// <summary>
        /// Epoch, sequence and window hash joined by dots; passing it back resumes after the last
        /// row the previous call consumed.
        /// </summary>
        [DataMember(Name = "nextCursor")] public string NextCursor;
        [DataMember(Name = "hasMore")] public bool HasMore;
        [DataMember(Name = "observations")] public List<ApiSpotObservation> Observations = new List<ApiSpotObservation>();
    }

    /// <remarks>An expired identity is an irrecoverable reset request, not an
    /// ordinary query validation error and not permission to replay another window.</remarks>
    sealed class ApiObservationGapException : Exception { }

    [DataContract]
    internal sealed class ApiSpot
    {
        [DataMember(Name = "timeUtc")] public string TimeUtc;
        [DataMember(Name = "receivedUtc")] public string ReceivedUtc;
        [DataMember(Name = "grid", EmitDefaultValue = false)] public string Grid;
        [DataMember(Name = "frequencyKhz")] public double FrequencyKhz;
        [DataMember(Name = "callsign")] public string Callsign;
        [DataMember(Name = "spotter")] public string Spotter;
        [DataMember(Name = "spotterNode")] public string SpotterNode;
        [DataMember(Name = "country")] public string Country;
        [DataMember(Name = "spotterCountry")] public string SpotterCountry;
        [DataMember(Name = "spotterContinent")] public string SpotterContinent;
        [DataMember(Name = "spotterState")] public string SpotterState;
        [DataMember(Name = "spotterLocation", EmitDefaultValue = false)] public ApiReceiverLocation SpotterLocation;
        [DataMember(Name = "comment")] public string Comment;
        /// <summary>
        /// StoredMode is the raw mode column cut to 16 characters, while Mode is derived from the
        /// spot by ApiSpotPresentation.Mode in ApiRecentSpots.Project.
        /// </summary>
        [DataMember(Name = "storedMode")] public string StoredMode;
        [DataMember(Name = "mode")] public string Mode;
        /// <summary>
        /// "skimmer" when the row's skimmer flag is set or the spotter ends in "-#" in any case,
        /// otherwise "human".
        /// </summary>
        [DataMember(Name = "source")] public string Source;
        [DataMember(Name = "skimmerDuplicate")] public bool SkimmerDuplicate;
        [DataMember(Name = "skimValid")] public bool SkimValid;
        /// <summary>
        /// Shallow copy: the strings are immutable, but SpotterLocation is the same object in both,
        /// so changing it through the copy also changes the original.
        /// </summary>
        internal ApiSpot Copy() { return (ApiSpot)MemberwiseClone(); }
    }

    /// <summary>
    /// Limit defaults to 2048, and Truncated is always emitted here, unlike in ApiDiagnostics where
    /// it is dropped when false.
    /// </summary>
    [DataContract]
    internal sealed class ApiSpotters
    {
        [DataMember(Name = "capturedUtc")] public string CapturedUtc;
        [DataMember(Name = "truncated")] public bool Truncated;
        [DataMember(Name = "limit")] public int Limit = 2048;
        [DataMember(Name = "spotters")] public List<ApiSpotter> Spotters = new List<ApiSpotter>();
    }

    [DataContract]
    internal sealed class ApiSpotter
    {
        [DataMember(Name = "callsign")] public string Callsign;
        [DataMember(Name = "lastSeenUtc")] public string LastSeenUtc;
        [DataMember(Name = "sources")] public string Sources;
        [DataMember(Name = "country")] public string Country;
        [DataMember(Name = "continent")] public string Continent;
        [DataMember(Name = "state")] public string State;
        [DataMember(Name = "location", EmitDefaultValue = false)] public ApiReceiverLocation Location;
        /// <summary>
        /// Not a DataMember, so it is never serialized and only carries data inside the process.
        /// </summary>
        internal int Kinds;
    }

    [DataContract]
    internal sealed class ApiPropagation
    {
        [DataMember(Name = "capturedUtc")] public string CapturedUtc;
        [DataMember(Name = "history")] public string History = "committed";
        [DataMember(Name = "wwv")] public List<ApiWwv> Wwv = new List<ApiWwv>();
        [DataMember(Name = "wcy")] public List<ApiWcy> Wcy = new List<ApiWcy>();
    }

    /// <summary>
    /// WWV values are kept as strings, whereas ApiWcy below holds its indices as ints.
    /// </summary>
    [DataContract]
    internal sealed class ApiWwv
    {
        [DataMember(Name = "timeUtc")] public string TimeUtc;
        [DataMember(Name = "sfi")] public string Sfi;
        [DataMember(Name = "a")] public string A;
        [DataMember(Name = "k")] public string K;
        [DataMember(Name = "forecast")] public string Forecast;
        [DataMember(Name = "spotter")] public string Spotter;
        [DataMember(Name = "spotterNode")] public string SpotterNode;
    }

    [DataContract]
    internal sealed class ApiWcy
    {
        [DataMember(Name = "reportUtc")] public string ReportUtc;
        [DataMember(Name = "receivedUtc")] public string ReceivedUtc;
        [DataMember(Name = "sfi")] public int Sfi;
        [DataMember(Name = "a")] public int A;
        [DataMember(Name = "k")] public int K;
        [DataMember(Name = "expectedK")] public int ExpectedK;
        [DataMember(Name = "r")] public int R;
        [DataMember(Name = "solarActivity")] public string SolarActivity;
        [DataMember(Name = "geomagneticField")] public string GeomagneticField;
        [DataMember(Name = "aurora")] public string Aurora;
        [DataMember(Name = "spotter")] public string Spotter;
        [DataMember(Name = "spotterNode")] public string SpotterNode;
    }

    /// <summary>
    /// The only type here with a constructor; the message is set once at creation.
    /// </summary>
    [DataContract]
    internal sealed class ApiError { [DataMember(Name = "error")] public string Error; internal ApiError(string error) { Error = error; } }

    [DataContract]
    internal sealed class ApiReceiverLocation
    {
        /// <summary>
        /// Grid, coordinates, source, precision and the approximate flag are always emitted; only
        /// UpdatedUtc is dropped when null.
        /// </summary>
        [DataMember(Name = "grid")] public string Grid; [DataMember(Name = "latitude")] public double Latitude;
        [DataMember(Name = "longitude")] public double Longitude; [DataMember(Name = "source")] public string Source;
        [DataMember(Name = "precision")] public string Precision; [DataMember(Name = "approximate")] public bool Approximate;
        [DataMember(Name = "updatedUtc", EmitDefaultValue = false)] public string UpdatedUtc;
    }

    internal static class ApiTime
    {
        /// <summary>
        /// Local values are converted to UTC, while Unspecified values are relabelled as UTC
        /// without any shift. With Utc kind the "O" format gives seven fractional digits and a
        /// trailing "Z", so the strings have a fixed width and sort ordinally in time order, which
        /// the final sort in ApiRecentSpots.Copy depends on.
        /// </summary>
        internal static string Utc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Local) value = value.ToUniversalTime();
            return DateTime.SpecifyKind(value, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture);
        }
    }
}
