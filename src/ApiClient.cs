/*
 * Wraps one HttpClient for calls to a configured server. ResolveUrl joins relative paths to the
 * base URL, and the agent key and device headers are added only when IsSameServer finds the target
 * on the base URL's scheme, host and port. GetJsonAsync, PutJsonAsync and PostJsonAsync all go
 * through SendJsonAsync, which returns the body text or throws. DownloadAsync streams a response
 * to disk, and CheckTokenAsync tests the token against a 12-second limit and reports a state
 * instead of throwing. The base URL and token are normalized once in the constructor through
 * AppSettings and stay fixed until Dispose releases the client.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LetterAgent;

/// <summary>
/// Клиент к API сервера LetterEngine.
/// Агентские запросы к своему серверу идут с заголовком x-agent-key и данными устройства.
/// </summary>
public sealed class ApiClient : IDisposable {
  /// <summary>
  /// Shared by every request. This instance owns it and disposes it in Dispose.
  /// </summary>
  private readonly HttpClient _http;
  private readonly string _baseUrl;
  /// <summary>
  /// Null when the token given was null or whitespace. Then no agent headers are sent, and
  /// CheckTokenAsync answers Rejected without making a request.
  /// </summary>
  private readonly string? _token;

  public ApiClient(string baseUrl, string? token) {
    _baseUrl = AppSettings.NormalizeServerUrl(baseUrl);
    _token = AppSettings.NormalizeToken(token);
    // The ten-minute limit covers every call, downloads included. CheckTokenAsync adds its own
    // shorter 12-second limit.
    _http = new HttpClient(new HttpClientHandler()) { Timeout = TimeSpan.FromMinutes(10) };
  }

  public string BaseUrl => _baseUrl;

  /// <summary>
  /// Скачивает файл с сервера и сохраняет локально. Неуспешный ответ и пустой файл — ошибка;
  /// недокачанный файл удаляется.
  /// </summary>
  public async Task<string> DownloadAsync(string url, string destPath, CancellationToken cancellationToken = default) {
    if (string.IsNullOrWhiteSpace(url)) throw new ArgumentException("Пустой URL для скачивания.", nameof(url));
    var fullUrl = ResolveUrl(url);
    using var request = new HttpRequestMessage(HttpMethod.Get, fullUrl);
    // An absolute URL on another host, scheme or port gets no key or device headers.
    if (_token is not null && IsSameServer(fullUrl)) {
      request.Headers.TryAddWithoutValidation("x-agent-key", _token);
      request.Headers.TryAddWithoutValidation("x-agent-device", DeviceId.Value);
      request.Headers.TryAddWithoutValidation("x-agent-device-name", DeviceId.NameHeaderValue);
    }
    // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed into the
    // file rather than buffered in memory.
    using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
    if (!response.IsSuccessStatusCode) throw new Exception($"Не удалось скачать файл ({(int)response.StatusCode}).");
    var dir = System.IO.Path.GetDirectoryName(destPath);
    // A bare file name gives an empty directory, so no folder is created and the file lands
    // relative to the current directory.
    if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
    try {
      // FileMode.Create truncates any existing file. FileShare.None keeps other handles off the
      // file while it is written.
      using (var stream = new System.IO.FileStream(destPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
        await (await response.Content.ReadAsStreamAsync().ConfigureAwait(false)).CopyToAsync(stream, 81920, cancellationToken).ConfigureAwait(false);
    } catch {
      // Any failure, cancellation included, removes the partial file. Errors from the delete are
      // swallowed so that the original exception is the one rethrown.
      try { 
        if (System.IO.File.Exists(destPath)) System.IO.File.Delete(destPath); 
      } catch { }
      throw;
    }
    // The check runs after the stream is closed, so a successful status with an empty body still
    // counts as an error.
    if (new System.IO.FileInfo(destPath).Length == 0) {
      try { System.IO.File.Delete(destPath); } catch { }
      throw new Exception("Сервер вернул пустой файл.");
    }
    return destPath;
  }

  // ---- JSON helpers ----

  public Task<string> GetJsonAsync(string path, CancellationToken cancellationToken = default) =>
    SendJsonAsync(HttpMethod.Get, path, null, cancellationToken);

  public Task<string> PutJsonAsync(string path, string json, CancellationToken cancellationToken = default) =>
    SendJsonAsync(HttpMethod.Put, path, json, cancellationToken);

  public Task<string> PostJsonAsync(string path, string json, CancellationToken cancellationToken = default) =>
    SendJsonAsync(HttpMethod.Post, path, json, cancellationToken);

  /// <summary>
  /// The body is read before the status check so that a failure message can carry the server's
  /// text. On success the raw text is returned unparsed.
  /// </summary>
  private async Task<string> SendJsonAsync(HttpMethod method, string path, string? json, CancellationToken cancellationToken) {
    var url = ResolveUrl(path);
    using var request = new HttpRequestMessage(method, url);
    if (_token is not null && IsSameServer(url)) {
      request.Headers.TryAddWithoutValidation("x-agent-key", _token);
      request.Headers.TryAddWithoutValidation("x-agent-device", DeviceId.Value);
      request.Headers.TryAddWithoutValidation("x-agent-device-name", DeviceId.NameHeaderValue);
    }
    // GetJsonAsync passes null, so a GET has no content.
    if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
    using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    if (!response.IsSuccessStatusCode) throw new Exception($"Сервер вернул {(int)response.StatusCode}: {text}");
    return text;
  }

  // ---- Проверка токена ----

  /// <summary>Результат проверки токена: <c>Ok</c> — сервер подтвердил токен; <c>Rejected</c> — токен
  /// не задан или сервер отказал (401/403); <c>Unreachable</c> — сервер недоступен, не ответил
  /// вовремя или вернул другой код.</summary>
  public enum AgentTokenState { Ok, Rejected, Unreachable }

  /// <summary>
  /// Проверка токена через <c>/api/agent/me</c> (таймаут 12 секунд).
  /// Возвращает (статус, тело ответа при успехе, причину при неудаче). Не бросает: любое
  /// исключение превращается в <c>Unreachable</c>.
  /// </summary>
  public async Task<(AgentTokenState state, string? body, string? reason)> CheckTokenAsync(CancellationToken cancellationToken = default) {
    if (_token is null) return (AgentTokenState.Rejected, null, "токен не задан");
    var url = ResolveUrl("/api/agent/me");
    // Linked to the caller's token: the request stops on caller cancellation or after 12 seconds,
    // whichever comes first.
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    timeout.CancelAfter(TimeSpan.FromSeconds(12));
    try {
      using var request = new HttpRequestMessage(HttpMethod.Get, url);
      // The headers are added unconditionally here because this URL is always built from the base.
      request.Headers.TryAddWithoutValidation("x-agent-key", _token);
      request.Headers.TryAddWithoutValidation("x-agent-device", DeviceId.Value);
      request.Headers.TryAddWithoutValidation("x-agent-device-name", DeviceId.NameHeaderValue);
      request.Headers.TryAddWithoutValidation("Accept", "application/json");
      using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
      var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
      if (response.IsSuccessStatusCode) return (AgentTokenState.Ok, text, null);
      var code = (int)response.StatusCode;
      // Only 401 and 403 count as rejection. A code such as 404 or 500 gives Unreachable with that
      // code.
      if (code == 401 || code == 403) return (AgentTokenState.Rejected, null, "сервер отклонил токен (" + code + ")");
      return (AgentTokenState.Unreachable, null, "сервер вернул " + code);
    } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
      return (AgentTokenState.Unreachable, null, "сервер не ответил за 12 секунд");
    } catch (Exception ex) {
      return (AgentTokenState.Unreachable, null, ex.Message);
    }
  }

  /// <summary>
  /// Examples: "api/x" and "/api/x" both become base + "/api/x". Absolute http or https URLs are
  /// returned trimmed and unchanged. Any other scheme is treated as a relative path.
  /// </summary>
  private string ResolveUrl(string url) {
    var trimmed = url.Trim();
    if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
      return trimmed;
    if (trimmed.StartsWith("/", StringComparison.Ordinal)) return _baseUrl + trimmed;
    return _baseUrl + "/" + trimmed;
  }

  private bool IsSameServer(string absoluteUrl) {
    if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out var uri)) return false;
    if (!Uri.TryCreate(_baseUrl, UriKind.Absolute, out var baseUri)) return false;
    return string.Equals(uri.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase)
      && string.Equals(uri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
      && uri.Port == baseUri.Port;
  }

  public void Dispose() => _http.Dispose();
}
