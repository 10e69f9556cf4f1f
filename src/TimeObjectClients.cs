/*
 * Turns one object-tier options record into a segment-store client for the selected provider.
 * Create checks the fields every provider needs, then dispatches to a per-provider helper that
 * checks its own credentials. Configuration gaps come back as Io errors; only a null options
 * object throws.
 */
using System;
using Robotico.Result;
using Robotico.Result.Errors;
using SelroRo.Storage;

namespace SelroRo;

internal static class TimeObjectClients
{
    /// <summary>
    /// Builds an object-tier client for the configured provider. A missing required field
    /// (bucket name, credentials) is returned as an error rather than thrown,
    /// so an operator misconfiguration is reported through the result type.
    /// </summary>
    public static Result<ITimeSegmentStore> Create(TimeObjectTierOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The bucket check runs before the provider switch, so all three providers require a
        // bucket.
        if (string.IsNullOrWhiteSpace(options.Bucket))
        {
            return Result.Error<ITimeSegmentStore>(TimeErrors.Io("Object tier bucket is required."));
        }

        switch (options.Provider)
        {
            case TimeObjectProvider.S3:
                return CreateS3(options);
            case TimeObjectProvider.AzureBlob:
                return CreateAzure(options);
            case TimeObjectProvider.Gcs:
                // GCS has no credential check at this point, so the bearer token is passed through
                // as given, even if it is null.
                return Result.Success<ITimeSegmentStore>(new GcsTimeSegmentStore(
                    options.ServiceUri,
                    options.Bucket,
                    options.BearerToken));
            // This branch catches any value outside the three defined members, such as a
            // default-initialized provider of 0.
            default:
                return Result.Error<ITimeSegmentStore>(TimeErrors.Io("Object tier provider is not supported."));
        }
    }

    private static Result<ITimeSegmentStore> CreateS3(TimeObjectTierOptions options)
    {
        // Both S3 keys must be present; if either one is blank, no client is built.
        if (string.IsNullOrWhiteSpace(options.AccessKeyId) || string.IsNullOrWhiteSpace(options.SecretAccessKey))
        {
            return Result.Error<ITimeSegmentStore>(
                TimeErrors.Io("S3 object tier requires an access key and a secret."));
        }

        // A blank or missing region falls back to "us-east-1".
        return Result.Success<ITimeSegmentStore>(new S3TimeSegmentStore(
            options.ServiceUri,
            options.Bucket,
            string.IsNullOrWhiteSpace(options.Region) ? "us-east-1" : options.Region,
            options.AccessKeyId,
            options.SecretAccessKey));
    }

    private static Result<ITimeSegmentStore> CreateAzure(TimeObjectTierOptions options)
    {
        // The account name and the key are both required before an Azure Blob client is created.
        if (string.IsNullOrWhiteSpace(options.AccountName) || string.IsNullOrWhiteSpace(options.AccountKey))
        {
            return Result.Error<ITimeSegmentStore>(
                TimeErrors.Io("Azure Blob object tier requires an account name and a key."));
        }

        return Result.Success<ITimeSegmentStore>(new AzureBlobTimeSegmentStore(
            options.ServiceUri,
            options.Bucket,
            options.AccountName,
            options.AccountKey));
    }
}
