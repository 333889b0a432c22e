using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LetterAgent;

/// <summary>
/// Следит за папкой хота на появление/изменение/переименование SVG и вызывает FileReady только
/// когда файл стабилен: после паузы 1,5 с без событий размер файла дважды подряд одинаков и
/// подтверждается ещё через 500 мс. После обработки файл переносится в подпапки processed/ или
/// ignored/ — в них watcher не заходит (рекурсия слежения выключена).
/// </summary>
public sealed class HotFolder : IDisposable {
  private readonly string _hotFolderPath;
  private readonly string _processedPath;
  private readonly string _ignoredPath;
  private readonly FileSystemWatcher _watcher;
  private readonly System.Timers.Timer _debounceTimer;
  private readonly object _gate = new();
  private readonly HashSet<string> _pendingFiles = new(StringComparer.OrdinalIgnoreCase);
  private readonly Dictionary<string, CancellationTokenSource> _stabilityCts = new(StringComparer.OrdinalIgnoreCase);
  private int _disposed;

  public HotFolder(string hotFolderPath) {
    if (string.IsNullOrWhiteSpace(hotFolderPath)) throw new ArgumentException("Не задан путь hot-folder.", nameof(hotFolderPath));
    // A full path keeps the prefix comparison in IsInSubfolder consistent with the paths events
    // report.
    _hotFolderPath = Path.GetFullPath(hotFolderPath);
    _processedPath = Path.Combine(_hotFolderPath, "processed");
    _ignoredPath = Path.Combine(_hotFolderPath, "ignored");
    Directory.CreateDirectory(_hotFolderPath);
    Directory.CreateDirectory(_processedPath);
    Directory.CreateDirectory(_ignoredPath);

    // Only *.svg in the top folder is watched. Events stay off until Start.
    _watcher = new FileSystemWatcher(_hotFolderPath, "*.svg") {
      NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
      IncludeSubdirectories = false,
      EnableRaisingEvents = false,
    };
    _watcher.Created += OnFileEvent;
    _watcher.Changed += OnFileEvent;
    _watcher.Renamed += OnFileRenamed;
    _watcher.Error += OnWatcherError;

    // One-shot 1.5 s timer; Schedule restarts it on every event.
    _debounceTimer = new System.Timers.Timer(1500) { AutoReset = false };
    _debounceTimer.Elapsed += OnDebounceElapsed;
  }

  public string CurrentPath => _hotFolderPath;
  public string ProcessedPath => _processedPath;
  public string IgnoredPath => _ignoredPath;

  /// <summary>Событие вызывается на потоке пула (ThreadPool). Потребитель сам маршалит в UI при необходимости.</summary>
  public event Action<string>? FileReady;

  /// <summary>Включает слежение за папкой.</summary>
  public void Start() { if (Volatile.Read(ref _disposed) == 0) { try { _watcher.EnableRaisingEvents = true; } catch (ObjectDisposedException) { } } }

  /// <summary>Выключает слежение; уже идущая проверка файла не прерывается.</summary>
  public void Stop() { if (Volatile.Read(ref _disposed) == 0) { try { _watcher.EnableRaisingEvents = false; } catch (ObjectDisposedException) { } } }

  /// <summary>Переносит файл в processed/, возвращает новый путь.</summary>
  public string MoveToProcessed(string filePath) {
    var dest = GetUniquePath(_processedPath, Path.GetFileName(filePath));
    File.Move(filePath, dest);
    return dest;
  }

  /// <summary>Переносит файл в ignored/, возвращает новый путь.</summary>
  public string MoveToIgnored(string filePath) {
    var dest = GetUniquePath(_ignoredPath, Path.GetFileName(filePath));
    File.Move(filePath, dest);
    return dest;
  }

  // ---- слежение ----

  private void OnFileRenamed(object sender, RenamedEventArgs e) {
    if (Volatile.Read(ref _disposed) != 0 || IsInSubfolder(e.FullPath)) return;
    Schedule(e.FullPath);
  }

  private void OnWatcherError(object? sender, ErrorEventArgs e) {
    if (Volatile.Read(ref _disposed) != 0) return;
    Log.Write("Watcher ERROR: " + e.GetException().Message);
  }

  private void OnFileEvent(object sender, FileSystemEventArgs e) {
    if (Volatile.Read(ref _disposed) != 0 || IsInSubfolder(e.FullPath)) return;
    Schedule(e.FullPath);
  }

  /// <summary>
  /// Every path is kept: files that arrive within 1.5 s are all checked once the folder is quiet.
  /// </summary>
  private void Schedule(string fullPath) {
    lock (_gate) {
      if (Volatile.Read(ref _disposed) != 0) return;
      _pendingFiles.Add(fullPath);
      CancelStabilityLocked(fullPath); // сбить проверку устойчивости этого файла, пока ждём тишины
      try { _debounceTimer.Stop(); _debounceTimer.Start(); }
      catch (ObjectDisposedException) { }
    }
  }

