/*
 * Each test drives the agent through one job from start to finish. It builds an isolated Agent
 * fixture with its own test server and starts either the agent window or the built executable. It
 * then feeds page messages through Send and checks three things: what was posted back to the page,
 * what request lines the server logged, and which files and settings appeared on disk. Page
 * messages are written with single quotes after the shared Msg prefix, so every message carries
 * the same source marker. Server lines are matched as regular expressions of the form method,
 * path, then header values such as key, device and name.
 */
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;

namespace LetterAgent.Tests;

/// <summary>One test a job of shared/JOBS.md, through the agent as Program joins it.</summary>
public class JobTests
{
    /// <summary>
    /// The shared opening of every page message; each test appends its type, fields and closing
    /// brace, and the single quotes show that the agent is expected to accept that relaxed JSON
    /// form.
    /// </summary>
    private const string Msg = "{'source':'pw-agent',";

    [Fact]
    public void J1_exe_started_with_server_opens_the_catalog_there()
    {
        using var agent = new Agent();
        var settings = agent.Settings();
        // The stored server is an address nothing answers, so catalog and token requests seen on
        // agent.Server prove that the --server argument wins over the saved settings.
        settings.ServerBaseUrl = "http://127.0.0.1:9";
        settings.Save();
        using var exe = Exe.Start(Path.Combine(Agent.Bin, "LetterAgent.exe"), "--server " + agent.Server.Url);
        // The pattern requires the models m1,m2 encoded as m1%2Cm2 and the demo key header; \S*
        // lets the owner and slicer parameters follow.
        Ui.Until(() => agent.Server.Saw(@"^GET /agent/ui\?models=m1%2Cm2\S* key=demo"), "catalog page");
        Ui.Until(() => agent.Server.Saw("^GET /api/agent/me key=demo"), "token check");
    }

    [Fact]
    public void J2_catalog_page_opens_with_models_owner_and_slicer()
    {
        using var agent = new Agent();
        Ui.Run(() =>
        {
            agent.Start(agent.Settings());
            // The catalog address must end with the stored models, owner and slicer kind in this
            // order, with the comma between models encoded as %2C.
            Assert.EndsWith("/agent/ui?models=m1%2Cm2&owner=Ivan&slicer=orca", agent.Source);
            Ui.Until(() => agent.Server.Saw("^GET /api/agent/me key=demo"), "token check");
            // device=\w{32} demands a 32-character word identifier and name=\S+ a non-empty name,
            // so the page request must carry both agent headers besides the key.
            Ui.Until(() => agent.Server.Saw(@"^GET /agent/ui\?\S+ key=demo device=\w{32} name=\S+"), "page request with the agent headers");
        });
    }

    [Fact]
    public void J3_svg_in_hot_folder_is_moved_to_processed_and_posted_to_the_page()
    {
        using var agent = new Agent();
        Ui.Run(() =>
        {
            agent.Start(agent.Settings());
            // Two files saved at once: both are noticed, the second waits in the queue.
            agent.Svg("A.svg");
            agent.Svg("B.svg");
            // Only one file message may be posted at first. The second file stays queued until the
            // page answers, and an error message is enough to release it.
            Ui.Until(() => agent.Posted.Count(m => m.Contains("\"type\":\"file\"")) == 1, "file message");
            agent.Send(Msg + "'type':'error','message':'next'}");
            // Both files must end up posted by name and moved out of the hot folder into its
            // processed subfolder.
            foreach (var name in new[] { "A.svg", "B.svg" })
            {
                Ui.Until(() => agent.Posted.Any(m => m.Contains("\"type\":\"file\",\"name\":\"" + name + "\"")), "file message " + name);
                Assert.True(File.Exists(Path.Combine(agent.HotFolder, "processed", name)));
                Assert.False(File.Exists(Path.Combine(agent.HotFolder, name)));
            }
        });
    }

