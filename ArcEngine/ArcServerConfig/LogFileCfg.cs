using System;
using System.ComponentModel;
using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
namespace ArcEngine.ArcServerConfig;

/// <summary>
/// Disk usage limits for rotating logs.
/// </summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public sealed class LogFileCfg
{
    /// <summary>
    /// Maximum age of recognized server and client application log backups.
    /// Scheduled maintenance removes older files; size rotation may remove them
    /// earlier. Active logs and database log tables remain independent.
    /// </summary>
    [DisplayName("Application Maximum Backup Age (Days)")]
    [Description("Maximum age of recognized server and client application log backups, measured from their last modification. Scheduled maintenance removes older backups; rotation or the combined backup-size limit may remove them sooner. Active logs and database log history are separate.")]
    public int DaysToKeep { get; set; }

    /// <summary>
    /// Maximum age of protocol and legacy I/O traffic log backups.
    /// Scheduled maintenance removes older files; size rotation may remove
    /// them earlier. Active traffic logs are preserved.
    /// </summary>
    [DisplayName("Protocol Maximum Backup Age (Days)")]
    [Description("Maximum age of protocol and legacy I/O traffic log backups, measured from their last modification. Scheduled maintenance removes older backups; rotation or the combined backup-size limit may remove them sooner. Active traffic logs are preserved.")]
    public int ProtocolDaysToKeep { get; set; }

    /// <summary>
    /// Combined disk budget for recognized server and client application
    /// backups. Maintenance removes the oldest backups first. This maintained
    /// budget is not the individual rotating-file size; active and custom-named
    /// logs are never included.
    /// </summary>
    [DisplayName("Application Combined Backup Size Limit (MiB)")]
    [Description("Combined disk space limit for recognized server and client application log backups. Scheduled maintenance removes the oldest backups first until the total fits. This is not the rotation size of an individual log file; active and custom-named logs are excluded.")]
    public int ApplicationBackupMegabytes { get; set; }

    /// <summary>
    /// Combined disk budget for protocol and legacy I/O traffic backups whose
    /// active filenames end in _ProtocolTraffic.log or _IOTraffic.log.
    /// Maintenance removes the oldest backups first.
    /// </summary>
    [DisplayName("Protocol Combined Backup Size Limit (MiB)")]
    [Description("Combined disk space limit for protocol and legacy I/O traffic log backups. Scheduled maintenance removes the oldest backups first until the total fits. This does not set the size of an individual rotating file; active and custom-named logs are excluded.")]
    public int ProtocolBackupMegabytes { get; set; }

    /// <summary>
    /// Per-file size before protocol/I/O traffic logs rotate. Default 10 MiB.
    /// </summary>
    [DisplayName("Protocol Rotation File Size (MiB)")]
    [Description("Maximum size of each active or backup protocol traffic log before size rotation. Range 1–1024 MiB; default 10. Changes take effect the next time this ARC6.6 installation starts.")]
    public int ProtocolRotationFileMegabytes
    {
        // Getter returns the backing field as it stands; the constructor assigns 10 through the
        // setter, so it is never 0 after construction.
        get => protocolRotationFileMegabytes;
        set
        {
            // Out-of-range values throw rather than clamp, so 0 or 2048 from the editor or
            // deserialization is rejected, while 1 and 1024 are accepted.
            if (value is < 1 or > 1024)
                throw new ArgumentOutOfRangeException(nameof(value), "Protocol rotation file size must be 1 through 1024 MiB.");
            protocolRotationFileMegabytes = value;
        }
    }
    private int protocolRotationFileMegabytes;

    /// <summary>
    /// Number of rotated traffic backups retained. Default 5.
    /// </summary>
    [DisplayName("Protocol Rotation Backup Count")]
    [Description("Maximum number of rotated protocol traffic backup files retained by the writer. Range 1–100; default 5. Effective retention ends when this count, the combined backup-size limit or maximum backup age is reached. Changes take effect after restart.")]
    public int ProtocolRotationBackupCount
    {
        get => protocolRotationBackupCount;
        set
        {
            // Same rule as the rotation size: outside 1 through 100 throws, and the stored value
            // is left unchanged.
            if (value is < 1 or > 100)
                throw new ArgumentOutOfRangeException(nameof(value), "Protocol rotation backup count must be 1 through 100.");
            protocolRotationBackupCount = value;
        }
    }
    private int protocolRotationBackupCount;

    /// <summary>
    /// Create defaults.
    /// </summary>
    public LogFileCfg()
    {
        // The two ages and two combined budgets have no range checks, so zero or negative values
        // are stored exactly as given.
        DaysToKeep = 10;
        ProtocolDaysToKeep = 7;
        ApplicationBackupMegabytes = 250;
        ProtocolBackupMegabytes = 60;
        // Defaults go through the setters, so they must stay inside the same ranges or
        // construction itself throws.
        ProtocolRotationFileMegabytes = 10;
        ProtocolRotationBackupCount = 5;
    }

    /// <summary>
    /// Textual form.
    /// </summary>
    /// <returns>Summary.</returns>
    public override string ToString()
    {
        // Fixed text shown on the collapsed row of the expandable property-grid entry, in place of
        // the type name.
        return "Log backup age and disk space limits";
    }
}
