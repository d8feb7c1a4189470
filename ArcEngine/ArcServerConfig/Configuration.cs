/*
 * Holds the node settings that are edited in a property grid and saved by XML serialization:
 * read-only location fields, the daily maintenance time, two SQLite connection strings and the
 * callsign lookup accounts. The maintenance time is stored as separate hour and minute properties,
 * each range-checked, and is shown to the sysop as one HH:mm text that parses into them. The
 * constructor gives every member a default. The static ValidateDatabaseConnection runs the shared
 * SQLite validator and turns its failures into ArgumentException.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcServerConfig
{
    /// <summary>
    /// Node location, database connections, daily maintenance time and callsign lookup accounts.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Configuration
    {
        /// <summary>
        /// The property grid resolves these editors from assembly-qualified type names when an
        /// editor is opened, so renaming either editor type fails only at that lookup, not at build
        /// time.
        /// </summary>
        private const string DatabaseEditor = "ArcServer.ArcForms.DatabaseConnectionEditor, ArcServer";
        private const string MaintenanceEditor = "ArcServer.ArcForms.MaintenanceTimeEditor, ArcServer";
        private const string UiTypeEditor = "System.Drawing.Design.UITypeEditor, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        private int scheduledMaintenanceHour;
        private int scheduledMaintenanceMinute;

        #region Node identity and location
        [Description("Continent of the server callsign, resolved from the country data at startup.")]
        [DisplayName("Continent")]
        [ReadOnly(true)]
        public string Cont { get; set; }

        [Description("Country prefix of the server callsign, resolved from the country data at startup.")]
        [DisplayName("Country")]
        [ReadOnly(true)]
        public string Cty { get; set; }

        /// <summary>
        /// Stored value; the grid shows it through StateProvince.
        /// </summary>
        [Browsable(false)]
        public string State { get; set; }

        /// <summary>
        /// Exposes State to the grid without a setter, so the sysop cannot edit it, and shows a
        /// null State as an empty string; XmlIgnore keeps it out of the saved file, where only
        /// State is written.
        /// </summary>
        [XmlIgnore]
        [Description("US state or Canadian province of the server callsign, resolved from the local callbook at startup. Empty elsewhere.")]
        [DisplayName("State / Province")]
        [ReadOnly(true)]
        public string StateProvince
        {
            get { return State ?? string.Empty; }
        }

        [Description("Optional alternate callsign used for legacy ARC4 passive connections. Blank uses the server callsign.")]
        [DisplayName("Alias")]
        public string Alias { get; set; }
        #endregion

        #region Maintenance and startup
        [XmlIgnore]
        [Description("Daily maintenance time in UTC (HH:mm). Downloads, purges and cache maintenance start at this time. Use … to choose a time or randomize the minute.")]
        [DisplayName("Maintenance Time (UTC)")]
        [Editor(MaintenanceEditor, UiTypeEditor)]
        public string MaintenanceTime
        {
            // Both parts are zero-padded with the invariant culture, so hour 4 and minute 5
            // display as 04:05 under any locale.
            get { return ScheduledMaintenanceHour.ToString("00", CultureInfo.InvariantCulture) + ":" + ScheduledMaintenanceMinute.ToString("00", CultureInfo.InvariantCulture); }
            set
            {
                // Accepts "H:mm" or "HH:mm"; anything else throws and keeps the current time.
                DateTime parsed;
                // Null becomes empty and outer spaces are trimmed before parsing; H accepts only
                // hours 0 to 23, so 24:00 or text without a colon throws, while "4:30" sets hour 4
                // and minute 30 and reads back as 04:30.
                if (!DateTime.TryParseExact((value ?? string.Empty).Trim(), new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                {
                    throw new ArgumentException("Use a UTC time as HH:mm, for example 04:30.");
                }
                // Parsed values are always in range, so neither checked setter can throw here.
                ScheduledMaintenanceHour = parsed.Hour;
                ScheduledMaintenanceMinute = parsed.Minute;
            }
        }

        /// <summary>
        /// With MaintenanceTime marked XmlIgnore, this and the minute are the values XML
        /// serialization writes; they are hidden from the grid so the sysop edits them only through
        /// the HH:mm text.
        /// </summary>
        [Browsable(false)]
        public int ScheduledMaintenanceHour
        {
            get { return scheduledMaintenanceHour; }
            set
            {
                // Any caller, the serializer included, that supplies a value outside 0 to 23 gets
                // ArgumentOutOfRangeException, and the stored hour stays as it was.
                if (value < 0 || value > 23)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "Maintenance hour must be 0 through 23.");
                }
                scheduledMaintenanceHour = value;
            }
        }

        [Browsable(false)]
        public int ScheduledMaintenanceMinute
        {
            get { return scheduledMaintenanceMinute; }
            set
            {
                // The same rule for minutes, 0 through 59; a rejected value leaves the previous
                // minute in place.
                if (value < 0 || value > 59)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "Maintenance minute must be 0 through 59.");
                }
                scheduledMaintenanceMinute = value;
            }
        }

        [Description("Load caches on first use instead of at startup. Startup is faster; the first commands after a start may be slower.")]
        [DisplayName("Lazy Load")]
        public bool LazyLoad { get; set; }
        #endregion

        #region Database connections
        [Description("SQLite connection of the history database (ArClusterDb.sqlite). Changes require a restart; changing the path does not move data.")]
        [DisplayName("History Database Connection")]
        [Editor(DatabaseEditor, UiTypeEditor)]
        public string DbConnect { get; set; }

        [Description("SQLite connection of the local user database (ArClusterLocalDb.sqlite). Changes require a restart; changing the path does not move data.")]
        [DisplayName("User Database Connection")]
        [Editor(DatabaseEditor, UiTypeEditor)]
        public string LocalDbConnect { get; set; }
        #endregion

        #region Callsign lookups
        [Description("Refresh the local US and Canadian callbooks weekly during scheduled maintenance. Requires Internet access.")]
        [DisplayName("Automatic Callbook Refresh")]
        public bool AutoFccVeCallsignDB { get; set; }

        [Description("HamMELMELIO account used for online callsign lookups.")]
        [DisplayName("HamMELMELIO")]
        public HamMelmelioCfg HamMelmelio { get; set; }

        [Description("QRZ XML account used for the sysop's manual callsign lookups.")]
        [DisplayName("QRZ XML")]
        public QrzCfg Qrz { get; set; }
        #endregion

        /// <summary>
        /// Strings start empty rather than null, the hour goes through its checked setter, and both
        /// lookup accounts are created, so a fresh instance has no null members.
        /// </summary>
        public Configuration()
        {
            Cont = string.Empty;
            Cty = string.Empty;
            State = string.Empty;
            Alias = string.Empty;
            ScheduledMaintenanceHour = 4;
            ScheduledMaintenanceMinute = 0;
            LazyLoad = false;
            // Relative sources name the installation copy; ServerDataConnectionStrings.BindSqlite
            // rebinds them to the instance database folder.
            DbConnect = "Data Source=ArClusterDb.sqlite";
            LocalDbConnect = "Data Source=ArClusterLocalDb.sqlite";
            AutoFccVeCallsignDB = false;
            HamMelmelio = new HamMelmelioCfg();
            Qrz = new QrzCfg();
        }

        /// <summary>
        /// Checks that a connection string names a local SQLite file with only the accepted
        /// operating settings. Any refusal is reported as an ArgumentException.
        /// </summary>
        public static void ValidateDatabaseConnection(string connectionString)
        {
            // Null, empty or whitespace-only input is refused before the shared validator runs.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("A database connection string is required.");
            }
            try
            {
                // Only the three exception types below are translated; any other type from this
                // call reaches the caller unchanged.
                ServerDataConnectionStrings.ValidateSqlite(connectionString);
            }
            catch (InvalidDataException ex)
            {
                // The validator's own message is kept as is, while the two cases below add a
                // prefix; all three keep the original as the inner exception.
                throw new ArgumentException(ex.Message, ex);
            }
            catch (FormatException ex)
            {
                throw new ArgumentException("The connection string is malformed: " + ex.Message, ex);
            }
            catch (InvalidCastException ex)
            {
                throw new ArgumentException("The connection string holds an invalid value: " + ex.Message, ex);
            }
        }

        public override string ToString()
        {
            return "Node location, maintenance and database connections";
        }
    }
}
