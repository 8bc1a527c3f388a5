// Stand-in for the localisation engine (src/engine.cjs). The game, its launcher and the resource
// download server are hosts that can't be had here, so this does the engine's work for real on the
// game folder set by ROTK_GAME_ROOT, with the launcher at ROTK_LAUNCHER_PATH and the Chinese
// resources served from the folder ROTK_RESOURCE_SERVER (by default resource-server/ beside src/).
// Its own files (prepared resources, backups, record) live in rotk-zh/ inside the game folder.
"use strict";
const fs = require("fs"), path = require("path"), crypto = require("crypto");
const [action, ...args] = process.argv.slice(2);
const option = name => { const i = args.indexOf("--" + name); return i < 0 ? "" : args[i + 1] || ""; };
const root = option("root"), work = path.join(root, "rotk-zh"), prepared = path.join(work, "resources");
const recordFile = path.join(work, "record.json");
const server = process.env.ROTK_RESOURCE_SERVER || path.join(__dirname, "..", "resource-server");
const isDir = dir => { try { return fs.statSync(dir).isDirectory(); } catch (e) { return false; } };
const hash = file => { try { return crypto.createHash("sha256").update(fs.readFileSync(file)).digest("hex"); } catch (e) { return ""; } };
const list = (dir, rel = "") => fs.readdirSync(path.join(dir, rel), { withFileTypes: true })
  .flatMap(e => e.isDirectory() ? list(dir, path.join(rel, e.name)) : [path.join(rel, e.name)]);
const record = () => { try { return JSON.parse(fs.readFileSync(recordFile, "utf8")); } catch (e) { return {}; } };
const keep = data => { fs.mkdirSync(work, { recursive: true }); fs.writeFileSync(recordFile, JSON.stringify(data)); };
const progress = (current, total, stage, unit, detail) => {
  if (process.env.ROTK_PROGRESS === "1") process.stderr.write(JSON.stringify({ type: "progress", current, total, stage, unit, detail }) + "\n");
};
const resources = () => {
  if (!isDir(prepared)) throw new Error("汉化资源尚未准备，请重新汉化。");
  return list(prepared);
};
const copy = (from, to) => { fs.mkdirSync(path.dirname(to), { recursive: true }); fs.copyFileSync(from, to); };

const actions = {
  discover() {
    const game = process.env.ROTK_GAME_ROOT || "", launcherPath = process.env.ROTK_LAUNCHER_PATH || "";
    const gameRoot = game && isDir(game) ? path.resolve(game) : "";
    const hasGame = gameRoot !== "" && ["H1Z1.exe", "H1Z1_x64.exe"].some(exe => fs.existsSync(path.join(gameRoot, exe)));
    const hasLauncher = launcherPath !== "" && fs.existsSync(launcherPath);
    const gameReason = !game ? "未设置游戏目录（ROTK_GAME_ROOT）。" : !gameRoot ? "游戏目录不存在：" + game
      : !hasGame ? "游戏目录中没有 H1Z1.exe 或 H1Z1_x64.exe。" : !hasLauncher ? "未找到 ROTK 启动器（ROTK_LAUNCHER_PATH）。" : "";
    return { gameRoot, launcherPath, gameReason, gameReady: hasGame && hasLauncher };
  },
  "local-status"() { const r = record(); return { phase: r.phase || "none", hookEnabled: !!r.hookEnabled }; },
  "runtime-sync"() { return { state: record().hookEnabled ? "installed" : "not-installed" }; },
  "maintain-auto"() {
    const files = record().files || {};
    return { state: Object.keys(files).some(rel => hash(path.join(root, rel)) !== files[rel]) ? "changed" : "unchanged" };
  },
  prepare() {
    if (!isDir(server)) throw new Error("无法连接资源服务器，请检查网络后重试。");
    const files = list(server);
    fs.rmSync(prepared, { recursive: true, force: true });
    files.forEach((rel, i) => { copy(path.join(server, rel), path.join(prepared, rel)); progress(i + 1, files.length, "正在下载中文资源", "items", rel); });
    return { files: files.length };
  },
  preflight() {
    const issues = resources().filter(rel => !fs.existsSync(path.join(root, rel))).map(rel => "缺少游戏文件：" + rel);
    return { compatible: issues.length === 0, issues };
  },
  "space-check"() {
    const required = resources().reduce((sum, rel) => sum + fs.statSync(path.join(prepared, rel)).size, 0);
    const disk = fs.statfsSync(root), available = disk.bavail * disk.bsize;
    if (available < required) throw new Error("游戏所在磁盘空间不足，至少需要 " + (required / 1048576).toFixed(1) + " MB。");
    return { required, available };
  },
  "enable-auto"() { const r = record(), already = !!r.hookEnabled; r.hookEnabled = true; keep(r); return { enabled: !already, alreadyEnabled: already }; },
  apply() {
    const files = resources(), sizes = files.map(rel => fs.statSync(path.join(prepared, rel)).size);
    const total = sizes.reduce((a, b) => a + b, 0);
    let done = 0;
    files.forEach((rel, i) => {
      const source = path.join(prepared, rel), target = path.join(root, rel);
      if (fs.existsSync(target) && hash(target) !== hash(source)) copy(target, path.join(work, "backup", rel));
      copy(source, target);
      progress(done += sizes[i], total, "正在写入中文资源", "bytes", rel);
    });
    return { files: files.length };
  },
  "verify-applied"() {
    const files = resources();
    return { compatible: files.every(rel => fs.existsSync(path.join(root, rel))),
      applied: files.every(rel => hash(path.join(root, rel)) === hash(path.join(prepared, rel))) };
  },
  save() {
    const r = record(); r.phase = "applied"; r.files = {};
    resources().forEach(rel => { r.files[rel] = hash(path.join(root, rel)); });
    keep(r); return { phase: r.phase };
  }
};

let reply;
try {
  if (!actions.hasOwnProperty(action)) throw new Error("未知操作：" + action);
  if (action !== "discover" && !isDir(root)) throw new Error("游戏目录不存在：" + root);
  reply = Object.assign({ ok: true }, actions[action]());
} catch (e) { reply = { ok: false, error: e.message }; process.exitCode = 1; }
process.stdout.write(JSON.stringify(reply) + "\n");
