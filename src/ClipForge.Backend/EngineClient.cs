/*
 * Launches the local engine executable as a child process and then acts as its HTTP client.
 * StartAsync picks a free loopback port and a random bearer token and passes both to the engine on
 * its command line. It then points a fresh HttpClient at that port with the token as the default
 * Authorization header, and polls api/health until it succeeds, handing the child's stdout lines
 * to the progress callback on the way. Every request helper goes through ReadAsync, which turns a
 * failed response into an InvalidOperationException. Requests sent before StartAsync has succeeded
 * have no base address to go to.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClipForge.Backend;

/// <summary>Starts the local engine process and talks to it over authenticated HTTP on 127.0.0.1.</summary>
public sealed class EngineClient : IDisposable
{
    private Process? process;

    /// <summary>
    /// Passed to the engine as --home, so the engine keeps its state under this folder.
    /// </summary>
    public string Home => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipForge");
    public HttpClient HttpClient { get; private set; } = new();
    public string BaseAddress => HttpClient.BaseAddress?.ToString() ?? "";
    public bool Connected { get; private set; }

    public async Task StartAsync(string mode, Action<string> progress)
    {
        // An empty CLIPFORGE_ENGINE counts as unset, so the bundled engine path is used.
        var path = Environment.GetEnvironmentVariable("CLIPFORGE_ENGINE") is { Length: > 0 } configured
            ? configured : Path.Combine(AppContext.BaseDirectory, "engine", "ClipForge.Engine.exe");
        if (!File.Exists(path)) throw new InvalidOperationException($"The local engine was not found at {path}.");
        Directory.CreateDirectory(Home);
        // Port 0 makes the OS choose a free loopback port. The listener is stopped again straight
        // away so that the engine can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // 32 random bytes give a 64-character hex token, which is also sent with every request
        // below.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var start = new ProcessStartInfo(path)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in new[] { "--port", port.ToString(), "--token", token, "--mode", mode, "--home", Home })
            start.ArgumentList.Add(argument);
        // An HttpClient's BaseAddress cannot be changed once it has sent a request, so a new
        // client replaces the old one on each start.
        HttpClient.Dispose();
        HttpClient = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var lines = new ConcurrentQueue<string>();
        var last = "";
        process = new Process { StartInfo = start };
        // Empty lines are dropped. Each remaining stdout line is queued for progress and also kept
        // in last, so a startup failure can report it.
        DataReceivedEventHandler collect = (_, line) =>
        {
            if (line.Data is not { Length: > 0 } text) return;
            last = text;
            lines.Enqueue(text);
        };
        process.OutputDataReceived += collect;
        // Stderr lines only update last and are never passed to progress.
        process.ErrorDataReceived += (_, line) => { if (line.Data is { Length: > 0 } text) last = text; };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The same one-minute limit also cancels a health request that is still pending when the
        // time runs out.
        var deadline = DateTime.UtcNow.AddMinutes(1);
        using var giveUp = new CancellationTokenSource(deadline - DateTime.UtcNow);
        while (true)
        {
            while (lines.TryDequeue(out var line)) progress(line);
            if (process.HasExited)
            {
                // With redirected output, WaitForExit() without a timeout also waits for the
                // output handlers to finish, so last holds the child's final line.
                process.WaitForExit();
                throw new InvalidOperationException($"The local engine stopped while starting: {last}");
            }
            if (DateTime.UtcNow > deadline)
            {
                Dispose();
                throw new InvalidOperationException("The local engine did not answer within a minute.");
            }
            try
            {
                // While the engine is still binding its port, the request fails with
                // HttpRequestException. Those failures and cancellations are swallowed so that
                // polling goes on.
                using var health = await HttpClient.GetAsync("api/health", giveUp.Token);
                if (health.IsSuccessStatusCode) break;
            }
            catch (HttpRequestException) { }
            catch (OperationCanceledException) { }
            // Polls every 200 ms, which is at most about 300 attempts within the minute.
            await Task.Delay(200);
        }
        // After this, stdout lines are no longer queued. Lines that arrived before the handler was
        // removed are still flushed below.
        process.OutputDataReceived -= collect;
        while (lines.TryDequeue(out var line)) progress(line);
        Connected = true;
    }

    public async Task<JsonNode> GetAsync(string path) => await JsonAsync(HttpMethod.Get, path);

    /// <summary>
    /// The body is serialized with default options, so property names are sent exactly as declared
    /// on the object.
    /// </summary>
    public async Task<JsonNode> JsonAsync(HttpMethod method, string path, object? body = null) =>
        JsonNode.Parse(await ReadAsync(method, path, body is null ? null
            : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")))!;

    public async Task SendAsync(HttpMethod method, string path, HttpContent? content = null) =>
        await ReadAsync(method, path, content);

    public Task<string> StringAsync(HttpMethod method, string path) => ReadAsync(method, path, null);

    public async Task UploadAsync(string path, object output)
    {
        await using var file = File.OpenRead(path);
        using var form = new MultipartFormDataContent
        {
            { new StreamContent(file), "file", Path.GetFileName(path) },
            { new StringContent(JsonSerializer.Serialize(output), Encoding.UTF8, "application/json"), "output" }
        };
        await ReadAsync(HttpMethod.Post, "/api/projects", form);
    }

    /// <summary>
    /// A failed response uses the JSON detail field as the error message when there is one. For
    /// example, a 404 with {"detail":"No such project."} throws that text. A body that is not JSON
    /// falls back to the status text, such as "The local engine answered 404 Not Found."
    /// </summary>
    private async Task<string> ReadAsync(HttpMethod method, string path, HttpContent? content)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        using var response = await HttpClient.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode) return text;
        string? detail = null;
        try { detail = JsonNode.Parse(text)?["detail"]?.ToString(); }
        catch (JsonException) { }
        throw new InvalidOperationException(detail ?? $"The local engine answered {(int)response.StatusCode} {response.ReasonPhrase}.");
    }

    public void Dispose()
    {
        // Connected is cleared first, so it reads false even if the kill below fails.
        Connected = false;
        try
        {
            // Kill throws InvalidOperationException if the process exits between the check and the
            // call; that case is ignored. The whole tree is killed so that no child of the engine
            // is left running.
            if (process is { HasExited: false }) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
        process?.Dispose();
        process = null;
        HttpClient.Dispose();
    }
}
