/*
 * Holds the window's shared state and its startup, native and closing behaviour; the screen
 * builders read these same fields. The constructor sets the language from the engine or a /lang:
 * argument, builds the layout, starts the monitor, wires the scan timer, starts the licence check,
 * then either stays hidden for /silent or shows the dashboard. It then subscribes to the engine's
 * threat event and scans any file paths passed as arguments. A window hook scans removable drives
 * when a device arrives, and closing hides the window unless a real exit was requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Net.Http;
using Sentry;

namespace Talteno
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Native call that the optimizer makes with each process handle to trim that process's
        /// working set.
        /// </summary>
        [DllImport("psapi.dll")] static extern int EmptyWorkingSet(IntPtr hwProc);

        /// <summary>
        /// While this is false, closing the window only hides it to the tray.
        /// </summary>
        private bool _isRealExit = false;
        private Grid _mainGrid = new Grid();
        private ContentControl _contentArea = new ContentControl();
        private Forms.NotifyIcon _trayIcon = new Forms.NotifyIcon();
        private List<NavButton> _navButtons = new List<NavButton>();
        private StackPanel _sideStack = new StackPanel();
        private Grid _overlayRoot = new Grid();
        private SecurityEngine _engine = new SecurityEngine();
        private readonly HttpClient _http = new HttpClient();
        
        /// <summary>
        /// Compared with the server's version in CheckForUpdatesAsync and sent with telemetry.
        /// </summary>
        private const string _version = "V36.7-GOLD";

        private SolidColorBrush _bgDark = new SolidColorBrush(Color.FromRgb(5, 6, 8));
        private SolidColorBrush _sidebarBg = new SolidColorBrush(Color.FromRgb(10, 11, 14));
        private SolidColorBrush _npGreen = new SolidColorBrush(Color.FromRgb(0, 255, 127));
        private SolidColorBrush _glassBorder = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));

        /// <summary>
        /// Shown above the scan button until the first scanned file path replaces it.
        /// </summary>
        private string _currFile = "N-CORE CENTINEL ACTIVO";
        /// <summary>
        /// Newest first and capped at six entries by Log.
        /// </summary>
        private List<string> _logs = new List<string>();
        private double _scanProgress = 0;
        private List<ThreatItem> _scanHits = new List<ThreatItem>();
        private List<string> _scanFiles = new List<string>();
        private int _scanIndex = 0;
        private int _scanFound = 0;
        private int _uiTick = 0;
        /// <summary>
        /// Whether this timer is enabled is what the dashboard and StartQuickScan treat as "a scan
        /// is running".
        /// </summary>
        private DispatcherTimer _scanTimer = new DispatcherTimer();
        private DispatcherTimer _monitorTimer = new DispatcherTimer();

        public MainWindow(string[] args = null)
        {
            this.Title = "Talteno Security 2026 - PROFESSIONAL ACTIVE GUARDIAN V17.8";
            this.Width = 1200; this.Height = 850;
            this.Background = _bgDark;
            this.Foreground = Brushes.White;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // The /silent switch is matched ignoring case, anywhere in the arguments.
            bool silentMode = args != null && args.Any(x => x.Equals("/silent", StringComparison.OrdinalIgnoreCase));
            
            L10n.SetLanguage(_engine.Language);
            // Permitir cambio de idioma por línea de comandos
            var langArg = args?.FirstOrDefault(x => x.StartsWith("/lang:"));
            if (langArg != null)
            {
                // Removing the prefix leaves the language code. Saving it keeps that language for
                // later starts.
                _engine.Language = langArg.Replace("/lang:", "");
                L10n.SetLanguage(_engine.Language);
                _engine.SaveGhostData(); 
            }

            BuildLayout();
            InitializeMonitor();
            // ScanNextFile handles at most one file per tick.
            _scanTimer.Interval = TimeSpan.FromMilliseconds(10);
            _scanTimer.Tick += (s, e) => ScanNextFile();
            // Fire-and-forget: the window keeps building while the licence check waits on the
            // network.
            CheckLicenseStatusAsync();
            Dispatcher.Invoke(() => {
                InitializeSystem();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
            
            if (silentMode)
            {
                // EnsureHandle creates the native window without showing it, so the device-change
                // hook added in OnSourceInitialized exists even in silent mode.
                new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
                this.Visibility = Visibility.Hidden;
                this.ShowInTaskbar = false;
                ScanStartup();
            }
            else
            {
                ShowDashboard();
                this.Show();
            }

            _engine.OnThreatIntercepted += (th) => {
                // Dispatcher.Invoke runs the dialog and the log on the UI thread, whatever thread
                // raises the event.
                Dispatcher.Invoke(() => {
                    ShowThreatDecision(th);
                    Log($"CENTINELA: Vigilancia activa detectó riesgo en {th.Path}");
                });
            };

            // "Analizar con Talteno" (menú contextual) pasa la ruta del archivo como argumento.
            foreach (string file in (args ?? new string[0]).Where(File.Exists))
            {
                ThreatItem th = _engine.ScanFile(file);
                if (th != null) ShowThreatDecision(th);
                else ShowAlert("ARCHIVO LIMPIO", $"N-CORE no ha detectado amenazas en {file}.", true);
            }

            // Informar al usuario que la vigilancia está activa
            Log("N-CORE V20.0: USB Sentinel Operativo y Vigilando Puertos.");
        }



        private async void CheckLicenseStatusAsync()
        {
            // Only a Pro licence is checked. A failed request or an exception leaves the stored
            // state as it was.
            if (!_engine.IsPro) return;
            try
            {
                var response = await _http.GetAsync($"https://api.licensing.example/api/v1/license/status/{_engine.DeviceID}");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    dynamic data = JsonConvert.DeserializeObject(content)!;
                    
                    if (data?.success == true)
                    {
                        // A success reply whose status is anything but "active" demotes to basic
                        // and saves the change immediately.
                        if (data?.status?.ToString() != "active")
                        {
                            _engine.IsPro = false;
                            _engine.LicenseUser = "Suscripción Expirada";
                            _engine.SaveGhostData();
                            Log($"LICENSE MONITOR: Status inactive ({data?.status}). Reverting to basic.");
                            return;
                        }
                        if (data?.expiresAt != null)
                        {
                            // DateTime.Parse reads the date by the current culture's rules.
                            _engine.LicenseExpiry = DateTime.Parse(data.expiresAt.ToString());
                        }
                    }
                }
            }
            catch { }
        }

        private async void ActivateLicenseAsync(string key, TextBlock label)
        {
            // Only a reply whose success is true upgrades to Gold; anything else, network errors
            // included, leaves the licence state as it was.
            label.Text = L10n.Get("BTN_ACTIVATING");
            try
            {
                var body = new StringContent(JsonConvert.SerializeObject(new { key, deviceId = _engine.DeviceID }), System.Text.Encoding.UTF8, "application/json");
                var response = await _http.PostAsync("https://api.licensing.example/api/v1/license/activate", body);
                dynamic data = JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());
                if (data?.success == true)
                {
                    // When expiresAt is missing or cannot be parsed, the exception goes to the
                    // catch before any licence field is changed.
                    DateTime expiry = DateTime.Parse(data.expiresAt.ToString());
                    _engine.IsPro = true;
                    _engine.LicenseUser = data.user?.ToString();
                    _engine.LicenseExpiry = expiry;
                    _engine.SaveGhostData();
                    Log($"LICENSE: Talteno Gold activado para {_engine.LicenseUser}.");
                    ShowAlert("TALTENO GOLD", L10n.Get("MSG_SUCCESS_PRO"), true);
                    ShowLicense();
                    return;
                }
            }
            catch { }
            // Restores the label that was changed to the activating text at the start.
            label.Text = L10n.Get("BTN_ACTIVATE");
            ShowAlert("ERROR", L10n.Get("MSG_ERROR_LICENSE"), false);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            // The hook is added here because this is the first point at which the window's
            // HwndSource exists.
            source.AddHook(new HwndSourceHook(HwndHook));
        }

        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_DEVICECHANGE = 0x0219;
            const int DBT_DEVICEARRIVAL = 0x8000;

            // On a device arrival every ready removable drive is scanned, not only the one that
            // just arrived.
            if (msg == WM_DEVICECHANGE && wParam.ToInt32() == DBT_DEVICEARRIVAL)
            {
                Dispatcher.Invoke(() => {
                    Log("DISPOSITIVO DETECTADO: Iniciando USB Sentinel...");
                    foreach (var drive in DriveInfo.GetDrives())
                    {
                        if (drive.DriveType == DriveType.Removable && drive.IsReady)
                        {
                            _engine.ScanDrive(drive.RootDirectory.FullName);
                            Log($"USB SENTINEL: Escaneando unidad {drive.Name}");
                        }
                    }
                });
            }
            // Returning zero without setting handled lets WPF process the message as usual.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Stamps each message with the local time, inserts it at the front, drops the seventh
        /// entry, and rebuilds the dashboard only when it is the screen on display.
        /// </summary>
        private void Log(string m) { _logs.Insert(0, $"[{DateTime.Now.ToLongTimeString()}] {m}"); if (_logs.Count > 6) _logs.RemoveAt(6); if (_contentArea.Content is Grid g && g.Name == "DashboardGrid") ShowDashboard(); }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_isRealExit)
            {
                // Cancelling the close keeps the process and its monitoring running while the
                // window is hidden.
                e.Cancel = true;
                this.Hide();
                _trayIcon.ShowBalloonTip(3000, "Talteno Security 2026", "Protección activa en segundo plano (Modo Centinela).", Forms.ToolTipIcon.None);
            }
            else
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _monitorTimer?.Stop();
                // Environment.Exit ends the process here, so the base call below runs only on the
                // hide path.
                Environment.Exit(0);
            }
            base.OnClosing(e);
        }
    }
}
