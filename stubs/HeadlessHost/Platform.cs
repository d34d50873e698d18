// Stand-ins for what the WinUI platform gives the app on Windows: the UI thread's dispatcher, the
// device info, the launcher, browser and file picker, and handlers in place of the renderer.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace SyvaRo.HeadlessHost;

/// <summary>
/// The UI thread: a queue of work that the thread which pumps it runs in order. That thread is the
/// UI thread while it pumps, so that awaits in the app come back to the queue.
/// </summary>
public sealed class HostLoop : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> queue = new();
    public int ThreadId { get; private set; }
    public List<Exception> Errors { get; } = new();

    public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object state)
    {
        if (Environment.CurrentManagedThreadId == ThreadId) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Post(s => { try { d(s); } finally { done.Set(); } }, state);
        done.Wait();
    }

    public void Enter()
    {
        ThreadId = Environment.CurrentManagedThreadId;
        SetSynchronizationContext(this);
    }

    /// <summary>Runs queued work until none has come for idleMs, or until maxMs have passed.</summary>
    public void Pump(int idleMs = 300, int maxMs = 15000)
    {
        Enter();
        var end = DateTime.UtcNow.AddMilliseconds(maxMs);
        while (DateTime.UtcNow < end && queue.TryTake(out var item, idleMs))
        {
            try { item.Callback(item.State); }
            catch (Exception ex) { Errors.Add(ex); Console.WriteLine("[Error] " + ex); }
        }
    }
}

public sealed class HostDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly HostLoop loop;
    public HostDispatcher(HostLoop loop) => this.loop = loop;

    public bool IsDispatchRequired => Environment.CurrentManagedThreadId != loop.ThreadId;
    public bool Dispatch(Action action) { loop.Post(_ => action(), null); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer timer = null;
        timer = new Timer(_ => { timer.Dispose(); Dispatch(action); }, null, delay, Timeout.InfiniteTimeSpan);
        return true;
    }
    public IDispatcherTimer CreateTimer() => new HostTimer(this);
    public IDispatcher GetForCurrentThread() => this;

    private sealed class HostTimer : IDispatcherTimer
    {
        private readonly HostDispatcher dispatcher;
        private Timer timer;
        public HostTimer(HostDispatcher dispatcher) => this.dispatcher = dispatcher;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;
        public void Start()
        {
            Stop();
            timer = new Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }
        public void Stop() { timer?.Dispose(); timer = null; }
    }
}

/// <summary>Reports Windows, the platform the app is written for, so it takes its Windows paths.</summary>
public sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => "Headless";
    public string Manufacturer => "Headless";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

/// <summary>
/// Opens what Windows would open: web addresses are printed, and Stream Deck files go to the
/// Stream Deck stand-in (streamdeck on PATH), as Windows hands them to Stream Deck.
/// </summary>
public sealed class HostLauncher : ILauncher, IBrowser
{
    private static readonly string[] StreamDeckFiles = { ".streamdeckplugin", ".streamdeckprofile", ".streamdeckiconpack" };
    public List<string> Opened { get; } = new();

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File.FullPath));
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => OpenAsync(uri);

    public async Task<bool> OpenAsync(Uri uri)
    {
        Opened.Add(uri.ToString());
        if (!uri.IsFile)
        {
            Console.WriteLine("[Open] " + uri);
            return true;
        }

        string path = uri.LocalPath;
        if (!StreamDeckFiles.Contains(Path.GetExtension(path).ToLowerInvariant()))
        {
            Console.WriteLine("[Open file] " + path);
            return true;
        }

        Console.WriteLine("[Stream Deck] " + path);
        var start = new System.Diagnostics.ProcessStartInfo("streamdeck") { UseShellExecute = false };
        start.ArgumentList.Add(path);
        using var process = System.Diagnostics.Process.Start(start);
        await process.WaitForExitAsync();
        return process.ExitCode == 0;
    }
}

/// <summary>Asks for the file's path on the console; an empty line is a cancel.</summary>
public sealed class HostFilePicker : IFilePicker
{
    public Task<FileResult> PickAsync(PickOptions options = null)
    {
        Console.WriteLine($"File picker: {options?.PickerTitle} (type a path, empty line to cancel):");
        string path = Console.ReadLine()?.Trim();
        return Task.FromResult(string.IsNullOrEmpty(path) ? null : new FileResult(path));
    }

    public async Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null)
    {
        var result = await PickAsync(options);
        return result == null ? Array.Empty<FileResult>() : new[] { result };
    }
}

/// <summary>A handler with a plain object in place of a native control.</summary>
public sealed class HeadlessElementHandler : ElementHandler<IElement, object>
{
    public HeadlessElementHandler() : base(new PropertyMapper<IElement, HeadlessElementHandler>()) { }
    protected override object CreatePlatformElement() => new object();
}

public sealed class HeadlessViewHandler : ViewHandler<IView, object>
{
    public HeadlessViewHandler() : base(new PropertyMapper<IView, HeadlessViewHandler>()) { }
    protected override object CreatePlatformView() => new object();
}

/// <summary>
/// The app's services, plus the alert and action sheet that MAUI asks the platform for: alerts
/// are printed, and the action sheet's choice is read from the console.
/// </summary>
public sealed class HostServices : IServiceProvider, IKeyedServiceProvider
{
    private readonly IServiceProvider inner;
    public List<string> Alerts { get; } = new();

    public HostServices(IServiceProvider inner) => this.inner = inner;

    public object GetService(Type serviceType) => inner.GetService(serviceType);

    public object GetKeyedService(Type serviceType, object serviceKey)
    {
        switch (serviceKey as string)
        {
            case "Microsoft.Maui.Controls.DisplayAlert":
                return new Func<Page, AlertArguments, Task<bool>>(ShowAlert);
            case "Microsoft.Maui.Controls.DisplayActionSheet":
                return new Func<Page, ActionSheetArguments, Task<string>>(AskActionSheet);
        }
        return (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
    }

    public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for key {serviceKey}");

    private Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        Alerts.Add($"{alert.Title}: {alert.Message}");
        Console.WriteLine($"[Alert] {alert.Title}: {alert.Message} [{alert.Cancel}]");
        return Task.FromResult(false);
    }

    private Task<string> AskActionSheet(Page page, ActionSheetArguments sheet)
    {
        var choices = sheet.Buttons.Prepend(sheet.Cancel).Where(b => b != null).ToList();
        Console.WriteLine($"[Choose] {sheet.Title}: {string.Join(" | ", choices)} (type one)");
        string answer = Console.ReadLine()?.Trim();
        return Task.FromResult(choices.FirstOrDefault(c => string.Equals(c, answer, StringComparison.OrdinalIgnoreCase)) ?? sheet.Cancel);
    }
}
