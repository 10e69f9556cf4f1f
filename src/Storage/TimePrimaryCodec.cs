/*
 * Reads and writes the primary file's state: the id counters, the retention cutoff, the event
 * tables and the segment catalog. Encode hands a body writer to TimeFileFrame.Encode with this
 * file's magic and the current primary format version, and Decode reads the body back through
 * TimeFileFrame.TryDecode. Each list is written as an int32 count followed by that many entries.
 * Decode must read every field in exactly the order Encode writes it, so any new field goes in at
 * the same position in both. WriteEntry and ReadEntry also lay out a segment file's header, so
 * changing them changes both formats.
 */
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>
/// These byte values are what WriteEntry stores and ReadEntry casts back, so renumbering them
/// changes how existing files read.
/// </summary>
internal enum TimeSegmentKind : byte
{
    Samples = 1,
    Events = 2,
}

/// <summary>One segment file set in the catalog; Owner is a series id or an event table id by Kind.</summary>
internal sealed class TimeSegmentEntry
{
    public required string FileName { get; init; }

    public required TimeSegmentKind Kind { get; init; }

    public required ulong Owner { get; init; }

    public long MinTimestamp { get; set; }

    public long MaxTimestamp { get; set; }

    public long RowCount { get; set; }

    public int GranuleCount { get; set; }

    public bool InObjectTier { get; set; }
}

/// <summary>
/// NextEventId is stored per table, directly after the table's schema.
/// </summary>
internal sealed record TimeEventTableEntry(EventTableId Id, EventTableSchema Schema, ulong NextEventId);

/// <summary>What the primary holds: the id counters, the retention cutoff, event tables and the segment catalog.</summary>
internal sealed class TimePrimaryState
{
    /// <summary>
    /// Encode writes TimeSegmentLimits.PrimaryFormatVersion rather than this property, and Decode
    /// does not set it, so it keeps this default.
    /// </summary>
    public ushort FormatVersion { get; init; } = TimeSegmentLimits.PrimaryFormatVersion;

    /// <summary>
    /// In a new state each counter starts at 1.
    /// </summary>
    public ulong NextSeriesId { get; init; } = 1;

    public ulong NextEventTableId { get; init; } = 1;

    public ulong NextSegmentNumber { get; init; } = 1;

    /// <summary>long.MinValue when no retention was applied.</summary>
    public long RetentionCutoff { get; init; } = long.MinValue;

    public List<TimeEventTableEntry> EventTables { get; init; } = [];

    public List<TimeSegmentEntry> Segments { get; init; } = [];
}

internal static class TimePrimaryCodec
{
    private const uint Magic = 0x4D54_5052U; // "MTPR" as hex digits.

    /// <summary>
    /// Gives the bytes of a default state: every counter at 1, the cutoff at long.MinValue, and no
    /// tables or segments.
    /// </summary>
    public static byte[] EncodeEmpty() => Encode(new TimePrimaryState());

    public static byte[] Encode(TimePrimaryState state) =>
        TimeFileFrame.Encode(Magic, TimeSegmentLimits.PrimaryFormatVersion, w =>
        {
            w.Write(state.NextSeriesId);
            w.Write(state.NextEventTableId);
            w.Write(state.NextSegmentNumber);
            w.Write(state.RetentionCutoff);
            // Decode reads this count and then loops that many times, so the count and the entries
            // must stay together.
            w.Write(state.EventTables.Count);
            foreach (TimeEventTableEntry table in state.EventTables)
            {
                w.Write(table.Id.Value);
                TimeRecordCodec.WriteSchema(w, table.Schema);
                w.Write(table.NextEventId);
            }

            w.Write(state.Segments.Count);
            foreach (TimeSegmentEntry segment in state.Segments)
            {
                WriteEntry(w, segment);
            }
        });

    public static Result<TimePrimaryState> Decode(byte[] bytes) =>
        TimeFileFrame.TryDecode(bytes, Magic, TimeSegmentLimits.PrimaryFormatVersion, "Primary", r =>
        {
            ulong nextSeries = r.ReadUInt64();
            ulong nextTable = r.ReadUInt64();
            ulong nextSegment = r.ReadUInt64();
            long cutoff = r.ReadInt64();
            List<TimeEventTableEntry> tables = [];
            // A count of zero or less reads no entries.
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                // C# evaluates arguments left to right, so the id, the schema and the next event
                // id are read in the order Encode wrote them.
                tables.Add(new(new EventTableId(r.ReadUInt64()), TimeRecordCodec.ReadSchema(r), r.ReadUInt64()));
            }

            List<TimeSegmentEntry> segments = [];
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                segments.Add(ReadEntry(r));
            }

            // FormatVersion is not set here, so it keeps its initializer value.
            return new TimePrimaryState
            {
                NextSeriesId = nextSeries,
                NextEventTableId = nextTable,
                NextSegmentNumber = nextSegment,
                RetentionCutoff = cutoff,
                EventTables = tables,
                Segments = segments,
            };
        });

    /// <summary>A catalog entry; a segment file's header is the same record.</summary>
    public static void WriteEntry(BinaryWriter w, TimeSegmentEntry segment)
    {
        // BinaryWriter writes the string with a length prefix, and ReadString reads that prefix.
        w.Write(segment.FileName);
        w.Write((byte)segment.Kind);
        w.Write(segment.Owner);
        w.Write(segment.MinTimestamp);
        w.Write(segment.MaxTimestamp);
        w.Write(segment.RowCount);
        w.Write(segment.GranuleCount);
        w.Write(segment.InObjectTier);
    }

    /// <summary>
    /// An object initializer runs its assignments in the order they are written, so the reads line
    /// up field by field with WriteEntry.
    /// </summary>
    public static TimeSegmentEntry ReadEntry(BinaryReader r) => new()
    {
        FileName = r.ReadString(),
        Kind = (TimeSegmentKind)r.ReadByte(),
        Owner = r.ReadUInt64(),
        MinTimestamp = r.ReadInt64(),
        MaxTimestamp = r.ReadInt64(),
        RowCount = r.ReadInt64(),
        GranuleCount = r.ReadInt32(),
        InObjectTier = r.ReadBoolean(),
    };
}
