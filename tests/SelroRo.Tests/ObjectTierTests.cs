/*
 * Checks the object tier, which moves cold segment files from the database folder into an S3,
 * Azure Blob or GCS store and reads them back. Each test gets a fresh TempDb and, through
 * NewBucket, a fresh bucket or container, then builds tier options with Tier, whose endpoints and
 * GCS token come from environment variables read by Env. A fixed TierClock and a 1000-nanosecond
 * hot window make every sample Workload writes cold, so a checkpoint is what moves data out. The
 * tests compare Workload.Answers text before and after to show that tiering, pinning, bad options
 * and refused credentials leave query results unchanged.
 */
using System.Net.Http.Headers;
using Amazon.Runtime;
using Amazon.S3;
using Azure.Storage;
using Azure.Storage.Blobs;
using SelroRo.Storage;

namespace SelroRo.Tests;

/// <summary>Runs against the stand-ins that stubs/standins.sh starts and names in the environment.</summary>
public class ObjectTierTests
{
    private const string AzureKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    /// <summary>
    /// Fixed clock reading far above every Workload timestamp (the largest is 300), so with
    /// LocalHotWindowNanos = 1000 all written data is older than the hot window.
    /// </summary>
    private const long Now = 1_000_000_000_000;

    [Theory]
    [InlineData(TimeObjectProvider.S3)]
    [InlineData(TimeObjectProvider.AzureBlob)]
    [InlineData(TimeObjectProvider.Gcs)]
    public void ColdSegmentsMoveToTheTierAndReadBack(TimeObjectProvider provider)
    {
        using TempDb t = new();
        // A bucket made for this run alone keeps the probe for seg-00000001.g0 below from seeing
        // objects left by another provider case or test.
        TimeObjectTierOptions tier = Tier(provider, NewBucket(provider));
        string answers;
        using (SelroRoLiveDatabase db = t.Create(new SelroRoCreateLiveOptions(t.Path)
               {
                   ObjectTier = tier, LocalHotWindowNanos = 1000, TierClock = () => Now,
               }))
        {
            Workload.Fill(db);
            answers = Workload.Answers(db);
            // After this checkpoint no segment file is left in the folder and no sealed sample or
            // event stays resident, yet a separate client can fetch the first segment's g0 object
            // straight from the store.
            db.TryCheckpoint().Ok();
            Assert.Empty(t.SegmentFiles());
            Assert.Equal(0, db.ResidentSealedSampleCount + db.ResidentSealedEventCount);
            Assert.True(TimeObjectClients.Create(tier).Ok().Get("seg-00000001.g0").IsSuccess());
            // Equal answers here mean the reads are served from the tier.
            Assert.Equal(answers, Workload.Answers(db));
        }

        using (SelroRoLiveDatabase local = t.Open())
        {
            // Opened without a tier, the database cannot reach segments that now exist only in the
            // store, so reading series 1 fails with an Io error.
            Assert.Equal(TimeErrorKind.Io, local.TryQueryRange(new SeriesId(1), 0, 100, 10).Fails());
        }

        using SelroRoLiveDatabase reopened = t.Open(new SelroRoOpenLiveOptions(t.Path)
        {
            ObjectTier = tier, LocalHotWindowNanos = 1000, TierClock = () => Now,
        });
        Assert.Equal(answers, Workload.Answers(reopened));
        // Series 1 is cpu, the first series Fill registers; the delete reaches data held only in
        // the store, the checkpoint after it leaves nothing local, and three cpu samples stay in
        // range.
        Assert.Equal(1, reopened.TryDeleteRange(new SeriesId(1), 0, 11).Ok());
        reopened.TryCheckpoint().Ok();
        Assert.Empty(t.SegmentFiles());
        Assert.Equal(3, reopened.TryQueryRange(new SeriesId(1), 0, 100, 10).Ok().Count);
    }

    [Fact]
    public void APinnedSegmentStaysLocalUntilReleased()
    {
        using TempDb t = new();
        using SelroRoLiveDatabase db = t.Create(new SelroRoCreateLiveOptions(t.Path)
        {
            ObjectTier = Tier(TimeObjectProvider.Gcs, NewBucket(TimeObjectProvider.Gcs)), LocalHotWindowNanos = 1000, TierClock = () => Now,
        });
        Workload.Fill(db);
        // While the pin is held, the checkpoint leaves the segment file and its g0 granule file in
        // the folder; Order sorts them because GetFiles gives no fixed order.
        using (db.PinSegmentFile("seg-00000001"))
        {
            db.TryCheckpoint().Ok();
            Assert.Equal([t.Path + ".seg-00000001", t.Path + ".seg-00000001.g0"], t.SegmentFiles().Order());
        }

        // Disposing the pin releases it, so this checkpoint moves the segment out like any other.
        db.TryCheckpoint().Ok();
        Assert.Empty(t.SegmentFiles());
    }

