using System;

namespace SelroRo;

/// <summary>
/// The object clouds a tiered store can destage to. Each maps onto exactly
/// one <see cref="SelroRo.Storage.ITimeSegmentStore"/> implementation.
/// </summary>
public enum TimeObjectProvider
{
    /// <summary>
    /// Values start at 1, so a default(TimeObjectProvider) matches no member and
    /// TimeObjectClients.Create rejects it.
    /// </summary>
    S3 = 1,
    AzureBlob = 2,
    Gcs = 3,
}

/// <summary>
/// Strongly-typed options for an object tier. One options record covers every
/// provider because the fields are the union; each provider uses the subset it
/// needs.
/// </summary>
public sealed class TimeObjectTierOptions
{
    public required TimeObjectProvider Provider { get; init; }

    /// <summary>
    /// Endpoint base URI.
    /// </summary>
    public required Uri ServiceUri { get; init; }

    /// <summary>
    /// Required even for Azure, where it is passed through as the container argument.
    /// </summary>
    public required string Bucket { get; init; }

    /// <summary>AWS Sig V4 region. Unused by GCS and Azure.</summary>
    public string? Region { get; init; }

    /// <summary>S3 access key ID.</summary>
    public string? AccessKeyId { get; init; }

    /// <summary>S3 secret access key.</summary>
    public string? SecretAccessKey { get; init; }

    /// <summary>Azure Blob storage account name.</summary>
    public string? AccountName { get; init; }

    /// <summary>Azure Blob storage account key (base64).</summary>
    public string? AccountKey { get; init; }

    /// <summary>GCS OAuth2 Bearer token.</summary>
    public string? BearerToken { get; init; }
}
