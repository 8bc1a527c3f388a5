/*
 * Exercises the built update and credential hosts against a throwaway target folder, as child
 * processes under mono and once in this process through reflection. Before each test, Folder
 * writes a target script, two backup-style files and a pending marker, so the cleanup checks can
 * tell which of them a run removed. Results come from exit codes, file contents, hashes, and the
 * log kept under the per-test XDG_DATA_HOME.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using NUnit.Framework;
using static Helpers;

public class HostTests {
    string dir, target, backup, other, pending, data;
    Dictionary<string, string> environment;
    [SetUp] public void Folder() {
        // The backup uses the generated previous-plus-hex suffix, while the other file ends in
        // previous-keep, so tests can check that only generated backups are deleted.
        dir = TempDir(); data = TempDir(); target = Path.Combine(dir, "Manager.exe"); pending = target + ".update-pending.json";
        backup = target + ".previous-" + Guid.NewGuid().ToString("N"); other = target + ".previous-keep";
        Executable(target, "#!/bin/sh\necho old\n");
        foreach (string file in new[] { backup, other, pending }) File.WriteAllText(file, "x");
        environment = new Dictionary<string, string> { { "XDG_DATA_HOME", data }, { "ROTK_HEALTH_FILE", Path.Combine(dir, "health.json") } };
    }
    /// <summary>
    /// Lowercase hex with no separators, so bytes 0xAB 0x01 become "ab01", the form handed to the
    /// host as the expected hash.
    /// </summary>
    static string Sha256(string file) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// An empty string stands for no log, which lets a test assert that nothing was logged.
    /// </summary>
    string Log { get { string log = Path.Combine(data, "ROTK Chinese Manager", "assistant-update.log"); return File.Exists(log) ? File.ReadAllText(log) : ""; } }

    [Test] public void UpdateReplacesTheTargetCleansUpAndRestartsIt() {
        string source = Path.Combine(dir, "download.tmp"), mark = Path.Combine(dir, "mark");
        Executable(source, "#!/bin/sh\necho \"started:$ROTK_HEALTH_FILE\" > \"" + mark + "\"\n");
        string hash = Sha256(source);
        // The parent id given to the host belongs to a process that has already exited.
        Process parent = Process.Start("true"); parent.WaitForExit();
        // Arguments are parent id, source, target and hash; the log text becomes the failure
        // message.
        Assert.That(Run("UpdateHost.exe", parent.Id + " \"" + source + "\" \"" + target + "\" " + hash, environment), Is.EqualTo(0), Log);
        Assert.That(Sha256(target), Is.EqualTo(hash));
        Assert.That(File.Exists(source) || File.Exists(backup) || File.Exists(pending), Is.False);
        Assert.That(File.Exists(other), Is.True);
        // The restarted target runs apart from the host, so this polls up to 100 times at 100 ms
        // for its mark.
        for (int i = 0; i < 100 && !File.Exists(mark); i++) System.Threading.Thread.Sleep(100);
        // An empty value after the colon shows that the restarted target did not receive the
        // health file path given to the host.
        Assert.That(File.ReadAllText(mark).Trim(), Is.EqualTo("started:"));
    }

    [Test] public void WrongHashLeavesTheTargetAndLogs() {
        string source = Path.Combine(dir, "download.tmp");
        File.WriteAllText(source, "new");
        // Run in this process through UpdateHost's own Main, so that its message box can be closed.
        string caption = null;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var main = Type.GetType("UpdateHost, UpdateHost").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // The timer closes the modal message box by its caption, so Invoke can return its exit
        // code.
        using (Watch(box => { if (box.Text == "ROTK 助手更新") { caption = box.Text; box.Close(); } }))
            Assert.That(main.Invoke(null, new object[] { new[] { "1", source, target, new string('0', 64) } }), Is.EqualTo(1));
        Assert.That(caption, Is.EqualTo("ROTK 助手更新"));
        Assert.That(File.ReadAllText(target), Is.EqualTo("#!/bin/sh\necho old\n"));
        Assert.That(File.Exists(backup) && File.Exists(source), Is.True);
        Assert.That(Log, Does.Contain("自动更新未完成，原助手未替换。\n更新文件校验失败。"));
    }

    [Test] public void ResumeRemovesOnlyBackupsAndThePendingFile() {
        // Resume removes generated backups and the pending marker, keeps previous-keep and the
        // target, and writes no log.
        Assert.That(Run("UpdateHost.exe", "--resume \"" + target + "\" x", environment), Is.EqualTo(0));
        Assert.That(File.Exists(backup) || File.Exists(pending), Is.False);
        Assert.That(File.Exists(other) && File.Exists(target), Is.True);
        Assert.That(Log, Is.Empty);
    }

    // Mono implements no pipe access rules, so with a valid pipe name the host starts and ends at once.
    [Test] public void CredentialHostStartsAndEndsAtOnceOnMono() {
        var watch = Stopwatch.StartNew();
        // A fresh GUID makes each pipe name unique, and an empty data folder afterward shows the
        // host wrote nothing.
        Assert.That(Run("CredentialHost.exe", "ROTK-LIC-" + Guid.NewGuid().ToString("N"), environment), Is.EqualTo(0));
        Assert.That(watch.Elapsed.TotalSeconds, Is.LessThan(10));
        Assert.That(Directory.GetFileSystemEntries(data), Is.Empty);
    }
}
