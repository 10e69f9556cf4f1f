using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>
/// An object tier bucket or container. Object names are segment file names; a failure is an Io error.
/// </summary>
internal interface ITimeSegmentStore
{
    Result Put(string name, byte[] bytes);

    Result<byte[]> Get(string name);

    Result Delete(string name);
}
