using System;

namespace SelroRo.Backup;

public static class TimeBackupPaths
{
    /// <summary>
    /// File name of the backup manifest inside a backup root. Kept distinct from
    /// <see cref="PrimaryFileName"/> and <see cref="WalFileName"/> so a listing of the
    /// root never confuses the manifest with the files it references.
    /// </summary>
    public const string ManifestFileName = "backup.manifest";

    public const string PrimaryFileName = "primary.mtim";

    /// <summary>
    /// Matches PrimaryFileName plus TimePaths.DefaultWalSuffix.
    /// </summary>
    public const string WalFileName = "primary.mtim.wal";

    /// <summary>
    /// Always joins with "/" after stripping trailing separators. For example, "backups/" or
    /// "backups\" with "backup.manifest" both give "backups/backup.manifest".
    /// </summary>
    public static string Combine(string root, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        return root.TrimEnd('/', '\\') + "/" + fileName;
    }
}
