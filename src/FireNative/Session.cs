/*
 * Runs a timed WireGuard session. Enroll creates a key pair and trades a server challenge for a
 * session record. It stores the state and the private key encrypted in a per-session vault,
 * schedules a cleanup run for expiry, writes the tunnel configuration and connects. SessionState
 * holds the server fields plus local flags, and it is validated again on every parse, serialize
 * and deserialize. Finish and CleanupExpired both disconnect, revoke the server token, restore RDP
 * and delete local files. Finish keeps the copied recovery executable, which StartSelfRemoval then
 * runs to delete the main executable and then itself.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.ServiceProcess;

namespace FireNative {
    /// <summary>
    /// Session record written to the vault; its fields are public so JavaScriptSerializer can
    /// round-trip them in Serialize and Deserialize.
    /// </summary>
    public sealed class SessionState {
        public string Id;
        public string RevokeToken;
        public string Address;
        public string Dns;
        public string PublicIp;
        public string Endpoint;
        public string ServerPublicKey;
        /// <summary>
        /// Unix seconds in UTC; Enroll, Connect and CleanupExpired each turn it into a DateTime by
        /// adding it to the 1970 epoch.
        /// </summary>
        public long ExpiresAt;
        /// <summary>
        /// True only when Enroll ran the WireGuard installer; CleanupLocal considers uninstalling
        /// only in that case.
        /// </summary>
        public bool InstalledByFire;
        public bool RdpChanged;
        public int RdpOriginalDeny;
        public bool RdpStartedService;

        /// <summary>
        /// A missing response key throws KeyNotFoundException before any validation, while a null
        /// value becomes an empty string through Convert.ToString.
        /// </summary>
        public static SessionState FromResponse(string id, Dictionary<string,object> response) {
            FireApi.ValidateId(id);
            var result=new SessionState {
                Id=id,
                RevokeToken=Convert.ToString(response["revokeToken"]),
                Address=Convert.ToString(response["address"]),
                Dns=Convert.ToString(response["dns"]),
                PublicIp=Convert.ToString(response["publicIp"]),
                Endpoint=Convert.ToString(response["endpoint"]),
                ServerPublicKey=Convert.ToString(response["serverPublicKey"]),
                ExpiresAt=Convert.ToInt64(response["expiresAt"])
            };
            result.Validate();
            return result;
        }

        public void Validate() {
            FireApi.ValidateId(Id);
            // The token must be exactly 43 URL-safe base64 characters, which is the length of 32
            // bytes encoded without padding.
            if(RevokeToken==null || !Regex.IsMatch(RevokeToken,"^[A-Za-z0-9_-]{43}$")) throw new ArgumentException("Invalid revocation token");
            if(ExpiresAt<=0) throw new ArgumentException("Invalid expiration");
            string testKey=Convert.ToBase64String(new byte[32]);
            // The built text is discarded; the call is made so that any exception
            // BuildConfiguration raises for these fields also fails validation.
            WireGuardTools.BuildConfiguration(testKey,Address,Dns,ServerPublicKey,PublicIp,Endpoint);
        }

        /// <summary>
        /// Validating first means an invalid record is never serialized into the vault.
        /// </summary>
        public string Serialize() {
            Validate();
            return new JavaScriptSerializer().Serialize(this);
        }

        /// <summary>
        /// A JSON null yields a null object, which is rejected here; a loaded record then passes
        /// the same Validate as a freshly enrolled one.
        /// </summary>
        public static SessionState Deserialize(string value) {
            SessionState state=new JavaScriptSerializer().Deserialize<SessionState>(value);
            if(state==null)throw new ArgumentException("Invalid session state");
            state.Validate();
            return state;
        }
    }

    /// <summary>
    /// Owns one live session: the API client used for revocation, the vault holding its files and
    /// the tunnel. The private constructor means instances come only from Enroll.
    /// </summary>
    public sealed class SessionController {
        readonly FireApi api;
        readonly SessionVault vault;
        readonly TunnelManager tunnel;
        public SessionState State { get; private set; }
        public bool Connected { get; private set; }

        SessionController(FireApi client, SessionVault sessionVault, TunnelManager manager, SessionState state) {
            api=client; vault=sessionVault; tunnel=manager; State=state;
        }

        /// <summary>
        /// Each session folder is Root plus the session id, under the machine-wide application data
        /// folder.
        /// </summary>
        public static string Root {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"FIRE"); }
        }

        public static SessionController Enroll(FireApi api, string id, bool allowInstall) {
            FireApi.ValidateId(id);
            var vault=new SessionVault(Root,id);
            bool installed=false;
            SessionState state=null;
            try {
                if(!WireGuardInstaller.IsInstalled()) {
                    if(!allowInstall) throw new OperationCanceledException("Установка WireGuard отменена");
                    // The flag is set before the install call, so the rollback still tries
                    // uninstalling if installation fails partway.
                    installed=true;
                    WireGuardInstaller.ExtractAndInstall(vault.DirectoryPath);
                }
                var tools=new WireGuardTools(WireGuardInstaller.Wg);
                string privateKey=tools.GeneratePrivateKey();
                string publicKey=tools.DerivePublicKey(privateKey);
                // The first call returns a one-time token and the second sends it with the public
                // key; the private key is never posted.
                var challenge=api.Post("/fire/app/enrollment/"+id,null);
                var response=api.Post("/fire/enroll/"+id,new Dictionary<string,object>{{"token",challenge["token"]},{"publicKey",publicKey}});
                state=SessionState.FromResponse(id,response);
                state.InstalledByFire=installed;
                DateTime expires=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(state.ExpiresAt);
                // Rejects an expiry that is already past or more than 25 hours ahead, which also
                // catches a badly wrong system clock. For example, an expiry 90000 seconds ahead
                // is exactly 25 hours and is accepted, but one second more throws.
                if(expires<=DateTime.UtcNow || expires>DateTime.UtcNow.AddHours(25)) throw new InvalidOperationException("Некорректный срок сессии или системное время");
                string cleanupPath=Path.Combine(vault.DirectoryPath,"FIRE-recovery.exe");
                // Copies the running executable into the vault as the recovery tool; with
                // overwrite false, a leftover copy makes enrollment fail.
                File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location,cleanupPath,false);
                vault.SaveSecret("state",state.Serialize());
                vault.SaveSecret("private",privateKey);
                // The run is scheduled 5 seconds after expiry, so CleanupExpired's early-return
                // check against UtcNow has already passed.
                CleanupScheduler.Register(id,cleanupPath,expires.AddSeconds(5));
                var tunnelManager=new TunnelManager(WireGuardInstaller.WireGuard,vault.DirectoryPath,id);
                tunnelManager.WriteConfig(WireGuardTools.BuildConfiguration(privateKey,state.Address,state.Dns,state.ServerPublicKey,state.PublicIp,state.Endpoint));
                // Drops this reference to the key string once it has gone into the configuration;
                // the key is still kept in the vault.
                privateKey=null;
                var controller=new SessionController(api,vault,tunnelManager,state);
                controller.Connect();
                return controller;
            } catch(Exception failure) {
                // Failures during rollback are collected so that every step is attempted.
                var cleanupFailures=new List<Exception>();
                // If the server already issued a session, the tunnel is taken down and the token
                // revoked. Otherwise only local cleanup runs, using a minimal state that carries
                // the id and the install flag.
                if(state!=null) {
                    try { new TunnelManager(WireGuardInstaller.WireGuard,vault.DirectoryPath,id).Disconnect(); } catch(Exception rollbackFailure){cleanupFailures.Add(rollbackFailure);}
                    try { api.Post("/fire/revoke/"+id,new Dictionary<string,object>{{"token",state.RevokeToken}}); }
                    catch(Exception revokeFailure){cleanupFailures.Add(revokeFailure);}
                    try { CleanupLocal(vault,state,false); }
                    catch(Exception cleanupFailure){cleanupFailures.Add(cleanupFailure);}
                } else { try{CleanupLocal(vault,new SessionState{Id=id,InstalledByFire=installed},false);}catch(Exception cleanupFailure){cleanupFailures.Add(cleanupFailure);} }
                // With rollback failures, throws an AggregateException whose first inner exception
                // is the original failure; otherwise rethrows the original unchanged.
                if(cleanupFailures.Count>0){cleanupFailures.Insert(0,failure);throw new AggregateException("Не удалось полностью откатить сессию FIRE",cleanupFailures);}
                throw;
            }
        }

        public void Connect() {
            if(Connected)return;
            // Refuses to connect at or after expiry; the Connected check before it makes repeated
            // calls no-ops.
            if(DateTime.UtcNow>=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(State.ExpiresAt))throw new InvalidOperationException("Срок сессии истёк");
            tunnel.Connect(); Connected=true;
        }
        public void Disconnect() { tunnel.Disconnect(); Connected=false; }
        public void ChangeDns(string dns) {
            // State.Dns changes in memory only; nothing here writes it back to the vault.
            tunnel.SetDns(dns,Connected); State.Dns=dns;
            if(Connected) {
                // While connected, polls up to 20 times at 250 ms, about 5 seconds, for the
                // interface to report the new DNS server.
                for(int attempt=0;attempt<20;attempt++){if(tunnel.HasDns(dns))return;Thread.Sleep(250);}
                throw new InvalidOperationException("DNS сохранён, но Windows не подтвердила его на интерфейсе FIRE. Проверь системную политику DNS.");
            }
        }

        /// <summary>
        /// Order is tunnel down, server revoke, RDP restore, then files; a revoke error other than
        /// 404 throws before any local cleanup. Because keepRecovery is true, it returns false and
        /// the folder stays for StartSelfRemoval.
        /// </summary>
        public bool Finish() {
            Disconnect();
            Revoke(api,State);
            RdpControl.Restore(State,vault);
            bool deleted=CleanupLocal(vault,State,true);
            Connected=false;
            return deleted;
        }

        /// <summary>
        /// Entry point for the scheduled run. It opens the existing vault without creating anything
        /// and returns early if it runs before expiry. Network errors during revoke are ignored so
        /// that local cleanup still happens.
        /// </summary>
        public static void CleanupExpired(string id) {
            var vault=SessionVault.Open(Root,id);
            SessionState state=SessionState.Deserialize(vault.LoadSecret("state"));
            // Rejects a state file whose recorded id does not match the folder it was loaded from.
            if(state.Id!=id)throw new InvalidDataException("Session state mismatch");
            DateTime expires=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(state.ExpiresAt);
            if(DateTime.UtcNow<expires)return;
            var tunnel=new TunnelManager(WireGuardInstaller.WireGuard,vault.DirectoryPath,id);
            tunnel.Disconnect();
            var api=new FireApi("https://service.example");
            try { Revoke(api,state); } catch(WebException){}
            RdpControl.Restore(state,vault);
            CleanupLocal(vault,state,false);
        }

        /// <summary>
        /// A 404 from the revoke endpoint counts as success, so revoking an already revoked session
        /// does not fail; any other error propagates.
        /// </summary>
        static void Revoke(FireApi client, SessionState state) {
            try { client.Post("/fire/revoke/"+state.Id,new Dictionary<string,object>{{"token",state.RevokeToken}}); }
            catch(WebException exception) {
                HttpWebResponse response=exception.Response as HttpWebResponse;
                if(response==null || response.StatusCode!=HttpStatusCode.NotFound)throw;
                response.Dispose();
            }
        }

        public void EnableRdp() {
            if (!Connected) throw new InvalidOperationException("Сначала подключи WireGuard");
            RdpControl.Enable(State, vault);
        }

        /// <summary>
        /// Uninstalls WireGuard only if this tool installed it and its MSI is still in the vault.
        /// It also requires that no other tunnel service, saved configuration or running WireGuard
        /// process exists; any error while checking counts as others being present.
        /// </summary>
        static bool CleanupLocal(SessionVault vault, SessionState state, bool keepRecovery) {
            string installer=Path.Combine(vault.DirectoryPath,"wireguard.msi");
            if(state.InstalledByFire && File.Exists(installer)) {
                bool others=false;
                foreach(ServiceController item in ServiceController.GetServices()) {
                    if(item.ServiceName.StartsWith("WireGuardTunnel$",StringComparison.OrdinalIgnoreCase)) others=true;
                }
                try {
                    string configurations=Path.Combine(WireGuardInstaller.ProgramDirectory,"Data","Configurations");
                    if(Directory.Exists(configurations) && Directory.GetFiles(configurations,"*.conf.dpapi").Length>0) others=true;
                    if(Process.GetProcessesByName("wireguard").Length>0) others=true;
                } catch { others=true; }
                if(!others) {
                    if(!Authenticode.IsTrustedWireGuard(installer)) throw new InvalidOperationException("Подпись пакета WireGuard недействительна");
                    var start=new ProcessStartInfo("msiexec.exe","/x \""+installer+"\" /qn /norestart"){UseShellExecute=false,CreateNoWindow=true};
                    using(Process process=Process.Start(start)){
                        // Waits up to five minutes; exit code 3010 means success with a restart
                        // required, so it is accepted along with 0.
                        if(!process.WaitForExit(300000) || (process.ExitCode!=0 && process.ExitCode!=3010))
                            throw new InvalidOperationException("Не удалось удалить установленный FIRE WireGuard");
                    }
                }
            }
            // The config file name is FIRE followed by the first 10 characters of the session id.
            string config=Path.Combine(vault.DirectoryPath,"FIRE"+state.Id.Substring(0,10)+".conf");
            foreach(string path in new[]{config,Path.Combine(vault.DirectoryPath,"private.bin"),installer}) {
                if(File.Exists(path))File.Delete(path);
            }
            CleanupScheduler.Remove(state.Id);
            string stateFile=Path.Combine(vault.DirectoryPath,"state.bin");
            if(File.Exists(stateFile))File.Delete(stateFile);
            string recovery=Path.Combine(vault.DirectoryPath,"FIRE-recovery.exe");
            bool deletedDirectory=true;
            // With keepRecovery, the recovery executable and the folder are left in place and
            // false is returned.
            if(keepRecovery) return false;
            if(File.Exists(recovery)) {
                try { File.Delete(recovery); }
                // Windows refuses to delete a running executable with an access-denied error.
                catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException) { ScheduleRecoveryRemoval(recovery,vault.DirectoryPath); deletedDirectory=false; }
            }
            // Directory.Delete without recursion succeeds only if nothing else is left in the
            // folder.
            if(deletedDirectory) Directory.Delete(vault.DirectoryPath);
            return deletedDirectory;
        }

        /// <summary>
        /// Starts the recovery copy with this process id, the session id and this executable's
        /// quoted path; a quote inside the path is rejected because it would break that quoting.
        /// </summary>
        public void StartSelfRemoval() {
            string recovery=Path.Combine(vault.DirectoryPath,"FIRE-recovery.exe");
            if(!File.Exists(recovery))throw new FileNotFoundException("Компонент очистки не найден",recovery);
            string target=System.Reflection.Assembly.GetExecutingAssembly().Location;
            if(target.IndexOf('"')>=0)throw new InvalidOperationException("Invalid executable path");
            ProcessStartInfo start=new ProcessStartInfo(recovery,"--remove-exe "+Process.GetCurrentProcess().Id+" "+State.Id+" \""+target+"\""){UseShellExecute=false};
            Process.Start(start);
        }

        /// <summary>
        /// Runs inside the recovery copy. It acts only when running from Root, id,
        /// FIRE-recovery.exe and the target is an .exe. The parent, if still alive, must be that
        /// target, and the target's SHA-256 must equal its own, so only an identical copy of this
        /// program is deleted.
        /// </summary>
        public static void RemoveExecutable(int parentId, string id, string targetPath) {
            FireApi.ValidateId(id);
            string recovery=Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string expectedDirectory=Path.Combine(Path.GetFullPath(Root),id);
            string expectedRecovery=Path.Combine(expectedDirectory,"FIRE-recovery.exe");
            if(!string.Equals(recovery,expectedRecovery,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid cleanup executable path");
            string target=Path.GetFullPath(targetPath);
            if(!string.Equals(Path.GetExtension(target),".exe",StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid application filename");
            Process parent=null;
            try { parent=Process.GetProcessById(parentId); }
            catch(ArgumentException) { }
            using(parent) {
            if(parent!=null && !string.Equals(Path.GetFullPath(parent.MainModule.FileName),target,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Parent executable mismatch");
            byte[] recoveryHash;
            using(SHA256 sha=SHA256.Create()) using(FileStream stream=File.OpenRead(recovery)) recoveryHash=sha.ComputeHash(stream);
            byte[] targetHash;
            using(SHA256 sha=SHA256.Create()) using(FileStream stream=File.OpenRead(target)) targetHash=sha.ComputeHash(stream);
            if(Convert.ToBase64String(recoveryHash)!=Convert.ToBase64String(targetHash))
                throw new InvalidOperationException("Application does not match cleanup component");

            // Waits up to 30 seconds for the parent to exit, because a running executable cannot
            // be deleted.
            if(parent!=null && !parent.WaitForExit(30000)) throw new System.TimeoutException("FIRE не завершился");
            File.Delete(target);
            }
            // Hands its own deletion and the folder removal over to a cmd process, since this
            // process is still running.
            ScheduleRecoveryRemoval(recovery,expectedDirectory);
        }

        static void ScheduleRecoveryRemoval(string recovery, string directory) {
            recovery=Path.GetFullPath(recovery); directory=Path.GetFullPath(directory);
            // Rejects a file outside the given folder, any other file name, or characters that cmd
            // treats specially on its command line.
            if(!string.Equals(Path.GetDirectoryName(recovery),directory,StringComparison.OrdinalIgnoreCase) ||
               !string.Equals(Path.GetFileName(recovery),"FIRE-recovery.exe",StringComparison.OrdinalIgnoreCase) ||
               recovery.IndexOfAny(new[]{'"','%','!','&','|','^','<','>','\r','\n'})>=0) throw new InvalidOperationException("Invalid cleanup path");
            // ping with -n 3 waits roughly two seconds so the calling process can exit before del
            // runs; rmdir without /s removes the folder only if it is empty.
            string command="/d /c \"ping.exe -n 3 127.0.0.1 >nul & del /f /q \""+recovery+"\" & rmdir \""+directory+"\"\"";
            var start=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"cmd.exe"),command){
                UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Environment.SystemDirectory
            };
            Process.Start(start);
        }
    }
}
