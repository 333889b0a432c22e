/*
 * Holds the agent's settings as JSON in a per-user AppData folder and provides the static
 * normalizers that ApiClient also uses. Load deserializes case-insensitively and normalizes the
 * URL, token, slicer path and printer host. It falls back to defaults if the file is missing,
 * unreadable, invalid, or deserializes to null. Save normalizes the same four properties on the
 * instance itself, then writes, and swallows every error.
 */
using System;
using System.IO;
using System.Text.Json;

namespace LetterAgent;

/// <summary>
/// Настройки агента: хранятся в %AppData%\PWLetterEngine\settings.json.
/// </summary>
public sealed class AppSettings {
  public const string DefaultServerUrl = "https://3d.prinorex.example";
  /// <summary>
  /// Settings, output and WebView2 data all live under this folder, and Log writes here too.
  /// </summary>
  public static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenlaTor");
  public static string SettingsPath => Path.Combine(AppDataDir, "settings.json");
  public static string OutputDir => Path.Combine(AppDataDir, "output");
  public static string WebViewDir => Path.Combine(AppDataDir, "WebView2");

  /// <summary>Адрес сервера.</summary>
  public string ServerBaseUrl { get; set; } = DefaultServerUrl;
  public string? AgentToken { get; set; }
  public string? HotFolderPath { get; set; }
  public string? SlicerPath { get; set; }
  public string? PrinterHost { get; set; }
  public bool AutoStart { get; set; }

  /// <summary>Нормализованный адрес сервера.</summary>
  public string EffectiveServerUrl => NormalizeServerUrl(ServerBaseUrl);

  public static string NormalizeServerUrl(string? url) {
    var u = (url ?? string.Empty).Trim();
    if (u.Length == 0) return DefaultServerUrl;
    if (!u.Contains("://", StringComparison.Ordinal)) u = "https://" + u;
    return u.TrimEnd('/');
  }

  /// <summary>
  /// The normalized form is returned even on failure. The error stays null on success.
  /// </summary>
  public static bool TryValidateServerUrl(string? url, out string normalized, out string? error) {
    normalized = NormalizeServerUrl(url);
    error = null;
    if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri)) {
      error = "Адрес сервера указан неверно.";
      return false;
    }
    if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
      && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
      error = "Адрес сервера должен начинаться с http:// или https://.";
      return false;
    }
    return true;
  }

  public static string DefaultHotFolder() =>
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "FenlaTor", "hotfolder");

  /// <summary>
  /// A whitespace-only token becomes null, which ApiClient treats as having no token.
  /// </summary>
  internal static string? NormalizeToken(string? token) {
    if (string.IsNullOrWhiteSpace(token)) return null;
    return token.Trim();
  }

  internal static string? NormalizePath(string? path) {
    // Trims whitespace, then surrounding double quotes, so a pasted quoted path loses its quotes.
    // Whitespace that sat inside the quotes remains.
    var p = (path ?? string.Empty).Trim().Trim('"');
    return p.Length != 0 ? p : null;
  }

  /// <summary>Вид слайсера по имени exe или его папке: bambu, prusa, orca; без пути — default.</summary>
  internal static string SlicerKind(string? slicerPath) {
    var path = NormalizePath(slicerPath);
    if (path is null) return "default";
    // The file name is checked before the folder. For example, "D:\Tools\bambu-studio.exe" gives
    // "bambu" from the name alone.
    var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
    if (name.Contains("bambu")) return "bambu";
    if (name.Contains("prusa")) return "prusa";
    if (name.Contains("orca")) return "orca";
    // The folder is checked only when the name matched nothing. There is no "orca" test here
    // because the fallback already returns it.
    var dir = (Path.GetDirectoryName(path) ?? string.Empty).ToLowerInvariant();
    if (dir.Contains("bambu")) return "bambu";
    if (dir.Contains("prusa")) return "prusa";
    // Any non-empty path that is not recognized is treated as orca.
    return "orca";
  }

  /// <summary>
  /// A shallow copy is enough because every property is a string or a bool.
  /// </summary>
  public AppSettings Clone() => (AppSettings)MemberwiseClone();

  public static AppSettings Load() {
    try {
      if (File.Exists(SettingsPath)) {
        var json = File.ReadAllText(SettingsPath);
        var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A file that contains the JSON literal null deserializes to null and falls through to the
        // defaults.
        var loaded = JsonSerializer.Deserialize<AppSettings>(json, opt);
        if (loaded is not null) {
          loaded.ServerBaseUrl = NormalizeServerUrl(loaded.ServerBaseUrl);
          loaded.AgentToken = NormalizeToken(loaded.AgentToken);
          loaded.SlicerPath = NormalizePath(loaded.SlicerPath);
          loaded.PrinterHost = NormalizePath(loaded.PrinterHost);
          return loaded;
        }
      }
    } catch {
      // битый файл — стартуем с настроек по умолчанию
    }
    return new AppSettings();
  }

  public void Save() {
    try {
      Directory.CreateDirectory(AppDataDir);
      // Normalization changes this instance in place before it is serialized.
      ServerBaseUrl = NormalizeServerUrl(ServerBaseUrl);
      AgentToken = NormalizeToken(AgentToken);
      SlicerPath = NormalizePath(SlicerPath);
      PrinterHost = NormalizePath(PrinterHost);
      var opt = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };
      // The whole file is overwritten. A failure is silently ignored, so callers cannot tell
      // whether the save succeeded.
      File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, opt));
    } catch {
      // настройки не критичны для работы — печать важнее
    }
  }
}