    [Fact]
    public void J4_done_downloads_each_3mf_copies_it_beside_the_svg_and_opens_it_in_the_slicer()
    {
        using var agent = new Agent();
        // Files written to agent.Files are what the done message below links to under /files/.
        File.WriteAllText(Path.Combine(agent.Files, "all.3mf"), "all");
        File.WriteAllText(Path.Combine(agent.Files, "lid.3mf"), "lid");
        File.WriteAllText(Path.Combine(agent.Files, "map.svg"), "<svg/>");
        Ui.Run(() =>
        {
            agent.Start(agent.Settings());
            // HandleFile is called directly with the new SVG path instead of waiting for the
            // folder watcher.
            agent.Window.HandleFile(agent.Svg("A.svg"));
            Ui.Until(() => agent.Posted.Any(m => m.Contains("\"name\":\"A.svg\"")), "file message");
            agent.Send(Msg + "'type':'done','name':'A.svg','mapUrl':'/files/map.svg','files':[{'kind':'all','downloadUrl':'/files/all.3mf'},{'kind':'lid','downloadUrl':'/files/lid.3mf'}]}");
            // Both 3MF paths must be recorded in agent.Opened, one per line, before the output
            // folder is inspected.
            Ui.Until(() => File.Exists(agent.Opened) && File.ReadAllLines(agent.Opened).Length == 2, "both files opened", 40);
            // Sorting by name length puts the main file first, because the lid file's name is the
            // main stem plus a suffix.
            var output = Directory.GetFiles(AppSettings.OutputDir).Select(Path.GetFileName).OrderBy(n => n.Length).ToArray();
            // The main copy is named after the SVG stem plus an 8-digit and a 6-digit stamp joined
            // by a dash.
            Assert.Matches(@"^A_\d{8}-\d{6}\.3mf$", output[0]);
            // The file of kind lid takes the main stem with a fixed suffix, so the two names
            // differ only by that suffix.
            Assert.Equal(Path.GetFileNameWithoutExtension(output[0]) + "_крышка.3mf", output[1]);
            // The slicer must be handed the copies in OutputDir in the same order, main file
            // first.
            Assert.Equal(output.Select(n => Path.Combine(AppSettings.OutputDir, n!)), File.ReadAllLines(agent.Opened));
            var processed = Path.Combine(agent.HotFolder, "processed");
            // Copies of both 3MF files, and of the map SVG under its own suffixed stem, must also
            // land in processed next to the moved source SVG.
            Assert.All(output, n => Assert.True(File.Exists(Path.Combine(processed, n!))));
            Assert.True(File.Exists(Path.Combine(processed, Path.GetFileNameWithoutExtension(output[0]) + "_схема.svg")));
        });
    }

    [Fact]
    public void J5_open_url_opens_a_second_agent_window_and_open_settings_the_dialog()
    {
        using var agent = new Agent();
        Ui.Run(() =>
        {
            agent.Start(agent.Settings());
            // The URL points to a page on the test server, so the new window's WebView2 source can
            // be compared exactly.
            var url = agent.Server.Url + "/agent/slicer-settings";
            agent.Send(Msg + "'type':'open-url','url':'" + url + "'}");
            // The second window must be a form other than AgentWindow whose WebView2 shows that
            // URL; CoreWebView2 is null until the control is initialised, hence the ?. check.
            Ui.Until(() => Application.OpenForms.Cast<Form>().Any(f => f is not AgentWindow
                && f.Controls.OfType<WebView2>().Any(v => v.CoreWebView2?.Source == url)), "second window");
            var settingsShown = false;
            // Set up before open-settings is sent; the callback records that the dialog appeared
            // and closes it.
            Ui.When<SettingsForm>(f => { settingsShown = true; f.Close(); });
            agent.Send(Msg + "'type':'open-settings'}");
            Ui.Until(() => settingsShown, "settings dialog");
        });
    }

