using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>Object tier in an Azure Blob container, which must already exist.</summary>
internal sealed class AzureBlobTimeSegmentStore : ITimeSegmentStore
{
    private readonly BlobContainerClient _container;

    /// <param name="serviceUri">The account endpoint, e.g. https://ACCOUNT.blob.core.windows.net or http://127.0.0.1:PORT/devstoreaccount1.</param>
    public AzureBlobTimeSegmentStore(Uri serviceUri, string container, string accountName, string accountKey)
    {
        _container = new BlobServiceClient(serviceUri, new StorageSharedKeyCredential(accountName, accountKey))
            .GetBlobContainerClient(container);
    }

    public Result Put(string name, byte[] bytes)
    {
        try
        {
            // A segment re-uploaded after a crash replaces the earlier copy.
            _container.GetBlobClient(name).Upload(BinaryData.FromBytes(bytes), overwrite: true);
            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Error(TimeErrors.Io($"Azure Blob put of '{name}' failed: {Why(ex)}"));
        }
    }

    public Result<byte[]> Get(string name)
    {
        try
        {
            return Result.Success(_container.GetBlobClient(name).DownloadContent().Value.Content.ToArray());
        }
        catch (Exception ex)
        {
            return Result.Error<byte[]>(TimeErrors.Io($"Azure Blob get of '{name}' failed: {Why(ex)}"));
        }
    }

    public Result Delete(string name)
    {
        try
        {
            // A missing blob is fine, as with S3, so a repeated delete is harmless.
            _container.GetBlobClient(name).DeleteIfExists();
            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Error(TimeErrors.Io($"Azure Blob delete of '{name}' failed: {Why(ex)}"));
        }
    }

    // The service exception's message spans the whole response; status and code say enough.
    private static string Why(Exception ex) =>
        ex is RequestFailedException failed ? $"HTTP {failed.Status} {failed.ErrorCode}" : ex.Message;
}
