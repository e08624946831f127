using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Talteno
{
  public partial class MainWindow : Window
  {
    // ── TRAY ICON ───────────────────────────────────────────
    private void InitializeTray()
    {
      // Visible doubles as the "already initialized" flag, so a second call returns without adding
      // a second menu or another DoubleClick handler.
      if (_trayIcon.Visible)
        return; // Already initialized
      _trayIcon.Text    = "Talteno Security 2026";
      _trayIcon.Visible = true;

      // Load tray icon from disk
      try
      {
        // Candidates are tried in order and the first existing file wins; a missing or unreadable
        // icon falls back to the system shield.
        string[] candidates = new string[]
        {
          System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "icon.ico"),
          System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "src/resources/shield.ico")
        };
        bool loaded = false;
        foreach (string path in candidates)
        {
          if (System.IO.File.Exists(path))
          {
            _trayIcon.Icon = new System.Drawing.Icon(path);
            loaded = true;
            break;
          }
        }
        if (!loaded)
          _trayIcon.Icon = System.Drawing.SystemIcons.Shield;
      }
      catch
      {
        // Covers an existing file that is not a valid icon, which the File.Exists check cannot
        // catch.
        _trayIcon.Icon = System.Drawing.SystemIcons.Shield;
      }

      System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
      // The same restore sequence is used for double-click below; Show alone leaves a minimized or
      // taskbar-hidden window out of view.
      menu.Items.Add(L10n.Get("TRAY_OPEN"), null, (s, e) => { Show(); Visibility = System.Windows.Visibility.Visible; ShowInTaskbar = true; WindowState = WindowState.Normal; Activate(); });
      menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
      menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
      // The flag is set before Shutdown so it is already true when the shutdown path runs.
      menu.Items.Add(L10n.Get("TRAY_EXIT"), null, (s, e) => { _isRealExit = true; System.Windows.Application.Current.Shutdown(); });
      _trayIcon.ContextMenuStrip = menu;
      _trayIcon.DoubleClick += (s, e) => { Show(); Visibility = System.Windows.Visibility.Visible; ShowInTaskbar = true; WindowState = WindowState.Normal; Activate(); };
    }

    // ── SYSTEM HOOKS ─────────────────────────────────────────
    public void InitializeSystem()
    {
      try
      {
        // Show splash screen first
        System.Windows.Application.Current.Dispatcher.Invoke(() => {
            var splash = new SplashScreen();
            splash.Show();
        });
        
        // Auto-Start logic
        try
        {
            // MainModule can be null or throw when access is denied; either way the catch below
            // logs it and startup continues.
            string currentPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (rk != null)
                {
                    var val = rk.GetValue("Talteno") as string;
                    // The value is written only when it differs, so a moved executable gets its
                    // path updated and an unchanged one is not rewritten on every start.
                    if (val != currentPath)
                    {
                        rk.SetValue("Talteno", currentPath);
                        Log("AUTO-START: Clave de registro actualizada correctamente.");
                    }
                }
            }
        }
        catch (Exception regEx)
        {
            Log("AUTO-START ERROR: No se pudo escribir en registro HKCU para inicio. " + regEx.Message);
        }

        InitializeTray();
      }
      catch (Exception ex) { Log("SYSTEM INIT ERROR: " + ex.Message); }
    }

    private void InitializeMonitor()
    {
      _monitorTimer = new System.Windows.Threading.DispatcherTimer();
      _monitorTimer.Interval = TimeSpan.FromSeconds(1);
      _monitorTimer.Tick += (s, e) =>
      {
        _engine.UpdateSystemStats();
        _engine.CheckScheduler();

        // Auto-sistema: re-check task existence cada 30 min sin tapa
        if (DateTime.Now.Second == 0 && DateTime.Now.Minute % 30 == 0)
        {
          // The 1-second timer only hits second 0 if a tick lands in it, so this can be skipped.
          // It runs on the thread pool to keep the tick from blocking the UI thread.
          System.Threading.Tasks.Task.Run(() => Program.EnsureStartupTask());
        }

        // Random status log entry (1 in 30 ticks)
        if (_engine.Rng.Next(0, 30) == 1)
        {
          // Next(0, 30) returns 0 to 29, so matching 1 fires on about 1 tick in 30.
          string[] logs = { L10n.Get("LOG_MEM"), L10n.Get("LOG_FW"), L10n.Get("LOG_WEB"), L10n.Get("LOG_STEALTH"), L10n.Get("LOG_HEUR") };
          Log(logs[_engine.Rng.Next(logs.Length)]);
        }
        
        _uiTick++;
        
        // A minimized window skips only the redraw below; stats, the scheduler and the
        // startup-task check above keep running.
        if (this.WindowState == System.Windows.WindowState.Minimized)
          return;

        // Refresca vistas dinámicas cada 3s para no matar el hilo
        var activeContent = _contentArea.Content as Grid;
        if (activeContent != null)
        {
          // With one tick per second, _uiTick % 3 == 0 refreshes the firewall and optimizer views
          // about every 3 s (ticks 3, 6, 9...). The dashboard check below sits outside this and
          // redraws every tick.
          if (_uiTick % 3 == 0)
          {
            // The view is identified by the Grid's Name, so each Show method has to keep building
            // its root Grid with exactly these names.
            if (activeContent.Name == "FirewallGrid") { _engine.UpdateActiveConnections(); ShowFirewall(); }
            else if (activeContent.Name == "OptimizerGrid") { ShowOptimizer(); }
          }
          if (activeContent.Name == "DashboardGrid") { ShowDashboard(); }
        }
      };
      _monitorTimer.Start();
    }

    // ── LAYOUT ───────────────────────────────────────────────
    private void BuildLayout()
    {
      Grid root = new Grid();
      
      _mainGrid = new Grid();
      // The sidebar keeps a fixed 280 width and the content column takes the rest.
      _mainGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(280) });
      _mainGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

      Border sideBg = new Border() { Background = _sidebarBg, BorderBrush = _glassBorder, BorderThickness = new Thickness(0, 0, 1, 0) };
      Grid sideGrid = new Grid();
      
      _sideStack = new StackPanel() { Margin = new Thickness(0, 50, 0, 0) };
      
      StackPanel logoPanel = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 50) };
      logoPanel.Children.Add(new TextBlock() { Text = "TALTENO", FontSize = 32, FontWeight = FontWeights.Black });
      var beacon = new System.Windows.Shapes.Ellipse() { Width = 8, Height = 8, Fill = _npGreen, Margin = new Thickness(4, 20, 0, 0) };
      ApplyBreathingAnimation(beacon, "Opacity", 0.3, 1.0, 1.5);
      logoPanel.Children.Add(beacon);
      _sideStack.Children.Add(logoPanel);
      
      RefreshNav(); // Initialize nav buttons

      CheckForUpdatesAsync();

      Border sysInfo = new Border() { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(20, 0, 20, 30), Padding = new Thickness(15), Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)), CornerRadius = new CornerRadius(10) };
      StackPanel sysInfoPanel = new StackPanel();
      sysInfoPanel.Children.Add(new TextBlock() { Text = L10n.Get("STAT_ACTIVE"), FontSize = 10, Foreground = _npGreen, FontWeight = FontWeights.Bold });
      sysInfoPanel.Children.Add(new TextBlock() { Text = "TALTENO SECURITY 2026", FontSize = 9, Foreground = Brushes.DimGray });
      sysInfo.Child = sysInfoPanel;

      sideGrid.Children.Add(_sideStack);
      sideGrid.Children.Add(sysInfo);
      sideBg.Child = sideGrid;
      _mainGrid.Children.Add(sideBg);

      _contentArea = new ContentControl();
      Grid.SetColumn(_contentArea, 1); _mainGrid.Children.Add(_contentArea);
      root.Children.Add(_mainGrid);
      
      // The overlay is added after _mainGrid so it draws on top, and it is not hit-testable so
      // clicks still reach the sidebar and content.
      _overlayRoot = new Grid(); _overlayRoot.IsHitTestVisible = false;
      root.Children.Add(_overlayRoot);
      Content = root;
    }

    /// <summary>
    /// With AutoReverse and Forever, one cycle goes from and back over 2 × seconds, so 0.3 to 1.0
    /// at 1.5 s pulses every 3 s.
    /// </summary>
    private void ApplyBreathingAnimation(UIElement element, string property, double from, double to, double seconds)
    {
      var animation = new System.Windows.Media.Animation.DoubleAnimation
      {
          From = from,
          To = to,
          Duration = TimeSpan.FromSeconds(seconds),
          AutoReverse = true,
          RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
      };
      element.BeginAnimation(property == "Opacity" ? OpacityProperty : System.Windows.Media.ScaleTransform.ScaleXProperty, animation);
    }

    private void RefreshNav()
    {
      _navButtons.Clear();
      _navButtons.Add(CreateNavButton(L10n.Get("NAV_DASHBOARD"), "M10,20V14H14V20H19V12H22L12,3L2,12H5V20H10Z", () => { Log("NAV: Dashboard"); ShowDashboard(); }, true));
      _navButtons.Add(CreateNavButton(L10n.Get("NAV_PRIVACY"), "M12,12V14.33M12,21C16.97,21 21,16.97 21,12C21,7.03 16.97,3 12,3C7.03,3 3,7.03 3,12C3,16.97 7.03,21 12,21M12,5C15.87,5 19,8.13 19,12C19,15.87 15.87,19 12,19C8.13,19 5,15.87 5,12C5,8.13 8.13,5 12,5Z", () => { Log("NAV: Privacidad"); ShowPrivacy(); }));
      _navButtons.Add(CreateNavButton(L10n.Get("NAV_TOOLS"), "M22.7,19L13.6,9.9C14.5,7.6 14,4.9 12.1,3C10.1,1 7.1,0.6 4.7,1.7L9,6L6,9L1.7,4.7C0.6,7.1 1,10.1 3,12.1C4.9,14 7.6,14.5 9.9,13.6L19,22.7L22.7,19Z", () => { Log("NAV: Tools"); ShowTools(); }));
      _navButtons.Add(CreateNavButton(L10n.Get("NAV_FIREWALL"), "M12,1L3,5V11C3,16.55 6.84,21.74 12,23C17.16,21.74 21,16.55 21,11V5L12,1", () => { Log("NAV: Firewall"); ShowFirewall(); }));
      _navButtons.Add(CreateNavButton(L10n.Get("NAV_OPTIMIZE"), "M13,6V18L21,12L13,6M3,6V18L11,12L3,6Z", () => { Log("NAV: Optimizar"); ShowOptimizer(); }));
      _navButtons.Add(CreateNavButton(L10n.Get("NAV_QUARANTINE"), "M19,4H15.5L14.5,3H9.5L8.5,4H5V6H19V4M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19Z", () => { Log("NAV: Cuarentena"); ShowQuarantine(); }));
      _navButtons.Add(CreateNavButton(L10n.Get("NAV_LICENSE"), "M21,18V19A2,2 0 0,1 19,21H5C3.89,21 3,20.1 3,19V5A2,2 0 0,1 5,3H19A2,2 0 0,1 21,5V6H12C10.89,6 10,6.9 10,8V16A2,2 0 0,0 12,18M12,16H22V8H12M16,13.5A1.5,1.5 0 0,1 14.5,12A1.5,1.5 0 0,1 16,10.5A1.5,1.5 0 0,1 17.5,12A1.5,1.5 0 0,1 16,13.5Z", () => { Log("NAV: Licencias"); ShowLicense(); }));
      _navButtons.Add(CreateNavButton(L10n.Get("NAV_HELP"), "M11,18H13V16H11V18M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2M12,20C7.59,20 4,16.41 4,12C4,7.59 7.59,4 12,4C16.41,4 20,7.59 20,12C20,16.41 16.41,20 12,20M12,6A4,4 0 0,0 8,10H10A2,2 0 0,1 12,8A2,2 0 0,1 14,10C14,12 11,11.75 11,15H13C13,12.75 16,12.5 16,10A4,4 0 0,0 12,6Z", () => { Log("NAV: Ayuda"); ShowHelp(); }));

      foreach (var b in _navButtons) _sideStack.Children.Add(b);
    }

    private NavButton CreateNavButton(string label, string pathData, System.Action action, bool selected = false)
    {
      var b = new NavButton(label, pathData, action, _npGreen);
      // Only the dashboard entry passes true, matching the view that opens first.
      if (selected) b.SetActive(true);
      // Every button is cleared before this one is set, so only one nav entry is active at a time.
      b.OnClick += (sender, e) => { foreach (var nb in _navButtons) nb.SetActive(false); b.SetActive(true); };
      return b;
    }

  }
}
