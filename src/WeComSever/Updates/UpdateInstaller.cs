/*
 * Runs inside the copied runner process to replace the client's files with a staged package and
 * roll back when anything fails. Run takes a named mutex and validates the ticket's target and
 * parent process. It then re-verifies the manifest, extracts the package and signals runner-ready,
 * and outside recovery it waits for install-approved and for the parent to exit. It records
 * pending.json before touching files so an interrupted run can be recovered on the next launch,
 * then starts the new client with --update-complete and waits for app-ready. If anything fails
 * after replacement began, it restores the backup, blocks that version and restarts the old
 * client; a failed marker is written on any error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using Newtonsoft.Json;

namespace WeComSever.Updates;
public static class UpdateInstaller
{
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder name,ref int size);
 /// <summary>
 /// Used to check that the pid in the ticket still belongs to the target executable; a failed query
 /// throws with the Win32 error code.
 /// </summary>
 private static string ProcessPath(Process process){var builder=new StringBuilder(32768);var capacity=builder.Capacity;if(!QueryFullProcessImageName(process.Handle,0,builder,ref capacity))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());return builder.ToString();}
 /// <summary>
 /// Maps a package file name to its destination: names ending in .config map to the target's config
 /// file, every other allowed name maps to the target executable itself, and names outside
 /// AllowedFiles throw.
 /// </summary>
 public static string TargetPath(string target,string packageName)
 {
  if(!UpdateProtocol.AllowedFiles.Contains(packageName))throw new InvalidDataException("更新文件名无效");
  return packageName.EndsWith(".config",StringComparison.Ordinal)?target+".config":target;
 }
 public static void ReplaceFiles(string target,string extracted,string backup,UpdateManifest manifest,Action<int>?afterReplace=null)
 {
  Directory.CreateDirectory(backup);
  // Copy with overwrite false throws if a backup file already exists, so an earlier backup is
  // never replaced by files that may already be new. Every allowed file that exists is backed up,
  // listed or not, since Restore deletes an allowed file that has no backup.
  foreach(var name in UpdateProtocol.AllowedFiles){var path=TargetPath(target,name);if(File.Exists(path))File.Copy(path,Path.Combine(backup,name),false);}
  // backup-complete is written only after every copy succeeded; Restore does nothing without it,
  // so a partial backup is never applied.
  UpdateProtocol.WriteAtomic(Path.Combine(backup,"backup-complete"),"ok");int replaced=0;
  try
  {
   // Each file goes to a .update-new sibling and is checked for size and SHA-256 before it
   // replaces the live file, so a bad copy never overwrites the target; afterReplace receives the
   // running count 1, 2, and so on.
   foreach(var file in manifest.Files){var path=TargetPath(target,file.Name);var temp=path+".update-new";File.Copy(Path.Combine(extracted,file.Name),temp,true);UpdateProtocol.VerifyFile(temp,file.Size,file.Sha256);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);afterReplace?.Invoke(++replaced);}
  }catch{Restore(target,backup);throw;}
 }
 /// <summary>
 /// Puts every backed-up allowed file back through a temporary copy, and deletes allowed files that
 /// have no backup, since they did not exist before the update.
 /// </summary>
 public static void Restore(string target,string backup)
 {
  if(!File.Exists(Path.Combine(backup,"backup-complete")))return;
  foreach(var name in UpdateProtocol.AllowedFiles)
  {
   var path=TargetPath(target,name);var saved=Path.Combine(backup,name);
   if(File.Exists(saved)){var temp=path+".update-restore";File.Copy(saved,temp,true);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);} else if(File.Exists(path)) File.Delete(path);
  }
 }
 /// <summary>
 /// Starts the client with its own folder as the working directory.
 /// </summary>
 private static Process Start(string target,string arguments)=>Process.Start(new ProcessStartInfo(target,arguments){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(target)!});
 public static int Run(string id,bool recovery=false)
 {
  var stage=UpdateProtocol.StagePath(id);var log=Path.Combine(stage,"install.log");
  // This is the same mutex RecoverInterruptedUpdate probes; exit code 2 means another runner holds
  // it, and an abandoned mutex is taken over.
  using var mutex=new Mutex(false,"Local\\WeComManager.UpdateInstaller");bool owned;try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}if(!owned)return 2;
  // replaced becomes true just before files change; only from then does the failure path restore,
  // block the version and restart the old client.
  string? target =null;var backup=Path.Combine(stage,"backup");var replaced=false;
  try{
   var ticketPath=Path.Combine(stage,"ticket.json");var ticket=JsonConvert.DeserializeObject<UpdateTicket>(File.ReadAllText(ticketPath,Encoding.UTF8))!;target=Path.GetFullPath(ticket.Target);
   // Rejects a target that is relative, missing, contains a quote, is not an .exe, or lies under
   // the update root.
   if(!Path.IsPathRooted(ticket.Target)||!File.Exists(target)||target.IndexOf('"')>=0||!string.Equals(Path.GetExtension(target),".exe",StringComparison.OrdinalIgnoreCase)||target.StartsWith(UpdateProtocol.Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("安装目标无效");
   // If the parent no longer exists, GetProcessById throws ArgumentException and process stays
   // null, which is accepted. A pid that now belongs to a different program, detected by start
   // time or image path, aborts the run.
   Process? process=null;try{process=Process.GetProcessById(ticket.ParentPid);if(process.StartTime.ToUniversalTime().Ticks!=ticket.ParentStarted||!string.Equals(ProcessPath(process),target,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("原客户端进程已变化");}catch(ArgumentException){}catch{process?.Dispose();throw;}
   using(process){
   // Recovery tickets carry no hash and skip this check.
   if(!recovery&&UpdateProtocol.HashFile(target)!=ticket.OriginalHash)throw new InvalidDataException("安装目标已变化");
   var manifest=UpdateProtocol.Verify(File.ReadAllText(Path.Combine(stage,"manifest.json")),UpdateProtocol.PublicKey);
   // A fresh folder per run keeps extracted files apart from any earlier attempt.
   var extracted=Path.Combine(stage,"verified-"+Guid.NewGuid().ToString("N"));
   if(!recovery)
   {
    // The downgrade guard reads the version from the target file on disk, not from the runner's
    // own assembly.
    var current=System.Reflection.AssemblyName.GetAssemblyName(target!).Version!;
    if(new Version(manifest.Version)<=current)throw new InvalidDataException("禁止降级或重复安装");
    UpdateProtocol.Extract(Path.Combine(stage,"package.zip"),extracted,manifest);
   }
   UpdateProtocol.WriteAtomic(Path.Combine(stage,"runner-ready"),"ok");
   // Waits up to 150 × 200 ms, about 30 seconds, for the app's approval; recovery runs go ahead
   // without it.
   if(!recovery){for(int i=0;i<150&&!File.Exists(Path.Combine(stage,"install-approved"));i++)Thread.Sleep(200);if(!File.Exists(Path.Combine(stage,"install-approved")))throw new IOException("客户端未授权本轮替换");}
   // A live parent gets up to 60 seconds to exit so its files can be replaced.
   if(process!=null&&!process.WaitForExit(60000))throw new TimeoutException("客户端未退出，本次不替换");
   File.AppendAllText(log,DateTime.UtcNow.ToString("O")+" parent exited\n");
   // Recovery restores from the backup left by the interrupted run, clears the pending record and
   // relaunches the old client.
   if(recovery){Restore(target,backup);File.Delete(Path.Combine(UpdateProtocol.Root,"pending.json"));Start(target,"");return 0;}
   // Written before any file changes, so if this runner dies mid-replace, the next launch of the
   // client finds the record and starts recovery.
   UpdateProtocol.WriteAtomic(Path.Combine(UpdateProtocol.Root,"pending.json"),JsonConvert.SerializeObject(new{id,target}));
   replaced=true;
   // On its own failure, ReplaceFiles restores and rethrows; the catch below then restores again
   // from the same backup.
   ReplaceFiles(target,extracted,backup,manifest);
   using(var child=Start(target,"--update-complete "+id))
   {
    var confirmation=Stopwatch.StartNew();
    File.AppendAllText(log,DateTime.UtcNow.ToString("O")+" child started pid="+child.Id+" version="+manifest.Version+"\n");
    bool ready=false;
    // Gives the new client up to 120 × 500 ms, about one minute, to write app-ready; an early exit
    // stops the wait.
    for(int i=0;i<120;i++){if(child.HasExited)break;if(File.Exists(Path.Combine(stage,"app-ready"))){ready=true;break;}Thread.Sleep(500);}
    // An unconfirmed child is asked to close, killed after 10 seconds if still running, then
    // waited on, so its files are released before the old ones are restored.
    if(!ready){File.AppendAllText(log,DateTime.UtcNow.ToString("O")+" startup unconfirmed elapsed_ms="+confirmation.ElapsedMilliseconds+(child.HasExited?" exit_code="+child.ExitCode:" child still running")+"\n");if(!child.HasExited){child.CloseMainWindow();if(!child.WaitForExit(10000))child.Kill();child.WaitForExit(10000);}throw new IOException("新版启动未确认，恢复旧版本");}
    File.AppendAllText(log,DateTime.UtcNow.ToString("O")+" startup confirmed elapsed_ms="+confirmation.ElapsedMilliseconds+"\n");
   }
   // success records the installed version, and pending.json is removed afterwards so a later
   // launch finds nothing to recover.
   UpdateProtocol.WriteAtomic(Path.Combine(stage,"success"),manifest.Version);
   File.Delete(Path.Combine(UpdateProtocol.Root,"pending.json"));
   File.AppendAllText(log,DateTime.UtcNow.ToString("O")+" update complete\n");return 0;
   }
  }
  catch(Exception ex){File.AppendAllText(log,DateTime.UtcNow.ToString("O")+" "+ex.GetType().Name+": "+ex.Message+"\n");if(replaced&&target!=null){Restore(target,backup);File.Delete(Path.Combine(UpdateProtocol.Root,"pending.json"));UpdateProtocol.WriteAtomic(Path.Combine(UpdateProtocol.Root,"blocked-version.json"),File.ReadAllText(Path.Combine(stage,"manifest.json")));Start(target,"");}UpdateProtocol.WriteAtomic(Path.Combine(stage,"failed"),ex.Message);return 1;}
  finally{mutex.ReleaseMutex();}
 }
}
/// <summary>
/// One packaged file: its name, which must be in AllowedFiles, and the size and SHA-256 it must
/// match before replacing the live copy.
/// </summary>
public sealed class UpdateFile{public string Name{get;set;}="";public string Sha256{get;set;}="";public long Size{get;set;}}
/// <summary>
/// Signed release description. Version is compared as System.Version and must be four-part to pass
/// ConfirmStartup, Size caps the package download, and Files lists what ReplaceFiles installs.
/// </summary>
public sealed class UpdateManifest{public int Schema{get;set;}public string Version{get;set;}="";public string PublishedUtc{get;set;}="";public string Url{get;set;}="";public string Sha256{get;set;}="";public long Size{get;set;}public string Notes{get;set;}="";public UpdateFile[]Files{get;set;}=Array.Empty<UpdateFile>();}
