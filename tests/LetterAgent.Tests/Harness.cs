/*
 * Test scaffolding that runs every WinForms test body on one shared STA thread, starts a Python
 * letter-server stub, and drives the agent through the WebView2 stub's controls. Ui.Run hands a
 * body to that thread and rethrows its exception on the caller. Ui.Until and Ui.When let a body
 * wait for a condition or act on dialogs while messages keep being pumped. Agent owns one test's
 * directories, server and settings, and its Dispose shuts the app down on the UI thread before
 * killing the server. Tests run one at a time because they share that thread and process-wide
 * environment variables.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LetterAgent.Tests;

/// <summary>One UI thread for every test: the bodies run on it and pump its message loop.</summary>
internal static class Ui
{
    /// <summary>
    /// Bodies are queued here and run in order on the single consumer thread.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();

    static Ui()
    {
        var thread = new Thread(() =>
        {
            // Installed so that awaits inside agent code resume on this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var action in Work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        // WinForms controls expect an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        // The exception is caught on the UI thread so the consumer loop keeps running; it is
        // rethrown on the waiting test thread instead.
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });
        done.Wait();
        // ExceptionDispatchInfo keeps the original stack trace when the exception is rethrown.
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Polls every 10 ms and throws TimeoutException naming what it waited for, after 25 s by
    /// default. It pumps messages only when called on the UI thread; elsewhere it just sleeps.
    /// </summary>
    public static void Until(Func<bool> condition, string what, int seconds = 25)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("waited for " + what);
            if (SynchronizationContext.Current is WindowsFormsSynchronizationContext) Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Acts on the first form of type T once it is open; a timer keeps ticking in modal loops.</summary>
    public static void When<T>(Action<T> act, Func<T, bool>? match = null) where T : Form
    {
        // A WinForms timer ticks through the message loop, so it also fires inside a modal
        // ShowDialog loop. It is disposed on the first match, before act runs, so act runs only
        // once.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match is null || match(f)));
            if (form is null) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    /// <summary>
    /// Matches by Name or by Text, searching depth-first, and throws if nothing matches.
    /// </summary>
    public static T Find<T>(Control root, string? name = null) where T : Control =>
        All(root).OfType<T>().First(c => name is null || c.Name == name || c.Text == name);

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Reads a private instance field by reflection.
    /// </summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner)!;
}

/// <summary>The letter-engine server stand-in on a free loopback port; its request lines are kept.</summary>
internal sealed class Server : IDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _lines = new();

    public Server(string files)
    {
        _process = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(Agent.Repo, "stubs", "letter_server.py")}\" --port 0 --token demo --models m1,m2 --owner Ivan --files \"{files}\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        var first = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("server did not start");
        Url = "http://127.0.0.1:" + first.Split(' ')[1];
        // A background thread keeps draining stdout, so the pipe never fills, and keeps every line
        // for Saw and Lines.
        new Thread(() => { for (string? l; (l = _process.StandardOutput.ReadLine()) is not null;) _lines.Enqueue(l); }) { IsBackground = true }.Start();
    }

    public string Url { get; }

    public string[] Lines => _lines.ToArray();

    public bool Saw(string pattern) => _lines.Any(l => Regex.IsMatch(l, pattern));

    public void Dispose()
    {
        try { _process.Kill(); } catch { }
        _process.Dispose();
    }
}

/// <summary>
/// A test's own AppData, server stand-in and slicer stand-in, and the agent started as Program
/// starts it: a TrayApp, whose window shows the WebView2 stand-in.
/// </summary>
internal sealed class Agent : IDisposable
{
    public static readonly string Bin = Path.GetDirectoryName(typeof(Agent).Assembly.Location)!;
    public static readonly string Repo = FindRepo();
    /// <summary>
    /// A fresh folder for each Agent, removed in Dispose.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "letteragent-" + Guid.NewGuid().ToString("N"));
    public readonly Server Server;
    public TrayApp? App;

    public Agent()
    {
        Directory.CreateDirectory(Files);
        // This variable is process-wide, which is one reason tests must not overlap.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Server = new Server(Files);
        File.Copy(Path.Combine(Repo, "stubs", "orca-slicer"), Slicer);
    }

    public string Files => Path.Combine(Root, "files");
    public string HotFolder => Path.Combine(Root, "hot");
    public string Slicer => Path.Combine(Root, "orca-slicer");
    public string Opened => Path.Combine(Root, "opened.txt");

    public AppSettings Settings(string? token = "demo", bool slicer = true) => new()
    {
        ServerBaseUrl = Server.Url, AgentToken = token, HotFolderPath = HotFolder, SlicerPath = slicer ? Slicer : null,
    };

    public AgentWindow Window => Application.OpenForms.OfType<AgentWindow>().Single();
    public WebView2 View => Window.Controls.OfType<WebView2>().Single();
    public string Source => View.CoreWebView2?.Source ?? "";
    public string[] Posted => Ui.Find<ListBox>(View, "messages").Items.Cast<string>().ToArray();

    /// <summary>Saves the settings and starts the agent; waits until the page has loaded.</summary>
    public Agent Start(AppSettings settings, string page = "/agent/ui")
    {
        settings.Save();
        App = new TrayApp(false, new EventWaitHandle(false, EventResetMode.AutoReset), null);
        // Must run on the UI thread, since only there does Ui.Until pump the loop that loads the
        // page. It waits for the address to hold the page path and for a posted message containing
        // "hello".
        Ui.Until(() => Source.Contains(page) && Posted.Any(m => m.Contains("\"hello\"")), "page " + page);
        return this;
    }

    /// <summary>Writes an SVG into the hot folder and returns its path.</summary>
    public string Svg(string name)
    {
        var path = Path.Combine(HotFolder, name);
        File.WriteAllText(path, "<svg/>");
        return path;
    }

    /// <summary>Types a message into the page's input line, as the page's script posts it.</summary>
    public void Send(string json)
    {
        // Single quotes become double quotes, so tests can write JSON without escaping; for
        // example {'a':1} becomes {"a":1}. Any apostrophe inside a value is changed too.
        Ui.Find<TextBox>(View, "input").Text = json.Replace('\'', '"');
        Ui.Find<Button>(View, "send").PerformClick();
    }

    public void Dispose()
    {
        if (App is not null) Ui.Run(() =>
        {
            // Other forms, such as an open dialog, are closed first; the list is copied first
            // because closing a form changes OpenForms.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f is not AgentWindow).ToList()) form.Close();
            App.ExitThread();
            Application.DoEvents();
        });
        Server.Dispose();
        try { Directory.Delete(Root, true); } catch { }
    }

    private static string FindRepo()
    {
        var dir = Bin;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return dir;
    }
}

/// <summary>The built exe started under Mono as a user starts it; killed when the test ends.</summary>
internal sealed class Exe : IDisposable
{
    private readonly Process _process;

    private Exe(Process process) => _process = process;

    /// <summary>
    /// The exe is run through mono, and the arguments are passed on as given.
    /// </summary>
    public static Exe Start(string exe, string args) =>
        new(Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false })!);

    public bool Exited => _process.HasExited;

    public void Dispose()
    {
        try { _process.Kill(); } catch { }
        _process.Dispose();
    }
}
