/*
 * Defines the error kinds and one factory per kind. Each factory wraps its message in a TimeError
 * carrying the matching kind, so callers can branch on Kind instead of parsing text.
 */
using Robotico.Result.Errors;

namespace SelroRo;

/// <summary>Which failure a <see cref="TimeError"/> reports, so callers can tell them apart.</summary>
public enum TimeErrorKind
{
    Argument,
    NotFound,
    Cardinality,
    Backup,
    Restore,
    Io,
    Path,
    FileExists,
    Format,
}

/// <summary>
/// Record equality compares both Kind and Message.
/// </summary>
public sealed record TimeError(TimeErrorKind Kind, string Message) : IError;

public static class TimeErrors
{
    public static IError Argument(string message) => new TimeError(TimeErrorKind.Argument, message);

    public static IError NotFound(string message) => new TimeError(TimeErrorKind.NotFound, message);

    public static IError Cardinality(string message) => new TimeError(TimeErrorKind.Cardinality, message);

    public static IError Backup(string message) => new TimeError(TimeErrorKind.Backup, message);

    public static IError Restore(string message) => new TimeError(TimeErrorKind.Restore, message);

    public static IError Io(string message) => new TimeError(TimeErrorKind.Io, message);

    public static IError Path(string message) => new TimeError(TimeErrorKind.Path, message);

    public static IError FileExists(string message) => new TimeError(TimeErrorKind.FileExists, message);

    public static IError Format(string message) => new TimeError(TimeErrorKind.Format, message);
}
