/*
 * Shows a topmost, fixed-size dialog saying the slicer path is missing or invalid while the 3MF
 * result is already saved, and records which button closed it. After the dialog closes, the caller
 * reads SetupRequested and RevealRequested; "Позже" or Escape leaves both false. RevealFile is a
 * separate static helper that selects a file in Explorer or opens the output folder, logging
 * errors instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LetterAgent;

public sealed class SlicerWarningForm : Form
{
    /// <summary>
    /// True only when the "Указать слайсер" button closed the dialog, which also sets DialogResult
    /// to OK.
    /// </summary>
    public bool SetupRequested { get; private set; }

    /// <summary>
    /// The reveal button returns Cancel just like "Позже", so callers must check this flag to tell
    /// the two apart.
    /// </summary>
    public bool RevealRequested { get; private set; }

    public SlicerWarningForm(string? slicerPath, string? filePath, int fileCount)
    {
        Text = "PrinoRex — слайсер не настроен";
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(18);

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill
        };
        Controls.Add(layout);

        var heading = new Label
        {
            Text = "Слайсер не настроен",
            AutoSize = true,
            Font = new Font(Font.FontFamily, 11.5F, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 8)
        };
        layout.Controls.Add(heading);

        var reason = string.IsNullOrWhiteSpace(slicerPath)
            ? "Путь к слайсеру не указан."
            : $"Файл слайсера не найден:\n{slicerPath}";
        // With no file path given, the message names the output folder instead.
        var fileLine = string.IsNullOrWhiteSpace(filePath) ? AppSettings.OutputDir : filePath;
        // The count line appears only for more than one file: 3 adds "Файлов готово: 3.", while 1
        // or 0 adds nothing.
        var count = fileCount > 1 ? $"\nФайлов готово: {fileCount}." : string.Empty;

        var message = new Label
        {
            Text = $"{reason}\n\n3MF готов и сохранён.{count}\n\nФайл: {fileLine}\n\nВыберите программу-слайсер.",
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            ForeColor = Color.FromArgb(60, 60, 60),
            Margin = new Padding(0, 0, 0, 16)
        };
        layout.Controls.Add(message);

        // RightToLeft flow puts the first added button, okButton, at the far right.
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0)
        };
        layout.Controls.Add(buttons);

        var okButton = new Button { Text = "Указать слайсер", Width = 150, Height = 32 };
        okButton.Click += (_, _) =>
        {
            SetupRequested = true;
            DialogResult = DialogResult.OK;
            Close();
        };

        var reveal = new Button { Text = "Показать папку с файлом", Width = 190, Height = 32 };
        reveal.Click += (_, _) =>
        {
            RevealRequested = true;
            DialogResult = DialogResult.Cancel;
            Close();
        };

        // Needs no Click handler, because its DialogResult closes a form shown with ShowDialog.
        var cancelButton = new Button { Text = "Позже", Width = 90, Height = 32, DialogResult = DialogResult.Cancel };

        buttons.Controls.Add(okButton);
        buttons.Controls.Add(reveal);
        buttons.Controls.Add(cancelButton);
        // Enter triggers setup and Escape acts as "Позже".
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    public static void RevealFile(string? path)
    {
        try
        {
            // A blank or nonexistent path falls through to opening the output folder.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                // The path is quoted so that Explorer's /select argument survives spaces in it.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                {
                    UseShellExecute = true
                });
                return;
            }

            // Creates the folder first so there is something to open even before any file was
            // written.
            Directory.CreateDirectory(AppSettings.OutputDir);
            Process.Start(new ProcessStartInfo(AppSettings.OutputDir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write($"RevealFile ERROR: {ex.Message}");
        }
    }
}
