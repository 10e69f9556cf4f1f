/*
 * Stores every registered series id and key in a framed sidecar file next to the database. Write
 * replaces the file atomically with the whole list. Read returns an empty list when the file is
 * missing. The copy methods move the file into a backup folder and out of it, and a restore copies
 * it only when the primary's format version has a columnar catalog.
 */
using LorrovexWire.IO;
using Robotico.Result;
using SelroRo.Backup;

namespace SelroRo.Storage;

/// <summary>Every registered series (id, key), in "db.mtim.keys"; a backup holds it as "primary.mtim.keys".</summary>
internal static class SeriesKeyDirectory
{
    public const string Name = "keys";
    private const uint Magic = 0x4D54_4B44U; // "MTKD" as hex digits.
    private const ushort Version = 1;

    public static string BackupFile(string backupRoot) =>
        TimeBackupPaths.Combine(backupRoot, TimeBackupPaths.PrimaryFileName + "." + Name);

    public static void Write(IFileAccessPort files, string databaseFilePath, IEnumerable<SeriesCatalogEntry> series) =>
        files.WriteAllBytesAtomic(TimeSegmentPaths.File(databaseFilePath, Name), TimeFileFrame.Encode(Magic, Version, w =>
        {
            // The series are materialized once so the count written matches the entries that
            // follow.
            SeriesCatalogEntry[] all = [.. series];
            w.Write(all.Length);
            foreach (SeriesCatalogEntry entry in all)
            {
                w.Write(entry.Id.Value);
                TimeRecordCodec.WriteKey(w, entry.Key);
            }
        }));

    /// <summary>A database that never checkpointed has no directory: that reads as no series.</summary>
    public static Result<List<SeriesCatalogEntry>> Read(IFileAccessPort files, string databaseFilePath)
    {
        string path = TimeSegmentPaths.File(databaseFilePath, Name);
        // A missing file reads as no series rather than as an error.
        if (!files.FileExists(path))
        {
            return Result.Success(new List<SeriesCatalogEntry>());
        }

        return TimeFileFrame.TryDecode(files.ReadAllBytes(path), Magic, Version, "Series key directory", r =>
        {
            List<SeriesCatalogEntry> all = [];
            // The count comes first. A zero or negative count yields an empty list.
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                all.Add(new SeriesCatalogEntry(new SeriesId(r.ReadUInt64()), TimeRecordCodec.ReadKey(r)));
            }

            return all;
        });
    }

    public static void CopyToBackup(IFileAccessPort files, string databaseFilePath, string backupRoot)
    {
        string path = TimeSegmentPaths.File(databaseFilePath, Name);
        // Without a directory file nothing is copied, and the backup simply lacks it.
        if (files.FileExists(path))
        {
            files.WriteAllBytesAtomic(BackupFile(backupRoot), files.ReadAllBytes(path));
        }
    }

    public static void CopyFromBackup(IFileAccessPort files, string backupRoot, string databaseFilePath, TimePrimaryState state)
    {
        // Both conditions must hold. Otherwise the restored database gets no directory file and
        // reads as having no series.
        if (TimeSegmentLimits.IsColumnarCatalog(state.FormatVersion) && files.FileExists(BackupFile(backupRoot)))
        {
            files.WriteAllBytesAtomic(TimeSegmentPaths.File(databaseFilePath, Name), files.ReadAllBytes(BackupFile(backupRoot)));
        }
    }
}
