/*
 * Checks the rules the jobs rest on: how arguments, addresses and host names are validated, how a
 * start under the legacy name hands over to a copy, and how the tray, queue, warning dialog,
 * downloads, processed-folder naming and printer profile cache behave. UI tests use the Agent
 * fixture and its test server and match logged request lines as the job tests do. Other tests call
 * static helpers such as AppSettings, PrinterDiscovery and PrinterProfileStore, or build ApiClient
 * and HotFolder directly, with no window. Dialogs are answered by callbacks that check state,
 * record results and close them, so assertions run on what was recorded.
 */
namespace LetterAgent.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// The agent executable from the fixture's Bin folder, which the process tests start or copy.
    /// </summary>
    private static string BuiltExe => Path.Combine(Agent.Bin, "LetterAgent.exe");

    [Fact]
    public void Start_with_a_bad_server_argument_logs_it_and_uses_the_stored_server()
    {
        using var agent = new Agent();
        agent.Settings().Save();
        // An ftp address is rejected, so the agent must log the error with the bad value and still
        // open the catalog on the server saved just before.
        using var exe = Exe.Start(BuiltExe, "--server ftp://bad.example");
        Ui.Until(() => agent.Server.Saw("^GET /agent/ui"), "catalog page on the stored server");
        Assert.Contains("--server: Адрес сервера должен начинаться с http:// или https://. (ftp://bad.example)", File.ReadAllText(Log.LogPath));
    }

    [Fact]
    public void Start_under_the_legacy_name_moves_the_agent_and_autostart_to_the_new_name()
    {
        using var agent = new Agent();
        agent.Settings().Save();
        // The legacy folder gets the DLLs, the exe under the old name and its .config, so the copy
        // can run from there.
        var legacy = Directory.CreateDirectory(Path.Combine(agent.Root, "legacy")).FullName;
        foreach (var file in Directory.GetFiles(Agent.Bin, "*.dll"))
            File.Copy(file, Path.Combine(legacy, Path.GetFileName(file)));
        File.Copy(BuiltExe, Path.Combine(legacy, "FenlaTorAgent.exe"));
        File.Copy(BuiltExe + ".config", Path.Combine(legacy, "FenlaTorAgent.exe.config"));
        using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            // A Run value under the old name points at the legacy exe, and the hand-over must
            // replace it.
            run.SetValue("FenlaTorAgent", "\"" + legacy + "/FenlaTorAgent.exe\" --autostart");
            run.Flush();
        }
        using var exe = Exe.Start(Path.Combine(legacy, "FenlaTorAgent.exe"), "--server " + agent.Server.Url);
        try
        {
            // The legacy process must exit and a copy started from AppDataDir must reach the
            // catalog.
            Ui.Until(() => exe.Exited && agent.Server.Saw("^GET /agent/ui"), "hand-over to the copy");
            Assert.True(File.Exists(Path.Combine(AppSettings.AppDataDir, "ObteNix.exe.config")));
            Assert.True(File.Exists(Path.Combine(AppSettings.AppDataDir, "System.Text.Json.dll")));
            // Under Mono the CurrentUser registry is a values.xml file below HOME, so the Run
            // values are checked there, where quotes appear as &quot;.
            var run = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME")!,
                ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml"));
            Assert.Contains("name=\"ObteNix\"", run);
            Assert.Contains(AppSettings.AppDataDir + "/ObteNix.exe&quot; --autostart", run);
            Assert.DoesNotContain("FenlaTorAgent", run);
        }
        finally
        {
            // The copy keeps running from AppDataDir, so every process whose command line contains
            // that folder is killed, even when an assertion failed.
            Process.Start("pkill", "-f " + AppSettings.AppDataDir)!.WaitForExit();
        }
    }

    [Fact]
    public void Autostart_start_keeps_the_window_in_the_tray_until_a_second_launch_signals()
    {
        using var agent = new Agent();
        agent.Settings().Save();
        Ui.Run(() =>
        {
            // The first argument is true for an autostart start. The window must stay hidden until
            // this handle is set, as a second launch would do.
            using var show = new EventWaitHandle(false, EventResetMode.AutoReset);
            agent.App = new TrayApp(true, show, null);
            var window = Ui.Field<AgentWindow>(agent.App, "_window");
            // DoEvents lets the pending startup messages run before visibility is checked.
            Application.DoEvents();
            Assert.False(window.Visible);
            show.Set();
            Ui.Until(() => window.Visible && agent.Source.Contains("/agent/ui"), "window shown with the catalog");
        });
    }

    [Fact]
    public void Rejected_token_opens_onboarding_invalid_and_server_down_offline()
    {
        using var agent = new Agent();
        Ui.Run(() =>
        {
            // A wrong token must lead straight to onboarding with error=invalid.
            agent.Start(agent.Settings(token: "wrong"), "/agent/onboarding?error=invalid");
            // The first tray app ends before a second one starts against a server nothing answers,
            // which must lead to error=offline.
            agent.App!.ExitThread();
            var down = agent.Settings();
            down.ServerBaseUrl = "http://127.0.0.1:9";
            down.Save();
            agent.App = new TrayApp(false, new EventWaitHandle(false, EventResetMode.AutoReset), null);
            Ui.Until(() => agent.Source.EndsWith("/agent/onboarding?error=offline"), "offline onboarding");
        });
    }

    [Fact]
    public void Queue_holds_ten_files_and_the_eleventh_goes_to_ignored()
    {
        using var agent = new Agent();
        Ui.Run(() =>
        {
            agent.Start(agent.Settings());
            // The loop runs i = 0 to 11, which is twelve files. f0 is the file in progress and f1
            // to f10 fill the ten-place queue. f11 finds no place and goes to ignored, while f10
            // still waits in the hot folder.
            for (var i = 0; i <= 11; i++) agent.Window.HandleFile(agent.Svg($"f{i}.svg"));
            Assert.True(File.Exists(Path.Combine(agent.HotFolder, "ignored", "f11.svg")));
            Assert.True(File.Exists(Path.Combine(agent.HotFolder, "f10.svg")));
        });
    }

    [Fact]
    public void Done_without_a_link_sends_the_next_queued_file()
    {
        using var agent = new Agent();
        Ui.Run(() =>
        {
            agent.Start(agent.Settings());
            agent.Window.HandleFile(agent.Svg("a.svg"));
            agent.Window.HandleFile(agent.Svg("b.svg"));
            Ui.Until(() => agent.Posted.Any(m => m.Contains("\"name\":\"a.svg\"")), "first file");
            // A done message with no download links must simply release the next file.
            agent.Send("{'source':'pw-agent','type':'done','name':'a.svg'}");
            Ui.Until(() => agent.Posted.Any(m => m.Contains("\"name\":\"b.svg\"")), "next file");
        });
    }

    [Fact]
    public void Done_without_a_usable_slicer_shows_the_warning_whose_button_opens_the_slicer_settings()
    {
        using var agent = new Agent();
        File.WriteAllText(Path.Combine(agent.Files, "all.3mf"), "all");
        Ui.Run(() =>
        {
            // slicer: false leaves no usable slicer, so the page URL ends with slicer=default and
            // profiles=off.
            agent.Start(agent.Settings(slicer: false));
            Assert.EndsWith("&slicer=default&profiles=off", agent.Source);
            agent.Window.HandleFile(agent.Svg("a.svg"));
            Ui.Until(() => agent.Posted.Any(m => m.Contains("\"name\":\"a.svg\"")), "file");
            SettingsForm? settings = null;
            // The warning's button must lead to the settings dialog, whose callback keeps the form
            // to prove it opened.
            Ui.When<SlicerWarningForm>(f => Ui.Find<Button>(f, "Указать слайсер").PerformClick());
            Ui.When<SettingsForm>(f => { settings = f; f.Close(); });
            agent.Send("{'source':'pw-agent','type':'done','name':'a.svg','downloadUrl':'/files/all.3mf'}");
            Ui.Until(() => settings is not null, "settings dialog from the warning");
            // The 3MF is still downloaded to OutputDir, but nothing is opened.
            Assert.Single(Directory.GetFiles(AppSettings.OutputDir, "a_*.3mf"));
            Assert.False(File.Exists(agent.Opened));
        });
    }

    [Fact]
    public void Settings_dialog_keeps_a_rejected_token_unsaved_and_marks_every_bad_field()
    {
        using var agent = new Agent();
        Ui.Run(() =>
        {
            agent.Start(agent.Settings());
            // The saved settings text is kept to prove that neither rejected attempt reaches the
            // file.
            var before = File.ReadAllText(AppSettings.SettingsPath);
            var seen = new List<string>();
            // Message boxes are recognised by their type name, MessageBoxForm.
            Func<Form, bool> messageBox = f => f.GetType().Name == "MessageBoxForm";
            Func<SettingsForm, bool> noMessageBox = _ => !Application.OpenForms.Cast<Form>().Any(messageBox);
            // Reads the ErrorProvider text for a private text box; an empty string means the field
            // is not marked.
            string Error(SettingsForm dialog, string field) =>
                Ui.Field<ErrorProvider>(dialog, "_errors").GetError(Ui.Field<TextBox>(dialog, field));
            // The callbacks nest so the steps run in order. First a wrong token is saved and must
            // be rejected with the token field marked. Then, with one entry in seen and no message
            // box open, a missing slicer and a bad printer host are saved, and both fields must be
            // marked. Then the dialog closes.
            Ui.When<SettingsForm>(dialog =>
            {
                Ui.Field<TextBox>(dialog, "_txtToken").Text = "wrong";
                Ui.When<Form>(box => { box.Close(); seen.Add("rejected:" + (Error(dialog, "_txtToken") != "")); }, messageBox);
                Ui.When<SettingsForm>(_ =>
                {
                    Ui.Field<TextBox>(dialog, "_txtSlicer").Text = "/nowhere/orca-slicer";
                    Ui.Field<TextBox>(dialog, "_txtPrinterHost").Text = "not a host";
                    Ui.When<Form>(box => box.Close(), messageBox);
                    Ui.When<SettingsForm>(_ =>
                    {
                        seen.Add("marked:" + (Error(dialog, "_txtSlicer") != "") + (Error(dialog, "_txtPrinterHost") != ""));
                        dialog.Close();
                    }, d => seen.Count == 1 && noMessageBox(d));
                    Ui.Find<Button>(dialog, "Сохранить").PerformClick();
                }, d => seen.Count == 1 && noMessageBox(d));
                Ui.Find<Button>(dialog, "Сохранить").PerformClick();
            });
            agent.Send("{'source':'pw-agent','type':'open-settings'}");
            // Both steps must have run, in this order.
            Assert.Equal(new[] { "rejected:True", "marked:TrueTrue" }, seen);
            Assert.Equal(before, File.ReadAllText(AppSettings.SettingsPath));
        });
    }

    [Fact]
    public void Server_address_is_normalized_and_must_be_http_or_https()
    {
        Assert.True(AppSettings.TryValidateServerUrl(" letters.example/ ", out var normalized, out _));
        Assert.Equal("https://letters.example", normalized);
        Assert.False(AppSettings.TryValidateServerUrl("ftp://letters.example", out _, out var error));
        Assert.NotNull(error);
        // A blank address falls back to DefaultServerUrl.
        Assert.Equal(AppSettings.DefaultServerUrl, AppSettings.NormalizeServerUrl("  "));
    }

    [Fact]
    public void Slicer_kind_comes_from_the_exe_name_then_its_folder()
    {
        // Blank text gives default. The exe name is checked first, then its folder name, and
        // quotes around the path are ignored; a path naming neither gives orca.
        Assert.Equal("default", AppSettings.SlicerKind(" "));
        Assert.Equal("bambu", AppSettings.SlicerKind("/opt/bambu-studio"));
        Assert.Equal("prusa", AppSettings.SlicerKind("/opt/Prusa3D/slicer"));
        Assert.Equal("orca", AppSettings.SlicerKind("\"/opt/tools/slicer\""));
    }

    [Fact]
    public void Printer_address_must_be_an_ip_or_a_host_name()
    {
        // IPv4, IPv6 and host names pass; empty text, text with spaces and a URL with a scheme
        // fail.
        Assert.All(new[] { "192.0.2.10", "fe80::1", "printer.local" }, h => Assert.True(PrinterDiscovery.IsValidHost(h)));
        Assert.All(new[] { "", "not a host", "http://192.0.2.10" }, h => Assert.False(PrinterDiscovery.IsValidHost(h)));
    }

    [Fact]
    public void Printer_picker_keeps_OK_and_Cancel_in_view_and_stays_open_on_a_bad_address()
    {
        Ui.Run(() =>
        {
            var seen = new List<string>();
            string InView(Form picker)
            {
                // For OK and the cancel button, reports whether each lies inside the bottom
                // FlowLayoutPanel's client area and that panel inside the form's, as Text:True.
                var bottom = Ui.Find<FlowLayoutPanel>(picker);
                return string.Join(",", new[] { "OK", "Отмена" }.Select(name => Ui.Find<Button>(bottom, name)).Select(b =>
                    b.Text + ":" + (bottom.ClientRectangle.Contains(b.Bounds) && picker.ClientRectangle.Contains(bottom.Bounds))));
            }
            Ui.When<Form>(picker =>
            {
                seen.Add(InView(picker));
                // An address that fails the host check must be refused, with the picker left open
                // and both buttons still in view.
                Ui.Find<TextBox>(picker, "address").Text = "not a host";
                Ui.Find<Button>(picker, "OK").PerformClick();
                seen.Add(InView(picker) + ",open:" + picker.Visible);
                Ui.Find<Button>(picker, "Отмена").PerformClick();
            }, f => f.Controls.Find("devices", false).Any());
            // Pressing cancel makes PickPrinter return null.
            Assert.Null(PrinterDiscovery.PickPrinter(null!));
            Assert.Equal(new[] { "OK:True,Отмена:True", "OK:True,Отмена:True,open:True" }, seen);
        });
    }

    [Fact]
    public async Task Downloads_carry_the_agent_key_only_to_the_own_server_and_leave_no_file_when_they_fail()
    {
        using var agent = new Agent();
        File.WriteAllText(Path.Combine(agent.Files, "a.3mf"), "3mf");
        File.WriteAllText(Path.Combine(agent.Files, "empty.3mf"), "");
        using var api = new ApiClient(agent.Server.Url, "demo");
        var dest = Path.Combine(agent.Root, "out", "a.3mf");
        // The relative link goes to the own server with the agent key. The same file by absolute
        // URL on localhost counts as another host, so it must go without the key, logged as
        // key=None.
        await api.DownloadAsync("/files/a.3mf", dest);
        await api.DownloadAsync(agent.Server.Url.Replace("127.0.0.1", "localhost") + "/files/a.3mf", dest);
        Ui.Until(() => agent.Server.Lines.Count(l => l.StartsWith("GET /files/a.3mf")) == 2, "both downloads");
        // The third space-separated field of each logged line is the key header value.
        Assert.Equal(new[] { "key=demo", "key=None" },
            agent.Server.Lines.Where(l => l.StartsWith("GET /files/a.3mf")).Select(l => l.Split(' ')[2]));
        // An empty file and a missing file must both throw and leave nothing at the destination.
        foreach (var name in new[] { "empty.3mf", "missing.3mf" })
        {
            var failed = Path.Combine(agent.Root, "out", name);
            await Assert.ThrowsAnyAsync<Exception>(() => api.DownloadAsync("/files/" + name, failed));
            Assert.False(File.Exists(failed));
        }
    }

    [Fact]
    public void Processed_files_with_the_same_name_get_a_numbered_name()
    {
        using var agent = new Agent();
        using var folder = new HotFolder(agent.HotFolder);
        // A second a.svg moved into processed gets _1 before the extension instead of replacing
        // the first.
        Assert.Equal(Path.Combine(agent.HotFolder, "processed", "a.svg"), folder.MoveToProcessed(agent.Svg("a.svg")));
        Assert.Equal(Path.Combine(agent.HotFolder, "processed", "a_1.svg"), folder.MoveToProcessed(agent.Svg("a.svg")));
    }

    [Fact]
    public async Task Printer_profile_is_kept_while_its_config_is_the_same_in_any_key_order_and_comes_from_the_cache_offline()
    {
        using var agent = new Agent();
        var machine = Path.Combine(agent.Root, "config", "OrcaSlicer", "user", "default", "machine", "PW1200 HQ.json");
        Directory.CreateDirectory(Path.Combine(agent.Root, "config", "OrcaSlicer"));
        var settings = agent.Settings();
        using var online = new ApiClient(agent.Server.Url, "demo");
        using var offline = new ApiClient("http://127.0.0.1:9", "demo");
        // The first call writes the profile and returns true; the second finds the same config and
        // returns false.
        Assert.True(await PrinterProfileStore.EnsureAsync(settings, online, null));
        Assert.False(await PrinterProfileStore.EnsureAsync(settings, online, null));

        // The cache is rewritten with its config keys in reverse order, and the offline call must
        // still treat it as the same config and return false.
        var cache = Path.Combine(AppSettings.AppDataDir, "profile-cache.json");
        var payload = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(cache))!.AsObject();
        var config = payload["config"]!.AsObject();
        var pairs = config.ToList();
        config.Clear();
        foreach (var pair in Enumerable.Reverse(pairs)) config.Add(pair.Key, pair.Value);
        File.WriteAllText(cache, payload.ToJsonString());
        Assert.False(await PrinterProfileStore.EnsureAsync(settings, offline, null));

        // With the machine file gone, the offline client must rebuild it from the cache; a changed
        // value in the cache must rewrite the file with that value.
        File.Delete(machine);
        Assert.True(await PrinterProfileStore.EnsureAsync(settings, offline, null));
        Assert.True(File.Exists(machine));
        config["printable_height"] = "500";
        File.WriteAllText(cache, payload.ToJsonString());
        Assert.True(await PrinterProfileStore.EnsureAsync(settings, offline, null));
        Assert.Contains("\"printable_height\": \"500\"", File.ReadAllText(machine));
    }
}
