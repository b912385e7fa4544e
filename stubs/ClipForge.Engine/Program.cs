// ClipForge engine stand-in. The real engine renders video, transcribes speech and talks to Buffer and to
// the licence service; none of that can be had here. This program answers the same local HTTP API from
// its own bookkeeping: clips are cut from the source video's length, nothing is rendered, transcribed or
// sent anywhere, and every licence request is refused. It listens on 127.0.0.1 only.
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClipForge.Engine;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = long.MaxValue);
var port = builder.Configuration["port"] ?? throw new ArgumentException("--port is required");
var token = builder.Configuration["token"] ?? throw new ArgumentException("--token is required");
var mode = builder.Configuration["mode"] == "cpu" ? "cpu" : "cuda";
var home = Path.GetFullPath(builder.Configuration["home"] ?? throw new ArgumentException("--home is required"));
Console.WriteLine($"ClipForge engine stand-in · {mode} mode · state in {home}");
Directory.CreateDirectory(home);
var stateFile = Path.Combine(home, "engine-state.json");
var state = EngineState.Load(stateFile);
if (state.DataDir == "") state.DataDir = Path.Combine(home, "Media");
if (state.OutputFolder == "") state.OutputFolder = Path.Combine(home, "Exports");
Directory.CreateDirectory(state.DataDir);
Directory.CreateDirectory(state.OutputFolder);
var account = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "buffer-account.json")))!;
var services = new Dictionary<string, string> { ["youtube_shorts"] = "youtube", ["tiktok_business"] = "tiktok", ["instagram"] = "instagram" };
var gate = new object();
var previews = new HashSet<string>();

var app = builder.Build();
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    var parts = path.Split('/');
    bool openPreview;
    lock (gate) openPreview = HttpMethods.IsGet(context.Request.Method) && parts is ["", "api", "clips", var url, "preview"] && previews.Contains(url);
    if (path.StartsWith("/api/") && !openPreview && context.Request.Headers.Authorization != $"Bearer {token}")
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(new { detail = "This request does not carry the engine's token." });
        return;
    }
    await next();
});

static IResult Fail(int status, string detail) => Results.Json(new { detail }, statusCode: status);
// Serialised at once, under the caller's lock, so that the job worker cannot change state while it is written.
static IResult Json(object value) => Results.Json(JsonSerializer.SerializeToNode(value, EngineState.Json));
static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));
static object Answer(Project p) => new { p.Id, p.Title, p.Status, p.SourceType, p.Date, p.Transcript, p.Clips };
void Save() => state.Save(stateFile);
Project? Find(string pid) => state.Projects.FirstOrDefault(p => p.Id == pid);
(Project?, Clip?) ClipAt(string url) =>
    state.Projects.SelectMany(p => p.Clips.Select(c => ((Project?)p, (Clip?)c))).FirstOrDefault(pair => pair.Item2!.Url == url);
object General() => new
{
    output_folder = state.OutputFolder,
    data_dir = state.DataDir,
    storage_free_bytes = new DriveInfo(state.DataDir).AvailableFreeSpace
};
IResult Queue(string title, string sourceType, string? media, JsonObject output)
{
    var project = new Project
    {
        Id = NewId(), Title = title, SourceType = sourceType, Media = media, Output = output,
        Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
    };
    lock (gate)
    {
        state.Projects.Insert(0, project);
        state.Jobs.Insert(0, new Job { Id = NewId(), ProjectId = project.Id, Title = title });
        Save();
        return Json(Answer(project));
    }
}

app.MapGet("/api/health", () => new
{
    transcription = new
    {
        device = mode,
        compute_type = (mode == "cuda" ? "float16" : "int8") + " requested · engine stand-in: nothing is transcribed"
    },
    video_encoding = new
    {
        encoder = "Engine stand-in: clips play the source video, nothing is encoded",
        policy = mode == "cuda" ? "GPU encoding requested" : "CPU encoding requested"
    }
});

