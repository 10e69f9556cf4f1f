/*
 * An append-only operation log. OpenAppend creates a header-only file if none exists and then
 * checks the header. Append builds one frame holding the length, op, payload and CRC, and appends
 * it through the file port. Replay reads the whole file, checks the header, and walks the frames
 * in order, passing each one to a callback. It stops at the first failure and trims a torn last
 * frame. Truncate rewrites the file as just the header. The Encode helpers build op payloads
 * through Payload, and DecodeAppendBatch reads the payloads of both kinds of append.
 */
using System.Buffers.Binary;
using System.Text;
using LorrovexWire.Hashing;
using LorrovexWire.IO;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>
/// Each frame stores one of these values in its op byte. Replay rejects any byte not defined here,
/// so removing or renumbering a value changes which existing logs replay.
/// </summary>
internal enum TimeWalOp : byte
{
    RegisterSeries = 1,
    Append = 2,
    AppendBatch = 3,
    DeleteRange = 4,
    ApplyRetention = 5,
    RegisterEventTable = 6,
    AppendEvent = 7,
    AppendEventBatch = 8,
}

/// <summary>
/// Write-ahead log, format version 3: magic (u32 LE) + version (u16 LE), then frames of
/// payload length (u32 LE) + op (u8) + payload + CRC32 of op and payload (u32 LE).
/// </summary>
internal sealed class TimeWal
{
    /// <summary>
    /// Written into the header. CheckHeader compares the header byte for byte, so a log of any
    /// other version fails to open or replay.
    /// </summary>
    public const ushort FormatVersion = 3;
    private const uint Magic = 0x4D54_574CU; // "MTWL" as hex digits.
    /// <summary>
    /// Six bytes: the magic (4) and the version (2).
    /// </summary>
    private const int HeaderLength = sizeof(uint) + sizeof(ushort);
    /// <summary>
    /// Nine bytes: the length (4), the op (1) and the CRC (4). A 16-byte payload gives a 25-byte
    /// frame.
    /// </summary>
    private const int FrameOverhead = sizeof(uint) + 1 + sizeof(uint);

    private readonly IFileAccessPort _files;
    private readonly string _path;

    private TimeWal(IFileAccessPort files, string path)
    {
        _files = files;
        _path = path;
    }

    /// <summary>Leaves the bare header, dropping every frame.</summary>
    public static Result Truncate(IFileAccessPort files, string path) =>
        Guard(() => files.WriteAllBytesAtomic(path, Header()));

    /// <summary>
    /// The file is created only when it is missing. After that, only the header is checked here;
    /// the frames are checked by Replay.
    /// </summary>
    public static Result<TimeWal> OpenAppend(IFileAccessPort files, string path)
    {
        Result ready = Guard(() =>
        {
            if (!files.FileExists(path))
            {
                files.WriteAllBytesAtomic(path, Header());
            }
        });
        if (ready.IsError(out var readyErr))
        {
            return Result.Error<TimeWal>(readyErr);
        }

        Result header = CheckHeader(files.ReadAllBytes(path));
        return header.IsError(out var err) ? Result.Error<TimeWal>(err) : Result.Success(new TimeWal(files, path));
    }

