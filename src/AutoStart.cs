using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LetterAgent;

/// <summary>
/// Автозапуск с Windows через HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
/// HKCU — без прав администратора. Значение — полный путь к exe с ключом --autostart.
/// </summary>
internal static class AutoStart {
  private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
  private const string ValueName = "ObteNix";
  private const string LegacyValueName = "FenlaTorAgent";

  /// <summary>
  /// The entry assembly's location can be null or empty, so Application.ExecutablePath is the fallback.
  /// </summary>
  public static string ExecutablePath {
    get {
      var path = System.Reflection.Assembly.GetEntryAssembly()?.Location;
      return !string.IsNullOrWhiteSpace(path) ? path : Application.ExecutablePath;
    }
  }

  /// <summary>
  /// Counts as enabled if either the current or the legacy value is non-empty. Registry errors read
  /// as disabled.
  /// </summary>
  public static bool IsEnabled() {
    try {
      using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
      var value = key?.GetValue(ValueName) as string;
      var legacy = key?.GetValue(LegacyValueName) as string;
      return !string.IsNullOrWhiteSpace(value) || !string.IsNullOrWhiteSpace(legacy);
    } catch {
      return false;
    }
  }

  /// <summary>
  /// CreateSubKey opens or creates the key. Disabling removes both names; enabling goes through
  /// SetPath.
  /// </summary>
  public static void Apply(bool enabled) {
    using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
      ?? throw new InvalidOperationException("Не удалось открыть раздел автозапуска реестра.");
    if (enabled) {
      SetPath(ExecutablePath);
    } else {
      key.DeleteValue(ValueName, throwOnMissingValue: false);
      key.DeleteValue(LegacyValueName, throwOnMissingValue: false);
    }
  }

  /// <summary>Перезаписывает путь автозапуска на <paramref name="exePath"/> (например, после переезда папки установки).</summary>
  public static void SetPath(string exePath) {
    using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
      ?? throw new InvalidOperationException("Не удалось открыть раздел автозапуска реестра.");
    // The path is quoted so spaces in the install folder don't split the command line. The legacy
    // value is dropped so only one entry starts the agent.
    key.SetValue(ValueName, $"\"{exePath}\" --autostart", RegistryValueKind.String);
    key.DeleteValue(LegacyValueName, throwOnMissingValue: false);
  }
}