app.MapGet("/api/settings/license", () => new
{
    can_process = false,
    state = "unlicensed",
    plan = "none",
    message = "No licence can be had here: the licence service stand-in refuses every request."
});
app.MapPost("/api/settings/license/{action}", (string action, JsonObject body) =>
{
    if (action is not ("activate" or "trial" or "offline-response" or "devices" or "deactivate" or "reset"))
        return Fail(404, "No such licence action.");
    var field = action == "offline-response" ? "response" : "key";
    if (string.IsNullOrWhiteSpace(body[field]?.ToString()))
        return Fail(400, action == "offline-response" ? "The offline licence response is empty." : "Enter a licence key.");
    return Fail(403, "The licence service refused this request: licences cannot be checked on this machine.");
});

app.MapGet("/api/settings/general", () => { lock (gate) return Json(General()); });
app.MapPut("/api/settings/general", (JsonObject body) =>
{
    var folder = body["data_dir"]?.ToString();
    if (string.IsNullOrWhiteSpace(folder)) return Fail(400, "Choose a data folder.");
    try { folder = Directory.CreateDirectory(Path.GetFullPath(folder)).FullName; }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
    {
        return Fail(400, $"The data folder cannot be used: {error.Message}");
    }
    lock (gate)
    {
        state.DataDir = folder;
        Save();
        return Json(General());
    }
});
app.MapPut("/api/output", (JsonObject body) =>
{
    var folder = body["path"]?.ToString();
    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return Fail(400, "The output folder does not exist.");
    lock (gate)
    {
        state.OutputFolder = Path.GetFullPath(folder);
        Save();
        return Json(General());
    }
});

app.MapPost("/api/projects", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form.Files["file"] is not { } file || JsonNode.Parse(form["output"].ToString()) is not JsonObject output)
        return Fail(400, "Send the video as the part file and its options as the part output.");
    string media;
    lock (gate) media = Path.Combine(state.DataDir, NewId() + Path.GetExtension(file.FileName));
    await using (var target = File.Create(media)) await file.CopyToAsync(target);
    return Queue(Path.GetFileName(file.FileName), "upload", media, output);
});
app.MapPost("/api/projects/youtube", (JsonObject body) =>
{
    var link = body["url"]?.ToString() ?? "";
    if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") ||
        !(uri.Host is "youtube.com" or "youtu.be" || uri.Host.EndsWith(".youtube.com")))
        return Fail(400, "Paste a youtube.com or youtu.be link.");
    return Queue(link, "youtube", null, body["output"] as JsonObject ?? []);
});
app.MapGet("/api/projects", () => { lock (gate) return Json(state.Projects.Select(Answer)); });
app.MapGet("/api/projects/{pid}", (string pid) =>
{
    lock (gate) return Find(pid) is { } project ? Json(Answer(project)) : Fail(404, "No such project.");
});
app.MapDelete("/api/projects/{pid}", (string pid) =>
{
    lock (gate)
    {
        if (Find(pid) is not { } project) return Fail(404, "No such project.");
        if (project.Media is not null) File.Delete(project.Media);
        state.Projects.Remove(project);
        state.Jobs.RemoveAll(job => job.ProjectId == pid);
        state.Approvals.RemoveAll(approval => approval.ProjectId == pid);
        state.Publications.RemoveAll(publication => publication.ProjectId == pid);
        Save();
        return Results.NoContent();
    }
});

app.MapGet("/api/jobs", () => { lock (gate) return Json(state.Jobs); });
app.MapPost("/api/jobs/{id}/{action}", (string id, string action) =>
{
    lock (gate)
    {
        if (state.Jobs.FirstOrDefault(job => job.Id == id) is not { } job) return Fail(404, "No such job.");
        if (action == "cancel" && job.Status is "queued" or "running") job.Status = "cancel_requested";
        else if (action == "retry" && job.Status is "failed" or "cancelled")
        {
            job.Status = Find(job.ProjectId)!.Status = "queued";
            job.Error = "";
            job.Telemetry = new();
        }
        else if (action is "cancel" or "retry") return Fail(409, $"A {job.Status} job cannot be {(action == "cancel" ? "cancelled" : "retried")}.");
        else return Fail(404, "No such job action.");
        Save();
        return Json(job);
    }
});

