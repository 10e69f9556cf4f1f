// Stand-in for the LorrovexWire library, which no registry serves: the members SelroRo calls.
namespace LorrovexWire;

public enum LorrovexCellKind : byte
{
    Utf8String = 1,
    Int64 = 2,
    Byte = 3,
}

/// <summary>One typed cell; equal when kind and value are equal.</summary>
public readonly record struct LorrovexCellValue
{
    private readonly string? _text;
    private readonly long _number;

    private LorrovexCellValue(LorrovexCellKind kind, string? text, long number)
    {
        Kind = kind;
        _text = text;
        _number = number;
    }

    public LorrovexCellKind Kind { get; }

    public static LorrovexCellValue Utf8String(string value) =>
        new(LorrovexCellKind.Utf8String, value ?? throw new ArgumentNullException(nameof(value)), 0);

    public static LorrovexCellValue Int64(long value) => new(LorrovexCellKind.Int64, null, value);

    public static LorrovexCellValue Byte(byte value) => new(LorrovexCellKind.Byte, null, value);

    public string GetUtf8String() => Expect(LorrovexCellKind.Utf8String)._text!;

    public long GetInt64() => Expect(LorrovexCellKind.Int64)._number;

    public byte GetByte() => (byte)Expect(LorrovexCellKind.Byte)._number;

    private LorrovexCellValue Expect(LorrovexCellKind kind) =>
        Kind == kind ? this : throw new InvalidOperationException($"Cell is {Kind}, not {kind}.");
}
