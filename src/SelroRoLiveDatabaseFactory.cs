/*
 * Builds a live database from files in one of three ways: create an empty primary with a truncated
 * WAL, open an existing pair, or restore a pair from a backup root after checking CRCs. Create and
 * restore both end by calling TryOpenLive, so they share one open sequence. That sequence resolves
 * an optional remote segment store, decodes the primary into an engine and columnar store, replays
 * the WAL into the store, then opens the WAL for append and hands store and writer to the live
 * database. Failures come back as Result errors. Only IOException and UnauthorizedAccessException
 * are caught and turned into errors; other exceptions propagate.
 */
using LorrovexWire.IO;
using LorrovexWire.Hashing;
using SelroRo.Backup;
using SelroRo.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo;

/// <summary>Creates, opens or restores a WAL-backed live database.</summary>
public static class SelroRoLiveDatabaseFactory
{
    /// <summary>Creates primary + WAL files, replays, then opens for writes.</summary>
    public static Result<SelroRoLiveDatabase> TryCreateLive(
        SelroRoCreateLiveOptions options,
        IFileAccessPort? fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A null port falls back to physical file access. The same port is passed on to
        // TryOpenLive, so an injected port sees every read and write of the create.
        var files = fileAccess ?? new PhysicalFileAccess();
        // Only the primary is checked for existence; a WAL already at the resolved path is not
        // refused and is truncated below.
        if (files.FileExists(options.DatabaseFilePath))
        {
            return Result.Error<SelroRoLiveDatabase>(TimeErrors.FileExists(
                "Time store already exists."));
        }

        var walPath = options.ResolveWalPath();
        try
        {
            // The empty primary is written before the WAL is truncated. If truncation returns an
            // error, this primary stays on disk, so a repeated create on the same path returns
            // FileExists.
            files.WriteAllBytesAtomic(options.DatabaseFilePath, TimePrimaryCodec.EncodeEmpty());
            var truncate = TimeWal.Truncate(files, walPath);
            if (truncate.IsError(out var truncateErr))
            {
                return Result.Error<SelroRoLiveDatabase>(truncateErr!);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<SelroRoLiveDatabase>(TimeErrors.Io(ex.Message));
        }

        // Every tuning option is copied across, unlike restore, which forwards only the WAL path
        // and MaxActiveSeries.
        return TryOpenLive(
            new SelroRoOpenLiveOptions(options.DatabaseFilePath)
            {
                WalFilePath = walPath,
                MaxActiveSeries = options.MaxActiveSeries,
                ActivePartitionBudgetBytes = options.ActivePartitionBudgetBytes,
                ActivePartitionWindowNanos = options.ActivePartitionWindowNanos,
                SeriesKeyCacheBudgetBytes = options.SeriesKeyCacheBudgetBytes,
                LocalHotWindowNanos = options.LocalHotWindowNanos,
                ObjectTier = options.ObjectTier,
                SegmentStore = options.SegmentStore,
                TierClock = options.TierClock,
                DurableFlush = options.DurableFlush
            },
            files);
    }

    /// <summary>Opens existing primary + WAL, replays, starts live.</summary>
    public static Result<SelroRoLiveDatabase> TryOpenLive(
        SelroRoOpenLiveOptions options,
        IFileAccessPort? fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        var files = fileAccess ?? new PhysicalFileAccess();
        if (!files.FileExists(options.DatabaseFilePath))
        {
            return Result.Error<SelroRoLiveDatabase>(TimeErrors.NotFound(
                "Primary not found: " + options.DatabaseFilePath));
        }

        // The tier is resolved before the primary is read, so a failing object-tier setup returns
        // its error without any file reads.
        var tier = ResolveTier(options);
        if (tier.IsSuccess(out var objects, out var tierErr))
        {
            return OpenResolved(options, files, objects!);
        }

        return Result.Error<SelroRoLiveDatabase>(tierErr!);
    }

    private static Result<SelroRoLiveDatabase> OpenResolved(
        SelroRoOpenLiveOptions options,
        IFileAccessPort files,
        ITimeSegmentStore? objects)
    {
        var walPath = options.ResolveWalPath();
        // Declared outside the try so the catch can tell whether to dispose the store or only
        // release the tier.
        TimeColumnarStore? store = null;
        try
        {
            var decoded = DecodePrimary(files, options.DatabaseFilePath);
            if (decoded.IsSuccess(out var state, out var primaryErr))
            {
                var engine = new LiveTimeEngine();
                // The engine is loaded from the decoded primary state before the store that wraps
                // it is built.
                engine.Load(state!);

                // The default budget is 32 * 1024 * 1024 = 33,554,432 bytes. A missing window
                // becomes long.MaxValue, so no partition is cut by time.
                store = new TimeColumnarStore(
                    files,
                    options.DatabaseFilePath,
                    walPath,
                    engine,
                    options.ActivePartitionBudgetBytes ?? 32 * 1024 * 1024,
                    options.ActivePartitionWindowNanos ?? long.MaxValue,
                    options.DurableFlush,
                    options.SeriesKeyCacheBudgetBytes ?? TimeColumnarStore.DefaultSeriesKeyCacheBudgetBytes,
                    objects,
                    options.LocalHotWindowNanos ?? TimeColumnarStore.DefaultLocalHotWindowNanos,
                    options.TierClock);
                // The catalog comes from the primary first, so the WAL frames replayed below apply
                // on top of it.
                store.LoadCatalog(state!);
                // Engine and store are in replay mode only while TimeWal.Replay feeds each frame
                // to store.ApplyFrame. Both flags are cleared before the replay result is checked.
                engine.BeginReplay();
                store.Replaying = true;
                var replay = TimeWal.Replay(files, walPath, store.ApplyFrame);
                store.Replaying = false;
                engine.EndReplay();

                if (replay.IsError(out var replayErr))
                {
                    store.Dispose();
                    return Result.Error<SelroRoLiveDatabase>(replayErr!);
                }

                // When this fails, no live database was built, so the store is disposed here.
                var open = OpenAfterReplay(options, files, walPath, store, state!);
                if (!open.IsSuccess())
                {
                    store.Dispose();
                }

                return open;
            }

            // Decoding failed before any store existed, so only the tier is released.
            Release(objects);
            return Result.Error<SelroRoLiveDatabase>(primaryErr!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A null store means the exception came before or during store construction, so only
            // the tier needs releasing.
            if (store is null)
            {
                Release(objects);
            }
            else
            {
                store.Dispose();
            }
            return Result.Error<SelroRoLiveDatabase>(TimeErrors.Io(ex.Message));
        }
    }

    /// <remarks>Resolves the remote segment store, or none.</remarks>
    private static Result<ITimeSegmentStore?> ResolveTier(SelroRoOpenLiveOptions options)
    {
        // An injected SegmentStore takes precedence over ObjectTier. With neither set, the result
        // is success with null, meaning no remote tier.
        if (options.SegmentStore is not null)
        {
            return Result.Success<ITimeSegmentStore?>(options.SegmentStore);
        }

        if (options.ObjectTier is null)
        {
            return Result.Success<ITimeSegmentStore?>(null);
        }

        // A failure to build the client from ObjectTier becomes the error of the whole open.
        var created = TimeObjectClients.Create(options.ObjectTier);
        if (created.IsSuccess(out var built, out var err))
        {
            return Result.Success<ITimeSegmentStore?>(built);
        }

        return Result.Error<ITimeSegmentStore?>(err!);
    }

    /// <summary>
    /// Disposes the tier only when it implements IDisposable; null is ignored.
    /// </summary>
    private static void Release(ITimeSegmentStore? store)
    {
        (store as IDisposable)?.Dispose();
    }

    private static Result<TimePrimaryState> DecodePrimary(IFileAccessPort files, string path)
    {
        // The whole primary is read into memory before decoding.
        var bytes = files.ReadAllBytes(path);
        return TimePrimaryCodec.Decode(bytes);
    }

    private static Result<SelroRoLiveDatabase> OpenAfterReplay(
        SelroRoOpenLiveOptions options,
        IFileAccessPort files,
        string walPath,
        TimeColumnarStore store,
        TimePrimaryState state)
    {
        // For a format version that is not a columnar catalog, the store unloads its v3 body after
        // replay and before the WAL is opened for append. An error here aborts the open.
        if (!TimeSegmentLimits.IsColumnarCatalog(state.FormatVersion))
        {
            var unload = store.UnloadV3Body();
            if (unload.IsError(out var unloadErr))
            {
                return Result.Error<SelroRoLiveDatabase>(unloadErr!);
            }
        }

        // The WAL is opened for append only after replay has read it.
        var wal = TimeWal.OpenAppend(files, walPath);
        if (!wal.IsSuccess(out var writer, out var walErr))
        {
            return Result.Error<SelroRoLiveDatabase>(walErr!);
        }

        // The live database takes the store and writer; from here the factory no longer disposes
        // them.
        var live = new SelroRoLiveDatabase(
            files,
            options.DatabaseFilePath,
            walPath,
            options.MaxActiveSeries,
            store,
            writer);
        return Result.Success(live);
    }

    /// <summary>Reads and validates a backup manifest without opening the live WAL.</summary>
    public static Result<TimeBackupManifest> TryReadBackupManifest(
        string backupRootPath,
        IFileAccessPort? fileAccess = null)
    {
        // An empty or whitespace root fails with a Path error before any file access.
        if (string.IsNullOrWhiteSpace(backupRootPath))
        {
            return Result.Error<TimeBackupManifest>(TimeErrors.Path("Backup root path is required."));
        }

        var files = fileAccess ?? new PhysicalFileAccess();
        // The manifest sits under the backup root with a fixed file name.
        var manifestPath = TimeBackupPaths.Combine(backupRootPath, TimeBackupPaths.ManifestFileName);
        try
        {
            if (!files.FileExists(manifestPath))
            {
                return Result.Error<TimeBackupManifest>(TimeErrors.Restore(
                    "Backup manifest not found: " + manifestPath));
            }

            return TimeBackupManifestCodec.TryRead(files.ReadAllBytes(manifestPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // I/O failures here are reported as Restore errors, whereas the open path reports them
            // as Io errors.
            return Result.Error<TimeBackupManifest>(TimeErrors.Restore(ex.Message));
        }
    }

    /// <summary>Copies primary + WAL from backup into a new database, then opens live.</summary>
    public static Result<SelroRoLiveDatabase> TryRestoreLive(
        SelroRoRestoreLiveOptions options,
        IFileAccessPort? fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        var files = fileAccess ?? new PhysicalFileAccess();
        // The destination primary is checked before the manifest is read, so an occupied
        // destination fails without touching the backup.
        if (files.FileExists(options.DatabaseFilePath))
        {
            return Result.Error<SelroRoLiveDatabase>(TimeErrors.FileExists(
                "Restore destination primary already exists."));
        }

        var manifestTry = TryReadBackupManifest(options.BackupRootPath, files);
        if (!manifestTry.IsSuccess(out var manifest, out var manifestErr))
        {
            return Result.Error<SelroRoLiveDatabase>(manifestErr!);
        }

        var backupPrimary = TimeBackupPaths.Combine(options.BackupRootPath, manifest!.PrimaryFileName);
        var backupWal = TimeBackupPaths.Combine(options.BackupRootPath, manifest.WalFileName);
        var walPath = options.ResolveWalPath();

        try
        {
            if (!files.FileExists(backupPrimary))
            {
                return Result.Error<SelroRoLiveDatabase>(TimeErrors.Restore(
                    "Backup primary missing: " + backupPrimary));
            }

            var primaryBytes = files.ReadAllBytes(backupPrimary);
            // A missing backup WAL is treated as empty input. Its check below passes only if the
            // manifest recorded the CRC-32 of zero bytes, which is 0.
            var walBytes = files.FileExists(backupWal)
                ? files.ReadAllBytes(backupWal)
                : [];

            // Both CRCs are checked before anything is written, so a mismatch leaves the
            // destination untouched.
            if (LorrovexIeeeCrc32.Compute(primaryBytes) != manifest.PrimaryCrc32)
            {
                return Result.Error<SelroRoLiveDatabase>(TimeErrors.Restore(
                    "Backup primary CRC mismatch — refuse silent corruption."));
            }

            if (LorrovexIeeeCrc32.Compute(walBytes) != manifest.WalCrc32)
            {
                return Result.Error<SelroRoLiveDatabase>(TimeErrors.Restore(
                    "Backup WAL CRC mismatch — refuse silent corruption."));
            }

            // Writes go in order: primary, WAL, then segments. An exception partway through
            // returns a Restore error and leaves the files already written.
            files.WriteAllBytesAtomic(options.DatabaseFilePath, primaryBytes);
            files.WriteAllBytesAtomic(walPath, walBytes);
            CopyRestoredSegments(files, options.BackupRootPath, options.DatabaseFilePath, primaryBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<SelroRoLiveDatabase>(TimeErrors.Restore(ex.Message));
        }

        // Only the WAL path and MaxActiveSeries are forwarded, so budgets and windows take the
        // defaults from OpenResolved and no remote tier is used.
        return TryOpenLive(
            new SelroRoOpenLiveOptions(options.DatabaseFilePath)
            {
                WalFilePath = walPath,
                MaxActiveSeries = options.MaxActiveSeries
            },
            files);
    }

    /// <summary>Copies v3 segment files and v4 series-key directory when backup carries them.</summary>
    private static void CopyRestoredSegments(
        IFileAccessPort files,
        string backupRoot,
        string databaseFilePath,
        byte[] primary)
    {
        // If decoding fails, segment copying is skipped without an error; the TryOpenLive that
        // follows decodes the same bytes again and reports the failure.
        var decoded = TimePrimaryCodec.Decode(primary);
        if (!decoded.IsSuccess(out var state, out _))
        {
            return;
        }

        foreach (var entry in state!.Segments)
        {
            // A segment listed in the primary but absent from the backup is skipped. For each one
            // present, the file and then its granules are copied.
            var backupPath = TimeSegmentPaths.BackupFile(backupRoot, entry.FileName);
            if (!files.FileExists(backupPath))
            {
                continue;
            }

            var destPath = TimeSegmentPaths.File(databaseFilePath, entry.FileName);
            files.WriteAllBytesAtomic(destPath, files.ReadAllBytes(backupPath));
            SegmentFileSet.CopyGranules(files, backupPath, destPath);
        }

        // The series-key directory is copied last, using the same decoded state as the segments.
        SeriesKeyDirectory.CopyFromBackup(files, backupRoot, databaseFilePath, state);
    }
}

/// <summary>Options to open an existing live database.</summary>
public sealed class SelroRoOpenLiveOptions
{
    public SelroRoOpenLiveOptions(string databaseFilePath)
    {
        // An empty path throws here rather than returning a Result error.
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseFilePath);
        DatabaseFilePath = databaseFilePath;
    }

    /// <summary>Primary file path.</summary>
    public string DatabaseFilePath { get; }

    /// <summary>WAL path; defaults to primary + ".wal".</summary>
    public string? WalFilePath { get; init; }

    /// <summary>Maximum active series in memory.</summary>
    public int MaxActiveSeries { get; init; }

    /// <summary>Segment-file tier byte budget (default 32 MiB).</summary>
    public int? ActivePartitionBudgetBytes { get; init; }

    /// <summary>Optional partition time-window fallback (default — disabled).</summary>
    public long? ActivePartitionWindowNanos { get; init; }

    /// <summary>Series-key cache budget.</summary>
    public int? SeriesKeyCacheBudgetBytes { get; init; }

    /// <summary>Hot/cold window width for bounded restore + GC (default; 0 disables sweep).</summary>
    public long? LocalHotWindowNanos { get; init; }

    /// <summary>Resolves WAL path.</summary>
    public string ResolveWalPath()
    {
        // A null or whitespace WalFilePath counts as unset, so the path becomes the primary path
        // plus TimePaths.DefaultWalSuffix.
        return string.IsNullOrWhiteSpace(WalFilePath)
            ? DatabaseFilePath + TimePaths.DefaultWalSuffix
            : WalFilePath;
    }

    /// <summary>Provider-neutral remote tier — resolved to a port at open.</summary>
    public TimeObjectTierOptions? ObjectTier { get; init; }

    /// <remarks>Engine-internal pluggable tier override (injected fakes/failures) — wins over ObjectTier.</remarks>
    internal ITimeSegmentStore? SegmentStore { get; init; }

    /// <remarks>Engine-internal clock for tier GC/age rules.</remarks>
    internal Func<long>? TierClock { get; init; }

    /// <summary>Optional seam for segment writes (durable footer ordering). Never inject IFileAccessPort itself.</summary>
    internal Func<string, Result>? DurableFlush { get; init; }
}

/// <summary>Options to restore a live database from a backup root.</summary>
public sealed class SelroRoRestoreLiveOptions
{
    /// <summary>
    /// Both paths are checked, and an empty one throws before any restore work starts.
    /// </summary>
    public SelroRoRestoreLiveOptions(string backupRootPath, string databaseFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupRootPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseFilePath);
        BackupRootPath = backupRootPath;
        DatabaseFilePath = databaseFilePath;
    }

    /// <summary>Backup directory with manifest, primary, and WAL.</summary>
    public string BackupRootPath { get; }

    /// <summary>Destination primary file.</summary>
    public string DatabaseFilePath { get; }

    /// <summary>Destination WAL; defaults to destination primary + ".wal".</summary>
    public string? WalFilePath { get; init; }

    /// <summary>Maximum active series after open.</summary>
    public int MaxActiveSeries { get; init; }

    /// <summary>Resolves destination WAL path.</summary>
    public string ResolveWalPath()
    {
        // Uses the same rule as the open options; restore passes this resolved path into its open
        // options, so both steps use one WAL file.
        return string.IsNullOrWhiteSpace(WalFilePath)
            ? DatabaseFilePath + TimePaths.DefaultWalSuffix
            : WalFilePath;
    }
}
