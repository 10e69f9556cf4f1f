/*
 * Checks the local storage path: WAL replay against torn and corrupted bytes, sealing while over
 * the active-partition budget, how a checkpoint splits data into segment files, and a checkpoint
 * that stops when a durable flush fails. Each test works in its own TempDb, reads raw files by
 * paths derived from the database path, and compares bytes or Workload.Answers text across reopen.
 */
using Robotico.Result;
using static SelroRo.Tests.Check;

namespace SelroRo.Tests;

public class StorageTests
{
    [Fact]
    public void ReplayCutsATornTailButRefusesABadFrameOrPrimary()
    {
        using TempDb t = new();
        string wal = t.Path + ".wal";
        using (SelroRoLiveDatabase db = t.Create())
        {
            db.TryAppend(db.TryRegisterSeries(new SeriesKey("cpu")).Ok(), 1, 1).Ok();
        }

        // Three trailing bytes form an incomplete frame; the open cuts them off, keeps the sample,
        // and leaves the WAL byte-for-byte as before.
        byte[] good = File.ReadAllBytes(wal);
        File.WriteAllBytes(wal, [.. good, 9, 0, 0]);
        using (SelroRoLiveDatabase db = t.Open())
        {
            Assert.Equal(new SamplePoint(1, 1), db.TryLast(new SeriesId(1)).Ok());
        }

        Assert.Equal(good, File.ReadAllBytes(wal));
        // Flipping the low bit of the fifth byte from the end damages a complete frame, which the
        // open refuses with a Format error instead of cutting it.
        good[^5] ^= 1;
        File.WriteAllBytes(wal, good);
        Assert.Equal(TimeErrorKind.Format, SelroRoLiveDatabaseFactory.TryOpenLive(new SelroRoOpenLiveOptions(t.Path)).Fails());

        byte[] primary = File.ReadAllBytes(t.Path);
        // One bit of byte 8 of the primary file is flipped; this open must also report Format.
        primary[8] ^= 1;
        File.WriteAllBytes(t.Path, primary);
        Assert.Equal(TimeErrorKind.Format, SelroRoLiveDatabaseFactory.TryOpenLive(new SelroRoOpenLiveOptions(t.Path)).Fails());
    }

    [Fact]
    public void ASealOverBudgetKeepsTheWalAndReplayDoesNotDoubleRows()
    {
        using TempDb t = new();
        string answers;
        // A 40-byte budget makes Fill seal data into segment files before any checkpoint while the
        // WAL is kept; replay on reopen must not add those rows again, so the answers match.
        using (SelroRoLiveDatabase db = t.Create(new SelroRoCreateLiveOptions(t.Path) { ActivePartitionBudgetBytes = 40 }))
        {
            Workload.Fill(db);
            Assert.NotEmpty(t.SegmentFiles());
            Assert.True(db.ResidentSealedSampleCount > 0 && db.ResidentSealedEventCount > 0);
            answers = Workload.Answers(db);
        }

        using SelroRoLiveDatabase reopened = t.Open();
        Assert.Equal(answers, Workload.Answers(reopened));
    }

    [Fact]
    public void CheckpointSplitsByPartitionWindowAndGranule()
    {
        using TempDb t = new();
        using (SelroRoLiveDatabase db = t.Create())
        {
            SeriesId id = db.TryRegisterSeries(new SeriesKey("cpu")).Ok();
            db.TryAppendBatch(id, Enumerable.Range(0, 5000).Select(i => new SamplePoint(i * 1_000_000L, i)).ToArray()).Ok();
            db.TryCheckpoint().Ok();
        }

        // The default window is disabled: five seconds of samples make one segment of two granules.
        Assert.Equal(3, t.SegmentFiles().Length);
        using (SelroRoLiveDatabase db = t.Open(new SelroRoOpenLiveOptions(t.Path) { ActivePartitionWindowNanos = 2_000_000_000 }))
        {
            Assert.Equal(5000, db.TryQueryRange(new SeriesId(1), 0, long.MaxValue, 10_000).Ok().Count);
            SeriesId other = db.TryRegisterSeries(new SeriesKey("mem")).Ok();
            // The mem samples at 1, 3 and 5 seconds lie two seconds apart, so each falls in a
            // different two-second window, and the checkpoint adds six files to the three already
            // there.
            db.TryAppendBatch(other, [new(1_000_000_000, 1), new(3_000_000_000, 2), new(5_000_000_000, 3)]).Ok();
            db.TryCheckpoint().Ok();
        }

        Assert.Equal(9, t.SegmentFiles().Length);
    }

    [Fact]
    public void AFailedDurableFlushStopsTheCheckpointBeforeThePrimary()
    {
        using TempDb t = new();
        // The hook records each path it is asked to flush and fails every time.
        List<string> flushed = [];
        using SelroRoLiveDatabase db = t.Create(new SelroRoCreateLiveOptions(t.Path)
        {
            DurableFlush = path =>
            {
                flushed.Add(path);
                return Result.Error(TimeErrors.Io("disk gone"));
            },
        });
        Workload.Fill(db);
        byte[] primary = File.ReadAllBytes(t.Path);
        byte[] wal = File.ReadAllBytes(t.Path + ".wal");
        string answers = Workload.Answers(db);

        // One flush call and the checkpoint gives up: primary and WAL bytes equal the snapshots
        // taken before it, and reads are unchanged.
        Assert.Equal(TimeErrorKind.Io, db.TryCheckpoint().Fails());
        Assert.Single(flushed);
        Assert.Equal(primary, File.ReadAllBytes(t.Path));
        Assert.Equal(wal, File.ReadAllBytes(t.Path + ".wal"));
        Assert.Equal(answers, Workload.Answers(db));
    }
}
