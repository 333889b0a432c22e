using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LetterAgent;

/// <summary>
/// Стабильный анонимный id этого ПК: SHA-256 от MachineGuid. Если MachineGuid не удалось
/// прочитать, берём SHA-256 от имени ПК и версии ОС.
/// </summary>
internal static class DeviceId {
  private static string? _value;

  /// <summary>id этого ПК: 32 hex-символа (16 байт SHA-256). Считается один раз на процесс.</summary>
  public static string Value => _value ??= Compute();

  private static string Compute() {
    var raw = string.Empty;
    try {
      using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
      raw = key?.GetValue("MachineGuid") as string ?? string.Empty;
    } catch {
      // нет прав — идём в резерв ниже
    }
    if (string.IsNullOrWhiteSpace(raw)) raw = Environment.MachineName + "|" + Environment.OSVersion.VersionString;
    using var sha256 = SHA256.Create();
    // The fixed prefix plus trim and lower-casing make the same MachineGuid in any case give the
    // same id.
    var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes("pw-letter-agent|" + raw.Trim().ToLowerInvariant()));
    var sb = new StringBuilder(32);
    // Only the first 16 of 32 hash bytes are kept, giving 32 hex characters.
    for (var i = 0; i < 16; i++) sb.Append(bytes[i].ToString("x2"));
    return sb.ToString();
  }

  /// <summary>X-Agent-Device-Name: имя ПК в base64url (без padding).</summary>
  public static string NameHeaderValue =>
    Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.MachineName)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
