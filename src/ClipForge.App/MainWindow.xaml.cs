/*
 * Main window for a desktop app that drives a local engine through `EngineClient` JSON calls: it
 * edits transcripts and highlight metadata, deletes clips and projects, publishes approved clips
 * to connected channels, manages license devices and configures the Buffer publishing connection.
 * The Task-returning actions raise InvalidOperationException with a message meant for the user,
 * and the async void event handlers catch exceptions and pass the message to ShowError. After a
 * change on the server, most actions call RefreshAsync or RefreshBufferSetup. The `closed` flag,
 * set when the window closes, keeps late media callbacks from touching controls.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Windows.Media.Playback;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ClipForge;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every server call and disposed in the Closed handler, so no request should start
    /// after the window closes.
    /// </summary>
    private EngineClient engine = new();
    private readonly string preferences;
    private JsonArray projects = [];
    private JsonArray jobs = [];
    private string projectSnapshot = "";
    private string jobSnapshot = "";
    private bool refreshing;
    /// <summary>
    /// Each tick runs RefreshAsync, so a refresh fires every two seconds while the timer runs.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private bool starting;
    private bool closed;
    /// <summary>
    /// Holds the JSON text of the last publishing status that LoadBufferAsync read. The Buffer
    /// handlers empty it after each settings change, before RefreshBufferSetup runs.
    /// </summary>
    private string bufferSnapshot = "";
    /// <summary>
    /// Maps each platform key ("youtube_shorts", "tiktok_business", "instagram") to its account
    /// picker. LoadBufferAsync rebuilds it and SaveChannels reads it.
    /// </summary>
    private readonly Dictionary<string, ComboBox> channelChoices = [];
    private string? mediaPath;
    private bool canProcess;

    public MainWindow()
    {
        InitializeComponent();
        Title = "ClipForge";
        UpdateVersion.Text = $"ClipForge {AppVersion} · standalone Windows edition";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "ClipForge.ico"));
        Navigation.SelectedItem = CreateNav;
        // The preference file sits in the engine's home folder. Only a "mode" value of exactly
        // "cpu" selects the second hardware option; a missing file or any other value keeps the
        // default.
        preferences = Path.Combine(engine.Home, "native-preferences.json");
        try
        {
            if (File.Exists(preferences) &&
                JsonNode.Parse(File.ReadAllText(preferences))?["mode"]?.ToString() == "cpu")
                HardwareMode.SelectedIndex = 1;
        }
        catch (Exception caught) when (caught is IOException or JsonException)
        {
            // Only unreadable or malformed files are reported here; other exception types
            // propagate out of the constructor.
            ShowError("Saved processing preference could not be read. Choose a mode in Settings.");
        }
        timer.Tick += async (_, _) => await RefreshAsync();
        Closed += (_, _) =>
        {
            // Set first so that MediaOpened or MediaFailed callbacks already queued on the
            // dispatcher find it true and leave the controls alone.
            closed = true;
            timer.Stop();
            engine.Dispose();
            var player = Player.MediaPlayer;
            // The player is detached from the element before it is paused, emptied and disposed,
            // so the element never holds a disposed player.
            Player.SetMediaPlayer(null);
            if (player is not null)
            {
                player.Pause();
                player.Source = null;
                player.Dispose();
            }
            Application.Current.Exit();
        };
        Player.SetMediaPlayer(new MediaPlayer());
        // Player events are queued onto the window's dispatcher before they touch controls.
        Player.MediaPlayer.MediaOpened += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            if (!closed) PlaybackStatus.Text = "Ready to play · native Windows media playback";
        });
        Player.MediaPlayer.MediaFailed += (_, error) => DispatcherQueue.TryEnqueue(() =>
        {
            if (!closed) ShowError($"Windows could not play this clip: {error.ErrorMessage}");
        });
    }

    private static string AppVersion =>
        typeof(MainWindow).Assembly.GetName().Version is { } version
            ? $"{version.Major}.{version.Minor}.{version.Build}" : "development";

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var scale = Root.XamlRoot.RasterizationScale;
        // The preferred size is scaled to device pixels and capped at 92% of the work area.
        // Example: scale 1.5 on a 1920×1040 area gives width min(1980, 1766) = 1766 and height
        // min(1470, 956) = 956.
        int width = Math.Min((int)(1320 * scale), (int)(area.Width * 0.92));
        int height = Math.Min((int)(980 * scale), (int)(area.Height * 0.92));
        // Centres the window in the work area; with the numbers above, x = (1920 − 1766) / 2 = 77
        // and y = (1040 − 956) / 2 = 42, offset by the area's origin.
        AppWindow.MoveAndResize(new(area.X + (area.Width - width) / 2,
            area.Y + (area.Height - height) / 2, width, height));
        await StartAsync();
    }

    /// <summary>
    /// Builds an unshown dialog with a Cancel button. Close is the default button, so pressing
    /// Enter dismisses the dialog instead of confirming the action.
    /// </summary>
    private ContentDialog Dialog(string title, object content, string action)
    {
        return new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = action,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
    }

    /// <summary>
    /// Returns true only when the user picks the action button; Cancel or any other dismissal gives
    /// false.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string description, string action) =>
        await Dialog(title, new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap },
            action).ShowAsync() == ContentDialogResult.Primary;

    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads as 1.5 in every locale. Null, missing or
    /// non-numeric nodes return the fallback.
    /// </summary>
    private static double Number(JsonNode? node, double fallback) =>
        double.TryParse(node?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture,
            out var value) ? value : fallback;

    /// <summary>
    /// Splits on commas and whitespace and drops empty pieces, e.g. "funny, intro\nrecap" gives
    /// ["funny", "intro", "recap"]. A tag with a space in it becomes two tags.
    /// </summary>
    private static string[] Tags(string value) => value.Split(
        [',', ' ', '\r', '\n', '\t'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    private async Task EditTranscriptAsync(string pid)
    {
        var project = await engine.JsonAsync(HttpMethod.Get, $"/api/projects/{pid}");
        var caption = project["caption"];
        // Editing is refused unless the project reports transcript_status "ready".
        if (project["transcript_status"]?.ToString() != "ready")
            throw new InvalidOperationException("This project has no transcript to edit yet.");
        var transcript = caption?["transcript"];
        var editor = new TextBox { Text = caption?["text"]?.ToString() ?? "",
            TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            MinHeight = 220, MaxHeight = 380, VerticalContentAlignment = VerticalAlignment.Top };
        if (await Dialog("Edit transcript", editor, "Save transcript").ShowAsync()
            != ContentDialogResult.Primary) return;
        var words = transcript?["words"] as JsonArray;
        // When the caption has word timings, the edited text is re-split into words and each word
        // inherits the timing at the same index. Extra words get position-based times: with two
        // originals, a third word gets start 2 and end 2.5. Without word timings, only plain text
        // is sent.
        object payload = words is not null
            ? new { words = editor.Text.Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)
                .Select((word, index) => new { word, position = index, original = words.ElementAtOrDefault(index) })
                .Select(value => new {
                    value.word,
                    start = Number(value.original?["start"], value.position),
                    end = Number(value.original?["end"], value.position + 0.5) }).ToArray() }
            : new { text = editor.Text };
        // The PATCH response is taken as the updated project and passed to ShowPreview.
        project = await engine.JsonAsync(HttpMethod.Patch,
            $"/api/projects/{pid}/transcript", payload);
        ShowPreview(project);
        await RefreshAsync();
        ShowMessage("Transcript saved.");
    }

    private void ShowPreview(JsonNode project)
    {
        PreviewTitle.Text = $"Previewing: {Text(project, "title")}";
        PreviewCard.Visibility = Visibility.Visible;
    }

    private async Task EditClipAsync(string pid, string cid)
    {
        var project = await engine.JsonAsync(HttpMethod.Get, $"/api/projects/{pid}");
        // Reloads the project and finds the clip by id, because the metadata is read from the
        // server and not from the list shown in the window.
        var clip = project["clips"]?.AsArray().OfType<JsonObject>()
            .FirstOrDefault(item => item["id"]?.ToString() == cid)
            ?? throw new InvalidOperationException("Clip was not found.");
        var stack = new StackPanel { Spacing = 12 };
        var title = new TextBox { Header = "Title", Text = clip["title"]?.ToString() ?? "" };
        // Length falls back to 30 when absent, and the NumberBox limits it to 8–180.
        var length = new NumberBox { Header = "Length", Value = Number(clip["duration_s"], 30),
            Minimum = 8, Maximum = 180, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var score = new NumberBox { Header = "Score", Value = Number(clip["score"], 0) * 100,
            Minimum = 0, Maximum = 100, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var tags = new TextBox { Header = "Tags", Text = string.Join(", ",
            (clip["tags"] as JsonArray)?.Select(tag => tag?.ToString()) ?? []) };
        var rationale = new TextBox { Header = "Selection rationale",
            Text = clip["rationale"]?.ToString() ?? "", TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true, MinHeight = 90 };
        var fit = new TextBox { Header = "Audience and platform fit",
            Text = clip["fit_notes"]?.ToString() ?? "", TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true, MinHeight = 90 };
        stack.Children.Add(new Grid { ColumnSpacing = 12,
            ColumnDefinitions = { new(), new ColumnDefinition { Width = new(1, GridUnitType.Star) },
                new(), new ColumnDefinition { Width = new(1, GridUnitType.Star) } },
            Children = { length, score, }, MinWidth = 520 });
        // Length keeps the default column 0; score is moved to column 1 of the four-column grid.
        Grid.SetColumn(score, 1); stack.Children.Add(title); stack.Children.Add(tags);
        stack.Children.Add(rationale); stack.Children.Add(fit);
        if (await Dialog("Edit highlight metadata", stack, "Save details").ShowAsync()
            != ContentDialogResult.Primary) return;
        // Sends every field back, so fields the user left alone are rewritten with their loaded
        // values. Tags are re-split through Tags.
        await engine.JsonAsync(HttpMethod.Patch, $"/api/projects/{pid}/clips/{cid}", new {
            title = title.Text, duration_s = length.Value, score = score.Value / 100,
            tags = Tags(tags.Text), rationale = rationale.Text, fit_notes = fit.Text });
        await RefreshAsync(); ShowMessage("Highlight metadata updated.");
    }

    private async Task DeleteClipAsync(string pid, string cid)
    {
        if (!await ConfirmAsync("Delete clip?",
            "This removes the rendered clip from this project.", "Delete clip")) return;
        await engine.SendAsync(HttpMethod.Delete, $"/api/projects/{pid}/clips/{cid}");
        // The preview card is hidden because it may show the clip that was just removed.
        PreviewCard.Visibility = Visibility.Collapsed; await RefreshAsync();
    }

    private async Task DeleteProjectAsync(string pid)
    {
        if (!await ConfirmAsync("Delete project?", "This deletes the project, its imported source, " +
            "transcript, and exports.", "Delete project")) return;
        await engine.SendAsync(HttpMethod.Delete, $"/api/projects/{pid}");
        PreviewCard.Visibility = Visibility.Collapsed; await RefreshAsync();
    }

    /// <summary>
    /// Checks the service name case-insensitively in a fixed order (youtube, then tiktok, then
    /// instagram), so a name that contains two of these maps to the first match. Any other service
    /// gives null and is left out of publishing.
    /// </summary>
    private static string? PlatformFor(string service)
    {
        if (service.Contains("youtube", StringComparison.OrdinalIgnoreCase)) return "youtube_shorts";
        if (service.Contains("tiktok", StringComparison.OrdinalIgnoreCase)) return "tiktok_business";
        return service.Contains("instagram", StringComparison.OrdinalIgnoreCase) ? "instagram" : null;
    }

    private async Task PublishClipAsync(string pid, string cid)
    {
        var project = await engine.JsonAsync(HttpMethod.Get, $"/api/projects/{pid}");
        var clip = project["clips"]?.AsArray().OfType<JsonObject>()
            .FirstOrDefault(item => item["id"]?.ToString() == cid)
            ?? throw new InvalidOperationException("This clip could not be found.");
        // Publishing is refused unless the clip carries review_approved = true.
        if (clip["review_approved"]?.GetValue<bool>() != true)
            throw new InvalidOperationException(
                "Review this clip with Human+AI before publishing.");
        // Keeps only enabled channels whose service maps to a known platform. Several services may
        // map to the same platform.
        var connected = (await engine.JsonAsync(HttpMethod.Get, "/api/publishing/status"))
            ["channels"]?.AsArray().Where(item => item?["enabled"]?.GetValue<bool>() == true)
            .Select(item => item?["service"]?.ToString() ?? "")
            .Select(service => (service, platform: PlatformFor(service)))
            .Where(item => item.platform is not null).ToArray() ?? [];
        if (connected.Length == 0)
            throw new InvalidOperationException("Connect a publishing channel in Settings first.");
        // Caption text comes from the clip's platform_metadata, or from the project when the clip
        // has none.
        var meta = clip["platform_metadata"] ?? project;
        var channels = new StackPanel { Spacing = 8 };
        var known = new[] { ("YouTube Shorts", "youtube_shorts"), ("TikTok", "tiktok_business"), ("Instagram Reels", "instagram") };
        foreach (var (label, platform) in known)
        {
            // A platform's checkbox is ticked and enabled only when at least one connected service
            // maps to it; others are shown disabled and marked not connected.
            bool enabled = connected.Any(channel => channel.platform == platform);
            channels.Children.Add(new CheckBox { Content = enabled ? label : $"{label} · not connected",
                IsChecked = enabled, IsEnabled = enabled, Tag = platform });
        }
        string Section(string key, string fallback) =>
            meta[key]?.ToString() is { Length: > 0 } value ? value
            : meta[key]?.AsArray().OfType<JsonValue>().Select(item => item.ToString()).FirstOrDefault() ?? fallback;
        var caption = new TextBox { Header = "Caption", TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true, MinHeight = 130,
            Text = Section("description", clip["title"]?.ToString() ?? "ClipForge highlight") };
        var publishLater = new CheckBox { Content = "Create a draft with the exported video attached",
            IsChecked = false };
        var dialog = Dialog("Publish clip", new ScrollViewer { MaxWidth = 560, MaxHeight = 500,
            Content = new StackPanel { Spacing = 14, Children = {
                new TextBlock { Text = "Connected platforms", Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] },
                channels, caption, publishLater } } }, "Publish");
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Each ticked platform expands to every connected service for it, so one ticked box can
        // produce several posts. Example: two enabled YouTube services plus the YouTube box gives
        // selected.Length = 2.
        var selected = channels.Children.OfType<CheckBox>().Where(box => box.IsChecked == true)
            .SelectMany(box => connected.Where(item => item.platform == box.Tag?.ToString())).ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("Choose at least one connected channel.");
        if (!await ConfirmAsync("Confirm live publishing", "This will publish a copy to " +
            $"{selected.Length} connected channel{(selected.Length == 1 ? "" : "s")} through your external publishing provider. " +
            "Use as many distinct destination channels as needed.", "Publish now")) return;
        var results = new List<string>();
        // Posts go out one at a time in selection order. If a request throws, the later channels
        // are not attempted and the summary message is not shown.
        foreach (var (service, platform) in selected)
        {
            var cloned = new
            {
                channel_service = service, platform, text = caption.Text, draft = publishLater.IsChecked == true,
                metadata = new { source_project_id = pid, clip_id = cid }
            };
            var response = await engine.JsonAsync(HttpMethod.Post,
                $"/api/projects/{pid}/clips/{cid}/publish", cloned);
            // A "scheduled" action is reported as a local draft, a non-empty buffer_post_id is
            // reported with its id, and anything else counts as published.
            results.Add(response["action"]?.ToString() == "scheduled" ? "scheduled your local draft"
                : response["buffer_post_id"]?.ToString() is { Length: > 0 } post
                    ? "created provider post " + post : "published");
        }
        ShowMessage("Clip sent to your channels: " + string.Join(", ", results) + ".");
    }

    private async Task ReviewFlaggedHighlightsAsync(string pid, JsonNode? approval)
    {
        // Does nothing unless the approval status is "needs_review". Only non-empty flag reasons
        // are listed.
        if (approval?["status"]?.ToString() != "needs_review") return;
        var flagged = approval["risk_flags"]?.AsArray().OfType<JsonValue>()
            .Select(item => item.ToString()).Where(item => item.Length > 0).ToArray() ?? [];
        var panel = new StackPanel { Spacing = 8 };
        foreach (var reason in flagged)
            panel.Children.Add(new TextBlock { Text = "· " + reason, TextWrapping = TextWrapping.Wrap });
        var response = await Dialog("Review flagged highlights", new ScrollViewer {
            Content = panel, MaxWidth = 520, MaxHeight = 400 }, "Keep reviewing").ShowAsync();
        // The primary button leads to a second confirmation, and only confirming that posts the
        // acknowledgement. Declining there returns without posting anything.
        if (response == ContentDialogResult.Primary)
        {
            if (!await ConfirmAsync("Publish anyway?", "You are confirming that you have reviewed " +
                "these automated flags. This approval is recorded with the highlight metadata.",
                "Publish anyway")) return;
            await engine.JsonAsync(HttpMethod.Post, $"/api/projects/{pid}/review/acknowledge",
                new { acknowledge = true });
        }
        else throw new OperationCanceledException();
    }

    private async Task ShowPublicationHistoryAsync(string pid, string cid)
    {
        // Sorted by the created_at text in descending order; entries without created_at sort as
        // empty strings and land last.
        var history = (await engine.JsonAsync(HttpMethod.Get,
            $"/api/projects/{pid}/clips/{cid}/publications"))["publications"]?.AsArray().OfType<JsonObject>()
            .OrderByDescending(item => item["created_at"]?.ToString() ?? "").ToArray() ?? [];
        var panel = new StackPanel { Spacing = 8 };
        foreach (var item in history)
            panel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap,
                Text = $"{item["at"]} · {item["service"]}{(item["draft"]?.GetValue<bool>() == true ? " draft" : "")} · {item["status"]}" });
        if (history.Length == 0) panel.Children.Add(new TextBlock { Text = "No publication attempts yet." });
        await Dialog("Publishing history", new ScrollViewer { Content = panel, MaxWidth = 560,
            MaxHeight = 460 }, "Close").ShowAsync();
    }

    private async void ManageDevices(object sender, RoutedEventArgs e)
    {
        try
        {
            // The key is taken from the box and cleared immediately, so it does not stay on screen
            // even if validation or the request fails.
            var key = LicenseKey.Password; LicenseKey.Password = "";
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Enter your license key to list devices.");
            var response = await engine.JsonAsync(HttpMethod.Post, "/api/settings/license/devices", new { key });
            LicenseDevices.Children.Clear();
            foreach (var item in response["devices"]?.AsArray() ?? [])
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
                var device = Text(item, "device");
                row.Children.Add(Label(device, 13, false));
                // Each row's button captures its own device name and calls
                // DeviceActionAsync("deactivate", device) for that device only.
                row.Children.Add(ActionButton("Deactivate", () => DeviceActionAsync("deactivate", device)));
                LicenseDevices.Children.Add(row);
            }
            if (LicenseDevices.Children.Count == 0) LicenseDevices.Children.Add(Label(
                "No active devices were returned.", 13, true));
        }
        catch (Exception caught) { ShowError(caught.Message); }
    }

    private async Task DeviceActionAsync(string action, string? target = null)
    {
        // Three cases: "reset" covers all slots, a null target means this installation, and any
        // other target means a listed device.
        string question = action == "reset"
            ? "Reset all online device slots? Previously issued offline licenses remain valid until expiry."
            : target is null ? "Deactivate this installation? Your projects and exports will stay on this PC."
            : "Deactivate the selected device? Offline licenses already issued remain valid until expiry.";
        if (!await ConfirmAsync(action == "reset" ? "Reset device slots?" : "Deactivate device?", question,
            action == "reset" ? "Reset slots" : "Deactivate")) return;
        // The key is read only after the user confirms and is cleared at once, as in
        // ManageDevices.
        var key = LicenseKey.Password; LicenseKey.Password = "";
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Enter your license key for this online action.");
        // The device field is null when resetting or deactivating this installation.
        await engine.JsonAsync(HttpMethod.Post, $"/api/settings/license/{action}", new { key, device = target });
        // The device list is cleared because its rows may no longer match the server's slots.
        LicenseDevices.Children.Clear(); await RefreshAsync();
        ShowMessage("Device action completed. Refresh the device list to see current slots.");
    }

    private async void DeactivateDevice(object sender, RoutedEventArgs e)
    {
        try { await DeviceActionAsync("deactivate"); } catch (Exception caught) { ShowError(caught.Message); }
    }

    private async void ResetDevices(object sender, RoutedEventArgs e)
    {
        try { await DeviceActionAsync("reset"); } catch (Exception caught) { ShowError(caught.Message); }
    }

    private async Task LoadBufferAsync()
    {
        var status = await engine.JsonAsync(HttpMethod.Get, "/api/publishing/status");
        bufferSnapshot = status.ToJsonString();
        // Only a boolean true counts as connected. The live flag picks between the live and
        // validation-mode labels.
        bool connected = (bool?)status["connected"] == true;
        BufferStatus.Text = connected
            ? (status["live"]?.GetValue<bool>() == true ? "Connected and live" : "Connected in validation mode")
            : "Not connected";
        BufferStatus.Foreground = (Brush)Application.Current.Resources[
            connected ? "ForegroundAccentBrush" : "ForegroundCautionBrush"];
        BufferChannels.Children.Clear();
        channelChoices.Clear();
        var assignments = status["publish_accounts"]?.AsArray().OfType<JsonObject>().ToLookup(item =>
            item["channel"]?.ToString() ?? "") ?? Enumerable.Empty<JsonObject>().ToLookup(_ => "");
        foreach (var (platform, label) in new[] { ("youtube_shorts", "YouTube Shorts"),
            ("tiktok_business", "TikTok"), ("instagram", "Instagram Reels") })
        {
            var choice = new ComboBox { Width = 325, PlaceholderText = "Choose a channel…" };
            // The first entry is a plain string with no Tag. SaveChannels turns that choice into
            // an empty account id.
            choice.Items.Add("Dry run · no upload");
            // Lists the accounts whose "product" matches the platform key (ignoring case), sorted
            // by name; accounts without an id are skipped.
            foreach (var account in status["channels"]?.AsArray().OfType<JsonObject>()
                .Where(item => string.Equals(item["product"]?.ToString(), platform,
                    StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item["name"]?.ToString(), StringComparer.CurrentCultureIgnoreCase)
                ?? Enumerable.Empty<JsonObject>())
            {
                string id = account["id"]?.ToString() ?? "";
                if (id.Length == 0) continue;
                choice.Items.Add(new ComboBoxItem { Tag = id,
                    Content = $"{account["name"]} · {account["service"]}" });
            }
            // Preselects the saved account for this platform when one of the listed items carries
            // that id.
            if (assignments[platform].FirstOrDefault()?["account_id"]?.ToString() is { Length: > 0 } selected)
                foreach (var item in choice.Items.OfType<ComboBoxItem>())
                    if (item.Tag?.ToString() == selected) { choice.SelectedItem = item; break; }
            // When no saved account matched, the selection falls back to index 0, the dry-run
            // entry.
            choice.SelectedIndex = choice.SelectedIndex < 0 ? 0 : choice.SelectedIndex;
            channelChoices[platform] = choice;
            BufferChannels.Children.Add(new Grid { ColumnSpacing = 12,
                ColumnDefinitions = { new(), new ColumnDefinition { Width = new(1, GridUnitType.Star) } },
                Children = { Label(label, 13, false), choice } });
            Grid.SetColumn(choice, 1);
        }
    }

    private async void SaveBuffer(object sender, RoutedEventArgs e)
    {
        try
        {
            var key = BufferKey.Password;
            BufferKey.Password = "";
            // The box is emptied before this check, so a key that is too short has to be entered
            // again.
            if (key.Length < 16) throw new InvalidOperationException("Enter a Buffer key of at least 16 characters.");
            await engine.JsonAsync(HttpMethod.Put, "/api/settings/buffer", new { key });
            bufferSnapshot = ""; await RefreshBufferSetup(); ShowMessage("Buffer connection verified and encrypted locally.");
        }
        catch (Exception caught) { ShowError(caught.Message); }
    }

    private async void TestBuffer(object sender, RoutedEventArgs e)
    {
        try
        {
            // The empty object gives the POST an empty JSON body.
            await engine.JsonAsync(HttpMethod.Post, "/api/settings/buffer/test", new { }); bufferSnapshot = "";
            await RefreshBufferSetup(); ShowMessage("Buffer connection verified.");
        }
        catch (Exception caught) { ShowError(caught.Message); }
    }

    private async void DisconnectBuffer(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!await ConfirmAsync("Disconnect Buffer?", "Delete the encrypted Buffer key from this computer?", "Disconnect")) return;
            await engine.SendAsync(HttpMethod.Delete, "/api/settings/buffer");
            bufferSnapshot = ""; await RefreshBufferSetup(); ShowMessage("Buffer disconnected.");
        }
        catch (Exception caught) { ShowError(caught.Message); }
    }

    private async void SaveChannels(object sender, RoutedEventArgs e)
    {
        try
        {
            // Sends one entry per platform; "" means dry run or nothing selected. Example:
            // {"youtube_shorts": "abc", "tiktok_business": "", "instagram": ""}.
            var accounts = channelChoices.ToDictionary(pair => pair.Key,
                pair => (pair.Value.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "");
            await engine.JsonAsync(HttpMethod.Put, "/api/settings/buffer/channels", accounts);
            bufferSnapshot = ""; await RefreshBufferSetup(); ShowMessage("Publishing channels saved.");
        }
        catch (Exception caught) { ShowError(caught.Message); }
    }
}
