/*
 * Pins down GameCdnClient's rules through FakeCdnHandler. The tests cover how the manifest is
 * parsed, filtered, normalised and sorted, the fallback to a built-in manifest, the signed request
 * for a download URL and its refusals, and the local check by size, MD5 or remembered ETag. They
 * also cover downloads with resume, retry and temp-file cleanup. Each test works in a new,
 * uniquely named temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GarlaRel.Tests;

public class GameCdnClientTests
{
    /// <summary>
    /// Keys use '/', while RelativePath uses the platform separator, so expected paths are built
    /// with Sep.
    /// </summary>
    private static readonly char Sep = Path.DirectorySeparatorChar;

    private static string NewGameRoot() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garlarel-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// A 5-byte "hello" file makes 5 the matching size and 6 a mismatch.
    /// </summary>
    private static (string Root, string Path) GameFolderWithHelloFile()
    {
        var root = NewGameRoot();
        var path = Path.Combine(root, "a.txt");
        File.WriteAllText(path, "hello");
        return (root, path);
    }

    [Fact]
    public async Task ListsTheRemoteManifestByItsRules()
    {
        var cdn = new FakeCdnHandler();
        // From the expected result: key wins over path, and a blank key falls back to path.
        // Backslashes become '/', a leading '/' is dropped, and "game/" is prefixed only when
        // missing, with RelativePath being the rest. Entries ending in '/' or with a zero,
        // negative or missing size are dropped, and a string size is parsed. The upper-case repeat
        // of game/b.txt is dropped. An md5, or an etag of 32 hex digits, is unquoted and
        // lowercased, while an invalid md5 becomes null. The list comes out sorted by key.
        cdn.Files["api/files.json"] = Encoding.UTF8.GetBytes("""
            [
              {"key": "game/b.txt", "path": "ignored.txt", "size": 5, "md5": " \"ABCDEF0123456789ABCDEF0123456789\" "},
              {"key": " ", "path": "data\\c.bin", "size": "7", "etag": "\"V2-abc\""},
              {"path": "game/p.txt", "size": 2},
              {"key": "game\\sub\\d.txt", "size": 3, "etag": "\"0123456789ABCDEF0123456789ABCDEF\""},
              {"key": "/e.txt", "size": 4, "md5": "not-an-md5"},
              {"key": "game/dir/", "size": 1},
              {"key": "game/zero.txt", "size": 0},
              {"key": "game/negative.txt", "size": "-3"},
              {"key": "game/nosize.txt"},
              {"key": "GAME/B.TXT", "size": 9}
            ]
            """);
        using var client = cdn.Client();

        var files = await GameCdnClient.ListGameFilesAsync(client, CancellationToken.None);

        Assert.Equal(new[]
        {
            ("game/b.txt", "b.txt", 5L, "abcdef0123456789abcdef0123456789", (string)null),
            ("game/data/c.bin", $"data{Sep}c.bin", 7L, null, "v2-abc"),
            ("game/e.txt", "e.txt", 4L, null, null),
            ("game/p.txt", "p.txt", 2L, null, null),
            ("game/sub/d.txt", $"sub{Sep}d.txt", 3L, "0123456789abcdef0123456789abcdef", "0123456789abcdef0123456789abcdef"),
        }, files.Select(f => (f.Key, f.RelativePath, f.Size, f.Md5, f.Etag)));
    }

    [Fact]
    public async Task AnApiErrorFallsBackToTheEmbeddedManifest()
    {
        // The manifest is itself fetched through a signed URL, so failing the API request is
        // enough to force the built-in list, whose three keys are pinned here.
        var cdn = new FakeCdnHandler { ApiAnswer = _ => FakeCdnHandler.Json(HttpStatusCode.InternalServerError, "{}") };
        using var client = cdn.Client();

        var files = await GameCdnClient.ListGameFilesAsync(client, CancellationToken.None);

        Assert.Equal(new[] { "game/data/levels.txt", "game/readme.txt", "game/settings.ini" }, files.Select(f => f.Key));
    }

    [Fact]
    public async Task SignedUrlRequestCarriesASignatureOfTimestampNonceAndPath()
    {
        var cdn = new FakeCdnHandler();
        using var client = cdn.Client();

        // The leading and inner backslashes normalise to "game/data/a b.txt". The API query
        // carries it with %2F for slashes, while the returned CDN URL keeps them.
        var url = await GameCdnClient.ResolveDownloadUrlAsync(client, @"\game\data\a b.txt");

        Assert.Equal(GameCdnClient.LauncherCdnBase + "game/data/a%20b.txt", url);
        var request = cdn.Requests.Single();
        Assert.EndsWith("?path=game%2Fdata%2Fa%20b.txt", request.RequestUri.AbsoluteUri);
        string Header(string name) => request.Headers.GetValues(name).Single();
        // The HMAC key comes from a private field by reflection so the test can recompute the
        // signature. The signed text is timestamp, nonce and unescaped path joined by newlines.
        var secret = (string)typeof(GameCdnClient).GetField("DownloadApiSecret", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var signed = Header("X-Solnera-Timestamp") + "\n" + Header("X-Solnera-Nonce") + "\ngame/data/a b.txt";
        var expected = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))).Replace("-", "").ToLowerInvariant();
        Assert.Equal(expected, Header("X-Solnera-Signature"));
        // The timestamp must be Unix seconds from the last minute.
        Assert.InRange(long.Parse(Header("X-Solnera-Timestamp")), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    [Theory]
    [InlineData("")]
    [InlineData("/")]
    [InlineData("game/../secret.txt")]
    public async Task InvalidPathsAreRefusedBeforeAnyRequest(string path)
    {
        var cdn = new FakeCdnHandler();
        using var client = cdn.Client();

        // Validation happens before the signed request is built, so Requests stays empty.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => GameCdnClient.ResolveDownloadUrlAsync(client, path));

        Assert.Equal("Invalid CDN path.", error.Message);
        Assert.Empty(cdn.Requests);
    }

    [Theory]
    [InlineData("{\"url\": \"https://elsewhere.example/game/a.txt\"}", "Download API returned an invalid URL.")]
    [InlineData("{\"link\": \"https://cdn.launcher.gamehub.example/game/a.txt\"}", "Download API returned no URL.")]
    public async Task ApiAnswersWithoutAUrlUnderTheCdnBaseAreRefused(string json, string message)
    {
        // The first body gives a URL outside the CDN base and the second has no "url" field; each
        // is refused with its own message.
        var cdn = new FakeCdnHandler { ApiAnswer = _ => FakeCdnHandler.Json(HttpStatusCode.OK, json) };
        using var client = cdn.Client();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => GameCdnClient.ResolveDownloadUrlAsync(client, "game/a.txt"));

        Assert.Equal(message, error.Message);
    }

    [Theory]
    [InlineData(0, "HTTP_STATUS:403:{\"error\": \"forbidden\"}")]
    [InlineData(-600, "CLOCK_SKEW:600")]
    public async Task ErrorStatusesReportTheStatusOrTheClockSkew(int serverClockOffsetSeconds, string message)
    {
        var cdn = new FakeCdnHandler
        {
            ApiAnswer = _ =>
            {
                var response = FakeCdnHandler.Json(HttpStatusCode.Forbidden, "{\"error\": \"forbidden\"}");
                // With the server's Date close to local time, the message reports the status and
                // body. With the server 600 seconds behind, it reports the skew as
                // "CLOCK_SKEW:600" instead.
                response.Headers.Date = DateTimeOffset.UtcNow.AddSeconds(serverClockOffsetSeconds);
                return response;
            }
        };
        using var client = cdn.Client();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => GameCdnClient.ResolveDownloadUrlAsync(client, "game/a.txt"));

        Assert.Equal(message, error.Message);
    }

    [Theory]
    [InlineData(6, "5d41402abc4b2a76b9719d911017c592", false)]
    [InlineData(5, "5D41402ABC4B2A76B9719D911017C592", true)]
    [InlineData(5, "00000000000000000000000000000000", false)]
    [InlineData(5, null, false)]
    public void LocalMatchesChecksSizeThenMd5(long size, string? md5, bool expected)
    {
        var (root, path) = GameFolderWithHelloFile();
        var file = new GameRemoteFile { Key = "game/a.txt", RelativePath = "a.txt", Size = size, Md5 = md5 };

        // With "hello" on disk, a size of 6 fails even with the right MD5. An upper-case MD5 of
        // the content matches, so case is ignored; a wrong MD5 fails, and a file with neither MD5
        // nor ETag never matches.
        Assert.Equal(expected, GameCdnClient.LocalMatches(file, path, root));
    }

    [Fact]
    public void TagOnlyFilesTrustTheFirstSeenTagAndFailOnceItChanges()
    {
        var (root, path) = GameFolderWithHelloFile();
        var file = new GameRemoteFile { Key = "game/a.txt", RelativePath = "a.txt", Size = 5, Etag = "v1" };

        // With only an ETag there is no hash to compare, so the first check records the tag for
        // this key and trusts the file. Later checks compare against the recorded tag, so "v2"
        // fails.
        Assert.True(GameCdnClient.LocalMatches(file, path, root));
        Assert.True(GameCdnClient.LocalMatches(file, path, root));
        file.Etag = "v2";
        Assert.False(GameCdnClient.LocalMatches(file, path, root));
    }

    [Fact]
    public void ALegacyTagCacheInTheGameFolderIsMovedOutOfIt()
    {
        var (root, path) = GameFolderWithHelloFile();
        var legacy = Path.Combine(root, ".solnera-cdn-etags.json");
        File.WriteAllText(legacy, "{\"game/a.txt\": \"v1\"}");
        var file = new GameRemoteFile { Key = "game/a.txt", RelativePath = "a.txt", Size = 5, Etag = "v2" };

        // A tag cache in the game folder is taken over and deleted. "v2" differs from its "v1", so
        // the check fails, and switching back to "v1" then matches, which shows the old entry was
        // kept.
        Assert.False(GameCdnClient.LocalMatches(file, path, root));
        Assert.False(File.Exists(legacy));
        file.Etag = "v1";
        Assert.True(GameCdnClient.LocalMatches(file, path, root));
    }

    private static (FakeCdnHandler Cdn, GameRemoteFile File, byte[] Data) ServedFile(string md5 = null)
    {
        var data = Encoding.UTF8.GetBytes("the content of a game file");
        var cdn = new FakeCdnHandler();
        cdn.Files["game/data/f.bin"] = data;
        // The MD5 defaults to the real hash of the served bytes, so only an explicit md5 argument
        // makes the check fail.
        var file = new GameRemoteFile { Key = "game/data/f.bin", RelativePath = Path.Combine("data", "f.bin"), Size = data.Length, Md5 = md5 ?? FakeCdnHandler.Md5Hex(data) };
        return (cdn, file, data);
    }

    [Fact]
    public async Task DownloadPutsTheFileInPlaceAndRemovesTheTempFile()
    {
        var (cdn, file, data) = ServedFile();
        var root = NewGameRoot();
        var local = Path.Combine(root, file.RelativePath);
        using var client = cdn.Client();

        await GameCdnClient.DownloadFileAsync(client, file, root, CancellationToken.None);

        Assert.Equal(data, File.ReadAllBytes(local));
        // The download goes first to the path plus ".download", and after success only the final
        // file remains.
        Assert.False(File.Exists(local + ".download"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task APartialDownloadResumesOn206AndRestartsOn200(bool serverHonoursRange)
    {
        var (cdn, file, data) = ServedFile();
        cdn.HonourRange = serverHonoursRange;
        var root = NewGameRoot();
        var local = Path.Combine(root, file.RelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(local));
        // A 4-byte temp file makes the client ask for a range from byte 4. On 206 it appends the
        // rest, and on 200 it starts over; either way the file must end whole.
        File.WriteAllBytes(local + ".download", data.Take(4).ToArray());
        using var client = cdn.Client();

        // A single attempt keeps a wrong resume from being hidden by a retry.
        await GameCdnClient.DownloadFileAsync(client, file, root, CancellationToken.None, maxAttempts: 1);

        Assert.Equal(data, File.ReadAllBytes(local));
        Assert.Equal(4, cdn.Requests.Last().Headers.Range.Ranges.Single().From);
    }

    [Fact]
    public async Task AnMd5MismatchFailsAfterEveryAttemptAndRemovesTheTempFile()
    {
        var (cdn, file, _) = ServedFile(md5: "00000000000000000000000000000000");
        var root = NewGameRoot();
        using var client = cdn.Client();

        var error = await Assert.ThrowsAsync<IOException>(() => GameCdnClient.DownloadFileAsync(client, file, root, CancellationToken.None, maxAttempts: 2));

        Assert.StartsWith($"Failed to download data{Sep}f.bin after 2 attempts: MD5 mismatch", error.Message);
        // Each attempt fetches the file again, so there are two CDN requests. After the last
        // failure, both the temp file and the final file are gone.
        Assert.Equal(2, cdn.Requests.Count(r => r.RequestUri.AbsoluteUri.StartsWith(GameCdnClient.LauncherCdnBase)));
        Assert.False(File.Exists(Path.Combine(root, file.RelativePath) + ".download"));
        Assert.False(File.Exists(Path.Combine(root, file.RelativePath)));
    }

    [Fact]
    public async Task APathOutsideTheGameFolderIsRefused()
    {
        var (cdn, file, _) = ServedFile();
        file.RelativePath = Path.Combine("..", "outside.bin");
        using var client = cdn.Client();

        // A ".." segment that leaves the root is refused before any request is sent.
        await Assert.ThrowsAsync<InvalidOperationException>(() => GameCdnClient.DownloadFileAsync(client, file, NewGameRoot(), CancellationToken.None));

        Assert.Empty(cdn.Requests);
    }

    [Theory]
    [InlineData(4, 10, 4)]
    [InlineData(12, 10, 0)]
    [InlineData(-1, 10, 0)]
    public void PartialDownloadBytesCountWhatTheTempFileHolds(int partialLength, long size, long expected)
    {
        var root = NewGameRoot();
        var file = new GameRemoteFile { Key = "game/a.bin", RelativePath = "a.bin", Size = size };
        if (partialLength >= 0)
            File.WriteAllBytes(Path.Combine(root, "a.bin.download"), new byte[partialLength]);

        // The count is the temp file's length when it is within the expected size, for example 4
        // of 10. A temp file longer than the size, or none at all, counts as 0.
        Assert.Equal(expected, GameCdnClient.GetPartialDownloadBytes(root, file));
    }
}
