using System.Collections.Immutable;
using LorrovexWire;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>
/// Payloads of the event WAL ops. A single append is written as a batch of one, so replay reads
/// both ops the same way. Cells are written as the schema's field kinds say.
/// </summary>
internal static class EventWalCodec
{
    public static byte[] EncodeRegister(EventTableId id, EventTableSchema schema) => TimeWal.Payload(w =>
    {
        w.Write(id.Value);
        TimeRecordCodec.WriteSchema(w, schema);
    });

    public static (EventTableId Id, EventTableSchema Schema) DecodeRegister(BinaryReader reader) =>
        (new EventTableId(reader.ReadUInt64()), TimeRecordCodec.ReadSchema(reader));

    public static Result<byte[]> TryEncodeAppend(
        EventTableId tableId,
        ulong eventId,
        long timestampUnixNanos,
        EventTableSchema schema,
        ImmutableArray<LorrovexCellValue> cells) =>
        TryEncodeAppendBatch(tableId, schema, [(eventId, timestampUnixNanos, cells)]);

    public static Result<byte[]> TryEncodeAppendBatch(
        EventTableId tableId,
        EventTableSchema schema,
        (ulong EventId, long Timestamp, ImmutableArray<LorrovexCellValue> Cells)[] rows)
    {
        foreach ((_, _, ImmutableArray<LorrovexCellValue> cells) in rows)
        {
            Result fits = TimeRecordCodec.CheckCells(schema, cells);
            if (fits.IsError(out var err))
            {
                return Result.Error<byte[]>(err);
            }
        }

        return Result.Success(TimeWal.Payload(w =>
        {
            w.Write(tableId.Value);
            w.Write(rows.Length);
            foreach ((ulong eventId, long timestamp, ImmutableArray<LorrovexCellValue> cells) in rows)
            {
                TimeRecordCodec.WriteEvent(w, new WideEventRecord(eventId, timestamp, cells));
            }
        }));
    }

    /// <summary>The table id comes first so the caller can hand in that table's schema for the rows.</summary>
    public static EventTableId DecodeTableId(BinaryReader reader) => new(reader.ReadUInt64());

    public static WideEventRecord[] DecodeRows(BinaryReader reader, EventTableSchema schema)
    {
        WideEventRecord[] rows = new WideEventRecord[reader.ReadInt32()];
        for (int i = 0; i < rows.Length; i++)
        {
            rows[i] = TimeRecordCodec.ReadEvent(reader, schema);
        }

        return rows;
    }
}
