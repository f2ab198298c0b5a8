/*
 * Tests the attachment store directly, without the host, on a temporary folder and a 100000-byte
 * cap set through in-memory configuration. A 70000-byte random body round-trips under its
 * lowercase hex SHA-256 digest. An empty body and a body one byte over the cap both throw and
 * leave the folder empty. Malformed digests open nothing. xUnit makes a new instance per test, so
 * each test gets its own root, and Dispose deletes that root recursively.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using SilverChat.Server.Services;

namespace SilverChat.Server.Tests;

public sealed class AttachmentStoreTests : IDisposable
{
    /// <summary>
    /// The GUID suffix keeps each instance's root apart from every other test's folder under the
    /// shared temp path.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"silverchat-store-{Guid.NewGuid():N}");
    private readonly ChatAttachmentService _store;

    public AttachmentStoreTests()
    {
        // With the cap at 100000, the InlineData length 100001 is exactly one byte over it, while
        // the 70000-byte round trip stays under it.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ChatAttachments:StorageRoot"] = _root,
            ["ChatAttachments:MaxSizeBytes"] = "100000"
        }).Build();
        _store = new ChatAttachmentService(config, NullLogger<ChatAttachmentService>.Instance);
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task StoresAndOpensBytesUnderTheirLowercaseDigest()
    {
        // Random bytes make the expected digest unknowable in advance, so the assertion checks
        // real hashing of the streamed body.
        var bytes = RandomNumberGenerator.GetBytes(70000);

        var (sha256, size) = await _store.StoreAsync(new MemoryStream(bytes), default);

        // The digest comes back as lowercase hex, the only case OpenAsync accepts; the uppercase
        // digest below opens nothing.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), sha256);
        Assert.Equal(bytes.Length, size);
        // OpenAsync gives a nullable value whose Blob stream the caller owns, so it is disposed
        // here after being copied out.
        var opened = await _store.OpenAsync(sha256, default);
        await using var blob = opened!.Value.Blob;
        var read = new MemoryStream();
        await blob.CopyToAsync(read);
        Assert.Equal(bytes, read.ToArray());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(100001)]
    public async Task RefusesEmptyAndOversizeBodiesAndLeavesNoTemporaryFile(int length)
    {
        // Both the zero-length body and the 100001-byte body throw InvalidOperationException
        // rather than returning a digest.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.StoreAsync(new MemoryStream(new byte[length]), default));

        // Nothing may remain under the root after a refusal, not even a partly written temporary
        // file.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_root));
    }

    /// <summary>
    /// The three inputs are a relative path with parent steps, 64 hex characters in upper case, and
    /// an 8-character lowercase prefix. Each gives null rather than an exception or a file.
    /// </summary>
    [Theory]
    [InlineData("../../etc/passwd")]
    [InlineData("2CF24DBA5FB0A30E26E83B2AC5B9E29E1B161E5C1FA7425E73043362938B9824")]
    [InlineData("2cf24dba")]
    public async Task MalformedDigestOpensNothing(string digest)
    {
        Assert.Null(await _store.OpenAsync(digest, default));
    }
}
