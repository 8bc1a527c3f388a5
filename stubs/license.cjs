// Stand-in for the licence helper (src/license.cjs). The licence server can't be had, so every
// request is refused: no card, key, setting, date or variable makes it answer ok.
"use strict";
const command = process.argv[2];
const refuse = error => process.stdout.write(JSON.stringify({ ok: false, error }) + "\n");
if (command === "status") refuse("未找到本机授权，请输入卡密激活。");
else if (command === "activate") {
  let input = "";
  process.stdin.setEncoding("utf8");
  process.stdin.on("data", chunk => { input += chunk; });
  process.stdin.on("end", () => {
    let card = "";
    try { card = String(JSON.parse(input).card || "").trim(); } catch (e) {}
    refuse(card ? "无法连接授权服务器，卡密未能激活。" : "请输入卡密后再点击激活。");
  });
} else refuse("未知的授权命令。");
