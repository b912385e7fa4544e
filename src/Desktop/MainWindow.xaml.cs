/*
 * Gives the window three actions that load data from the local engine and write edits back: a clip
 * editor, a transcript editor and a license importer. The two editors share one flow: fetch the
 * project by id, build dialog controls from its JSON, stop unless the primary button was pressed,
 * validate the input, send a PUT, then refresh. Bad input in either editor throws
 * InvalidOperationException to the caller, while the license importer catches every exception
 * itself and shows its message.
 */
using System.IO;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.Storage.Pickers;

namespace ClipForge;

public sealed partial class MainWindow : Window
{
    private async Task EditClip(string pid, string cid)
    {
        var project = await engine.GetAsync($"/api/projects/{pid}");
        // Fails when no clip in the fetched project has the given id, for example if it was
        // removed after the list was drawn.
        var clip = project["clips"]?.AsArray().FirstOrDefault(c => Text(c!, "id") == cid) ?? throw new InvalidOperationException("Clip is no longer available.");
        var title = new TextBox { Header = "Clip title", MaxLength = 120, Text = Text(clip, "title") };
        var start = new NumberBox { Header = "Start · seconds", Minimum = 0, Value = Number(clip["start"], 0), SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var end = new NumberBox { Header = "End · seconds", Minimum = 0, Value = Number(clip["end"], 30), SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var style = new ComboBox { Header = "Caption style", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var value in new[] { "karaoke", "clean", "bold" }) style.Items.Add(new ComboBoxItem { Content = value, Tag = value });
        // IndexOf gives -1 for a missing or unknown style, and the next line turns that into the
        // first entry, karaoke; this array must list the same values in the same order as the loop
        // above.
        style.SelectedIndex = Array.IndexOf(new[] { "karaoke", "clean", "bold" }, Text(clip, "caption_style"));
        if (style.SelectedIndex < 0) style.SelectedIndex = 0;
        var focus = new Slider { Header = "Horizontal focus", Minimum = 0, Maximum = 1, StepFrequency = .01, Value = Number(clip["focus_x"], .5) };
        var hook = new TextBox { Header = "Hook", MaxLength = 180, Text = clip["hook"]?.ToString() ?? "" };
        var description = new TextBox { Header = "Description", MaxLength = 2200, Text = clip["description"]?.ToString() ?? "", AcceptsReturn = true, MinHeight = 64 };
        var caption = new TextBox { Header = "Post caption", MaxLength = 2200, Text = clip["caption"]?.ToString() ?? "", AcceptsReturn = true, MinHeight = 64 };
        var hashtags = new TextBox { Header = "Hashtags · comma separated", Text = string.Join(", ", clip["hashtags"]?.AsArray().Select(h => h!.ToString()) ?? Array.Empty<string>()) };
        var panel = new StackPanel { Spacing = 12, Width = 560 };
        foreach (var child in new UIElement[] { title, start, end, style, focus, hook, description, caption, hashtags }) panel.Children.Add(child);
        var scroller = new ScrollViewer { Content = panel, MaxHeight = 590 };
        if (await Dialog("Edit and rerender clip", scroller, "Save and rerender").ShowAsync() != ContentDialogResult.Primary) return;
        // The duration limit depends on the clip's output mode, so with start 10 and end 200 a
        // full_video clip passes (190 ≤ 3600) but any other mode fails (190 > 180).
        var maximum = Text(clip["output_settings"], "mode") == "full_video" ? 3600d : 180d;
        // A NumberBox holds NaN when cleared, which the IsFinite checks reject before any
        // comparison.
        if (string.IsNullOrWhiteSpace(title.Text) || !double.IsFinite(start.Value) || !double.IsFinite(end.Value) || start.Value < 0 || end.Value <= start.Value || end.Value - start.Value > maximum)
            throw new InvalidOperationException($"Choose a title and a clip duration between 0 and {maximum:0} seconds.");
        // Falls back to karaoke if no item is selected.
        var selectedStyle = (style.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "karaoke";
        await engine.JsonAsync(HttpMethod.Put, $"/api/projects/{pid}/clips/{cid}", new { title = title.Text.Trim(), start = start.Value, end = end.Value, captionStyle = selectedStyle, focusX = focus.Value, hook = hook.Text, description = description.Text, caption = caption.Text, hashtags = Tags(hashtags.Text) });
        PreviewCard.Visibility = Visibility.Collapsed;
        ShowMessage("Clip rerendered with the selected processing mode.");
        await RefreshAsync();
    }

    private async Task EditTranscript(string pid)
    {
        var project = await engine.GetAsync($"/api/projects/{pid}");
        var words = project["transcript"]?["words"]?.AsArray() ?? new JsonArray();
        var editor = new TextBox
        {
            Header = "Start, end, and word · one per line, separated by tabs",
            Text = string.Join("\r\n", words.Select(w => $"{Text(w, "start")}\t{Text(w, "end")}\t{Text(w, "word")}")),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinHeight = 320,
            MaxHeight = 480,
            Width = 620
        };
        if (await Dialog("Edit transcript", editor, "Save transcript").ShowAsync() != ContentDialogResult.Primary) return;
        var edited = new List<object>();
        var previous = -1d;
        // Splitting on both CR and LF with empty entries removed turns each CRLF pair into one
        // line break and skips blank lines.
        foreach (var line in editor.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of three keeps any further tabs inside the word instead of making extra
            // fields.
            var fields = line.TrimEnd('\r').Split('\t', 3);
            // Invariant culture makes "0.5" parse the same on every locale; each start must not be
            // earlier than the previous end, so "0\t1\ta" followed by "0.9\t1.2\tb" fails because
            // 0.9 < 1.
            if (fields.Length != 3 || !double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var start) || !double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var end) || !double.IsFinite(start) || !double.IsFinite(end) || start < previous || end <= start)
                throw new InvalidOperationException("Use one tab-separated start, end, and word per line, in time order.");
            edited.Add(new { start, end, word = fields[2] });
            // Only the end time is carried forward, so adjacent words may touch but not overlap.
            previous = end;
        }
        // Catches an editor left empty or holding only line breaks.
        if (edited.Count == 0) throw new InvalidOperationException("A transcript needs at least one word.");
        await engine.JsonAsync(HttpMethod.Put, $"/api/projects/{pid}/transcript", new { words = edited });
        ShowMessage("Transcript saved. Existing exports keep their current captions until you rerender a clip.");
        await RefreshAsync();
    }

    /// <summary>
    /// Being async void, nothing can observe its exceptions, so the catch below reports every
    /// failure, including picker and file errors.
    /// </summary>
    private async void ImportLicenseAsync()
    {
        try
        {
            var picker = new FileOpenPicker(AppWindow.Id) { FileTypeFilter = { ".license", ".json" } };
            var file = await picker.PickSingleFileAsync();
            if (file == null) return;
            var info = new FileInfo(file.Path);
            // The size is checked on disk before reading, so no file over 8192 bytes is loaded
            // into memory.
            if (info.Length > 8 * 1024) throw new InvalidOperationException("License files must be at most 8 KiB.");
            var content = new ByteArrayContent(await File.ReadAllBytesAsync(file.Path));
            await engine.SendAsync(HttpMethod.Post, "/api/settings/license/import", content);
            await RefreshAsync();
        }
        catch (Exception exc) { ShowError(exc.Message); }
    }
}
