using System;
using System.IO;

namespace LetterAgent;

/// <summary>
/// Лог в %AppData%\PWLetterEngine\agent.log.
/// Перед записью, если файл превышает 2 МБ, текущий файл архивируется как agent.log.1
/// (предыдущий .1 затирается), чтобы лог не разрастался.
/// </summary>
internal static class Log {
  private static readonly object Gate = new();
  private const long MaxBytes = 2 * 1024 * 1024;

  public static string LogPath => Path.Combine(AppSettings.AppDataDir, "agent.log");

  public static void Write(string message) {
    try {
      lock (Gate) {
        Directory.CreateDirectory(AppSettings.AppDataDir);
        var info = new FileInfo(LogPath);
        // Rotation is checked under the lock before each write. If the move fails, writing
        // continues into the same file.
        if (info.Exists && info.Length > MaxBytes) {
          var backup = LogPath + ".1";
          try {
            if (File.Exists(backup)) File.Delete(backup);
            File.Move(LogPath, backup);
          } catch {
            // ротация лога не критична — пишем дальше в тот же файл
          }
        }
        // Timestamps use local time.
        File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}\r\n");
      }
    } catch {
      // лог не критичен — печать важнее
    }
  }
}