app.MapPut("/api/projects/{pid}/transcript", (string pid, JsonObject body) =>
{
    var words = new List<TimedWord>();
    foreach (var item in body["words"] as JsonArray ?? [])
    {
        if (Number(item?["start"]) is not { } start || Number(item?["end"]) is not { } end || end <= start ||
            start < (words.Count == 0 ? 0 : words[^1].End))
            return Fail(400, "Each word needs a start before its end, and the words must be in time order.");
        words.Add(new(start, end, item?["word"]?.ToString() ?? ""));
    }
    if (words.Count == 0) return Fail(400, "A transcript needs at least one word.");
    lock (gate)
    {
        if (Find(pid) is not { } project) return Fail(404, "No such project.");
        project.Transcript.Words = words;
        Save();
        return Json(Answer(project));
    }
});
app.MapPut("/api/projects/{pid}/clips/{cid}", (string pid, string cid, JsonObject body) =>
{
    lock (gate)
    {
        if (Find(pid) is not { } project || project.Clips.FirstOrDefault(c => c.Id == cid) is not { } clip) return Fail(404, "No such clip.");
        var limit = clip.OutputSettings["mode"]?.ToString() == "full_video" ? 3600 : 180;
        var title = body["title"]?.ToString().Trim() ?? "";
        if (title == "" || Number(body["start"]) is not { } start || Number(body["end"]) is not { } end ||
            start < 0 || end <= start || end > project.Length || end - start > limit)
            return Fail(400, $"A clip needs a title, and a start and end within the {project.Length:0.#} s video, at most {limit} s apart.");
        (clip.Title, clip.Start, clip.End) = (title, start, end);
        clip.CaptionStyle = body["captionStyle"]?.ToString() ?? clip.CaptionStyle;
        clip.FocusX = Number(body["focusX"]) ?? clip.FocusX;
        clip.Hook = body["hook"]?.ToString() ?? "";
        clip.Description = body["description"]?.ToString() ?? "";
        clip.Caption = body["caption"]?.ToString() ?? "";
        clip.Hashtags = body["hashtags"]?.AsArray().Select(tag => tag?.ToString() ?? "").ToList() ?? [];
        Fingerprinted(project, clip);
        Save();
        return Json(clip);
    }
});
app.MapDelete("/api/projects/{pid}/clips/{cid}", (string pid, string cid) =>
{
    lock (gate)
    {
        if (Find(pid) is not { } project || project.Clips.RemoveAll(c => c.Id == cid) == 0) return Fail(404, "No such clip.");
        Save();
        return Results.NoContent();
    }
});

