/*
 * Hosts the agent's web interface from the configured server in an embedded WebView2 and exchanges
 * JSON messages with it, where every message carries source "pw-agent" and a type. Files handed to
 * HandleFile go through a FIFO queue with one active file at a time: the file is read, moved
 * through ConsumeFile and posted to the page as base64. The page's "done" reply lists download
 * links; those files are saved as 3MF, copied next to the moved source and opened in the
 * configured slicer, and then the next queued file becomes active. Without a valid token the form
 * shows an onboarding wizard instead, preferring the local companion file, and answers its steps
 * with onboarding-result messages. Finishing the wizard raises OnboardingCompleted so the host can
 * persist the settings and call ApplySettings. The fields _activeFile, _queue, _pageReady,
 * _sending and _downloading gate these flows, and the window hides on close until AllowClose is
 * called.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LetterAgent;

/// <summary>Form agent with letter-engine/agent/ui, loading SVG into WebView2 and auto-opening 3MF.</summary>
public sealed class AgentWindow : Form
{
    /// <summary>
    /// Sent in the "hello" message after every successful navigation, so the page can check that it
    /// understands this message format.
    /// </summary>
    private const int ProtocolVersion = 1;
    /// <summary>
    /// Limit on files waiting behind the active one. With one active file and 10 queued, an 11th
    /// distinct arrival is passed to IgnoreFile instead of being queued.
    /// </summary>
    private const int MaxQueue = 10;

    private readonly WebView2 _webView;
    /// <summary>
    /// Pending file paths in arrival order. The active file is never in this queue; CompleteActive
    /// dequeues the next one.
    /// </summary>
    private readonly Queue<string> _queue = new();
    private AppSettings _settings;
    /// <summary>
    /// Comma-joined model ids from the last good token check or set-models call. Null means the
    /// check failed, and NavigateToUi then falls back to onboarding with "invalid". An empty id
    /// list gives "", which still counts as non-null.
    /// </summary>
    private string? _modelsQuery;
    private string? _ownerName;
    /// <summary>
    /// Client for the current server and token; ApplySettings replaces it. HandleDoneAsync captures
    /// it into a local before its downloads begin.
    /// </summary>
    private ApiClient _api;
    /// <summary>
    /// Client that ApplySettings replaced while a download was running. The finally block of
    /// HandleDoneAsync, or Dispose, releases it.
    /// </summary>
    private ApiClient? _retiredApi;
    /// <summary>
    /// Normalized token. While it is null, no agent headers are injected and the UI page is never
    /// opened.
    /// </summary>
    private string? _token;
    /// <summary>
    /// Path of the file currently being processed. After a successful ConsumeFile it is switched to
    /// the moved path, so later steps target the new location.
    /// </summary>
    private string? _activeFile;
    /// <summary>
    /// True only after a successful NavigationCompleted. It is cleared before each UI navigation or
    /// reload, and files are posted only while it is true.
    /// </summary>
    private bool _pageReady;
    /// <summary>
    /// Stops SendActiveFileAsync from running twice at once. Both ActivateFile and
    /// NavigationCompleted can start it.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// True while HandleDoneAsync is downloading. A second "done" is ignored, and ApplySettings
    /// retires the old client instead of disposing it.
    /// </summary>
    private bool _downloading;
    private bool _initialized;
    private bool _allowClose;
    private bool _disposed;
    /// <summary>
    /// The WebResourceRequested filter registered right now. UpdateRequestFilter keeps it so the
    /// old pattern can be removed when the server origin changes.
    /// </summary>
    private string? _filterPattern;
    /// <summary>
    /// Limits the /agent/ui 404 notice to one per UI navigation; NavigateToUi resets it.
    /// </summary>
    private bool _uiNotFoundReported;
    /// <summary>
    /// The single slicer settings window, if open. FormClosed sets it back to null.
    /// </summary>
    private Form? _slicerSettingsForm;
    /// <summary>Локальный wizard был сознательно показан (offline):
    /// его статус не затирается «Интерфейс готов» — который WebView присылает
    /// при КАЖДОМ открытии даже локального файла.</summary>
    private bool _onboardingLocal;

    /// <summary>Moves the file and returns its new path.</summary>
    public Func<string, string>? ConsumeFile { get; set; }

    /// <summary>Called when a file cannot be accepted (queue overflow) — move it to ignored/.</summary>
    public Action<string>? IgnoreFile { get; set; }
    /// <summary>
    /// Short status lines for the host to display. Raised from page messages, navigation results,
    /// queue changes and downloads.
    /// </summary>
    public event Action<string>? StatusChanged;
    public event Action? SettingsRequested;
    /// <summary>Raised when the user asks to set up the slicer.</summary>
    public event Action? SlicerSetupRequested;
    /// <summary>User message (status "Error"/"Done" banners on the agent page are NOT visible on tray).</summary>
    public event Action<string>? UserNotification;

    /// <summary>
    /// Only stores settings and builds the form and an empty WebView2 here. The browser core is
    /// created later in InitializeAsync, so no web calls happen before Load.
    /// </summary>
    public AgentWindow(AppSettings settings)
    {
        _settings = settings.Clone();
        _token = AppSettings.NormalizeToken(_settings.AgentToken);
        // The client receives the raw AgentToken, while _token holds the normalized value used for
        // headers and checks.
        _api = new ApiClient(_settings.EffectiveServerUrl, _settings.AgentToken);

        Text = "PrinoRex — агент";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 600);
        Size = new Size(1180, 780);
        ShowInTaskbar = true;
        Font = new Font("Segoe UI", 9F);

        _webView = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_webView);

        // Setup is deferred to the form's Load event. FormClosing is hooked so that a user close
        // hides the window instead of destroying it.
        Load += OnLoadAsync;
        FormClosing += OnFormClosing;
    }

    /// <summary>
    /// Event handlers must return void. InitializeAsync catches its own exceptions, so nothing
    /// escapes this async void method.
    /// </summary>
    private async void OnLoadAsync(object? sender, EventArgs e)
    {
        await InitializeAsync();
    }

    /// <summary>
    /// Runs at most once. It creates the browser environment in the agent's data folder, hooks all
    /// core events, and then picks the first page: onboarding when there is no token, otherwise the
    /// UI or onboarding depending on the token check.
    /// </summary>
    private async Task InitializeAsync()
    {
        if (_initialized || _disposed)
            return;

        try
        {
            Directory.CreateDirectory(AppSettings.WebViewDir);
            var env = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: AppSettings.WebViewDir);
            // The form can be disposed while the environment is being created. Every await is
            // followed by a _disposed check so that no work continues on a dead control.
            if (_disposed)
                return;
            await _webView.EnsureCoreWebView2Async(env);
            if (_disposed)
                return;

            // A null core after a successful EnsureCoreWebView2Async is turned into an exception,
            // which is reported through the general catch below.
            var core = _webView.CoreWebView2
                ?? throw new InvalidOperationException("WebView2 не инициализировался.");

            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = true;

            core.NavigationCompleted += OnNavigationCompleted;
            core.NavigationStarting += OnNavigationStarting;
            core.WebMessageReceived += OnWebMessageReceived;
            core.WebResourceRequested += OnWebResourceRequested;
            core.WebResourceResponseReceived += OnWebResourceResponseReceived;
            core.NewWindowRequested += OnNewWindowRequested;
            core.ProcessFailed += OnProcessFailed;

            // Set before the token check awaits, so an ApplySettings arriving during the check
            // already triggers its own reload.
            _initialized = true;

            if (string.IsNullOrWhiteSpace(_token))
            {
                NavigateToOnboarding(null);
            }
            else
            {
                // Ok opens the UI and starts the background profile check. Rejected leads to
                // onboarding with "invalid", and any other state, such as an unreachable server,
                // to "offline".
                var state = await LoadModelsAsync();
                if (state == ApiClient.AgentTokenState.Ok)
                {
                    NavigateToUi();
                    EnsurePrinterProfileAsync();
                }
                else
                {
                    NavigateToOnboarding(state == ApiClient.AgentTokenState.Rejected ? "invalid" : "offline");
                }
            }
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (_disposed)
                return;
            ShowFatal(
                "Не установлен компонент Microsoft Edge WebView2 Runtime.\n\n" +
                "Скачайте и установите его:\n" +
                "https://go.microsoft.com/fwlink/p/?LinkId=2124703\n\n" +
                "После установки перезапустите агент.");
        }
        catch (Exception ex)
        {
            Log.Write("WebView init ERROR: " + ex.Message);
            if (_disposed)
                return;
            ShowFatal("Не удалось открыть интерфейс агента:\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Logs the message on a single line, with line breaks replaced by spaces, and then tries a
    /// modal box. If the box cannot be shown, the log entry is all that remains.
    /// </summary>
    private void ShowFatal(string message)
    {
        Log.Write("FATAL UI: " + message.Replace("\r", " ").Replace("\n", " "));
        try
        {
            MessageBox.Show(this, message, "PrinoRex — агент",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch
        {
        }
    }

    /// <summary>Go to /agent/ui — or onboarding if the token has been removed.</summary>
    private void NavigateToUi()
    {
        // Returns before initialization, when there is no core yet. Without a token or model list
        // it shows onboarding rather than an empty catalog.
        var core = _webView.CoreWebView2;
        if (core is null)
            return;

        if (string.IsNullOrWhiteSpace(_token))
        {
            NavigateToOnboarding(null);
            return;
        }

        if (_modelsQuery is null)
        {
            NavigateToOnboarding("invalid");
            return;
        }

        // The header filter must be in place before Navigate, so that the very first request to a
        // new server already carries the agent headers.
        UpdateRequestFilter(core);

        // The page counts as not ready until NavigationCompleted. A file arriving in between stays
        // active and is sent from that handler instead.
        _pageReady = false;
        _uiNotFoundReported = false;
        _onboardingLocal = false;
        var url = _settings.EffectiveServerUrl + "/agent/ui";
        var pars = new List<string>();
        // Example: models "a,b" and owner "X Y" produce models=a%2Cb&owner=X%20Y, then the slicer
        // parameter. EscapeDataString also encodes the comma.
        if (_modelsQuery is not null)
            pars.Add("models=" + Uri.EscapeDataString(_modelsQuery));
        if (!string.IsNullOrWhiteSpace(_ownerName))
            pars.Add("owner=" + Uri.EscapeDataString(_ownerName!));
        // The slicer kind is always appended. When that kind is not "orca", profiles=off is added
        // as well.
        pars.Add("slicer=" + Uri.EscapeDataString(AppSettings.SlicerKind(_settings.SlicerPath)));
        if (!string.Equals(AppSettings.SlicerKind(_settings.SlicerPath), "orca", StringComparison.OrdinalIgnoreCase))
            pars.Add("profiles=off");
        // Always true, because the slicer parameter is always present.
        if (pars.Count > 0)
            url += "?" + string.Join("&", pars);
        Log.Write("Navigate: " + url);
        try
        {
            core.Navigate(url);
        }
        catch (Exception ex)
        {
            Log.Write("Navigate ERROR: " + ex.Message);
            UserNotification?.Invoke("Не удалось открыть страницу агента: " + ex.Message);
        }
    }

    /// <summary>Add token header only to requests from agent origin (not user links of slicer).</summary>
    private void UpdateRequestFilter(CoreWebView2 core)
    {
        var origin = GetOrigin(_settings.EffectiveServerUrl);
        if (origin is null)
            return;

        var pattern = origin + "/*";
        if (string.Equals(_filterPattern, pattern, StringComparison.OrdinalIgnoreCase))
            return;

        // Removing the old pattern keeps the handler from receiving requests to the previous
        // server. A failure to remove is ignored.
        if (_filterPattern is not null)
        {
            try
            {
                core.RemoveWebResourceRequestedFilter(_filterPattern, CoreWebView2WebResourceContext.All);
            }
            catch
            {
            }
        }

        core.AddWebResourceRequestedFilter(pattern, CoreWebView2WebResourceContext.All);
        _filterPattern = pattern;
    }

    private static string? GetOrigin(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            return null;
        return u.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// The filter only narrows which requests raise this event. The token and IsServerRequest
    /// checks here decide whether the three agent headers are actually set.
    /// </summary>
    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (_token is null)
            return;
        if (!IsServerRequest(e.Request.Uri))
            return;

        try
        {
            e.Request.Headers.SetHeader("x-agent-key", _token);
            e.Request.Headers.SetHeader("x-agent-device", DeviceId.Value);
            e.Request.Headers.SetHeader("x-agent-device-name", DeviceId.NameHeaderValue);
        }
        catch (Exception ex)
        {
            Log.Write("Header inject ERROR: " + ex.Message);
        }
    }

    /// <summary>
    /// Requires the scheme, host and port to match exactly. Uri fills in default ports, so an
    /// explicit :443 and no port compare equal under https. Any other host, or the same host under
    /// http, gets no headers.
    /// </summary>
    private bool IsServerRequest(string requestUri)
    {
        if (!Uri.TryCreate(requestUri, UriKind.Absolute, out var req))
            return false;
        if (!Uri.TryCreate(_settings.EffectiveServerUrl, UriKind.Absolute, out var server))
            return false;

        return string.Equals(req.Scheme, server.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(req.Host, server.Host, StringComparison.OrdinalIgnoreCase) &&
               req.Port == server.Port;
    }

    /// <summary>
    /// Success marks the page ready, sends "hello" and delivers any active file that was waiting.
    /// OperationCanceled means a newer navigation replaced this one and is ignored.
    /// </summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_disposed)
            return;
        if (!e.IsSuccess)
        {
            // Navigate superseded (switch to Orca 3D viewer, redirect) — not a failure.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                return;

            _pageReady = false;
            Log.Write("Navigation failed: " + e.WebErrorStatus);
            UserNotification?.Invoke(
                "Не удалось загрузить интерфейс агента (" + e.WebErrorStatus + ").\n" +
                "Проверьте адрес сервера и интернет.");
            StatusChanged?.Invoke("Интерфейс не загружен");
            return;
        }

        _pageReady = true;
        PostJson(new { source = "pw-agent", type = "hello", protocolVersion = ProtocolVersion });
        // While the local wizard is showing, its own status is kept instead of the generic
        // "interface ready" text.
        if (!_onboardingLocal)
            StatusChanged?.Invoke("Интерфейс готов");
        Log.Write("Page ready: " + _settings.EffectiveServerUrl + "/agent/ui");

        // Covers files that arrived before the page loaded, and reloads during processing. The
        // _sending flag prevents a second post if ActivateFile already started one.
        if (_activeFile is not null)
            _ = SendActiveFileAsync();
    }

    /// <summary>
    /// Accepts messages only from the server origin or the local onboarding file. The JSON must be
    /// an object with source "pw-agent" and a string type, and unknown types are ignored. Parse
    /// errors and handler failures are caught and only logged.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var sourceUri = e.Source;
            if (string.IsNullOrEmpty(sourceUri) ||
                (!IsServerRequest(sourceUri) &&
                 !(sourceUri.StartsWith("file://", StringComparison.OrdinalIgnoreCase) && IsLocalCompanion(sourceUri))))
            {
                Log.Write("WebMessage ignored from: " + sourceUri);
                return;
            }

            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return;

            if (!root.TryGetProperty("source", out var source) ||
                source.GetString() != "pw-agent")
            {
                return;
            }

            if (!root.TryGetProperty("type", out var type))
                return;

            switch (type.GetString())
            {
                case "status":
                    // "text" is preferred and "message" is the fallback. Because ReadString maps
                    // blank strings to null, a blank text also falls through.
                    var statusText = ReadString(root, "text") ?? ReadString(root, "message");
                    if (!string.IsNullOrWhiteSpace(statusText))
                    {
                        StatusChanged?.Invoke(statusText!);
                        Log.Write("Page status: " + statusText);
                    }
                    break;
                case "error":
                    var message = ReadString(root, "message") ??
                                  ReadString(root, "text") ??
                                  "Неизвестная ошибка на странице агента.";
                    Log.Write("Page error: " + message);
                    UserNotification?.Invoke(message);
                    StatusChanged?.Invoke("Ошибка");
                    // A page-side error ends the active file without downloading anything and
                    // activates the next queued file.
                    CompleteActive();
                    break;
                case "done":
                    var downloadUrl = ReadString(root, "downloadUrl");
                    var name = ReadString(root, "name");
                    var mapUrl = ReadString(root, "mapUrl");
                    var files = ReadFiles(root);
                    await HandleDoneAsync(downloadUrl, name, mapUrl, files);
                    break;
                case "onboarding-state":
                    // Reports the current token presence, saved hot folder and slicer, so the
                    // wizard can prefill its steps on a repeated setup.
                    OnboardingReply("state", true, null,
                        hasToken: !string.IsNullOrWhiteSpace(AppSettings.NormalizeToken(_settings.AgentToken)),
                        folder: ResolveHotFolderForWizard(),
                        slicer: _settings.SlicerPath,
                        slicerName: string.IsNullOrWhiteSpace(_settings.SlicerPath)
                            ? null : Path.GetFileName(_settings.SlicerPath));
                    break;
                case "onboarding-check-token":
                    await HandleOnboardingTokenAsync(ReadString(root, "token"));
                    break;
                case "onboarding-pick-folder":
                    HandleOnboardingFolder();
                    break;
                case "onboarding-detect-slicer":
                    HandleOnboardingDetectSlicer();
                    break;
                case "onboarding-pick-slicer":
                    HandleOnboardingPickSlicer();
                    break;
                case "onboarding-download-slicer":
                    // Opens the server's slicer download address in the default browser through
                    // OpenExternal.
                    OpenExternal(_settings.EffectiveServerUrl + "/agent/slicer/latest");
                    break;
                case "onboarding-finish":
                    HandleOnboardingFinish(root);
                    break;
                case "onboarding-scan":
                    await HandleOnboardingScanAsync();
                    break;
                case "onboarding-prepare":
                    await HandleOnboardingPrepareAsync(root);
                    break;
                case "onboarding-open-slicer":
                    HandleOnboardingOpenSlicer(root);
                    break;
                case "onboarding-find-printer":
                    HandleOnboardingFindPrinter();
                    break;
                case "open-settings":
                    SettingsRequested?.Invoke();
                    break;
                // "open-external" always leaves the agent, while "open-url" below opens server
                // pages in the in-app settings window.
                case "open-external":
                    var url = ReadString(root, "url");
                    if (url is not null)
                        OpenExternal(url);
                    break;
                case "open-url":
                    // In-app: the slicer's own settings page (e.g.
                    // /agent/slicer-settings) stays inside the agent.
                    var innerUrl = ReadString(root, "url");
                    if (innerUrl is not null)
                        ShowSlicerSettings(innerUrl);
                    break;
                case "set-models":
                    await HandleSetModelsAsync(root);
                    break;
                case "model-request":
                    await HandleModelRequestAsync(root);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Write("WebMessage ERROR: " + ex.Message);
        }
    }

    // ── Navigation: web pages stay inside, other protocols go to the system handler ──

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var uri = e.Uri;
        if (string.IsNullOrEmpty(uri))
            return;

        if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
            uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (uri.StartsWith("file://", StringComparison.OrdinalIgnoreCase) && IsLocalCompanion(uri))
            return;

        e.Cancel = true;
        OpenExternal(uri);
    }

    // ── Onboarding wizard ──

    /// <summary>Reply to the page as an onboarding-result message.</summary>
    private void OnboardingReply(string step, bool ok, string? error,
        bool hasToken = false, string? folder = null, string? slicer = null,
        string? slicerName = null, string? token = null, string? printerHost = null)
    {
        PostJson(new
        {
            source = "pw-agent",
            type = "onboarding-result",
            step,
            ok,
            error,
            hasToken,
            folder,
            slicer,
            slicerName,
            token,
            profileInstalled = PrinterProfileStore.IsInstalled(_settings),
            printerHost = printerHost ?? _settings.PrinterHost
        });
    }

    /// <summary>Hot folder for the wizard for repeated setups: taken from the saved config.</summary>
    private static string? ResolveHotFolderForWizard()
    {
        var loaded = AppSettings.Load();
        if (!string.IsNullOrWhiteSpace(loaded.HotFolderPath))
            return loaded.HotFolderPath;
        return null;
    }

    /// <summary>Step 1: token typed/pasted by the user — verify it against the server.</summary>
    private async Task HandleOnboardingTokenAsync(string? raw)
    {
        var token = AppSettings.NormalizeToken(raw);
        if (string.IsNullOrWhiteSpace(token))
        {
            OnboardingReply("token", false, "Вставьте токен клиента.");
            return;
        }

        using var api = new ApiClient(_settings.EffectiveServerUrl, token);
        var (state, _, _) = await api.CheckTokenAsync();
        switch (state)
        {
            case ApiClient.AgentTokenState.Ok:
                OnboardingReply("token", true, null, token: token);
                break;
            case ApiClient.AgentTokenState.Rejected:
                OnboardingReply("token", false,
                    "Токен не принят. Проверьте, что он скопирован целиком.");
                break;
            default:
                OnboardingReply("token", false,
                    "Сервер недоступен. Проверьте интернет и повторите.");
                break;
        }
    }

    /// <summary>Step 2 → folder dialog; checks the folder is writable.</summary>
    private void HandleOnboardingFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Выберите рабочую папку для файлов из CorelDRAW",
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            OnboardingReply("folder", false, null);
            return;
        }

        var badFolder = ValidateFolder(dialog.SelectedPath);
        OnboardingReply("folder", badFolder is null, badFolder, folder: dialog.SelectedPath);
    }

    /// <summary>Null on success; otherwise a message for the page.</summary>
    private static string? ValidateFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            var probe = Path.Combine(path, ".pw-write-test");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return null;
        }
        catch (Exception ex)
        {
            return "Папка недоступна для записи: " + ex.Message;
        }
    }

    /// <summary>Step 3: try to find OrcaSlicer in standard locations.</summary>
    private void HandleOnboardingDetectSlicer()
    {
        var found = FindSlicer();
        if (found is null)
        {
            OnboardingReply("slicer", false,
                "OrcaSlicer не найден. Укажите путь вручную или скачайте его.");
            return;
        }

        OnboardingReply("slicer", true, null, slicer: found, slicerName: Path.GetFileName(found));
    }

    /// <summary>
    /// Checks the per-user install folder, then Program Files, then a folder directly under local
    /// app data, each with two executable spellings. The first existing file wins, and a check that
    /// throws is skipped.
    /// </summary>
    private static string? FindSlicer()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        string[] candidates =
        {
            Path.Combine(local, "Programs", "OrcaSlicer", "orca-slicer.exe"),
            Path.Combine(local, "Programs", "OrcaSlicer", "OrcaSlicer.exe"),
            Path.Combine(programs, "OrcaSlicer", "orca-slicer.exe"),
            Path.Combine(programs, "OrcaSlicer", "OrcaSlicer.exe"),
            Path.Combine(local, "OrcaSlicer", "orca-slicer.exe"),
            Path.Combine(local, "OrcaSlicer", "OrcaSlicer.exe"),
        };

        foreach (var candidate in candidates)
        {
            try
            {
                if (File.Exists(candidate))
                    return candidate;
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>Step 3: path to the slicer chosen manually.</summary>
    private void HandleOnboardingPickSlicer()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Укажите путь к OrcaSlicer",
            Filter = "OrcaSlicer (orca-slicer.exe)|*.exe"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            OnboardingReply("slicer", false, null);
            return;
        }

        var exists = File.Exists(dialog.FileName);
        OnboardingReply("slicer", exists,
            exists ? null : "Файл не найден.",
            slicer: dialog.FileName, slicerName: Path.GetFileName(dialog.FileName));
    }

    /// <summary>Step 4: save the config with the values collected by the page.</summary>
    private void HandleOnboardingFinish(JsonElement root)
    {
        FinalizeOnboarding(root, openOrca: false);
    }

    /// <summary>Final button: save settings and open OrcaSlicer with the finished printer profile.</summary>
    private void HandleOnboardingOpenSlicer(JsonElement root)
    {
        FinalizeOnboarding(root, openOrca: true);
    }

    /// <summary>Save settings; optionally open OrcaSlicer with an already prepared profile.</summary>
    private void FinalizeOnboarding(JsonElement root, bool openOrca)
    {
        var token = AppSettings.NormalizeToken(ReadString(root, "token"));
        var folder = ReadString(root, "folder");
        var slicer = ReadString(root, "slicer");

        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(slicer))
        {
            OnboardingReply("finish", false, "Заполните все шаги мастера.");
            return;
        }

        var settings = _settings.Clone();
        settings.AgentToken = token;
        settings.HotFolderPath = folder;
        settings.SlicerPath = slicer;
        // An absent printer host is passed through NormalizePath and stored as whatever that
        // returns. The host is not validated here, unlike in the prepare step.
        settings.PrinterHost = AppSettings.NormalizePath(ReadString(root, "printerHost"));
        settings.AutoStart = _settings.AutoStart;

        OnboardingReply("finish", true, null);
        OnboardingCompleted?.Invoke(settings);

        if (openOrca && !string.IsNullOrWhiteSpace(slicer))
        {
            try
            {
                // The slicer is started with no arguments; the profile is expected to be in place
                // from the prepare step.
                Process.Start(new ProcessStartInfo { FileName = slicer, UseShellExecute = true });
                Log.Write("Orca opened from onboarding: " + slicer);
            }
            catch (Exception ex)
            {
                Log.Write("Open Orca ERROR: " + ex.Message);
                UserNotification?.Invoke("Не удалось открыть OrcaSlicer: " + ex.Message);
            }
        }
    }

    /// <summary>Raised after the user saves onboarding; TrayApp applies and saves the config.</summary>
    public event Action<AppSettings>? OnboardingCompleted;

    /// <summary>Onboarding step 2: LAN printer scan.</summary>
    private async Task HandleOnboardingScanAsync()
    {
        try
        {
            var list = await PrinterDiscovery.DiscoverAsync(null, CancellationToken.None);
            var payloads = list.Where(d => d.IsPrinter)
                .Select(d => new { name = d.Name, ip = d.Ip, mac = d.Mac ?? "" })
                .ToList();
            PostJson(new
            {
                source = "pw-agent",
                type = "onboarding-result",
                step = "scan",
                ok = true,
                printers = payloads
            });
        }
        catch (Exception ex)
        {
            Log.Write("Onboarding scan ERROR: " + ex.Message);
            PostJson(new
            {
                source = "pw-agent",
                type = "onboarding-result",
                step = "scan",
                ok = false,
                error = "Поиск не удался — проверьте сеть и повторите.",
                printers = Array.Empty<object?>()
            });
        }
    }

    /// <summary>Onboarding step 3: download and install the profile for the selected printer.</summary>
    private async Task HandleOnboardingPrepareAsync(JsonElement root)
    {
        var token = AppSettings.NormalizeToken(ReadString(root, "token"));
        var slicer = ReadString(root, "slicer");
        var printerHost = AppSettings.NormalizePath(ReadString(root, "printerHost"));

        // Rejected before any network work when the host is blank or fails IsValidHost. The reply
        // echoes the host back so the page can show what was checked.
        if (string.IsNullOrWhiteSpace(printerHost) || !PrinterDiscovery.IsValidHost(printerHost))
        {
            OnboardingReply("prepare", false,
                "Адрес принтера не задан — вернитесь к поиску и выберите принтер.",
                printerHost: printerHost);
            return;
        }

        var settings = _settings.Clone();
        settings.SlicerPath = slicer;
        settings.PrinterHost = printerHost;

        using var api = new ApiClient(_settings.EffectiveServerUrl, token);
        var progress = new Progress<string>(msg => PostOnboardingProgress(msg));
        try
        {
            PostOnboardingProgress("Ставим профиль PW1200 HQ…");
            var installed = await PrinterProfileStore.EnsureAsync(settings, api, progress);

            PostOnboardingProgress("Привязываем принтер…");

            // Success is decided by IsInstalled after the attempt, not by what EnsureAsync
            // returned. When the slicer config root cannot be found, the message asks the user to
            // start the slicer once.
            if (!PrinterProfileStore.IsInstalled(settings))
            {
                var reason = OrcaProfiles.ConfigRoot(settings.SlicerPath) == null
                    ? "OrcaSlicer не найден или ещё не запускался. Запустите OrcaSlicer один раз и повторите."
                    : "Не удалось установить профиль — проверьте подключение к интернету и повторите.";
                OnboardingReply("prepare", false, reason, printerHost: printerHost);
            }
            else
            {
                OnboardingReply("prepare", true, null, printerHost: printerHost);
            }
        }
        catch (Exception ex)
        {
            Log.Write("Onboarding prepare ERROR: " + ex.Message);
            OnboardingReply("prepare", false,
                "Не удалось подготовить печать: " + ex.Message,
                printerHost: printerHost);
        }
    }

    /// <summary>Short progress line to the onboarding page (overwrites the previous one).</summary>
    private void PostOnboardingProgress(string text)
    {
        PostJson(new { source = "pw-agent", type = "onboarding-progress", text });
    }

    /// <summary>Manual printer address: one IP picker, reply via onboarding-result / find-printer.</summary>
    private void HandleOnboardingFindPrinter()
    {
        var picked = PrinterDiscovery.PickPrinter(this);
        PostJson(new
        {
            source = "pw-agent",
            type = "onboarding-result",
            step = "find-printer",
            ok = !string.IsNullOrWhiteSpace(picked),
            printerHost = picked
        });
    }

    /// <summary>Background reinstall of the printer profile if it is missing.</summary>
    private async void EnsurePrinterProfileAsync()
    {
        var settings = _settings.Clone();
        try
        {
            var progress = new Progress<string>(msg => Log.Write("Printer profile: " + msg));
            if (await PrinterProfileStore.EnsureAsync(settings, _api, progress))
                UserNotification?.Invoke("Профиль PW1200 HQ восстановлен.");
        }
        catch (Exception ex)
        {
            Log.Write("Printer profile ERROR: " + ex.Message);
        }
    }

    /// <summary>Only the agent's own wizard is allowed to load from a local file://.</summary>
    private static bool IsLocalCompanion(string uri)
    {
        try
        {
            var local = new Uri(uri).LocalPath;
            var expected = Updater.CompanionPath("letter-onboarding.html");
            return string.Equals(Path.GetFullPath(local), Path.GetFullPath(expected),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Open the slicer's own settings page INSIDE the agent (its own window).
    /// External links inside it still go to the default browser.</summary>
    private void ShowSlicerSettings(string url)
    {
        // Only the agent's own server — anything else goes to the browser.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            !Uri.TryCreate(_settings.EffectiveServerUrl, UriKind.Absolute, out var server) ||
            !string.Equals(u.Host, server.Host, StringComparison.OrdinalIgnoreCase))
        {
            OpenExternal(url);
            return;
        }
        try
        {
            if (_slicerSettingsForm is { IsDisposed: false })
            {
                _slicerSettingsForm.Activate();
                var existing = _slicerSettingsForm.Controls.OfType<WebView2>().FirstOrDefault();
                existing?.CoreWebView2?.Navigate(url);
                return;
            }

            var form = new Form
            {
                Text = "PrinoRex — настройки печати без профиля",
                StartPosition = FormStartPosition.CenterParent,
                MinimumSize = new Size(760, 520),
                Size = new Size(980, 720),
                ShowInTaskbar = false,
                Icon = Icon!,
                Font = new Font("Segoe UI", 9F)
            };
            // This view gets no WebResourceRequested handler, so its requests carry no agent
            // headers. It is created with the default environment rather than the agent's data
            // folder.
            var view = new WebView2 { Dock = DockStyle.Fill };
            form.Controls.Add(view);
            view.CoreWebView2InitializationCompleted += (_, args) =>
            {
                if (!args.IsSuccess) return;
                var core = view.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.NewWindowRequested += (_, e2) =>
                {
                    e2.Handled = true;
                    OpenExternal(e2.Uri);
                };
                // In the settings window, data and about pages load, as do http or https pages on
                // the server host. Everything else is cancelled and handed to OpenExternal, which
                // applies its own scheme whitelist.
                core.NavigationStarting += (_, e2) =>
                {
                    var target = e2.Uri ?? string.Empty;
                    if (target.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                        target.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                        return;
                    if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        if (Uri.TryCreate(target, UriKind.Absolute, out var targetUri) &&
                            Uri.TryCreate(_settings.EffectiveServerUrl, UriKind.Absolute, out var serverUri) &&
                            string.Equals(targetUri.Host, serverUri.Host, StringComparison.OrdinalIgnoreCase))
                            return; // internal agent page — allow inside the window
                    }

                    e2.Cancel = true;
                    OpenExternal(target);
                };
            };
            // Closing the window clears the field, so the next request builds a new window, and
            // disposes the view.
            form.FormClosed += (_, _) =>
            {
                _slicerSettingsForm = null;
                view.Dispose();
            };
            _slicerSettingsForm = form;
            form.Show(this);
            // The navigation continues on the UI context because WebView2 calls must run on the
            // thread that created the control. Initialization failures are only logged.
            _ = view.EnsureCoreWebView2Async().ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    Log.Write("Slicer settings WebView ERROR: " + t.Exception?.GetBaseException().Message);
                    return;
                }
                try { view.CoreWebView2?.Navigate(url); }
                catch (Exception ex) { Log.Write("Slicer settings navigate ERROR: " + ex.Message); }
            }, TaskScheduler.FromCurrentSynchronizationContext());
            Log.Write("Slicer settings opened: " + url);
        }
        catch (Exception ex)
        {
            // If building the window fails, the URL falls back to the default browser.
            Log.Write("Slicer settings ERROR: " + ex.Message);
            OpenExternal(url);
        }
    }

    /// <summary>http/https/mailto/tel links — in the default browser/mail client (protocol whitelist).</summary>
    private static void OpenExternal(string url)
    {
        if (!url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write("OpenExternal ERROR: " + ex.Message);
        }
    }

    /// <summary>Onboarding page: local file (freshly installed version) or the server page.</summary>
    private void NavigateToOnboarding(string? error)
    {
        var core = _webView.CoreWebView2;
        if (core is null)
            return;

        var localPage = Updater.CompanionPath("letter-onboarding.html");
        if (File.Exists(localPage))
        {
            try
            {
                var target = new Uri(localPage).AbsoluteUri +
                             (string.IsNullOrEmpty(error) ? string.Empty : "?error=" + error);
                Log.Write("Navigate: " + target);
                // Set before Navigate, so the NavigationCompleted that follows keeps the wizard's
                // status instead of announcing the UI.
                _onboardingLocal = true;
                core.Navigate(target);
                return;
            }
            catch (Exception ex)
            {
                Log.Write("Navigate local onboarding ERROR: " + ex.Message);
            }
        }

        _onboardingLocal = false;
        var url = _settings.EffectiveServerUrl + "/agent/onboarding" +
                  (string.IsNullOrEmpty(error) ? string.Empty : "?error=" + error);
        Log.Write("Navigate: " + url);
        try
        {
            core.Navigate(url);
        }
        catch (Exception ex)
        {
            Log.Write("Navigate onboarding ERROR: " + ex.Message);
        }
    }

    /// <summary>
    /// Same decision as at startup, repeated after ApplySettings. A token that was removed leads to
    /// the wizard without an error.
    /// </summary>
    private async Task ReloadAfterSettingsAsync()
    {
        if (string.IsNullOrWhiteSpace(_token))
        {
            NavigateToOnboarding(null);
            return;
        }

        var state = await LoadModelsAsync();
        if (state == ApiClient.AgentTokenState.Ok)
            NavigateToUi();
        else
            NavigateToOnboarding(state == ApiClient.AgentTokenState.Rejected ? "invalid" : "offline");
    }

    /// <summary>Check the token, take the chosen cartridges from the response; settings are sent once on page load.
    /// Without a valid token (or on any failure) the catalog is not opened: the error goes to the onboarding/status page.</summary>
    private async Task<ApiClient.AgentTokenState> LoadModelsAsync()
    {
        var (state, json, detail) = await _api.CheckTokenAsync();
        if (state != ApiClient.AgentTokenState.Ok)
        {
            _modelsQuery = null;
            _ownerName = null;
            Log.Write("Token check: " + state + " — " + (detail ?? "нет ответа"));
            return state;
        }

        try
        {
            var models = ReadStringArray(json!, "models");
            _modelsQuery = string.Join(",", models);
            _ownerName = ReadUserOwner(json!);
            Log.Write("Models: [" + _modelsQuery + "], owner: " + (_ownerName ?? "—"));
        }
        catch (Exception ex)
        {
            _modelsQuery = null;
            _ownerName = null;
            Log.Write("Models parse ERROR: " + ex.Message);
            return ApiClient.AgentTokenState.Unreachable;
        }

        return ApiClient.AgentTokenState.Ok;
    }

    /// <summary>The page asks to change cartridges: PUT to the server, then reload /agent/ui with the new query.</summary>
    private async Task HandleSetModelsAsync(JsonElement root)
    {
        try
        {
            var ids = new List<string>();
            if (root.TryGetProperty("models", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.String)
                        ids.Add(el.GetString()!);
                }
            }

            // The anonymous object serializes to {"models":[...]} because the property names are
            // used as written.
            var body = JsonSerializer.Serialize(new { models = ids });
            await _api.PutJsonAsync("/api/agent/models", body);

            _modelsQuery = string.Join(",", ids);
            Log.Write("Models saved: [" + _modelsQuery + "]");
            NavigateToUi();
        }
        catch (Exception ex)
        {
            Log.Write("Models save ERROR: " + ex.Message);
            UserNotification?.Invoke("Не удалось сохранить список моделей: " + ex.Message);
        }
    }

    /// <summary>Cartridge request from the page, sent to the server.</summary>
    private async Task HandleModelRequestAsync(JsonElement root)
    {
        try
        {
            var label = ReadString(root, "label") ?? "";
            var nozzle = ReadString(root, "nozzle");
            var note = ReadString(root, "note");
            var body = JsonSerializer.Serialize(new { label, nozzle, note });
            await _api.PostJsonAsync("/api/agent/model-requests", body);
            Log.Write("Model request sent: " + label);
            UserNotification?.Invoke("Заявка на модель «" + label + "» отправлена.");
        }
        catch (Exception ex)
        {
            Log.Write("Model request ERROR: " + ex.Message);
            UserNotification?.Invoke("Не удалось отправить заявку: " + ex.Message);
        }
    }

    /// <summary>Client's owner from the check-token response.</summary>
    private static string? ReadUserOwner(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("user", out var user) &&
                user.ValueKind == JsonValueKind.Object &&
                user.TryGetProperty("owner", out var own) &&
                own.ValueKind == JsonValueKind.String)
            {
                var owner = own.GetString();
                return string.IsNullOrWhiteSpace(owner) ? null : owner;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Unlike ReadUserOwner, invalid JSON throws here; LoadModelsAsync catches that and reports the
    /// server as unreachable.
    /// </summary>
    private static List<string> ReadStringArray(string json, string propertyName)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(json))
            return result;

        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty(propertyName, out var arr) ||
            arr.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var element in arr.EnumerateArray())
        {
            if (element.ValueKind == JsonValueKind.String)
                result.Add(element.GetString()!);
        }

        return result;
    }

    /// <summary>
    /// Missing, non-string, empty and whitespace-only values all return null. The ?? fallbacks in
    /// callers therefore also handle blank strings.
    /// </summary>
    private static string? ReadString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var el))
            return null;
        if (el.ValueKind != JsonValueKind.String)
            return null;
        var v = el.GetString();
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    /// <summary>Diagnose a blank page: the server has no /agent/ui page (404).</summary>
    private void OnWebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        if (_disposed || _uiNotFoundReported)
            return;

        var request = e.Request;
        if (request is null || string.IsNullOrEmpty(request.Uri))
            return;
        if (request.Uri.IndexOf("/agent/ui", StringComparison.OrdinalIgnoreCase) < 0)
            return;

        var response = e.Response;
        if (response is null || response.StatusCode != 404)
            return;

        _uiNotFoundReported = true;
        Log.Write("Agent UI 404: " + request.Uri);
        UserNotification?.Invoke(
            "На сервере нет страницы /agent/ui (404).\n" +
            "Обновите сервер letter-engine.");
    }

    /// <summary>target="_blank" / window.open — outside the agent, external links in the browser.</summary>
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;

        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
            return;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return;

        try
        {
            Process.Start(new ProcessStartInfo { FileName = e.Uri, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write("Open link ERROR: " + ex.Message);
        }
    }

    /// <summary>WebView2 renderer crashed/unresponsive: reload the page silently; if the browser process itself exited, ask the user to restart.</summary>
    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Log.Write("WebView process failed: " + e.ProcessFailedKind);
        if (_disposed)
            return;

        if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastRendererRestart).TotalSeconds >= 10)
            {
                _lastRendererRestart = now;
                StatusChanged?.Invoke("Интерфейс перезапускается…");
                try
                {
                    _webView.CoreWebView2?.Reload();
                }
                catch (Exception ex)
                {
                    Log.Write("Reload after process failure ERROR: " + ex.Message);
                }
            }
        }
        else
        {
            UserNotification?.Invoke("Компонент отображения WebView2 завершился. Перезапустите агент.");
        }
    }

    /// <summary>
    /// MinValue makes the very first renderer failure pass the 10-second check.
    /// </summary>
    private DateTime _lastRendererRestart = DateTime.MinValue;

    // ── Agent public API ──

    public void HandleFile(string path)
    {
        if (_disposed)
            return;

        if (_activeFile is not null && string.Equals(path, _activeFile, StringComparison.OrdinalIgnoreCase))
            return;

        if (_queue.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
            return;

        // While a file is active, new arrivals wait in the queue, up to MaxQueue. Past that limit
        // they go to IgnoreFile, and a failure there is only logged.
        if (_activeFile is not null)
        {
            if (_queue.Count >= MaxQueue)
            {
                Log.Write("Queue overflow, ignored: " + Path.GetFileName(path));
                try
                {
                    IgnoreFile?.Invoke(path);
                }
                catch (Exception ex)
                {
                    Log.Write("IgnoreFile ERROR: " + ex.Message);
                }
                UserNotification?.Invoke("Очередь переполнена — файл «" + Path.GetFileName(path) + "» пропущен.");
                return;
            }

            _queue.Enqueue(path);
            StatusChanged?.Invoke("Файл в очереди: " + Path.GetFileName(path));
            Log.Write($"Queued ({_queue.Count}): {Path.GetFileName(path)}");
            return;
        }

        ActivateFile(path);
    }

    /// <summary>
    /// Brings the window forward. The file is sent at once if the page is ready; otherwise
    /// NavigationCompleted sends it.
    /// </summary>
    private void ActivateFile(string path)
    {
        _activeFile = path;
        ShowForWork();
        StatusChanged?.Invoke("Новый файл: " + Path.GetFileName(path));
        Log.Write("Activate: " + Path.GetFileName(path));
        if (_pageReady)
            _ = SendActiveFileAsync();
    }

    /// <summary>
    /// Called after an error, a move failure or a finished download. It activates the oldest queued
    /// path, if there is one.
    /// </summary>
    private void CompleteActive()
    {
        _activeFile = null;
        if (_queue.Count > 0)
        {
            var next = _queue.Dequeue();
            ActivateFile(next);
        }
    }

    /// <summary>
    /// Reads the file first, retrying while it is locked or still being written. It then checks the
    /// page is still ready, moves the file through ConsumeFile and posts the bytes. If the page
    /// stopped being ready after the read, the file stays active and unmoved until the next
    /// NavigationCompleted.
    /// </summary>
    private async Task SendActiveFileAsync()
    {
        if (_sending || _activeFile is null || !_pageReady || _disposed)
            return;

        _sending = true;
        var path = _activeFile;
        try
        {
            var bytes = await ReadFileWithRetryAsync(path);
            if (_disposed || !_pageReady)
                return;

            var sendPath = path;
            if (ConsumeFile is not null)
            {
                try
                {
                    // A move that still fails after its retries ends this file with a notice, and
                    // nothing is posted to the page.
                    sendPath = MoveWithRetry(ConsumeFile, path);
                }
                catch (Exception ex)
                {
                    Log.Write("MoveToProcessed ERROR: " + ex.Message);
                    UserNotification?.Invoke("Не удалось перенести файл в processed: " + ex.Message);
                    CompleteActive();
                    return;
                }
            }

            // From here on the active file is the moved path, so HandleDoneAsync later copies the
            // 3MF and map next to the moved file.
            _activeFile = sendPath;

            var payload = new
            {
                source = "pw-agent",
                type = "file",
                name = Path.GetFileName(sendPath),
                svg = Convert.ToBase64String(bytes)
            };
            // The check measures base64 characters, about 4/3 of the byte count. The
            // 8,388,608-character threshold is therefore reached by SVG files above roughly 6 MiB.
            // The check only logs a warning and still sends the file.
            var messageSize = Convert.ToBase64String(bytes).Length;
            if (messageSize > 8 * 1024 * 1024)
                Log.Write($"WARNING: large SVG in message ({bytes.Length / 1024} KB)");

            PostJson(payload);
            StatusChanged?.Invoke("Передан в окно: " + Path.GetFileName(sendPath));
            Log.Write("Sent to page: " + Path.GetFileName(sendPath));
        }
        catch (Exception ex)
        {
            Log.Write("Send file ERROR: " + ex.Message);
            UserNotification?.Invoke("Не удалось прочитать SVG: " + ex.Message);
            // A read failure after all retries ends this file and moves on to the next queued one.
            CompleteActive();
        }
        finally
        {
            _sending = false;
        }
    }

    /// <summary>
    /// Makes six attempts. Only IOException and UnauthorizedAccessException are retried, with a 250
    /// ms delay after each failure, the last one included, so it gives up after about 1.5 s. Other
    /// exceptions propagate at once.
    /// </summary>
    private static async Task<byte[]> ReadFileWithRetryAsync(string path)
    {
        Exception? last = null;
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                return await Task.Run(() => File.ReadAllBytes(path));
            }
            catch (IOException ex)
            {
                last = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                last = ex;
            }

            await Task.Delay(250);
        }

        throw last ?? new IOException("Файл недоступен для чтения.");
    }

    /// <summary>
    /// Same retry pattern as the read, but the delay is a blocking Thread.Sleep, so the caller's
    /// thread is held for up to about 1.5 s.
    /// </summary>
    private static string MoveWithRetry(Func<string, string> move, string path)
    {
        Exception? last = null;
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                return move(path);
            }
            catch (IOException ex)
            {
                last = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                last = ex;
            }

            Thread.Sleep(250);
        }

        throw last ?? new IOException("Не удалось переместить файл.");
    }

    /// <summary>One 3MF from the model set: kind comes from the server (all/lid/back).</summary>
    private sealed class DownloadItem
    {
        public string Kind { get; init; } = "all";
        public string Url { get; init; } = "";
    }

    /// <summary>
    /// Entries that are not objects or have no usable downloadUrl are skipped. A missing or blank
    /// kind becomes "all".
    /// </summary>
    private static List<DownloadItem> ReadFiles(JsonElement root)
    {
        var result = new List<DownloadItem>();
        if (!root.TryGetProperty("files", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return result;
        foreach (var el in arr.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object)
                continue;
            var url = ReadString(el, "downloadUrl");
            if (string.IsNullOrWhiteSpace(url))
                continue;
            result.Add(new DownloadItem { Kind = ReadString(el, "kind") ?? "all", Url = url });
        }

        return result;
    }

    /// <summary>
    /// A non-empty files list wins over the single downloadUrl. With neither, the active file is
    /// completed with a notice. The active path is snapshotted so that all copies go to the folder
    /// of the file that produced this result.
    /// </summary>
    private async Task HandleDoneAsync(string? downloadUrl, string? name, string? mapUrl = null,
        List<DownloadItem>? files = null)
    {
        if (_downloading)
            return;

        var items = files is { Count: > 0 }
            ? files
            : string.IsNullOrWhiteSpace(downloadUrl)
                ? new List<DownloadItem>()
                : new List<DownloadItem> { new DownloadItem { Kind = "all", Url = downloadUrl! } };
        if (items.Count == 0)
        {
            Log.Write("Done without downloadUrl");
            UserNotification?.Invoke("Сервер сообщил о готовности, но не передал ссылку на файл.");
            CompleteActive();
            return;
        }

        _downloading = true;
        var activeSnapshot = _activeFile;
        try
        {
            // Uses the page's name, then the active file's name, then "letter". The extension is
            // removed and the rest sanitized. Example: "Order 12.svg" with kind "lid" becomes
            // Order 12_<yyyyMMdd-HHmmss>_крышка.3mf.
            var originalName = name ?? (activeSnapshot is not null ? Path.GetFileName(activeSnapshot) : "letter");
            var baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(originalName));
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "letter";

            // Give the fresh 3MF a unique name with date and time down to
            // seconds: the same name may already exist in output or in the
            // source folder.
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

            var api = _api; // DownloadAsync far below runs after awaits — capture the current instance
            var opened = new List<string>();
            foreach (var item in items)
            {
                var suffix = item.Kind switch
                {
                    "lid" => "_крышка",
                    "back" => "_задник",
                    _ => ""
                };
                var fileName = $"{baseName}_{timestamp}{suffix}.3mf";
                var destination = Path.Combine(AppSettings.OutputDir, fileName);
                // Created before every download, so the output folder is present even if it was
                // deleted during a run.
                Directory.CreateDirectory(AppSettings.OutputDir);
                await api.DownloadAsync(item.Url, destination);
                Log.Write("Downloaded (" + item.Kind + "): " + fileName);
                opened.Add(fileName);

                // The copy next to the source overwrites any file of the same name. If it fails,
                // only a log entry is written, and the file in the output folder is still opened.
                if (activeSnapshot is not null)
                {
                    try
                    {
                        var dir = Path.GetDirectoryName(activeSnapshot);
                        if (!string.IsNullOrEmpty(dir))
                            File.Copy(destination, Path.Combine(dir, fileName), overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Copy 3MF to processed ERROR: " + ex.Message);
                    }
                }
            }

            // Optional layout map — saved next to the SVG, never opened.
            // A failure stays non-fatal.
            if (!string.IsNullOrWhiteSpace(mapUrl))
            {
                try
                {
                    var mapName = baseName + "_" + timestamp + "_схема.svg";
                    // The map goes to the source file's folder, or to the output folder when there
                    // is no active file or no folder can be taken from its path.
                    var mapDir = activeSnapshot is not null
                        ? Path.GetDirectoryName(activeSnapshot) ?? AppSettings.OutputDir
                        : AppSettings.OutputDir;
                    await api.DownloadAsync(mapUrl!, Path.Combine(mapDir, mapName));
                    Log.Write("Map: " + mapName);
                }
                catch (Exception ex)
                {
                    Log.Write("Map ERROR: " + ex.Message);
                    UserNotification?.Invoke("3MF готов, но схему расстановки скачать не удалось: " + ex.Message);
                }
            }

            // The paths are rebuilt in the output folder, and only files that downloaded
            // successfully reach this point.
            var paths = opened.Select(f => Path.Combine(AppSettings.OutputDir, f)).ToList();
            // Without an existing slicer executable, only the first saved file is offered in the
            // warning dialog, and none are opened.
            var warned = !HasUsableSlicer();
            if (warned && paths.Count > 0)
            {
                // Not one byte to the broken path: opening skipped, the
                // warning is shown instead.
                Log.Write("Slicer is not configured — opening skipped, warning shown");
                ShowSlicerWarning(_settings.SlicerPath, paths[0], paths.Count);
            }
            else
            {
            for (var i = 0; i < paths.Count; i++)
            {
                OpenInSlicer(paths[i]);
                // Orca single-instance: back-to-back file arguments overlap
                // (the late project replaces/fails instead of opening).
                // Wait for the slicer before the next.
                if (i < paths.Count - 1)
                    await WaitForSlicerWindowAsync(_settings.SlicerPath);
            }
            }

            // Example: a single file shows its name; two files show "2 файла:" followed by both
            // names separated by a comma.
            var doneText = opened.Count == 1
                ? opened[0]
                : $"{opened.Count} файла: {string.Join(", ", opened)}";
            StatusChanged?.Invoke(warned
                ? "Готово, слайсер не настроен: " + doneText
                : "Готово: " + doneText);
            Log.Write("Opened: " + doneText);

            // Double banner: the same notification also appears in the agent's own UI.
            PostJson(new
            {
                source = "pw-agent",
                type = "status",
                text = warned
                    ? "Готово: файл сохранён. Слайсер не настроен — укажите его в настройках."
                    : opened.Count == 1 ? "Готово: файл сохранён и открыт" : "Готово: файлы сохранены и открыты"
            });
        }
        catch (Exception ex)
        {
            Log.Write("Download ERROR: " + ex.Message);
            UserNotification?.Invoke("Не удалось скачать 3MF: " + ex.Message);
            // Any download failure skips opening altogether and reports the error both to the user
            // and to the page.
            PostJson(new { source = "pw-agent", type = "status", text = "Ошибка скачивания: " + ex.Message });
        }
        finally
        {
            // Runs on success and on failure. It releases a client retired mid-download and always
            // moves the queue forward.
            _downloading = false;

            // Previous instance (config change during a download): dispose now,
            // when no download uses it any more.
            if (_retiredApi is not null)
            {
                try { _retiredApi.Dispose(); } catch { }
                _retiredApi = null;
            }

            CompleteActive();
        }
    }

    /// <summary>Client-facing name for output and the project: forbidden characters out, length sane.</summary>
    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "letter";
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().Trim('.');
        if (cleaned.Length == 0)
            return "letter";
        if (cleaned.Length > 80)
            cleaned = cleaned[..80].TrimEnd();
        return cleaned;
    }

    /// <summary>
    /// Normalizes the path before checking that the file exists, so a blank or missing path counts
    /// as no slicer.
    /// </summary>
    private bool HasUsableSlicer()
    {
        var path = AppSettings.NormalizePath(_settings.SlicerPath);
        return path is not null && File.Exists(path);
    }

    /// <summary>
    /// Stops a second warning dialog from stacking on one that is already open.
    /// </summary>
    private bool _slicerWarningOpen;

    /// <summary>Warning that the slicer is not configured; the user may ask to set it up or to reveal the file.</summary>
    private void ShowSlicerWarning(string? slicerPath, string filePath, int fileCount)
    {
        if (_slicerWarningOpen)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(() => ShowSlicerWarning(slicerPath, filePath, fileCount));
            return;
        }

        _slicerWarningOpen = true;
        try
        {
            using var form = new SlicerWarningForm(slicerPath, filePath, fileCount);
            if (Visible) form.ShowDialog(this); else form.ShowDialog();
            if (form.SetupRequested)
                SlicerSetupRequested?.Invoke();
            else if (form.RevealRequested)
                SlicerWarningForm.RevealFile(filePath);
        }
        catch (Exception ex)
        {
            Log.Write("Slicer warning ERROR: " + ex.Message);
            UserNotification?.Invoke("Слайсер не настроен. Укажите путь к нему в настройках агента.");
        }
        finally
        {
            _slicerWarningOpen = false;
        }
    }

    /// <summary>
    /// The file path is quoted so that one path with spaces stays a single argument. The
    /// executable's name, without extension, is used later to find the slicer window.
    /// </summary>
    private void OpenInSlicer(string filePath)
    {
        var slicerPath = _settings.SlicerPath;
        if (string.IsNullOrWhiteSpace(slicerPath) || !File.Exists(slicerPath))
        {
            Log.Write($"Slicer is not configured — file left closed: {filePath}");
            return;
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = slicerPath,
                // The path always goes in quotes: otherwise spaces in the
                // client's path break the argument.
                Arguments = "\"" + filePath + "\"",
                UseShellExecute = true
            };
            Process.Start(startInfo);
            Log.Write($"Opened with slicer: {slicerPath}");
            BringSlicerToFront(Path.GetFileNameWithoutExtension(slicerPath));
        }
        catch (Exception ex)
        {
            Log.Write("Slicer start ERROR: " + ex.Message);
            UserNotification?.Invoke("Не удалось запустить слайсер: " + ex.Message);
        }
    }

    /// <summary>Waits until the slicer process is running before the next file is handed over.
    /// Hard cap — then we go anyway.</summary>
    private static async Task WaitForSlicerWindowAsync(string? slicerPath, int timeoutMs = 12000)
    {
        if (string.IsNullOrWhiteSpace(slicerPath))
        {
            await Task.Delay(1500);
            return;
        }

        var name = Path.GetFileNameWithoutExtension(slicerPath);
        var started = Environment.TickCount;
        while (Environment.TickCount - started < timeoutMs)
        {
            try
            {
                if (Process.GetProcessesByName(name).Any())
                {
                    // Slicer is up: give it a moment to take the file.
                    await Task.Delay(900);
                    return;
                }
            }
            catch
            {
            }
            await Task.Delay(250);
        }
        Log.Write("Slicer window wait timeout: " + name);
    }

    /// <summary>Bring the already open slicer window to the front after ~1.8s.</summary>
    private static void BringSlicerToFront(string processName)
    {
        _ = Task.Delay(1800).ContinueWith(_ =>
        {
            try
            {
                var proc = Process.GetProcessesByName(processName)
                    .Where(p => p.MainWindowHandle != IntPtr.Zero)
                    .OrderByDescending(p => p.StartTime)
                    .FirstOrDefault();

                if (proc is not null)
                {
                    NativeMethods.ShowWindow(proc.MainWindowHandle, 9);
                    NativeMethods.SetForegroundWindow(proc.MainWindowHandle);
                    Log.Write($"{processName} окно поднято (PID {proc.Id})");
                }
            }
            catch (Exception ex)
            {
                Log.Write("BringSlicerToFront ERROR: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Drops the message silently after disposal or before the core exists. The anonymous objects
    /// serialize with their lowercase member names, which the page reads as JSON keys.
    /// </summary>
    private void PostJson(object payload)
    {
        if (_disposed)
            return;

        var core = _webView.CoreWebView2;
        if (core is null)
            return;

        try
        {
            var json = JsonSerializer.Serialize(payload);
            core.PostWebMessageAsJson(json);
        }
        catch (Exception ex)
        {
            Log.Write("PostWebMessage ERROR: " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces the settings, the token and the API client. The old client is disposed at once, or
    /// kept in _retiredApi while a download still needs it. A client already retired by an earlier
    /// change is disposed first. The page is then reloaded without waiting, and the profile check
    /// runs.
    /// </summary>
    public void ApplySettings(AppSettings settings)
    {
        var previousServer = _settings.EffectiveServerUrl;
        _settings = settings.Clone();
        _token = AppSettings.NormalizeToken(settings.AgentToken);
        var oldApi = _api;
        _api = new ApiClient(_settings.EffectiveServerUrl, _settings.AgentToken);

        // A download may still be using the old instance — disposing it now
        // would break the stream. Retire it and dispose it when the download
        // ends, otherwise dispose right away.
        if (_downloading)
        {
            try { _retiredApi?.Dispose(); } catch { }
            _retiredApi = oldApi;
        }
        else
        {
            try { oldApi.Dispose(); } catch { }
        }

        if (_initialized)
        {
            if (!string.Equals(previousServer, _settings.EffectiveServerUrl, StringComparison.OrdinalIgnoreCase))
                Log.Write("Server changed → " + _settings.EffectiveServerUrl);
            ReloadAfterSettingsAsync();
        }

        // Settings changed: make sure the printer profile is in place.
        EnsurePrinterProfileAsync();
    }

    /// <summary>Silent page reload: reconnect to the server without a full app restart. No-op before init.</summary>
    public void ReloadPage()
    {
        if (_disposed || !_initialized)
            return;

        _pageReady = false;
        try
        {
            _webView.CoreWebView2?.Reload();
        }
        catch (Exception ex)
        {
            Log.Write("Reload ERROR: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows, restores and activates the window. The native foreground call tries to raise it above
    /// other applications, and its failure is ignored.
    /// </summary>
    public void ShowForWork()
    {
        if (_disposed)
            return;

        if (!Visible)
            Show();

        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;

        Activate();
        BringToFront();

        try
        {
            NativeMethods.SetForegroundWindow(Handle);
        }
        catch
        {
        }
    }

    public void AllowClose() => _allowClose = true;

    /// <summary>
    /// A user close is cancelled and the window is hidden. Application exit, Task Manager and
    /// Windows shutdown are allowed through, as is any close after AllowClose.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_allowClose)
            return;

        if (e.CloseReason == CloseReason.ApplicationExitCall ||
            e.CloseReason == CloseReason.TaskManagerClosing ||
            e.CloseReason == CloseReason.WindowsShutDown)
        {
            _allowClose = true;
            return;
        }

        e.Cancel = true;
        Hide();
        StatusChanged?.Invoke("Свёрнут в трей");
        Log.Write("Window hidden to tray");
    }

    /// <summary>
    /// Sets _disposed first, so pending async work sees it and stops. It then detaches the core
    /// event handlers and disposes the view and both API clients, ignoring errors from each step.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;

            try
            {
                var core = _webView.CoreWebView2;
                if (core is not null)
                {
                    core.NavigationCompleted -= OnNavigationCompleted;
                    core.WebMessageReceived -= OnWebMessageReceived;
                    core.WebResourceRequested -= OnWebResourceRequested;
                    core.WebResourceResponseReceived -= OnWebResourceResponseReceived;
                    core.NewWindowRequested -= OnNewWindowRequested;
                    core.ProcessFailed -= OnProcessFailed;
                }
            }
            catch
            {
            }

            try
            {
                _webView.Dispose();
            }
            catch
            {
            }

            try
            {
                _api.Dispose();
            }
            catch
            {
            }

            try
            {
                _retiredApi?.Dispose();
            }
            catch
            {
            }
        }

        base.Dispose(disposing);
    }
}
