namespace LetterAgent.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    private static string BuiltExe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LetterAgent.exe");

    [Fact]
    public void Start_with_a_bad_server_argument_logs_it_and_uses_the_stored_server()
    {
        using var agent = new Agent();
        agent.Settings().Save();
        using var exe = Exe.Start(BuiltExe, "--server ftp://bad.example");
        Ui.Until(() => agent.Server.Saw("^GET /agent/ui"), "catalog page on the stored server");
        Assert.Contains("--server: Адрес сервера должен начинаться с http:// или https://. (ftp://bad.example)", File.ReadAllText(Log.LogPath));
    }

    [Fact]
    public void Start_under_the_legacy_name_moves_the_agent_and_autostart_to_the_new_name()
    {
        using var agent = new Agent();
        agent.Settings().Save();
        var legacy = Directory.CreateDirectory(Path.Combine(agent.Root, "legacy")).FullName;
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            File.Copy(file, Path.Combine(legacy, Path.GetFileName(file)));
        File.Copy(BuiltExe, Path.Combine(legacy, "FenlaTorAgent.exe"));
        File.Copy(BuiltExe + ".config", Path.Combine(legacy, "FenlaTorAgent.exe.config"));
        using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            run.SetValue("FenlaTorAgent", "\"" + legacy + "/FenlaTorAgent.exe\" --autostart");
            run.Flush();
        }
        using var exe = Exe.Start(Path.Combine(legacy, "FenlaTorAgent.exe"), "--server " + agent.Server.Url);
        try
        {
            Ui.Until(() => exe.Exited && agent.Server.Saw("^GET /agent/ui"), "hand-over to the copy");
            Assert.True(File.Exists(Path.Combine(AppSettings.AppDataDir, "ObteNix.exe.config")));
            Assert.True(File.Exists(Path.Combine(AppSettings.AppDataDir, "System.Text.Json.dll")));
            var run = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME")!,
                ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml"));
            Assert.Contains("name=\"ObteNix\"", run);
            Assert.Contains(AppSettings.AppDataDir + "/ObteNix.exe&quot; --autostart", run);
            Assert.DoesNotContain("FenlaTorAgent", run);
        }
        finally
        {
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
            using var show = new EventWaitHandle(false, EventResetMode.AutoReset);
            agent.App = new TrayApp(true, show, null);
            var window = Ui.Field<AgentWindow>(agent.App, "_window");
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
            agent.Start(agent.Settings(token: "wrong"), "/agent/onboarding?error=invalid");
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
            agent.Start(agent.Settings(slicer: false));
            agent.Window.HandleFile(agent.Svg("a.svg"));
            Ui.Until(() => agent.Posted.Any(m => m.Contains("\"name\":\"a.svg\"")), "file");
            SettingsForm? settings = null;
            Ui.When<SlicerWarningForm>(f => Ui.Find<Button>(f, "Указать слайсер").PerformClick());
            Ui.When<SettingsForm>(f => { settings = f; f.Close(); });
            agent.Send("{'source':'pw-agent','type':'done','name':'a.svg','downloadUrl':'/files/all.3mf'}");
            Ui.Until(() => settings is not null, "settings dialog from the warning");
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
            var before = File.ReadAllText(AppSettings.SettingsPath);
            var seen = new List<string>();
            Func<Form, bool> messageBox = f => f.GetType().Name == "MessageBoxForm";
            Func<SettingsForm, bool> noMessageBox = _ => !Application.OpenForms.Cast<Form>().Any(messageBox);
            string Error(SettingsForm dialog, string field) =>
                Ui.Field<ErrorProvider>(dialog, "_errors").GetError(Ui.Field<TextBox>(dialog, field));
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
            Assert.Equal(new[] { "rejected:True", "marked:TrueTrue" }, seen);
            Assert.Equal(before, File.ReadAllText(AppSettings.SettingsPath));
        });
    }
}
