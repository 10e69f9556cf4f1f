/*
 * Implements the object tier over the Google Cloud Storage JSON API with one HttpClient that lives
 * as long as the store. Put posts a media upload, Get fetches the object with alt=media, and
 * Delete sends DELETE. All three go through Send, which turns any non-success status or thrown
 * exception into an Io error. WithoutBody drops the response body for Put and Delete, and Dispose
 * releases the client.
 */
using System.Net;
using System.Net.Http.Headers;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>Object tier in a Google Cloud Storage bucket through the JSON API. The bucket must already exist.</summary>
internal sealed class GcsTimeSegmentStore : ITimeSegmentStore, IDisposable
{
    private readonly HttpClient _http = new();
    private readonly string _base;
    private readonly string _bucket;

    public GcsTimeSegmentStore(Uri serviceUri, string bucket, string? bearerToken)
    {
        _base = serviceUri.ToString().TrimEnd('/');
        // The bucket is escaped once here because every upload and object URL puts it into the
        // path.
        _bucket = Uri.EscapeDataString(bucket);
        // No token means an endpoint that needs none (a local server or an open bucket).
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }
    }

    public Result Put(string name, byte[] bytes)
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Uploads use their own path prefix and pass the object name as an escaped query
        // parameter, not as a path segment as ObjectUrl does.
        var url = $"{_base}/upload/storage/v1/b/{_bucket}/o?uploadType=media&name={Uri.EscapeDataString(name)}";
        return WithoutBody(Send(HttpMethod.Post, url, content, "put", name, allowNotFound: false));
    }

    public Result<byte[]> Get(string name) =>
        Send(HttpMethod.Get, $"{ObjectUrl(name)}?alt=media", null, "get", name, allowNotFound: false);

    public Result Delete(string name) =>
        // A missing object is fine, as with S3, so a repeated delete is harmless.
        WithoutBody(Send(HttpMethod.Delete, ObjectUrl(name), null, "delete", name, allowNotFound: true));

    public void Dispose() => _http.Dispose();

    private static Result WithoutBody(Result<byte[]> result) =>
        result.IsError(out var error) ? Result.Error(error) : Result.Success();

    private string ObjectUrl(string name) => $"{_base}/storage/v1/b/{_bucket}/o/{Uri.EscapeDataString(name)}";

    private Result<byte[]> Send(HttpMethod method, string url, HttpContent? content, string verb, string name, bool allowNotFound)
    {
        try
        {
            using var request = new HttpRequestMessage(method, url) { Content = content };
            using var response = _http.Send(request);
            // Only Delete allows this. A 404 there returns an empty body as success; for Put and
            // Get a 404 is an error.
            if (allowNotFound && response.StatusCode == HttpStatusCode.NotFound)
            {
                return Result.Success(Array.Empty<byte>());
            }

            if (!response.IsSuccessStatusCode)
            {
                return Result.Error<byte[]>(TimeErrors.Io($"GCS {verb} of '{name}' failed: HTTP {(int)response.StatusCode}."));
            }

            // The whole body is buffered in memory. For Put and Delete it is read and then thrown
            // away by WithoutBody.
            using var buffer = new MemoryStream();
            response.Content.ReadAsStream().CopyTo(buffer);
            return Result.Success(buffer.ToArray());
        }
        catch (Exception ex)
        {
            // Any exception, including a failed connection or a bad URL, becomes an Io error, so
            // callers only ever see a Result.
            return Result.Error<byte[]>(TimeErrors.Io($"GCS {verb} of '{name}' failed: {ex.Message}"));
        }
    }
}
