using System;
using System.IO;

namespace LetterAgent;

/// <summary>
/// Пути пользовательских профилей OrcaSlicer.
///
/// Корень профилей (на Windows):
///   %APPDATA%\OrcaSlicer\user\default\machine\   — профили принтеров (*.json)
///   %APPDATA%\OrcaSlicer\user\default\physical_printer\ — физические принтеры
///
/// Некоторые установки хранят папку OrcaSlicer рядом с exe, а не в AppData — поэтому root ищем в обоих местах.
/// </summary>
public static class OrcaProfiles {
  /// <summary>Корень профилей OrcaSlicer: <c>%APPDATA%\OrcaSlicer</c>, иначе <c>&lt;папка exe&gt;\OrcaSlicer</c>.</summary>
  public static string? ConfigRoot(string? slicerPath) {
    // When both locations exist, AppData wins.
    var fromAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OrcaSlicer");
    if (Directory.Exists(fromAppData)) return fromAppData;
    if (!string.IsNullOrWhiteSpace(slicerPath)) {
      try {
        // Only the exe's own folder is checked, not its parents.
        var exeDir = Path.GetDirectoryName(slicerPath);
        if (!string.IsNullOrEmpty(exeDir)) {
          var fromExe = Path.Combine(exeDir, "OrcaSlicer");
          if (Directory.Exists(fromExe)) return fromExe;
        }
      } catch {
        // битый путь — пробуем дальше
      }
    }
    return null;
  }

  /// <summary>Путь к json пользовательского профиля принтера.</summary>
  public static string MachineProfilePath(string configRoot, string name) =>
    Path.Combine(configRoot, "user", "default", "machine", name + ".json");

  /// <summary>Папка физических принтеров OrcaSlicer.</summary>
  public static string PhysicalPrinterDir(string configRoot) => Path.Combine(configRoot, "user", "default", "physical_printer");
}
