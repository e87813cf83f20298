/*
 * Exercises the session rules through the program's own classes, some against live services, the
 * wg binary and a spawned process. Each test builds its own input and checks either exact output
 * or the exception type. The shared random Id is used as a valid session id across tests. The
 * cleanup mode test writes a vault secret under SessionController.Root, launches the assembly
 * under mono, and reads back its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using FireNative;
using Xunit;

/// <summary>
/// The rules that the session jobs rest on, through the program's own classes.
/// </summary>
public class SessionTests
{
    /// <summary>
    /// Base64 text used as both the private key and the server public key, so one string checks
    /// both key fields of the configuration.
    /// </summary>
    const string Key = "YEocP2LxF6wMBF0R8AM1N5y9l9ycF0ZfHOE2dcwSU0s=";
    /// <summary>
    /// The "N" format gives 32 lowercase hex digits with no dashes. A new value each run keeps
    /// vault folders and scheduled tasks from clashing between runs.
    /// </summary>
    static readonly string Id = Guid.NewGuid().ToString("N");

    [Fact]
    public void FireApiTakesOnlyABareHttpsOriginFireRoutesAndLowercaseHexIds()
    {
        var api = new FireApi("https://service.example");
        // The rejected origins are plain http, a path, a query and user info. Only a bare https
        // scheme and host is accepted.
        foreach (string origin in new[] { "http://service.example", "https://service.example/path", "https://service.example/?q=1", "https://user@service.example" })
            Assert.Throws<ArgumentException>(() => new FireApi(origin));
        Assert.Equal("Invalid route", Assert.Throws<ArgumentException>(() => api.Post("/admin", null)).Message);
        FireApi.ValidateId(Id);
        // The rejected ids are null, uppercase, one digit short, one digit long and a
        // path-traversal prefix with the original length.
        foreach (string id in new[] { null, Id.ToUpperInvariant(), Id.Substring(1), Id + "0", "../" + Id.Substring(3) })
            Assert.Throws<ArgumentException>(() => FireApi.ValidateId(id));
        // Watch checks its id before it subscribes, so an invalid id throws at once.
        Assert.Throws<ArgumentException>(() => api.Watch("x", _ => { }));
    }

    [Fact]
    public void SessionStateIsBuiltFromTheServersEnrollmentAndSurvivesSerialization()
    {
        var api = new FireApi("https://service.example");
        // Runs the live enrollment flow in order: request an id, have the device approve it, fetch
        // the app challenge token, then enroll with that token and a freshly derived public key.
        string id = (string)api.Post("/fire/request", null)["id"];
        Device.Call("POST", "/device/" + id + "/approve");
        var tools = new WireGuardTools("/usr/bin/wg");
        var challenge = api.Post("/fire/app/enrollment/" + id, null);
        var response = api.Post("/fire/enroll/" + id, new Dictionary<string, object> { { "token", challenge["token"] }, { "publicKey", tools.DerivePublicKey(tools.GeneratePrivateKey()) } });
        SessionState state = SessionState.FromResponse(id, response);
        Assert.Equal(response["address"], state.Address);
        Assert.Equal(response["revokeToken"], state.RevokeToken);
        Assert.InRange(state.ExpiresAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), DateTimeOffset.UtcNow.AddHours(25).ToUnixTimeSeconds());
        // Revokes the server session with the returned token, so a test run leaves no session
        // open.
        api.Post("/fire/revoke/" + id, new Dictionary<string, object> { { "token", state.RevokeToken } });

        // Non-default flag values make the round trip below cover every serialized field, not just
        // their defaults.
        state.InstalledByFire = true; state.RdpChanged = true; state.RdpOriginalDeny = 1; state.RdpStartedService = true;
        Assert.Equal(state.Serialize(), SessionState.Deserialize(state.Serialize()).Serialize());

        // Each later case changes one field of the same response. A missing key raises
        // KeyNotFoundException, while present but malformed values raise ArgumentException.
        response.Remove("dns");
        Assert.Throws<KeyNotFoundException>(() => SessionState.FromResponse(id, response));
        response["dns"] = "67.67.67.1"; response["revokeToken"] = "short";
        Assert.Throws<ArgumentException>(() => SessionState.FromResponse(id, response));
        response["revokeToken"] = state.RevokeToken; response["expiresAt"] = 0;
        Assert.Throws<ArgumentException>(() => SessionState.FromResponse(id, response));
    }

    [Fact]
    public void WireGuardConfigurationIsWrittenOnlyFromValidFields()
    {
        // The expected text pins the exact format. AllowedIPs joins the /24 of the session network
        // with the /32 of the public address, and the keepalive is fixed at 25.
        Assert.Equal("[Interface]\nPrivateKey = " + Key + "\nAddress = 67.67.67.130/32\nDNS = 67.67.67.1\n\n[Peer]\nPublicKey = " + Key +
            "\nAllowedIPs = 67.67.67.0/24, 198.51.100.7/32\nEndpoint = service.example:51820\nPersistentKeepalive = 25\n",
            WireGuardTools.BuildConfiguration(Key, "67.67.67.130", "67.67.67.1", Key, "198.51.100.7", "service.example:51820"));
        // The rejected addresses are the top of the lower half of the /24, the last address in it,
        // an address in a neighbouring /24 and one with a leading zero.
        foreach (string address in new[] { "67.67.67.127", "67.67.67.255", "67.67.68.130", "67.67.67.0130" })
            Assert.Throws<ArgumentException>(() => WireGuardTools.BuildConfiguration(Key, address, "67.67.67.1", Key, "198.51.100.7", "service.example:51820"));
        // The rejected keys have padding stripped, a last character changed so the text no longer
        // matches a canonical encoding, and only 31 bytes.
        foreach (string key in new[] { Key.TrimEnd('='), Key.Substring(0, 42) + "t=", Convert.ToBase64String(new byte[31]) })
            Assert.Throws<ArgumentException>(() => WireGuardTools.BuildConfiguration(key, "67.67.67.130", "67.67.67.1", Key, "198.51.100.7", "service.example:51820"));
        foreach (string dns in new[] { "::1", "dns.example", "067.67.67.1" })
            Assert.Throws<ArgumentException>(() => WireGuardTools.BuildConfiguration(Key, "67.67.67.130", dns, Key, "198.51.100.7", "service.example:51820"));
        // An endpoint needs host:port with a port from 1 to 65535 and no whitespace.
        foreach (string endpoint in new[] { "service.example:0", "service.example:65536", "service.example", "a b:1" })
            Assert.Throws<ArgumentException>(() => WireGuardTools.BuildConfiguration(Key, "67.67.67.130", "67.67.67.1", Key, "198.51.100.7", endpoint));
    }

    [Fact]
    public void WireGuardKeysComeFromTheRealTool()
    {
        var tools = new WireGuardTools("/usr/bin/wg");
        string privateKey = tools.GeneratePrivateKey(), publicKey = tools.DerivePublicKey(privateKey);
        Assert.NotEqual(privateKey, publicKey);
        Assert.Equal(publicKey, tools.DerivePublicKey(privateKey));
        Assert.NotEqual(privateKey, tools.GeneratePrivateKey());
        // DerivePublicKey rejects text that is not a key instead of passing it to the tool. A
        // missing binary fails in the constructor.
        Assert.Throws<ArgumentException>(() => tools.DerivePublicKey("not a key"));
        Assert.Throws<FileNotFoundException>(() => new WireGuardTools("/nonexistent/wg"));
    }

    [Fact]
    public void SessionVaultKeepsSecretsOnlyInAnExistingFolderUnderPlainNames()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Open never creates the session folder, so it must exist beforehand.
        Assert.Throws<IOException>(() => SessionVault.Open(root, Id));
        Directory.CreateDirectory(Path.Combine(root, Id));
        try
        {
            var vault = SessionVault.Open(root, Id);
            // Writing non-ASCII text first and then overwriting it checks that a later save
            // replaces the earlier one.
            vault.SaveSecret("state", "первый");
            vault.SaveSecret("state", "second");
            Assert.Equal("second", vault.LoadSecret("state"));
            // The plain value is not stored as readable text, and one name maps to one name.bin
            // file.
            Assert.DoesNotContain("second", File.ReadAllText(Path.Combine(root, Id, "state.bin")));
            Assert.Single(Directory.GetFiles(Path.Combine(root, Id)));
            // Names must be lowercase, without separators or dots, non-empty and no longer than 32
            // characters.
            foreach (string name in new[] { "State", "../state", "a.b", "", new string('a', 33) })
                Assert.Throws<ArgumentException>(() => vault.SaveSecret(name, "x"));
            Assert.Throws<ArgumentException>(() => vault.LoadSecret("../state"));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void CleanupIsScheduledOnlyForAUtcExpiryWithinTwentyFiveHours()
    {
        string executable = typeof(SessionTests).Assembly.Location;
        // The rejected expiries are in the past, beyond 25 hours, and of local kind. All three
        // give the same message.
        foreach (DateTime expiry in new[] { DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddHours(25.1), DateTime.Now.AddHours(1) })
            Assert.Equal("Invalid cleanup task", Assert.Throws<ArgumentException>(() => CleanupScheduler.Register(Id, executable, expiry)).Message);
        Assert.Throws<ArgumentException>(() => CleanupScheduler.Register(Id, executable + ".missing", DateTime.UtcNow.AddHours(1)));
        // A valid expiry passes the checks and reaches Task Scheduler, which Mono does not have.
        Assert.IsNotType<ArgumentException>(Record.Exception(() => CleanupScheduler.Register(Id, executable, DateTime.UtcNow.AddHours(24))));
    }

    [Fact]
    public void RdpStatusIsDescribed()
    {
        Assert.Equal("RDP уже разрешён в настройках Windows.\nСлужба работает.\nПорт: 3389. TCP-порт занят и слушает подключения.\nNLA: включена.\n\nДоступность через сеть зависит от firewall и учётной записи. FIRE не менял существующие настройки.",
            RdpControl.Describe(new RdpStatus { Configured = true, ServiceRunning = true, Listening = true, NlaEnabled = true, Port = 3389 }));
        Assert.StartsWith("RDP выключен в настройках Windows.\nСлужба остановлена.\nПорт: 3390. TCP-порт сейчас не прослушивается.\nNLA: отключена.",
            RdpControl.Describe(new RdpStatus { Port = 3390 }));
        Assert.Throws<ArgumentNullException>(() => RdpControl.Describe(null));
    }

    [Fact]
    public void CommandLineModesExitAsTheSchedulerExpects()
    {
        Assert.Equal(2, Run("--cleanup"));
        Assert.Equal(2, Run("--remove-exe 1 " + Id));
        Assert.Equal(2, Run("--other " + Id));
        Assert.Equal(1, Run("--cleanup not-an-id"));
        Assert.Equal(1, Run("--cleanup " + Id));

        // Records whether the test created Root, so the finally block deletes only what this test
        // added.
        bool madeRoot = !Directory.Exists(SessionController.Root);
        string folder = Path.Combine(SessionController.Root, Id);
        Directory.CreateDirectory(folder);
        try
        {
            // The state is built directly, not fetched from the server. The revoke token is 43
            // characters and the expiry is one hour ahead.
            var state = new SessionState { Id = Id, RevokeToken = new string('A', 43), Address = "67.67.67.200", Dns = "67.67.67.1", PublicIp = "198.51.100.7",
                Endpoint = "service.example:51820", ServerPublicKey = Key, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() };
            SessionVault.Open(SessionController.Root, Id).SaveSecret("state", state.Serialize());
            Assert.Equal(0, Run("--cleanup " + Id));
            // A successful cleanup exits with 0 and leaves only the state file in the session
            // folder.
            Assert.Equal(new[] { Path.Combine(folder, "state.bin") }, Directory.GetFiles(folder));
        }
        finally { Directory.Delete(madeRoot ? SessionController.Root : folder, true); }
    }

    static int Run(string arguments)
    {
        // Runs the program assembly under mono with its path quoted. The exit code is the whole
        // result the tests read.
        var start = new ProcessStartInfo("mono", "\"" + typeof(SessionController).Assembly.Location + "\" " + arguments) { UseShellExecute = false };
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
