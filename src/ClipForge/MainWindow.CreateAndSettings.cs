/*
 * Validates the clip-export form, builds the options object sent with each new project, and
 * handles the settings actions: output folder, license activation, trial and import, diagnostics
 * export, and the update page. CreateClips calls OutputOptions first, so a form error stops the
 * request before anything is sent, and the error is shown through ShowError. Every handler that
 * changes state on the engine then calls RefreshAsync so the window reflects the result. The
 * handlers share the engine connection, the canProcess flag and the chosen mediaPath.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Storage.Pickers;

namespace ClipForge;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Preset index 1 or 2 uses one fixed clip length, 3 reads custom ranges, and any other index
    /// uses highlight settings. Invalid input throws InvalidOperationException with a message for
    /// the user.
    /// </summary>
    private object OutputOptions()
    {
        int preset = ExportPreset.SelectedIndex;
        bool singleLength = preset == 1 || preset == 2;
        bool customMode = preset == 3;
        double length = SegmentLength.Value;
        // The length must be a whole number from 1 up to the slider's own Maximum, so 12.5 or 0 is
        // rejected.
        if (singleLength && (!double.IsFinite(length) || length < 1 || length > SegmentLength.Maximum || length != Math.Floor(length)))
            throw new InvalidOperationException("Choose a whole-number clip length within the shown range.");
        // Highlight mode needs a count from 1 to 20 and min ≤ target ≤ max ≤ 180. For example,
        // 15/30/60 passes, while 40/30/60 fails because the minimum exceeds the target.
        if (!singleLength && !customMode && (!double.IsFinite(ClipCount.Value) || ClipCount.Value < 1 || ClipCount.Value > 20 || ClipCount.Value != Math.Floor(ClipCount.Value) ||
            !double.IsFinite(MinDuration.Value) || !double.IsFinite(Duration.Value) || !double.IsFinite(MaxDuration.Value) ||
            MinDuration.Value < 1 || MinDuration.Value > Duration.Value || Duration.Value > MaxDuration.Value || MaxDuration.Value > 180))
            throw new InvalidOperationException("Choose 1–20 highlights and lengths where minimum ≤ target ≤ maximum ≤ 180 seconds.");
        List<object> customRanges = new();
        if (customMode)
        {
            foreach (UIElement child in CustomRanges.Children)
            {
                // Each row must be a StackPanel whose first two children are the start and end
                // NumberBoxes. Any other child aborts the whole export.
                if (child is not StackPanel row || row.Children.Count < 2 ||
                    row.Children[0] is not NumberBox startBox || row.Children[1] is not NumberBox endBox)
                    throw new InvalidOperationException("A custom clip range could not be read.");
                double start = startBox.Value, end = endBox.Value;
                // A span of end minus start below 1 also rejects an end before the start. For
                // example, 10→10.5 fails and 10→70 passes.
                if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end - start < 1 || end - start > 3600)
                    throw new InvalidOperationException("Each custom clip needs a valid start and end, 1–3600 seconds apart.");
                customRanges.Add(new { start, end });
            }
            // An empty ranges panel is rejected here rather than sending an empty list.
            if (customRanges.Count < 1 || customRanges.Count > 500)
                throw new InvalidOperationException("Choose 1–500 custom clips.");
        }
        string mode = customMode ? "custom" : (singleLength ? "full_video" : "highlights");
        // Preset 1 scales the value by 60, so 2 becomes 120. Preset 2 sends the value unchanged.
        double? fixedLength = singleLength ? length * (ExportPreset.SelectedIndex == 1 ? 60 : 1) : null;
        return new
        {
            mode,
            target_clip_duration_seconds = fixedLength,
            custom_ranges = customMode ? customRanges : null,
            highlight_count = singleLength || customMode ? 3 : (int)ClipCount.Value,
            min_duration_seconds = singleLength || customMode ? 12 : MinDuration.Value,
            duration_seconds = singleLength || customMode ? 30 : Duration.Value,
            max_duration_seconds = singleLength || customMode ? 60 : MaxDuration.Value,
            resolution = Resolution.SelectedIndex == 0 ? "720" : "1080",
            quality = new[] { "compact", "standard", "high" }[Quality.SelectedIndex],
            burn_subtitles = Subtitles.IsOn,
            caption_style = new[] { "karaoke", "clean", "bold" }[CaptionStyle.SelectedIndex],
            caption_size = new[] { "small", "default", "large" }[CaptionSize.SelectedIndex],
            caption_position = new[] { "bottom", "center", "top" }[CaptionPosition.SelectedIndex]
        };
    }
    private async void CreateClips(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the request runs. Afterwards it is enabled again only if
        // processing is allowed and the engine is connected.
        GoButton.IsEnabled = false;
        try
        {
            if (!canProcess) throw new InvalidOperationException("Activate a license or start a trial in Settings.");
            object output = OutputOptions();
            // A non-blank link takes precedence over a chosen local file when both are set.
            if (!string.IsNullOrWhiteSpace(YouTubeUrl.Text)) await engine.JsonAsync(HttpMethod.Post, "/api/projects/youtube", new { url = YouTubeUrl.Text.Trim(), output });
            else if (mediaPath is not null) await engine.UploadAsync(mediaPath, output);
            else throw new InvalidOperationException("Choose a video or paste a YouTube link first.");
            ShowMessage("Project queued. Follow its progress below.");
            await RefreshAsync();
        }
        catch (Exception x) { ShowError(x.Message); }
        finally { GoButton.IsEnabled = canProcess && engine.Connected; }
    }
    private async void ChooseOutput(object sender, RoutedEventArgs e)
    {
        FolderPicker picker = new() { SuggestedStartLocation = PickerLocationId.VideosLibrary };
        picker.FileTypeFilter.Add("*");
        // The picker is tied to this window's handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var folder = await picker.PickSingleFolderAsync();
        // Cancelling the picker leaves the current folder unchanged.
        if (folder is null) return;
        try
        {
            await engine.JsonAsync(HttpMethod.Put, "/api/output", new { path = folder.Path });
            // The shown path changes only after the engine accepts the PUT, so a failed request
            // keeps the old text.
            OutputFolder.Text = folder.Path; ShowMessage("Output folder updated.");
            await RefreshAsync();
        }
        catch (Exception x) { ShowError(x.Message); }
    }
    /// <summary>
    /// The action string is appended to the route, and the key comes from the password box. The box
    /// is cleared only on success, so a failed attempt keeps the key for retrying.
    /// </summary>
    private async Task LicenseAction(string action)
    {
        try
        {
            await engine.JsonAsync(HttpMethod.Post, "/api/settings/license/" + action, new { key = LicenseKey.Password });
            LicenseKey.Password = ""; Notice.IsOpen = false; await RefreshAsync();
        }
        catch (Exception x) { ShowError(x.Message); }
    }
    /// <summary>
    /// Both buttons share LicenseAction and differ only in the route suffix.
    /// </summary>
    private async void ActivateLicense(object sender, RoutedEventArgs e) => await LicenseAction("activate");
    private async void StartTrial(object sender, RoutedEventArgs e) => await LicenseAction("trial");
    private async void ImportLicense(object sender, RoutedEventArgs e)
    {
        FileOpenPicker picker = new() { SuggestedStartLocation = PickerLocationId.Desktop };
        picker.FileTypeFilter.Add(".clipforgekey"); picker.FileTypeFilter.Add(".txt");
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var selected = await picker.PickMultipleFilesAsync();
        if (selected.Count == 0) return;
        try
        {
            string text = "";
            // At most five of the selected files are read. Each gets one read of up to 4096
            // characters, and the pieces are joined with newlines into a single response string.
            foreach (var file in selected.Take(5))
            {
                using var stream = await file.OpenStreamForReadAsync(); using var reader = new StreamReader(stream);
                char[] buffer = new char[4096]; int count = await reader.ReadAsync(buffer, 0, buffer.Length);
                // Files that yield no characters add nothing to the text.
                if (count > 0) text += new string(buffer, 0, count) + "\n";
            }
            await engine.JsonAsync(HttpMethod.Post, "/api/settings/license/offline-response", new { response = text });
            Notice.IsOpen = false; await RefreshAsync();
        }
        catch (Exception x) { ShowError(x.Message); }
    }
    private async void SaveDiagnostics(object sender, RoutedEventArgs e)
    {
        // The suggested name carries today's date, and only a .json file type is offered.
        var picker = new Windows.Storage.Pickers.FileSavePicker { DefaultFileExtension = ".json", SuggestedFileName = $"ClipForge-Diagnostics-{DateTime.Now:yyyyMMdd}" };
        picker.FileTypeChoices.Add("ClipForge diagnostics", new List<string> { ".json" });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return;
        // The engine's diagnostics text is written to the chosen file as received.
        try { await Windows.Storage.FileIO.WriteTextAsync(file, await engine.StringAsync(HttpMethod.Get, "/api/settings/diagnostics")); ShowMessage("Diagnostics saved without project data, media, transcripts, keys, or tokens."); }
        catch (Exception x) { ShowError(x.Message); }
    }
    private void CheckForUpdates(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is needed so the address opens in the default browser instead of being
        // run as a program.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://updates.example/download") { UseShellExecute = true }); }
        catch (Exception x) { ShowError("Could not open the ClipForge download page. " + x.Message); }
    }
    private sealed record PublishChannel(string Platform, string Id, string Label);
}
