using SyvaRo.Platforms.Windows;
using SyvaRo.Services;

namespace SyvaRo;

/// <summary>
/// Builds the app. The host (the WinUI app on Windows) calls CreateMauiApp and shows its window.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // Shell creates these pages through dependency injection, which hands them the picker.
        builder.Services.AddSingleton<IFolderPicker, FolderPicker>();
        builder.Services.AddTransient<InstallPage>();
        builder.Services.AddTransient<ProfilesPage>();
        builder.Services.AddTransient<IconsPacksPage>();
        builder.Services.AddTransient<ActionPacksPage>();
        builder.Services.AddTransient<DownloadsPage>();
        builder.Services.AddTransient<SettingsPage>();

        return builder.Build();
    }
}
