/*
 * Lets the user pick a local video file and builds the Buffer publishing setup panel from the
 * backend's buffer settings. SelectMedia stores the chosen path in mediaPath and clears any
 * YouTube URL. RefreshBufferSetup fetches the settings and skips all work when the JSON is
 * unchanged since the last call. Otherwise it rewrites the status text and rebuilds one channel
 * selector per target, recording each selector in channelChoices.
 */
using ClipForge.Backend;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.Storage.Pickers;
using WinRT.Interop;
using Windows.Storage;

namespace ClipForge;

public sealed partial class MainWindow : Window
{
    private async void SelectMedia(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker(AppWindow.Id);
            foreach (var extension in new[] { ".mp4", ".mov", ".mkv", ".webm", ".m4v" }) picker.FileTypeFilter.Add(extension);
            var file = await picker.PickSingleFileAsync();
            // A cancelled picker returns null, so the earlier selection stays in place.
            if (file is null) return;
            mediaPath = file.Path;
            SelectedMedia.Text = Path.GetFileName(file.Path);
            // Selecting a file must remove any prior YouTube URL.
            YouTubeUrl.Text = "";
        }
        catch (Exception exc) { ShowError(exc.Message); }
    }

    private async Task RefreshBufferSetup()
    {
        var data = await engine.GetAsync("/api/settings/buffer");
        var snapshot = data.ToJsonString();
        // Rebuilding creates new ComboBoxes, which would discard any choice the user has made but
        // not saved. Comparing the serialized JSON avoids that when nothing changed.
        if (snapshot == bufferSnapshot) return;
        bufferSnapshot = snapshot;
        BufferStatus.Text = data["configured"]?.GetValue<bool>() == true
            ? $"Connected · ending {Text(data, "last4")} · verified {Text(data, "verified_at")}"
            : "No Buffer key is stored. Add one to discover channels.";
        var readiness = data["media_readiness"];
        BufferStatus.Text += "\n" + (readiness?["live_enabled"]?.GetValue<bool>() == true
            ? "Live publishing enabled"
            : "Dry run: external publishing is off") + " · " + Text(readiness, "message");
        // Both collections are cleared together so channelChoices only refers to selectors that
        // are on screen.
        channelChoices.Clear();
        BufferChannels.Children.Clear();
        var channels = new List<JsonNode>();
        // Missing organizations or channels arrays fall back to empty arrays, and null entries are
        // skipped, so every organization's channels end up in one flat list.
        foreach (var organization in data["identity"]?["organizations"]?.AsArray() ?? new JsonArray())
            foreach (var channel in organization?["channels"]?.AsArray() ?? new JsonArray())
                if (channel is not null) channels.Add(channel);
        var mapping = data["channel_mapping"];
        // Each pair links a mapping key to the service value that channels must match to be listed
        // under it.
        foreach (var (label, service) in new[] { ("youtube_shorts","youtube"), ("tiktok_business","tiktok"), ("instagram","instagram") })
        {
            var selector = new ComboBox { Header = label.Replace('_', ' '), HorizontalAlignment = HorizontalAlignment.Stretch };
            selector.Items.Add(new ComboBoxItem { Content = "Not selected", Tag = "" });
            foreach (var channel in channels.Where(candidate => Text(candidate, "service") == service))
                selector.Items.Add(new ComboBoxItem { Content = $"{Text(channel, "name")} · {Text(channel, "service")}", Tag = Text(channel, "id") });
            selector.SelectedIndex = 0;
            // Matching starts after "Not selected". If the mapping stores "abc" and no item has
            // Tag "abc", the index stays 0.
            string? selectedId=mapping?[label]?.ToString(); for(var option=1;option<selector.Items.Count;option++) if((selector.Items[option] as ComboBoxItem)?.Tag?.ToString()==selectedId){selector.SelectedIndex=option;break;}
            channelChoices[label] = selector;
            BufferChannels.Children.Add(selector);
        }
    }
}
