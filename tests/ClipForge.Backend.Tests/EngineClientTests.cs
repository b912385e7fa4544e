/*
 * Tests of the EngineClient life cycle against a real engine process: starting and reporting
 * health, ending the process on Dispose, failing with a clear message when the executable is
 * missing or never answers, and passing the engine's refusals on as InvalidOperationException. The
 * last two tests drive an upload and a YouTube job through their states.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace ClipForge.Backend.Tests;

public class EngineClientTests
{
    [Fact]
    public async Task StartConnectsToTheEngineAndDisposeEndsIt()
    {
        var progress = new List<string>();
        var engine = await Engine.StartAsync(progress);
        Assert.True(engine.Connected);
        // At least one progress line must arrive while the engine starts.
        Assert.NotEmpty(progress);
        Assert.Equal("cpu", (await engine.GetAsync("/api/health"))["transcription"]!["device"]!.ToString());
        Assert.True(Directory.Exists(engine.Home));
        var address = engine.BaseAddress;
        engine.Dispose();
        // A second Dispose must not throw.
        engine.Dispose();
        Assert.False(engine.Connected);
        using var client = new HttpClient();
        // Only a refused connection, seen as HttpRequestException, ends the loop; answers for
        // about five seconds fail the test.
        for (var attempt = 0; ; attempt++)
        {
            try { await client.GetAsync(address + "api/health"); }
            catch (HttpRequestException) { break; }
            Assert.True(attempt < 50, "The engine still answers after Dispose.");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task MissingEngineThrowsNamingItsPath()
    {
        var missing = Path.Combine(Path.GetTempPath(), "no-such-engine", "ClipForge.Engine.exe");
        Environment.SetEnvironmentVariable("CLIPFORGE_ENGINE", missing);
        using var engine = new EngineClient();
        // The process never starts, so the device argument plays no part; the message must contain
        // the full path.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartAsync("cuda", _ => { }));
        Assert.Contains(missing, error.Message);
        Assert.False(engine.Connected);
    }

    [Fact]
    public async Task SilentEngineIsGivenUpAfterAMinuteAndEnded()
    {
        // An engine that takes the health request's connection but never answers it.
        var folder = Directory.CreateTempSubdirectory("clipforge-silent-").FullName;
        var started = Path.Combine(folder, "started");
        var script = Path.Combine(folder, "engine");
        // The script records its own process id and its second argument, which the test reads as
        // the port; writing a temporary file and renaming it keeps the test from reading half a
        // line, and exec keeps that process id for the sleep.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$$ $2\" > '{started}.tmp'\nmv '{started}.tmp' '{started}'\nexec sleep 300\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("CLIPFORGE_ENGINE", script);
        using var engine = new EngineClient();
        // Not awaited yet, so the test can open the port while the start is still waiting for an
        // answer.
        var start = engine.StartAsync("cpu", _ => { });
        while (!File.Exists(started)) await Task.Delay(50);
        var fields = File.ReadAllText(started).Split(' ');
        // The listener is started but never accepts, so the client can connect yet never gets a
        // reply.
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(fields[1]));
        listener.Start();
        try
        {
            // This await lasts about a minute, the wait the message names.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => start);
            Assert.Equal("The local engine did not answer within a minute.", error.Message);
            Assert.False(engine.Connected);
            for (var attempt = 0; ; attempt++)
            {
                // GetProcessById throws ArgumentException once no process has that id, which shows
                // the client ended the script.
                try { Process.GetProcessById(int.Parse(fields[0])); }
                catch (ArgumentException) { break; }
                Assert.True(attempt < 50, "The silent engine still runs.");
                await Task.Delay(100);
            }
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task EngineRefusalReachesTheCallerAsItsDetail()
    {
        using var engine = await Engine.StartAsync();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            engine.JsonAsync(HttpMethod.Post, "/api/settings/license/activate", new { key = "CF-1234-5678" }));
        // The whole message is checked word for word, so any change to how refusals are worded
        // breaks this test.
        Assert.Equal("The licence service refused this request: licences cannot be checked on this machine.", error.Message);
        Assert.False((await engine.GetAsync("/api/settings/license"))["can_process"]!.GetValue<bool>());
    }

    [Fact]
    public async Task UploadBecomesAProjectCutByItsOutputSettings()
    {
        using var engine = await Engine.StartAsync();
        // A 25-second video cut into 10-second pieces gives 0–10, 10–20 and a shorter 20–25.
        var project = await engine.ProjectAsync(25, Engine.Output("full_video", clipLength: 10));
        Assert.Equal("talk.mp4", project["title"]!.ToString());
        var clips = project["clips"]!.AsArray();
        Assert.Equal([(0d, 10d), (10d, 20d), (20d, 25d)],
            clips.Select(clip => (clip!["start"]!.GetValue<double>(), clip["end"]!.GetValue<double>())));
        Assert.All(clips, clip => Assert.Equal("bold", clip!["caption_style"]!.ToString()));
        Assert.Equal("full_video", clips[0]!["output_settings"]!["mode"]!.ToString());
    }

    [Fact]
    public async Task YouTubeJobFailsSayingWhyThenRetryAndCancelMoveIt()
    {
        using var engine = await Engine.StartAsync();
        // A link that is not YouTube is refused when the request is made.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.JsonAsync(HttpMethod.Post, "/api/projects/youtube",
            new { url = "https://vimeo.com/1", output = Engine.Output("highlights") }));
        var project = await engine.JsonAsync(HttpMethod.Post, "/api/projects/youtube",
            new { url = "https://youtu.be/dQw4w9WgXcQ", output = Engine.Output("highlights") });
        var pid = project["id"]!.ToString();
        // Waiting for either end state lets the next assertion report a completed job instead of
        // timing out.
        var job = await engine.WaitForJobAsync(pid, "failed", "completed");
        Assert.Equal("failed", job["status"]!.ToString());
        Assert.Contains("YouTube", job["error"]!.ToString());
        var id = job["id"]!.ToString();
        // A failed job cannot be cancelled; after retry puts it back in the queue, cancel is
        // accepted and the job ends as cancelled.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.JsonAsync(HttpMethod.Post, $"/api/jobs/{id}/cancel", new { }));
        Assert.Equal("queued", (await engine.JsonAsync(HttpMethod.Post, $"/api/jobs/{id}/retry", new { }))["status"]!.ToString());
        Assert.Equal("cancel_requested", (await engine.JsonAsync(HttpMethod.Post, $"/api/jobs/{id}/cancel", new { }))["status"]!.ToString());
        await engine.WaitForJobAsync(pid, "cancelled");
    }
}
