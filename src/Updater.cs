using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LetterAgent;

/// <summary>
/// Где стоит агент и переезд со старого имени: установка FenlaTorAgent.exe копирует себя
/// в AppData как ObteNix.exe и передаёт работу копии.
/// </summary>
internal static class Updater {
  private const string LegacyExeName = "FenlaTorAgent.exe";

  /// <summary>Установленный exe агента в папке AppData.</summary>
  public static string LocalInstallPath => Path.Combine(AppSettings.AppDataDir, "ObteNix.exe");

  /// <summary>Файл, который поставляется рядом с запущенным exe.</summary>
  public static string CompanionPath(string fileName) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);

  /// <summary>
  /// Под старым именем: копирует exe с его dll и .exe.config в LocalInstallPath, переводит туда
  /// автозапуск и ярлык и запускает копию с теми же аргументами. True — этот процесс должен выйти.
  /// Любая ошибка журналируется, и агент работает дальше под старым именем.
  /// </summary>
  public static bool TryMigrateLegacyName() {
    var current = AutoStart.ExecutablePath;
    if (!string.Equals(Path.GetFileName(current), LegacyExeName, StringComparison.OrdinalIgnoreCase)) return false;
    try {
      var sourceDir = Path.GetDirectoryName(Path.GetFullPath(current))!;
      Directory.CreateDirectory(AppSettings.AppDataDir);
      File.Copy(current, LocalInstallPath, overwrite: true);
      if (File.Exists(current + ".config")) File.Copy(current + ".config", LocalInstallPath + ".config", overwrite: true);
      // The dlls already stand beside the new exe when the legacy install lives in the same folder.
      if (!string.Equals(sourceDir, Path.GetFullPath(AppSettings.AppDataDir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) {
        foreach (var dll in Directory.GetFiles(sourceDir, "*.dll"))
          File.Copy(dll, Path.Combine(AppSettings.AppDataDir, Path.GetFileName(dll)), overwrite: true);
      }
      if (AutoStart.IsEnabled()) AutoStart.SetPath(LocalInstallPath);
      Shortcut.EnsureDesktopShortcut(force: true);
      var args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\""));
      Process.Start(new ProcessStartInfo(LocalInstallPath, args) { UseShellExecute = false });
      Log.Write("Migrated " + current + " → " + LocalInstallPath);
      return true;
    } catch (Exception ex) {
      Log.Write("Migrate ERROR: " + ex.Message);
      return false;
    }
  }
}