    [Fact]
    public void AMisconfiguredTierFailsTheOpen()
    {
        using TempDb t = new();
        // An empty database is created first so the open has a file to read and only the tier
        // options differ.
        t.Create().Dispose();
        // Used only for its S3 endpoint; bucket b is never created.
        TimeObjectTierOptions s3 = Tier(TimeObjectProvider.S3, "b");
        // A blank bucket, S3 without a secret key, Azure without an account key, and no provider
        // at all.
        foreach (TimeObjectTierOptions bad in new[]
                 {
                     new TimeObjectTierOptions { Provider = TimeObjectProvider.S3, ServiceUri = s3.ServiceUri, Bucket = " ", AccessKeyId = "k", SecretAccessKey = "s" },
                     new TimeObjectTierOptions { Provider = TimeObjectProvider.S3, ServiceUri = s3.ServiceUri, Bucket = "b", AccessKeyId = "k" },
                     new TimeObjectTierOptions { Provider = TimeObjectProvider.AzureBlob, ServiceUri = s3.ServiceUri, Bucket = "b", AccountName = "a" },
                     new TimeObjectTierOptions { Provider = default, ServiceUri = s3.ServiceUri, Bucket = "b" },
                 })
        {
            // Each of these must also fail TimeObjectClients.Create, whose message becomes the
            // expected one; the open must wrap that same message in an Io TimeError.
            TimeObjectClients.Create(bad).IsError(out var expected);
            Assert.False(SelroRoLiveDatabaseFactory.TryOpenLive(new SelroRoOpenLiveOptions(t.Path) { ObjectTier = bad }).IsSuccess(out _, out var err));
            Assert.Equal(new TimeError(TimeErrorKind.Io, expected!.Message), err);
        }
    }

    /// <summary>
    /// For Azure the secret replaces the account key and for GCS the bearer token, so the store
    /// refuses the uploads.
    /// </summary>
    [Theory]
    [InlineData(TimeObjectProvider.AzureBlob)]
    [InlineData(TimeObjectProvider.Gcs)]
    public void WrongCredentialsFailTheCheckpointAndKeepDataLocal(TimeObjectProvider provider)
    {
        using TempDb t = new();
        using SelroRoLiveDatabase db = t.Create(new SelroRoCreateLiveOptions(t.Path)
        {
            ObjectTier = Tier(provider, NewBucket(provider), Convert.ToBase64String(new byte[64])),
            LocalHotWindowNanos = 1000,
            TierClock = () => Now,
        });
        Workload.Fill(db);
        string answers = Workload.Answers(db);
        // The refused upload makes the checkpoint report Io, the segment files stay in the folder,
        // and reads still match.
        Assert.Equal(TimeErrorKind.Io, db.TryCheckpoint().Fails());
        Assert.NotEmpty(t.SegmentFiles());
        Assert.Equal(answers, Workload.Answers(db));
    }

    /// <summary>
    /// Throws with the variable's name when a run lacks the environment these tests read.
    /// </summary>
    private static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is unset: run the tests through stubs/standins.sh.");

    /// <summary>
    /// A given secret replaces the Azure account key or the GCS bearer token, while S3 always uses
    /// the fixed k/s pair; any provider other than S3 and AzureBlob takes the GCS branch.
    /// </summary>
    private static TimeObjectTierOptions Tier(TimeObjectProvider provider, string bucket, string? secret = null) => provider switch
    {
        TimeObjectProvider.S3 => new() { Provider = provider, ServiceUri = new(Env("SELRORO_S3_URL")), Bucket = bucket, AccessKeyId = "k", SecretAccessKey = "s" },
        TimeObjectProvider.AzureBlob => new()
        {
            Provider = provider, ServiceUri = new(Env("SELRORO_AZURE_URL")), Bucket = bucket, AccountName = "devstoreaccount1", AccountKey = secret ?? AzureKey,
        },
        _ => new() { Provider = provider, ServiceUri = new(Env("SELRORO_GCS_URL")), Bucket = bucket, BearerToken = secret ?? Env("SELRORO_GCS_TOKEN") },
    };

    /// <summary>Buckets and containers are the caller's to create, not the stores'.</summary>
    private static string NewBucket(TimeObjectProvider provider)
    {
        // b plus the first 16 of the 32 lowercase hex digits of a new Guid gives a 17-character
        // name that starts with a letter.
        string name = "b" + Guid.NewGuid().ToString("N")[..16];
        // ForcePathStyle puts the bucket name in the URL path instead of the host name, so
        // requests go to the host given in SELRORO_S3_URL.
        if (provider == TimeObjectProvider.S3)
        {
            using AmazonS3Client s3 = new(new BasicAWSCredentials("k", "s"), new AmazonS3Config
            {
                ServiceURL = Env("SELRORO_S3_URL"), ForcePathStyle = true, AuthenticationRegion = "us-east-1",
            });
            s3.PutBucketAsync(name).GetAwaiter().GetResult();
        }
        else if (provider == TimeObjectProvider.AzureBlob)
        {
            // The container is made with the same account name and key that Tier hands to the
            // store.
            new BlobServiceClient(new Uri(Env("SELRORO_AZURE_URL")), new StorageSharedKeyCredential("devstoreaccount1", AzureKey))
                .GetBlobContainerClient(name).Create();
        }
        else
        {
            using HttpClient http = new();
            using HttpRequestMessage request = new(HttpMethod.Post, Env("SELRORO_GCS_URL") + "/storage/v1/b")
            {
                Content = new StringContent($"{{\"name\":\"{name}\"}}"),
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", Env("SELRORO_GCS_TOKEN")) },
            };
            // A POST of a JSON name to /storage/v1/b creates the bucket through the GCS JSON API;
            // EnsureSuccessStatusCode turns a refused request into an exception that fails the
            // test.
            http.Send(request).EnsureSuccessStatusCode();
        }

        return name;
    }
}
