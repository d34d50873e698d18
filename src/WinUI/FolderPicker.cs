using SyvaRo.Services;
using WinRT.Interop;

namespace SyvaRo.Platforms.Windows
{
    /// <summary>
    /// The Windows folder dialog. Returns the chosen folder's path, or null when cancelled.
    /// </summary>
    public class FolderPicker : IFolderPicker
    {
        public async Task<string> PickFolderAsync()
        {
            var folderPicker = new global::Windows.Storage.Pickers.FolderPicker();
            folderPicker.FileTypeFilter.Add("*");

            // WinUI pickers need the window that owns them.
            var window = (MauiWinUIWindow)Application.Current.Windows[0].Handler.PlatformView;
            InitializeWithWindow.Initialize(folderPicker, window.WindowHandle);

            var folder = await folderPicker.PickSingleFolderAsync();
            return folder?.Path;
        }
    }
}
