using SelroRo.Backup;

namespace SelroRo.Storage;

internal static class TimeSegmentPaths
{
    /// <summary>Segment files sit beside the primary: "db.mtim" with "seg-00000001" gives "db.mtim.seg-00000001".</summary>
    public static string File(string databaseFilePath, string name) => databaseFilePath + "." + name;

    public static string BackupFile(string backupRoot, string name) => TimeBackupPaths.Combine(backupRoot, name);
}

internal static class TimeSegmentLimits
{
    /// <summary>The primary format this build writes.</summary>
    public const ushort PrimaryFormatVersion = 4;

    /// <summary>Rows per granule file of a segment.</summary>
    public const int GranuleRows = 4096;

    /// <summary>Version 4 brought the segment catalog into the primary.</summary>
    public static bool IsColumnarCatalog(ushort formatVersion) => formatVersion >= 4;
}
