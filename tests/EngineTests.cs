using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Talteno;
using Xunit;

// HOME and PATH are process-wide, so every engine test sits in this one class, which xunit runs
// in sequence. Each test gets a new HOME with .config, Desktop and Downloads.
public class EngineTests : IDisposable
{
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    /// <summary>
    /// A fresh temporary HOME per test keeps settings and quarantine apart.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "talteno-" + Guid.NewGuid().ToString("N"));
    private readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string _oldPath = Environment.GetEnvironmentVariable("PATH");
    private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public EngineTests()
    {
        foreach (string dir in new[] { ".config", "Desktop", "Downloads" })
            Directory.CreateDirectory(Path.Combine(_home, dir));
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        Directory.Delete(_home, true);
    }

    private string Write(string relative, string content)
    {
        string path = Path.Combine(_home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void Settings_SurviveANewEngine()
    {
        var engine = new SecurityEngine { Language = "spanish" };
        engine.SaveGhostData();

        var again = new SecurityEngine();
        Assert.Equal("spanish", again.Language);
        // 32 is the length of a GUID in "N" format.
        Assert.Equal(32, again.DeviceID.Length);
        Assert.Equal(engine.DeviceID, again.DeviceID);
        Assert.True(File.Exists(Path.Combine(_home, ".config", "Talteno", "ghost.json")));
    }

    [Fact]
    public void ScanFile_FindsEicarAndDoubleExtension_NotCleanOrMissingFiles()
    {
        var engine = new SecurityEngine();
        // The trailing CRLF still matches because only the head is compared.
        Assert.Equal("EICAR-Test-File", engine.ScanFile(Write("eicar.com.txt", Eicar + "\r\n"))?.Name);
        Assert.Equal("Heur.DoubleExtension", engine.ScanFile(Write("factura.PDF.exe", "MZ"))?.Name);
        Assert.Null(engine.ScanFile(Write("notas.txt", "EICAR " + Eicar)));
        Assert.Null(engine.ScanFile(Write("setup.v2.exe", "MZ")));
        // A missing file gives null even with a double extension, because the read fails first.
        Assert.Null(engine.ScanFile(Path.Combine(_home, "missing.pdf.exe")));
    }

    [Fact]
    public async Task ScanDrive_RaisesEachThreatUnderRootOnce()
    {
        var engine = new SecurityEngine();
        var hits = new List<ThreatItem>();
        // The event fires on a pool thread, hence the lock.
        engine.OnThreatIntercepted += th => { lock (hits) hits.Add(th); };
        string threat = Write(Path.Combine("usb", "sub", "deep", "foto.jpg.scr"), "x");
        Write(Path.Combine("usb", "limpio.txt"), "hola");

        await engine.ScanDrive(Path.Combine(_home, "usb"));
        Assert.Equal(threat, Assert.Single(hits).Path);

        // Scans keep no memory of earlier hits, so the same file is raised a second time.
        await engine.ScanDrive(threat);
        Assert.Equal(2, hits.Count);
    }

    [Fact]
    public void Quarantine_IsolatesRestoresAndDeletes()
    {
        var engine = new SecurityEngine();
        string path = Write("Downloads/factura.pdf.exe", "MZ");
        ThreatItem th = engine.ScanFile(path);

        Assert.True(engine.Quarantine(th));
        Assert.False(File.Exists(path));
        Assert.True(File.Exists(th.QuarantinePath));
        Assert.Equal(1, engine.IntrusionsBlocked);

        var reloaded = new SecurityEngine();
        ThreatItem kept = Assert.Single(reloaded.IsolatedThreats);
        Assert.Equal(path, kept.Path);
        // kept comes from reloaded's own list, which Remove needs because it matches by reference.
        reloaded.Restore(kept);
        Assert.True(File.Exists(path));
        Assert.Empty(new SecurityEngine().IsolatedThreats);

        ThreatItem again = reloaded.ScanFile(path);
        Assert.True(reloaded.Quarantine(again));
        reloaded.DeleteThreat(again);
        Assert.False(File.Exists(again.QuarantinePath));
        Assert.Empty(new SecurityEngine().IsolatedThreats);

        // After DeleteThreat the file is gone, so the move fails and the counter stays at 2.
        Assert.False(reloaded.Quarantine(new ThreatItem { Name = "X", Path = path }));
        Assert.Equal(2, reloaded.IntrusionsBlocked);
    }

    [Fact]
    public async Task CheckScheduler_ScansScanFoldersOncePerDay()
    {
        var engine = new SecurityEngine();
        var raised = new TaskCompletionSource<ThreatItem>();
        engine.OnThreatIntercepted += th => raised.TrySetResult(th);
        string threat = Write("Downloads/video.mp4.exe", "MZ");

        // Twenty-three hours is under a day. The delay gives a stray scan time to show up.
        DateTime recent = DateTime.Now.AddHours(-23);
        engine.LastScan = recent;
        engine.CheckScheduler();
        await Task.Delay(300);
        Assert.Equal(recent, engine.LastScan);
        Assert.False(raised.Task.IsCompleted);

        engine.LastScan = DateTime.Now.AddDays(-2);
        engine.CheckScheduler();
        Assert.True(DateTime.Now - engine.LastScan < TimeSpan.FromMinutes(1));
        // The timeout turns a missing scan into a failure instead of a hang.
        Assert.Same(raised.Task, await Task.WhenAny(raised.Task, Task.Delay(10000)));
        Assert.Equal(threat, (await raised.Task).Path);
    }

    [Fact]
    public void Monitor_SeesLoopbackConnectionAndMemory()
    {
        var engine = new SecurityEngine();
        Assert.Empty(engine.ActiveConnections);
        // Port 0 lets the system pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                engine.UpdateActiveConnections();
                Assert.Contains(engine.ActiveConnections, c => c.RemoteEndPoint.Port == port);
            }
        }
        finally { listener.Stop(); }

        engine.UpdateSystemStats();
        Assert.True(engine.RamUsedMB > 0);
        Assert.True(engine.RamTotalMB > 0);
    }