app.MapPost("/api/clips/{url}/preview", (string url) =>
{
    lock (gate)
    {
        if (ClipAt(url) is not ({ }, { })) return Fail(404, "No such clip.");
        previews.Add(url);
        return Json(new { url });
    }
});
app.MapGet("/api/clips/{url}/preview", (string url) =>
{
    lock (gate)
    {
        if (ClipAt(url) is not ({ Media: { } media }, { })) return Fail(404, "No such clip.");
        return Results.File(media, new FileExtensionContentTypeProvider().TryGetContentType(media, out var type) ? type : "video/mp4",
            enableRangeProcessing: true);
    }
});
app.MapPost("/api/clips/{url}/export", (string url) =>
{
    lock (gate)
    {
        if (ClipAt(url) is not ({ Media: { } media } project, { } clip)) return Fail(404, "No such clip.");
        var name = string.Concat($"{project.Title} - {clip.Title}.mp4".Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var path = Path.Combine(state.OutputFolder, name);
        File.Copy(media, path, true);
        return Json(new { path });
    }
});

app.MapGet("/api/settings/buffer", () => { lock (gate) return Json(BufferAnswer()); });
app.MapPut("/api/settings/buffer", (JsonObject body) =>
{
    var key = body["key"]?.ToString() ?? "";
    if (key.Length < 16) return Fail(400, "A Buffer key has at least 16 characters.");
    lock (gate)
    {
        state.Buffer.Configured = true;
        state.Buffer.Last4 = key[^4..];
        return Verified();
    }
});
app.MapPost("/api/settings/buffer/test", () =>
{
    lock (gate) return state.Buffer.Configured ? Verified() : Fail(400, "No Buffer key is stored.");
});
app.MapDelete("/api/settings/buffer", () =>
{
    lock (gate)
    {
        state.Buffer = new();
        Save();
        return Results.NoContent();
    }
});
app.MapPut("/api/settings/buffer/channels", (JsonObject body) =>
{
    lock (gate)
    {
        var mapping = services.Keys.ToDictionary(platform => platform, platform => body[platform]?.ToString() ?? "");
        foreach (var (platform, service) in services)
            if (mapping[platform] != "" && Channels().All(channel => channel["id"]?.ToString() != mapping[platform] || channel["service"]?.ToString() != service))
                return Fail(400, $"{mapping[platform]} is not a {service} channel of the Buffer account.");
        state.Buffer.ChannelMapping = mapping;
        Save();
        return Json(BufferAnswer());
    }
});

app.MapGet("/api/projects/{pid}/publications", (string pid) =>
{
    lock (gate)
        return Find(pid) is null ? Fail(404, "No such project.") : Json(state.Publications.Where(p => p.ProjectId == pid)
            .Select(p => new { p.Id, p.ClipId, p.Status, p.Attempts, p.UpdatedAt, p.Error }));
});
app.MapPost("/api/projects/{pid}/approvals", (string pid, JsonObject body) =>
{
    lock (gate)
    {
        if (Find(pid) is not { } project) return Fail(404, "No such project.");
        if (!state.Buffer.Configured) return Fail(400, "Connect Buffer in Settings first.");
        var fingerprint = body["fingerprint"]?.ToString();
        if (project.Clips.FirstOrDefault(c => c.ContentFingerprint == fingerprint) is not { } clip)
            return Fail(400, "This clip has changed or is gone; compose the submission again.");
        var platforms = body["channels"]?.AsArray().Select(platform => platform?.ToString() ?? "").ToList() ?? [];
        if (platforms.Count == 0) return Fail(400, "Choose a channel.");
        JsonObject labels = [], ids = [];
        foreach (var platform in platforms)
        {
            var id = body["channel_ids"]?[platform]?.ToString();
            if (!services.TryGetValue(platform, out var service) || Connected(id) is not { } channel || channel["service"]?.ToString() != service)
                return Fail(400, $"The channel for {platform} is not a connected {service ?? platform} channel of the Buffer account.");
            labels[platform] = $"{channel.Parent?.Parent?["name"]} · {channel["name"]} · {service}";
            ids[platform] = id;
        }
        var hashtags = string.Join(" ", body["hashtags"]?.AsArray().Select(tag => tag?.ToString().TrimStart('#') ?? "")
            .Where(tag => tag != "").Select(tag => "#" + tag) ?? []);
        var caption = string.Join("\n\n", new[] { body["caption"]?.ToString() ?? "", hashtags }.Where(part => part != ""));
        if (caption.Length > 2200) return Fail(400, $"The caption and hashtags take {caption.Length} characters; at most 2,200 fit.");
        var schedule = body["schedule_mode"]?.ToString() ?? "immediate";
        if (schedule is not ("immediate" or "queue" or "custom")) return Fail(400, "Choose how to schedule the post.");
        string? at = null;
        if (schedule == "custom")
        {
            if (!DateTimeOffset.TryParse(body["scheduled_at"]?.ToString(), CultureInfo.InvariantCulture, out var time) || time <= DateTimeOffset.UtcNow)
                return Fail(400, "Choose a custom time that is still ahead.");
            at = time.ToUniversalTime().ToString("O");
        }
        return Approve(pid, clip.Id, clip.ContentFingerprint, new JsonObject
        {
            ["platforms"] = new JsonArray([.. platforms.Select(platform => JsonValue.Create(platform))]),
            ["live"] = false,
            ["channel_labels"] = labels,
            ["channels"] = ids,
            ["schedule_mode"] = schedule,
            ["schedule_at"] = at,
            ["caption"] = caption,
            ["title"] = body["youtube_title"]?.ToString(),
            ["privacy"] = body["youtube_privacy"]?.ToString(),
            ["made_for_kids"] = body["youtube_made_for_kids"]?.GetValue<bool>(),
            ["notify_subscribers"] = body["youtube_notify_subscribers"]?.GetValue<bool>()
        }, null);
    }
});
app.MapPost("/api/projects/{pid}/publish", (string pid, JsonObject body) =>
{
    lock (gate)
    {
        var approval = state.Approvals.FirstOrDefault(a => a.Id == body["approval_id"]?.ToString() && a.ProjectId == pid);
        if (approval is null || approval.ExpiresAt < DateTimeOffset.UtcNow || approval.Nonce != body["approval_nonce"]?.ToString())
            return Fail(409, "This approval is unknown, already used, expired or does not match. Review the submission again.");
        state.Approvals.Remove(approval);
        var publication = state.Publications.FirstOrDefault(p => p.Id == approval.PublicationId);
        if (publication is null)
        {
            publication = new Publication { Id = NewId(), ProjectId = pid, ClipId = approval.ClipId, Fingerprint = approval.Fingerprint, Review = approval.Review };
            state.Publications.Add(publication);
        }
        var error = Find(pid)!.Clips.All(c => c.ContentFingerprint != approval.Fingerprint)
            ? "The clip changed after it was approved; nothing was published."
            : approval.Review["channels"]!.AsObject().Any(pair => Connected(pair.Value?.ToString()) is null)
                ? "The approved channel is no longer connected in Buffer; nothing was published." : "";
        publication.Status = error == "" ? "dry_run" : "failed";
        publication.Error = error;
        publication.Attempts++;
        publication.UpdatedAt = DateTimeOffset.UtcNow.ToString("O");
        Save();
        return error == "" ? Json(new { status = "dry_run", publication_id = publication.Id }) : Fail(409, error);
    }
});
app.MapPost("/api/projects/{pid}/publications/{id}/retry-approval", (string pid, string id) =>
{
    lock (gate)
    {
        if (state.Publications.FirstOrDefault(p => p.Id == id && p.ProjectId == pid) is not { } publication) return Fail(404, "No such publication.");
        if (publication.Status != "failed") return Fail(409, "Only a failed publication can be approved again.");
        return Approve(pid, publication.ClipId, publication.Fingerprint, publication.Review, publication.Id);
    }
});

app.MapGet("/api/settings/diagnostics", () =>
{
    lock (gate)
        return Results.Text(JsonSerializer.Serialize(new
        {
            engine = "ClipForge engine stand-in",
            version = typeof(EngineState).Assembly.GetName().Version?.ToString(),
            runtime = Environment.Version.ToString(),
            os = RuntimeInformation.OSDescription,
            mode,
            projects = state.Projects.Count,
            clips = state.Projects.Sum(p => p.Clips.Count),
            jobs = state.Jobs.Count,
            publications = state.Publications.Count,
            buffer_configured = state.Buffer.Configured,
            storage_free_bytes = new DriveInfo(state.DataDir).AvailableFreeSpace
        }, new JsonSerializerOptions { WriteIndented = true }), "application/json");
});

// The Buffer account's channels; none while no key is stored.
IEnumerable<JsonNode> Channels() => state.Buffer.Configured
    ? account["organizations"]!.AsArray().SelectMany(organization => organization!["channels"]!.AsArray()).OfType<JsonNode>() : [];
JsonNode? Connected(string? id) => Channels().FirstOrDefault(channel => channel["id"]?.ToString() == id &&
    channel["isDisconnected"]?.GetValue<bool>() != true && channel["isLocked"]?.GetValue<bool>() != true);
object BufferAnswer() => new
{
    configured = state.Buffer.Configured,
    last4 = state.Buffer.Last4,
    verified_at = state.Buffer.VerifiedAt,
    media_readiness = new { live_enabled = false, message = "Engine stand-in: publishing is a dry run, nothing is sent to Buffer" },
    identity = state.Buffer.Configured ? new { organizations = account["organizations"] } : null,
    channel_mapping = state.Buffer.ChannelMapping
};
IResult Verified()
{
    state.Buffer.VerifiedAt = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm");
    Save();
    return Json(BufferAnswer());
}
IResult Approve(string pid, string clipId, string fingerprint, JsonObject review, string? publicationId)
{
    var approval = new Approval
    {
        Id = NewId(), Nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), ProjectId = pid, ClipId = clipId,
        Fingerprint = fingerprint, Review = review, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15), PublicationId = publicationId
    };
    state.Approvals.RemoveAll(a => a.ExpiresAt < DateTimeOffset.UtcNow);
    state.Approvals.Add(approval);
    Save();
    return Json(new { approval_id = approval.Id, approval_nonce = approval.Nonce, expires_at = approval.ExpiresAt.ToString("O"), review });
}

