// Stand-in for the Robotico.Result library, which no registry serves: the members SelroRo calls.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result;

public sealed class Result
{
    private static readonly Result Ok = new(null);
    private readonly IError? _error;

    private Result(IError? error) => _error = error;

    public static Result Success() => Ok;

    public static Result Error(IError error) => new(error ?? throw new ArgumentNullException(nameof(error)));

    public static Result<T> Success<T>(T value) => new(value, null);

    public static Result<T> Error<T>(IError error) =>
        new(default, error ?? throw new ArgumentNullException(nameof(error)));

    public bool IsSuccess() => _error is null;

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}

public sealed class Result<T>
{
    private readonly T? _value;
    private readonly IError? _error;

    internal Result(T? value, IError? error)
    {
        _value = value;
        _error = error;
    }

    public bool IsSuccess() => _error is null;

    public bool IsSuccess([MaybeNullWhen(false)] out T value, out IError? error)
    {
        value = _value!;
        error = _error;
        return error is null;
    }

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}
