/*
 * Keeps the desktop client current. After Start, a background loop waits 20 seconds, then roughly
 * every 30 minutes fetches a signed manifest and stages a newer package in a fresh stage folder.
 * Once the native side agrees, it launches a copy of this executable as the runner and shuts the
 * app down. The app and the runner coordinate only through marker files in the stage folder
 * (runner-ready, install-approved, app-ready, failed) and a ticket describing the parent process.
 * Status, Automatic, LastCheckedUtc and stagedId are shared by the loop, manual checks and the UI,
 * which learns of changes through Changed. RecoverInterruptedUpdate and ConfirmStartup handle the
 * launches that follow an interrupted install and a finished one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Robot.Utils;
using System.Windows;
using WeComConsoleServer.Core;
namespace WeComSever.Updates;
public static class DesktopUpdates
{
 /// <summary>
 /// Cancelled by Stop, which ends the background loop, aborts downloads and delays in progress, and
 /// makes TryInstallAsync return without starting.
 /// </summary>
 private static readonly CancellationTokenSource stop=new();
 /// <summary>
 /// Admits one check at a time; a check that finds it taken returns at once instead of queuing.
 /// </summary>
 private static readonly SemaphoreSlim check=new(1,1);
 public static string Status{get;private set;}="等待检查更新";
 public static bool Automatic{get;private set;}=true;
 public static DateTime? LastCheckedUtc{get;private set;}
 public static event Action?Changed;
 /// <summary>
 /// Id of the stage folder holding an extracted package newer than the running version; null means
 /// nothing is staged, and installation is attempted only when it is set.
 /// </summary>
 private static string? stagedId;
 /// <summary>
 /// True while an install is being handed to the runner; checks return early while it is set, and
 /// only a failed hand-off clears it.
 /// </summary>
 private static bool installing;
 /// <summary>
 /// Flipped atomically from 0 to 1 so the body of Start runs once.
 /// </summary>
 private static int started;
 /// <summary>
 /// Returns false, so startup continues, when there is no pending.json, when it names another
 /// executable, or when this is the confirmation launch for that same id. Otherwise a copy of this
 /// executable is started with --recover-update to restore the backup, and it returns true, as it
 /// also does when another runner holds the mutex or recovery fails.
 /// </summary>
 public static bool RecoverInterruptedUpdate(string[] args)
 {
  var pending=Path.Combine(UpdateProtocol.Root,"pending.json");if(!File.Exists(pending))return false;
  try{var record=JObject.Parse(File.ReadAllText(pending));var id=(string?)record["id"];var target=System.Reflection.Assembly.GetExecutingAssembly().Location;
   if(!string.Equals((string?)record["target"],target,StringComparison.OrdinalIgnoreCase))return false;
   if(args.Length==2&&args[0]=="--update-complete"&&args[1]==id)return false;
   // Probes the installer mutex without waiting; if a runner holds it, recovery is left to that
   // runner. Ownership is released at once so the recovery runner can take it, and an abandoned
   // mutex counts as owned.
   using(var mutex=new Mutex(false,"Local\\WeComManager.UpdateInstaller")){bool owned;try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}if(!owned)return true;mutex.ReleaseMutex();}
   // The runner has to be a copy because the target file itself is what gets restored; the .config
   // is copied alongside so the copy reads the same application configuration.
   var dir=UpdateProtocol.StagePath(id!);var runner=Path.Combine(dir,"recovery-runner.exe");File.Copy(target,runner,true);if(File.Exists(target+".config"))File.Copy(target+".config",runner+".config",true);
   // The recovery ticket has no OriginalHash; the runner skips the hash check in recovery mode.
   using(var parent=Process.GetCurrentProcess()){UpdateProtocol.WriteAtomic(Path.Combine(dir,"ticket.json"),JsonConvert.SerializeObject(new UpdateTicket{Target=target,ParentPid=parent.Id,ParentStarted=parent.StartTime.ToUniversalTime().Ticks}));}
   var info=new ProcessStartInfo(runner,"--recover-update "+id){UseShellExecute=false,WorkingDirectory=dir};Process.Start(info)?.Dispose();return true;
  }catch(Exception ex){MessageBox.Show("上次更新中断，自动恢复失败："+ex.Message+"\n请从官网重新下载客户端，原配置已保留。","客户端更新");return true;}
 }
 /// <summary>
 /// Changed is raised through the dispatcher so handlers run on the UI thread even when the status
 /// comes from the background loop; with no Application it is not raised.
 /// </summary>
 private static void SetStatus(string value){Status=value;Logger.Info("客户端更新："+value);Application.Current?.Dispatcher.BeginInvoke(new Action(()=>Changed?.Invoke()));}
 public static void Start()
 {
  // Only the first caller proceeds; if startup confirmation throws, the flag is reset so Start can
  // be tried again, and the error propagates.
  if(Interlocked.CompareExchange(ref started,1,0)!=0)return;
  try{ConfirmStartup();}catch{Interlocked.Exchange(ref started,0);throw;}
  // A missing or unreadable settings file leaves Automatic true, and a file without an automatic
  // value also yields true.
  try{var p=Path.Combine(UpdateProtocol.Root,"settings.json");if(File.Exists(p))Automatic=((bool?)JObject.Parse(File.ReadAllText(p))["automatic"])??true;}catch(Exception ex){Logger.Info("更新设置读取失败："+ex.GetType().Name);}
  Application.Current?.Dispatcher.BeginInvoke(new Action(()=>Changed?.Invoke()));
  // First check comes after 20 seconds. After each check come 30 one-minute ticks, and each tick
  // retries installing a staged update while automatic mode is on. Stop cancels whichever delay is
  // running, and the loop ends quietly.
  _=Task.Run(async()=>{try{await Task.Delay(TimeSpan.FromSeconds(20),stop.Token);while(!stop.IsCancellationRequested){if(Automatic)await CheckAsync(false);for(int i=0;i<30;i++){await Task.Delay(TimeSpan.FromMinutes(1),stop.Token);if(Automatic&&stagedId!=null)await TryInstallAsync();}}}catch(OperationCanceledException){}});
 }
 /// <summary>
 /// The setting is persisted first, so a failed write throws before the in-memory value changes;
 /// unlike SetStatus, Changed is raised on the calling thread.
 /// </summary>
 public static void SetAutomatic(bool enabled){UpdateProtocol.WriteAtomic(Path.Combine(UpdateProtocol.Root,"settings.json"),JsonConvert.SerializeObject(new{automatic=enabled}));Automatic=enabled;Changed?.Invoke();}
 public static void Stop(){stop.Cancel();}
 private static HttpClient CreateHttp()
 {
  // Redirects are not followed, so a feed or package URL that answers with a redirect fails
  // EnsureSuccessStatusCode instead of being fetched from elsewhere.
  var handler=new HttpClientHandler{AllowAutoRedirect=false};
  return new HttpClient(handler){Timeout=TimeSpan.FromMinutes(5)};
 }
 public static async Task CheckAsync(bool manual=false)
 {
  // A zero timeout means a second concurrent check, manual or not, returns immediately without
  // doing anything.
  if(!await check.WaitAsync(0))return;
  try{
   if(installing)return;SetStatus("正在检查更新");
   using(var http=CreateHttp()){
   // TLS 1.2 is added to the process-wide protocol set without removing the flags already there.
   System.Net.ServicePointManager.SecurityProtocol|=System.Net.SecurityProtocolType.Tls12;
   using(var response=await http.GetAsync(UpdateProtocol.Feed,HttpCompletionOption.ResponseHeadersRead,stop.Token)){response.EnsureSuccessStatusCode();
   // The declared length is checked first, then CopyLimited enforces the same 128 KiB cap on the
   // bytes actually read, since the header may be absent.
   if(response.Content.Headers.ContentLength>131072)throw new InvalidDataException("更新清单过大");
   string manifestJson;using(var source=await response.Content.ReadAsStreamAsync())using(var memory=new MemoryStream()){await CopyLimited(source,memory,131072,stop.Token);manifestJson=Encoding.UTF8.GetString(memory.ToArray());}
   // The manifest text is only used after Verify, given the public key, returns the parsed
   // manifest.
   var manifest=UpdateProtocol.Verify(manifestJson,UpdateProtocol.PublicKey);
   LastCheckedUtc=DateTime.UtcNow;
   if(new Version(manifest.Version)<=UpdateProtocol.CurrentVersion){stagedId=null;SetStatus("已是最新版本 "+UpdateProtocol.CurrentVersion);return;}
   // A version blocked after a failed start is skipped while the feed offers exactly that version
   // string; a newer release proceeds.
   var blocked=Path.Combine(UpdateProtocol.Root,"blocked-version.json");if(File.Exists(blocked)&&UpdateProtocol.Verify(File.ReadAllText(blocked),UpdateProtocol.PublicKey).Version==manifest.Version){SetStatus("此版本上次更新失败，已保留当前版本");return;}
   // A new stage is built when nothing is staged or the staged manifest names a different version;
   // otherwise the existing package is reused and only the install is retried.
   if(stagedId==null || UpdateProtocol.Verify(File.ReadAllText(Path.Combine(UpdateProtocol.StagePath(stagedId),"manifest.json")),UpdateProtocol.PublicKey).Version!=manifest.Version){
    // Each download gets a fresh GUID folder, so files from an earlier partial attempt are never
    // reused; the raw manifest text is stored for the runner to verify again.
    var id=Guid.NewGuid().ToString("N");var stage=UpdateProtocol.StagePath(id);Directory.CreateDirectory(stage);UpdateProtocol.WriteAtomic(Path.Combine(stage,"manifest.json"),manifestJson);
    SetStatus("正在下载 "+manifest.Version);using var download=await http.GetAsync(UpdateProtocol.ValidateUrl(manifest.Url),HttpCompletionOption.ResponseHeadersRead,stop.Token);download.EnsureSuccessStatusCode();
    // A declared length that differs from manifest.Size fails early; when no length is sent,
    // CopyLimited still stops at manifest.Size bytes.
    if(download.Content.Headers.ContentLength.HasValue&&download.Content.Headers.ContentLength!=manifest.Size)throw new InvalidDataException("更新包大小不符");
    using(var input=await download.Content.ReadAsStreamAsync())using(var output=new FileStream(Path.Combine(stage,"package.zip"),FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true))await CopyLimited(input,output,manifest.Size,stop.Token);
    // stagedId changes only after Extract succeeds, so a failed download or extraction leaves it
    // as it was.
    UpdateProtocol.Extract(Path.Combine(stage,"package.zip"),Path.Combine(stage,"checked"),manifest);stagedId=id;
   }
   SetStatus("版本 "+manifest.Version+" 已下载，等待空闲时更新");
   }
   }
   // The check semaphore is still held here, so no other check starts during the hand-off; a
   // manual check installs even when automatic updates are off.
   if(Automatic||manual)await TryInstallAsync();
  }
  catch(OperationCanceledException) when(stop.IsCancellationRequested){}
  catch(Exception ex){SetStatus("更新未完成，当前版本可继续使用");Logger.Info("客户端更新失败："+ex.GetType().Name+" "+ex.Message);}
  finally{check.Release();}
 }
 /// <summary>
 /// Bytes are counted before each chunk is written, so output never receives more than limit bytes.
 /// With limit 100000, reads of 81920 and 81920 bring the total to 163840 and throw before the
 /// second write. Input that ends short of limit is not an error here.
 /// </summary>
 public static async Task CopyLimited(Stream input,Stream output,long limit,CancellationToken token){var buffer=new byte[81920];long total=0;int n;while((n=await input.ReadAsync(buffer,0,buffer.Length,token))!=0){total+=n;if(total>limit)throw new InvalidDataException("下载内容超过限制");await output.WriteAsync(buffer,0,n,token);}}
 private static async Task TryInstallAsync()
 {
  // The flag is claimed under the lock before the wait below, so a manual check and the minute loop
  // never both install.
  lock(check){if(stagedId==null||installing||stop.IsCancellationRequested)return;installing=true;}
  // The native side must agree to stop before anything is changed; on refusal, the flag is released
  // and the install is retried on the next minute tick.
  if(!await NativeBridge.Instance.TryPrepareForUpdateAsync()){installing=false;return;}
  try{
   // Markers left from an earlier attempt on the same stage are deleted, so an old runner-ready
   // cannot trigger approval for the new runner.
   var stage=UpdateProtocol.StagePath(stagedId);foreach(var f in new[]{"runner-ready","install-approved","app-ready","failed"})File.Delete(Path.Combine(stage,f));
   // The runner, update-runner.exe, is a copy of this executable inside the stage folder, because
   // the original file is about to be replaced.
   var target=System.Reflection.Assembly.GetExecutingAssembly().Location;var runner=Path.Combine(stage,"update-runner.exe");File.Copy(target,runner,true);if(File.Exists(target+".config"))File.Copy(target+".config",runner+".config",true);
   // The ticket lets the runner confirm it is waiting for this exact process (pid plus UTC start
   // ticks) and that the target has not changed since (OriginalHash).
   using(var parent=Process.GetCurrentProcess())
   UpdateProtocol.WriteAtomic(Path.Combine(stage,"ticket.json"),JsonConvert.SerializeObject(new UpdateTicket{Target=target,ParentPid=parent.Id,ParentStarted=parent.StartTime.ToUniversalTime().Ticks,OriginalHash=UpdateProtocol.HashFile(target)}));
   var info=new ProcessStartInfo(runner,"--apply-update "+stagedId){UseShellExecute=false,WorkingDirectory=stage};
   using var process=Process.Start(info);
   // Polls up to 100 times at 200 ms, about 20 seconds, for runner-ready. Once it appears, the
   // swap is approved and the application shuts down so the runner's wait for this process can
   // end. A runner that exits ends the wait early.
   for(int i=0;i<100;i++){if(File.Exists(Path.Combine(stage,"runner-ready"))){UpdateProtocol.WriteAtomic(Path.Combine(stage,"install-approved"),"ok");SetStatus("正在更新客户端");await System.Windows.Application.Current.Dispatcher.InvokeAsync(()=>System.Windows.Application.Current.Shutdown());return;}if(process!=null&&process.HasExited)break;await Task.Delay(200,stop.Token);}
   // Reached when the runner exited or never signalled ready within the polling window.
   throw new IOException("更新程序未就绪，稍后重试");
  }
  catch(Exception ex){installing=false;NativeBridge.Instance.CancelPreparedUpdate();SetStatus("暂时无法安装更新，当前版本继续运行");Logger.Info("客户端安装更新失败："+ex.GetType().Name);}
 }
 /// <summary>
 /// Called from Start. On the confirmation launch the runner makes with --update-complete and the
 /// stage id, it writes app-ready only when the running version matches the staged manifest.
 /// Otherwise it throws, app-ready never appears, and the runner restores the old files.
 /// </summary>
 public static void ConfirmStartup()
 {
  // GetCommandLineArgs puts the executable path at index 0, so the flag and the id make three
  // entries.
  var args=Environment.GetCommandLineArgs();if(args.Length!=3||args[1]!="--update-complete")return;
  var dir=UpdateProtocol.StagePath(args[2]);var manifest=UpdateProtocol.Verify(File.ReadAllText(Path.Combine(dir,"manifest.json")),UpdateProtocol.PublicKey);
  if(manifest.Version!=UpdateProtocol.CurrentVersion.ToString(4))throw new InvalidDataException("启动版本与更新任务不符");
  UpdateProtocol.WriteAtomic(Path.Combine(dir,"app-ready"),"ok");Logger.Info("客户端更新启动已确认："+manifest.Version);
 }
}
/// <summary>
/// Carried from app to runner in ticket.json: the executable to update, the parent's pid and UTC
/// start ticks identifying that exact process, and the target's hash when the install began (absent
/// for recovery).
/// </summary>
public sealed class UpdateTicket{public string Target{get;set;}=null!;public int ParentPid{get;set;}public long ParentStarted{get;set;}public string? OriginalHash{get;set;}}