_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(250);
        lock (gate)
        {
            if (Step()) Save();
        }
    }
});

app.Urls.Add($"http://127.0.0.1:{port}");
await app.StartAsync();
Console.WriteLine($"Listening on 127.0.0.1:{port}");
await app.WaitForShutdownAsync();

// Moves the jobs on by one tick: a cancel takes effect, the running job advances, the next queued job starts.
bool Step()
{
    var changed = false;
    foreach (var job in state.Jobs.Where(job => job.Status == "cancel_requested"))
    {
        job.Status = Find(job.ProjectId)!.Status = "cancelled";
        job.Telemetry.Action = "Cancelled";
        changed = true;
    }
    var running = state.Jobs.FirstOrDefault(job => job.Status == "running")
        ?? state.Jobs.LastOrDefault(job => job.Status == "queued");
    if (running is null) return changed;
    var project = Find(running.ProjectId)!;
    running.Status = project.Status = "running";
    running.Telemetry.Metrics.Percent += 10;
    running.Telemetry.Action = "Finding clips";
    if (running.Telemetry.Metrics.Percent < 100) return true;
    try
    {
        if (project.Media is null) throw new InvalidOperationException("Downloading from YouTube is not available in the engine stand-in.");
        project.Length = MovieLength(project.Media)
            ?? throw new InvalidOperationException("The video has no MP4/MOV movie header (mvhd box), so its length is unknown.");
        project.Clips = Ranges(project.Output, project.Length).Select((range, index) => Fingerprinted(project, new Clip
        {
            Id = NewId(), Title = $"Clip {index + 1}", Start = range.Start, End = range.End,
            CaptionStyle = project.Output["caption_style"]?.ToString() ?? "karaoke", OutputSettings = project.Output.DeepClone().AsObject()
        })).ToList();
        running.Status = project.Status = "completed";
        running.Telemetry.Action = $"{project.Clips.Count} clips ready";
        running.Telemetry.TranscriptionResult = new(mode, "none · engine stand-in");
        running.Telemetry.EncodingResult = new(mode == "cuda" ? "gpu" : "cpu", "none · source video kept");
    }
    catch (Exception error) when (error is InvalidOperationException or IOException)
    {
        running.Status = project.Status = "failed";
        running.Error = error.Message;
        running.Telemetry.Action = "Failed";
    }
    return true;
}

