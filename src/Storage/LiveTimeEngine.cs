/*
 * Holds the in-memory database state. Load seeds the id counters and event tables from the primary
 * state. The WAL is then replayed between BeginReplay and EndReplay through the same Apply methods
 * and AddSample that live writes use. TotalSampleCount, TotalEventCount and ActivePayloadBytes
 * follow the active rows: every add and remove updates them, and ClearActive resets them after a
 * seal. While replaying, rows and registrations the primary already holds are skipped.
 */
using System.Collections.Immutable;
using LorrovexWire;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>
/// The in-memory state that the WAL replays into: the series registry, active (not yet sealed)
/// samples per series in timestamp order, and event tables with their active events.
/// </summary>
internal sealed class LiveTimeEngine
{
    /// <summary>
    /// 16 bytes per sample, an 8-byte timestamp and an 8-byte value, the same layout WriteSample
    /// uses.
    /// </summary>
    public const int SampleBytes = sizeof(long) + sizeof(double);

    private readonly Dictionary<SeriesKey, SeriesId> _seriesByKey = [];
    /// <summary>
    /// A sorted map so that Series enumerates in id order. _tables below is sorted for the same
    /// reason.
    /// </summary>
    private readonly SortedDictionary<ulong, SeriesKey> _seriesById = [];
    private readonly Dictionary<ulong, List<SamplePoint>> _activeSamples = [];
    private readonly SortedDictionary<ulong, EventTable> _tables = [];
    private readonly Dictionary<string, EventTableId> _tablesByName = [];
    private bool _replaying;

    public ulong NextSeriesId { get; private set; } = 1;

    public ulong NextEventTableId { get; private set; } = 1;

    public long TotalSampleCount { get; private set; }

    public long TotalEventCount { get; private set; }

    public int ActiveEventTableCount => _tables.Count;

    public long ActivePayloadBytes { get; private set; }

    public int SeriesCount => _seriesById.Count;

    public IEnumerable<SeriesCatalogEntry> Series =>
        _seriesById.Select(s => new SeriesCatalogEntry(new SeriesId(s.Key), s.Value));

    public IEnumerable<TimeEventTableEntry> EventTables =>
        _tables.Values.Select(t => new TimeEventTableEntry(t.Id, t.Schema, t.NextEventId));

    public IReadOnlyDictionary<ulong, List<SamplePoint>> ActiveSamples => _activeSamples;

    public void Load(TimePrimaryState state)
    {
        NextSeriesId = state.NextSeriesId;
        NextEventTableId = state.NextEventTableId;
        foreach (TimeEventTableEntry table in state.EventTables)
        {
            // Tables from the primary start with no active rows. Their NextEventId is kept so that
            // replay can skip the events already sealed.
            _tables[table.Id.Value] = new EventTable(table.Id, table.Schema) { NextEventId = table.NextEventId };
            _tablesByName[table.Schema.TableName] = table.Id;
        }
    }

    /// <summary>
    /// While replaying, frames that the loaded primary already holds are skipped as applied: a seal may
    /// have written them into segments without emptying the WAL.
    /// </summary>
    public void BeginReplay() => _replaying = true;

    public void EndReplay() => _replaying = false;

    public Result ApplyRegister(SeriesId id, SeriesKey key)
    {
        // During replay an id already present is left alone. Outside replay a repeated id
        // overwrites its key. The counter only moves up: registering id 7 with NextSeriesId 3 sets
        // it to 8, and id 2 leaves it at 3.
        if (!(_replaying && _seriesById.ContainsKey(id.Value)))
        {
            _seriesById[id.Value] = key;
            _seriesByKey[key] = id;
            NextSeriesId = Math.Max(NextSeriesId, id.Value + 1);
        }

        return Result.Success();
    }

    public SeriesId? FindSeries(SeriesKey key) => _seriesByKey.TryGetValue(key, out SeriesId id) ? id : null;

    public bool IsRegistered(SeriesId id) => _seriesById.ContainsKey(id.Value);

    /// <summary>Says whether it created the series' active entry.</summary>
    public bool EnsureActive(SeriesId id) => _activeSamples.TryAdd(id.Value, []);

    public void ReleaseActive(SeriesId id)
    {
        // Only an empty list is dropped, so a series that still holds samples keeps its entry.
        if (_activeSamples.TryGetValue(id.Value, out List<SamplePoint>? rows) && rows.Count == 0)
        {
            _activeSamples.Remove(id.Value);
        }
    }

    /// <summary>Keeps timestamp order; a sample goes after those with an equal timestamp, so arrival order holds.</summary>
    public void AddSample(SeriesId id, SamplePoint sample)
    {
        EnsureActive(id);
        List<SamplePoint> rows = _activeSamples[id.Value];
        // Scans back from the end, so an in-order append costs one comparison. With rows at 1000
        // and 3000, a new 2000 stops at index 1 and goes between them, and a new 3000 goes after
        // the existing 3000.
        int at = rows.Count;
        while (at > 0 && rows[at - 1].TimestampUnixNanos > sample.TimestampUnixNanos)
        {
            at--;
        }

        rows.Insert(at, sample);
        TotalSampleCount++;
        ActivePayloadBytes += SampleBytes;
    }

