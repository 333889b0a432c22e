using System;
using System.IO;
using System.Windows.Forms;

namespace LetterAgent;

/// <summary>
/// Ярлык ObteNix на рабочем столе пользователя. Агент ставится в папку AppData,
/// без ярлыка пользователь его не видит. Иконка — встроенный app.ico, извлекается в AppData,
/// target — установленный exe агента.
/// Создание и проверка через WScript.Shell (COM, late binding).
/// </summary>
internal static class Shortcut
{
    private const string ShortcutName = "ObteNix.lnk";

    /// <summary>Путь установленной иконки в папке AppData агента.</summary>
    public static string IconPath => Path.Combine(AppSettings.AppDataDir, "app.ico");

    /// <summary>
    /// Создаёт или обновляет ярлык на рабочем столе. Возвращает true, если ярлык был записан;
    /// false — если он уже корректен или цель нельзя определить. Ошибки журналируются, не бросаются.
    /// </summary>
    public static bool EnsureDesktopShortcut(bool force = false)
    {
        try
        {
            var target = ResolveTarget();
            // The entry assembly's location can be empty, so an unresolvable target ends here with false.
            if (string.IsNullOrWhiteSpace(target))
                return false;

            // This runs on every call, even when the link turns out to be current, so the icon
            // file is rewritten each time. A null result is allowed: Create then uses the target
            // exe's own icon.
            var icon = EnsureIconFile();

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktop))
            {
                Log.Write("Shortcut: папка рабочего стола не найдена");
                return false;
            }

            var linkPath = Path.Combine(desktop, ShortcutName);
            // With force the up-to-date check is skipped and the link is always rewritten.
            // Otherwise an existing link with the same target and icon returns false without
            // touching it.
            if (!force && File.Exists(linkPath) && IsUpToDate(linkPath, target, icon))
                return false;

            Create(linkPath, target, icon);
            Log.Write($"Desktop shortcut: {linkPath}");
            return true;
        }
        catch (Exception ex)
        {
            Log.Write($"Shortcut ERROR: {ex.Message}");
            return false;
        }
    }

    /// <summary>Куда ведёт ярлык: предпочитаем установленный LocalInstallPath, иначе — текущий exe.</summary>
    private static string? ResolveTarget()
    {
        if (File.Exists(Updater.LocalInstallPath))
            return Updater.LocalInstallPath;

        return System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }

    /// <summary>
    /// Извлекает встроенный ICO в AppData и возвращает путь; null, если ресурса нет или запись не удалась.
    /// </summary>
    private static string? EnsureIconFile()
    {
        try
        {
            using var stream = typeof(Shortcut).Assembly.GetManifestResourceStream("LetterAgent.app.ico");
            if (stream == null)
                return null;

            var dir = Path.GetDirectoryName(IconPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // File.Create truncates any existing app.ico, so a partial earlier write is replaced.
            using var output = File.Create(IconPath);
            stream.CopyTo(output);
            return IconPath;
        }
        catch (Exception ex)
        {
            Log.Write($"Shortcut icon ERROR: {ex.Message}");
            return null;
        }
    }

    /// <summary>Читает существующий .lnk через WScript и сравнивает цель/иконку. Возвращает true, если создавать заново не нужно.</summary>
    private static bool IsUpToDate(string linkPath, string target, string? icon)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            // If WScript.Shell is unavailable or reading fails, this reports "not current". Create
            // then throws, and that error is logged by the caller's catch.
            if (shellType == null) return false;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(linkPath);
            var currentTarget = (string?)link.TargetPath ?? string.Empty;
            var currentIcon   = (string?)link.IconLocation ?? string.Empty;

            if (!string.Equals(currentTarget, target, StringComparison.OrdinalIgnoreCase))
                return false;
            // IconLocation is stored as "path,index" (see Create), so a prefix match is used. With
            // no extracted icon only the target is compared.
            if (icon != null && !currentIcon.StartsWith(icon, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Создаёт .lnk через WScript.Shell (COM).</summary>
    private static void Create(string linkPath, string target, string? icon)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
                      ?? throw new InvalidOperationException("WScript.Shell недоступен");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic link = shell.CreateShortcut(linkPath);

        link.TargetPath       = target;
        // A target without a directory part leaves the working directory empty.
        link.WorkingDirectory = Path.GetDirectoryName(target) ?? string.Empty;
        // ",0" selects the first icon inside the file. Example: "C:\...\app.ico,0".
        link.IconLocation     = (icon ?? target) + ",0";
        link.Description      = "ObteNix";
        link.Save();
    }
}
