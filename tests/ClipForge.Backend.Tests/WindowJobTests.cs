/*
 * Drives the steps the main window takes, through EngineClient with the same request bodies:
 * editing transcripts and clips, opening previews, choosing folders and exporting, deleting,
 * storing the buffer key and channel mapping, approving and publishing clips, and reading
 * diagnostics. Each test starts its own engine and mostly works on a 25-second project made by
 * ProjectAsync. Publishing needs a strict order: a key must be stored, ApproveAsync must succeed
 * with the clip's current fingerprint, and PublishAsync then sends back the approval's id and
 * nonce.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace ClipForge.Backend.Tests;

// The window's jobs through EngineClient, with the request bodies that MainWindow builds.
public class WindowJobTests
{
    /// <summary>
    /// Its last four characters are what the settings report back, and the word inside it is
    /// searched for to prove the full key is never returned.
    /// </summary>
    private const string BufferKey = "buffer-key-secret-wxyz";

    /// <summary>
    /// The caption and hashtags come back in the review joined as the caption, a blank line and the
    /// tags each with one leading hash, so "clips" gains one and "#talk" keeps its own.
    /// </summary>
    private static Task<JsonNode> ApproveAsync(EngineClient engine, string pid, string fingerprint) =>
        engine.JsonAsync(HttpMethod.Post, $"/api/projects/{pid}/approvals", new
        {
            fingerprint,
            channels = new[] { "youtube_shorts" },
            channel_ids = new Dictionary<string, string> { ["youtube_shorts"] = "yt-northlight" },
            caption = "The one line that matters",
            hashtags = new[] { "clips", "#talk" },
            youtube_title = "Clip 1",
            youtube_privacy = "private",
            youtube_made_for_kids = false,
            youtube_notify_subscribers = true,
            schedule_mode = "immediate",
            scheduled_at = (string?)null
        });

    /// <summary>
    /// Only the approval's id and nonce are sent; a second publish with the same pair is refused.
    /// </summary>
    private static Task<JsonNode> PublishAsync(EngineClient engine, string pid, JsonNode approval) =>
        engine.JsonAsync(HttpMethod.Post, $"/api/projects/{pid}/publish", new
        {
            approval_id = approval["approval_id"]!.ToString(),
            approval_nonce = approval["approval_nonce"]!.ToString()
        });

    private static async Task<JsonArray> PublicationsAsync(EngineClient engine, string pid) =>
        (await engine.GetAsync($"/api/projects/{pid}/publications")).AsArray();

    [Fact]
    public async Task TranscriptSavesInTimeOrderOnly()
    {
        using var engine = await Engine.StartAsync();
        var pid = (await engine.ProjectAsync(25, Engine.Output("highlights")))["id"]!.ToString();
        var words = new List<object> { new { start = 0.0, end = 0.4, word = "Hello" }, new { start = 0.5, end = 0.9, word = "there" } };
        await engine.JsonAsync(HttpMethod.Put, $"/api/projects/{pid}/transcript", new { words });
        var saved = (await engine.GetAsync($"/api/projects/{pid}"))["transcript"]!["words"]!.AsArray();
        Assert.Equal(["Hello", "there"], saved.Select(word => word!["word"]!.ToString()));
        Assert.Equal(0.5, saved[1]!["start"]!.GetValue<double>());
        // This word starts at 0.2, before the previous word's 0.5, so the whole list is refused.
        words.Add(new { start = 0.2, end = 0.3, word = "early" });
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            engine.JsonAsync(HttpMethod.Put, $"/api/projects/{pid}/transcript", new { words }));
    }

    [Fact]
    public async Task ClipEditIsStoredWithANewFingerprintWithinTheAllowedLength()
    {
        using var engine = await Engine.StartAsync();
        // A 400-second video keeps the 0–200 span inside the footage, so its refusal can only come
        // from the clip's length.
        var project = await engine.ProjectAsync(400, Engine.Output("highlights"));
        var (pid, clip) = (project["id"]!.ToString(), project["clips"]![0]!);
        var cid = clip["id"]!.ToString();
        // The edit uses camelCase names while the stored clip is read with snake_case ones, so the
        // check below also covers that mapping.
        object Edit(double start, double end) => new
        {
            title = "Opening", start, end, captionStyle = "clean", focusX = 0.3, hook = "Wait for it",
            description = "The talk's opening", caption = "Watch to the end", hashtags = new[] { "talk" }
        };
        await engine.JsonAsync(HttpMethod.Put, $"/api/projects/{pid}/clips/{cid}", Edit(2, 8));
        var stored = (await engine.GetAsync($"/api/projects/{pid}"))["clips"]![0]!;
        Assert.Equal(("Opening", 2d, 8d, "clean", 0.3), (stored["title"]!.ToString(), stored["start"]!.GetValue<double>(),
            stored["end"]!.GetValue<double>(), stored["caption_style"]!.ToString(), stored["focus_x"]!.GetValue<double>()));
        // Changing the clip must change its content fingerprint.
        Assert.NotEqual(clip["content_fingerprint"]!.ToString(), stored["content_fingerprint"]!.ToString());
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            engine.JsonAsync(HttpMethod.Put, $"/api/projects/{pid}/clips/{cid}", Edit(0, 200)));
    }

    [Fact]
    public async Task PreviewStreamsToAPlayerOnlyAfterItIsOpened()
    {
        using var engine = await Engine.StartAsync();
        var url = (await engine.ProjectAsync(25, Engine.Output("highlights")))["clips"]![0]!["url"]!.ToString();
        // A separate client with only the base address, as an outside player would use; before the
        // preview is opened it gets 401.
        using var player = new HttpClient { BaseAddress = new Uri(engine.BaseAddress) };
        Assert.Equal(HttpStatusCode.Unauthorized, (await player.GetAsync($"/api/clips/{url}/preview")).StatusCode);
        var opened = await engine.HttpClient.SendAsync(new HttpRequestMessage(HttpMethod.Post, $"/api/clips/{url}/preview"));
        Assert.True(opened.IsSuccessStatusCode);
        // Bytes 4 to 7 inclusive are four bytes; in the file Video writes they are the first box's
        // type, so the clip is expected to start with the uploaded bytes.
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/clips/{url}/preview") { Headers = { Range = new RangeHeaderValue(4, 7) } };
        var partial = await player.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal("ftyp", Encoding.ASCII.GetString(await partial.Content.ReadAsByteArrayAsync()));
    }

    [Fact]
    public async Task VideosGoToTheDataFolderAndExportsToTheOutputFolder()
    {
        using var engine = await Engine.StartAsync();
        var data = Directory.CreateTempSubdirectory("clipforge-data-").FullName;
        var output = Directory.CreateTempSubdirectory("clipforge-exports-").FullName;
        await engine.JsonAsync(HttpMethod.Put, "/api/settings/general", new { data_dir = data });
        await engine.JsonAsync(HttpMethod.Put, "/api/output", new { path = output });
        Assert.Equal(output, (await engine.GetAsync("/api/settings/general"))["output_folder"]!.ToString());
        var url = (await engine.ProjectAsync(25, Engine.Output("highlights")))["clips"]![0]!["url"]!.ToString();
        // Exactly one file, the uploaded video, lands in the new data folder.
        Assert.Single(Directory.GetFiles(data));
        var exported = (await engine.JsonAsync(HttpMethod.Post, $"/api/clips/{url}/export", new { }))["path"]!.ToString();
        // The expected name joins the project title and "Clip 1" with " - ".
        Assert.Equal(Path.Combine(output, "talk.mp4 - Clip 1.mp4"), exported);
        Assert.True(File.Exists(exported));
        // A folder that does not exist is refused as the output path.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            engine.JsonAsync(HttpMethod.Put, "/api/output", new { path = Path.Combine(output, "missing") }));
    }

    [Fact]
    public async Task DeletingAClipAndAProjectRemovesThem()
    {
        using var engine = await Engine.StartAsync();
        var project = await engine.ProjectAsync(25, Engine.Output("full_video", clipLength: 10));
        var pid = project["id"]!.ToString();
        // Removing the first of the three 10-second cuts leaves two.
        await engine.SendAsync(HttpMethod.Delete, $"/api/projects/{pid}/clips/{project["clips"]![0]!["id"]}");
        Assert.Equal(2, (await engine.GetAsync($"/api/projects/{pid}"))["clips"]!.AsArray().Count);
        await engine.SendAsync(HttpMethod.Delete, $"/api/projects/{pid}");
        Assert.Empty((await engine.GetAsync("/api/projects")).AsArray());
        // Deleting the project also removes its job from the job list.
        Assert.Empty((await engine.GetAsync("/api/jobs")).AsArray());
    }

    [Fact]
    public async Task BufferKeyShowsTheAccountsChannelsAndKeepsTheMapping()
    {
        using var engine = await Engine.StartAsync();
        // A key this short is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            engine.JsonAsync(HttpMethod.Put, "/api/settings/buffer", new { key = "too-short" }));
        await engine.JsonAsync(HttpMethod.Put, "/api/settings/buffer", new { key = BufferKey });
        var accounts = new Dictionary<string, string> { ["youtube_shorts"] = "yt-northlight", ["tiktok_business"] = "", ["instagram"] = "ig-northlight" };
        // An empty string leaves a platform without a channel, and that empty value is stored as
        // given.
        await engine.JsonAsync(HttpMethod.Put, "/api/settings/buffer/channels", accounts);
        (accounts["youtube_shorts"], accounts["tiktok_business"]) = ("", "yt-northlight");
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.JsonAsync(HttpMethod.Put, "/api/settings/buffer/channels", accounts));
        var buffer = await engine.GetAsync("/api/settings/buffer");
        Assert.Equal("wxyz", buffer["last4"]!.ToString());
        Assert.DoesNotContain("secret", buffer.ToJsonString());
        // Channels are gathered from every organization of the identity reported for the key.
        var channels = buffer["identity"]!["organizations"]!.AsArray().SelectMany(organization => organization!["channels"]!.AsArray());
        // A channel id absent from every mapping sent still appears in the identity.
        Assert.Contains("tt-northlight", channels.Select(channel => channel!["id"]!.ToString()));
        Assert.Equal(("yt-northlight", "", "ig-northlight"), (buffer["channel_mapping"]!["youtube_shorts"]!.ToString(),
            buffer["channel_mapping"]!["tiktok_business"]!.ToString(), buffer["channel_mapping"]!["instagram"]!.ToString()));
    }

    [Fact]
    public async Task ApprovedClipPublishesAsADryRunOnce()
    {
        using var engine = await Engine.StartAsync();
        var project = await engine.ProjectAsync(25, Engine.Output("highlights"));
        var (pid, clip) = (project["id"]!.ToString(), project["clips"]![0]!);
        // Approval fails while no buffer key is stored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ApproveAsync(engine, pid, clip["content_fingerprint"]!.ToString()));
        await engine.JsonAsync(HttpMethod.Put, "/api/settings/buffer", new { key = BufferKey });
        var approval = await ApproveAsync(engine, pid, clip["content_fingerprint"]!.ToString());
        var review = approval["review"]!;
        // A live value of false matches the dry_run status that publishing returns.
        Assert.False(review["live"]!.GetValue<bool>());
        Assert.Equal("The one line that matters\n\n#clips #talk", review["caption"]!.ToString());
        Assert.Contains("Northlight Shorts", review["channel_labels"]!["youtube_shorts"]!.ToString());
        var result = await PublishAsync(engine, pid, approval);
        Assert.Equal("dry_run", result["status"]!.ToString());
        // The same approval cannot publish twice, and only one receipt exists, with one attempt.
        await Assert.ThrowsAsync<InvalidOperationException>(() => PublishAsync(engine, pid, approval));
        var receipt = Assert.Single(await PublicationsAsync(engine, pid))!;
        Assert.Equal((result["publication_id"]!.ToString(), clip["id"]!.ToString(), "dry_run", 1),
            (receipt["id"]!.ToString(), receipt["clip_id"]!.ToString(), receipt["status"]!.ToString(), receipt["attempts"]!.GetValue<int>()));
    }

    [Fact]
    public async Task PublicationThatFailedCanBeApprovedAgain()
    {
        using var engine = await Engine.StartAsync();
        var project = await engine.ProjectAsync(25, Engine.Output("highlights"));
        var pid = project["id"]!.ToString();
        await engine.JsonAsync(HttpMethod.Put, "/api/settings/buffer", new { key = BufferKey });
        var approval = await ApproveAsync(engine, pid, project["clips"]![0]!["content_fingerprint"]!.ToString());
        // Removing the key after approval makes the publish fail and records the publication as
        // failed.
        await engine.SendAsync(HttpMethod.Delete, "/api/settings/buffer");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => PublishAsync(engine, pid, approval));
        Assert.Contains("no longer connected", error.Message);
        var failed = Assert.Single(await PublicationsAsync(engine, pid))!;
        Assert.Equal("failed", failed["status"]!.ToString());
        await engine.JsonAsync(HttpMethod.Put, "/api/settings/buffer", new { key = BufferKey });
        // With the key back, a failed publication can be approved again, and the review matches
        // the first one exactly.
        var again = await engine.JsonAsync(HttpMethod.Post, $"/api/projects/{pid}/publications/{failed["id"]}/retry-approval", new { });
        Assert.Equal(approval["review"]!.ToJsonString(), again["review"]!.ToJsonString());
        Assert.Equal("dry_run", (await PublishAsync(engine, pid, again))["status"]!.ToString());
        var receipt = Assert.Single(await PublicationsAsync(engine, pid))!;
        // The retry updates the same receipt, so there is still one, now on its second attempt.
        Assert.Equal(("dry_run", 2), (receipt["status"]!.ToString(), receipt["attempts"]!.GetValue<int>()));
        // Once the publication is no longer failed, a further retry-approval is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            engine.JsonAsync(HttpMethod.Post, $"/api/projects/{pid}/publications/{failed["id"]}/retry-approval", new { }));
    }

    [Fact]
    public async Task DiagnosticsCarryCountsButNoKeysOrProjectData()
    {
        using var engine = await Engine.StartAsync();
        await engine.ProjectAsync(25, Engine.Output("highlights"));
        await engine.JsonAsync(HttpMethod.Put, "/api/settings/buffer", new { key = BufferKey });
        // Read as raw text so the title and the key's word can be searched for anywhere in the
        // body.
        var text = await engine.StringAsync(HttpMethod.Get, "/api/settings/diagnostics");
        // One project is counted, though neither its file name nor the key's word appears.
        Assert.Equal(1, JsonNode.Parse(text)!["projects"]!.GetValue<int>());
        Assert.DoesNotContain("talk.mp4", text);
        Assert.DoesNotContain("secret", text);
    }
}
