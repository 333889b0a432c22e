/*
 * Runs the agent as a tray-icon application: settings, the agent window, the hot folder and the
 * settings dialog are all joined here. Hot-folder files and signals on showEvent arrive on other
 * threads and reach the window only through posts to _ui. ApplySettings is the one path that saves
 * new settings and pushes them to autostart, the hot folder and the window. ExitThreadCore stops
 * the event sources before it closes the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LetterAgent;

/// <summary>
/// Иконка в трее и связка частей агента: настройки, окно, hot-folder, диалог настроек.
/// </summary>
internal sealed class TrayApp : ApplicationContext {
  private readonly NotifyIcon _tray;
  private readonly AgentWindow _window;
  private readonly SynchronizationContext _ui;
  private readonly RegisteredWaitHandle _showWait;
  private AppSettings _settings;
  private HotFolder? _hotFolder;
  private SettingsForm? _settingsForm;

  public TrayApp(bool autostart, EventWaitHandle showEvent, string? serverOverride) {
    // Created in the constructor, so posts run on the thread that builds the TrayApp.
    _ui = new WindowsFormsSynchronizationContext();
    _settings = AppSettings.Load();
    // The override is kept only in memory; it is saved only if ApplySettings later runs.
    if (serverOverride is not null) _settings.ServerBaseUrl = serverOverride;

    // With no running hot folder, ConsumeFile gives back the path unchanged.
    _window = new AgentWindow(_settings) {
      ConsumeFile = path => _hotFolder?.MoveToProcessed(path) ?? path,
      IgnoreFile = path => _hotFolder?.MoveToIgnored(path),
    };
    // _tray is assigned further down, and the handler reads it only when the event is raised. Text
    // longer than 63 characters is cut to its first 63.
    _window.StatusChanged += text => _tray!.Text = text.Length > 63 ? text.Substring(0, 63) : text;
    _window.UserNotification += Notify;
    _window.SettingsRequested += () => OpenSettings(focusSlicer: false);
    _window.SlicerSetupRequested += () => OpenSettings(focusSlicer: true);
    _window.OnboardingCompleted += ApplySettings;

    var menu = new ContextMenuStrip();
    menu.Items.Add("Открыть", null, (_, _) => _window.ShowForWork());
    menu.Items.Add("Настройки…", null, (_, _) => OpenSettings(focusSlicer: false));
    menu.Items.Add("Обновить страницу", null, (_, _) => _window.ReloadPage());
    menu.Items.Add("Выход", null, (_, _) => ExitThread());
    using var iconStream = typeof(TrayApp).Assembly.GetManifestResourceStream("LetterAgent.app.ico")!;
    _tray = new NotifyIcon {
      Icon = new Icon(iconStream),
      Text = "PrinoRex",
      ContextMenuStrip = menu,
      Visible = true,
    };
    _tray.DoubleClick += (_, _) => _window.ShowForWork();

    StartHotFolder(HotFolderOf(_settings));
    // The callback runs on a pool thread each time showEvent is signalled, not just once, and
    // posts ShowForWork to the UI thread.
    _showWait = ThreadPool.RegisterWaitForSingleObject(showEvent,
      (_, _) => _ui.Post(_ => _window.ShowForWork(), null), null, Timeout.Infinite, executeOnlyOnce: false);
    Shortcut.EnsureDesktopShortcut();

    // An autostarted agent stays hidden in the tray.
    if (!autostart) _window.Show();
  }

  private static string HotFolderOf(AppSettings settings) =>
    string.IsNullOrWhiteSpace(settings.HotFolderPath) ? AppSettings.DefaultHotFolder() : settings.HotFolderPath!;

  private void Notify(string text) => _tray.ShowBalloonTip(5000, "PrinoRex", text, ToolTipIcon.Info);

  /// <summary>
  /// The old folder is disposed before the new one starts. If starting fails, _hotFolder stays
  /// null, so the next ApplySettings tries again even when the path is the same.
  /// </summary>
  private void StartHotFolder(string path) {
    _hotFolder?.Dispose();
    _hotFolder = null;
    try {
      var folder = new HotFolder(path);
      // FileReady comes on a pool thread; the window is only touched on the UI thread.
      folder.FileReady += file => _ui.Post(_ => _window.HandleFile(file), null);
      folder.Start();
      _hotFolder = folder;
      Log.Write("Hot folder: " + folder.CurrentPath);
    } catch (Exception ex) {
      Log.Write("Hot folder ERROR: " + ex.Message);
      Notify("Рабочая папка недоступна: " + ex.Message);
    }
  }

  private void OpenSettings(bool focusSlicer) {
    // The tray menu still works while the modal dialog is open, so a second request brings that
    // dialog forward instead of opening another.
    if (_settingsForm is not null) {
      _settingsForm.Activate();
      return;
    }
    using var form = new SettingsForm(_settings, AutoStart.IsEnabled(), focusSlicer);
    _settingsForm = form;
    try {
      if (form.ShowDialog() == DialogResult.OK && form.Result is not null) ApplySettings(form.Result);
    } finally {
      _settingsForm = null;
    }
  }

  /// <summary>Сохраняет настройки и применяет их: автозапуск, hot-folder, окно агента.</summary>
  private void ApplySettings(AppSettings settings) {
    // Taken before _settings is replaced, so the change of folder can be detected.
    var previousFolder = HotFolderOf(_settings);
    _settings = settings;
    // Saved first, so the settings are kept even if changing autostart then fails.
    settings.Save();
    try {
      AutoStart.Apply(settings.AutoStart);
    } catch (Exception ex) {
      Log.Write("AutoStart ERROR: " + ex.Message);
      Notify("Не удалось изменить автозапуск: " + ex.Message);
    }
    var folder = HotFolderOf(settings);
    // Full paths are compared without regard to case, so the same folder written another way does
    // not restart the watcher.
    if (_hotFolder is null || !string.Equals(Path.GetFullPath(folder), Path.GetFullPath(previousFolder), StringComparison.OrdinalIgnoreCase))
      StartHotFolder(folder);
    _window.ApplySettings(settings);
  }

  /// <summary>
  /// The hot folder and the wait are stopped before the window closes, so no further posts reach
  /// it.
  /// </summary>
  protected override void ExitThreadCore() {
    _window.AllowClose();
    _hotFolder?.Dispose();
    _showWait.Unregister(null);
    _tray.Visible = false;
    _tray.Dispose();
    _window.Close();
    base.ExitThreadCore();
  }
}
