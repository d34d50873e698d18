// Stand-in for the Windows folder dialog (src/WinUI/FolderPicker.cs) in builds without
// WinUI: it asks for the folder on the console. An empty line is a cancel.
using SyvaRo.Services;

namespace SyvaRo.Platforms.Windows
{
    public class FolderPicker : IFolderPicker
    {
        public Task<string> PickFolderAsync()
        {
            Console.WriteLine("Folder picker: type a folder path (empty line to cancel):");
            string path = Console.ReadLine()?.Trim();
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : path);
        }
    }
}
