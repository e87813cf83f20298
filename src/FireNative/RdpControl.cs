/*
 * Enables Remote Desktop for one session and undoes it later. Inspect reads the RDP registry
 * settings, the TermService state and the active TCP listeners. Enable runs a chain of checks that
 * throw InvalidOperationException before anything is touched. It then saves the original deny flag
 * and service state through the vault, adds an interface-scoped firewall rule, clears
 * fDenyTSConnections and starts the service. Restore reverses those steps and clears RdpChanged
 * only after all of them succeed.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using Microsoft.Win32;
namespace FireNative {
public static class RdpControl {
  const string BaseKey=@"SYSTEM\CurrentControlSet\Control\Terminal Server";
  /// <summary>
  /// Both Enable and Restore derive the rule name here from a validated id, so Restore removes
  /// exactly the rule Enable added.
  /// </summary>
  static string RuleName(string id){FireApi.ValidateId(id);return "FIRE-RDP-"+id;}
  public static RdpStatus Inspect(){
    using(RegistryKey rd=Registry.LocalMachine.OpenSubKey(BaseKey),tcp=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp")){
    using(ServiceController sc=new ServiceController("TermService")){
      if(rd==null||tcp==null)throw new InvalidOperationException("Настройки RDP недоступны");
      // Missing values default conservatively: absent fDenyTSConnections reads as denied, absent
      // UserAuthentication as NLA off, and absent PortNumber as 0, which the range check below
      // rejects.
      var st=new RdpStatus{Configured=Convert.ToInt32(rd.GetValue("fDenyTSConnections",1))==0,
       NlaEnabled=Convert.ToInt32(tcp.GetValue("UserAuthentication",0))==1,Port=Convert.ToInt32(tcp.GetValue("PortNumber",0)),
       ServiceRunning=sc.Status==ServiceControllerStatus.Running};
      if(st.Port<1||st.Port>65535)throw new InvalidOperationException("Некорректный порт RDP");
      // Any active listener on that port number counts, whatever process or address owns it.
      foreach(var e in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())if(e.Port==st.Port){st.Listening=true;break;}
      return st;
    }
    }
  }
  public static string Describe(RdpStatus status){
    if(status==null)throw new ArgumentNullException("status");
    string cfg=status.Configured?"RDP уже разрешён в настройках Windows.":"RDP выключен в настройках Windows.";
    string svc=status.ServiceRunning?"Служба работает.":"Служба остановлена.";
    string lis=status.Listening?"TCP-порт занят и слушает подключения.":"TCP-порт сейчас не прослушивается.";
    return cfg+"\n"+svc+"\nПорт: "+status.Port+". "+lis+"\nNLA: "+(status.NlaEnabled?"включена":"отключена")+".\n\nДоступность через сеть зависит от firewall и учётной записи. FIRE не менял существующие настройки.";
  }
  public static void Enable(SessionState state,SessionVault vault){
    // An already recorded change returns early, so a second call cannot overwrite the saved
    // original values.
    if(state.RdpChanged)return;
    // Refusing when RDP is already allowed means Restore only ever reverts a configuration this
    // class created.
    if(Inspect().Configured)throw new InvalidOperationException("RDP уже разрешён в настройках Windows; FIRE не меняет существующую конфигурацию");
    using(ManagementObjectSearcher search=new ManagementObjectSearcher("SELECT PartOfDomain FROM Win32_ComputerSystem"))
    using(ManagementObjectCollection cs=search.Get())foreach(ManagementObject o in cs)using(o)if(Convert.ToBoolean(o["PartOfDomain"]))throw new InvalidOperationException("На устройстве домена правила RDP могут управляться администратором; настройка FIRE отменена");
    using(RegistryKey gpol=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\WindowsFirewall"))
      if(gpol!=null&&(gpol.SubKeyCount!=0||gpol.ValueCount!=0))throw new InvalidOperationException("Обнаружена групповая политика firewall; настройка RDP отменена");
    // An unparsable build number, a build below 10240, or an EditionID containing none of the four
    // edition words aborts the setup.
    using(RegistryKey versionKey=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")){string edition=Convert.ToString(versionKey.GetValue("EditionID"));int build;if(!int.TryParse(Convert.ToString(versionKey.GetValue("CurrentBuildNumber")),out build)||build<10240||(edition.IndexOf("Professional",StringComparison.OrdinalIgnoreCase)<0&&edition.IndexOf("Enterprise",StringComparison.OrdinalIgnoreCase)<0&&edition.IndexOf("Education",StringComparison.OrdinalIgnoreCase)<0&&edition.IndexOf("Server",StringComparison.OrdinalIgnoreCase)<0))throw new InvalidOperationException("Эта редакция Windows может не поддерживать RDP Host");}
    using(RegistryKey tcp=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp"))if(tcp==null||Convert.ToInt32(tcp.GetValue("UserAuthentication",0))!=1||Convert.ToInt32(tcp.GetValue("PortNumber",0))!=3389)throw new InvalidOperationException("Нужны включённая NLA и стандартный порт RDP 3389");
    // A LocalPolicyModifyState other than 0 aborts, since it means locally added rules would not
    // take effect.
    Type pt=Type.GetTypeFromProgID("HNetCfg.FwPolicy2");dynamic pol=Activator.CreateInstance(pt);if((int)pol.LocalPolicyModifyState!=0)throw new InvalidOperationException("Локальные правила firewall не действуют по текущей политике");
    // Profiles 1, 2 and 4 are each checked: the firewall must be on and the default inbound action
    // must be block (0).
    foreach(int profile in new int[]{1,2,4})if(!pol.FirewallEnabled(profile)||pol.DefaultInboundAction(profile)!=0)throw new InvalidOperationException("Windows Firewall отключён или разрешает входящие подключения по умолчанию");
    // A rule with the same name aborts. Any enabled inbound allow rule for TCP (6) or any protocol
    // (256) whose ports cover 3389 must be bound to exactly this session's FIRE interface.
    // Otherwise RDP could be reachable outside it.
    foreach(var o in pol.Rules){if(string.Equals(Convert.ToString(o.Name),RuleName(state.Id),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Правило RDP с таким именем уже существует");if((bool)o.Enabled&&(int)o.Direction==1&&(int)o.Action==1){int protocol=(int)o.Protocol;if(protocol==6||protocol==256){string ports=Convert.ToString(o.LocalPorts);if(MatchesRdp(ports)){Array arr=o.Interfaces as Array;if(arr==null||arr.Length!=1||!string.Equals(Convert.ToString(arr.GetValue(arr.GetLowerBound(0))),"FIRE"+state.Id.Substring(0,10),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Существующее правило может открыть RDP вне FIRE; автоматическая настройка отменена");}}}}
    using(RegistryKey sk=Registry.LocalMachine.OpenSubKey(BaseKey,true))using(ServiceController sc=new ServiceController("TermService")){
      if(sk==null)throw new InvalidOperationException("Настройки RDP недоступны");
      // The originals are persisted and RdpChanged is set before any change, so Restore has what
      // it needs after a partial failure or crash.
      state.RdpOriginalDeny=Convert.ToInt32(sk.GetValue("fDenyTSConnections",1));state.RdpStartedService=sc.Status!=ServiceControllerStatus.Running;state.RdpChanged=true;vault.SaveSecret("state",state.Serialize());
      // On any failure, Restore is attempted and its own errors are swallowed, so the original
      // exception is the one rethrown.
      try{
        // The inbound TCP 3389 allow rule is limited to one remote range and one interface.
        // Profiles set to int.MaxValue turns on every profile bit.
        Type t=Type.GetTypeFromProgID("HNetCfg.FWRule");dynamic r=Activator.CreateInstance(t);r.Name=RuleName(state.Id);r.Description="Temporary FIRE RDP access";r.Protocol=6;r.LocalPorts="3389";r.RemoteAddresses="203.0.113.0/24";r.Interfaces=new object[]{"FIRE"+state.Id.Substring(0,10)};r.Direction=1;r.Action=1;r.Profiles=int.MaxValue;r.Enabled=true;pol.Rules.Add(r);
        sk.SetValue("fDenyTSConnections",0,RegistryValueKind.DWord);
        // The service is started only if it was stopped, and a 30-second timeout throws into the
        // catch above.
        if(state.RdpStartedService){sc.Start();sc.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));}
      }catch{try{Restore(state,vault);}catch{}throw;}
    }
  }
  /// <summary>
  /// Parsing errs toward a match: empty, "*", or any token that is neither a number nor a number
  /// range counts as covering 3389. For example, "80,3000-4000" gives true, "80,443" gives false
  /// and "RPC" gives true.
  /// </summary>
  static bool MatchesRdp(string ports){
    if(string.IsNullOrEmpty(ports)||ports=="*")return true;
    foreach(string raw in ports.Split(',')){string p=raw.Trim();int one,lo,hi;if(int.TryParse(p,out one)){if(one==3389)return true;continue;}string[] r=p.Split('-');if(r.Length==2&&int.TryParse(r[0],out lo)&&int.TryParse(r[1],out hi)){if(lo<=3389&&hi>=3389)return true;continue;}return true;}
    return false;
  }
  public static void Restore(SessionState state,SessionVault vault){
    if(!state.RdpChanged)return;
    Type pt=Type.GetTypeFromProgID("HNetCfg.FwPolicy2");dynamic pol=Activator.CreateInstance(pt);
      // Removing an absent rule raises FileNotFoundException, which is ignored so Restore can be
      // repeated.
      try{pol.Rules.Remove(RuleName(state.Id));}catch(System.IO.FileNotFoundException){}
    using(RegistryKey sk=Registry.LocalMachine.OpenSubKey(BaseKey,true)){
      if(sk==null)throw new InvalidOperationException("Настройки RDP недоступны");sk.SetValue("fDenyTSConnections",state.RdpOriginalDeny,RegistryValueKind.DWord);
    }
    if(state.RdpStartedService){
      // An established session on 3389 throws after the rule and registry are already restored.
      // RdpChanged stays true, so a later call repeats the harmless steps and retries the service
      // stop.
      foreach(TcpConnectionInformation c in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())if(c.LocalEndPoint.Port==3389&&c.State==TcpState.Established)throw new InvalidOperationException("RDP занят; очистка службы будет повторена");
      using(ServiceController sc=new ServiceController("TermService"))if(sc.Status==ServiceControllerStatus.Running){sc.Stop();sc.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));}
    }
    // The state is cleared and saved only once every step has succeeded.
    state.RdpChanged=false;vault.SaveSecret("state",state.Serialize());
  }
}
}
