// Stand-in for the Robotico.Result library, which no registry serves: the members SelroRo calls.
namespace Robotico.Result.Errors;

public interface IError
{
    string Message { get; }
}