    /// <summary>Appends one frame and returns once it is on disk.</summary>
    public Result Append(TimeWalOp op, byte[] payload)
    {
        // For a 3-byte payload the frame is 12 bytes. The length sits in bytes 0–3, the op in byte
        // 4, the payload in bytes 5–7, and the CRC in bytes 8–11. The CRC covers bytes 4–7, the op
        // and the payload, but not the length field.
        byte[] frame = new byte[FrameOverhead + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)payload.Length);
        frame[4] = (byte)op;
        payload.CopyTo(frame, 5);
        BinaryPrimitives.WriteUInt32LittleEndian(
            frame.AsSpan(5 + payload.Length),
            LorrovexIeeeCrc32.Compute(frame.AsSpan(4, 1 + payload.Length)));
        // The port's contract says this appends and flushes to disk before it returns.
        return Guard(() => _files.AppendAllBytes(_path, frame));
    }

    /// <summary>
    /// Hands each frame to apply in order. A missing file replays nothing; a last frame cut short is a
    /// torn tail and is cut off the file; a complete frame with a bad CRC or an unknown op is a Format error.
    /// </summary>
    public static Result Replay(IFileAccessPort files, string path, Func<TimeWalOp, byte[], Result> apply)
    {
        if (!files.FileExists(path))
        {
            return Result.Success();
        }

        byte[] bytes = files.ReadAllBytes(path);
        // A bad header is returned as an error and the file is left untouched.
        Result header = CheckHeader(bytes);
        if (header.IsError(out _))
        {
            return header;
        }

        int at = HeaderLength;
        while (at < bytes.Length)
        {
            // The frame is torn when fewer than 9 bytes remain, or when the bytes after the
            // overhead are fewer than the declared length. The int operand and the uint length are
            // both widened to long, so the subtraction cannot wrap. Example: at = 6 in a 20-byte
            // file with a declared length of 8 gives 20 − 6 − 9 = 5 < 8, so the file is cut back
            // to 6 bytes. Frames before that point have already been applied, and this counts as
            // success.
            if (bytes.Length - at < FrameOverhead ||
                bytes.Length - at - FrameOverhead < BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at)))
            {
                // A crash while appending leaves a short last frame: it was never acknowledged.
                return Guard(() => files.WriteAllBytesAtomic(path, bytes[..at]));
            }

            // The check above guarantees the length fits within the remaining bytes, so this cast
            // to int cannot go negative.
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at));
            ReadOnlySpan<byte> opAndPayload = bytes.AsSpan(at + 4, 1 + length);
            if (LorrovexIeeeCrc32.Compute(opAndPayload) != BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 5 + length)))
            {
                return Result.Error(TimeErrors.Format($"WAL frame at byte {at} fails its CRC."));
            }

            // The op is checked only after the CRC, so a damaged op byte is reported as a CRC
            // failure.
            TimeWalOp op = (TimeWalOp)opAndPayload[0];
            if (!Enum.IsDefined(op))
            {
                return Result.Error(TimeErrors.Format($"WAL frame at byte {at} has unknown op {(byte)op}."));
            }

            // The payload is copied into a fresh array. An error from apply stops the replay:
            // later frames are not applied and the file is not trimmed.
            Result applied = apply(op, opAndPayload[1..].ToArray());
            if (applied.IsError(out _))
            {
                return applied;
            }

            at += FrameOverhead + length;
        }

        return Result.Success();
    }

    public static byte[] EncodeRegister(SeriesId id, SeriesKey key) => Payload(w =>
    {
        w.Write(id.Value);
        TimeRecordCodec.WriteKey(w, key);
    });

    /// <summary>
    /// Writes the same bytes as a one-row batch, which is why DecodeAppendBatch reads both kinds.
    /// </summary>
    public static byte[] EncodeAppend(SeriesId id, long timestampUnixNanos, double value) =>
        EncodeAppendBatch(id, [new SamplePoint(timestampUnixNanos, value)]);

    public static byte[] EncodeAppendBatch(SeriesId id, ReadOnlySpan<SamplePoint> samples)
    {
        // A ReadOnlySpan cannot be captured by the lambda, so the rows are copied into an array
        // first.
        SamplePoint[] rows = samples.ToArray();
        return Payload(w =>
        {
            w.Write(id.Value);
            w.Write(rows.Length);
            foreach (SamplePoint sample in rows)
            {
                TimeRecordCodec.WriteSample(w, sample);
            }
        });
    }

    /// <summary>
    /// The range is inclusive at the start and exclusive at the end.
    /// </summary>
    public static byte[] EncodeDeleteRange(SeriesId id, long fromInclusive, long toExclusive) => Payload(w =>
    {
        w.Write(id.Value);
        w.Write(fromInclusive);
        w.Write(toExclusive);
    });

    public static byte[] EncodeRetention(long retainAfterExclusive) => Payload(w => w.Write(retainAfterExclusive));

    /// <summary>Reads what EncodeAppend and EncodeAppendBatch wrote: both are a batch.</summary>
    public static (SeriesId Id, SamplePoint[] Samples) DecodeAppendBatch(BinaryReader reader)
    {
        SeriesId id = new(reader.ReadUInt64());
        SamplePoint[] rows = new SamplePoint[reader.ReadInt32()];
        for (int i = 0; i < rows.Length; i++)
        {
            rows[i] = TimeRecordCodec.ReadSample(reader);
        }

        return (id, rows);
    }

    /// <summary>
    /// Uses UTF-8 with leaveOpen. The inner using disposes the writer, which flushes it, before
    /// ToArray reads the stream.
    /// </summary>
    internal static byte[] Payload(Action<BinaryWriter> write)
    {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true))
        {
            write(writer);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Built fresh on each call. CheckHeader compares against this same array, so the magic and
    /// version are defined in one place.
    /// </summary>
    private static byte[] Header()
    {
        byte[] header = new byte[HeaderLength];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), FormatVersion);
        return header;
    }

    /// <summary>
    /// A file shorter than six bytes, or one whose first six bytes differ from Header(), is a
    /// Format error.
    /// </summary>
    private static Result CheckHeader(byte[] bytes) =>
        bytes.Length >= HeaderLength && bytes.AsSpan(0, HeaderLength).SequenceEqual(Header())
            ? Result.Success()
            : Result.Error(TimeErrors.Format("WAL header is not a version 3 Time WAL."));

    /// <summary>
    /// Only IOException and UnauthorizedAccessException become Io errors. Any other exception still
    /// propagates to the caller.
    /// </summary>
    private static Result Guard(Action io)
    {
        try
        {
            io();
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(TimeErrors.Io(ex.Message));
        }
    }
}