static double? Number(JsonNode? node) => node is JsonValue value && value.TryGetValue(out double number) ? number : null;

static Clip Fingerprinted(Project project, Clip clip)
{
    clip.Url = $"{project.Id}-{clip.Id}";
    var content = JsonSerializer.Serialize(new
    {
        project.Id, project.Media, clip.Url, clip.Title, clip.Start, clip.End, clip.CaptionStyle, clip.FocusX,
        clip.Hook, clip.Description, clip.Caption, clip.Hashtags, clip.OutputSettings
    });
    clip.ContentFingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)));
    return clip;
}

// The clip ranges that the output settings ask for over a video of the given length, in seconds.
static IEnumerable<(double Start, double End)> Ranges(JsonObject output, double length)
{
    var ranges = new List<(double, double)>();
    switch (output["mode"]?.ToString())
    {
        case "full_video":
            var step = Number(output["target_clip_duration_seconds"]) ?? 60;
            if (step < 1) throw new InvalidOperationException("Clips must be at least one second long.");
            for (var start = 0.0; start < length; start += step) ranges.Add((start, Math.Min(start + step, length)));
            break;
        case "custom":
            foreach (var range in output["custom_ranges"]?.AsArray() ?? [])
            {
                double start = Number(range?["start"]) ?? 0, end = Number(range?["end"]) ?? 0;
                if (end > length)
                    throw new InvalidOperationException($"Custom clip {ranges.Count + 1} ends at {end:0.#} s, past the end of the {length:0.#} s video.");
                ranges.Add((start, end));
            }
            break;
        default:
            var count = (int)(Number(output["highlight_count"]) ?? 3);
            var duration = Number(output["duration_seconds"]) ?? 30;
            for (var index = 0; index < count; index++)
            {
                var start = length * index / count;
                ranges.Add((start, Math.Min(start + duration, length)));
            }
            break;
    }
    return ranges;
}

