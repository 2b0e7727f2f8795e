/*
 * Drives the blob storage endpoints over HTTP with a client signed in through the shared server
 * fixture. It covers pushes, pulls, retrieval by id and by attribute hierarchy, attribute updates,
 * snapshots, locks, thumbnails and cleaning. A push sends raw bytes and puts the blob's metadata
 * in Blob-* request headers, and a pull returns the content with the metadata in Blob-* response
 * headers. Every other operation posts JSON and reads back a JSON reply whose numeric status field
 * the tests compare. Each test works on blobs whose ids come from its own push replies, and one
 * test also calls IBlobStorage directly in a scope whose Session tenant is set to A000 first.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MelviZa.IO;
using MelviZa.Storage;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace MelviZa.API.Tests;

/// <summary>
/// The blob storage endpoints (/api/storage/blob/...) as the program wires them, on tenant A000.
/// </summary>
[Collection("server")]
public class BlobStorageTests(ServerFixture server)
{
    /// <summary>
    /// Every helper appends the operation name to this prefix; for example, "push" gives
    /// /api/storage/blob/push.
    /// </summary>
    private const string Api = "/api/storage/blob/";

    /// <summary>
    /// Sends the bytes as the raw POST body, with the name and byte count in Blob-Name and
    /// Blob-Size and any extra headers after them. The reply is read as JSON whatever the HTTP
    /// status, so callers check failures through its status and succeeded fields.
    /// </summary>
    private static async Task<JsonElement> PushAsync(HttpClient client, string name, byte[] content, params (string Key, string Value)[] headers)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, Api + "push") { Content = new ByteArrayContent(content) };
        message.Headers.Add("Blob-Name", name);
        // The size is the byte count, not the character count: "seconda versione" is 16 bytes in
        // UTF-8, which the pull later reports as Blob-Size 16.
        message.Headers.Add("Blob-Size", content.Length.ToString());
        foreach (var (key, value) in headers)
            message.Headers.Add(key, value);
        var response = await client.SendAsync(message);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Encodes the text as UTF-8, fails the test with the whole reply as the message unless
    /// succeeded is true, and returns blob.id for the later calls.
    /// </summary>
    private static async Task<string> NewBlobAsync(HttpClient client, string name, string content, params (string, string)[] headers)
    {
        var pushed = await PushAsync(client, name, Encoding.UTF8.GetBytes(content), headers);
        Assert.True(pushed.GetProperty("succeeded").GetBoolean(), pushed.ToString());
        return pushed.GetProperty("blob").GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Posts the body as JSON and reads the reply without checking the HTTP status, so refusals are
    /// seen only through Status.
    /// </summary>
    private static async Task<JsonElement> PostAsync(HttpClient client, string operation, object body) =>
        await (await client.PostAsJsonAsync(Api + operation, body)).Content.ReadFromJsonAsync<JsonElement>();

    private static int Status(JsonElement response) => response.GetProperty("status").GetInt32();

    /// <summary>
    /// The query is appended after blobId, so it must start with '&amp;', as in
    /// "&amp;snapshotId=...".
    /// </summary>
    private static Task<HttpResponseMessage> PullAsync(HttpClient client, string blobId, string query = "") =>
        client.GetAsync($"{Api}pull?blobId={blobId}{query}");

    private static async Task<string> PullTextAsync(HttpClient client, string blobId, string query = "")
    {
        var response = await PullAsync(client, blobId, query);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Single makes the assertion also require the header to be present exactly once; a missing
    /// header throws instead of comparing.
    /// </summary>
    private static string Header(HttpResponseMessage response, string name) => response.Headers.GetValues(name).Single();

    /// <summary>
    /// Unlike PostAsync, this throws on a non-success HTTP status before reading the JSON.
    /// </summary>
    private static async Task<JsonElement> RetrieveAsync(HttpClient client, object request) =>
        await (await client.PostAsJsonAsync(Api + "retrieve", request)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();

    private static string[] Names(JsonElement retrieved) =>
        retrieved.GetProperty("blobs").EnumerateArray().Select(b => b.GetProperty("name").GetString()!).ToArray();

    /// <summary>
    /// Each folder becomes "key=name"; for example, key T1A2B3C4D with name ESSAY gives
    /// "T1A2B3C4D=ESSAY".
    /// </summary>
    private static string[] Folders(JsonElement retrieved) =>
        retrieved.GetProperty("folders").EnumerateArray().Select(f => f.GetProperty("attributeKey").GetString() + "=" + f.GetProperty("name").GetString()).ToArray();

    [Fact]
    public async Task PushNewVersionThenPullCurrentPreviousAndSkipByHash()
    {
        var client = await server.SignInAsync();
        // With no Blob-BlobId header, the push creates a new blob; its id and first snapshot are
        // kept for the second push and the snapshot pull.
        var first = await PushAsync(client, "v1.txt", Encoding.UTF8.GetBytes("prima versione"), ("Blob-Attributes-COLOR", "RED"));
        var id = first.GetProperty("blob").GetProperty("id").GetString()!;
        var firstSnapshot = first.GetProperty("blob").GetProperty("snapshotId").GetString()!;

        // Pushing with the existing id and Blob-Overwrite false must create a new snapshot rather
        // than replace the first one.
        var second = await PushAsync(client, "v2.txt", Encoding.UTF8.GetBytes("seconda versione"),
            ("Blob-BlobId", id), ("Blob-Overwrite", "false"), ("Blob-Attributes-COLOR", "BLUE"));
        Assert.True(second.GetProperty("succeeded").GetBoolean(), second.ToString());
        Assert.NotEqual(firstSnapshot, second.GetProperty("blob").GetProperty("snapshotId").GetString());

        var current = await PullAsync(client, id);
        Assert.Equal("seconda versione", await current.Content.ReadAsStringAsync());
        Assert.Equal("v2.txt", Header(current, "Blob-Name"));
        Assert.Equal("BLUE", Header(current, "Blob-Attributes-COLOR"));
        Assert.Equal("16", Header(current, "Blob-Size"));

        // The first snapshot still returns its own content, name and attribute after the second
        // version became current.
        var previous = await PullAsync(client, id, "&snapshotId=" + firstSnapshot);
        Assert.Equal("prima versione", await previous.Content.ReadAsStringAsync());
        Assert.Equal("v1.txt", Header(previous, "Blob-Name"));
        Assert.Equal("RED", Header(previous, "Blob-Attributes-COLOR"));

        // Passing the hash of the current content gives 200 with an empty body, so a caller that
        // already holds that content skips the download.
        var skipped = await PullAsync(client, id, "&hashcode=" + Header(current, "Blob-Hashcode"));
        Assert.Equal(HttpStatusCode.OK, skipped.StatusCode);
        Assert.Empty(await skipped.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await PullAsync(client, Global.NewId())).StatusCode);
        // Pushing to an id that does not exist returns status 2 instead of creating a blob under
        // that id.
        Assert.Equal(2, Status(await PushAsync(client, "x.txt", [1], ("Blob-BlobId", Global.NewId()))));
    }

    [Fact]
    public async Task RetrieveByIdAndByHierarchyPathWithSortAndPaging()
    {
        var client = await server.SignInAsync();
        // Random upper-case attribute keys keep this test's hierarchy apart from blobs that other
        // tests push on the same server.
        string cat = "C" + Global.NewId()[..8].ToUpper(), type = "T" + Global.NewId()[..8].ToUpper();
        var bookB = await NewBlobAsync(client, "b.txt", "b", ($"Blob-Attributes-{cat}", "BOOKS"));
        await NewBlobAsync(client, "a.txt", "a", ($"Blob-Attributes-{cat}", "BOOKS"));
        await NewBlobAsync(client, "c.txt", "c", ($"Blob-Attributes-{cat}", "BOOKS"));
        await NewBlobAsync(client, "novel.txt", "n", ($"Blob-Attributes-{cat}", "BOOKS"), ($"Blob-Attributes-{type}", "NOVEL"));
        await NewBlobAsync(client, "essay.txt", "e", ($"Blob-Attributes-{cat}", "BOOKS"), ($"Blob-Attributes-{type}", "ESSAY"));
        await NewBlobAsync(client, "song.txt", "s", ($"Blob-Attributes-{cat}", "MUSIC"));
        // BOOKS under another key is no CATEGORY.
        var loose = await NewBlobAsync(client, "loose.txt", "l", ($"Blob-Attributes-{type}", "BOOKS"));

        // Retrieval by id returns just that blob with its attributes and current snapshot id, and
        // no folders.
        var byId = await RetrieveAsync(client, new { blobId = bookB });
        var blob = Assert.Single(byId.GetProperty("blobs").EnumerateArray());
        Assert.Equal("BOOKS", blob.GetProperty("attributes").GetProperty(cat).GetString());
        Assert.Equal(Header(await PullAsync(client, bookB), "Blob-SnapshotId"), blob.GetProperty("snapshotId").GetString());
        Assert.Empty(byId.GetProperty("folders").EnumerateArray());

        // The hierarchy lists attribute keys separated by '/', and the path gives their values
        // level by level.
        var hierarchy = $"{cat}/{type}";
        // Under BOOKS, only a, b and c are blobs, because novel and essay also carry the type key
        // and appear as folders of the next level. The blobs were pushed as b, a, c but come back
        // in name order.
        var books = await RetrieveAsync(client, new { hierarchy, path = "BOOKS" });
        Assert.Equal(["a.txt", "b.txt", "c.txt"], Names(books));
        Assert.Equal([$"{type}=ESSAY", $"{type}=NOVEL"], Folders(books));

        // With names descending, the blobs are c, b, a and the folders NOVEL, ESSAY; skipping 1
        // and taking 1 leaves b and ESSAY. The count of 5 is the 3 blobs plus the 2 folders before
        // paging.
        var page = await RetrieveAsync(client, new { hierarchy, path = "BOOKS", sortBy = "name", sortOrder = "desc", skip = 1, take = 1 });
        Assert.Equal(["b.txt"], Names(page));
        Assert.Equal([$"{type}=ESSAY"], Folders(page));
        Assert.Equal(5, page.GetProperty("count").GetInt32());
        // Pushed as b, a, c, the blobs sorted by update time descending come back latest first: c,
        // a, b.
        Assert.Equal(["c.txt", "a.txt", "b.txt"], Names(await RetrieveAsync(client, new { hierarchy, path = "BOOKS", sortBy = "updated", sortOrder = "desc" })));

        Assert.Equal(["novel.txt"], Names(await RetrieveAsync(client, new { hierarchy, path = "BOOKS/NOVEL" })));

        // At the root, the folders are the cat values. Blobs carrying cat (bookB and song) stay in
        // those folders, while loose, which has only the type key, is listed at the root.
        var root = await RetrieveAsync(client, new { hierarchy, path = "" });
        Assert.Equal([$"{cat}=BOOKS", $"{cat}=MUSIC"], Folders(root));
        var rootIds = root.GetProperty("blobs").EnumerateArray().Select(b => b.GetProperty("id").GetString()).ToArray();
        Assert.DoesNotContain(bookB, rootIds);
        Assert.DoesNotContain("song.txt", Names(root));
        Assert.Contains(loose, rootIds);
    }

    [Fact]
    public async Task UpdateAttributesInPlaceOrOnANewSnapshot()
    {
        var client = await server.SignInAsync();
        var id = await NewBlobAsync(client, "doc.txt", "documento", ("Blob-Attributes-COLOR", "RED"));
        var first = Header(await PullAsync(client, id), "Blob-SnapshotId");

        // An update without takeSnapshot changes the attribute on the current snapshot, so the
        // snapshot id stays the same.
        Assert.Equal(0, Status(await PostAsync(client, "update-attributes", new { blobId = id, attributes = new { COLOR = "GREEN" } })));
        var pulled = await PullAsync(client, id);
        Assert.Equal(first, Header(pulled, "Blob-SnapshotId"));
        Assert.Equal("GREEN", Header(pulled, "Blob-Attributes-COLOR"));
        // The pull also exposes the blob's name as a NAME attribute.
        Assert.Equal("doc.txt", Header(pulled, "Blob-Attributes-NAME"));

        // With takeSnapshot, the new attribute goes onto a new snapshot that carries the content
        // over, while the first snapshot keeps GREEN.
        Assert.Equal(0, Status(await PostAsync(client, "update-attributes", new { blobId = id, takeSnapshot = true, attributes = new { COLOR = "BLUE" } })));
        pulled = await PullAsync(client, id);
        Assert.NotEqual(first, Header(pulled, "Blob-SnapshotId"));
        Assert.Equal("BLUE", Header(pulled, "Blob-Attributes-COLOR"));
        Assert.Equal("documento", await pulled.Content.ReadAsStringAsync());
        Assert.Equal("GREEN", Header(await PullAsync(client, id, "&snapshotId=" + first), "Blob-Attributes-COLOR"));
    }

    [Fact]
    public async Task AccentedNameAndAttributeTravelInHeadersAsUtf8()
    {
        var client = await server.SignInAsync();
        // The name is sent in a request header and the attribute as JSON, and both must come back
        // unchanged in the pulled response headers.
        var id = await NewBlobAsync(client, "città.txt", "documento");
        Assert.Equal(0, Status(await PostAsync(client, "update-attributes", new { blobId = id, attributes = new { CITY = "Forlì" } })));
        var pulled = await PullAsync(client, id);
        Assert.Equal(HttpStatusCode.OK, pulled.StatusCode);
        Assert.Equal(["città.txt", "Forlì"], new[] { "Blob-Name", "Blob-Attributes-CITY" }.Select(h => Header(pulled, h)));
    }

    [Fact]
    public async Task DeletedOrExpiredBlobsAreNotPulledUntilRestored()
    {
        var client = await server.SignInAsync();
        var id = await NewBlobAsync(client, "del.txt", "da eliminare");

        // After delete, a pull gives 404 and take-snapshot gives status 3 until restore brings
        // back the same content.
        Assert.Equal(0, Status(await PostAsync(client, "delete", new { blobId = id })));
        Assert.Equal(HttpStatusCode.NotFound, (await PullAsync(client, id)).StatusCode);
        Assert.Equal(3, Status(await PostAsync(client, "take-snapshot", new { blobId = id })));
        Assert.Equal(0, Status(await PostAsync(client, "restore", new { blobId = id })));
        Assert.Equal("da eliminare", await PullTextAsync(client, id));

        // A blob pushed already expired behaves like the deleted one: 404 on pull, and status 3
        // for locking and for a push onto its id.
        var expired = await NewBlobAsync(client, "old.txt", "scaduto", ("Blob-Expires", "20200101000000"));
        Assert.Equal(HttpStatusCode.NotFound, (await PullAsync(client, expired)).StatusCode);
        Assert.Equal(3, Status(await PostAsync(client, "acquire-lock", new { blobId = expired, lockId = "L" })));
        Assert.Equal(3, Status(await PushAsync(client, "old.txt", [1], ("Blob-BlobId", expired))));
    }

    [Fact]
    public async Task TakeSnapshotThenRevertToAnOlderOne()
    {
        var client = await server.SignInAsync();
        var id = await NewBlobAsync(client, "rev.txt", "uno");
        var first = Header(await PullAsync(client, id), "Blob-SnapshotId");
        // take-snapshot moves the blob to a new current snapshot id, and the overwriting push that
        // follows changes its content to "due".
        Assert.Equal(0, Status(await PostAsync(client, "take-snapshot", new { blobId = id })));
        var second = Header(await PullAsync(client, id), "Blob-SnapshotId");
        Assert.NotEqual(first, second);
        await PushAsync(client, "rev2.txt", Encoding.UTF8.GetBytes("due"), ("Blob-BlobId", id), ("Blob-Overwrite", "true"));
        Assert.Equal("due", await PullTextAsync(client, id));

        // Reverting to the first snapshot restores its content and name under a new snapshot id,
        // so the second snapshot is still pullable with "due". An unknown snapshot id gives status
        // 2.
        Assert.Equal(0, Status(await PostAsync(client, "revert-snapshot", new { blobId = id, snapshotId = first })));
        var current = await PullAsync(client, id);
        Assert.Equal("uno", await current.Content.ReadAsStringAsync());
        Assert.Equal("rev.txt", Header(current, "Blob-Name"));
        Assert.DoesNotContain(Header(current, "Blob-SnapshotId"), new[] { first, second });
        Assert.Equal("due", await PullTextAsync(client, id, "&snapshotId=" + second));
        Assert.Equal(2, Status(await PostAsync(client, "revert-snapshot", new { blobId = id, snapshotId = Global.NewId() })));
    }

    [Fact]
    public async Task LockRefusesOtherHoldersUntilReleasedOrLapsed()
    {
        var client = await server.SignInAsync();
        var id = await NewBlobAsync(client, "lock.txt", "bloccato");

        // K1 holds the lock with lockTimeout 0, and it is still held when K2 asks. Acquiring,
        // pushing and releasing under any other lock id gives status 4 until K1 releases.
        Assert.Equal(0, Status(await PostAsync(client, "acquire-lock", new { blobId = id, lockId = "K1", lockTimeout = 0 })));
        Assert.Equal(4, Status(await PostAsync(client, "acquire-lock", new { blobId = id, lockId = "K2", lockTimeout = 5 })));
        Assert.Equal(4, Status(await PushAsync(client, "lock.txt", [1], ("Blob-BlobId", id), ("Blob-LockId", "K2"))));
        Assert.Equal(4, Status(await PostAsync(client, "release-lock", new { blobId = id, lockId = "K2" })));
        Assert.Equal(0, Status(await PostAsync(client, "release-lock", new { blobId = id, lockId = "K1" })));
        // K2 takes the lock with lockTimeout 1, which refuses K3's update. The 1500 ms wait is
        // expected to outlast that timeout, so K3 can then acquire the lock.
        Assert.Equal(0, Status(await PostAsync(client, "acquire-lock", new { blobId = id, lockId = "K2", lockTimeout = 1 })));
        Assert.Equal(4, Status(await PostAsync(client, "update-attributes", new { blobId = id, lockId = "K3", attributes = new { A = "1" } })));

        await Task.Delay(1500);
        Assert.Equal(0, Status(await PostAsync(client, "acquire-lock", new { blobId = id, lockId = "K3", lockTimeout = 0 })));
    }

    [Fact]
    public async Task CopySnapshotOntoABlobLockedByAnotherIsRefused()
    {
        var client = await server.SignInAsync();
        var source = await NewBlobAsync(client, "src.txt", "origine");
        var destination = await NewBlobAsync(client, "dst.txt", "destinazione");
        Assert.Equal(0, Status(await PostAsync(client, "acquire-lock", new { blobId = destination, lockId = "K1", lockTimeout = 0 })));
        // Calls the storage service directly in its own DI scope. The Session tenant is set before
        // IBlobStorage is resolved, so the service works on the A000 blobs pushed over HTTP.
        using var scope = server.Factory.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<Session>().TenantId = "A000";
        var storage = scope.ServiceProvider.GetRequiredService<IBlobStorage>();
        var copy = new CopySnapshotRequest { BlobId = source, SnapshotId = Header(await PullAsync(client, source), "Blob-SnapshotId"), DestinationBlobId = destination, LockId = "K2" };

        // The destination is locked by K1, so a copy under K2 is refused and leaves its content
        // unchanged; with K1, the copy replaces it with the source content.
        Assert.Equal(FileOperationStatus.Locked, (await storage.CopySnapshotAsync(copy)).Status);
        Assert.Equal("destinazione", await PullTextAsync(client, destination));
        copy.LockId = "K1";
        Assert.True((await storage.CopySnapshotAsync(copy)).Succeeded);
        Assert.Equal("origine", await PullTextAsync(client, destination));
    }

    /// <summary>
    /// Makes a solid teal image encoded at quality 90. The canvas is disposed before Encode so that
    /// the drawing is finished.
    /// </summary>
    private static byte[] Image(int width, int height, SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
            canvas.Clear(SKColors.Teal);
        using var data = bitmap.Encode(format, 90);
        return data.ToArray();
    }

    [Fact]
    public async Task ThumbnailOfPngAndJpegIsA1024WideJpeg()
    {
        var client = await server.SignInAsync();
        // The expected height follows from scaling to 1024 wide. 1024x512 stays 512 high, and
        // 300x200 becomes 1024 * 200 / 300 = 682.67, expected as 682. Both inputs must come back
        // as JPEG.
        foreach (var (name, content, height) in new[]
        {
            ("photo.jpg", Image(1024, 512, SKEncodedImageFormat.Jpeg), 512),
            ("icon.png", Image(300, 200, SKEncodedImageFormat.Png), 682),
        })
        {
            var id = (await PushAsync(client, name, content)).GetProperty("blob").GetProperty("id").GetString();
            var response = await client.GetAsync($"{Api}get-thumbnail?blobId={id}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using var codec = SKCodec.Create(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
            Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
            Assert.Equal((1024, height), (codec.Info.Width, codec.Info.Height));
        }
        var text = await NewBlobAsync(client, "note.txt", "non un'immagine");
        // A blob that is not an image has no thumbnail, so the request gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}get-thumbnail?blobId={text}")).StatusCode);
    }

    [Fact]
    public async Task CleanRemovesOnlyThisTenantsOrphanSnapshotFolders()
    {
        var client = await server.SignInAsync();
        var id = await NewBlobAsync(client, "keep.txt", "resta");
        // Snapshot folders sit at StorageRoot/tenant/PublicBase32(snapshot id), with the content
        // in a file named content. The kept path is the live snapshot; the other two use random
        // ids that no blob knows.
        var kept = Path.Combine(ServerFixture.StorageRoot, "A000", PublicBase32.Encode(Header(await PullAsync(client, id), "Blob-SnapshotId")));
        var orphan = Path.Combine(ServerFixture.StorageRoot, "A000", PublicBase32.Encode(Global.NewId()));
        var other = Path.Combine(ServerFixture.StorageRoot, "Z999", PublicBase32.Encode(Global.NewId()));
        foreach (var folder in new[] { orphan, other })
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "content"), "orfano");
        }

        // Clean must remove at least the orphan made here under A000. It must leave the live
        // snapshot in A000, and the orphan in tenant Z999, untouched.
        var cleaned = await PostAsync(client, "clean", new { });
        Assert.Equal(0, Status(cleaned));
        Assert.True(cleaned.GetProperty("cleaned").GetInt32() >= 1);
        Assert.False(Directory.Exists(orphan));
        Assert.True(File.Exists(Path.Combine(kept, "content")));
        Assert.True(File.Exists(Path.Combine(other, "content")));
        Assert.Equal("resta", await PullTextAsync(client, id));
    }
}