    [Fact]
    public void ApplyDNS_SetsBothServersOnEachUpInterface_OrKeepsProfileWhenNetshFails()
    {
        string stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
        string state = Path.Combine(_home, "netsh.state");
        Environment.SetEnvironmentVariable("NETSH_STATE", state);
        // Unix ':' separator; the stubs folder comes first, so its netsh is found before any
        // other.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + _oldPath);
        var engine = new SecurityEngine();

        Assert.True(engine.ApplyDNS("10.0.0.1", "10.0.0.2", "N-DNS SEGURO"));
        Assert.Equal("N-DNS SEGURO", engine.DnsProfile);
        string[] lines = File.Exists(state) ? File.ReadAllLines(state) : new string[0];
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            Assert.Contains(ni.Name + "=10.0.0.1 10.0.0.2", lines);

        // Without NETSH_STATE the test expects netsh to fail, so the stored profile must stay.
        Environment.SetEnvironmentVariable("NETSH_STATE", null);
        Assert.False(engine.ApplyDNS("10.0.0.5", "10.0.0.6", "N-DNS ANTI-ADS"));
        Assert.Equal("N-DNS SEGURO", engine.DnsProfile);

        // No netsh can be found here, so Process.Start throws and ApplyDNS returns false.
        Environment.SetEnvironmentVariable("PATH", _home);
        Assert.False(engine.ApplyDNS("10.0.0.3", "10.0.0.4", "N-DNS RÁPIDO"));
        Assert.Equal("N-DNS SEGURO", engine.DnsProfile);
        // A fresh engine shows the failed calls saved nothing.
        Assert.Equal("N-DNS SEGURO", new SecurityEngine().DnsProfile);
    }

    [Fact]
    public void ScanNetwork_ListsEachCompleteArpEntry()
    {
        var devices = new SecurityEngine().ScanNetwork();
        // Skips the header; flags 0x2 marks a complete entry, and columns 0 and 3 are the IP and
        // MAC.
        foreach (string[] f in File.ReadAllLines("/proc/net/arp").Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            if (f[2] == "0x2") Assert.Contains($"{f[0]} ({f[3]})", devices);
    }
}
