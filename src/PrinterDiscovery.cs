/*
 * Scans the local IPv4 subnets for hosts that accept TCP on port 80, asks each one for
 * /api/version to tell printers from other web hosts, and offers the results in a WinForms picker
 * dialog. DiscoverAsync drives the scan: LocalHosts builds the address list, and each address is
 * probed with at most 64 probes at a time. Hosts that answer are described over one shared
 * HttpClient, and once every probe has finished the ARP table fills in MAC addresses. PickPrinter
 * starts the scan when its form is shown and cancels it when the form closes. The dialog's result
 * is only the text in the address box, which must pass IsValidHost.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LetterAgent;

/// <summary>
/// Поиск принтера в локальной сети: узлы локальных IPv4-сетей, которые отвечают на порту 80;
/// принтер отвечает на GET /api/version (OctoPrint API) объектом с полем "api".
/// </summary>
public static class PrinterDiscovery {
  /// <summary>
  /// The semaphore is released only after DescribeAsync, so this limits connects and HTTP requests
  /// together, not just connects.
  /// </summary>
  private const int MaxParallel = 64;
  /// <summary>
  /// A host that has not accepted within 400 ms counts as silent. A /24 holds 254 hosts, so at 64
  /// at a time a subnet of silent hosts takes about four rounds, or roughly 1.6 s.
  /// </summary>
  private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(400);

  /// <summary>
  /// Ip and IsPrinter are fixed at creation. Mac is filled in after the scan from ARP. Name is the
  /// "text" from /api/version, else the reverse-DNS name, else the IP itself.
  /// </summary>
  public sealed class Device {
    public string Ip { get; init; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Mac { get; set; }
    public bool IsPrinter { get; init; }
  }

  /// <summary>IPv4, IPv6 или имя хоста (DNS).</summary>
  public static bool IsValidHost(string host) =>
    Uri.CheckHostName(host) is UriHostNameType.IPv4 or UriHostNameType.IPv6 or UriHostNameType.Dns;

  /// <summary>
  /// Опрашивает все узлы локальных IPv4-сетей (шире /24 — только /24 вокруг своего адреса).
  /// Принтеры первыми, дальше по адресу.
  /// </summary>
  public static async Task<List<Device>> DiscoverAsync(IProgress<string>? progress, CancellationToken cancellationToken) {
    // With no up, non-loopback IPv4 interface this is empty, WhenAll finishes at once and the
    // result is an empty list.
    var hosts = LocalHosts();
    var found = new ConcurrentBag<Device>();
    // Probes finish on pool threads, so the counter is only changed through Interlocked.Increment.
    var checkedCount = 0;
    using var gate = new SemaphoreSlim(MaxParallel);
    // The 3-second timeout bounds each /api/version request, and it is separate from the 400 ms
    // connect limit.
    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
    progress?.Report("Поиск: " + hosts.Count + " адресов…");
    // Every task is created when WhenAll enumerates this sequence; the semaphore, not the
    // enumeration, holds back how many run.
    var probes = hosts.Select(async ip => {
      // If cancellation throws here, it throws before the try, so no Release is done for a slot
      // that was never taken.
      await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
      try {
        if (await AnswersOnPort80Async(ip, cancellationToken).ConfigureAwait(false))
          found.Add(await DescribeAsync(http, ip, cancellationToken).ConfigureAwait(false));
      } finally {
        // Runs even when a probe throws, so the count reaches hosts.Count for every address that
        // got a slot.
        gate.Release();
        progress?.Report($"Проверено {Interlocked.Increment(ref checkedCount)} из {hosts.Count}");
      }
    });
    // If any probe throws, for example on cancellation in DescribeAsync, WhenAll rethrows that
    // exception here.
    await Task.WhenAll(probes).ConfigureAwait(false);
    // A cancelled Task.Delay only makes AnswersOnPort80Async return false, so a scan cancelled
    // during connects can end here without an exception; this turns that case into
    // OperationCanceledException instead of a partial list.
    cancellationToken.ThrowIfCancellationRequested();

    // Read after the probes, so the hosts just contacted have had their link addresses resolved by
    // the system.
    var macs = ReadArpTable();
    var devices = found.ToList();
    // Mac stays null for an address that has no ARP line, such as the machine's own address.
    foreach (var d in devices) d.Mac = macs.TryGetValue(d.Ip, out var mac) ? mac : null;
    return devices
      .OrderByDescending(d => d.IsPrinter)
      .ThenBy(d => ToUInt(IPAddress.Parse(d.Ip)))
      .ToList();
  }

  /// <summary>
  /// Returns the host addresses of every up, non-loopback IPv4 interface, with no duplicates even
  /// when two interfaces share a subnet. The machine's own address is included.
  /// </summary>
  private static List<IPAddress> LocalHosts() {
    var result = new List<IPAddress>();
    var seen = new HashSet<uint>();
    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
      if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
      foreach (var info in nic.GetIPProperties().UnicastAddresses) {
        if (info.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(info.Address)) continue;
        var address = ToUInt(info.Address);
        // An address reported without a mask is treated as /24.
        var mask = info.IPv4Mask is null ? 0xFFFFFF00u : ToUInt(info.IPv4Mask);
        // A network wider than /24 is cut to the /24 around the interface's address.
        mask |= 0xFFFFFF00u;
        var network = address & mask;
        var broadcast = network | ~mask;
        // Network and broadcast addresses are skipped. A /31 or /32 mask yields no addresses at
        // all, because broadcast is at most network + 1.
        for (var host = network + 1; host < broadcast; host++)
          if (seen.Add(host)) result.Add(new IPAddress(new[] { (byte)(host >> 24), (byte)(host >> 16), (byte)(host >> 8), (byte)host }));
      }
    }
    return result;
  }

  /// <summary>
  /// Builds a big-endian number with the first octet in the high byte. Only IPv4 addresses reach
  /// this method here.
  /// </summary>
  private static uint ToUInt(IPAddress address) {
    var b = address.GetAddressBytes();
    return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
  }

  /// <summary>
  /// Returns true only when the connect completes successfully within ConnectTimeout. A refused or
  /// failed connect gives false, not an exception.
  /// </summary>
  private static async Task<bool> AnswersOnPort80Async(IPAddress ip, CancellationToken cancellationToken) {
    using var client = new TcpClient(AddressFamily.InterNetwork);
    var connect = client.ConnectAsync(ip, 80);
    // WhenAny never throws, so a cancelled delay simply wins the race and the method returns
    // false.
    var finished = await Task.WhenAny(connect, Task.Delay(ConnectTimeout, cancellationToken)).ConfigureAwait(false);
    if (finished != connect) {
      // The abandoned connect may still fail after the client is disposed; this continuation
      // observes that exception, so it is not left as an unobserved task exception.
      _ = connect.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
      return false;
    }
    return connect.Status == TaskStatus.RanToCompletion;
  }

  /// <summary>
  /// Never fails for a host that is not a printer. IsPrinter requires a success status and a JSON
  /// object with an "api" property.
  /// </summary>
  private static async Task<Device> DescribeAsync(HttpClient http, IPAddress ip, CancellationToken cancellationToken) {
    string? text = null;
    var isPrinter = false;
    try {
      using var response = await http.GetAsync("http://" + ip + "/api/version", cancellationToken).ConfigureAwait(false);
      var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
      // A body that is not JSON, such as an HTML error page, throws here before the status is
      // checked, and the catch below treats that host as a non-printer.
      using var doc = JsonDocument.Parse(body);
      if (response.IsSuccessStatusCode && doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("api", out _)) {
        isPrinter = true;
        if (doc.RootElement.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String) text = t.GetString();
      }
    } catch (Exception) when (!cancellationToken.IsCancellationRequested) {
      // not a printer: no answer or no JSON
    }
    if (string.IsNullOrWhiteSpace(text)) {
      try { text = (await Dns.GetHostEntryAsync(ip).ConfigureAwait(false)).HostName; } catch { }
    }
    // When the name found is just the address text, or empty, the IP is used as the name.
    return new Device {
      Ip = ip.ToString(),
      Name = string.IsNullOrWhiteSpace(text) || text == ip.ToString() ? ip.ToString() : text!,
      IsPrinter = isPrinter,
    };
  }

  /// <summary>IP → MAC из таблицы ARP (arp -a); пусто, если её не прочитать.</summary>
  private static Dictionary<string, string> ReadArpTable() {
    // Parses the output of arp -a. On each line it takes the first dotted quad followed by a
    // non-digit, then the first MAC of six hex pairs on that line. The MAC is normalised, so
    // AA-BB-CC-00-11-22 becomes aa:bb:cc:00:11:22. A later line for the same IP overwrites an
    // earlier one.
    var result = new Dictionary<string, string>();
    try {
      using var arp = Process.Start(new ProcessStartInfo("arp", "-a") {
        UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
      })!;
      var output = arp.StandardOutput.ReadToEnd();
      // The output is read to the end before waiting, so a full output pipe cannot block arp while
      // this code waits for it.
      arp.WaitForExit(3000);
      var line = new Regex(@"(\d{1,3}(?:\.\d{1,3}){3})\D.*?([0-9a-f]{2}(?:[-:][0-9a-f]{2}){5})", RegexOptions.IgnoreCase);
      foreach (Match m in line.Matches(output))
        result[m.Groups[1].Value] = m.Groups[2].Value.Replace('-', ':').ToLowerInvariant();
    } catch (Exception ex) {
      // Any failure, such as no arp command, is only logged; the table stays empty or holds what
      // was parsed so far.
      Log.Write("arp: " + ex.Message);
    }
    return result;
  }

  /// <summary>Диалог выбора принтера: найденные устройства и поле для адреса. Null — отмена.</summary>
  public static string? PickPrinter(IWin32Window owner) {
    using var form = new Form {
      Text = "Поиск принтера — PrinoRex",
      Font = new Font("Segoe UI", 9f),
      FormBorderStyle = FormBorderStyle.FixedDialog,
      MaximizeBox = false,
      MinimizeBox = false,
      StartPosition = FormStartPosition.CenterParent,
      ShowInTaskbar = false,
      ClientSize = new Size(600, 340),
    };
    var status = new Label { Name = "status", Text = "Ищем устройства в сети…", Dock = DockStyle.Top, Height = 24, Padding = new Padding(4) };
    var list = new ListBox { Name = "devices", Dock = DockStyle.Fill, IntegralHeight = false };
    var address = new TextBox { Name = "address", Width = 220, Margin = new Padding(0, 4, 8, 0) };
    var ok = new Button { Text = "OK", Width = 90, Height = 30 };
    var cancel = new Button { Text = "Отмена", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
    var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(4) };
    bottom.Controls.Add(new Label { Text = "Адрес принтера:", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
    bottom.Controls.AddRange(new Control[] { address, ok, cancel });
    // The Fill list is added before the Top and Bottom bars, so it takes only the space they
    // leave.
    form.Controls.Add(list);
    form.Controls.Add(status);
    form.Controls.Add(bottom);
    form.AcceptButton = ok;
    form.CancelButton = cancel;
    var errors = new ErrorProvider(form) { BlinkStyle = ErrorBlinkStyle.NeverBlink };

    // The scan result replaces this list. Items are added in the same order, so a ListBox index is
    // also an index into devices.
    var devices = new List<Device>();
    list.Click += (_, _) => {
      // Before the scan ends the list is empty and SelectedIndex is -1, so clicking does nothing.
      if (list.SelectedIndex >= 0) address.Text = devices[list.SelectedIndex].Ip;
    };
    // OK has no DialogResult of its own, so invalid text leaves the dialog open with the error
    // shown beside the box.
    ok.Click += (_, _) => {
      var host = address.Text.Trim();
      if (!IsValidHost(host)) {
        errors.SetError(address, "Адрес принтера указан неверно — ожидается IP или имя хоста.");
        return;
      }
      form.DialogResult = DialogResult.OK;
    };

    using var scan = new CancellationTokenSource();
    // Closing the dialog any way cancels a scan that is still running.
    form.FormClosed += (_, _) => scan.Cancel();
    form.Shown += async (_, _) => {
      try {
        // Progress is created on the UI thread, so its callback runs there. Reports that arrive
        // after cancellation are dropped while the form closes.
        var progress = new Progress<string>(text => { if (!scan.IsCancellationRequested) status.Text = text; });
        // The await has no ConfigureAwait(false), so the code after it resumes on the UI thread
        // and may touch the list and the label.
        devices = await DiscoverAsync(progress, scan.Token);
        if (scan.IsCancellationRequested) return;
        foreach (var d in devices)
          list.Items.Add((d.IsPrinter ? "Принтер: " : "") + d.Name + " — " + d.Ip + (d.Mac is null ? "" : " (" + d.Mac + ")"));
        status.Text = devices.Count == 0 ? "Устройства не найдены — введите адрес вручную." : "Найдено устройств: " + devices.Count;
      } catch (OperationCanceledException) {
      } catch (Exception ex) {
        Log.Write("Printer scan ERROR: " + ex.Message);
        if (!scan.IsCancellationRequested) status.Text = "Поиск не удался: " + ex.Message;
      }
    };
    // The address comes from the text box, so it may be typed by hand rather than picked from the
    // list.
    return form.ShowDialog(owner) == DialogResult.OK ? address.Text.Trim() : null;
  }
}
