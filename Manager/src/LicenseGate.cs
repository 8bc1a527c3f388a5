/*
 * Gates startup on a license check that runs through a bundled Node script, and reports startup
 * progress to a health file. Prompt first asks the script for status without any UI and only shows
 * the dialog when that fails. The dialog's button runs either status or activate through Execute
 * and closes with OK once a check succeeds. Summary is static text that every check overwrites, on
 * success or on error.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Threading.Tasks;

internal static class StartupHealth {
    /// <summary>
    /// Does nothing unless both the file and token environment variables are set, and swallows
    /// every error so that reporting can never stop startup.
    /// </summary>
    internal static void Mark(string state){
        try{
            string file=Environment.GetEnvironmentVariable("ROTK_HEALTH_FILE"),token=Environment.GetEnvironmentVariable("ROTK_HEALTH_TOKEN");
            if(string.IsNullOrEmpty(file)||string.IsNullOrEmpty(token)) return;
            // A cancelled mark never replaces a file that already records a healthy state.
            if(state=="cancelled"&&File.Exists(file)&&File.ReadAllText(file).Contains("healthy")) return;
            // Writing to a temp file and then moving it keeps a partly written file from sitting
            // under the real name.
            string tmp=file+".tmp";
            File.WriteAllText(tmp,new JavaScriptSerializer().Serialize(new {token=token,state=state}));
            if(File.Exists(file)) File.Delete(file);
            File.Move(tmp,file);
            if(state=="healthy") CleanupPrevious(Environment.GetEnvironmentVariable("ROTK_UPDATE_TARGET"));
        }catch{}
    }
/// <summary>
/// Deletes files beside the target named as the target plus ".previous-" plus exactly 32 hex
/// characters, for example app.exe.previous- followed by 32 hex digits. Other files with that
/// prefix are kept, and a failed delete is skipped.
/// </summary>
internal static void CleanupPrevious(string target){
try{
if(string.IsNullOrEmpty(target)||!Path.IsPathRooted(target)||!File.Exists(target)) return;
string prefix=Path.GetFileName(target)+".previous-";
foreach(string file in Directory.GetFiles(Path.GetDirectoryName(target),prefix+"*")){
string rest=Path.GetFileName(file).Substring(prefix.Length);
if(Regex.IsMatch(rest,"^[a-fA-F0-9]{32}$")) try{File.Delete(file);}catch{}
}
}catch{}
}
}

internal sealed class LicenseGate : Form {
    private readonly TextBox input; private readonly Label state; private readonly Button activate;
    private bool busy, authorized; internal static string Summary="未验证";
    internal LicenseGate(){
        Text="ROTK一键汉化助手"; using(var logo=typeof(LicenseGate).Assembly.GetManifestResourceStream("license-logo")) Icon=new Icon(logo); ShowIcon=true;
        ClientSize=new Size(460,310); StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=false; MinimizeBox=false; Font=new Font("Microsoft YaHei UI",10F);
        BackColor=Color.FromArgb(38,38,38); ForeColor=Color.FromArgb(235,235,235);
        Controls.Add(new Label{Text="激活汉化授权",Font=new Font(Font.FontFamily,19F,FontStyle.Bold),Location=new Point(25,22),Size=new Size(410,40)});
        Controls.Add(new Label{Text="首次使用请输入卡密，后续自动验证本机授权。",Location=new Point(26,70),Size=new Size(410,25)});
        input=new TextBox(); input.SetBounds(26,106,408,30); input.MaxLength=100; input.BackColor=Color.FromArgb(55,55,55); input.ForeColor=Color.FromArgb(245,245,245); Controls.Add(input);
        state=new Label(); state.SetBounds(26,147,408,65); Controls.Add(state);
        activate=new Button{Text="激活卡密",UseVisualStyleBackColor=false,BackColor=Color.FromArgb(65,65,65),ForeColor=Color.FromArgb(245,245,245),FlatStyle=FlatStyle.Flat};
        activate.FlatAppearance.BorderColor=Color.FromArgb(100,100,100); activate.FlatAppearance.MouseOverBackColor=Color.FromArgb(80,80,80); activate.FlatAppearance.MouseDownBackColor=Color.FromArgb(50,50,50);
        activate.SetBounds(26,224,408,40); Controls.Add(activate); AcceptButton=activate;
        input.TextChanged+=(s,e)=>UpdateActivate();
        // When already authorized with an empty box, null is passed so that Check re-verifies with
        // status instead of activating.
        activate.Click+=async(s,e)=>await Check(authorized&&string.IsNullOrWhiteSpace(input.Text)?null:input.Text);
        Shown+=(s,e)=>{if(Environment.GetEnvironmentVariable("ROTK_RUNTIME_READY")=="1")StartupHealth.Mark("healthy");};
        // Closing is refused while a check is in flight, so the awaited result always has a live
        // form to update.
        FormClosing+=(s,e)=>{if(busy)e.Cancel=true;};
    }
    /// <summary>
    /// Starts node with the script and command, writes the card as JSON to stdin, parses the JSON
    /// that comes back on stdout, and throws the script's error text unless "ok" is true. After 45
    /// seconds the process is killed.
    /// </summary>
    internal static async Task<Dictionary<string,object>> Execute(string command,string card){
        string dir=AppDomain.CurrentDomain.BaseDirectory;
        var info=new ProcessStartInfo(Path.Combine(dir,"runtime","node.exe"),"\""+Path.Combine(dir,"src","license.cjs")+"\" "+command){
            UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,
            StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8,WorkingDirectory=dir};
        return await Task.Run(()=>{using(var p=Process.Start(info)){
            // Stdin is closed even without a card, so the script sees end of input.
            if(card!=null)p.StandardInput.Write(new JavaScriptSerializer().Serialize(new {card=card}));p.StandardInput.Close();
            // Stderr is drained so that a full pipe cannot stall the child process.
            var output=p.StandardOutput.ReadToEndAsync();p.StandardError.ReadToEndAsync();
            if(!p.WaitForExit(45000)){try{p.Kill();}catch{}throw new Exception("授权服务连接超时，请稍后重试。");}
            var result=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(output.Result);
            if(!result.ContainsKey("ok")||!(bool)result["ok"])throw new Exception(Convert.ToString(result["error"]));return result;}});
    }
    private void UpdateActivate(){activate.Text=authorized&&string.IsNullOrWhiteSpace(input.Text)?"重新验证授权":"激活卡密";}
    private async Task Check(string card){
        if(busy)return;
        // A blank card is rejected before busy is set, so no request starts.
        if(card!=null){card=card.Trim(); if(card.Length==0){state.Text="请输入卡密后再点击激活。";input.Focus();return;}}
        busy=true;activate.Enabled=false;state.Text="正在连接授权服务器…";
        try{var result=await Execute(card==null?"status":"activate",card);string expires=result["expiresAt"]==null?"永久有效":Convert.ToString(result["expiresAt"]);
            state.Text="授权有效 · 到期："+expires+"\n设备："+result["devicesUsed"]+" / "+result["deviceLimit"];
            UpdateSummary(result);authorized=true;input.Clear();}
        catch(Exception error){Summary=error.Message;authorized=false;state.Text=error.Message;}
        finally{busy=false;activate.Enabled=true;UpdateActivate();}
        // Close runs after finally has cleared busy; otherwise the FormClosing handler would
        // cancel it.
        if(authorized){DialogResult=DialogResult.OK;Close();}
    }
    /// <summary>
    /// A null expiry reads as permanent. A parsable date gives the number of days left, rounded up
    /// and floored at zero: 2.5 days left gives 3, and a past date gives 0. Anything else is shown
    /// as-is.
    /// </summary>
    private static void UpdateSummary(Dictionary<string,object> r){
        string e=Convert.ToString(r["expiresAt"]);DateTime d;
        Summary=r["expiresAt"]==null?"永久有效":DateTime.TryParse(e,out d)?"有效，剩余 "+Math.Max(0,(int)Math.Ceiling((d.ToUniversalTime()-DateTime.UtcNow).TotalDays))+" 天":"有效 · "+e;
    }
    /// <summary>
    /// Blocks on a status check and returns true without any UI when it succeeds. On failure it
    /// shows the dialog with the error and returns true only if the user activates successfully.
    /// </summary>
    internal static bool Prompt(){
        try{UpdateSummary(Task.Run(async()=>await Execute("status",null)).GetAwaiter().GetResult());return true;}
        catch(Exception error){var e=error.Message;Summary=e;using(var gate=new LicenseGate()){gate.state.Text=e;return gate.ShowDialog()==DialogResult.OK;}}
    }
}
