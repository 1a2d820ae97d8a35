/*
 * Guards a privileged tunnel service and its named-pipe channel. Security checks that install and
 * data paths are owned and writable only by trusted identities, and writes data files atomically
 * with a locked-down ACL. Transport serves one JSON line per connection, but only to the enrolled
 * user's SID, and its client checks that the pipe belongs to the running service. WindowsBackend
 * runs the tunnel tools and a PowerShell policy helper through these checks, and keeps state
 * encrypted with DPAPI. Nearly every file access or process launch first passes Protected or
 * NoReparse on the path involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
namespace FendaLor{
 public static class Security{
  /// <summary>
  /// The health pipe is a separate endpoint; a Transport built with healthOnly accepts only
  /// getHealth there.
  /// </summary>
  public const string ServiceName="ZendaZa",PipeName="ZendaZa.v1",HealthPipeName="ZendaZa.v1.Health";
  public static string InstallDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"FENDALOR Service");
  public static string DataDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"FENDALOR","Service");
  /// <summary>
  /// Trusted means LocalSystem, the built-in Administrators group, or the one listed service SID;
  /// every ownership and write-access check uses this set.
  /// </summary>
  public static bool TrustedSid(string sid)=>sid=="S-1-5-18"||sid=="S-1-5-32-544"||sid=="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
  /// <summary>
  /// Walks from the full path up through each parent to the root and throws on the first existing
  /// entry that is a reparse point. For C:\a\b it checks C:\a\b, then C:\a, then C:\.
  /// </summary>
  public static void NoReparse(string path){for(string p=Path.GetFullPath(path);!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p))if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)==FileAttributes.ReparsePoint)throw new Fault("UNSAFE_INSTALLATION","Protected paths must not contain links or reparse points.");}
  /// <summary>
  /// Reparse points are rejected before the ACL is read, so the owner and rules checked belong to
  /// the real object. The owner must be trusted.
  /// </summary>
  public static void Protected(string path,bool directory){NoReparse(path);var acl=directory?(FileSystemSecurity)Directory.GetAccessControl(path):File.GetAccessControl(path);string owner=((SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier))).Value;if(!TrustedSid(owner))throw new Fault("UNSAFE_INSTALLATION","A protected path has an untrusted owner.");
   FileSystemRights write=FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;
   // Inherit-only CREATOR OWNER entries are skipped because they grant nothing on this object
   // itself. Both explicit and inherited rules are examined.
   foreach(FileSystemAccessRule r in acl.GetAccessRules(true,true,typeof(SecurityIdentifier))){if((r.PropagationFlags&PropagationFlags.InheritOnly)!=0&&((SecurityIdentifier)r.IdentityReference).Value=="S-1-3-0")continue;bool writable=(r.FileSystemRights&write)!=0||(r.FileSystemRights&unchecked((FileSystemRights)0x50000000))!=0;// GenericWrite/GenericAll
    // Only Allow rules are judged, so Deny rules never cause a failure. One write-capable Allow
    // for an untrusted SID rejects the path.
    if(r.AccessControlType==AccessControlType.Allow&&writable&&!TrustedSid(((SecurityIdentifier)r.IdentityReference).Value))throw new Fault("UNSAFE_INSTALLATION","A protected path is writable by an untrusted identity.");}}
  /// <summary>
  /// Replaces the whole ACL. Inheritance is cut off and no inherited rules are kept, leaving
  /// LocalSystem as owner with full control for LocalSystem and Administrators.
  /// </summary>
  public static void ProtectFile(string path){var acl=new FileSecurity();acl.SetOwner(new SecurityIdentifier("S-1-5-18"));acl.SetAccessRuleProtection(true,false);foreach(string sid in new[]{"S-1-5-18","S-1-5-32-544"})acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),FileSystemRights.FullControl,AccessControlType.Allow));File.SetAccessControl(path,acl);}
  /// <summary>
  /// Writes to path + ".new", locks that file down, then swaps it in with File.Replace, or
  /// File.Move if no target exists. The data directory, the target and any stale temp file must all
  /// pass the checks before anything is written.
  /// </summary>
  public static void AtomicWrite(string path,byte[] bytes){Protected(DataDirectory,true);NoReparse(path);if(File.Exists(path))Protected(path,false);string temp=path+".new";NoReparse(temp);if(File.Exists(temp))Protected(temp,false);File.WriteAllBytes(temp,bytes);ProtectFile(temp);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
  /// <summary>
  /// Verifies the install tree, the data directory and its parent, then reads enrollment.json. The
  /// version must be the integer 1 and clientSid must parse as a SID that passes IsUserSid. Returns
  /// the SID in canonical string form.
  /// </summary>
  public static string Enrollment(){Protected(InstallDirectory,true);Protected(Path.Combine(InstallDirectory,"ZendaZa.exe"),false);Protected(Path.Combine(InstallDirectory,"NetworkPolicy.ps1"),false);Protected(Path.Combine(InstallDirectory,"ZendaZa.exe.config"),false);Protected(Path.GetDirectoryName(DataDirectory),true);Protected(DataDirectory,true);string p=Path.Combine(DataDirectory,"enrollment.json");Protected(p,false);var o=Protocol.Object(Protocol.Json().DeserializeObject(File.ReadAllText(p)),new[]{"version","clientSid"});if(!(o["version"] is int)||(int)o["version"]!=1)throw new InvalidDataException("Enrollment version.");var sid=new SecurityIdentifier((string)o["clientSid"]);if(!IsUserSid(sid.Value))throw new InvalidDataException("Enrollment must identify a user.");return sid.Value;}
  /// <summary>
  /// Requires one of two prefixes followed by exactly four numeric parts. "S-1-5-21-1-2-3-1001"
  /// passes, "S-1-5-21-1-2-3" and "S-1-5-18" do not.
  /// </summary>
  public static bool IsUserSid(string sid)=>Regex.IsMatch(sid,"^S-1-5-21-\\d+-\\d+-\\d+-\\d+$")||Regex.IsMatch(sid,"^S-1-12-1-\\d+-\\d+-\\d+-\\d+$");
 }
 /// <summary>
 /// Serves the named pipe on a background thread, one client at a time, for the enrolled SID.
 /// </summary>
 public sealed class Transport:IDisposable{
  string sid;Engine engine;System.IO.Pipes.NamedPipeServerStream pipe;bool healthOnly;
  public string LastTransportError{get;private set;}
  /// <summary>
  /// Moves through waiting, reading, executing, writing and done within each connection.
  /// </summary>
  public string Stage{get;private set;}
  /// <summary>
  /// Wraps a pipe handle created by Native.CreatePipe for the given name and SID. It starts
  /// unconnected.
  /// </summary>
  public Transport(string sid,Engine engine,string name,bool healthOnly=false){this.sid=sid;this.engine=engine;this.healthOnly=healthOnly;pipe=new System.IO.Pipes.NamedPipeServerStream(System.IO.Pipes.PipeDirection.InOut,true,false,Native.CreatePipe(name,sid));}
  public void Start(){thread=new System.Threading.Thread(Run){IsBackground=true};thread.Start();}
  /// <summary>
  /// A 5-second timer disconnects the pipe if reading the line or finding the caller's identity
  /// stalls. The caller's identity is read while impersonating them and must be at least
  /// Identification level. An UNAUTHORIZED fault skips to the outer catch, so no reply is written
  /// and only LastTransportError records it. Once a line is accepted, a Fault becomes an error
  /// reply carrying the request id if it was parsed; any other exception becomes a generic
  /// SERVICE_ERROR. The finally always disconnects so the next client can connect.
  /// </summary>
  void Run(){while(!stopping){try{Stage="waiting";pipe.WaitForConnection();Stage="reading";var deadline=new System.Threading.Timer(_=>{try{pipe.Disconnect();}catch{}},null,5000,System.Threading.Timeout.Infinite);string line;try{line=Protocol.ReadLine(pipe);string identity=null;pipe.RunAsClient(()=>{using(var current=System.Security.Principal.WindowsIdentity.GetCurrent(true))if(current!=null&&current.User!=null&&current.ImpersonationLevel>=System.Security.Principal.TokenImpersonationLevel.Identification)identity=current.User.Value;});if(!string.Equals(identity,sid,StringComparison.Ordinal))throw new Fault("UNAUTHORIZED","This user is not enrolled.");}finally{deadline.Dispose();}Stage="executing";string id=null,response;try{Request req=Protocol.Parse(line);id=req.Id;if(healthOnly&&req.Command!="getHealth")throw new Fault("INVALID_REQUEST","This endpoint is read-only.");response=Protocol.Reply(id,engine.Execute(req),null);}catch(Fault fault){response=Protocol.Reply(id,null,fault);}catch{response=Protocol.Reply(id,null,new Fault("SERVICE_ERROR","The privileged operation failed. Check health."));}Stage="writing";var writeDeadline=new System.Threading.Timer(_=>{try{pipe.Disconnect();}catch{}},null,5000,System.Threading.Timeout.Infinite);try{Protocol.WriteLine(pipe,response);pipe.WaitForPipeDrain();}finally{writeDeadline.Dispose();}Stage="done";}catch(Exception e){LastTransportError=e is Fault?((Fault)e).Code:e.GetType().Name;}finally{try{if(pipe.IsConnected)pipe.Disconnect();}catch{}}}}
  volatile bool stopping;System.Threading.Thread thread;
  /// <summary>
  /// Disposing the pipe breaks a blocked WaitForConnection. The loop then sees stopping, and the
  /// join waits at most 2 seconds.
  /// </summary>
  public void Dispose(){stopping=true;pipe.Dispose();if(thread!=null)thread.Join(2000);}
  /// <summary>
  /// Parses the request before connecting, so malformed input fails locally. getHealth uses the
  /// health pipe with a 5-second open timeout; everything else uses the main pipe with 30 seconds.
  /// A 240-second timer disposes the stream to unblock a stuck read. The reply's id must match the
  /// request's id, ignoring case.
  /// </summary>
  public static string Client(string request){Request parsed=Protocol.Parse(request);bool health=parsed.Command=="getHealth";using(var client=new System.IO.Pipes.NamedPipeClientStream(System.IO.Pipes.PipeDirection.InOut,true,true,Native.OpenPipe(health?Security.HealthPipeName:Security.PipeName,health?5000:30000))){AuthenticateServer(client);Security.Protected(Security.InstallDirectory,true);Security.Protected(Path.Combine(Security.InstallDirectory,"ZendaZa.exe"),false);using(new System.Threading.Timer(_=>client.Dispose(),null,240000,System.Threading.Timeout.Infinite)){Protocol.WriteLine(client,request);var response=Protocol.ReadLine(client);if(!(Protocol.Json().DeserializeObject(response) is Dictionary<string,object> data)||!data.ContainsKey("id")||!String.Equals((string)data["id"],parsed.Id,StringComparison.OrdinalIgnoreCase))throw new Fault("INVALID_RESPONSE","The service response identifier did not match.");return response;}}}
  /// <summary>
  /// The pipe's server process id must equal the process id of the service, which must report state
  /// 4 (running). A nonzero id is also required.
  /// </summary>
  public static void AuthenticateServer(System.IO.Pipes.NamedPipeClientStream client){uint process;if(!Native.GetNamedPipeServerProcessId(client.SafePipeHandle,out process))throw new Fault("UNTRUSTED_SERVER","Cannot authenticate the service pipe.");Native.ServiceStatus status;try{status=Native.QueryService(Security.ServiceName);}catch{throw new Fault("UNTRUSTED_SERVER","The installed running service could not be authenticated.");}if(status.State!=4||status.ProcessId==0||status.ProcessId!=process)throw new Fault("UNTRUSTED_SERVER","The pipe is not owned by the installed running service.");}
 }
 /// <summary>
 /// Returns at once if no tunnel exists. Uninstall failures are swallowed, then the tunnel is
 /// polled 10 times at 200 ms (about 2 s). If it is still there, stopDelete runs and it is polled
 /// 25 more times (about 5 s) before an IOException.
 /// </summary>
 public static class TunnelRemoval{public static void Remove(Func<TunnelHealth> query,Action uninstall,Action stopDelete,Action<int> sleep){if(!query().Exists)return;try{uninstall();}catch{}for(int i=0;i<10;i++){if(!query().Exists)return;sleep(200);}stopDelete();for(int i=0;i<25;i++){if(!query().Exists)return;sleep(200);}throw new IOException("Tunnel removal is not complete.");}}
 /// <summary>
 /// Drives the tunnel through wireguard.exe, wg.exe and the NetworkPolicy.ps1 helper, using files
 /// in the data directory.
 /// </summary>
 public sealed class WindowsBackend:IBackend{
  const string Tunnel="fendalor";string wireguard=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"WireGuard","wireguard.exe");string wg=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"WireGuard","wg.exe");string config=Path.Combine(Security.DataDirectory,Tunnel+".conf");
  string state=Path.Combine(Security.DataDirectory,"state.dpapi");
  /// <summary>
  /// The executable must pass Protected before it starts. Stdout and stderr are read on separate
  /// tasks so a full pipe buffer cannot stall the child. Stdin is closed after the optional input
  /// so the child sees end of input. On timeout the process is killed. A nonzero exit code throws;
  /// otherwise stdout is returned.
  /// </summary>
  public static string Run(string exe,string args,string input,int milliseconds){Security.Protected(exe,false);using(var job=new ProcessJob()){var p=new System.Diagnostics.Process{StartInfo=new System.Diagnostics.ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Security.InstallDirectory}};try{if(!p.Start())throw new IOException("Process did not start.");job.Attach(p);var output=Task.Factory.StartNew(()=>p.StandardOutput.ReadToEnd());var error=Task.Factory.StartNew(()=>p.StandardError.ReadToEnd());if(input!=null)p.StandardInput.WriteLine(input);p.StandardInput.Close();if(!p.WaitForExit(milliseconds)){try{p.Kill();}catch{}throw new System.TimeoutException("Backend deadline.");}if(!Task.WaitAll(new Task[]{output,error},5000))throw new System.TimeoutException("Backend output deadline.");if(p.ExitCode!=0)throw new IOException("Backend operation failed.");return output.Result;}finally{p.Dispose();}}}
  void BackendFiles(){Security.Protected(Path.GetDirectoryName(wireguard),true);Security.Protected(wireguard,false);Security.Protected(wg,false);}
  /// <summary>
  /// Install succeeds only once Health reports the tunnel service running, polled every 200 ms for
  /// up to 10 seconds after the install command.
  /// </summary>
  public void Install(Profile p){BackendFiles();Security.AtomicWrite(config,Protocol.Utf8.GetBytes(Protocol.Config(p)));Run(wireguard,"/installtunnelservice \""+config+"\"",null,30000);var until=DateTime.UtcNow.AddSeconds(10);while(DateTime.UtcNow<until){if(Health(null).Running)return;System.Threading.Thread.Sleep(200);}throw new System.TimeoutException("Tunnel did not start.");} 
  /// <summary>
  /// The uninstall delegate rechecks the tool files each time it runs. After removal, both the
  /// config and config + ".dpapi" are deleted only if they pass the checks.
  /// </summary>
  public void Remove(){TunnelRemoval.Remove(()=>Health(null),delegate(){BackendFiles();Run(wireguard,"/uninstalltunnelservice "+Tunnel,null,15000);},Native.StopDeleteTunnel,System.Threading.Thread.Sleep);foreach(string file in new[]{config,config+".dpapi"}){Security.NoReparse(file);if(File.Exists(file)){Security.Protected(file,false);File.Delete(file);}}}
  /// <summary>
  /// The profile and protection go to the helper as JSON on stdin, not as arguments. Clear passes
  /// nulls, which yields no endpoint, port 0, empty DNS and both switches false. An existing
  /// policy-plan.json must pass Protected before the helper runs.
  /// </summary>
  void Policy(string operation,Profile p,Protection protection){string helper=Path.Combine(Security.InstallDirectory,"NetworkPolicy.ps1");Security.Protected(helper,false);string plan=Path.Combine(Security.DataDirectory,"policy-plan.json");Security.NoReparse(plan);if(File.Exists(plan))Security.Protected(plan,false);string powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe");string input=Protocol.Json().Serialize(new{endpoint=p==null?null:p.EndpointAddress,endpointPort=p==null?0:p.EndpointPort,dns=p==null?new string[]{}:p.Dns,killSwitch=protection!=null&&protection.KillSwitch,allowLocalNetwork=protection!=null&&protection.AllowLocalNetwork});Run(powershell,"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+helper+"\" -Operation "+operation,input,60000);}public void Apply(Profile p,Protection protection)=>Policy("Apply",p,protection);public void Clear()=>Policy("Clear",null,null);
  /// <summary>
  /// The plaintext JSON bytes are cleared in finally whether or not encryption or the write fails.
  /// LocalMachine scope lets any account on this machine decrypt the file.
  /// </summary>
  public void Save(Profile p,Protection policy,bool pending){var bytes=Protocol.Utf8.GetBytes(Protocol.Json().Serialize(new{config=p==null?null:new{privateKey=p.PrivateKey,publicKey=p.PublicKey,address=p.Address,dns=p.Dns,endpointAddress=p.EndpointAddress,endpointPort=p.EndpointPort},protection=policy==null?null:new{killSwitch=policy.KillSwitch,allowLocalNetwork=policy.AllowLocalNetwork},disconnectPending=pending}));try{Security.AtomicWrite(state,ProtectedData.Protect(bytes,null,DataProtectionScope.LocalMachine));}finally{Array.Clear(bytes,0,bytes.Length);}}
  /// <summary>
  /// With no state file, an existing tunnel is treated as unmanaged and is an error; otherwise the
  /// engine recovers with nothing. A saved config is rebuilt into a connect request with a fresh
  /// id, so Protocol.Parse validates it the same way as a client request.
  /// </summary>
  public void Load(Engine engine){if(!File.Exists(state)){if(Health(null).Exists)throw new IOException("Unmanaged tunnel exists; migration cleanup required.");engine.Recover(null,null,false);return;}Security.Protected(state,false);byte[] decrypted=ProtectedData.Unprotect(File.ReadAllBytes(state),null,DataProtectionScope.LocalMachine);try{var o=Protocol.Object(Protocol.Json().DeserializeObject(Protocol.Utf8.GetString(decrypted)),new[]{"config","protection","disconnectPending"});if(!(o["disconnectPending"] is bool))throw new InvalidDataException();if(o["config"]==null){engine.Recover(null,null,(bool)o["disconnectPending"]);return;}string json=Protocol.Json().Serialize(new{version=1,id=Guid.NewGuid().ToString("D"),command="connect",config=o["config"],protection=o["protection"]});var request=Protocol.Parse(json);engine.Recover(request.Config,request.Protection,(bool)o["disconnectPending"]);}finally{Array.Clear(decrypted,0,decrypted.Length);}}
  // The peer match prevents another endpoint's key from making this tunnel healthy.
  public static TunnelHealth ParseHealth(string output,string expectedPeer,DateTime now){var health=new TunnelHealth{Exists=true,Running=true};string[] lines=output.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);if(lines.Length!=2)return health;string[] fields=lines[1].Split('\t');long handshake;ulong rx,tx;if(fields.Length!=8||fields[0]!=expectedPeer||!long.TryParse(fields[4],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out handshake)||!ulong.TryParse(fields[5],out rx)||!ulong.TryParse(fields[6],out tx))return health;health.LatestHandshakeUnix=handshake;health.RxBytes=rx;health.TxBytes=tx;long current=(long)(now.ToUniversalTime()-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;health.HandshakeFresh=handshake>0&&current>=handshake&&current-handshake<=180;return health;}
  /// <summary>
  /// Error 1060 (service does not exist) returns an empty health record. With a running tunnel and
  /// a profile, ParseHealth expects exactly two dump lines, the second with eight tab fields and
  /// the profile's public key first. The handshake is fresh within 180 s: now 1000 with handshake
  /// 850 gives 150, which is fresh, and a handshake of 0 never is. Any later failure returns the
  /// fields gathered so far, leaving RouteReady false.
  /// </summary>
  public TunnelHealth Health(Profile p){Native.ServiceStatus st;try{st=Native.QueryService("WireGuardTunnel$"+Tunnel);}catch(System.ComponentModel.Win32Exception exception){if(exception.NativeErrorCode==1060)return new TunnelHealth();throw;}var h=new TunnelHealth{Exists=true,Running=st.State==4};if(!h.Running||p==null)return h;string helper=null,powershell=null;try{BackendFiles();h=ParseHealth(Run(wg,"show "+Tunnel+" dump",null,5000),p.PublicKey,DateTime.UtcNow);helper=Path.Combine(Security.InstallDirectory,"NetworkPolicy.ps1");Security.Protected(helper,false);powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe");var route=(Dictionary<string,object>)Protocol.Json().DeserializeObject(Run(powershell,"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+helper+"\" -Operation Health",Protocol.Json().Serialize(new{dns=p.Dns}),5000));h.RouteReady=route.ContainsKey("routeReady")&&route["routeReady"] is bool&&(bool)route["routeReady"];return h;}catch{return h;}}
 }
 /// <summary>
 /// Contract the engine uses for tunnel install, removal, network policy, health and persisted
 /// state; WindowsBackend implements it.
 /// </summary>
 public interface IBackend{void Install(Profile profile);void Remove();void Apply(Profile profile,Protection protection);void Clear();TunnelHealth Health(Profile profile);void Save(Profile profile,Protection protection,bool disconnectPending);}
}
