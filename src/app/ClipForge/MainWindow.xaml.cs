/*
 * Runs the publish-approval flow and the diagnostics export through the engine's JSON routes.
 * ViewSubmissionsAsync lists a clip's receipts, lets the user pick a failed one and requests a
 * retry approval. It then passes that approval to ReviewApprovalAsync. ReviewApprovalAsync shows
 * the frozen snapshot and posts its id and nonce to the publish route only after the primary
 * button is confirmed. Diagnostics_Click saves the diagnostics JSON, indented, to a file the user
 * picks.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using WinRT.Interop;

namespace ClipForge;

public sealed partial class MainWindow : Window
{
    private async Task ReviewApprovalAsync(string pid, JsonNode approval)
    {
        var review = approval["review"] ?? throw new InvalidOperationException("The approval snapshot was unavailable.");
        // Only the first listed platform is shown; without one it becomes "unknown", which skips
        // the YouTube fields below.
        var platform = review["platforms"]?.AsArray().FirstOrDefault()?.ToString() ?? "unknown";
        var live = review["live"]?.GetValue<bool>() ?? false;
        // The channel label is preferred over the raw channel value. The schedule time is appended
        // only when schedule_at is present, and the title, privacy and notification fields appear
        // only for "youtube_shorts".
        var summary = $"{(live ? "LIVE SUBMISSION" : "DRY RUN · nothing will be sent externally")}\n\nChannel: {review["channel_labels"]?[platform]?.ToString() ?? review["channels"]?[platform]?.ToString() ?? "Unavailable"}\nSchedule: {Text(review, "schedule_mode")}{(review["schedule_at"] is null ? "" : " · " + Text(review, "schedule_at"))}\n\nCaption and hashtags:\n{Text(review, "caption")}{(platform == "youtube_shorts" ? "\n\nYouTube title: " + Text(review, "title") + "\nPrivacy: " + Text(review, "privacy") + "\nMade for kids: " + Text(review, "made_for_kids") + "\nNotify subscribers: " + Text(review, "notify_subscribers") : "")}\n\nApproval expires: {Text(approval, "expires_at")}\nThe channel, text, scheduling, and media are frozen for this approval.";
        var dialog = Dialog("Review submission", new ScrollViewer { Content = Label(summary, 14, muted: false), Width = 560, MaxHeight = 520 },
            live ? "Confirm Buffer submission" : "Confirm dry run");
        // Closing or cancelling the dialog returns before anything is posted.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Only the approval id and nonce are sent, so the summary above is for display and cannot
        // change what gets published.
        var result = await engine.JsonAsync(HttpMethod.Post, $"/api/projects/{pid}/publish", new
        {
            approval_id = Text(approval, "approval_id"),
            approval_nonce = Text(approval, "approval_nonce")
        });
        // Any status other than "dry_run" is reported as a Buffer submission, without claiming
        // delivery.
        ShowMessage(Text(result, "status") == "dry_run"
            ? $"Dry run complete. Nothing was sent externally. Receipt {Text(result, "publication_id")}"
            : $"Submitted to Buffer. This does not confirm platform delivery. Receipt {Text(result, "publication_id")}");
    }

    private async void Diagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Errors from the fetch, the picker or the write go to ShowError instead of escaping this
        // async void handler.
        try
        {
            var diagnostics = await engine.GetAsync("/api/diagnostics");
            var picker = new Microsoft.Windows.Storage.Pickers.FileSavePicker(AppWindow.Id) { SuggestedFileName = "ClipForge diagnostics", DefaultFileExtension = ".json" };
            picker.FileTypeChoices.Add("JSON report", [".json"]);
            var result = await picker.PickSaveFileAsync();
            // A cancelled picker returns null, and then nothing is written.
            if (result is not null)
                await File.WriteAllTextAsync(result.Path, diagnostics.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception error) { ShowError(error.Message); }
    }

    private async Task ViewSubmissionsAsync(string pid, string cid)
    {
        // All of the project's receipts are fetched and then filtered here by clip_id.
        var receipts = (await engine.GetAsync($"/api/projects/{pid}/publications")).AsArray()
            .Where(item => Text(item, "clip_id") == cid).ToList();
        var body = new StackPanel { Spacing = 12, Width = 550 };
        var picker = new ComboBox { Header = "Safe failed receipt to review again", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var item in receipts)
        {
            var status = Text(item, "status");
            body.Children.Add(Label($"Receipt {Text(item, "id")} · {status} · attempts {Text(item, "attempts")}\n{Text(item, "updated_at")}", 13, muted: false));
            // These states may or may not have reached Buffer, so they carry a warning and are not
            // offered for retry.
            if (status is "unknown" or "submitting")
                body.Children.Add(Label("Outcome uncertain. Check Buffer before any new submission.", 12, muted: true));
            // Only failed receipts become retry choices; Tag holds the receipt id that is read
            // back below.
            if (status == "failed") picker.Items.Add(new ComboBoxItem { Content = Text(item, "id"), Tag = Text(item, "id") });
        }
        if (receipts.Count == 0) body.Children.Add(Label("No submission receipts for this clip.", 14, muted: true));
        // The first failed receipt is preselected, so SelectedItem is normally set when the
        // primary button is pressed.
        if (picker.Items.Count > 0) { picker.SelectedIndex = 0; body.Children.Add(picker); }
        var dialog = Dialog("Submission history", new ScrollViewer { Content = body, MaxHeight = 500 }, "Review safe retry");
        // With no failed receipts the retry button stays disabled, although the history is still
        // shown.
        dialog.IsPrimaryButtonEnabled = picker.Items.Count > 0;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var id = (picker.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? throw new InvalidOperationException("Choose a failed receipt to review.");
        // The returned approval goes through the same review and confirmation as a first
        // submission.
        var approval = await engine.JsonAsync(HttpMethod.Post, $"/api/projects/{pid}/publications/{id}/retry-approval", new { });
        await ReviewApprovalAsync(pid, approval);
    }
}
