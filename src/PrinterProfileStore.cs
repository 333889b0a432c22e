/*
 * Keeps a server-supplied machine preset installed in the Orca user config and links a
 * physical-printer entry for the configured host to it. EnsureAsync fetches the payload and caches
 * the raw response in the app data folder. If the fetch or the parse fails, it falls back to that
 * cache. The preset config is serialized canonically and hashed with SHA-256, and the machine JSON
 * is rewritten when the file is missing or the hash differs from the one in the state file. After
 * that the physical-printer file is refreshed and the state file is saved with the current hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LetterAgent;

/// <summary>
/// Авторитетный профиль принтера хранится на сервере.
/// Агент сверяет свою установленную копию и при расхождении
/// перезаписывает машинный JSON профиля в конфиге Orca — пользователь всегда
/// печатает на актуальных параметрах.
/// </summary>
public static class PrinterProfileStore
{
    public const string ProfileName = "PW1200 HQ";

    private static string StatePath => Path.Combine(AppSettings.AppDataDir, "profile-state.json");
    private static string CachePath => Path.Combine(AppSettings.AppDataDir, "profile-cache.json");

    /// <summary>
    /// Гарантирует наличие и актуальность профиля в Orca.
    /// Возвращает true, если профиль был (пере)установлен.
    /// </summary>
    public static async Task<bool> EnsureAsync(AppSettings settings, ApiClient api, IProgress<string>? log)
    {
        ProfilePayload? payload;
        try
        {
            string raw = await api.GetJsonAsync("/api/agent/printer-profile").ConfigureAwait(false);
            payload = ParsePayload(raw);
            if (payload == null) throw new InvalidOperationException("некорректный ответ сервера");
            // The cache is written only after the response parses, so a malformed response never
            // overwrites a usable cache.
            SaveCache(raw);
        }
        catch (Exception ex)
        {
            // Both transport and parse failures land here, so the cached copy is used in either
            // case.
            log?.Report("нет связи с сервером: " + ex.Message);
            payload = LoadCache();
            if (payload == null)
            {
                log?.Report("нет связи с сервером, профиль не проверен");
                // With no server and no cache, the slicer config and the state file are left
                // untouched.
                return false;
            }
            log?.Report("используется кэш профиля");
        }

        if (payload == null) return false;

        string? root = OrcaProfiles.ConfigRoot(settings.SlicerPath);
        if (root == null)
        {
            log?.Report("конфиг Orca не найден — профиль не установлен");
            return false;
        }

        string machineDir = Path.Combine(root, "user", "default", "machine");
        string jsonFile = Path.Combine(machineDir, ProfileName + ".json");
        // The hash is taken over the canonical form, so a change in key order or whitespace in the
        // server response does not count as a change.
        string serverHash = Sha256Hex(CanonicalJson(payload.Config));
        ProfileState? state = LoadState();
        bool updated = false;

        bool missing = !File.Exists(jsonFile);
        // A missing state or a missing stored hash counts as changed, so the first run always
        // writes. The installed file's contents are never read, so only a missing file or a new
        // server hash triggers a rewrite.
        bool changed = state?.Hash == null || !string.Equals(state.Hash, serverHash, StringComparison.Ordinal);
        if (missing || changed)
        {
            WriteMachineProfile(jsonFile, payload.Config, payload.Name);
            updated = true;
            log?.Report("профиль " + ProfileName + " " + (missing ? "установлен" : "восстановлен"));
        }

        string host = AppSettings.NormalizePath(settings.PrinterHost);
        if (!string.IsNullOrWhiteSpace(host))
        {
            // Failures here are only logged; they neither stop the state save nor affect the
            // return value.
            try { EnsurePhysicalPrinter(root, host, payload.Name, payload.OrcaFormatVersion, log); }
            catch (Exception ex) { log?.Report("физический принтер: " + ex.Message); }
        }

        // The state is saved on every path that reaches this point, including runs where nothing
        // was rewritten, and the timestamp is in UTC round-trip format.
        SaveState(new ProfileState
        {
            Hash = serverHash,
            InstalledAt = DateTime.UtcNow.ToString("o"),
            ProfileName = payload.Name,
            OrcaFormatVersion = payload.OrcaFormatVersion,
            Host = host,
        });
        // This is true only when the machine preset was written; changes to the physical-printer
        // file do not count.
        return updated;
    }

    /// <summary>Профиль присутствует в конфиге Orca (локальная проверка).</summary>
    public static bool IsInstalled(AppSettings settings)
    {
        string? root = OrcaProfiles.ConfigRoot(settings.SlicerPath);
        if (root == null) return false;
        // Uses the same path as EnsureAsync and checks only that the file exists, not its hash.
        return File.Exists(Path.Combine(root, "user", "default", "machine", ProfileName + ".json"));
    }

    // --- запись в Orca ---

    /// <summary>Записывает профиль Orca-JSON, подставляя в него имя профиля.</summary>
    private static void WriteMachineProfile(string file, JsonElement config, string name)
    {
        // The element is reparsed into a mutable JsonObject because JsonElement is read-only.
        var obj = JsonNode.Parse(config.GetRawText()) as JsonObject
            ?? throw new InvalidOperationException("config не является объектом");
        // Any name inside the server config is replaced by the payload name, and
        // EnsurePhysicalPrinter links to the preset under that name.
        obj["name"] = name;
        // Creates the machine folder on first install.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void EnsurePhysicalPrinter(string root, string host, string presetName, string? orcaVersion, IProgress<string>? log)
    {
        string dir = Path.Combine(root, "user", "default", "physical_printer");
        Directory.CreateDirectory(dir);
        string name = ProfileName + "@" + host;   // "PW1200 HQ@169.254.91.153"
        // A port or an IPv6 address brings colons, which a Windows file name can't hold.
        string file = Path.Combine(dir, name.Replace(':', '_') + ".json");

        // Записи для других адресов устаревшие — удаляются; остаётся только
        // файл текущего принтера.
        try
        {
            // The pattern matches entries for every host under this profile, and the current file
            // is skipped with a case-insensitive comparison, matching Windows paths.
            foreach (string f in Directory.EnumerateFiles(dir, ProfileName + "@*.json"))
            {
                if (string.Equals(f, file, StringComparison.OrdinalIgnoreCase)) continue;
                // Each deletion error is swallowed on its own, so one locked file does not stop
                // the remaining deletions.
                try { File.Delete(f); log?.Report("физический принтер: удалена устаревшая запись " + Path.GetFileName(f)); }
                catch { }
            }
        }
        catch { }

        JsonObject obj;
        // The existing file is read back so that fields not set below survive. An unreadable or
        // non-object file starts from an empty object.
        try { obj = JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new JsonObject(); }
        catch { obj = new JsonObject(); }

        // Falls back to a fixed version string when the payload carries none.
        obj["version"] = orcaVersion ?? "2.4.2";
        obj["name"] = "Physical_Printer";
        obj["from"] = "User";
        // The machine preset carries the payload's name (WriteMachineProfile), so it is linked by that name.
        // A JsonValue, not a bare string: the array's generic Add would need a type resolver to write it.
        obj["preset_names"] = new JsonArray(JsonValue.Create(presetName));
        obj["host_type"] = "octoprint";
        obj["print_host"] = host;
        // An API key that is already stored is kept; the key is only created, empty, when it is
        // absent.
        if (!obj.ContainsKey("printhost_apikey")) obj["printhost_apikey"] = string.Empty;

        var opts = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(file, obj.ToJsonString(opts));
        log?.Report("физический принтер: " + name + " (" + host + ")");
    }

    // --- состояние и кэш ---

    private sealed class ProfileState
    {
        public string? Hash { get; set; }
        public string? InstalledAt { get; set; }
        public string? ProfileName { get; set; }
        public string? OrcaFormatVersion { get; set; }
        public string? Host { get; set; }
    }

    private sealed class ProfilePayload
    {
        /// <summary>
        /// Defaults to ProfileName when the server sends no usable name.
        /// </summary>
        public string Name { get; set; } = ProfileName;
        public string? OrcaFormatVersion { get; set; }
        public JsonElement Config { get; set; }
    }

    private static ProfilePayload? ParsePayload(string json)
    {
        // Empty or whitespace input yields null, just as invalid JSON does through the catch.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("config", out JsonElement cfg) || cfg.ValueKind != JsonValueKind.Object)
                return null;
            // Clone is required because the document is disposed when the method returns, which
            // would invalidate a plain element.
            var p = new ProfilePayload { Config = cfg.Clone() };
            // A name that is not a string is ignored, and the default is kept.
            if (root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) p.Name = n.GetString() ?? ProfileName;
            if (root.TryGetProperty("orcaFormatVersion", out var v) && v.ValueKind == JsonValueKind.String)
                p.OrcaFormatVersion = v.GetString();
            return p;
        }
        catch { return null; }
    }

    private static void SaveCache(string rawJson)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.AppDataDir);
            File.WriteAllText(CachePath, rawJson);
        }
        catch { }
    }

    private static ProfilePayload? LoadCache()
    {
        // A missing or corrupt cache yields null, which EnsureAsync treats as having no fallback.
        try { return File.Exists(CachePath) ? ParsePayload(File.ReadAllText(CachePath)) : null; }
        catch { return null; }
    }

    private static ProfileState? LoadState()
    {
        // An unreadable state file yields null, which forces a rewrite on the next check.
        try { return File.Exists(StatePath) ? JsonSerializer.Deserialize<ProfileState>(File.ReadAllText(StatePath)) : null; }
        catch { return null; }
    }

    private static void SaveState(ProfileState state)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.AppDataDir);
            var opts = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state, opts));
        }
        catch { }
    }

    // --- каноникализация и хэш ---

    /// <summary>Детерминированная сериализация: ключи по возрастанию, без пробелов.</summary>
    private static string CanonicalJson(JsonElement element)
    {
        // The writer's using block ends before the stream is read, because disposing the writer
        // flushes its buffered output.
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
            WriteCanonical(writer, element);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Ordinal key sorting makes the output independent of the server's order, so for
                // example {"b":1,"a":2} is written as {"a":2,"b":1}.
                foreach (var p in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(p.Name);
                    WriteCanonical(writer, p.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                // Array order is kept as is, because it is significant.
                foreach (var item in element.EnumerateArray()) WriteCanonical(writer, item);
                writer.WriteEndArray();
                break;
            // Strings are decoded and re-escaped by the writer, so differently escaped forms of
            // the same text hash the same.
            case JsonValueKind.String: writer.WriteStringValue(element.GetString()); break;
            // Numbers are copied as raw text, so 1 and 1.0 stay distinct and no floating-point
            // round trip alters the hash.
            case JsonValueKind.Number: writer.WriteRawValue(element.GetRawText()); break;
            case JsonValueKind.True: writer.WriteBooleanValue(true); break;
            case JsonValueKind.False: writer.WriteBooleanValue(false); break;
            default: writer.WriteNullValue(); break;
        }
    }

    private static string Sha256Hex(string text)
    {
        using var sha = SHA256.Create();
        // The result is 64 lowercase hex characters with no dashes.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }
}
