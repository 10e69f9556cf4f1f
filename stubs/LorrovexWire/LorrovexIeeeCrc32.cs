// Stand-in for the LorrovexWire library, which no registry serves: hands on to System.IO.Hashing.
namespace LorrovexWire.Hashing;

public static class LorrovexIeeeCrc32
{
    public static uint Compute(ReadOnlySpan<byte> bytes) => System.IO.Hashing.Crc32.HashToUInt32(bytes);
}
