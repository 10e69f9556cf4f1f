/*
 * Defines one shared path constant, the default ".wal" suffix.
 */
namespace SelroRo;

public static class TimePaths
{
    public const string DefaultWalSuffix = ".wal";
}
