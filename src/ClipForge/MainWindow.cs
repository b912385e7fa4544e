/*
 * Adds a confirmation prompt that reports whether its primary button was chosen, and a folder
 * picker whose choice is sent as data_dir to the settings endpoint before refreshing.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Storage.Pickers;

namespace ClipForge;

public sealed partial class MainWindow
{
    private async Task<bool> Confirm(string title,string text,string action)
    {
        var result=await Dialog(title,Label(text,14,false),action).ShowAsync();
        return result==ContentDialogResult.Primary;
    }

    private async void ChangeDataFolder()
    {
        try
        {
            var picker=new FolderPicker(AppWindow.Id);
            var result=await picker.PickSingleFolderAsync();
            // Cancelling the picker yields null, so nothing is sent and no refresh happens.
            if(result is null) return;
            await engine.JsonAsync(HttpMethod.Put,"/api/settings/general",new{data_dir=result.Path});
            await RefreshAsync();
        }
        catch(Exception ex){ShowError(ex.Message);}
    }
}
