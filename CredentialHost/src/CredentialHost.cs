/*
 * Runs a short-lived named-pipe server that holds a 3072-bit RSA key and a credential id, kept in
 * a per-user DPAPI-protected file, and answers one JSON request per line. Main checks the pipe
 * name, waits for a single client, loads the stored key or makes a fresh one, then loops until a
 * close request, end of stream, an oversized line or a 35-minute idle wait. Requests can report
 * the identity, store a new credential id, or sign prefixed messages. A failed request gets a
 * generic error reply, while any failure outside the loop ends the process with no output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

static class CredentialHost {
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
 /// <summary>
 /// Extra entropy passed to DPAPI; files saved earlier can only be unprotected with these same
 /// bytes.
 /// </summary>
 static readonly byte[] Entropy=Encoding.UTF8.GetBytes("ROTK/license/v1");
 static readonly string Home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ROTK Chinese Manager","License");
 static string FileName{get{return Path.Combine(Home,"credential.bin");}}
 /// <summary>
 /// Base64url without padding, the form used for the n and e members of the public-key object.
 /// </summary>
 static string B64Url(byte[] b){return Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_');}
 /// <summary>
 /// Lowercase hex SHA-256, always 64 characters.
 /// </summary>
 static string Hash(string s){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant();}
 static RSACryptoServiceProvider LoadKey(out string credential){
  // With no file on disk the new key comes back with an empty credential id and is written only
  // when identity or save runs.
  credential="";var rsa=new RSACryptoServiceProvider(3072);rsa.PersistKeyInCsp=false;
  // The decrypted plaintext is cleared once parsed; a corrupt or foreign file throws here and ends
  // the process through Main's outer catch.
  if(File.Exists(FileName)){var clear=ProtectedData.Unprotect(File.ReadAllBytes(FileName),Entropy,DataProtectionScope.CurrentUser);var d=Json.DeserializeObject(Encoding.UTF8.GetString(clear)) as Dictionary<string,object>;rsa.FromXmlString((string)d["key"]);credential=(string)d["credentialId"];Array.Clear(clear,0,clear.Length);}
  return rsa;
 }
 static void Save(RSACryptoServiceProvider rsa,string credential){
  Directory.CreateDirectory(Home);
  // Inherited rules are cut off and dropped, leaving only the current user with full control,
  // passed down to files in the folder.
  var sec=new DirectorySecurity();sec.SetAccessRuleProtection(true,false);sec.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));Directory.SetAccessControl(Home,sec);
  var clear=Encoding.UTF8.GetBytes(Json.Serialize(new{key=rsa.ToXmlString(true),credentialId=credential}));
  var data=ProtectedData.Protect(clear,Entropy,DataProtectionScope.CurrentUser);Array.Clear(clear,0,clear.Length);
  // The data goes to a uniquely named temp file first and then replaces the target, so a
  // half-written credential file is never in place.
  var tmp=FileName+"."+Guid.NewGuid().ToString("N");File.WriteAllBytes(tmp,data);
  if(File.Exists(FileName))File.Replace(tmp,FileName,null);else File.Move(tmp,FileName);
 }
 static string Machine(){
  using(var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))using(var k=root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")){
   var guid=k==null?null:Convert.ToString(k.GetValue("MachineGuid"));if(string.IsNullOrEmpty(guid))throw new Exception("无法读取 Windows 安装标识");
   // The fixed prefix keeps this hash distinct from other hashes of the same GUID, and the raw
   // GUID is never sent.
   return Hash("ROTK/license/machine/v1\n"+guid.ToLowerInvariant());}
 }
 [STAThread]static void Main(string[] args){
  if(args.Length!=1||!Regex.IsMatch(args[0],"^ROTK-LIC-[a-f0-9]{32}$"))return;
  try{
   var sec=new PipeSecurity();sec.SetAccessRuleProtection(true,false);sec.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,PipeAccessRights.FullControl,AccessControlType.Allow));
   using(var pipe=new NamedPipeServerStream(args[0],PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,8192,8192,sec)){
    // Gives up after 10 seconds if no client connects.
    var accept=pipe.BeginWaitForConnection(null,null);if(!accept.AsyncWaitHandle.WaitOne(10000))return;pipe.EndWaitForConnection(accept);
    using(var reader=new StreamReader(pipe,Encoding.UTF8,false,8192,true))
    using(var writer=new StreamWriter(pipe,new UTF8Encoding(false),8192,true)){
     writer.AutoFlush=true;string credential;
     using(var data=LoadKey(out credential))while(true){
      // 2,100,000 ms is 35 minutes without a request, and lines over 16,384 characters also end
      // the session.
      var reading=reader.ReadLineAsync();if(!reading.Wait(2100000))break;var line=reading.Result;if(line==null||line.Length>16384)break;
      try{
       var req=Json.DeserializeObject(line) as Dictionary<string,object>;var action=Convert.ToString(req["action"]);
       // The first identity request saves a newly made key so that later sessions reuse it.
       if(action=="identity"){if(!File.Exists(FileName))Save(data,credential);var p=data.ExportParameters(false);writer.WriteLine(Json.Serialize(new{ok=true,credentialId=credential,machine=Machine(),publicKey=new{kty="RSA",n=B64Url(p.Modulus),e=B64Url(p.Exponent)}}));}
       else if(action=="save"){var next=Convert.ToString(req["credentialId"]);Guid g;if(!Guid.TryParse(next,out g))throw new Exception("凭据无效");Save(data,next);credential=next;writer.WriteLine("{\"ok\":true}");}
       else if(action=="sign"){var message=Convert.ToString(req["message"]);if(message.Length>4096||!message.StartsWith("ROTK/v1\n"))throw new Exception("请求无效");writer.WriteLine(Json.Serialize(new{ok=true,signature=Convert.ToBase64String(data.SignData(Encoding.UTF8.GetBytes(message),CryptoConfig.MapNameToOID("SHA256")))}));}
       else if(action=="close")break;else throw new Exception("请求无效");
      }catch{writer.WriteLine("{\"ok\":false,\"code\":\"CREDENTIAL_ERROR\"}");}
     }
    }
   }
  }catch{}
 }
}
