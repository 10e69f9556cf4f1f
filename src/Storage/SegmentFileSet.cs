using LorrovexWire.IO;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>
/// A sealed segment: the segment file holds the header (its catalog entry: kind, owner, row count, min and
/// max timestamp, granule count) and granule i, in the file named with ".g" + i, holds up to GranuleRows rows.
/// </summary>
internal static class SegmentFileSet
{
    private const uint SegmentMagic = 0x4D54_5347U; // "MTSG" as hex digits.
    private const uint GranuleMagic = 0x4D54_4752U; // "MTGR" as hex digits.
    private const ushort Version = 1;

    public static string GranuleName(string name, int index) => name + ".g" + index;

    /// <summary>The segment file, then its granules.</summary>
    public static IEnumerable<string> FileNames(TimeSegmentEntry entry) =>
        Enumerable.Range(0, entry.GranuleCount).Select(i => GranuleName(entry.FileName, i)).Prepend(entry.FileName);

    /// <summary>
    /// Writes the granules first and the segment file last, so a segment file only ever lists granules
    /// that are on disk. Sets the entry's granule count and returns the paths in the order written.
    /// </summary>
    public static List<string> Write<T>(
        IFileAccessPort files,
        string path,
        TimeSegmentEntry entry,
        IReadOnlyList<T> rows,
        Action<BinaryWriter, T> writeRow)
    {
        List<string> written = [];
        entry.GranuleCount = (rows.Count + TimeSegmentLimits.GranuleRows - 1) / TimeSegmentLimits.GranuleRows;
        for (int g = 0; g < entry.GranuleCount; g++)
        {
            int start = g * TimeSegmentLimits.GranuleRows;
            int count = Math.Min(TimeSegmentLimits.GranuleRows, rows.Count - start);
            written.Add(GranuleName(path, g));
            files.WriteAllBytesAtomic(written[^1], TimeFileFrame.Encode(GranuleMagic, Version, w =>
            {
                w.Write(count);
                for (int i = start; i < start + count; i++)
                {
                    writeRow(w, rows[i]);
                }
            }));
        }

        files.WriteAllBytesAtomic(path, TimeFileFrame.Encode(SegmentMagic, Version, w => TimePrimaryCodec.WriteEntry(w, entry)));
        written.Add(path);
        return written;
    }

    /// <summary>Reads every row; load fetches a file by name, from disk or from the object tier.</summary>
    public static Result<List<T>> Read<T>(Func<string, Result<byte[]>> load, string name, Func<BinaryReader, T> readRow)
    {
        Result<int> granules = ReadGranuleCount(load, name);
        if (!granules.IsSuccess(out int count, out var err))
        {
            return Result.Error<List<T>>(err!);
        }

        List<T> rows = [];
        for (int g = 0; g < count; g++)
        {
            if (!load(GranuleName(name, g)).IsSuccess(out byte[]? bytes, out err))
            {
                return Result.Error<List<T>>(err!);
            }

            Result<T[]> granule = TimeFileFrame.TryDecode(bytes, GranuleMagic, Version, "Granule", r =>
            {
                T[] part = new T[r.ReadInt32()];
                for (int i = 0; i < part.Length; i++)
                {
                    part[i] = readRow(r);
                }

                return part;
            });
            if (!granule.IsSuccess(out T[]? part, out err))
            {
                return Result.Error<List<T>>(err!);
            }

            rows.AddRange(part);
        }

        return Result.Success(rows);
    }

    /// <summary>Copies the granule files that the segment file at from lists; a bad segment file copies none.</summary>
    public static void CopyGranules(IFileAccessPort files, string from, string to)
    {
        if (ReadGranuleCount(p => Result.Success(files.ReadAllBytes(p)), from).IsSuccess(out int count, out _))
        {
            for (int g = 0; g < count; g++)
            {
                files.WriteAllBytesAtomic(GranuleName(to, g), files.ReadAllBytes(GranuleName(from, g)));
            }
        }
    }

    private static Result<int> ReadGranuleCount(Func<string, Result<byte[]>> load, string name)
    {
        if (!load(name).IsSuccess(out byte[]? bytes, out var err))
        {
            return Result.Error<int>(err!);
        }

        return TimeFileFrame.TryDecode(bytes, SegmentMagic, Version, "Segment", r => TimePrimaryCodec.ReadEntry(r).GranuleCount);
    }
}
