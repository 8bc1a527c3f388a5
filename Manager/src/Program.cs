/*
 * Runs a Windows Forms front end for a localization engine that runs as a Node script
 * (runtime\node.exe with src\engine.cjs beside the executable). Each engine action is a separate
 * child process whose stdout carries one JSON reply and whose stderr carries progress lines. A
 * five-second timer repeatedly detects the game and launcher and refreshes the status panel. The
 * one-click button runs a fixed chain of actions: prepare, preflight, stop the game, enable-auto,
 * apply, verify and save. The shared busy flag keeps detection, localization and closing from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The main window. Engine results go into the game, launcher and flag fields, and later engine
/// calls reuse them as their --root and --launcher arguments.
/// </summary>
class Manager : Form {
    private readonly Image scene;
    private readonly string home = AppDomain.CurrentDomain.BaseDirectory;
    private string game = "";
    private string launcher = "";
    private string detectReason = "";
    /// <summary>
    /// busy is true while Detect or Localize runs. canRestore means a game root was found, even if
    /// it is not ready. ready is the last detection result and gates the start button.
    /// </summary>
    private bool busy, canRestore, ready;
    private string runtimeState = "未联动";
    private readonly Label status = new Label();
    private readonly Label detail = new Label();
    private readonly Label overview = new Label();
    private readonly Button start = new Button();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly System.Windows.Forms.Timer scan = new System.Windows.Forms.Timer();
    /// <summary>
    /// Incremented per engine call so that progress lines from an earlier process cannot update the
    /// UI after a newer call has started.
    /// </summary>
    private int progressRunId;
    public Manager(bool smoke) {
        // The resource image is copied into a new Bitmap. GDI+ needs the stream of
        // Image.FromStream kept open, and here the stream and source are disposed at once.
        DoubleBuffered = true; using (Stream art = Assembly.GetExecutingAssembly().GetManifestResourceStream("main-background")) using (Image source = Image.FromStream(art)) scene = new Bitmap(source);
        Text = "ROTK 一键中文汉化";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(520, 610);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = Color.FromArgb(247, 249, 252);
        AutoScaleMode = AutoScaleMode.Dpi;
        Controls.Add(new Label { Text = "ROTK 一键中文汉化", Font = new Font("Microsoft YaHei UI", 20F, FontStyle.Bold), ForeColor = Color.FromArgb(25, 35, 55), Location = new Point(24, 18), Size = new Size(472, 40) });
        Controls.Add(new Label { Text = "一键完成，安心开玩", ForeColor = Color.FromArgb(105, 115, 130), Location = new Point(26, 62), Size = new Size(468, 24) });
        Panel card = new Panel { Location = new Point(24, 98), Size = new Size(472, 202), BackColor = Color.Transparent };
        Controls.Add(card);
        card.Controls.Add(new Label { Text = "使用教程", Font = new Font(Font, FontStyle.Bold), Location = new Point(20, 17), Size = new Size(432, 24) });
        card.Controls.Add(new Label {
            Text = "1   安装并下载好游戏，助手会自动识别目录。\n2   确认游戏目录后，点击下方「一键汉化」。\n3   完成后，在弹窗中点击「打开启动器」。",
            Location = new Point(16, 44), Size = new Size(440, 70)
        });
        card.Controls.Add(new Label {
            Text = "游戏无需提前打开；操作时会自动关闭游戏和启动器。",
            Font = new Font("Microsoft YaHei UI", 9F), ForeColor = Color.FromArgb(110, 119, 134), Location = new Point(16, 110), Size = new Size(440, 20)
        });
        card.Controls.Add(new Label {
            Text = "支持 C 盘及其他磁盘，目录自动识别。\n出现权限提示时，请右键助手选择“以管理员身份运行”。",
            Font = new Font("Microsoft YaHei UI", 9F), ForeColor = Color.FromArgb(110, 119, 134), Location = new Point(16, 132), Size = new Size(440, 34)
        });
        card.Controls.Add(new Label {
            Text = "提示：ROTK启动器或游戏更新后汉化丢失\n请重新点一键汉化",
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold), Location = new Point(16, 169), Size = new Size(440, 33)
        });
        Controls.Add(new Label {
            Text = "作者：抖音搜索 @示例作者  QQ群：100000000",
            Font = new Font("Microsoft YaHei UI", 9F), ForeColor = Color.FromArgb(105, 115, 130), TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(104, 575), Size = new Size(312, 24)
        });
        Controls.Add(new Label {
            Text = "版本：" + AssistantVersion(), Font = new Font("Microsoft YaHei UI", 9F), ForeColor = Color.FromArgb(105, 115, 130), TextAlign = ContentAlignment.MiddleRight,
            Location = new Point(396, 575), Size = new Size(96, 24)
        });
        status.SetBounds(24, 314, 472, 26); status.Text = "正在自动识别游戏…"; status.Font = new Font(Font, FontStyle.Bold); Controls.Add(status);
        detail.SetBounds(24, 344, 472, 38); detail.ForeColor = Color.FromArgb(105, 115, 130); detail.Font = new Font("Microsoft YaHei UI", 9F); Controls.Add(detail);
        progress.SetBounds(24, 389, 472, 6); Controls.Add(progress);
        start.SetBounds(24, 408, 472, 42); start.Text = "一键汉化"; start.BackColor = Color.FromArgb(45, 102, 225); start.ForeColor = Color.White;
        start.FlatStyle = FlatStyle.Flat; start.FlatAppearance.BorderSize = 0; start.Font = new Font(Font.FontFamily, 14F, FontStyle.Bold); start.Enabled = false;
        Controls.Add(start);
        // Localize returns at once if a detection pass holds busy, so a click during a scan does
        // nothing.
        start.Click += async (s, e) => await Localize();
        overview.SetBounds(24, 463, 472, 106); overview.Font = new Font(Font.FontFamily, 9F);
        overview.Text = "游戏目录：检测中\n汉化状态：检测中\n联动状态：未联动\n授权：" + LicenseGate.Summary; Controls.Add(overview);
        // Every direct Label and every card child is recoloured for the dark painted background,
        // and these values replace the colours set above. The start button is then restyled the
        // same way.
        foreach (Control control in Controls) {
            Label label = control as Label;
            if (label != null) { label.BackColor = Color.Transparent; label.ForeColor = Color.FromArgb(255, 244, 220); }
        }
        foreach (Control control in card.Controls) { control.BackColor = Color.Transparent; control.ForeColor = Color.FromArgb(255, 244, 220); }
        start.UseVisualStyleBackColor = false; start.BackColor = Color.FromArgb(0, 105, 210); start.ForeColor = Color.White;
        start.FlatAppearance.BorderSize = 2; start.FlatAppearance.BorderColor = Color.FromArgb(133, 210, 255);
        start.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 125, 235); start.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 78, 165);
        scan.Interval = 5000;
        // Ticks are skipped while busy. Detect also checks busy itself.
        scan.Tick += async (s, e) => { if (!busy) await Detect(); };
        // In smoke mode the window only reports health and never starts scanning.
        Shown += async (s, e) => {
            if (smoke) StartupHealth.Mark("healthy");
            else { scan.Start(); await Detect(); }
        };
        // Closing is refused while an operation runs. Localize resets busy before it calls Close
        // for this reason.
        FormClosing += (s, e) => {
            if (busy) { e.Cancel = true; return; }
            scan.Stop(); StartupHealth.Mark("cancelled");
        };
    }
    /// <summary>
    /// Scales the image to cover the whole client area and centres it. Example: a 1040×1000 image
    /// in 520×610 gives scale max(0.5, 0.61) = 0.61, so the image is drawn 634.4×610 at x = -57.2,
    /// cropping both sides.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
        if (scene == null) { base.OnPaintBackground(e); return; }
        float scale = Math.Max((float)ClientSize.Width / scene.Width, (float)ClientSize.Height / scene.Height);
        float width = scene.Width * scale, height = scene.Height * scale;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(scene, (ClientSize.Width - width) / 2F, (ClientSize.Height - height) / 2F, width, height);
        using (SolidBrush shade = new SolidBrush(Color.FromArgb(100, 18, 13, 9))) e.Graphics.FillRectangle(shade, ClientRectangle);
        // The panel boxes are laid out for the 520×610 design size and scaled by the actual client
        // size, so they stay under their controls after DPI scaling.
        float sx = ClientSize.Width / 520F, sy = ClientSize.Height / 610F;
        using (SolidBrush panel = new SolidBrush(Color.FromArgb(165, 22, 16, 12))) {
            RectangleF[] boxes = { new RectangleF(16, 10, 488, 374), new RectangleF(16, 457, 488, 112), new RectangleF(16, 574, 488, 36) };
            foreach (RectangleF box in boxes) e.Graphics.FillRectangle(panel, box.X * sx, box.Y * sy, box.Width * sx, box.Height * sy);
        }
    }
    /// <summary>
    /// Disposes the private bitmap copy made in the constructor.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing && scene != null) scene.Dispose(); base.Dispose(disposing); }
    /// <summary>
    /// Any failure (missing file, bad JSON, missing or blank "version") shows "未知".
    /// </summary>
    private string AssistantVersion() {
        try {
            Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(home, "assistant-version.json")));
            string version = Convert.ToString(data["version"]);
            return string.IsNullOrWhiteSpace(version) ? "未知" : version;
        } catch { return "未知"; }
    }
    /// <summary>
    /// The engine arguments are joined into one command-line string. A path containing a double
    /// quote would break the quoting, so it is rejected rather than passed on. Trailing backslashes,
    /// as in a drive root, are doubled so that they don't escape the closing quote.
    /// </summary>
    private string Quote(string s) { if (s.Contains("\"")) throw new Exception("目录包含无效字符"); return "\"" + s + s.Substring(s.TrimEnd('\\').Length) + "\""; }
    /// <summary>
    /// Runs one engine action on a worker thread and returns its parsed reply. The reply must have
    /// "ok" set to true, otherwise its "error" text, or a generic message, is thrown.
    /// </summary>
    private async Task<Dictionary<string,object>> Execute(string action) {
        string runtime = Path.Combine(home, "runtime", "node.exe"), script = Path.Combine(home, "src", "engine.cjs");
        if (!File.Exists(runtime) || !File.Exists(script)) throw new Exception("程序文件不完整，请完整解压后重试。");
        string engineCommand = Quote(script) + " " + action;
        // Every action except discover works on the game and launcher found by the most recent
        // Find.
        if (action != "discover") engineCommand += " --root " + Quote(game) + " --launcher " + Quote(launcher);
        // Taken on the UI thread before the process starts. ReadProgress compares it against the
        // current value on the UI thread.
        int runId = ++progressRunId;
        ProcessStartInfo info = new ProcessStartInfo(runtime, engineCommand) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = home };
        info.EnvironmentVariables["ROTK_PROGRESS"] = "1";
        return await Task.Run(() => { using (Process process = Process.Start(info)) {
            // Stderr is drained concurrently with stdout, so neither pipe fills and blocks the
            // child. Its collected non-progress text is appended to the parse-failure message.
            Task<string> failure = ReadProgress(process.StandardError, runId);
            string output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
            Dictionary<string,object> data;
            // An empty reply, from an engine that died before writing one, is a failure too.
            try { data = json.Deserialize<Dictionary<string,object>>(output); if (data == null) throw new FormatException(); }
            catch { throw new Exception("后台执行失败，请重新解压程序后重试。" + failure.Result); }
            // A missing "ok" counts as failure, as does false.
            if (!data.ContainsKey("ok") || !(bool)data["ok"]) throw new Exception(Convert.ToString(data.ContainsKey("error")?data["error"]:"操作失败"));
            return data;
        }});
    }
    /// <summary>
    /// Reads stderr line by line. JSON lines with type "progress" are posted to the UI thread, and
    /// any other line is kept as failure text.
    /// </summary>
    private async Task<string> ReadProgress(StreamReader reader, int runId) {
        string raw; StringBuilder failure = new StringBuilder();
        while ((raw = await reader.ReadLineAsync().ConfigureAwait(false)) != null) {
            Dictionary<string,object> data = null;
            try { data = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(raw); } catch { }
            if (data != null && data.ContainsKey("type") && Convert.ToString(data["type"]) == "progress") {
                // BeginInvoke moves the update onto the UI thread, and the runId check drops
                // updates from a superseded call.
                if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => { if (runId == progressRunId && !IsDisposed) ShowProgress(data); }));
            }
            else if (failure.Length<8192) failure.AppendLine(raw);
        }
        return failure.ToString();
    }
    private void ShowProgress(Dictionary<string, object> data) {
        double current = Convert.ToDouble(data["current"]), total = Convert.ToDouble(data["total"]);
        // Clamped to 0–100 and 0 when total is not positive. Example: current 52428800 of total
        // 104857600 bytes gives 50, shown as "50.0 / 100.0 MB".
        int value = total > 0 ? (int)Math.Min(100, Math.Max(0, Math.Floor(current * 100 / total))) : 0;
        progress.Style = ProgressBarStyle.Blocks; progress.Value = value;
        string stage = Convert.ToString(data["stage"]); status.Text = stage + " · " + value + "%";
        string amount = Convert.ToString(data["unit"]) == "bytes"
            ? (current / 1048576D).ToString("F1") + " / " + (total / 1048576D).ToString("F1") + " MB" : current + " / " + total + " 项";
        detail.Text = amount + "  " + Convert.ToString(data["detail"]);
    }
    /// <summary>
    /// Runs discover and stores the game root and launcher path. It returns true only for a
    /// non-empty root whose reply also has gameReady true.
    /// </summary>
    private async Task<bool> Find() {
        var result = await Execute("discover");
        game = Convert.ToString(result["gameRoot"]);
        launcher = Convert.ToString(result["launcherPath"]);
        detectReason = result.ContainsKey("gameReason") ? Convert.ToString(result["gameReason"]) : "请选择游戏副本目录";
        canRestore = game.Length > 0;
        return canRestore && result.ContainsKey("gameReady") && (bool)result["gameReady"];
    }
    /// <summary>
    /// One detection pass. It always runs discover and local-status when a root is found, then
    /// runtime-sync, and runs maintain-auto only when the sync state is not pending.
    /// </summary>
    private async Task Detect() {
        if (busy) return;
        busy = true;
        try {
            ready = await Find();
            start.Enabled = ready;
            status.Text = ready ? "游戏已识别，无需先启动游戏" : "未检测到游戏目录或启动器";
            detail.Text = ready ? "确认下方目录后可直接汉化。" : "请先打开 ROTK 游戏和启动器，助手将自动重新检测目录。";
            string phaseLabel = "未汉化"; runtimeState = "未联动";
            // With no game root, the engine's status actions are skipped and the phase stays
            // "未汉化".
            if (canRestore) {
                Dictionary<string, object> local = await Execute("local-status"); string phase = Convert.ToString(local["phase"]);
                // Unknown phases are shown verbatim after a prompt to localize again.
                phaseLabel = phase == "applied" ? "已汉化（操作记录）" : phase == "restored" ? "已恢复" : phase == "none" ? "未汉化" : "请重新汉化：" + phase;
                try {
                    Dictionary<string, object> runtime = await Execute("runtime-sync");
                    string hookState = Convert.ToString(runtime["state"]);
                    if (hookState != "pending") {
                        Dictionary<string, object> maintained = await Execute("maintain-auto");
                        string state = Convert.ToString(maintained["state"]);
                        // Linked requires both an installed hook state and local-status reporting
                        // hookEnabled true.
                        runtimeState = hookState != "not-installed" && local.ContainsKey("hookEnabled") && Convert.ToBoolean(local["hookEnabled"]) ? "已联动" : "未联动";
                        if (state == "changed") { phaseLabel = "汉化文件已变化，请重新汉化"; detail.Text = "检测到汉化内容变化，请点击一键汉化。"; }
                        StartupHealth.Mark("healthy");
                    }
                } catch (Exception) { runtimeState = "未联动"; }
            } else StartupHealth.Mark("healthy");
            // Errors thrown earlier skip this refresh, so the overview keeps its previous text.
            overview.Text = "游戏目录：" + game + "\n汉化状态：" + phaseLabel + "\n联动状态：" + runtimeState + "\n授权：" + LicenseGate.Summary;
        } catch (Exception e) { status.Text = "暂时无法识别游戏"; detail.Text = e.Message; start.Enabled = false; }
        finally { busy = false; }
    }
    /// <summary>
    /// Resets the bar at each step, and ShowProgress then fills it from the engine's progress
    /// lines.
    /// </summary>
    private void Step(string text, string hint) { progress.Style = ProgressBarStyle.Blocks; progress.Value = 0; status.Text = text; detail.Text = hint; }
    /// <summary>
    /// Collects running game and launcher processes whose executable path matches exactly, ignoring
    /// case. The caller owns and must dispose the returned processes, and every other process is
    /// disposed here.
    /// </summary>
    private static List<Process> Targets(string gamePath, string launcherPath) {
        gamePath = Path.GetFullPath(gamePath); launcherPath = string.IsNullOrEmpty(launcherPath) ? "" : Path.GetFullPath(launcherPath);
        List<Process> targets = new List<Process>();
        foreach (Process p in Process.GetProcesses()) {
            try {
                // Filtering by name first avoids reading MainModule for unrelated processes.
                if (p.ProcessName != "H1Z1" && p.ProcessName != "H1Z1_x64" && p.ProcessName != "ROTK Launcher") { p.Dispose(); continue; }
                // MainModule can throw for processes that cannot be inspected. Such processes fall
                // to the catch and are skipped.
                string file = p.MainModule.FileName;
                bool match = string.Equals(file, launcherPath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(file, Path.Combine(gamePath, "H1Z1.exe"), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(file, Path.Combine(gamePath, "H1Z1_x64.exe"), StringComparison.OrdinalIgnoreCase);
                if (match) targets.Add(p); else p.Dispose();
            } catch { p.Dispose(); }
        }
        return targets;
    }
    /// <summary>
    /// Asks matching processes to close, waits up to 40 × 200 ms = 8 seconds, then kills any left
    /// and waits up to 10 seconds for each.
    /// </summary>
    private static async Task StopApps(string root, string exe) {
        List<Process> targets = Targets(root, exe);
        try {
            foreach (Process p in targets) { try { p.CloseMainWindow(); } catch (InvalidOperationException) { } }
            // Returns as soon as every target has exited, so the kill stage is reached only if
            // something is still running after the polling.
            for (int i = 0; i < 40; i++) { bool alive = false; foreach (Process p in targets) if (!p.HasExited) alive = true; if (!alive) return; await Task.Delay(200); }
            foreach (Process p in targets) { if (p.HasExited) continue; p.Kill(); if (!await Task.Run(() => p.WaitForExit(10000))) throw new Exception("无法关闭游戏或启动器，请手动退出后重试。"); }
        } finally { foreach (Process p in targets) p.Dispose(); }
    }
    /// <summary>
    /// The full localization run. Each engine step must succeed before the next, and any thrown
    /// message ends the run and is shown in a message box.
    /// </summary>
    private async Task Localize() {
        if (busy) return;
        bool success = false; busy = true; scan.Stop(); start.Enabled = false; start.Text = "汉化中…";
        progress.Style = ProgressBarStyle.Blocks; progress.Value = 0;
        try {
            // Find refreshes the game and launcher fields, which every later Execute passes to the
            // engine.
            if (!(await Find())) throw new Exception("请先打开游戏和启动器，等待目录识别。");
            Step("正在验证授权并准备资源…", "首次需下载约 108 MB 资源，网络较慢时请耐心等待。"); await Execute("prepare");
            // Discovery runs again after prepare, and the remaining steps use the refreshed paths.
            Step("正在检查游戏…", "请保持本窗口打开。"); if (!(await Find())) throw new Exception("请选择完整的游戏副本目录，再进行汉化。");
            Dictionary<string,object> compatibility = await Execute("preflight");
            // An incompatible game throws every reported issue, one per line, as the error
            // message.
            if (!(bool)compatibility["compatible"]) { List<string> issues = new List<string>(); foreach (object item in (System.Collections.IEnumerable)compatibility["issues"]) issues.Add(Convert.ToString(item)); throw new Exception(string.Join("\n", issues.ToArray())); }
            await Execute("space-check");
            Step("正在关闭游戏和启动器…", "退出后将自动开始汉化，无需其他操作。"); await StopApps(game, launcher);
            Step("正在配置汉化状态检测…", "保留启动器官方资源自动同步。");
            Dictionary<string, object> runtimeCheck = await Execute("enable-auto");
            // A failed or refused enable-auto does not stop the run. It only changes the final
            // hint, using the engine's "reason" when present.
            bool runtimeReady = (runtimeCheck.ContainsKey("enabled") && (bool)runtimeCheck["enabled"]) || (runtimeCheck.ContainsKey("alreadyEnabled") && (bool)runtimeCheck["alreadyEnabled"]);
            Step("正在应用中文资源…", "正在写入并校验文件，请耐心等待。"); await Execute("apply");
            Step("正在验证汉化结果…", "即将完成。"); Dictionary<string, object> verify = await Execute("verify-applied");
            // Both flags must be true, otherwise nothing is saved.
            if (!(bool)verify["compatible"] || !(bool)verify["applied"]) throw new Exception("汉化验证未通过，请重试。");
            await Execute("save"); progress.Style = ProgressBarStyle.Blocks; progress.Value = 100; start.Text = "汉化完成";
            Step("汉化完成", runtimeReady ? "中文资源已校验，启动检测已配置，无需打开助手即可玩游戏。" : "游戏汉化已完成；" + (runtimeCheck.ContainsKey("reason") ? Convert.ToString(runtimeCheck["reason"]) : "未配置自动联动。"));
            progress.Value = 100;
            success = true;
        } catch (Exception e) {
            progress.Style = ProgressBarStyle.Blocks; progress.Value = 0; Step("汉化未完成", e.Message);
            start.Text = "重试汉化"; MessageBox.Show(this, e.Message, "汉化未完成", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        finally { busy = false; start.Enabled = ready; if (!success) { start.Text = "一键汉化"; progress.Style = ProgressBarStyle.Blocks; } if (!success) scan.Start(); }
        // Runs after busy is cleared, so the Close below is not cancelled by FormClosing.
        if (success) {
            using (CompletionDialog dialog = new CompletionDialog(launcher)) dialog.ShowDialog(this);
            Close();
        }
    }
    /// <summary>
    /// Shown after a successful run. Both Enter and Esc press OK.
    /// </summary>
    internal sealed class CompletionDialog : Form {
        internal CompletionDialog(string launcherPath) {
            Text = "汉化完成"; ClientSize = new Size(420, 172); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; Font = new Font("Microsoft YaHei UI", 10F);
            BackColor = Color.FromArgb(247, 249, 252); AutoScaleMode = AutoScaleMode.Dpi;
            Controls.Add(new Label { Text = "汉化已完成，请打开 ROTK 启动器。", AutoSize = false, Location = new Point(24, 26), Size = new Size(372, 54), Font = new Font(Font, FontStyle.Bold) });
            Button confirm = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(104, 110), Size = new Size(112, 36) };
            Button launcherButton = new Button { Text = "打开启动器", Location = new Point(230, 110), Size = new Size(164, 36) };
            Controls.Add(confirm); Controls.Add(launcherButton); AcceptButton = confirm; CancelButton = confirm;
            launcherButton.Click += delegate {
                try {
                    if (string.IsNullOrEmpty(launcherPath) || !File.Exists(launcherPath)) throw new Exception("未找到 ROTK 启动器，请点击确定退出后手动打开。");
                    // The launcher starts through the shell in its own directory. The Process
                    // handle is released at once, which does not stop the launcher. On failure the
                    // dialog stays open with a message.
                    using (Process p = Process.Start(new ProcessStartInfo(launcherPath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(launcherPath) })) { if (p == null) throw new Exception("启动器未能启动，请重试或手动打开。");
                    }
                    DialogResult = DialogResult.OK; Close();
                } catch (Exception e) { MessageBox.Show(this, e.Message, "启动器未打开", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); }
            };
        }
    }
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        if (!LicenseGate.Prompt()) { StartupHealth.Mark("cancelled"); return; }
        // Only a first argument of exactly "--smoke" selects smoke mode.
        bool smoke = args.Length > 0 && args[0] == "--smoke";
        Manager form = new Manager(smoke);
        if (smoke) {
            form.status.Text = "已找到游戏，可以汉化";
            form.detail.Text = "游戏和启动器目录已自动识别。";
            form.start.Enabled = true;
            form.Show(); Application.DoEvents();
            // Smoke mode renders the window with fixed sample status text to 界面预览.png in the
            // program directory and closes without a message loop.
            using (Bitmap image = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(image, new Rectangle(0,0,form.Width,form.Height)); image.Save(Path.Combine(form.home, "界面预览.png")); }
            form.Close();
        } else Application.Run(form);
    }
}
