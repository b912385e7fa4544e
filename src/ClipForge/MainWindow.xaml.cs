/*
 * Drives the main window of a desktop client for a local clip-making engine: it starts and
 * restarts an engine process, polls it over HTTP for health, license, settings, projects and jobs,
 * and rebuilds the Create, Projects and Settings views from the returned JSON. StartAsync replaces
 * the engine client, then calls RefreshAsync and starts the polling timer. RefreshAsync keeps the
 * latest projects and jobs arrays in fields that RenderProjects and RenderJobs read. Serialized
 * snapshots of those arrays mean the card lists are only rebuilt when the data changes. Every
 * button made through ActionButton reports failures through the shared Notice bar instead of
 * throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ClipForge;

public sealed partial class MainWindow : Window
{
    private void Navigate(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // SelectionChanged can fire before the named page elements are assigned, so it returns
        // until they exist.
        if (CreatePage is null) return;
        var page = (args.SelectedItem as NavigationViewItem)?.Tag?.ToString();
        CreatePage.Visibility = page == "create" ? Visibility.Visible : Visibility.Collapsed;
        ProjectsPage.Visibility = page == "projects" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
        // Preview playback lives on the Projects page, so leaving that page pauses it.
        if (page != "projects") Player.MediaPlayer?.Pause();
    }

    private void CreateScrollerSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCreateLayout(e.NewSize.Width);
    private void UpdateCreateLayout(double availableWidth)
    {
        // Ignores zero or negative widths and calls made before the grid elements exist.
        if (CreatePage is null || StudioGrid is null || StudioCard is null || availableWidth <= 0) return;
        // Caps content at 1200 with a 4-unit margin. For example, 1300 gives 1200 and a
        // side-by-side 3:2 layout, while 800 gives 796, which is under 900, so the studio card
        // moves below in row 1 and the second column collapses to zero width.
        var contentWidth = Math.Min(1200, Math.Max(0, availableWidth - 4));
        CreatePage.Width = contentWidth;
        var stacked = contentWidth < 900;
        StudioFirstColumn.Width = new GridLength(stacked ? 1 : 3, GridUnitType.Star);
        StudioSecondColumn.Width = stacked ? new GridLength(0) : new GridLength(2, GridUnitType.Star);
        StudioGrid.ColumnSpacing = stacked ? 0 : 20;
        StudioGrid.RowSpacing = stacked ? 20 : 0;
        Grid.SetColumn(StudioCard, stacked ? 0 : 1);
        Grid.SetRow(StudioCard, stacked ? 1 : 0);
        // Custom range rows follow the same 520 threshold that AddCustomRangeRow applies when it
        // creates a row.
        if (CustomRanges is not null)
            foreach (var row in CustomRanges.Children.OfType<StackPanel>())
                row.Orientation = contentWidth < 520 ? Orientation.Vertical : Orientation.Horizontal;
    }

    private void ShowError(string message)
    {
        Notice.Title = "ClipForge needs your attention";
        Notice.Message = message;
        Notice.Severity = InfoBarSeverity.Warning;
        Notice.IsOpen = true;
    }

    private void ShowMessage(string message)
    {
        Notice.Title = "";
        Notice.Message = message;
        Notice.Severity = InfoBarSeverity.Informational;
        Notice.IsOpen = true;
    }

    private async Task StartAsync()
    {
        // The starting flag blocks overlapping restarts, and the closed flag prevents a restart
        // after the window has shut.
        if (starting || closed) return;
        starting = true;
        RestartButton.IsEnabled = false;
        GoButton.IsEnabled = false;
        // Polling stops while the engine is swapped, so RefreshAsync never talks to a disposed
        // client.
        timer.Stop();
        // Selection index 1 chooses CPU, and every other index, including no selection, chooses
        // CUDA.
        var mode = HardwareMode.SelectedIndex == 1 ? "cpu" : "cuda";
        try
        {
            engine.Dispose();
            engine = new EngineClient();
            Connection.Text = "Starting local engine…";
            await engine.StartAsync(mode, message =>
            {
                Connection.Text = "Preparing engine…";
                EngineDetail.Text = message;
            });
            // The window may have closed while startup was awaited, so the freshly started engine
            // is disposed rather than left running.
            if (closed)
            {
                engine.Dispose();
                return;
            }
            // The mode is written to a side file and then moved over the preferences file with
            // overwrite, so the file is replaced in one step rather than being left half-written.
            var stage = preferences + ".pending";
            await File.WriteAllTextAsync(
                stage,
                JsonSerializer.Serialize(new { mode }));
            File.Move(stage, preferences, true);
            Connection.Text = "● LOCAL ENGINE CONNECTED";
            Connection.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 81, 214, 161));
            EngineDetail.Text = $"Engine supervised · authenticated local connection · version {AppVersion}";
            Notice.IsOpen = false;
            // Clearing both snapshots forces the next refresh to rebuild both lists even if the
            // data is unchanged.
            projectSnapshot = ""; jobSnapshot = "";
            await RefreshAsync();
            timer.Start();
        }
        catch (Exception exception)
        {
            Connection.Text = "● ENGINE STOPPED";
            // On failure the timer stays stopped and the Go button stays disabled until a later
            // successful start.
            ShowError(exception.Message);
        }
        finally
        {
            // Only the restart button is re-enabled here; the Go button is set by RefreshAsync
            // from the license's can_process flag.
            starting = false;
            RestartButton.IsEnabled = true;
        }
    }

    private async void RestartEngine(object sender, RoutedEventArgs e)
    {
        // Restarting replaces the engine, so any job that is queued, running or awaiting
        // cancellation blocks it.
        if (jobs.Any(job => Text(job, "status") is "queued" or "running" or "cancel_requested"))
        {
            ShowError("Finish or cancel the active project before changing processing mode.");
            return;
        }
        await StartAsync();
    }
    /// <summary>
    /// Returns an em dash when the node or key is missing, so callers can format results without
    /// null checks.
    /// </summary>
    private static string Text(JsonNode? value, string key) => value?[key]?.ToString() ?? "—";

    private async Task RefreshAsync()
    {
        // The refreshing flag keeps timer ticks and button-triggered refreshes from running at the
        // same time.
        if (refreshing || closed || !engine.Connected) return;
        refreshing = true;
        try
        {
            var health = await engine.GetAsync("/api/health");
            var license = await engine.GetAsync("/api/settings/license");
            var general = await engine.GetAsync("/api/settings/general");
            // AsArray throws if the engine returns something other than an array, and that error
            // takes the disconnect path below.
            projects = (await engine.GetAsync("/api/projects")).AsArray();
            jobs = (await engine.GetAsync("/api/jobs")).AsArray();
            canProcess = license["can_process"]?.GetValue<bool>() ?? false;
            GoButton.IsEnabled = canProcess;
            LicenseStatus.Text = $"{Text(license, "message")}\n{Text(license, "state")} · {Text(license, "plan")}";
            if (!canProcess)
                ShowMessage("Activate ClipForge or start your trial in Settings to create clips.");
            TranscriptionStatus.Text = Text(health["transcription"], "device").ToUpperInvariant() +
                $" · Whisper tiny\n{Text(health["transcription"], "compute_type")}";
            EncoderStatus.Text = $"{Text(health["video_encoding"], "encoder")}\n{Text(health["video_encoding"], "policy")}";
            OutputFolder.Text = Text(general, "output_folder");
            // Integer division by 2^30 turns bytes into whole GiB, so 5,368,709,120 bytes shows as
            // 5 and anything below 1 GiB shows as 0. A missing value interpolates as an empty
            // string.
            StorageStatus.Text = $"{(general["storage_free_bytes"]?.GetValue<long>() / 1073741824L)} GB free";
            if (SettingsPage.Visibility == Visibility.Visible) await RefreshBufferSetup();
            var newProjects = projects.ToJsonString();
            var newJobs = jobs.ToJsonString();
            // Projects are rebuilt when either array changes because project cards show job
            // telemetry. jobSnapshot is only updated in the second block, so that block still
            // compares against the old value.
            if (newProjects != projectSnapshot || newJobs != jobSnapshot)
            {
                projectSnapshot = newProjects;
                RenderProjects();
            }
            if (newJobs != jobSnapshot)
            {
                jobSnapshot = newJobs;
                RenderJobs();
            }
        }
        catch (Exception exception)
        {
            // Any failed call stops polling and disables processing, and the user must restart the
            // engine to resume.
            timer.Stop();
            GoButton.IsEnabled = false;
            Connection.Text = "● DISCONNECTED";
            ShowError(exception.Message + " Displayed results may be stale. Restart the engine in Settings.");
        }
        finally { refreshing = false; }
    }

    /// <summary>
    /// Muted labels use a grey-blue colour for secondary text, and all other labels are white.
    /// </summary>
    private static TextBlock Label(string text, double size = 14, bool muted = false) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(muted ? ColorHelper.FromArgb(255, 154, 166, 190) : Microsoft.UI.Colors.White)
    };
    /// <summary>
    /// Wraps content in the application-wide Card style, which must exist in the application
    /// resources or this lookup throws.
    /// </summary>
    private Border Card(UIElement content) => new()
    {
        Child = content,
        Style = (Style)Application.Current.Resources["Card"]
    };
    private Button ActionButton(string caption, Func<Task> action)
    {
        var button = new Button { Content = caption };
        // Disabling the button while its action runs prevents double submission, and any exception
        // appears in the notice bar rather than escaping the async handler.
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await action(); }
            catch (Exception exception) { ShowError(exception.Message); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }
    /// <summary>
    /// Each stage shows "pending" until the engine reports a result, and otherwise shows the
    /// requested device against the one actually used.
    /// </summary>
    private static string ComputeSummary(JsonNode? telemetry)
    {
        var transcription = telemetry?["transcription_result"];
        var encoding = telemetry?["encoding_result"];
        return $"Transcription: {(transcription is null ? "pending" : $"requested {Text(transcription, "requested")} → actual {Text(transcription, "actual")}")}\n" +
               $"Tracking / filtering: CPU\n" +
               $"Export: {(encoding is null ? "pending" : $"requested {Text(encoding, "requested")} → actual {Text(encoding, "actual")}")}";
    }

    private void RenderJobs()
    {
        // The active list is rebuilt from scratch on every job change, using the same three active
        // statuses that RestartEngine checks.
        ActiveJobs.Children.Clear();
        var active = jobs.Where(job => Text(job, "status") is "queued" or "running" or "cancel_requested").ToList();
        foreach (var job in active)
        {
            var id = Text(job, "id");
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(Label(Text(job, "title"), 20));
            panel.Children.Add(Label($"{Text(job?["telemetry"], "action")} · {Text(job, "status")}"));
            // A missing percent leaves the bar indeterminate, while a known value such as 42.5
            // fills it to 42.5 of 100.
            var value = job?["telemetry"]?["metrics"]?["percent"]?.GetValue<double>();
            panel.Children.Add(new ProgressBar { IsIndeterminate = !value.HasValue, Value = value ?? 0, Maximum = 100 });
            panel.Children.Add(Label(ComputeSummary(job?["telemetry"]), 12, true));
            // The id was captured for this card, so the cancel call targets the right job even
            // after the list is rebuilt.
            panel.Children.Add(ActionButton("Cancel project", async () =>
            {
                await engine.JsonAsync(HttpMethod.Post, $"/api/jobs/{id}/cancel", new { });
                await RefreshAsync();
            }));
            ActiveJobs.Children.Add(Card(panel));
        }
        if (active.Count == 0)
            ActiveJobs.Children.Add(Label("No active project. Completed clips and job details are in Projects.", muted: true));
    }

    private void SearchProjects(object sender, TextChangedEventArgs e)
    {
        if (ProjectList is not null) RenderProjects();
    }

    private void RenderProjects()
    {
        ProjectList.Children.Clear();
        // The search is case-insensitive, and an empty search box matches every project.
        foreach (var project in projects.Where(p => Text(p, "title").Contains(ProjectSearch.Text, StringComparison.OrdinalIgnoreCase)))
        {
            var pid = Text(project, "id");
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(Label(Text(project, "title"), 22));
            panel.Children.Add(Label($"{Text(project, "status").ToUpperInvariant()} · {Text(project, "source_type")} · {Text(project, "date")}", 12, true));
            var management = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            management.Children.Add(ActionButton("Edit transcript", () => EditTranscript(pid)));
            management.Children.Add(ActionButton("Delete project", () => DeleteProjectAsync(pid)));
            panel.Children.Add(management);
            // Only the first job whose project_id matches is shown with the project.
            var relevantJob = jobs.FirstOrDefault(job => Text(job, "project_id") == pid);
            if (relevantJob is not null)
            {
                panel.Children.Add(Label(ComputeSummary(relevantJob["telemetry"]), 12, true));
                if (Text(relevantJob, "status") is "failed" or "cancelled")
                {
                    panel.Children.Add(Label(Text(relevantJob, "error"), 12));
                    panel.Children.Add(ActionButton("Retry project", async () =>
                    {
                        // After a retry the view switches to the first menu item so that the
                        // restarted job can be followed.
                        await engine.JsonAsync(HttpMethod.Post, $"/api/jobs/{Text(relevantJob, "id")}/retry", new { });
                        Navigation.SelectedItem = Navigation.MenuItems[0];
                        await RefreshAsync();
                    }));
                }
            }
            foreach (var clip in project?["clips"]?.AsArray() ?? [])
            {
                var url = Text(clip, "url");
                var title = Text(clip, "title");
                var clipPanel = new StackPanel { Spacing = 10 };
                clipPanel.Children.Add(Label(title, 16));
                var media = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                media.Children.Add(ActionButton("Preview", async () =>
                {
                    // The preview is requested with a POST first, and a failure status throws with
                    // the response body as its message. Only on success does the player load the
                    // same path, resolved against the engine's base address.
                    var response = await engine.HttpClient.SendAsync(
                        new HttpRequestMessage(HttpMethod.Post, $"/api/clips/{url}/preview"));
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException(await response.Content.ReadAsStringAsync());
                    Player.Source = MediaSource.CreateFromUri(
                        new Uri(new Uri(engine.BaseAddress), $"/api/clips/{url}/preview"));
                    PreviewTitle.Text = $"Previewing: {title}";
                    PreviewCard.Visibility = Visibility.Visible;
                    Player.MediaPlayer.Play();
                    PreviewCard.StartBringIntoView();
                }));
                media.Children.Add(ActionButton("Export video",
                    () => engine.JsonAsync(HttpMethod.Post, $"/api/clips/{url}/export", new { })));
                clipPanel.Children.Add(media);
                var cid = Text(clip, "id");
                var metadata = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                metadata.Children.Add(ActionButton("Edit clip", () => EditClip(pid, cid)));
                // The Buffer submission is keyed by the clip's content fingerprint together with
                // the project id.
                metadata.Children.Add(ActionButton("Send to Buffer",
                    () => ApproveAsync(Text(clip, "content_fingerprint"), pid)));
                metadata.Children.Add(ActionButton("Submission history", () => ViewSubmissionsAsync(pid, cid)));
                metadata.Children.Add(ActionButton("Delete clip", () => DeleteClipAsync(pid, cid)));
                clipPanel.Children.Add(metadata);
                panel.Children.Add(clipPanel);
            }
            ProjectList.Children.Add(Card(panel));
        }
        // Counting children after the loop also covers a search that filters out every project.
        if (ProjectList.Children.Count == 0)
            ProjectList.Children.Add(Label("No projects yet. Create your first clip from a video.", 16, true));
    }
    private void ClosePreview(object sender, RoutedEventArgs e)
    {
        // Clearing the source as well as pausing releases the preview stream when the card is
        // hidden.
        Player.MediaPlayer.Pause();
        Player.Source = null;
        PreviewCard.Visibility = Visibility.Collapsed;
    }
    private async void ImportMedia(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        picker.FileTypeFilter.Add(".mp4");
        picker.FileTypeFilter.Add(".mov");
        picker.FileTypeFilter.Add(".mkv");
        // Cancelling the picker leaves any previously chosen path unchanged. Choosing a file only
        // records its path for later use.
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;
        mediaPath = file.Path;
    }
    private void ExportPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can run during XAML loading before these controls exist.
        if (HighlightSettings is null || FullVideoSettings is null || CustomSettings is null ||
            SegmentLength is null)
            return;
        // Index 0 is highlights, indexes 1 and 2 split the full video into minutes or seconds, and
        // index 3 is custom ranges.
        var fullVideo = ExportPreset.SelectedIndex is >= 1 and <= 2;
        var custom = ExportPreset.SelectedIndex == 3;
        HighlightSettings.Visibility = fullVideo || custom ? Visibility.Collapsed : Visibility.Visible;
        FullVideoSettings.Visibility = fullVideo ? Visibility.Visible : Visibility.Collapsed;
        CustomSettings.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        // The custom view is seeded with a single 0–30 second row the first time it opens empty.
        if (custom && CustomRanges.Children.Count == 0) AddCustomRangeRow(0, 30);
        if (fullVideo)
        {
            // Minute mode allows up to 60 and starts at 1, while second mode allows up to 3600 and
            // starts at 30.
            var minute = ExportPreset.SelectedIndex == 1;
            SegmentLength.Header = minute ? "Clip length · minutes" : "Clip length · seconds";
            SegmentLength.Maximum = minute ? 60 : 3600;
            SegmentLength.Value = minute ? 1 : 30;
        }
    }
    private void AddCustomRangeClick(object sender, RoutedEventArgs e)
    {
        if (CustomRanges.Children.Count >= 500)
        {
            ShowError("A project can have at most 500 custom clips.");
            return;
        }
        var start = 0.0;
        // A new row continues from the previous row's end box, which is child 1. An emptied
        // NumberBox holds NaN, so a non-finite end falls back to 0. For example, an end of 45
        // gives a new row from 45 to 75.
        if (CustomRanges.Children.LastOrDefault() is StackPanel previousRow &&
            previousRow.Children.ElementAtOrDefault(1) is NumberBox previousEnd &&
            double.IsFinite(previousEnd.Value))
            start = previousEnd.Value;
        AddCustomRangeRow(start, start + 30);
    }

    private void AddCustomRangeRow(double start, double end)
    {
        // The row picks its orientation from the same 520 threshold that UpdateCreateLayout uses.
        var row = new StackPanel
        {
            Orientation = CreatePage.Width < 520 ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = 10
        };
        // The child order of start box, end box, then Remove button is relied on by
        // AddCustomRangeClick, which reads child 1 as the end.
        row.Children.Add(new NumberBox { Header = "Start · seconds", Value = start, Minimum = 0, Width = 160, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact });
        row.Children.Add(new NumberBox { Header = "End · seconds", Value = end, Minimum = 1, Width = 160, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact });
        var remove = new Button { Content = "Remove", VerticalAlignment = VerticalAlignment.Bottom };
        remove.Click += (_, _) =>
        {
            // The last remaining row cannot be removed, so the custom list always keeps at least
            // one range.
            if (CustomRanges.Children.Count > 1) CustomRanges.Children.Remove(row);
        };
        row.Children.Add(remove);
        CustomRanges.Children.Add(row);
    }
}
