/*
 * Public value types: ulong-backed ids, SeriesKey with order-insensitive tag equality, sample
 * points, and the records for catalogs, cardinality, doctor reports and backups. Event schemas and
 * records are here too. TraceTableSchema builds an event schema by placing nine fixed span fields
 * before the attribute fields. TraceTableId converts to and from EventTableId without changing the
 * number, so a trace table is addressed as an event table.
 */
using System.Collections.Immutable;
using LorrovexWire;

namespace SelroRo;

public readonly record struct SeriesId(ulong Value);

public readonly record struct EventTableId(ulong Value);

/// <summary>
/// Both conversions keep Value unchanged.
/// </summary>
public readonly record struct TraceTableId(ulong Value)
{
    public static TraceTableId FromEventTableId(EventTableId id) => new(id.Value);

    public EventTableId AsEventTableId() => new(Value);
}

/// <summary>A metric name and its tags; tag order does not matter for equality.</summary>
public sealed class SeriesKey : IEquatable<SeriesKey>
{
    /// <summary>
    /// A null, empty or whitespace metric throws ArgumentException. The tags are sorted by ordinal
    /// name comparison.
    /// </summary>
    public SeriesKey(string metric, IEnumerable<KeyValuePair<string, string>>? tags = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(metric);
        Metric = metric;
        Tags = (tags ?? []).ToImmutableSortedDictionary(StringComparer.Ordinal);
    }

    public string Metric { get; }

    public ImmutableSortedDictionary<string, string> Tags { get; }

    /// <summary>
    /// Because Tags is sorted, {host=a, dc=x} and {dc=x, host=a} compare as equal. The pairs are
    /// compared with default equality, which is ordinal for strings.
    /// </summary>
    public bool Equals(SeriesKey? other) =>
        other is not null && Metric == other.Metric && Tags.SequenceEqual(other.Tags);

    public override bool Equals(object? obj) => Equals(obj as SeriesKey);

    /// <summary>
    /// Iterates the tags in sorted order, so keys that are equal also hash equally.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new();
        hash.Add(Metric);
        foreach ((string name, string value) in Tags)
        {
            hash.Add(name);
            hash.Add(value);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// For example, cpu with dc=x and host=a prints as cpu{dc=x,host=a}.
    /// </summary>
    public override string ToString() =>
        Metric + "{" + string.Join(",", Tags.Select(t => t.Key + "=" + t.Value)) + "}";
}

public readonly record struct SamplePoint(long TimestampUnixNanos, double Value);

public sealed record SeriesCatalogEntry(SeriesId Id, SeriesKey Key);

public sealed record MetricCardinality(string Metric, int SeriesCount);

/// <summary>TopMetrics: metrics by series count, most first, then by name.</summary>
public sealed record CardinalitySnapshot(int TotalSeries, IReadOnlyList<MetricCardinality> TopMetrics);

/// <summary>Counts are active plus sealed rows; the last value is the WAL format version.</summary>
public sealed record TimeDoctorReport(
    string PrimaryPath,
    string WalPath,
    int RegisteredSeriesCount,
    long SampleCount,
    int EventTableCount,
    long EventCount,
    long PrimaryFileBytes,
    long WalFileBytes,
    int MaxActiveSeries,
    ushort PrimaryFormatVersion,
    ushort WalFormatVersion);

public sealed record TimeBackupManifest(
    ushort Version,
    string PrimaryFileName,
    string WalFileName,
    uint PrimaryCrc32,
    uint WalCrc32,
    long CreatedUnixSeconds);

public sealed record EventFieldSchema(string Name, LorrovexCellKind Kind);

public sealed record EventTableSchema(string TableName, ImmutableArray<EventFieldSchema> Fields);

/// <summary>
/// Cells follow the schema's field order.
/// </summary>
public sealed record WideEventRecord(ulong EventId, long TimestampUnixNanos, ImmutableArray<LorrovexCellValue> Cells);

public sealed record EventSearchHit(WideEventRecord Event, int Score);

/// <summary>A trace table is an event table whose first nine fields are fixed (see SelroRoTraceStore).</summary>
public sealed record TraceTableSchema(string TableName, ImmutableArray<EventFieldSchema> AttributeFields)
{
    /// <summary>
    /// These fields take positions 0–8, so attribute fields start at index 9.
    /// </summary>
    private static readonly ImmutableArray<EventFieldSchema> SpanFields =
    [
        new("TraceId", LorrovexCellKind.Utf8String),
        new("SpanId", LorrovexCellKind.Utf8String),
        new("ParentSpanId", LorrovexCellKind.Utf8String),
        new("SpanName", LorrovexCellKind.Utf8String),
        new("ServiceName", LorrovexCellKind.Utf8String),
        new("StartTimeUnixNanos", LorrovexCellKind.Int64),
        new("EndTimeUnixNanos", LorrovexCellKind.Int64),
        new("Kind", LorrovexCellKind.Byte),
        new("Status", LorrovexCellKind.Byte),
    ];

    /// <summary>
    /// A default AttributeFields is checked for first and yields just the nine span fields.
    /// </summary>
    public EventTableSchema EventSchema =>
        new(TableName, AttributeFields.IsDefault ? SpanFields : SpanFields.AddRange(AttributeFields));
}

public sealed record TraceSpanRecord(
    string TraceId,
    string SpanId,
    string? ParentSpanId,
    string SpanName,
    string ServiceName,
    long StartTimeUnixNanos,
    long EndTimeUnixNanos,
    SpanKind Kind,
    SpanStatus Status,
    ImmutableArray<LorrovexCellValue> Attributes);

public enum SpanKind : byte
{
    Unspecified = 0,
    Internal = 1,
    Server = 2,
    Client = 3,
    Producer = 4,
    Consumer = 5,
}

public enum SpanStatus : byte
{
    Unset = 0,
    Ok = 1,
    Error = 2,
}