    [Fact]
    public void J6_set_models_is_stored_and_reloads_the_page_and_a_model_request_reaches_the_server()
    {
        using var agent = new Agent();
        Ui.Run(() =>
        {
            agent.Start(agent.Settings());
            // The models a,b must both reload the page with models=a%2Cb and be stored on the
            // server under the demo key.
            agent.Send(Msg + "'type':'set-models','models':['a','b']}");
            Ui.Until(() => agent.Source.Contains("models=a%2Cb&"), "reload with new models");
            // The server logs stored models as "models", the key, then the comma list.
            Ui.Until(() => agent.Server.Saw("^models demo a,b$"), "stored models");
            // model-request carries a label, nozzle and note; only the label is matched in the
            // server log.
            agent.Send(Msg + "'type':'model-request','label':'L-7','nozzle':'0.4','note':'n'}");
            Ui.Until(() => agent.Server.Saw("^model-request .*L-7"), "model request");
        });
    }

    [Fact]
    public void J7_onboarding_checks_the_token_and_finish_saves_and_applies_the_settings()
    {
        using var agent = new Agent();
        Ui.Run(() =>
        {
            agent.Start(agent.Settings(token: null), "/agent/onboarding");
            // The token "other" must be rejected and "demo" accepted; each answer is posted back
            // with step token and an ok flag.
            agent.Send(Msg + "'type':'onboarding-check-token','token':'other'}");
            Ui.Until(() => agent.Posted.Any(m => m.Contains("\"step\":\"token\",\"ok\":false")), "rejected token");
            agent.Send(Msg + "'type':'onboarding-check-token','token':'demo'}");
            Ui.Until(() => agent.Posted.Any(m => m.Contains("\"step\":\"token\",\"ok\":true")), "accepted token");
            var folder = Path.Combine(agent.Root, "hot2");
            // Finish carries the token, a new hot folder under the test root and the slicer path.
            // Afterwards the agent must switch to the catalog and save all of them together with
            // the current server.
            agent.Send(Msg + "'type':'onboarding-finish','token':'demo','folder':'" + folder + "','slicer':'" + agent.Slicer + "'}");
            Ui.Until(() => agent.Source.Contains("/agent/ui?models="), "catalog page");
            var saved = AppSettings.Load();
            Assert.Equal(("demo", folder, agent.Slicer, agent.Server.Url), (saved.AgentToken, saved.HotFolderPath, saved.SlicerPath, saved.ServerBaseUrl));
            // An SVG written into the new folder must reach its processed subfolder, which proves
            // the watcher moved to the folder from onboarding.
            File.WriteAllText(Path.Combine(folder, "B.svg"), "<svg/>");
            Ui.Until(() => File.Exists(Path.Combine(folder, "processed", "B.svg")), "file from the new hot folder");
        });
    }

    [Fact]
    public void J8_settings_dialog_saves_a_confirmed_token_and_autostart()
    {
        using var agent = new Agent();
        Ui.Run(() =>
        {
            agent.Start(agent.Settings());
            var closed = false;
            Ui.When<SettingsForm>(f =>
            {
                // The private checkbox is looked up by its field name _chkAutoStart, so renaming
                // that field breaks this test.
                Ui.Field<CheckBox>(f, "_chkAutoStart").Checked = true;
                f.FormClosed += (_, _) => closed = true;
                // The save button is found by its caption, which must match the form's text
                // exactly.
                Ui.Find<Button>(f, "Сохранить").PerformClick();
            });
            agent.Send(Msg + "'type':'open-settings'}");
            Ui.Until(() => closed, "dialog saved");
            // Saving with autostart on must persist the flag and write the agent's Run value,
            // ending with the quoted exe path followed by --autostart.
            Assert.True(AppSettings.Load().AutoStart);
            Assert.True(AutoStart.IsEnabled());
            Assert.EndsWith("\" --autostart", (string)Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!.GetValue("ObteNix"));
        });
    }

