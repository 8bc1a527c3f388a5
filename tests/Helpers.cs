using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

static class Helpers {
    internal static string Home { get { return TestContext.CurrentContext.TestDirectory; } }
    internal static string TempDir() { string dir = Path.Combine(Path.GetTempPath(), "rotk-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
    internal static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
    // Runs the window loop until done is true, failing after the given seconds.
    internal static void Pump(Func<bool> done, int seconds = 60) {
        DateTime until = DateTime.Now.AddSeconds(seconds);
        while (!done()) { Assert.That(DateTime.Now, Is.LessThan(until), "timed out"); Application.DoEvents(); Thread.Sleep(20); }
    }
    // Calls act on every open form while the loop runs, modal dialogs included.
    internal static System.Windows.Forms.Timer Watch(Action<Form> act) {
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (s, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) act(form); };
        timer.Start(); return timer;
    }
    // A game folder with a game exe (a copy of sleep, so that it can run), the files the resources
    // replace, and a launcher that writes the folder it was started from to started.txt.
    internal static string Game() {
        string game = TempDir(), launcher = Path.Combine(game, "launcher", "ROTK Launcher.exe");
        File.Copy("/bin/sleep", Path.Combine(game, "H1Z1_x64.exe"));
        Directory.CreateDirectory(Path.Combine(game, "locale"));
        File.WriteAllText(Path.Combine(game, "locale", "menu.txt"), "menu");
        File.WriteAllText(Path.Combine(game, "locale", "strings.txt"), "strings");
        Directory.CreateDirectory(Path.GetDirectoryName(launcher));
        Executable(launcher, "#!/bin/sh\npwd > ../started.txt\n");
        Environment.SetEnvironmentVariable("ROTK_GAME_ROOT", game);
        Environment.SetEnvironmentVariable("ROTK_LAUNCHER_PATH", launcher);
        return game;
    }
    internal static void Executable(string file, string script) { File.WriteAllText(file, script); Process.Start("chmod", "+x \"" + file + "\"").WaitForExit(); }
    // Runs one of the built exes under mono, with no display, and returns its exit code.
    internal static int Run(string exe, string arguments, IDictionary<string, string> environment) {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Home, exe) + "\" " + arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        info.EnvironmentVariables.Remove("DISPLAY");
        foreach (var pair in environment) info.EnvironmentVariables[pair.Key] = pair.Value;
        using (Process process = Process.Start(info)) {
            process.StandardOutput.ReadToEndAsync(); process.StandardError.ReadToEndAsync();
            Assert.That(process.WaitForExit(60000), Is.True, exe + " did not end");
            return process.ExitCode;
        }
    }
}
