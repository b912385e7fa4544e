// Engine stand-in: the bookkeeping the real ClipForge engine keeps (projects, jobs, settings, Buffer
// connection, approvals and publication receipts), saved as
// engine-state.json under --home. Nothing here renders, transcribes or reaches outside this machine.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClipForge.Engine;

sealed class EngineState
{
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public string OutputFolder { get; set; } = "";
    public string DataDir { get; set; } = "";
    public List<Project> Projects { get; set; } = [];
    public List<Job> Jobs { get; set; } = [];
    public BufferSettings Buffer { get; set; } = new();
    public List<Approval> Approvals { get; set; } = [];
    public List<Publication> Publications { get; set; } = [];

    public static EngineState Load(string file) =>
        File.Exists(file) ? JsonSerializer.Deserialize<EngineState>(File.ReadAllText(file), Json)! : new();

    public void Save(string file)
    {
        File.WriteAllText(file + ".pending", JsonSerializer.Serialize(this, Json));
        File.Move(file + ".pending", file, true);
    }
}

sealed class Project
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Status { get; set; } = "queued";
    public string SourceType { get; set; } = "";
    public string Date { get; set; } = "";
    public string? Media { get; set; }
    public double Length { get; set; }
    public JsonObject Output { get; set; } = [];
    public Transcript Transcript { get; set; } = new();
    public List<Clip> Clips { get; set; } = [];
}

sealed class Transcript
{
    public List<TimedWord> Words { get; set; } = [];
}

sealed record TimedWord(double Start, double End, string Word);

sealed class Clip
{
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public string CaptionStyle { get; set; } = "karaoke";
    public double FocusX { get; set; } = 0.5;
    public string Hook { get; set; } = "";
    public string Description { get; set; } = "";
    public string Caption { get; set; } = "";
    public List<string> Hashtags { get; set; } = [];
    public JsonObject OutputSettings { get; set; } = [];
    public string ContentFingerprint { get; set; } = "";
}

sealed class Job
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Status { get; set; } = "queued";
    public string Error { get; set; } = "";
    public Telemetry Telemetry { get; set; } = new();
}

sealed class Telemetry
{
    public string Action { get; set; } = "Waiting to start";
    public Metrics Metrics { get; set; } = new();
    public Result? TranscriptionResult { get; set; }
    public Result? EncodingResult { get; set; }
}

sealed class Metrics
{
    public double Percent { get; set; }
}

sealed record Result(string Requested, string Actual);

sealed class BufferSettings
{
    public bool Configured { get; set; }
    public string Last4 { get; set; } = "";
    public string VerifiedAt { get; set; } = "";
    public Dictionary<string, string> ChannelMapping { get; set; } = new() { ["youtube_shorts"] = "", ["tiktok_business"] = "", ["instagram"] = "" };
}

// What a person approved for one clip: the frozen review, the clip's fingerprint at that time and, for a
// retry, the failed publication it retries.
sealed class Approval
{
    public string Id { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string ClipId { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public JsonObject Review { get; set; } = [];
    public DateTimeOffset ExpiresAt { get; set; }
    public string? PublicationId { get; set; }
}

sealed class Publication
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string ClipId { get; set; } = "";
    public string Status { get; set; } = "";
    public int Attempts { get; set; }
    public string UpdatedAt { get; set; } = "";
    public string Error { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public JsonObject Review { get; set; } = [];
}
