/*
 * Collects a Buffer submission for one clip and hands it to the approval review step. It reads the
 * Buffer settings, the project's publications and the project through the engine, and stops with
 * an error when Buffer is not configured, when an earlier submission's outcome is uncertain, or
 * when the clip is gone. A dialog is built in code with a channel picker, caption, hashtags,
 * YouTube options and scheduling. On confirmation it posts one approval request and passes the
 * reply to ReviewApprovalAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using Windows.Storage.Pickers;
using Windows.UI.ApplicationSettings;
using WinRT.Interop;
namespace ClipForge;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The fingerprint is matched against each clip's content_fingerprint in the project's clips,
    /// and pid builds every engine path used below.
    /// </summary>
    private async Task ApproveAsync(string fingerprint, string pid)
    {
        var settings = await engine.GetAsync("/api/settings/buffer");
        if (settings["configured"]?.GetValue<bool>() != true) throw new InvalidOperationException("Connect Buffer in Settings before composing a submission.");
        var publications = await engine.GetAsync($"/api/projects/{pid}/publications");
        // Any single publication with status submission_uncertain blocks a new submission, so one
        // unresolved outcome is never followed by a second post.
        if (publications.AsArray().Any(item => item?["status"]?.GetValue<string>() == "submission_uncertain")) throw new InvalidOperationException("An earlier submission has an uncertain outcome. Check Buffer and the submission history before continuing.");
        var project = await engine.GetAsync($"/api/projects/{pid}");
        var clip = project["clips"]?.AsArray().FirstOrDefault(item => item?["content_fingerprint"]?.GetValue<string>() == fingerprint) ?? throw new InvalidOperationException("Clip is no longer available.");
        var channelPicker = new ComboBox { Header = "Discovered channel", HorizontalAlignment=HorizontalAlignment.Stretch };
        // Walks every organization's channels and keeps those not flagged disconnected or locked
        // and whose service PlatformFor maps to a platform. Each item's Tag carries the platform,
        // the channel id and the display text that are read back after the dialog closes.
        foreach (var organization in settings["identity"]?["organizations"]?.AsArray() ?? new JsonArray()) foreach (var channel in organization?["channels"]?.AsArray() ?? new JsonArray()) if (channel != null && channel["isDisconnected"]?.GetValue<bool>() != true && channel["isLocked"]?.GetValue<bool>() != true && PlatformFor(Text(channel,"service")) is { } platform) { var display=$"{Text(organization,"name")} · {Text(channel,"name")} · {Text(channel,"service")}"; channelPicker.Items.Add(new ComboBoxItem { Content=display, Tag=new PublishChannel(platform,Text(channel,"id"),display)}); }
        if (channelPicker.Items.Count==0) throw new InvalidOperationException("No connected publishing channel was discovered. Test Buffer in Settings.");
        channelPicker.SelectedIndex=0;
        var caption = new TextBox { Header="Caption", Text=string.Join("\n", new[]{clip["hook"]?.ToString(), clip["description"]?.ToString(), clip["caption"]?.ToString()}.Where(text=>!string.IsNullOrWhiteSpace(text))), MaxLength=2200, AcceptsReturn=true, MinHeight=88 };
        var tags = new TextBox { Header="Hashtags · separated by spaces", Text=string.Join(" ", clip["hashtags"]?.AsArray().Select(tag=>tag?.ToString()) ?? Array.Empty<string>()) };
        // Cuts the clip title to its first 100 characters to match MaxLength. A 130-character
        // title becomes its first 100, and a 40-character one stays whole.
        var title = new TextBox { Header="YouTube title", Text=Text(clip,"title")[..Math.Min(100, Text(clip,"title").Length)], MaxLength=100 };
        var privacy = new ComboBox { Header="YouTube privacy", HorizontalAlignment=HorizontalAlignment.Stretch }; foreach (var value in new[]{"private","unlisted","public"}) privacy.Items.Add(new ComboBoxItem{Content=value,Tag=value}); privacy.SelectedIndex=0;
        var kids = new CheckBox { Content="Made for kids" }; var notify = new CheckBox { Content="Notify subscribers", IsChecked=true };
        var youtube = new StackPanel { Spacing=10 };
        foreach (var element in new UIElement[] {title, privacy, kids, notify}) youtube.Children.Add(element);
        channelPicker.SelectionChanged += (_, _) => youtube.Visibility = (channelPicker.SelectedItem as ComboBoxItem)?.Tag is PublishChannel channel && channel.Platform=="youtube_shorts" ? Visibility.Visible : Visibility.Collapsed;
        // The handler above is attached after SelectedIndex was set to 0, so it never ran for the
        // first channel. This line sets the starting visibility to match that selection.
        youtube.Visibility = (channelPicker.SelectedItem as ComboBoxItem)?.Tag is PublishChannel selected && selected.Platform=="youtube_shorts" ? Visibility.Visible : Visibility.Collapsed;
        var schedule = new ComboBox { Header="Scheduling", HorizontalAlignment=HorizontalAlignment.Stretch };
        foreach (var (value,label) in new[]{("immediate","Post now"),("queue","Add to Buffer queue"),("custom","Custom time")}) schedule.Items.Add(new ComboBoxItem{Content=label,Tag=value}); schedule.SelectedIndex=0;
        var date = new DatePicker { Header="Schedule date", Date=DateTimeOffset.Now.AddDays(1), HorizontalAlignment=HorizontalAlignment.Stretch };
        var time = new TimePicker { Header="Local time", Time=TimeSpan.FromHours(12), HorizontalAlignment=HorizontalAlignment.Stretch };
        var custom = new StackPanel { Spacing=10, Visibility=Visibility.Collapsed }; custom.Children.Add(date); custom.Children.Add(time);
        schedule.SelectionChanged += (_, _) => custom.Visibility=(schedule.SelectedItem as ComboBoxItem)?.Tag?.ToString()=="custom"?Visibility.Visible:Visibility.Collapsed;
        var panel = new StackPanel { Spacing=12, Width=560 };
        // The banner depends on media_readiness.live_enabled and warns either that a second
        // confirmation follows or that the run is dry.
        panel.Children.Add(Label(settings["media_readiness"]?["live_enabled"]?.GetValue<bool>()==true ? "Live publishing requires a second, explicit confirmation." : "Dry run · no media is sent externally.", 13, true));
        foreach (var element in new UIElement[] {channelPicker, caption, tags, youtube, schedule, custom}) panel.Children.Add(element);
        // Any result other than the primary button leaves without posting, and nothing is saved.
        if (await Dialog("Compose Buffer submission", new ScrollViewer{Content=panel, MaxHeight=600}, "Review submission").ShowAsync()!=ContentDialogResult.Primary) return;
        var picked=(channelPicker.SelectedItem as ComboBoxItem)?.Tag as PublishChannel ?? throw new InvalidOperationException("Choose a publishing channel.");
        var mode=(schedule.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "immediate"; string? at=null;
        // Seconds are zeroed and a time at or before now is refused. Picking tomorrow at 12:00
        // local gives that local moment converted to UTC, written as a round-trip "O" string. In
        // the other modes scheduled_at stays null.
        if (mode=="custom"){var local=new DateTime(date.Date.Year,date.Date.Month,date.Date.Day,time.Time.Hours,time.Time.Minutes,0,DateTimeKind.Local); if(local<=DateTime.Now) throw new InvalidOperationException("Choose a future schedule time."); at=new DateTimeOffset(local).ToUniversalTime().ToString("O",CultureInfo.InvariantCulture);}
        // Only the picked platform is sent in channels, and channel_ids maps that platform to the
        // chosen channel id. Privacy falls back to "private" when nothing is selected, and the
        // hashtag text is passed through Tags.
        var approval = await engine.JsonAsync(HttpMethod.Post,$"/api/projects/{pid}/approvals",new{fingerprint,channels=new[]{picked.Platform},channel_ids=new Dictionary<string,string>{[picked.Platform]=picked.Id}, caption=caption.Text,hashtags=Tags(tags.Text),youtube_title=title.Text,youtube_privacy=(privacy.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "private",youtube_made_for_kids=kids.IsChecked==true,youtube_notify_subscribers=notify.IsChecked==true,schedule_mode=mode,scheduled_at=at});
        // The engine's approval reply is passed on whole, together with the project id, for the
        // review step.
        await ReviewApprovalAsync(pid,approval);
    }
}
