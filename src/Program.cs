/*
 * Starts the tray agent as a single instance per session. A named mutex detects a running copy,
 * and a second launch signals that copy through a named auto-reset event to show its window, then
 * exits. The first instance installs fatal-error handlers, parses the --autostart and --server
 * arguments, may exit after Updater.TryMigrateLegacyName, then creates the event and runs TrayApp
 * with it.
 */
namespace LetterAgent;

internal static class Program
{
    /// <summary>
    /// The Local\ prefix scopes both names to the current logon session, so each user session runs
    /// its own instance.
    /// </summary>
    private const string MutexName = @"Local\PWLetterEngineAgent";
    private const string ShowEventName = @"Local\PWLetterEngineAgent.Show";

    [STAThread]
    private static void Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

        // UI-thread exceptions go to ThreadException and are only logged, while exceptions on
        // other threads also show a dialog.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
        System.Windows.Forms.Application.ThreadException += (_, e) => ReportFatal(e.Exception, showDialog: false);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            ReportFatal(e.ExceptionObject as Exception, showDialog: true);

        bool autostart = args.Any(a => string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase));
        // Чтение адреса сервера при запуске: --server <host:port>
        string? serverOverride = ParseServerArg(args);

        // The mutex is owned from creation and held by the using until Main returns, so the name
        // stays taken for the app's lifetime.
        using var mutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
        if (!createdNew)
        {
            // Уже запущены: сигналим работающему экземпляру открыть главное окно и выходим.
            if (SignalExistingInstance()) return;
            // Reached when signalling fails, so the user is told in a message box instead.
            System.Windows.Forms.MessageBox.Show(
                "ObteNix уже запущен.\n\nИконка агента находится в области уведомлений (трей).",
                "PrinoRex",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        // When this reports true, the process exits before the show event or any UI is created.
        if (Updater.TryMigrateLegacyName()) return;

        // The event is created only by the mutex owner, and auto-reset means each Set releases a
        // single wait.
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        try
        {
            System.Windows.Forms.Application.Run(new TrayApp(autostart, showEvent, serverOverride));
        }
        catch (Exception ex)
        {
            ReportFatal(ex, showDialog: true);
        }
    }

    private static string? ParseServerArg(string[] args)
    {
        string? raw = null;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i] ?? string.Empty;
            // The first --server occurrence wins, either as "--server=x" or as "--server x"; a
            // trailing "--server" with no value is ignored.
            if (a.StartsWith("--server=", StringComparison.OrdinalIgnoreCase))
            {
                raw = a.Substring("--server=".Length);
                break;
            }
            if (string.Equals(a, "--server", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                raw = args[i + 1];
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(raw)) return null;

        // An invalid address is logged and dropped, so the app starts without an override instead
        // of failing.
        if (!AppSettings.TryValidateServerUrl(raw, out string normalized, out string? error))
        {
            Log.Write("--server: " + (error ?? "неверный адрес") + $" ({raw})");
            return null;
        }

        Log.Write("--server: " + normalized);
        return normalized;
    }

    /// <summary>Сообщает работающему экземпляру показать главное окно.</summary>
    private static bool SignalExistingInstance()
    {
        // Allows 20 tries at 100 ms, about two seconds, for the running instance to create its
        // event after taking the mutex.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                using var evt = EventWaitHandle.OpenExisting(ShowEventName);
                evt.Set();
                return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(100);   // второй экземпляр ещё только подходит к созданию события
            }
            catch { return false; }
        }
        return false;
    }

    /// <summary>Фатальные ошибки вместо тихого падения — в лог и, если нужно, диалогом.</summary>
    private static void ReportFatal(Exception? exception, bool showDialog)
    {
        // Logging is wrapped so that a failure inside the handler cannot raise a second exception.
        try { Log.Write("FATAL: " + (exception?.ToString() ?? "unknown error")); } catch { }
        if (!showDialog) return;
        try
        {
            System.Windows.Forms.MessageBox.Show(
                "Агент столкнулся с ошибкой:\n\n" + (exception?.Message ?? "неизвестная ошибка")
                + "\n\nПодробности: " + Log.LogPath,
                "PrinoRex — ошибка",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
        catch { }
    }
}