  private void OnDebounceElapsed(object? sender, System.Timers.ElapsedEventArgs e) {
    if (Volatile.Read(ref _disposed) != 0) return;
    string[] files;
    // Taken and cleared under the lock so a concurrent Schedule is not lost or handled twice.
    lock (_gate) { files = _pendingFiles.ToArray(); _pendingFiles.Clear(); }
    // Not awaited; WaitForStabilityAsync catches its own errors.
    foreach (var file in files) if (File.Exists(file)) _ = WaitForStabilityAsync(file);
  }

  /// <summary>
  /// Ждёт, пока размер файла перестанет меняться (замеры каждые 100 мс, совпадение подтверждается
  /// ещё через 500 мс), и только потом вызывает FileReady. Максимум 20 замеров на файл — дальше
  /// FileReady не вызывается и файл остаётся в папке. Новое событие этого файла отменяет его
  /// проверку (Schedule → CancelStabilityLocked).
  /// </summary>
  private async Task WaitForStabilityAsync(string filePath) {
    // Installing this source cancels any older check of the same file, so at most one runs a file.
    var cts = new CancellationTokenSource();
    lock (_gate) {
      if (Volatile.Read(ref _disposed) != 0) { cts.Dispose(); return; }
      CancelStabilityLocked(filePath);
      _stabilityCts[filePath] = cts;
    }
    try {
      long lastSize = -1;
      // At most 20 polls of 100 ms. Two equal non-zero sizes in a row, then the same size 500 ms
      // later, are required. A file that is still growing at the last poll is never reported. A
      // zero-length file never qualifies.
      for (var i = 0; i < 20; i++) {
        await Task.Delay(100, cts.Token).ConfigureAwait(false);
        if (cts.IsCancellationRequested || Volatile.Read(ref _disposed) != 0) return;
        if (!File.Exists(filePath)) return;
        var size = new FileInfo(filePath).Length;
        if (lastSize >= 0 && size == lastSize && size > 0) {
          await Task.Delay(500, cts.Token).ConfigureAwait(false);
          if (cts.IsCancellationRequested || Volatile.Read(ref _disposed) != 0) return;
          if (!File.Exists(filePath)) return;
          var size2 = new FileInfo(filePath).Length;
          if (size2 == size && size2 > 0) {
            // Runs on a pool thread; handler exceptions are logged so they don't end the task
            // unobserved.
            var handler = FileReady;
            if (handler is not null) {
              try { handler(filePath); }
              catch (Exception ex) { Log.Write("FileReady handler ERROR: " + ex.Message); }
            }
            return;
          }
        }
        lastSize = size;
      }
    } catch (OperationCanceledException) {
    } catch (Exception ex) {
      Log.Write("Stability check ERROR: " + ex.Message);
    } finally {
      // Clear only if a newer check has not already replaced this source.
      lock (_gate) { if (_stabilityCts.TryGetValue(filePath, out var current) && ReferenceEquals(current, cts)) _stabilityCts.Remove(filePath); }
      try { cts.Dispose(); } catch { }
    }
  }

  private void CancelStabilityLocked(string filePath) {
    if (!_stabilityCts.TryGetValue(filePath, out var cts)) return;
    _stabilityCts.Remove(filePath);
    try { cts.Cancel(); } catch (ObjectDisposedException) { }
  }

  private bool IsInSubfolder(string fullPath) {
    var dir = Path.GetDirectoryName(fullPath);
    if (dir is null) return false;
    return dir.StartsWith(_processedPath, StringComparison.OrdinalIgnoreCase)
      || dir.StartsWith(_ignoredPath, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Example: if a.svg exists, the result is a_1.svg, then a_2.svg, and so on.
  /// </summary>
  private static string GetUniquePath(string directory, string fileName) {
    var candidate = Path.Combine(directory, fileName);
    if (!File.Exists(candidate)) return candidate;
    var baseName = Path.GetFileNameWithoutExtension(fileName);
    var ext = Path.GetExtension(fileName);
    var n = 1;
    while (true) {
      var next = Path.Combine(directory, $"{baseName}_{n}{ext}");
      if (!File.Exists(next)) return next;
      n++;
    }
  }

  /// <summary>
  /// Interlocked makes repeated Dispose calls no-ops. Handlers are detached before disposal so late
  /// events do nothing.
  /// </summary>
  public void Dispose() {
    if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
    try { _watcher.Created -= OnFileEvent; } catch { }
    try { _watcher.Changed -= OnFileEvent; } catch { }
    try { _watcher.Renamed -= OnFileRenamed; } catch { }
    try { _watcher.Error -= OnWatcherError; } catch { }
    try { _watcher.EnableRaisingEvents = false; } catch { }
    try { _debounceTimer.Stop(); } catch { }
    try { _debounceTimer.Elapsed -= OnDebounceElapsed; } catch { }
    try { _watcher.Dispose(); } catch { }
    try { _debounceTimer.Dispose(); } catch { }
    CancellationTokenSource[] checks;
    lock (_gate) { checks = _stabilityCts.Values.ToArray(); _stabilityCts.Clear(); _pendingFiles.Clear(); }
    foreach (var cts in checks) { try { cts.Cancel(); } catch { } }
  }
}
