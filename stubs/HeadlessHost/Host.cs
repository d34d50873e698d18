// Stand-in for the WinUI host (src/WinUI/App.xaml.cs): it starts the app through
// MauiProgram.CreateMauiApp() with the platform stand-ins of Platform.cs, shows the Shell's pages
// as text and takes one command a line. It does the host's part and no more.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using SyvaRo.Models;

namespace SyvaRo.HeadlessHost;

public sealed class Host
{
    public HostLoop Loop { get; private set; }
    public HostServices Services { get; private set; }
    public HostLauncher Launcher { get; private set; }
    public Shell Shell { get; private set; }
    public Page CurrentPage { get; private set; }
    public string CurrentRoute => Shell.CurrentState?.Location?.ToString();

    private MauiContext context;
    private ShellContent shownContent;

    public static void Main()
    {
        var host = Start();
        Console.WriteLine("Commands: show | click NAME-OR-TEXT | tap LABEL-TEXT | type ENTRY-NAME TEXT | wait SECONDS | quit");
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            try { host.Run(line.Trim()); }
            catch (Exception ex) { Console.WriteLine("[Error] " + ex.Message); }
        }
    }

    /// <summary>Sets up the platform stand-ins, builds the app and shows its first page.</summary>
    public static Host Start()
    {
        var host = new Host { Loop = new HostLoop(), Launcher = new HostLauncher() };
        host.Loop.Enter();
        DispatcherProvider.SetCurrent(new HostDispatcher(host.Loop));

        // MAUI 10 keeps these setters internal, for the platform's own start-up: reflection stands in.
        SetDefault(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        SetDefault(typeof(Launcher), "SetDefault", host.Launcher);
        SetDefault(typeof(Browser), "SetDefault", host.Launcher);
        SetDefault(typeof(FilePicker), "SetDefault", new HostFilePicker());

        // The servers the app talks to are settings here, pointing at the stand-in server.
        Shared.contentUrl = Environment.GetEnvironmentVariable("SYVARO_CONTENT_URL") ?? Shared.contentUrl;
        Shared.blenderJSonUrl = Environment.GetEnvironmentVariable("SYVARO_BLENDER_JSON_URL") ?? Shared.blenderJSonUrl;
        Shared.BackendApiBaseUrl = Environment.GetEnvironmentVariable("SYVARO_API_URL") ?? Shared.BackendApiBaseUrl;

        MauiApp mauiApp = MauiProgram.CreateMauiApp();
        host.Services = new HostServices(mauiApp.Services);
        host.context = new MauiContext(host.Services);

        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        host.Attach(app, new HeadlessElementHandler());
        var window = (Window)((IApplication)app).CreateWindow(null);
        host.Attach(window, new HeadlessElementHandler());
        host.Shell = (Shell)window.Page;
        host.Attach(host.Shell, new HeadlessViewHandler());

        host.Settle();
        return host;
    }

    private static void SetDefault(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, new[] { implementation });

    private void Attach(Element element, IElementHandler handler)
    {
        handler.SetMauiContext(context);
        element.Handler = handler;
    }

    /// <summary>
    /// Runs the UI thread's work until it has been idle for idleMs (animations such as FadeTo end
    /// on a timer, so that is about a second), then shows the page the Shell went to, as a window
    /// would.
    /// </summary>
    public void Settle(int idleMs = 1000)
    {
        for (int i = 0; i < 20; i++)
        {
            Loop.Pump(idleMs);
            var content = Shell.CurrentItem?.CurrentItem?.CurrentItem;
            if (content == null || content == shownContent) return;

            shownContent = content;
            CurrentPage = (Page)((IShellContentController)content).GetOrCreateContent();
            if (CurrentPage.Handler == null) Attach(CurrentPage, new HeadlessViewHandler());
            Console.WriteLine("[Page] " + CurrentRoute);
        }
    }

    /// <summary>Runs the UI thread until the condition holds or the time is up.</summary>
    public bool WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Settle(100);
        }
        return true;
    }

    public void Run(string line)
    {
        string[] parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
        string arg = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "": return;
            case "show": break;
            case "click": Click(arg); break;
            case "tap": Tap(arg); break;
            case "type":
                string[] entry = arg.Split(' ', 2);
                Type(entry[0], entry.Length > 1 ? entry[1] : "");
                break;
            case "wait": WaitUntil(() => false, int.Parse(arg)); break;
            default: Console.WriteLine("Unknown command: " + parts[0]); return;
        }
        Settle();
        Console.WriteLine(string.Join(Environment.NewLine, Describe()));
    }

    // ---- What the page shows ----

    private IEnumerable<Element> VisibleElements(Element root)
    {
        if (root is VisualElement v && !v.IsVisible) yield break;
        yield return root;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var e in VisibleElements(child))
                yield return e;
    }

    /// <summary>The x:Name of each named element of the page.</summary>
    private Dictionary<Element, string> Names() =>
        CurrentPage.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(f => typeof(Element).IsAssignableFrom(f.FieldType))
            .Select(f => (Element: (Element)f.GetValue(CurrentPage), f.Name))
            .Where(x => x.Element != null)
            .GroupBy(x => x.Element).ToDictionary(g => g.Key, g => g.First().Name);

    public List<string> Describe()
    {
        var names = Names();
        var lines = new List<string> { "== " + CurrentRoute };
        foreach (var e in VisibleElements(CurrentPage))
        {
            string name = names.TryGetValue(e, out var n) ? n + ": " : "";
            string state = e is VisualElement { IsEnabled: false } ? " (disabled)" : "";
            switch (e)
            {
                case Label { Text.Length: > 0 } label: lines.Add(label.Text); break;
                case Button button: lines.Add($"[{name}{button.Text}]{state}"); break;
                case ImageButton when names.ContainsKey(e): lines.Add($"[{name.TrimEnd(' ', ':')}]{state}"); break;
                case Entry entry: lines.Add($"<{name}{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}>"); break;
                case CheckBox box: lines.Add((box.IsChecked ? "[x]" : "[ ]") + state); break;
                case ProgressBar bar: lines.Add($"{name}progress {bar.Progress:P0}"); break;
            }
        }
        return lines;
    }

    // ---- Input: found now, done on the UI thread at the next Settle ----

    private T Find<T>(string nameOrText, Func<T, string> text) where T : Element
    {
        var names = Names();
        var visible = VisibleElements(CurrentPage).OfType<T>().ToList();
        return visible.FirstOrDefault(e => names.TryGetValue(e, out var n) && n == nameOrText)
            ?? visible.FirstOrDefault(e => text(e)?.Replace('\u00A0', ' ') == nameOrText)
            ?? throw new InvalidOperationException($"No {typeof(T).Name} '{nameOrText}' is shown");
    }

    public void Click(string nameOrText)
    {
        var target = Find<View>(nameOrText, v => (v as Button)?.Text);
        if (!target.IsEnabled) throw new InvalidOperationException($"'{nameOrText}' is disabled");
        if (target is not IButtonController button) throw new InvalidOperationException($"'{nameOrText}' is not a button");
        Loop.Post(_ => button.SendClicked(), null);
    }

    /// <summary>Taps the nearest element around the label that has a tap recognizer.</summary>
    public void Tap(string labelText)
    {
        Element element = Find<Label>(labelText, l => l.Text);
        while (element != null)
        {
            var tap = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tap != null)
            {
                // SendTapped is internal: the platform's gesture handling calls it.
                var view = element;
                Loop.Post(_ => typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(tap, new object[] { view, null }), null);
                return;
            }
            element = element.Parent;
        }
        throw new InvalidOperationException($"Nothing around '{labelText}' takes a tap");
    }

    public void Type(string entryName, string text)
    {
        var entry = Find<Entry>(entryName, e => null);
        Loop.Post(_ => entry.Text = text, null);
    }
}
