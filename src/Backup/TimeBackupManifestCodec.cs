/*
 * Encodes a backup manifest into a fixed-order, little-endian byte layout closed by a CRC-32 of
 * every preceding byte, and decodes that layout back into a manifest. Encode writes the fields
 * through a BinaryWriter into a memory buffer and then appends the checksum. TryRead works in
 * reverse: it checks the minimum length, verifies the checksum over the body before parsing
 * anything, then checks the magic and version and reads the fields in the order Encode wrote them.
 * Decode failures come back as error results instead of exceptions.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using LorrovexWire.Hashing;
using Robotico.Result;

namespace SelroRo.Backup;

/// <summary>
/// Binary codec for the backup manifest. Layout:
/// magic (u32 LE) + version (u16 LE) + PrimaryFileName + WalFileName
/// + PrimaryCrc32 (u32 LE) + WalCrc32 (u32 LE) + CreatedUnixSeconds (long LE)
/// + CRC32 of everything above (u32 LE).
/// String fields use the <see cref="BinaryWriter"/> length-prefixed format, which is
/// unambiguous and compact. The trailing CRC lets a reader reject a truncated or
/// corrupted manifest before acting on a bad recipe.
/// </summary>
internal static class TimeBackupManifestCodec
{
    private const uint Magic = 0x4D54_424BU; // "MTBK" as hex digits.
    public const ushort Version = 1;
    /// <summary>
    /// The trailer size is used in both directions: Encode sizes the output array with it, and
    /// TryRead slices the body off with it.
    /// </summary>
    private const int CrcByteLength = sizeof(uint);

    public static byte[] Encode(TimeBackupManifest manifest)
    {
        // A null manifest is a caller bug, so it throws here instead of returning an error result.
        ArgumentNullException.ThrowIfNull(manifest);

        using MemoryStream body = new MemoryStream();
        // The writer must be disposed, which flushes it, before body.ToArray runs. leaveOpen keeps
        // body alive after that disposal.
        using (BinaryWriter writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
        {
            // The magic goes through an explicit little-endian helper. BinaryWriter already writes
            // the remaining numeric fields in little-endian order, so the whole layout is
            // little-endian.
            byte[] intBuf = new byte[sizeof(uint)];
            BinaryPrimitives.WriteUInt32LittleEndian(intBuf, Magic);
            writer.Write(intBuf);
            writer.Write(Version);
            // Strings are written as a 7-bit-encoded length prefix followed by their UTF-8 bytes,
            // which ReadString reverses on decode.
            writer.Write(manifest.PrimaryFileName);
            writer.Write(manifest.WalFileName);
            writer.Write(manifest.PrimaryCrc32);
            writer.Write(manifest.WalCrc32);
            writer.Write(manifest.CreatedUnixSeconds);
        }

        byte[] bytes = body.ToArray();
        // The output is the body followed by its 4-byte checksum. For example, a 40-byte body
        // yields a 44-byte array with the CRC at offsets 40 to 43.
        byte[] result = new byte[bytes.Length + CrcByteLength];
        bytes.CopyTo(result, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(
            result.AsSpan(bytes.Length),
            LorrovexIeeeCrc32.Compute(bytes));
        return result;
    }

    public static Result<TimeBackupManifest> TryRead(ReadOnlySpan<byte> bytes)
    {
        // The smallest buffer worth checking is magic (4) + version (2) + CRC (4) = 10 bytes. A
        // 9-byte input is rejected here, before any slicing.
        if (bytes.Length < sizeof(uint) + sizeof(ushort) + CrcByteLength)
        {
            return Result.Error<TimeBackupManifest>(TimeErrors.Backup("Manifest too short."));
        }

        ReadOnlySpan<byte> body = bytes[..^CrcByteLength];
        uint expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes[^CrcByteLength..]);
        // The checksum is verified before parsing, so corrupted bytes never reach the reader.
        if (LorrovexIeeeCrc32.Compute(body) != expectedCrc)
        {
            return Result.Error<TimeBackupManifest>(TimeErrors.Backup("Manifest CRC mismatch."));
        }

        // The span is copied to an array because MemoryStream needs one.
        try
        {
            using MemoryStream stream = new MemoryStream(body.ToArray());
            using BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

            uint magic = reader.ReadUInt32();
            if (magic != Magic)
            {
                return Result.Error<TimeBackupManifest>(TimeErrors.Backup("Manifest magic mismatch."));
            }

            ushort version = reader.ReadUInt16();
            if (version != Version)
            {
                return Result.Error<TimeBackupManifest>(TimeErrors.Backup($"Unsupported manifest version {version}."));
            }

            // If a length prefix claims more bytes than remain, the read throws
            // EndOfStreamException, which the filter below turns into an error.
            string primaryFileName = reader.ReadString();
            string walFileName = reader.ReadString();
            uint primaryCrc32 = reader.ReadUInt32();
            uint walCrc32 = reader.ReadUInt32();
            long createdUnixSeconds = reader.ReadInt64();

            return Result.Success(new TimeBackupManifest(
                version,
                primaryFileName,
                walFileName,
                primaryCrc32,
                walCrc32,
                createdUnixSeconds));
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ArgumentException)
        {
            // The exception's message becomes the text of the backup error.
            return Result.Error<TimeBackupManifest>(TimeErrors.Backup(ex.Message));
        }
    }
}
