/*
 * Drives a WireGuard VPN session on Windows: it installs WireGuard from an embedded MSI, uses the
 * wg tool to make and check keys and read handshake times, writes a per-session tunnel
 * configuration, and installs or removes the matching tunnel service. Each WireGuard binary or
 * installer is checked by Authenticode before use, and TunnelManager takes its tunnel name and
 * configuration path from the same session id that WireGuardTools uses. A session runs
 * WriteConfig, then Connect, then optional SetDns and HasDns checks, then Disconnect and
 * RemoveConfig.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace FireNative {
/// <summary>
/// Wraps the wg command-line tool, whose path is fixed when the object is built.
/// </summary>
public sealed class WireGuardTools {
    private readonly string wg;
    public WireGuardTools(string wgPath) {
        wg = Path.GetFullPath(wgPath);
        if (!File.Exists(wg)) throw new FileNotFoundException("WireGuard tool not found", wg);
    }
    /// <summary>
    /// Input is written first and stdin is then closed, so a command that reads a key from stdin
    /// (pubkey) sees end of input and can finish. Both streams are read fully before WaitForExit,
    /// so the 15 second limit only applies once the output has closed. A non-zero exit code turns
    /// into an exception carrying the trimmed stderr text.
    /// </summary>
    private string Run(string arguments, string input) {
        var p = new ProcessStartInfo(wg, arguments) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        using (var process = Process.Start(p)) {
            if (input != null) process.StandardInput.WriteLine(input);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            if (!process.WaitForExit(15000)) { process.Kill(); throw new System.TimeoutException("WireGuard command timed out"); }
            if (process.ExitCode != 0) throw new InvalidOperationException("WireGuard command failed: " + error.Trim());
            return output.Trim();
        }
    }
    public string GeneratePrivateKey() { return ValidateKey(Run("genkey", null)); }
    public string DerivePublicKey(string privateKey) { return ValidateKey(Run("pubkey", ValidateKey(privateKey))); }
    /// <summary>
    /// The interface name is "FIRE" plus the first ten characters of the session id, the same rule
    /// TunnelManager uses, so sessionId must have at least ten characters. Output is expected as
    /// exactly two tokens, the peer key and the seconds value. With a second peer there are four
    /// tokens and the call throws. A value of 0 is accepted.
    /// </summary>
    public long LatestHandshake(string sessionId) {
        FireApi.ValidateId(sessionId);
        string output = Run("show " + "FIRE" + sessionId.Substring(0, 10) + " latest-handshakes", null);
        string[] parts = output.Split(new[] {' ', '\t', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
        long value;
        if (parts.Length != 2 || !long.TryParse(parts[1], out value) || value < 0) throw new InvalidDataException("Unexpected handshake response");
        return value;
    }
    /// <summary>
    /// A 32-byte key in base64 is 43 characters plus one "=" pad, 44 in all. The round-trip check
    /// rejects strings that decode but are not in canonical form, such as a last character whose
    /// unused low bits are set.
    /// </summary>
    private static string ValidateKey(string value) {
        if (value == null || !Regex.IsMatch(value, "^[A-Za-z0-9+/]{43}=$")) throw new ArgumentException("Invalid WireGuard key");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(value); } catch (FormatException) { throw new ArgumentException("Invalid WireGuard key"); }
        if (bytes.Length != 32 || Convert.ToBase64String(bytes) != value) throw new ArgumentException("Invalid WireGuard key");
        return value;
    }
    /// <summary>
    /// Every input is checked before any text is built, so a bad value throws instead of ending up
    /// in the output.
    /// </summary>
    public static string BuildConfiguration(string privateKey, string address, string dns, string serverKey, string publicIp, string endpoint) {
        ValidateKey(privateKey); ValidateKey(serverKey);
        IPAddress ip;
        int host;
        if (!IPAddress.TryParse(address, out ip) || ip.AddressFamily != AddressFamily.InterNetwork ||
            !address.StartsWith("67.67.67.", StringComparison.Ordinal) ||
            !int.TryParse(address.Substring(9), out host) || host < 128 || host > 254 || ip.ToString() != address)
            throw new ArgumentException("Invalid peer address");
        if (!IPAddress.TryParse(dns, out ip) || ip.AddressFamily != AddressFamily.InterNetwork || ip.ToString() != dns) throw new ArgumentException("Invalid DNS address");
        if (!IPAddress.TryParse(publicIp, out ip) || ip.AddressFamily != AddressFamily.InterNetwork || ip.ToString() != publicIp) throw new ArgumentException("Invalid server address");
        if (endpoint == null || !Regex.IsMatch(endpoint, "^[A-Za-z0-9.-]+:[0-9]{1,5}$")) throw new ArgumentException("Invalid endpoint");
        // The regex has already proved that the text after the last colon is one to five digits,
        // so int.Parse cannot fail here. "host:99999" passes the regex but is rejected by the
        // range check.
        int port = int.Parse(endpoint.Substring(endpoint.LastIndexOf(':') + 1));
        if (port < 1 || port > 65535) throw new ArgumentException("Invalid endpoint port");
        string nl = "\n";
        // The fixed "\n" endings and the leading "[Interface]\n" are what
        // TunnelManager.WriteConfig checks for and what SetDns's line regex depends on.
        return "[Interface]" + nl + "PrivateKey = " + privateKey + nl + "Address = " + address + "/32" + nl + "DNS = " + dns + nl + nl + "[Peer]" + nl + "PublicKey = " + serverKey + nl + "AllowedIPs = 67.67.67.0/24, " + publicIp + "/32" + nl + "Endpoint = " + endpoint + nl + "PersistentKeepalive = 25" + nl;
    }
}

public static class WireGuardInstaller {
    /// <summary>
    /// Mirrors the native SYSTEM_INFO layout field for field. Only Architecture is read, but the
    /// other fields keep the size and offsets right for the native call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemInfo {
        public ushort Architecture;
        public ushort Reserved;
        public uint PageSize;
        public IntPtr MinimumAddress;
        public IntPtr MaximumAddress;
        public IntPtr ActiveProcessorMask;
        public uint ProcessorCount;
        public uint ProcessorType;
        public uint AllocationGranularity;
        public ushort ProcessorLevel;
        public ushort ProcessorRevision;
    }
    [DllImport("kernel32.dll")] private static extern void GetNativeSystemInfo(out SystemInfo info);
    public static string ProgramDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard"); } }
    public static string WireGuard { get { return Path.Combine(ProgramDirectory, "wireguard.exe"); } }
    public static string Wg { get { return Path.Combine(ProgramDirectory, "wg.exe"); } }
    /// <summary>
    /// Either both executables are present or neither is. A half install throws instead of
    /// returning false. When both exist, each must pass the WireGuard signature check, or the
    /// method throws.
    /// </summary>
    public static bool IsInstalled() {
        bool hasWireGuard = File.Exists(WireGuard);
        bool hasWg = File.Exists(Wg);
        if (hasWireGuard != hasWg) throw new InvalidOperationException("Обнаружена неполная установка WireGuard");
        if (!hasWireGuard) return false;
        if (!Authenticode.IsTrustedWireGuard(WireGuard) || !Authenticode.IsTrustedWireGuard(Wg))
            throw new InvalidOperationException("Подпись установленных компонентов WireGuard недействительна");
        return true;
    }
    /// <summary>
    /// Installs only on a machine with no WireGuard files and no WireGuard entry under either the
    /// 64-bit or the 32-bit uninstall registry view. An entry found here means the files are
    /// missing (IsInstalled just returned false), so it is treated as an incomplete install.
    /// </summary>
    public static string ExtractAndInstall(string directory) {
        if (IsInstalled()) throw new InvalidOperationException("WireGuard уже установлен");
        foreach (string root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" }) {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root)) {
                if (key == null) continue;
                foreach (string name in key.GetSubKeyNames()) {
                    using (RegistryKey item = key.OpenSubKey(name)) {
                        string displayName = item == null ? "" : Convert.ToString(item.GetValue("DisplayName"));
                        if (displayName == "WireGuard" || displayName.StartsWith("WireGuard ", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Обнаружена существующая неполная установка WireGuard; исправь её до запуска FIRE");
                    }
                }
            }
        }
        SystemInfo info;
        GetNativeSystemInfo(out info);
        // Maps the native architecture code to the suffix of the embedded resource name: 9 to
        // amd64, 12 to arm64, 0 to x86. Any other code is unsupported.
        string architecture = info.Architecture == 9 ? "amd64" : info.Architecture == 12 ? "arm64" : info.Architecture == 0 ? "x86" : null;
        if (architecture == null) throw new PlatformNotSupportedException("Неподдерживаемая архитектура Windows");
        string installer = Path.Combine(Path.GetFullPath(directory), "wireguard.msi");
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("wireguard-" + architecture + ".msi")) {
            if (resource == null) throw new InvalidOperationException("Для этой архитектуры нет встроенного пакета WireGuard");
            // CreateNew makes this throw if wireguard.msi already exists in the directory instead
            // of overwriting it.
            using (FileStream output = new FileStream(installer, FileMode.CreateNew, FileAccess.Write, FileShare.None)) resource.CopyTo(output);
        }
        // The extracted file is signature-checked before msiexec runs it, so an MSI that does not
        // pass is never executed.
        if (!Authenticode.IsTrustedWireGuard(installer)) throw new InvalidOperationException("Подпись встроенного MSI WireGuard недействительна");
        var p = new ProcessStartInfo("msiexec.exe", "/i " + '"' + installer + '"' + " /qn /norestart") { UseShellExecute = false, CreateNoWindow = true };
        using (Process process = Process.Start(p)) {
            if (!process.WaitForExit(300000)) throw new System.TimeoutException("Установка WireGuard не завершилась вовремя");
            // Exit code 3010 is reported as a pending reboot and raised as an error instead of
            // being treated as success.
            if (process.ExitCode == 3010) throw new InvalidOperationException("WireGuard требует перезагрузки; FIRE не выполняет её автоматически");
            if (process.ExitCode != 0) throw new InvalidOperationException("Ошибка установки WireGuard: " + process.ExitCode);
        }
        // A clean exit code is not enough: the installed binaries are checked again, including
        // their signatures.
        if (!IsInstalled()) throw new InvalidOperationException("WireGuard не обнаружен после установки");
        return installer;
    }
}

/// <summary>
/// Manages one session's tunnel. The tunnel name, the config file name and the service name
/// "WireGuardTunnel$" plus that tunnel name all come from the same ten-character session prefix.
/// </summary>
public sealed class TunnelManager {
    private readonly string wireguard;
    private readonly string configPath;
    private readonly string tunnel;
    public TunnelManager(string wireguardPath, string sessionDirectory, string sessionId) {
        FireApi.ValidateId(sessionId);
        wireguard = Path.GetFullPath(wireguardPath);
        if (!Authenticode.IsTrustedWireGuard(wireguard)) throw new InvalidOperationException("WireGuard signature is not trusted");
        string directory = Path.GetFullPath(sessionDirectory);
        // A directory that is a reparse point such as a junction or symlink is refused, so the
        // config file is written only inside a real directory.
        if (!Directory.Exists(directory) || (new DirectoryInfo(directory).Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Invalid session directory");
        tunnel = "FIRE" + sessionId.Substring(0, 10);
        configPath = Path.Combine(directory, tunnel + ".conf");
    }
    public void WriteConfig(string configuration) {
        // Only text that starts like BuildConfiguration's output is accepted. FileMode.Create
        // replaces any earlier config for this session.
        if (configuration == null || !configuration.StartsWith("[Interface]\n", StringComparison.Ordinal)) throw new ArgumentException("Invalid configuration");
        using (FileStream stream = new FileStream(configPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            writer.Write(configuration);
    }
    private void Invoke(string operation, string argument) {
        var p = new ProcessStartInfo(wireguard, operation + " " + '"' + argument + '"') { UseShellExecute = false, CreateNoWindow = true };
        using (Process process = Process.Start(p)) {
            if (!process.WaitForExit(30000)) { process.Kill(); throw new System.TimeoutException("WireGuard service command timed out"); }
            if (process.ExitCode != 0) throw new InvalidOperationException("WireGuard service command failed: " + process.ExitCode);
        }
    }
    /// <summary>
    /// Refuses to go ahead if a service with this tunnel's name is already registered. After
    /// installing the service it polls for a network interface with the tunnel name, 150 times at
    /// 200 ms, about 30 seconds. If none appears, it tries Disconnect and ignores any error from
    /// it, then times out.
    /// </summary>
    public void Connect() {
        if (!File.Exists(configPath)) throw new InvalidOperationException("No session configuration");
        if (Exists()) throw new InvalidOperationException("A tunnel with this name already exists");
        Invoke("/installtunnelservice", configPath);
        for (int i = 0; i < 150; i++) {
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
                if (string.Equals(network.Name, tunnel, StringComparison.OrdinalIgnoreCase)) return;
            Thread.Sleep(200);
        }
        try { Disconnect(); } catch { }
        throw new System.TimeoutException("WireGuard interface was not created");
    }
    /// <summary>
    /// The ServiceController array is fully loaded before the scan, and every entry is disposed in
    /// finally, even after a match.
    /// </summary>
    private bool Exists() {
        ServiceController[] services = ServiceController.GetServices();
        bool exists = false;
        try {
            foreach (ServiceController service in services)
                if (string.Equals(service.ServiceName, "WireGuardTunnel$" + tunnel, StringComparison.OrdinalIgnoreCase)) exists = true;
        } finally {
            foreach (ServiceController service in services) service.Dispose();
        }
        return exists;
    }
    /// <summary>
    /// Removes the tunnel service only after WMI shows that its command line names this manager's
    /// wireguard.exe, this session's config path and "/tunnelservice". A service with the same name
    /// that fails this test throws instead of being removed. If no such service exists the call
    /// does nothing, so it can safely run twice.
    /// </summary>
    public void Disconnect() {
        string serviceName = "WireGuardTunnel$" + tunnel;
        bool found = false;
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT PathName FROM Win32_Service WHERE Name='" + serviceName + "'")) {
            using (ManagementObjectCollection services = searcher.Get())
            foreach (ManagementObject service in services) {
                using (ManagementObject item = service) {
                    string pathName = Convert.ToString(service["PathName"]);
                    if (pathName.IndexOf(wireguard, StringComparison.OrdinalIgnoreCase) < 0 ||
                        pathName.IndexOf(configPath, StringComparison.OrdinalIgnoreCase) < 0 ||
                        pathName.IndexOf("/tunnelservice", StringComparison.OrdinalIgnoreCase) < 0)
                        throw new InvalidOperationException("Tunnel service does not belong to this FIRE session");
                    found = true;
                }
            }
        }
        if (!found) return;
        Invoke("/uninstalltunnelservice", tunnel);
        // Waits up to about 30 seconds (150 polls of 200 ms) for the service to go away.
        for (int i = 0; i < 150; i++) { if (!Exists()) return; Thread.Sleep(200); }
        throw new System.TimeoutException("WireGuard tunnel service was not removed");
    }
    /// <summary>
    /// The live interface DNS is changed first and the file is rewritten afterwards. If the rewrite
    /// fails while connected, the old DNS value from the file is put back, best effort, and the
    /// original error is rethrown. Passing the value that is already set leaves the text unchanged,
    /// but because it still contains that DNS line no error is raised.
    /// </summary>
    public void SetDns(string dns, bool connected) {
        IPAddress address;
        if (!IPAddress.TryParse(dns, out address) || address.AddressFamily != AddressFamily.InterNetwork || address.ToString() != dns)
            throw new ArgumentException("Invalid IPv4 DNS address");
        string current = File.ReadAllText(configPath, Encoding.UTF8);
        string replacement = Regex.Replace(current, "(?m)^DNS = [^\r\n]+$", "DNS = " + dns);
        // No change plus no matching line means the config has no DNS line at all.
        if (replacement == current && !current.Contains("DNS = " + dns)) throw new InvalidDataException("DNS line is missing");
        if (connected) ApplyDns(dns);
        try { WriteConfig(replacement); }
        catch {
            Match previous = Regex.Match(current, "(?m)^DNS = ([^\r\n]+)$");
            if (connected && previous.Success) { try { ApplyDns(previous.Groups[1].Value); } catch { } }
            throw;
        }
    }
    /// <summary>
    /// dns has already been checked as a canonical IPv4 string by SetDns, the only caller.
    /// validate=no tells netsh not to test the server.
    /// </summary>
    private void ApplyDns(string dns) {
        var p = new ProcessStartInfo("netsh.exe", "interface ipv4 set dnsservers name=" + '"' + tunnel + '"' +
            " source=static address=" + dns + " validate=no") { UseShellExecute = false, CreateNoWindow = true };
        using (Process process = Process.Start(p)) {
            if (!process.WaitForExit(30000)) { process.Kill(); throw new System.TimeoutException("DNS update timed out"); }
            if (process.ExitCode != 0) throw new InvalidOperationException("Не удалось изменить DNS интерфейса FIRE: " + process.ExitCode);
        }
    }
    /// <summary>
    /// Reads what Windows reports for the tunnel interface, so it checks the live state and not the
    /// file. It returns false when the interface does not exist.
    /// </summary>
    public bool HasDns(string dns) {
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces()) {
            if (!string.Equals(network.Name, tunnel, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (IPAddress address in network.GetIPProperties().DnsAddresses)
                if (string.Equals(address.ToString(), dns, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
    public void RemoveConfig() { if (File.Exists(configPath)) File.Delete(configPath); }
}

/// <summary>
/// Accepts a file only if WinVerifyTrust passes its embedded signature and the signing
/// certificate's simple name is exactly "WireGuard LLC". Any other result, or a missing file,
/// returns false.
/// </summary>
public static class Authenticode {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoData {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustData {
        public uint Size;
        public IntPtr PolicyCallback;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    private static readonly Guid VerifyAction = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid action, IntPtr data);

    public static bool IsTrustedWireGuard(string file) {
        file = Path.GetFullPath(file);
        if (!File.Exists(file)) return false;
        // Size fields must hold the marshalled struct sizes, because the native side uses them to
        // tell the layout.
        FileInfoData fileInfo = new FileInfoData { Size = (uint)Marshal.SizeOf(typeof(FileInfoData)), Path = file };
        IntPtr fileData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfoData)));
        IntPtr trustData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustData)));
        try {
            Marshal.StructureToPtr(fileInfo, fileData, false);
            TrustData data = new TrustData {
                Size = (uint)Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, RevocationChecks = 0,
                UnionChoice = 1, FileInfo = fileData, ProviderFlags = 0x1000
            };
            Marshal.StructureToPtr(data, trustData, false);
            Guid action = VerifyAction;
            // WinVerifyTrust returns 0 only when the signature checks out. Any non-zero status
            // means untrusted.
            if (WinVerifyTrust(new IntPtr(-1), ref action, trustData) != 0) return false;
            using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file)))
                return certificate.GetNameInfo(X509NameType.SimpleName, false) == "WireGuard LLC";
        } catch (System.Security.Cryptography.CryptographicException) {
            return false;
        } finally {
            // DestroyStructure frees the unmanaged copy of the Path string made by StructureToPtr.
            // TrustData holds only numbers and pointers, so its block just needs FreeHGlobal.
            Marshal.DestroyStructure(fileData, typeof(FileInfoData));
            Marshal.FreeHGlobal(fileData);
            Marshal.FreeHGlobal(trustData);
        }
    }
}

/// <summary>
/// Holds Remote Desktop state as plain public fields, with no logic of its own.
/// </summary>
public sealed class RdpStatus {
    public bool Configured;
    public bool ServiceRunning;
    public bool Listening;
    public bool NlaEnabled;
    public int Port;
}
}
