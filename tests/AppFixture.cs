using System.Diagnostics;
using SyvaRo.HeadlessHost;
using SyvaRo.Models;
using Xunit;

// Shared is static and the host owns the console: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyvaRo.Tests;

/// <summary>
/// One test's machine: a new home folder (with Stream Deck and Blender 4.2 installed unless asked
/// otherwise), the stand-ins of stubs/tools on PATH, the stand-in server, and Shared reset to point
/// at all of them, as stubs/run sets up the app.
/// </summary>
public class AppFixture : IDisposable
{
    public static readonly string Repo = FindRepo();
    private static readonly string ServerUrl = StartServer();
    private readonly SynchronizationContext savedContext = SynchronizationContext.Current;
    private readonly TextReader savedIn = Console.In;

    public string HomeDir { get; } = Directory.CreateTempSubdirectory("syvaro-home-").FullName;
    public string AppData => Path.Combine(HomeDir, ".config");
    public string StreamDeckDir => Path.Combine(AppData, "Elgato", "StreamDeck");
    public string PluginDir => Path.Combine(StreamDeckDir, "Plugins", Shared.pluginUUID);
    public string Downloads => Path.Combine(HomeDir, "Downloads");
    public string BlenderExe => Path.Combine(HomeDir, "Blender 4.2", "blender");
    public string ConfigFile => Path.Combine(AppData, "RalneVik", "Blender", "config.json");
    public Host Host { get; protected set; }

    public AppFixture()
    {
        // Pickers and menus that a test does not answer read nothing, a cancel.
        Answer();
        Directory.CreateDirectory(StreamDeckDir);
        Directory.CreateDirectory(Path.Combine(AppData, "Blender Foundation", "Blender", "4.2"));
        Directory.CreateDirectory(Downloads);
        Directory.CreateDirectory(Path.GetDirectoryName(BlenderExe));
        File.CreateSymbolicLink(BlenderExe, Path.Combine(Repo, "stubs", "tools", "blender"));

        Environment.SetEnvironmentVariable("HOME", HomeDir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        string tools = Path.Combine(Repo, "stubs", "tools");
        string path = Environment.GetEnvironmentVariable("PATH");
        if (!path.StartsWith(tools)) Environment.SetEnvironmentVariable("PATH", tools + ":" + path);
        Environment.SetEnvironmentVariable("SYVARO_CONTENT_URL", ServerUrl + "attachments/");
        Environment.SetEnvironmentVariable("SYVARO_BLENDER_JSON_URL", ServerUrl + "attachments/blender.json");
        Environment.SetEnvironmentVariable("SYVARO_API_URL", ServerUrl + "wp-json/vendor-users/v1/");

        Shared.appDataPath = AppData;
        Shared.UserProfile = HomeDir;
        Shared.contentUrl = ServerUrl + "attachments/";
        Shared.BackendApiBaseUrl = ServerUrl + "wp-json/vendor-users/v1/";
        Shared.config = new AppConfig();
        Shared.userData = new UserData();
        Shared.BlenderJsonData = null;
        Shared.Plugin = new Plugin();
        Shared.AppLogger = new AppLogger();
    }

    /// <summary>Starts the app through the host and waits for the loading page to leave.</summary>
    public Host Start()
    {
        Host = Host.Start();
        Assert.True(Host.WaitUntil(() => Host.CurrentRoute != "//LoadingPage"), string.Join("\n", Host.Describe()));
        return Host;
    }

    /// <summary>Installs the plugin as Stream Deck does when it opens the served file.</summary>
    public void InstallPlugin()
    {
        string file = Path.Combine(HomeDir, "com.ralnevik.blender.streamDeckPlugin");
        new HttpClient().GetByteArrayAsync(Shared.contentUrl + "plugins/com.ralnevik.blender.streamDeckPlugin")
            .ContinueWith(t => File.WriteAllBytes(file, t.Result)).Wait();
        Run("streamdeck", file);
    }

    /// <summary>Logs the demo user in through the login page.</summary>
    public void LogIn()
    {
        Host.Type("EmailEntry", "demo@example.com");
        Host.Type("PasswordEntry", "demo-password");
        Host.Click("LoginButton");
        Assert.True(Host.WaitUntil(() => Host.CurrentRoute == "//HomePage"));
    }

    /// <summary>The lines that pickers and action sheets read from the console next.</summary>
    public void Answer(params string[] lines) => Console.SetIn(new StringReader(string.Join("\n", lines)));

    public bool Shows(string text) => Host.Describe().Contains(text);

    public static void Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    public void Dispose()
    {
        Console.SetIn(savedIn);
        SynchronizationContext.SetSynchronizationContext(savedContext);
        try { Directory.Delete(HomeDir, true); }
        catch (IOException) { } // the app's logger may still be writing there
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "server.py"))) dir = dir.Parent;
        return dir.FullName;
    }

    private static string StartServer()
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Repo, "stubs", "server.py"));
        var server = Process.Start(start);
        AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Kill();
        string port = server.StandardOutput.ReadLine().Split(' ')[1];
        return $"http://127.0.0.1:{port}/";
    }
}
