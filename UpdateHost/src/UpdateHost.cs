/*
 * Swaps a verified new copy of an executable into place and then relaunches it. Main needs a
 * parent process id, a source path, a target path and a lowercase SHA-256 hex digest. It checks
 * the source, waits for the parent to exit, stages a copy beside the target and swaps it in with
 * File.Replace. It then re-checks the target, cleans up leftovers and starts the new target. A
 * three-argument --resume call only runs the cleanup. Any failure is logged under the local
 * application data folder, shown in a message box, and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

static class UpdateHost {
  /// <summary>
  /// Gives lowercase hex with no dashes, the only form the expected digest in Main may take.
  /// </summary>
  static string Hash(string file) {
    using (FileStream stream = File.OpenRead(file))
    using (SHA256 sha = SHA256.Create())
      return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
  }

  static string Home {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ROTK Chinese Manager"); }
  }

  static void DeleteTemporary(string file) {
    // Retries a locked file up to 10 times, 100 ms apart; access denied stops at once, and the
    // undeleted path is then logged.
    for (int attempt = 0; attempt < 10; attempt++) {
      try {
        if (File.Exists(file)) File.Delete(file);
      } catch (IOException) {
        Thread.Sleep(100);
        continue;
      } catch (UnauthorizedAccessException) {
        break;
      }
      return;
    }
    try {
      Directory.CreateDirectory(Home);
      File.AppendAllText(Path.Combine(Home, "assistant-update.log"), "临时文件未能清理：" + file + Environment.NewLine);
    } catch {}
  }

  static void CleanupPrevious(string target) {
    string prefix = Path.GetFileName(target) + ".previous-";
    foreach (string previous in Directory.GetFiles(Path.GetDirectoryName(target), prefix + "*")) {
      // Only names whose part after the prefix is exactly 32 hex characters are removed; other
      // files are left alone.
      if (Regex.IsMatch(Path.GetFileName(previous).Substring(prefix.Length), "^[a-fA-F0-9]{32}$")) DeleteTemporary(previous);
    }
    DeleteTemporary(target + ".update-pending.json");
  }

  [STAThread]
  static int Main(string[] args) {
    string replacement = null;
    bool completed = false;
    try {
      if (args.Length == 3 && args[0] == "--resume") { CleanupPrevious(Path.GetFullPath(args[1])); return 0; }
      if (args.Length != 4) throw new Exception("更新参数无效。");
      int parentProcess = int.Parse(args[0]);
      string source = Path.GetFullPath(args[1]);
      string target = Path.GetFullPath(args[2]);
      string expectedHash = args[3];
      // Rejects a source that is the target, a malformed digest (uppercase fails) or mismatched
      // content before anything is changed.
      if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase) ||
          !Regex.IsMatch(expectedHash, "^[a-f0-9]{64}$") ||
          Hash(source) != expectedHash)
        throw new Exception("更新文件校验失败。");
      try {
        using (Process parent = Process.GetProcessById(parentProcess)) {
          if (!parent.WaitForExit(120000)) throw new Exception("助手仍在运行，请稍后重试。");
        }
      } catch (ArgumentException) {}
      // The GUID name keeps the staged copy unique, and Copy with overwrite false fails if the
      // name already exists.
      replacement = target + ".update-" + Guid.NewGuid().ToString("N") + ".tmp";
      File.Copy(source, replacement, false);
      if (Hash(replacement) != expectedHash) throw new Exception("更新副本校验失败。");
      Exception replaceFailure = null;
      // Retries up to 30 times, one second apart, while the target is locked; no backup is kept,
      // and the last IOException is rethrown.
      for (int attempt = 0; attempt < 30; attempt++) {
        try {
          File.Replace(replacement, target, null, true);
          completed = true;
          replaceFailure = null;
          break;
        } catch (IOException failure) {
          replaceFailure = failure;
          Thread.Sleep(1000);
        }
      }
      if (replaceFailure != null) throw replaceFailure;
      if (Hash(target) != expectedHash) throw new Exception("替换后的助手校验失败，请重新下载最新版。");
      CleanupPrevious(target);
      DeleteTemporary(source);
      ProcessStartInfo info = new ProcessStartInfo(target);
      info.UseShellExecute = false;
      info.WorkingDirectory = Path.GetDirectoryName(target);
      // The relaunched target does not inherit these three variables from this process.
      info.EnvironmentVariables.Remove("ROTK_HEALTH_FILE");
      info.EnvironmentVariables.Remove("ROTK_HEALTH_TOKEN");
      info.EnvironmentVariables.Remove("ROTK_SKIP_UPDATE");
      using (Process.Start(info)) { }
      return 0;
    } catch (Exception failure) {
      try { if (replacement != null && File.Exists(replacement)) File.Delete(replacement); } catch {}
      // Once completed is set, the old target has been replaced, so the message says so instead of
      // claiming it was kept.
      string message = (completed ? "助手已原位替换，但启动或校验未完成，请重新打开或下载最新版。" : "自动更新未完成，原助手未替换。") + "\n" + failure.Message;
      try {
        Directory.CreateDirectory(Home);
        File.AppendAllText(Path.Combine(Home, "assistant-update.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
      } catch {}
      MessageBox.Show(message, "ROTK 助手更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
      return 1;
    }
  }
}
