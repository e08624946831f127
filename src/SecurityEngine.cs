using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Talteno
{
    /// <summary>
    /// Path is where the file was found and where Restore moves it back to. QuarantinePath stays
    /// null until Quarantine succeeds.
    /// </summary>
    public class ThreatItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public DateTime DetectionDate { get; set; }
        public string QuarantinePath { get; set; }
    }

    /// <summary>
    /// N-CORE: settings (ghost.json), file scanning, quarantine, system stats and DNS profiles.
    /// Only the [JsonProperty] members are saved; the rest are runtime values.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SecurityEngine
    {
        /// <summary>
        /// ScanFile compares only the first Eicar.Length bytes of a file as ASCII. Trailing bytes
        /// still match, but any byte before the string makes it miss.
        /// </summary>
        private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        private static readonly string[] DocExtensions = { "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "rtf", "jpg", "jpeg", "png", "gif", "bmp", "mp3", "mp4", "avi", "mkv", "wav" };
        private static readonly string[] ExeExtensions = { "exe", "scr", "com", "bat", "cmd", "pif", "vbs", "js", "msi" };

        private readonly string _dataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talteno");

        [JsonProperty] public string Language { get; set; } = "english";
        [JsonProperty] public bool IsPro { get; set; }
        [JsonProperty] public string LicenseUser { get; set; }
        [JsonProperty] public DateTime LicenseExpiry { get; set; }
        [JsonProperty] public string DeviceID { get; set; }
        [JsonProperty] public int IntrusionsBlocked { get; set; }
        [JsonProperty] public int WebAdsBlocked { get; set; }
        [JsonProperty] public List<ThreatItem> IsolatedThreats { get; set; } = new List<ThreatItem>();
        [JsonProperty] public string DnsProfile { get; set; }
        [JsonProperty] public DateTime LastScan { get; set; }

        public Random Rng { get; } = new Random();
        public long RamUsedMB { get; private set; }
        public long RamTotalMB { get; private set; }
        public long PacketsAnalyzed { get; private set; }
        public TcpConnectionInformation[] ActiveConnections { get; private set; } = new TcpConnectionInformation[0];

        public event Action<ThreatItem> OnThreatIntercepted;

        /// <summary>
        /// Built on every read, so it follows the current user profile rather than the one present
        /// at construction.
        /// </summary>
        public string[] ScanFolders => new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
        };

        private string GhostFile => System.IO.Path.Combine(_dataDir, "ghost.json");

        public SecurityEngine()
        {
            // Nulls in the file are ignored, so defaults such as "english" and the empty
            // IsolatedThreats list survive missing or null entries.
            if (File.Exists(GhostFile))
                JsonConvert.PopulateObject(File.ReadAllText(GhostFile), this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            // The ID is made once, as 32 hex digits, and saved at once so every later engine reads
            // the same value.
            if (string.IsNullOrEmpty(DeviceID))
            {
                DeviceID = Guid.NewGuid().ToString("N");
                SaveGhostData();
            }
        }

        public void SaveGhostData()
        {
            // The first save can happen before the data folder exists.
            Directory.CreateDirectory(_dataDir);
            File.WriteAllText(GhostFile, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        // ── SCANNER ─────────────────────────────────────────────
        public List<string> ListFiles(string root)
        {
            // A new EnumerationOptions also skips hidden and system entries by default. The whole
            // list is built before scanning starts.
            return Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList();
        }

        public Task ScanDrive(string root)
        {
            return Task.Run(() =>
            {
                try
                {
                    // A file root is scanned alone. Any exception ends the scan quietly, and
                    // threats already raised stay raised.
                    foreach (string file in File.Exists(root) ? new List<string> { root } : ListFiles(root))
                    {
                        ThreatItem th = ScanFile(file);
                        // Raised on a thread-pool thread, so handlers must synchronise their own
                        // state.
                        if (th != null) OnThreatIntercepted?.Invoke(th);
                    }
                }
                catch { }
            });
        }

        public ThreatItem ScanFile(string path)
        {
            try
            {
                byte[] head = new byte[Eicar.Length];
                int read;
                // With throwOnEndOfStream false, a short file returns fewer bytes. The length
                // check below then rejects it instead of comparing a partly zero buffer.
                using (FileStream fs = File.OpenRead(path)) read = fs.ReadAtLeast(head, head.Length, false);
                if (read == head.Length && Encoding.ASCII.GetString(head) == Eicar)
                    return new ThreatItem { Name = "EICAR-Test-File", Path = path, DetectionDate = DateTime.Now };

                // factura.pdf.exe: a document or media extension right before an executable one
                string[] parts = System.IO.Path.GetFileName(path).ToLowerInvariant().Split('.');
                // Only the last two extensions count, compared in lower case. "setup.v2.exe"
                // passes, "factura.PDF.exe" does not.
                if (parts.Length >= 3 && DocExtensions.Contains(parts[parts.Length - 2]) && ExeExtensions.Contains(parts[parts.Length - 1]))
                    return new ThreatItem { Name = "Heur.DoubleExtension", Path = path, DetectionDate = DateTime.Now };
            }
            catch { }
            // Unreadable or missing files come back as clean. Because the read comes first, they
            // also skip the double-extension check.
            return null;
        }

        // ── QUARANTINE ──────────────────────────────────────────
        public bool Quarantine(ThreatItem th)
        {
            try
            {
                string dir = System.IO.Path.Combine(_dataDir, "Quarantine");
                Directory.CreateDirectory(dir);
                // A GUID name keeps same-named threats from colliding. The original name survives
                // only in th.Path.
                string dest = System.IO.Path.Combine(dir, Guid.NewGuid().ToString("N") + ".quarantine");
                File.Move(th.Path, dest);
                // Set only after the move succeeds. On failure nothing is recorded, counted or
                // saved.
                th.QuarantinePath = dest;
            }
            catch { return false; }
            IsolatedThreats.Add(th);
            // Counts quarantines; Restore and DeleteThreat never lower it.
            IntrusionsBlocked++;
            SaveGhostData();
            return true;
        }

        public void Restore(ThreatItem th)
        {
            // Throws if a file is back at th.Path or the quarantined copy is gone, leaving the
            // list unchanged.
            File.Move(th.QuarantinePath, th.Path);
            // ThreatItem has no Equals override, so th must be the very instance held in
            // IsolatedThreats.
            IsolatedThreats.Remove(th);
            SaveGhostData();
        }

        public void DeleteThreat(ThreatItem th)
        {
            File.Delete(th.QuarantinePath);
            IsolatedThreats.Remove(th);
            SaveGhostData();
        }

        // ── SYSTEM MONITOR ──────────────────────────────────────
        public void UpdateSystemStats()
        {
            long used = 0;
            foreach (Process p in Process.GetProcesses())
            {
                // Processes that exit or deny access are skipped. Each Process is disposed either
                // way.
                using (p) { try { used += p.WorkingSet64; } catch { } }
            }
            // Integer division floors, e.g. 1,572,864 bytes gives 1 MB.
            RamUsedMB = used / (1024 * 1024);
            RamTotalMB = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);

            long packets = 0;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // This is a running total since the interface came up, not a per-call delta.
                try { packets += ni.GetIPStatistics().UnicastPacketsReceived; } catch { }
            }
            PacketsAnalyzed = packets;
        }

        public void UpdateActiveConnections()
        {
            ActiveConnections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();
        }

        public void CheckScheduler()
        {
            // Runs at most once per 24 hours of local time. A LastScan 23 hours old skips, and the
            // default value always scans.
            if (DateTime.Now - LastScan < TimeSpan.FromDays(1)) return;
            // Stamped and saved before scanning, so a scan that fails is not retried until the
            // next day.
            LastScan = DateTime.Now;
            SaveGhostData();
            foreach (string folder in ScanFolders.Where(Directory.Exists))
                ScanDrive(folder);
        }

        // ── NETWORK ─────────────────────────────────────────────
        /// <summary>False when netsh is missing or refuses a change (it needs administrator rights); the profile is then not recorded.</summary>
        public bool ApplyDNS(string primary, string secondary, string name)
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    // "set" replaces the server list with primary, and "add" puts secondary
                    // second. The first failure stops the loop, so interfaces already changed stay
                    // changed.
                    if (RunHidden("netsh", $"interface ip set dns name=\"{ni.Name}\" static {primary}") != 0) return false;
                    if (RunHidden("netsh", $"interface ip add dns name=\"{ni.Name}\" {secondary} index=2") != 0) return false;
                }
            }
            catch { return false; }
            // Reached only when every up, non-loopback interface succeeded. With no such interface
            // this is reached without running netsh.
            DnsProfile = name;
            SaveGhostData();
            return true;
        }

        public List<string> ScanNetwork()
        {
            var devices = new List<string>();
            try
            {
                var psi = new ProcessStartInfo("arp", "-a") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (Process p = Process.Start(psi))
                {
                    // All output is read before WaitForExit, so a full pipe cannot stall both
                    // processes.
                    foreach (string line in p.StandardOutput.ReadToEnd().Split('\n'))
                    {
                        Match ip = Regex.Match(line, @"\b\d{1,3}(\.\d{1,3}){3}\b");
                        Match mac = Regex.Match(line, @"\b[0-9a-fA-F]{2}([-:][0-9a-fA-F]{2}){5}\b");
                        // Lines without a MAC are skipped, and so is the broadcast address
                        // ff-ff-ff-ff-ff-ff.
                        if (ip.Success && mac.Success && !Regex.IsMatch(mac.Value, @"^(ff[-:]){5}ff$", RegexOptions.IgnoreCase))
                            devices.Add($"{ip.Value} ({mac.Value})");
                    }
                    p.WaitForExit();
                }
            }
            catch { }
            return devices;
        }

        /// <summary>Runs a console tool with no window and waits for it; returns its exit code.</summary>
        internal static int RunHidden(string file, string args)
        {
            // Process.Start throws when the tool cannot be found; callers catch that.
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
