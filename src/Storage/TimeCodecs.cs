/*
 * TimeFileFrame wraps a body with magic, version and a trailing CRC32, and checks all three before
 * the body is read. TimeRecordCodec writes the records inside those bodies and the WAL payloads:
 * series keys, table schemas, sample rows and event rows. Each Read mirrors its Write field for
 * field. Event cells carry no kind, so a row must be read with the same schema that wrote it.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using LorrovexWire;
using LorrovexWire.Hashing;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>
/// The frame of every file but the WAL, in the style of TimeBackupManifestCodec:
/// magic (u32 LE) + version (u16 LE) + body written by BinaryWriter + CRC32 of all of that (u32 LE).
/// </summary>
internal static class TimeFileFrame
{
    private const int CrcByteLength = sizeof(uint);

    public static byte[] Encode(uint magic, ushort version, Action<BinaryWriter> writeBody)
    {
        using MemoryStream stream = new();
        // leaveOpen keeps the stream usable for ToArray after the writer is disposed.
        using (BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(magic);
            writer.Write(version);
            writeBody(writer);
            // The CRC covers magic, version and body. GetBuffer avoids a copy, and the span is cut
            // to the written length because the buffer can be larger.
            writer.Write(LorrovexIeeeCrc32.Compute(stream.GetBuffer().AsSpan(0, (int)stream.Length)));
        }

        return stream.ToArray();
    }

    /// <summary>Checks length, CRC, magic and version before the body is read; any fault is a Format error.</summary>
    public static Result<T> TryDecode<T>(byte[] bytes, uint magic, ushort version, string what, Func<BinaryReader, T> readBody)
    {
        // The minimum is 10 bytes (4 magic, 2 version, 4 CRC), which is a frame with an empty
        // body.
        if (bytes.Length < sizeof(uint) + sizeof(ushort) + CrcByteLength)
        {
            return Result.Error<T>(TimeErrors.Format(what + " too short."));
        }

        // The last four bytes are the CRC of everything before them.
        ReadOnlySpan<byte> body = bytes.AsSpan(0, bytes.Length - CrcByteLength);
        if (LorrovexIeeeCrc32.Compute(body) != BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(body.Length)))
        {
            return Result.Error<T>(TimeErrors.Format(what + " CRC mismatch."));
        }

        try
        {
            using BinaryReader reader = new(new MemoryStream(bytes, 0, body.Length), Encoding.UTF8);
            if (reader.ReadUInt32() != magic)
            {
                return Result.Error<T>(TimeErrors.Format(what + " magic mismatch."));
            }

            ushort found = reader.ReadUInt16();
            // The version must match exactly, so a frame with any other version is rejected.
            return found != version
                ? Result.Error<T>(TimeErrors.Format($"Unsupported {what} version {found}."))
                : Result.Success(readBody(reader));
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
        {
            return Result.Error<T>(TimeErrors.Format(what + ": " + ex.Message));
        }
    }
}

/// <summary>Writes and reads series keys, event table schemas and cell rows, for the WAL and the files alike.</summary>
internal static class TimeRecordCodec
{
    public static void WriteKey(BinaryWriter writer, SeriesKey key)
    {
        writer.Write(key.Metric);
        // The tag count is written before the name and value pairs. BinaryWriter strings are
        // length-prefixed UTF-8.
        writer.Write(key.Tags.Count);
        foreach ((string name, string value) in key.Tags)
        {
            writer.Write(name);
            writer.Write(value);
        }
    }

    public static SeriesKey ReadKey(BinaryReader reader)
    {
        string metric = reader.ReadString();
        KeyValuePair<string, string>[] tags = new KeyValuePair<string, string>[reader.ReadInt32()];
        for (int i = 0; i < tags.Length; i++)
        {
            tags[i] = new(reader.ReadString(), reader.ReadString());
        }

        return new SeriesKey(metric, tags);
    }

    public static void WriteSchema(BinaryWriter writer, EventTableSchema schema)
    {
        writer.Write(schema.TableName);
        writer.Write(schema.Fields.Length);
        foreach (EventFieldSchema field in schema.Fields)
        {
            writer.Write(field.Name);
            // The kind is stored as a single byte, and ReadSchema casts it back.
            writer.Write((byte)field.Kind);
        }
    }

    public static EventTableSchema ReadSchema(BinaryReader reader)
    {
        string name = reader.ReadString();
        EventFieldSchema[] fields = new EventFieldSchema[reader.ReadInt32()];
        for (int i = 0; i < fields.Length; i++)
        {
            fields[i] = new(reader.ReadString(), (LorrovexCellKind)reader.ReadByte());
        }

        return new EventTableSchema(name, [.. fields]);
    }

    /// <summary>A row fits when it has one cell per field, each of the field's kind.</summary>
    public static Result CheckCells(EventTableSchema schema, ImmutableArray<LorrovexCellValue> cells)
    {
        // A default array counts as zero cells. A two-field schema given one cell reports "takes 2
        // cells, got 1".
        if (cells.IsDefault || cells.Length != schema.Fields.Length)
        {
            return Result.Error(TimeErrors.Argument(
                $"Table {schema.TableName} takes {schema.Fields.Length} cells, got {(cells.IsDefault ? 0 : cells.Length)}."));
        }

        for (int i = 0; i < cells.Length; i++)
        {
            // Kinds are compared by position, and the first mismatch is reported.
            if (cells[i].Kind != schema.Fields[i].Kind)
            {
                return Result.Error(TimeErrors.Argument(
                    $"Cell {i} ({schema.Fields[i].Name}) must be {schema.Fields[i].Kind}, got {cells[i].Kind}."));
            }
        }

        return Result.Success();
    }

    /// <summary>A sample row: timestamp, then value.</summary>
    public static void WriteSample(BinaryWriter writer, SamplePoint sample)
    {
        writer.Write(sample.TimestampUnixNanos);
        writer.Write(sample.Value);
    }

    public static SamplePoint ReadSample(BinaryReader reader) => new(reader.ReadInt64(), reader.ReadDouble());

    /// <summary>Cells carry no kind byte: the schema's field kinds say how each is written.</summary>
    public static void WriteEvent(BinaryWriter writer, WideEventRecord row)
    {
        writer.Write(row.EventId);
        writer.Write(row.TimestampUnixNanos);
        foreach (LorrovexCellValue cell in row.Cells)
        {
            // Any kind other than string or Int64 is written as one byte through GetByte.
            switch (cell.Kind)
            {
                case LorrovexCellKind.Utf8String:
                    writer.Write(cell.GetUtf8String());
                    break;
                case LorrovexCellKind.Int64:
                    writer.Write(cell.GetInt64());
                    break;
                default:
                    writer.Write(cell.GetByte());
                    break;
            }
        }
    }

    public static WideEventRecord ReadEvent(BinaryReader reader, EventTableSchema schema)
    {
        ulong eventId = reader.ReadUInt64();
        long timestamp = reader.ReadInt64();
        LorrovexCellValue[] cells = new LorrovexCellValue[schema.Fields.Length];
        for (int i = 0; i < cells.Length; i++)
        {
            // The kind comes from the schema, not from the data, matching WriteEvent, which writes
            // no kind byte.
            cells[i] = schema.Fields[i].Kind switch
            {
                LorrovexCellKind.Utf8String => LorrovexCellValue.Utf8String(reader.ReadString()),
                LorrovexCellKind.Int64 => LorrovexCellValue.Int64(reader.ReadInt64()),
                _ => LorrovexCellValue.Byte(reader.ReadByte()),
            };
        }

        return new WideEventRecord(eventId, timestamp, [.. cells]);
    }
}
