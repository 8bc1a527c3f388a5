/*
 * Drives the manager window, license gate, completion dialog and startup health marker in this
 * process. Private controls are read through reflection, and a form timer answers dialogs as they
 * appear. Clear resets the environment the code reads. Open shows a window and pumps messages
 * until detection settles. Game builds a fake game folder whose locale files and launcher the
 * localization tests inspect afterward, and errors from the background engine reach the tests as
 * label text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using static Helpers;

public class ManagerTests {
    [SetUp] public void Clear() {
        // Tests set these variables on the test process itself, so without this they would carry
        // over into later tests.
        foreach (string name in new[] { "ROTK_GAME_ROOT", "ROTK_LAUNCHER_PATH", "ROTK_HEALTH_FILE", "ROTK_HEALTH_TOKEN", "ROTK_UPDATE_TARGET", "NODE_OPTIONS" }) Environment.SetEnvironmentVariable(name, null);
    }
    /// <summary>
    /// Detection runs in the background, so the window counts as ready once the detecting text is
    /// gone and busy is false; Pump fails after 60 seconds.
    /// </summary>
    static Manager Open() { var form = new Manager(false); form.Show(); Pump(() => Field<Label>(form, "status").Text != "正在自动识别游戏…" && !Field<bool>(form, "busy")); return form; }

    [Test] public void GateShowsTheRefusalAndNothingPassesIt() {
        // step keeps the repeating timer from acting twice: step 0 records texts and submits a
        // blank key and then a key, step 1 waits past the connecting text, and step 2 ignores
        // further ticks.
        string shown = null, empty = null, refused = null; int step = 0;
        using (Watch(form => {
            var gate = form as LicenseGate; if (gate == null) return;
            Label state = Field<Label>(gate, "state"); TextBox input = Field<TextBox>(gate, "input"); Button activate = Field<Button>(gate, "activate");
            // A whitespace-only key must be refused before any connection, and empty records that
            // refusal.
            if (step == 0) { shown = state.Text; input.Text = "   "; activate.PerformClick(); empty = state.Text; input.Text = "ROTK-0000-TEST"; activate.PerformClick(); step = 1; }
            else if (step == 1 && state.Text != "正在连接授权服务器…") { refused = state.Text; step = 2; gate.Close(); }
        })) Assert.That(LicenseGate.Prompt(), Is.False);
        Assert.That(shown, Is.EqualTo("未找到本机授权，请输入卡密激活。"));
        Assert.That(empty, Is.EqualTo("请输入卡密后再点击激活。"));
        Assert.That(refused, Is.EqualTo("无法连接授权服务器，卡密未能激活。"));
        // Summary still holds the last refusal text after the gate has closed.
        Assert.That(LicenseGate.Summary, Is.EqualTo(refused));
    }

    [Test] public void SmokeWindowPaintsTheBackgroundAndMarksHealthy() {
        string health = Path.Combine(TempDir(), "health.json");
        // The token ties the health record written by the window to this run.
        Environment.SetEnvironmentVariable("ROTK_HEALTH_FILE", health); Environment.SetEnvironmentVariable("ROTK_HEALTH_TOKEN", "smoke");
        using (var form = new Manager(true)) {
            // As Main does after the gate: show, let it paint once, capture.
            form.Show(); Application.DoEvents();
            using (var image = new Bitmap(form.Width, form.Height)) {
                form.DrawToBitmap(image, new Rectangle(0, 0, form.Width, form.Height));
                // Samples four pixels in from the left edge at half height; every channel under 80
                // counts as the dark background.
                Color left = image.GetPixel(4, form.Height / 2);
                Assert.That(left.R < 80 && left.G < 80 && left.B < 80, Is.True, "background not painted: " + left);
            }
            form.Close();
        }
        // The health file must match this compact JSON exactly, with the token and the healthy
        // state.
        Assert.That(File.ReadAllText(health), Is.EqualTo("{\"token\":\"smoke\",\"state\":\"healthy\"}"));
    }

    [Test] public void DetectionShowsTheGameOrWhatIsMissing() {
        string game = Game();
        using (Manager form = Open()) {
            // The first overview lines name the folder and both not-done states; the license line
            // is matched only by its start.
            Assert.That(Field<Label>(form, "overview").Text, Does.StartWith("游戏目录：" + game + "\n汉化状态：未汉化\n联动状态：未联动\n授权："));
            Assert.That(Field<Button>(form, "start").Enabled, Is.True);
            form.Close();
        }
        // A root that points at a missing folder must show the not-detected status and disable
        // start.
        Environment.SetEnvironmentVariable("ROTK_GAME_ROOT", Path.Combine(game, "missing"));
        using (Manager form = Open()) {
            Assert.That(Field<Label>(form, "status").Text, Is.EqualTo("未检测到游戏目录或启动器"));
            Assert.That(Field<Button>(form, "start").Enabled, Is.False);
            form.Close();
        }
        // A root ending in a backslash, as a game at a drive root has, reaches the engine whole.
        Directory.Move(game, game + "\\");
        Environment.SetEnvironmentVariable("ROTK_GAME_ROOT", game + "\\"); Environment.SetEnvironmentVariable("ROTK_LAUNCHER_PATH", Path.Combine(game + "\\", "launcher", "ROTK Launcher.exe"));
        using (Manager form = Open()) {
            Assert.That(Field<Label>(form, "overview").Text, Does.StartWith("游戏目录：" + game + "\\\n汉化状态：未汉化"));
            form.Close();
        }
        // An engine that dies before its reply shows what it wrote on standard error.
        Environment.SetEnvironmentVariable("NODE_OPTIONS", "--require ./missing.cjs");
        // NODE_OPTIONS makes Node.js require a module that does not exist, so the engine exits
        // before replying; detail must hold the generic failure text plus its standard error.
        using (Manager form = Open()) {
            Assert.That(Field<Label>(form, "detail").Text, Does.StartWith("后台执行失败，请重新解压程序后重试。").And.Contain("missing.cjs"));
            form.Close();
        }
    }

    [Test] public void LocalizationReplacesTheFilesAndTheDialogOpensTheLauncher() {
        string game = Game();
        // The game exe runs for 120 seconds, so the test can check that localizing closes it.
        using (Process running = Process.Start(Path.Combine(game, "H1Z1_x64.exe"), "120")) {
            Manager form = Open();
            // Clicks the launcher button as soon as the completion dialog appears; the main form
            // then disposes itself, which ends the pump.
            using (Watch(dialog => { if (dialog is Manager.CompletionDialog) foreach (Control c in dialog.Controls) if (c.Text == "打开启动器") ((Button)c).PerformClick(); })) {
                Field<Button>(form, "start").PerformClick();
                Pump(() => form.IsDisposed);
            }
            Assert.That(running.HasExited, Is.True, "the running game was not closed");
        }
        // Each replaced file must equal the copy in the resource-server folder beside the test
        // binaries.
        foreach (string name in new[] { "menu.txt", "strings.txt" })
            Assert.That(File.ReadAllText(Path.Combine(game, "locale", name)), Is.EqualTo(File.ReadAllText(Path.Combine(Home, "resource-server", "locale", name))));
        Assert.That(File.ReadAllText(Path.Combine(game, "rotk-zh", "backup", "locale", "menu.txt")), Is.EqualTo("menu"));
        // The launcher script writes its working directory, which shows it was started from its
        // own folder.
        Assert.That(File.ReadAllText(Path.Combine(game, "started.txt")).Trim(), Is.EqualTo(Path.Combine(game, "launcher")));
        // A fresh window must read back the localized state from the operation record and report
        // the link.
        using (Manager form = Open()) {
            Assert.That(Field<Label>(form, "overview").Text, Does.Contain("汉化状态：已汉化（操作记录）\n联动状态：已联动"));
            form.Close();
        }
    }

    [Test] public void FailingStepShowsTheEngineError() {
        string game = Game(), caption = null;
        // Removing one of the two required files makes the engine stop with the missing-file
        // error.
        File.Delete(Path.Combine(game, "locale", "strings.txt"));
        using (Manager form = Open())
        using (Watch(box => { if (box.Text == "汉化未完成") { caption = box.Text; box.Close(); } })) {
            Field<Button>(form, "start").PerformClick();
            // The detail is checked only after the failure status appears; the watcher then closes
            // the message box.
            Pump(() => Field<Label>(form, "status").Text == "汉化未完成");
            Assert.That(Field<Label>(form, "detail").Text, Is.EqualTo("缺少游戏文件：locale/strings.txt"));
            Pump(() => caption != null);
            form.Close();
        }
        // menu.txt keeps its content, so a failed step replaced nothing.
        Assert.That(File.ReadAllText(Path.Combine(game, "locale", "menu.txt")), Is.EqualTo("menu"));
    }

    [Test] public void CompletionDialogReportsAMissingLauncher() {
        string caption = null;
        // The launcher path points into an empty temp folder, so no file exists there.
        using (var dialog = new Manager.CompletionDialog(Path.Combine(TempDir(), "ROTK Launcher.exe")))
        using (Watch(box => { if (box.Text == "启动器未打开") { caption = box.Text; box.Close(); } })) {
            dialog.Show();
            // PerformClick blocks until the watcher's timer closes the message box.
            foreach (Control c in dialog.Controls) if (c.Text == "打开启动器") ((Button)c).PerformClick();
            Assert.That(caption, Is.EqualTo("启动器未打开"));
            Assert.That(dialog.Visible, Is.True);
        }
    }

    [Test] public void HealthCleansBackupsAndCancelledNeverOverwritesHealthy() {
        string dir = TempDir(), health = Path.Combine(dir, "health.json"), target = Path.Combine(dir, "Manager.exe");
        string backup = target + ".previous-" + Guid.NewGuid().ToString("N"), other = target + ".previous-keep";
        foreach (string file in new[] { target, backup, other }) File.WriteAllText(file, "x");
        Environment.SetEnvironmentVariable("ROTK_HEALTH_FILE", health); Environment.SetEnvironmentVariable("ROTK_HEALTH_TOKEN", "t1");
        Environment.SetEnvironmentVariable("ROTK_UPDATE_TARGET", target);
        // A cancelled mark records its state but leaves the generated backup in place.
        StartupHealth.Mark("cancelled");
        Assert.That(File.ReadAllText(health), Is.EqualTo("{\"token\":\"t1\",\"state\":\"cancelled\"}"));
        Assert.That(File.Exists(backup), Is.True, "cancelled must keep the backup");
        StartupHealth.Mark("healthy");
        // After healthy, a later cancelled mark changes nothing, and the healthy mark removed only
        // the generated backup.
        StartupHealth.Mark("cancelled");
        Assert.That(File.ReadAllText(health), Is.EqualTo("{\"token\":\"t1\",\"state\":\"healthy\"}"));
        Assert.That(File.Exists(backup), Is.False);
        Assert.That(File.Exists(other) && File.Exists(target), Is.True);
    }
}