    public int RemoveSamples(ulong seriesId, Predicate<SamplePoint> match)
    {
        // An unknown series removes nothing. The counters shrink by 16 bytes per removed sample.
        int removed = _activeSamples.TryGetValue(seriesId, out List<SamplePoint>? rows) ? rows.RemoveAll(match) : 0;
        TotalSampleCount -= removed;
        ActivePayloadBytes -= removed * SampleBytes;
        return removed;
    }

    public bool TryGetEventTableId(string name, out EventTableId id) => _tablesByName.TryGetValue(name, out id);

    public EventTableSchema? TryGetEventSchema(EventTableId id) =>
        _tables.TryGetValue(id.Value, out EventTable? table) ? table.Schema : null;

    public IReadOnlyList<WideEventRecord> ActiveEvents(EventTableId id) =>
        _tables.TryGetValue(id.Value, out EventTable? table) ? table.Active : [];

    public Result TryValidateEventCells(EventTableId id, ImmutableArray<LorrovexCellValue> cells)
    {
        EventTableSchema? schema = TryGetEventSchema(id);
        return schema is null
            ? Result.Error(TimeErrors.NotFound($"Event table {id} not found."))
            : TimeRecordCodec.CheckCells(schema, cells);
    }

    public Result<ulong> TryPeekNextEventId(EventTableId id) =>
        _tables.TryGetValue(id.Value, out EventTable? table)
            ? Result.Success(table.NextEventId)
            : Result.Error<ulong>(TimeErrors.NotFound($"Event table {id} not found."));

    public Result ApplyRegisterEventTable(EventTableId id, EventTableSchema schema)
    {
        if (!(_replaying && _tables.ContainsKey(id.Value)))
        {
            _tables[id.Value] = new EventTable(id, schema);
            _tablesByName[schema.TableName] = id;
            NextEventTableId = Math.Max(NextEventTableId, id.Value + 1);
        }

        return Result.Success();
    }

    public Result ApplyAppendEvent(EventTableId id, ulong eventId, long timestampUnixNanos, ImmutableArray<LorrovexCellValue> cells)
    {
        if (!_tables.TryGetValue(id.Value, out EventTable? table))
        {
            return Result.Error(TimeErrors.NotFound($"Event table {id} not found."));
        }

        // During replay, events below the table's next id are already sealed and are skipped.
        // Outside replay no check is made.
        if (_replaying && eventId < table.NextEventId)
        {
            return Result.Success();
        }

        WideEventRecord row = new(eventId, timestampUnixNanos, cells);
        table.Active.Add(row);
        // The next id follows the last applied event, so ids must arrive in increasing order to
        // keep it moving forward.
        table.NextEventId = eventId + 1;
        TotalEventCount++;
        ActivePayloadBytes += EstimateBytes(row);
        return Result.Success();
    }

    public int RemoveEvents(EventTableId id, Predicate<WideEventRecord> match)
    {
        if (!_tables.TryGetValue(id.Value, out EventTable? table))
        {
            return 0;
        }

        // Bytes are subtracted before RemoveAll drops the rows, because afterwards their sizes can
        // no longer be read. The predicate runs twice per row.
        ActivePayloadBytes -= table.Active.Where(r => match(r)).Sum(EstimateBytes);
        int removed = table.Active.RemoveAll(match);
        TotalEventCount -= removed;
        return removed;
    }

    /// <summary>After a seal: every active row now lives in a segment.</summary>
    public void ClearActive()
    {
        // All series entries go, but event tables stay registered with their next event ids.
        _activeSamples.Clear();
        foreach (EventTable table in _tables.Values)
        {
            table.Active.Clear();
        }

        TotalSampleCount = 0;
        TotalEventCount = 0;
        ActivePayloadBytes = 0;
    }

    /// <summary>
    /// A rough size: 16 bytes for the event id and timestamp, plus per cell 4 + 2 per character for
    /// a string, 8 for Int64 and 1 otherwise. Cells "error" and "disk full on web-1" give 16 + 14 +
    /// 40 = 70.
    /// </summary>
    public static long EstimateBytes(WideEventRecord row) =>
        SampleBytes + row.Cells.Sum(c => c.Kind switch
        {
            LorrovexCellKind.Utf8String => sizeof(int) + 2L * c.GetUtf8String().Length,
            LorrovexCellKind.Int64 => sizeof(long),
            _ => 1L,
        });

    private sealed class EventTable(EventTableId id, EventTableSchema schema)
    {
        public EventTableId Id { get; } = id;

        public EventTableSchema Schema { get; } = schema;

        /// <summary>
        /// A newly registered table hands out event ids starting at 1.
        /// </summary>
        public ulong NextEventId { get; set; } = 1;

        public List<WideEventRecord> Active { get; } = [];
    }
}
