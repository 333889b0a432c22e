/*
 * A modal dialog for the agent's settings: the client token, hot folder, slicer path, printer host
 * and the start-at-login flag, pre-filled from an AppSettings instance. Both the "Проверить"
 * button and Save check the token with the server through ApiClient. Save first checks every field
 * locally and marks each bad one with the ErrorProvider, and only if all pass does it call the
 * server. Result is filled and the dialog closed with OK only on a successful save, so Cancel
 * leaves Result null. SetBusy turns off Save and shows the wait cursor while a server call runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LetterAgent;

public sealed class SettingsForm : Form
{
    /// <summary>
    /// Stays null until OnSaveClick succeeds; the caller reads it after ShowDialog returns OK.
    /// </summary>
    public AppSettings? Result { get; private set; }

    private readonly TextBox _txtSlicer;
    private readonly TextBox _txtToken;
    private readonly CheckBox _chkShowToken;
    private readonly TextBox _txtHotFolder;
    private readonly CheckBox _chkAutoStart;
    private readonly ErrorProvider _errors;
    private readonly Label _lblTokenStatus;
    private readonly Label _lblProfileStatus;
    private readonly TextBox _txtPrinterHost;
    /// <summary>
    /// Assigned near the end of the constructor rather than in an initializer, so it is nullable
    /// and SetBusy checks it before use.
    /// </summary>
    private Button? _btnSave;
    /// <summary>
    /// Normalized once in the constructor and used for every token check and the slicer download
    /// link. It is copied unchanged into Result because the dialog has no field for editing the
    /// server address.
    /// </summary>
    private readonly string _serverUrl;

    public SettingsForm(AppSettings current, bool autoStartEnabled, bool focusSlicer = false)
    {
        Text = "Настройки — PrinoRex";
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = false;
        _serverUrl = AppSettings.NormalizeServerUrl(current.ServerBaseUrl);
        KeyPreview = true;

        // Column 0 holds captions, column 1 the editors stretched to the remaining width, and
        // column 2 the action buttons. Rows 0–10 are filled in order below, with hints sharing
        // rows with buttons.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 11,
            Padding = new Padding(14),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Controls.Add(layout);

        // Each field error is shown as an icon next to its control; OnSaveClick clears all of them
        // before validating again.
        _errors = new ErrorProvider(this) { BlinkStyle = ErrorBlinkStyle.NeverBlink };

        // ── Токен
        layout.Controls.Add(MakeLabel("Токен клиента:"), 0, 0);
        _txtToken = new TextBox
        {
            Text = current.AgentToken ?? string.Empty,
            Width = 360,
            UseSystemPasswordChar = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
        };
        layout.Controls.Add(_txtToken, 1, 0);
        _chkShowToken = new CheckBox
        {
            Text = "Показать",
            AutoSize = true,
            Margin = new Padding(8, 3, 0, 0),
        };
        // Ticking "Показать" unmasks the token; unticking masks it again.
        _chkShowToken.CheckedChanged += (_, _) => _txtToken.UseSystemPasswordChar = !_chkShowToken.Checked;
        layout.Controls.Add(_chkShowToken, 2, 0);

        _lblTokenStatus = new Label
        {
            Text = "Один токен — один компьютер. Введите токен и нажмите «Проверить» — покажем, принят ли он.",
            AutoSize = true,
            ForeColor = Color.FromArgb(110, 110, 110),
            Margin = new Padding(0, 0, 0, 8),
        };
        layout.Controls.Add(_lblTokenStatus, 1, 1);
        var btnCheckToken = new Button
        {
            Text = "Проверить",
            AutoSize = true,
            Margin = new Padding(8, 0, 0, 8),
        };
        btnCheckToken.Click += OnCheckToken;
        layout.Controls.Add(btnCheckToken, 2, 1);

        // ── Рабочая папка
        layout.Controls.Add(MakeLabel("Рабочая папка 3Д ЦЕХ:"), 0, 2);
        // A stored path that is null, empty or whitespace is replaced by the default hot folder.
        _txtHotFolder = new TextBox
        {
            Text = string.IsNullOrWhiteSpace(current.HotFolderPath)
                ? AppSettings.DefaultHotFolder()
                : current.HotFolderPath,
            Width = 360,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
        };
        layout.Controls.Add(_txtHotFolder, 1, 2);
        var btnBrowseHotFolder = new Button
        {
            Text = "Обзор…",
            AutoSize = true,
            Margin = new Padding(8, 0, 0, 0),
        };
        btnBrowseHotFolder.Click += OnBrowseHotFolder;
        layout.Controls.Add(btnBrowseHotFolder, 2, 2);

        // ── Слайсер
        layout.Controls.Add(MakeLabel("Слайсер *:"), 0, 3);
        // Auto-detection runs only when the stored path is null. An empty but non-null stored
        // string is kept as is, because ?? tests only for null.
        _txtSlicer = new TextBox
        {
            Text = current.SlicerPath ?? DetectSlicer() ?? string.Empty,
            Width = 360,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
        };
        layout.Controls.Add(_txtSlicer, 1, 3);
        var btnBrowseSlicer = new Button
        {
            Text = "Обзор…",
            AutoSize = true,
            Margin = new Padding(8, 0, 0, 0),
        };
        btnBrowseSlicer.Click += OnBrowseSlicer;
        layout.Controls.Add(btnBrowseSlicer, 2, 3);

        var lblSlicerHint = new Label
        {
            Text = "Пусто — при готовом 3MF агент покажет предупреждение и предложит указать слайсер.",
            AutoSize = true,
            ForeColor = Color.FromArgb(110, 110, 110),
            Margin = new Padding(0, 0, 0, 8),
        };
        layout.Controls.Add(lblSlicerHint, 1, 4);

        var linkGetSlicer = new LinkLabel
        {
            Text = "Скачать OrcaSlicer",
            AutoSize = true,
            Margin = new Padding(8, 0, 0, 8),
        };
        // The download address is built by appending a path to the normalized server URL, so it
        // follows whichever server the settings point at.
        linkGetSlicer.LinkClicked += (_, _) => OpenUrl(_serverUrl + "/agent/slicer/latest");
        layout.Controls.Add(linkGetSlicer, 2, 4);

        // ── Профиль принтера
        layout.Controls.Add(MakeLabel("Профиль принтера:"), 0, 5);
        _lblProfileStatus = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 4, 0, 4),
        };
        // The profile status is computed once from the incoming settings and is not refreshed
        // while the dialog stays open.
        UpdateProfileStatus(current);
        layout.Controls.Add(_lblProfileStatus, 1, 5);

        // ── Адрес принтера
        layout.Controls.Add(MakeLabel("Адрес принтера:"), 0, 6);
        _txtPrinterHost = new TextBox
        {
            Text = current.PrinterHost ?? string.Empty,
            Width = 300,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
        };
        layout.Controls.Add(_txtPrinterHost, 1, 6);
        var btnFindPrinter = new Button
        {
            Text = "Найти в сети",
            AutoSize = true,
            Margin = new Padding(8, 0, 0, 0),
        };
        btnFindPrinter.Click += OnFindPrinter;
        layout.Controls.Add(btnFindPrinter, 2, 6);

        var lblProfileHint = new Label
        {
            Text = "Профиль PW1200 HQ поддерживается автоматически и будет перезаписан. Для своих настроек создайте профиль с другим именем.",
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            ForeColor = Color.FromArgb(110, 110, 110),
            Margin = new Padding(0, 0, 0, 8),
        };
        layout.Controls.Add(lblProfileHint, 1, 7);
        // The hint spans the editor and button columns, and MaximumSize wraps it at 460 pixels.
        layout.SetColumnSpan(lblProfileHint, 2);

        // ── Автозапуск
        _chkAutoStart = new CheckBox
        {
            Text = "Запускать при входе в Windows (свёрнутым в трей)",
            Checked = autoStartEnabled,
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0),
        };
        layout.Controls.Add(_chkAutoStart, 0, 8);
        // Spans all three columns so the long caption is not squeezed into the label column.
        layout.SetColumnSpan(_chkAutoStart, 3);

        var lblGeneratorHint = new Label
        {
            Text = "Параметры генератора задаются на странице агента и запоминаются автоматически.",
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            ForeColor = Color.FromArgb(110, 110, 110),
            Margin = new Padding(0, 12, 0, 0),
        };
        layout.Controls.Add(lblGeneratorHint, 0, 9);
        layout.SetColumnSpan(lblGeneratorHint, 3);

        // ── Кнопки внизу справа
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 16, 0, 0),
        };
        var btnSave = new Button { Text = "Сохранить", Width = 120, Height = 30 };
        btnSave.Click += OnSaveClick;
        _btnSave = btnSave;
        var btnCancel = new Button
        {
            Text = "Отмена",
            Width = 100,
            Height = 30,
            DialogResult = DialogResult.Cancel,
        };
        // With RightToLeft flow the first control added sits rightmost, so Cancel ends up on the
        // right and Save to its left.
        buttons.Controls.Add(btnCancel);
        buttons.Controls.Add(btnSave);
        layout.Controls.Add(buttons, 0, 10);
        layout.SetColumnSpan(buttons, 3);

        // Enter triggers the same validation and save path as clicking Save; Esc closes with
        // Cancel through btnCancel's DialogResult.
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // Focus can move only to a visible control, so selecting the slicer field waits for the
        // Shown event.
        Shown += (_, _) =>
        {
            if (focusSlicer)
            {
                _txtSlicer.Focus();
                _txtSlicer.SelectAll();
            }
        };
    }

    /// <summary>
    /// Probes a fixed list of install locations and returns the first file that exists, or null
    /// when none does. List order sets priority: the per-user OrcaSlicer install, then OrcaSlicer
    /// under Program Files and Program Files (x86), then Bambu Studio, then PrusaSlicer.
    /// </summary>
    private static string? DetectSlicer()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string[] candidates =
        {
            Path.Combine(local, "Programs", "OrcaSlicer", "orca-slicer.exe"),
            Path.Combine(pf, "OrcaSlicer", "orca-slicer.exe"),
            Path.Combine(pf86, "OrcaSlicer", "orca-slicer.exe"),
            Path.Combine(local, "Programs", "BambuStudio", "bambu-studio.exe"),
            Path.Combine(pf, "Bambu Studio", "bambu-studio.exe"),
            Path.Combine(pf, "Prusa3D", "PrusaSlicer", "prusa-slicer.exe"),
        };
        // File.Exists serves directly as the predicate, so probing stops at the first hit.
        return candidates.FirstOrDefault(File.Exists);
    }

    private void OnBrowseSlicer(object? sender, EventArgs e)
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Выберите слайсер",
            Filter = "Приложения (*.exe)|*.exe",
            CheckFileExists = true,
        };
        // The text is replaced only when the user confirms; cancelling the picker keeps the
        // current value.
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _txtSlicer.Text = dlg.FileName;
    }

    /// <summary>Открывает ссылку в браузере по умолчанию.</summary>
    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with the registered handler. Any failure
            // is swallowed, so clicking the link never raises an error.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // браузер по умолчанию недоступен
        }
    }

    /// <summary>
    /// A shared caption style: left-anchored and vertically centred, with a right margin that
    /// separates it from the editor column.
    /// </summary>
    private static Label MakeLabel(string text) => new Label
    {
        Text = text,
        AutoSize = true,
        TextAlign = ContentAlignment.MiddleLeft,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(0, 4, 12, 4),
    };

    private void OnBrowseHotFolder(object? sender, EventArgs e)
    {
        // The picker opens at the typed folder when it exists, and otherwise at the default hot
        // folder.
        using var dlg = new FolderBrowserDialog
        {
            Description = "Папка, куда CorelDRAW экспортирует SVG",
            SelectedPath = Directory.Exists(_txtHotFolder.Text)
                ? _txtHotFolder.Text
                : AppSettings.DefaultHotFolder(),
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _txtHotFolder.Text = dlg.SelectedPath;
    }

    private void OnFindPrinter(object? sender, EventArgs e)
    {
        // A null or blank result, such as a closed picker, leaves the current host untouched.
        var host = PrinterDiscovery.PickPrinter(this);
        if (!string.IsNullOrWhiteSpace(host))
            _txtPrinterHost.Text = host;
    }

    private void UpdateProfileStatus(AppSettings settings)
    {
        // Green when the profile is installed and amber when it is not; the text and colour always
        // change together.
        var ok = PrinterProfileStore.IsInstalled(settings);
        _lblProfileStatus.Text = ok
            ? "Профиль PW1200 HQ: установлен"
            : "Профиль PW1200 HQ: не установлен";
        _lblProfileStatus.ForeColor = ok
            ? Color.FromArgb(31, 157, 85)
            : Color.FromArgb(180, 83, 9);
    }

    /// <summary>
    /// The async void handler for "Проверить" does not save anything. An empty token is reported
    /// without any network call. Otherwise it asks the server, tells a rejected token apart from a
    /// failed request, and on success counts the models the server returned.
    /// </summary>
    private async void OnCheckToken(object? sender, EventArgs e)
    {
        var token = AppSettings.NormalizeToken(_txtToken.Text);
        if (token is null)
        {
            _lblTokenStatus.Text = "Введите токен";
            _lblTokenStatus.ForeColor = Color.Firebrick;
            return;
        }
        _lblTokenStatus.Text = "Проверяем…";
        _lblTokenStatus.ForeColor = Color.DimGray;
        SetBusy(true);
        try
        {
            using var api = new ApiClient(_serverUrl, token);
            var (state, json, message) = await api.CheckTokenAsync();
            // Any state other than Ok or Rejected, such as no connection, shows the message from
            // ApiClient, or a fixed fallback when that is null.
            if (state != ApiClient.AgentTokenState.Ok)
            {
                _lblTokenStatus.Text = state == ApiClient.AgentTokenState.Rejected
                    ? "Токен не принят сервером. Проверьте значение или получите новый."
                    : "Проверить не удалось: " + (message ?? "сервер не ответил");
                _lblTokenStatus.ForeColor = Color.Firebrick;
                return;
            }
            // Stays 0 when the body is empty, has no "models" property, or "models" is not an
            // array.
            var count = 0;
            if (!string.IsNullOrWhiteSpace(json))
            {
                // A malformed body counts as zero models too: the server has accepted the token.
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("models", out var models) &&
                        models.ValueKind == JsonValueKind.Array)
                        count = models.GetArrayLength();
                }
                catch (JsonException)
                {
                }
            }
            // For example, a body whose "models" holds three items shows 3. Zero models still
            // counts as an accepted token and only points the user to the agent window.
            _lblTokenStatus.Text = count > 0
                ? "Токен принят. Моделей в списке: " + count
                : "Токен принят. Модели не выбраны — выберите в окне агента.";
            _lblTokenStatus.ForeColor = Color.SeaGreen;
        }
        catch (Exception ex)
        {
            // Any exception from creating the client or making the call ends up here, with its
            // message shown beside the token field.
            _lblTokenStatus.Text = "Токен не принят: " + ex.Message;
            _lblTokenStatus.ForeColor = Color.Firebrick;
        }
        finally
        {
            // Runs on every path, including the early return for a non-Ok state, so Save is always
            // enabled again.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        // Only Save is disabled; the other controls stay usable while a check runs.
        UseWaitCursor = busy;
        if (_btnSave is not null)
            _btnSave.Enabled = !busy;
    }

    /// <summary>
    /// Проверка токена перед сохранением. Принят — true; отклонён
    /// сервером — false с сообщением; нет связи — решает пользователь.
    /// </summary>
    private async Task<bool> ConfirmTokenAsync(string token)
    {
        // The three outcomes are: Ok returns true at once; Rejected marks the field, explains and
        // returns false; anything else asks the user and returns true only on Yes. The finally
        // clause restores the busy state whatever the result.
        SetBusy(true);
        try
        {
            using var api = new ApiClient(_serverUrl, token);
            var (state, _, message) = await api.CheckTokenAsync();
            if (state == ApiClient.AgentTokenState.Ok)
                return true;
            if (state == ApiClient.AgentTokenState.Rejected)
            {
                _lblTokenStatus.Text = "Токен не принят сервером.";
                _lblTokenStatus.ForeColor = Color.Firebrick;
                // The field error stays on until the next OnSaveClick clears all errors.
                _errors.SetError(_txtToken,
                    "Токен не принят: проверьте значение или получите новый.");
                MessageBox.Show(this,
                    "Сервер не принял токен.\n\n" +
                    "Настройки не сохранены: с неверным токеном окно генерации не откроется.\n" +
                    "Проверьте токен или получите новый у администратора.",
                    "Настройки", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var answer = MessageBox.Show(this,
                "Сервер не ответил, проверить токен не удалось:\n" +
                (message ?? "нет связи") + "\n\n" +
                "Сохранить настройки без проверки?\n" +
                "Окно генерации откроется только после того, как сервер примет токен.",
                "Настройки",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            return answer == DialogResult.Yes;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// All local checks run before returning, so the user sees every bad field at once. The server
    /// is asked only after the local checks pass, and Result is built only after the server or the
    /// user accepts the token.
    /// </summary>
    private async void OnSaveClick(object? sender, EventArgs e)
    {
        _errors.Clear();
        var valid = true;

        var token = AppSettings.NormalizeToken(_txtToken.Text);
        if (token is null)
        {
            _errors.SetError(_txtToken, "Укажите токен клиента — без него сервер отклонит запросы.");
            valid = false;
        }

        // A blank folder falls back to the default. CreateDirectory does nothing for an existing
        // folder but creates a missing one, even when other fields later fail validation.
        var hotFolder = _txtHotFolder.Text.Trim();
        if (hotFolder.Length == 0)
            hotFolder = AppSettings.DefaultHotFolder();
        try
        {
            Directory.CreateDirectory(hotFolder);
        }
        catch (Exception ex)
        {
            _errors.SetError(_txtHotFolder, "Папка недоступна: " + ex.Message);
            valid = false;
        }

        // A null result means no slicer was given; a non-null path must also point at an existing
        // file.
        var slicerPath = AppSettings.NormalizePath(_txtSlicer.Text);
        if (slicerPath is null)
        {
            _errors.SetError(_txtSlicer, "Укажите слайсер — без него модели не открываются.");
            valid = false;
        }
        else if (!File.Exists(slicerPath))
        {
            _errors.SetError(_txtSlicer, "Файл слайсера не найден.");
            valid = false;
        }

        // The printer host is optional: a null value skips validation and is saved as null.
        var printerHost = AppSettings.NormalizePath(_txtPrinterHost.Text);
        if (printerHost is not null && !PrinterDiscovery.IsValidHost(printerHost))
        {
            _errors.SetError(_txtPrinterHost, "Адрес принтера указан неверно — ожидается IP или имя хоста.");
            valid = false;
        }

        if (!valid)
        {
            MessageBox.Show(this, "Проверьте выделенные поля.", "Настройки",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Reaching this point means the token passed its null check above. If the server rejects
        // it or the user declines to save unchecked, the dialog stays open with Result still null.
        if (token is not null && !await ConfirmTokenAsync(token))
            return;

        // The server URL comes from the constructor, not from user input.
        Result = new AppSettings
        {
            ServerBaseUrl = _serverUrl,
            AgentToken = token,
            SlicerPath = slicerPath,
            HotFolderPath = hotFolder,
            PrinterHost = printerHost,
            AutoStart = _chkAutoStart.Checked,
        };
        // Setting DialogResult to OK is what tells ShowDialog's caller that Result holds the new
        // settings.
        DialogResult = DialogResult.OK;
        Close();
    }
}