    [Fact]
    public void J9_printer_profile_and_physical_printer_are_written_into_the_slicer_config()
    {
        using var agent = new Agent();
        // The slicer's user folder is built under the fixture root with a physical printer file
        // for another address, which the agent must remove.
        var orca = Path.Combine(agent.Root, "config", "OrcaSlicer", "user", "default");
        Directory.CreateDirectory(Path.Combine(orca, "physical_printer"));
        var stale = Path.Combine(orca, "physical_printer", "PW1200 HQ@192.0.2.99.json");
        File.WriteAllText(stale, "{}");
        var settings = agent.Settings();
        settings.PrinterHost = "192.0.2.10:80";
        Ui.Run(() =>
        {
            agent.Start(settings);
            var printer = Path.Combine(orca, "physical_printer", "PW1200 HQ@192.0.2.10_80.json");
            Ui.Until(() => File.Exists(printer), "physical printer");
            Assert.Contains("\"print_host\": \"192.0.2.10:80\"", File.ReadAllText(printer));
            // The machine profile must be written as well, named after the printer model it
            // declares.
            Assert.Contains("\"printer_model\": \"PW1200 HQ\"", File.ReadAllText(Path.Combine(orca, "machine", "PW1200 HQ.json")));
            Assert.False(File.Exists(stale));
        });
    }

    [Fact]
    public void J10_onboarding_scan_finds_the_printer_on_the_test_network()
    {
        // The printer address comes from the environment, and the test refuses to run without it,
        // since the scan belongs on the isolated network the runner sets up.
        var printer = Environment.GetEnvironmentVariable("LETTERAGENT_TEST_PRINTER")
            ?? throw new InvalidOperationException("scans only inside the test run's own network namespace: run tests/run");
        using var agent = new Agent();
        Ui.Run(() =>
        {
            agent.Start(agent.Settings(token: null), "/agent/onboarding");
            agent.Send(Msg + "'type':'onboarding-scan'}");
            // Scan results come back in one message with step scan; the first printer's name and
            // IP must match the expected printer.
            Ui.Until(() => agent.Posted.Any(m => m.Contains("\"step\":\"scan\"")), "scan result", 60);
            Assert.Contains(agent.Posted, m => m.Contains("\"ok\":true,\"printers\":[{\"name\":\"PW1200 HQ\",\"ip\":\"" + printer + "\""));
            var found = "";
            // The callback targets the picker holding a non-empty ListBox named devices. It
            // records the first entry, selects it, and raises the protected OnClick through
            // reflection because a ListBox has no public way to fire Click. Then it presses OK.
            Ui.When<Form>(picker =>
            {
                var list = Ui.Find<ListBox>(picker, "devices");
                found = (string)list.Items[0];
                list.SelectedIndex = 0;
                typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .Invoke(list, new object[] { EventArgs.Empty });
                Ui.Find<Button>(picker, "OK").PerformClick();
            }, f => f.Controls.Find("devices", false).FirstOrDefault() is ListBox { Items.Count: > 0 });
            // The choice must be posted back with step find-printer and the IP as printerHost; the
            // listed entry starts with a fixed label, the model, a dash and the IP.
            agent.Send(Msg + "'type':'onboarding-find-printer'}");
            Assert.StartsWith("Принтер: PW1200 HQ — " + printer, found);
            Assert.Contains(agent.Posted, m => m.Contains("\"step\":\"find-printer\",\"ok\":true,\"printerHost\":\"" + printer + "\""));
        });
    }

    [Fact]
    public void J11_autostart_value_is_removed_when_disabled()
    {
        using var agent = new Agent();
        // Enabling and then disabling must leave no Run value behind.
        AutoStart.Apply(true);
        AutoStart.Apply(false);
        Assert.False(AutoStart.IsEnabled());
    }

    [Fact]
    public void J12_log_past_2_MB_is_moved_to_agent_log_1()
    {
        using var agent = new Agent();
        Directory.CreateDirectory(AppSettings.AppDataDir);
        // One byte past 2 MiB, that is 2,097,152 + 1 = 2,097,153 bytes, so the next Write must
        // rotate the log.
        File.WriteAllText(Log.LogPath, new string('x', 2 * 1024 * 1024 + 1));
        Log.Write("after rotation");
        // The whole old file moves unchanged to the .1 name, and the new log ends with the fresh
        // line and CRLF.
        Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(Log.LogPath + ".1").Length);
        Assert.EndsWith("after rotation\r\n", File.ReadAllText(Log.LogPath));
    }
}