// The video's length from the MP4/MOV movie header box (moov/mvhd), or null when it has none.
static double? MovieLength(string path)
{
    using var stream = File.OpenRead(path);
    if (Box(stream, stream.Length, "moov") is not { } moovEnd || Box(stream, moovEnd, "mvhd") is null) return null;
    Span<byte> header = stackalloc byte[32];
    stream.ReadExactly(header[..4]);
    var wide = header[0] == 1;
    stream.ReadExactly(header[..(wide ? 28 : 16)]);
    var timescale = BinaryPrimitives.ReadUInt32BigEndian(header[(wide ? 16 : 8)..]);
    double duration = wide ? BinaryPrimitives.ReadUInt64BigEndian(header[20..]) : BinaryPrimitives.ReadUInt32BigEndian(header[12..]);
    return timescale == 0 ? null : duration / timescale;
}

// Walks the boxes from the stream's position up to end; on the named box, leaves the stream at its payload
// and returns where the box ends.
static long? Box(Stream stream, long end, string type)
{
    Span<byte> header = stackalloc byte[16];
    while (stream.Position + 8 <= end)
    {
        var start = stream.Position;
        stream.ReadExactly(header[..8]);
        long size = BinaryPrimitives.ReadUInt32BigEndian(header);
        if (size == 1)
        {
            stream.ReadExactly(header[8..]);
            size = (long)BinaryPrimitives.ReadUInt64BigEndian(header[8..]);
        }
        else if (size == 0) size = end - start;
        if (size < 8 || start + size > end) return null;
        if (Encoding.ASCII.GetString(header[4..8]) == type) return start + size;
        stream.Position = start + size;
    }
    return null;
}
