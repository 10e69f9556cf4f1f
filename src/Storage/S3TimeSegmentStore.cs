using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>Object tier in an S3 bucket (or an S3-compatible server). The bucket must already exist.</summary>
internal sealed class S3TimeSegmentStore : ITimeSegmentStore, IDisposable
{
    private readonly AmazonS3Client _client;
    private readonly string _bucket;

    public S3TimeSegmentStore(Uri serviceUri, string bucket, string region, string accessKeyId, string secretAccessKey)
    {
        // Path-style addressing so endpoints without per-bucket host names (local servers, IPs) work.
        var config = new AmazonS3Config
        {
            ServiceURL = serviceUri.ToString(),
            ForcePathStyle = true,
            AuthenticationRegion = region,
        };
        _client = new AmazonS3Client(new BasicAWSCredentials(accessKeyId, secretAccessKey), config);
        _bucket = bucket;
    }

    public Result Put(string name, byte[] bytes)
    {
        try
        {
            // The SDK has no synchronous API on .NET Core; the engine's calls are synchronous.
            _client.PutObjectAsync(new PutObjectRequest { BucketName = _bucket, Key = name, InputStream = new MemoryStream(bytes) })
                .GetAwaiter().GetResult();
            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Error(TimeErrors.Io($"S3 put of '{name}' failed: {ex.Message}"));
        }
    }

    public Result<byte[]> Get(string name)
    {
        try
        {
            using var response = _client.GetObjectAsync(_bucket, name).GetAwaiter().GetResult();
            using var buffer = new MemoryStream();
            response.ResponseStream.CopyTo(buffer);
            return Result.Success(buffer.ToArray());
        }
        catch (Exception ex)
        {
            return Result.Error<byte[]>(TimeErrors.Io($"S3 get of '{name}' failed: {ex.Message}"));
        }
    }

    public Result Delete(string name)
    {
        try
        {
            // S3 answers success for a missing key, so a repeated delete is harmless.
            _client.DeleteObjectAsync(_bucket, name).GetAwaiter().GetResult();
            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Error(TimeErrors.Io($"S3 delete of '{name}' failed: {ex.Message}"));
        }
    }

    public void Dispose() => _client.Dispose();
}
