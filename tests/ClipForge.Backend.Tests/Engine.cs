/*
 * Test helpers that start an EngineClient on the engine executable copied beside the tests, write
 * tiny MP4 files of a chosen length, shape output options and poll the engine's job list.
 * StartAsync points process-wide environment variables at a new temporary data folder before each
 * start, which is why test parallelization is switched off for the whole assembly. ProjectAsync
 * chains the rest: it writes a video, uploads it, waits for its job to complete and returns the
 * project.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClipForge.Backend.Tests;

/// <summary>Starts EngineClient on the engine stand-in built beside the tests, with a fresh home folder.</summary>
static class Engine
{
    public static async Task<EngineClient> StartAsync(List<string>? progress = null)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("clipforge-").FullName);
        Environment.SetEnvironmentVariable("CLIPFORGE_ENGINE", Path.Combine(AppContext.BaseDirectory, "ClipForge.Engine"));
        var engine = new EngineClient();
        // The device name "cpu" is the one the health check later reports; progress lines are kept
        // only when a list was passed in.
        await engine.StartAsync("cpu", line => progress?.Add(line));
        return engine;
    }

    // A video file holding just the MP4 boxes the engine reads its length from (ftyp, moov/mvhd).
    public static string Video(double seconds, string name = "talk.mp4")
    {
        static byte[] Box(string type, byte[] payload)
        {
            // Box layout: a big-endian 32-bit size that counts the 8-byte header, then the
            // four-letter type, then the payload; the mvhd box with its 100-byte payload is
            // therefore 108 bytes long.
            var box = new byte[8 + payload.Length];
            BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
            payload.CopyTo(box, 8);
            return box;
        }
        var header = new byte[100];
        // In a version-0 mvhd payload, offset 12 holds the timescale and offset 16 the duration in
        // those units, so 25 seconds is written as 25000 at 1000 units per second; the cast drops
        // any fraction of a millisecond.
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12), 1000);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(16), (uint)(seconds * 1000));
        var path = Path.Combine(Directory.CreateTempSubdirectory("clipforge-video-").FullName, name);
        File.WriteAllBytes(path, [.. Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\0\0")), .. Box("moov", Box("mvhd", header))]);
        return path;
    }

    // The output options as MainWindow.OutputOptions builds them.
    public static object Output(string mode, double? clipLength = null, object[]? ranges = null) => new
    {
        mode,
        target_clip_duration_seconds = clipLength,
        custom_ranges = ranges,
        highlight_count = 3,
        min_duration_seconds = 12d,
        duration_seconds = 30d,
        max_duration_seconds = 60d,
        resolution = "1080",
        quality = "standard",
        burn_subtitles = true,
        caption_style = "bold",
        caption_size = "default",
        caption_position = "bottom"
    };

    public static async Task<JsonNode> WaitForJobAsync(this EngineClient engine, string projectId, params string[] statuses)
    {
        // Polls at most 100 times, 100 ms apart, so about ten seconds; First throws if the engine
        // lists no job for the project at all.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var job = (await engine.GetAsync("/api/jobs")).AsArray().First(item => item!["project_id"]!.ToString() == projectId)!;
            if (statuses.Contains(job["status"]!.ToString())) return job;
            await Task.Delay(100);
        }
        throw new TimeoutException($"The job of project {projectId} did not reach {string.Join(" or ", statuses)}.");
    }

    // Uploads a video and waits until its clips are cut; returns the project.
    public static async Task<JsonNode> ProjectAsync(this EngineClient engine, double seconds, object output)
    {
        await engine.UploadAsync(Video(seconds), output);
        // Index 0 is the new upload only while the engine holds no other project, as after a fresh
        // StartAsync.
        var pid = (await engine.GetAsync("/api/projects"))[0]!["id"]!.ToString();
        await engine.WaitForJobAsync(pid, "completed");
        return await engine.GetAsync($"/api/projects/{pid}");
    }
}
