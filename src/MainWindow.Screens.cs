/*
 * Builds each content screen of the main window in code, replacing _contentArea's content with a
 * freshly built Grid whenever a screen is opened or its data changes. Small factory helpers
 * produce the cards and buttons the screens share, and their click actions arrive as delegates
 * that often end by calling the same Show method again to redraw. The quick scan is split between
 * StartQuickScan, which collects the file list and resets the counters, and ScanNextFile, which
 * _scanTimer calls once per tick; the dashboard reads those same fields for its ring and status.
 * Dialogs are placed on _overlayRoot, and feedback and update checks go through the shared _http
 * client.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using Newtonsoft.Json;

namespace Talteno
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a fixed 250x120 display card with three stacked lines: the caption t, the large
        /// value v in the accent brush ac, and the footnote sub. It has no click handler, so it
        /// only shows figures.
        /// </summary>
        Border CreateResourceCard(string t, string v, Brush ac, string sub)
        {
            var b = new Border { Width = 250, Height = 120, Background = _sidebarBg, Margin = new Thickness(0,0,20,0), Padding = new Thickness(25,20,25,20), CornerRadius = new CornerRadius(15), BorderBrush = _glassBorder, BorderThickness = new Thickness(1) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = t, FontSize = 10, Foreground = Brushes.DimGray, FontWeight = FontWeights.Bold });
            sp.Children.Add(new TextBlock { Text = v, FontSize = 24, FontWeight = FontWeights.Black, Foreground = ac });
            sp.Children.Add(new TextBlock { Text = sub, FontSize = 9, Foreground = Brushes.DimGray });
            b.Child = sp; return b;
        }

        Border CreateEliteCard(string t, string d, Action a, bool isPremium = false)
        {
            // Locked applies only to premium cards while the engine is not Pro. The flag is
            // captured when the card is built, so a later change to IsPro shows up only when the
            // screen builds its cards again.
            bool locked = isPremium && !_engine.IsPro;
            var b = new Border { Width = 220, Height = 180, Background = _sidebarBg, Margin = new Thickness(0,20,20,0), Padding = new Thickness(20), CornerRadius = new CornerRadius(15), BorderBrush = locked ? Brushes.Gray : _glassBorder, BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
            // The push effect and the click handler below both subscribe to MouseDown, so the card
            // shrinks and its action runs on the same press.
            SetPushEffect(b);
            var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = t + (locked ? " 🔒" : ""), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = locked ? Brushes.Gray : _npGreen, HorizontalAlignment = HorizontalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = d, FontSize = 10, Foreground = Brushes.Gray, TextAlignment = TextAlignment.Center, Margin = new Thickness(0,10,0,20) });
            var btnA = new Border { Background = new SolidColorBrush(Color.FromArgb(20,255,255,255)), Padding = new Thickness(15,8,15,8), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Center };
            btnA.Child = new TextBlock { Text = locked ? "BLOQUEADO" : "EJECUTAR", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = locked ? Brushes.Gray : Brushes.White };
            sp.Children.Add(btnA);
            b.Child = sp;
            // A locked card sends the click to ShowUpsell and returns, so the premium action a
            // never runs from a locked card.
            b.MouseDown += (s, e) => 
            {
                if (locked) { ShowUpsell(); return; }
                a();
            };
            return b;
        }

        /// <summary>
        /// Builds a left-aligned pill button whose action runs on MouseDown from any mouse button,
        /// not on release.
        /// </summary>
        Border CreateActionButton(string text, Brush bg, Brush fg, Action a)
        {
            var b = new Border { Background = bg, Padding = new Thickness(20,10,20,10), CornerRadius = new CornerRadius(8), Margin = new Thickness(0,0,10,0), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            b.Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = fg, HorizontalAlignment = HorizontalAlignment.Center };
            SetPushEffect(b);
            b.MouseDown += (s, e) => a();
            return b;
        }

        /// <summary>
        /// Shrinks the border to 95% around its centre while it is pressed. Restoring on both
        /// MouseUp and MouseLeave keeps it from staying shrunk when the pointer leaves before the
        /// button is released. Each call assigns a new ScaleTransform, replacing any
        /// RenderTransform already set.
        /// </summary>
        void SetPushEffect(Border b)
        {
            var scale = new ScaleTransform(1, 1);
            b.RenderTransform = scale; b.RenderTransformOrigin = new Point(0.5, 0.5);
            b.MouseDown += (s, e) => { scale.ScaleX = scale.ScaleY = 0.95; };
            b.MouseUp += (s, e) => { scale.ScaleX = scale.ScaleY = 1; };
            b.MouseLeave += (s, e) => { scale.ScaleX = scale.ScaleY = 1; };
        }

        /// <summary>
        /// Builds one wiki entry: a bold green title over wrapped grey description text, inside a
        /// faint rounded box with a 10-pixel gap below so entries stack evenly.
        /// </summary>
        public Border CreateHelpItem(string title, string desc)
        {
            var b = new Border { Background = new SolidColorBrush(Color.FromArgb(10,255,255,255)), Padding = new Thickness(20), CornerRadius = new CornerRadius(10), Margin = new Thickness(0,0,0,10) };
            b.BorderBrush = _glassBorder; b.BorderThickness = new Thickness(1);
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Foreground = _npGreen, FontSize = 14 });
            sp.Children.Add(new TextBlock { Text = desc, FontSize = 11, Foreground = Brushes.DarkGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,5,0,0) });
            b.Child = sp;
            return b;
        }

        private void ShowHelp()
        { 
            // Mirrors the layout that ShowScreen builds, an auto-height header row over a star
            // row, but fills it itself, and names the grid HelpGrid.
            var grid = new Grid { Margin = new Thickness(60), Name = "HelpGrid" };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // CABECERA
            var head = new StackPanel();
            head.Children.Add(new TextBlock { Text = "N-WIKI: MANUAL DE USUARIO", FontSize = 44, FontWeight = FontWeights.Black, Foreground = _npGreen });
            head.Children.Add(new TextBlock { Text = "Documentación oficial de las capacidades de Talteno.", FontSize = 14, Foreground = Brushes.Gray, Margin = new Thickness(0,10,0,40) });
            grid.Children.Add(head);

            // CONTENIDO (SCROLLEABLE)
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
            var sp = new StackPanel();
            // Row 1 takes the remaining height, which gives the ScrollViewer a bound to scroll
            // within. Its scroll bar is hidden, but the mouse wheel still scrolls the content.
            Grid.SetRow(scroll, 1);

            sp.Children.Add(new TextBlock { Text = "🛡️ CORE & PROTECCIÓN", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(0,0,0,15) });
            sp.Children.Add(CreateHelpItem("CENTINELA N-CORE", "El motor principal que vigila modificaciones de archivos en tiempo real."));
            sp.Children.Add(CreateHelpItem("FIREWALL PERIMETRAL", "Analiza el tráfico entrante/saliente de tu PC y bloquea intrusiones."));
            sp.Children.Add(CreateHelpItem("WEB SHIELD", "Filtro que impide la carga de scripts maliciosos y rastreadores web."));

            sp.Children.Add(new TextBlock { Text = "👁️ N-PRIVACY", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(0,25,0,15) });
            sp.Children.Add(CreateHelpItem("N-DNS SHIELD", "Cambia los servidores DNS de Windows para un filtrado global de publicidad."));
            sp.Children.Add(CreateHelpItem("MODO SIGILO (STEALTH)", "Elimina parámetros de rastreo (trackers) de las URLs que visitas."));

            sp.Children.Add(new TextBlock { Text = "🛠️ N-TOOLS ELITE", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(0,25,0,15) });
            sp.Children.Add(CreateHelpItem("CONTEXT MENU", "Añade 'Analizar con Talteno' al clic derecho de Windows."));
            sp.Children.Add(CreateHelpItem("NET SCAN", "Auditoría de red WiFi para detectar intrusos conectados."));

            scroll.Content = sp;
            grid.Children.Add(scroll);
            
            // Assigning Content drops the previous screen's tree, so nothing from the screen shown
            // before is kept.
            _contentArea.Content = grid;
        }

        // Every screen is rebuilt whole from state; the monitor finds some of them by grid name.
        void ShowScreen(string name, string title, string subtitle, UIElement body, Brush titleBrush = null)
        {
            // The grid name is what Log compares against ("DashboardGrid") to decide whether it
            // must redraw the current screen.
            var grid = new Grid { Margin = new Thickness(60), Name = name };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var head = new StackPanel();
            // A null titleBrush falls back to the green accent. Only the dashboard passes its own
            // colour.
            head.Children.Add(new TextBlock { Text = title, FontSize = 44, FontWeight = FontWeights.Black, Foreground = titleBrush ?? _npGreen });
            head.Children.Add(new TextBlock { Text = subtitle, FontSize = 14, Foreground = Brushes.Gray, Margin = new Thickness(0,10,0,40) });
            grid.Children.Add(head);

            // The body goes into the star row under the auto-sized header, so it gets all the
            // height the header leaves.
            Grid.SetRow(body, 1);
            grid.Children.Add(body);
            _contentArea.Content = grid;
        }

        private void ShowDashboard()
        {
            // Scanning means the timer is running. Risk is shown only once the scan has stopped
            // with hits. For example, with the timer stopped and two items in _scanHits, the
            // screen shows STAT_RISK in OrangeRed. _scanHits keeps its items until the next
            // StartQuickScan clears it.
            bool scanning = _scanTimer.IsEnabled, risk = !scanning && _scanHits.Count > 0;
            Brush accent = risk ? Brushes.OrangeRed : _npGreen;
            string status = L10n.Get(scanning ? "STAT_SCANNING" : risk ? "STAT_RISK" : "STAT_PROTECTED");

            var body = new StackPanel();
            var top = new StackPanel { Orientation = Orientation.Horizontal };

            // ANILLO DE PROGRESO
            var ring = new Grid { Width = 200, Height = 200, Margin = new Thickness(0,0,40,0) };
            ring.Children.Add(new Ellipse { Stroke = _glassBorder, StrokeThickness = 10 });
            // The arc is centred at (100,100) in the 200x200 ring. A radius of 95 keeps the
            // 10-pixel stroke, 5 pixels on each side, inside the ring's bounds.
            ring.Children.Add(new System.Windows.Shapes.Path { Data = CalculateArc(100, 100, 95, _scanProgress), Stroke = accent, StrokeThickness = 10, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            // The "0" format rounds progress to a whole percent, so 33.3 is shown as 33%.
            ring.Children.Add(new TextBlock { Text = $"{_scanProgress:0}%", FontSize = 36, FontWeight = FontWeights.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            top.Children.Add(ring);

            var side = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            side.Children.Add(new TextBlock { Text = _currFile, FontSize = 11, Foreground = Brushes.Gray, Width = 520, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0,0,0,15) });
            side.Children.Add(CreateActionButton(L10n.Get("BTN_SCAN"), _npGreen, Brushes.Black, StartQuickScan));
            var cards = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,25,0,0) };
            cards.Children.Add(CreateResourceCard(L10n.Get("DASH_THREATS_BLOCKED").ToUpper(), _engine.IntrusionsBlocked.ToString(), _npGreen, "Archivos aislados en cuarentena"));
            // DateTime.MinValue stands for "no scan has finished yet" and is shown as a dash
            // instead of a date.
            cards.Children.Add(CreateResourceCard(L10n.Get("DASH_LAST_SCAN").ToUpper(), _engine.LastScan == DateTime.MinValue ? "—" : _engine.LastScan.ToString("dd/MM HH:mm"), Brushes.White, "Análisis programado cada 24 h"));
            side.Children.Add(cards);
            top.Children.Add(side);
            body.Children.Add(top);

            // REGISTRO DE ACTIVIDAD
            var logBox = new Border { Background = _sidebarBg, Margin = new Thickness(0,30,0,0), Padding = new Thickness(20), CornerRadius = new CornerRadius(15), BorderBrush = _glassBorder, BorderThickness = new Thickness(1) };
            var logStack = new StackPanel();
            // _logs holds at most six lines, newest first, because Log trims it on each insert.
            foreach (string line in _logs)
                logStack.Children.Add(new TextBlock { Text = line, FontSize = 11, Foreground = Brushes.DarkGray, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0,2,0,2) });
            logBox.Child = logStack;
            body.Children.Add(logBox);

            // The dashboard's large title is the status text itself, tinted with the same accent
            // as the progress ring.
            ShowScreen("DashboardGrid", status, L10n.Get("DASH_STATUS_TITLE") + " · " + L10n.Get("STAT_ACTIVE"), body, accent);
        }

        private void StartQuickScan()
        {
            // Returning while the timer runs keeps a second click from resetting the list and
            // counters in the middle of a scan.
            if (_scanTimer.IsEnabled) return;
            // Only folders that exist are listed, and every file is collected up front. Files
            // created after this point are not part of this scan.
            _scanFiles = _engine.ScanFolders.Where(Directory.Exists).SelectMany(_engine.ListFiles).ToList();
            _scanIndex = 0; _scanFound = 0; _scanProgress = 0;
            _scanHits.Clear();
            _scanTimer.Start();
            // Log also redraws the dashboard when it is the current screen, so the file count
            // appears at once.
            Log($"N-CORE: Análisis rápido iniciado ({_scanFiles.Count} archivos en Escritorio y Descargas).");
        }

        // One file per _scanTimer tick, so the UI stays responsive during the quick scan.
        private void ScanNextFile()
        {
            // The scan ends when the index reaches the count. With an empty list the first tick
            // ends it straight away, setting 100% without reaching the division below.
            if (_scanIndex >= _scanFiles.Count)
            {
                _scanTimer.Stop();
                _scanProgress = 100;
                _engine.LastScan = DateTime.Now;
                _engine.SaveGhostData();
                Log($"N-CORE: Análisis rápido completado. {_scanFiles.Count} archivos, {_scanFound} amenazas.");
                return;
            }
            _currFile = _scanFiles[_scanIndex++];
            // Progress is computed after the index is incremented, so finishing file 3 of 12 gives
            // 3 * 100.0 / 12 = 25.0.
            _scanProgress = _scanIndex * 100.0 / _scanFiles.Count;
            ThreatItem th = _engine.ScanFile(_currFile);
            // Each hit is counted, kept for the dashboard's risk state, and opens a decision
            // dialog straight away while the timer keeps ticking.
            if (th != null) { _scanFound++; _scanHits.Add(th); ShowThreatDecision(th); }
        }

        private void ShowPrivacy()
        {
            var sp = new StackPanel { Width = 520, HorizontalAlignment = HorizontalAlignment.Left };
            // Each tuple holds a profile name, a primary and a secondary server, a description,
            // and a premium flag. The active profile is found by comparing its name with
            // _engine.DnsProfile.
            var profiles = new[]
            {
                ("N-DNS RÁPIDO", "1.1.1.1", "1.0.0.1", "Resolución DNS privada y de baja latencia.", false),
                ("N-DNS SEGURO", "9.9.9.9", "149.112.112.112", "Bloquea dominios de malware y phishing.", false),
                ("N-DNS ANTI-ADS", "94.140.14.14", "94.140.15.15", "Filtrado global de publicidad y rastreadores.", true)
            };
            // A foreach loop gives each iteration fresh deconstructed variables, so each toggle's
            // closure applies its own server pair and name.
            foreach (var (name, primary, secondary, desc, premium) in profiles)
                sp.Children.Add(CreateToggleItem(name, $"{primary} · {desc}", _engine.DnsProfile == name, () => ApplyDNSWithUI(primary, secondary, name), premium));
            ShowScreen("PrivacyGrid", "N-DNS SHIELD", "Cambia los servidores DNS de Windows para blindar tu navegación.", sp);
        }

        private void ShowTools()
        {
            var wrap = new WrapPanel();
            // The key is written under the current user's Software\Classes\*, so the entry applies
            // to every file type and needs no administrator rights. The constructor handles the
            // path that Explorer passes as an argument.
            wrap.Children.Add(CreateEliteCard("CONTEXT MENU", "Añade 'Analizar con Talteno' al clic derecho de Windows.", () =>
            {
                try
                {
                    string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                    using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\*\shell\Talteno"))
                    {
                        // An empty value name sets the key's default value, and Explorer shows
                        // that value as the menu text.
                        key.SetValue("", "Analizar con Talteno");
                        // The executable path and %1 are both quoted so paths with spaces stay one
                        // argument each. Explorer replaces %1 with the selected file.
                        using (var cmd = key.CreateSubKey("command")) cmd.SetValue("", $"\"{exe}\" \"%1\"");
                    }
                    Log("CONTEXT MENU: 'Analizar con Talteno' integrado en el Explorador.");
                    ShowAlert("CONTEXT MENU", "Haz clic derecho sobre cualquier archivo y elige 'Analizar con Talteno'.", true);
                }
                catch (Exception ex) { ShowAlert("ERROR", "No se pudo registrar el menú contextual. " + ex.Message, false); }
            }, true));
            wrap.Children.Add(CreateEliteCard("NET SCAN", "Auditoría de red WiFi para detectar intrusos conectados.", () =>
            {
                // The alert shows the device count followed by each device's string form, one per
                // line.
                var devices = _engine.ScanNetwork();
                Log($"NET SCAN: {devices.Count} dispositivos detectados en la red local.");
                ShowAlert("NET SCAN", $"Dispositivos conectados a tu red: {devices.Count}\n\n" + string.Join("\n", devices), true);
            }, true));
            // The feedback card omits the premium flag, so it stays usable on the basic licence.
            wrap.Children.Add(CreateEliteCard(L10n.Get("BTN_FEEDBACK"), "Reporta errores o sugerencias al equipo de Talteno.", ShowFeedbackDialog));
            ShowScreen("ToolsGrid", "N-TOOLS ELITE", "Herramientas avanzadas de auditoría e integración con Windows.", wrap);
        }

        private void ShowFirewall()
        {
            // Two rows: the summary cards take their natural height, and the connection list fills
            // the rest and scrolls.
            var body = new Grid();
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var cards = new WrapPanel { Margin = new Thickness(0,0,0,20) };
            cards.Children.Add(CreateResourceCard("CONEXIONES ACTIVAS", _engine.ActiveConnections.Length.ToString(), _npGreen, "Sesiones TCP vigiladas"));
            // The N0 format adds thousands separators for the current culture, for example 12345
            // shown as 12,345 under an English culture.
            cards.Children.Add(CreateResourceCard("PAQUETES ANALIZADOS", _engine.PacketsAnalyzed.ToString("N0"), Brushes.White, "Tráfico entrante inspeccionado"));
            cards.Children.Add(CreateResourceCard(L10n.Get("DASH_THREATS_BLOCKED").ToUpper(), _engine.IntrusionsBlocked.ToString(), Brushes.OrangeRed, "Intrusiones bloqueadas"));
            body.Children.Add(cards);

            var list = new StackPanel();
            foreach (var c in _engine.ActiveConnections)
                list.Children.Add(new TextBlock { Text = $"{c.LocalEndPoint}  →  {c.RemoteEndPoint}   [{c.State}]", FontSize = 11, Foreground = Brushes.DarkGray, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0,2,0,2) });
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list };
            Grid.SetRow(scroll, 1);
            body.Children.Add(scroll);

            ShowScreen("FirewallGrid", "N-FIREWALL PERIMETRAL", "Conexiones TCP activas de tu PC, analizadas en tiempo real.", body);
        }

        private void ShowOptimizer()
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            sp.Children.Add(CreateResourceCard("MEMORIA RAM EN USO", $"{_engine.RamUsedMB:N0} MB", _npGreen, $"de {_engine.RamTotalMB:N0} MB disponibles"));
            sp.Children.Add(CreateActionButton("LIBERAR MEMORIA", _npGreen, Brushes.Black, () =>
            {
                // RAM use is read before trimming so the freed amount can be computed after
                // UpdateSystemStats refreshes the figures.
                long before = _engine.RamUsedMB;
                foreach (var p in System.Diagnostics.Process.GetProcesses())
                    using (p) { try { EmptyWorkingSet(p.Handle); } catch { } }
                _engine.UpdateSystemStats();
                // The result is clamped at zero because usage can grow while trimming runs. Going
                // from 6000 to 5400 MB reports 600, while going from 6000 to 6100 MB reports 0.
                long freed = Math.Max(0, before - _engine.RamUsedMB);
                Log($"OPTIMIZER: {freed} MB de RAM liberados.");
                ShowAlert("MEMORIA OPTIMIZADA", $"Se han liberado {freed} MB de memoria RAM.", true);
                // The screen is rebuilt so the card shows the new usage figure.
                ShowOptimizer();
            }));
            ShowScreen("OptimizerGrid", "N-OPTIMIZER", "Libera la memoria que los procesos en segundo plano retienen.", sp);
        }

        private void ShowQuarantine()
        {
            var sp = new StackPanel();
            // The empty message is added before the loop, which then adds no rows.
            if (_engine.IsolatedThreats.Count == 0)
                sp.Children.Add(new TextBlock { Text = "La cuarentena está vacía: no hay amenazas aisladas.", FontSize = 14, Foreground = Brushes.DimGray });
            // The loop iterates a copy of the collection, so building rows does not depend on the
            // live collection staying unchanged.
            foreach (ThreatItem th in _engine.IsolatedThreats.ToList())
            {
                var row = new Border { Background = new SolidColorBrush(Color.FromArgb(10,255,255,255)), Padding = new Thickness(20), CornerRadius = new CornerRadius(10), Margin = new Thickness(0,0,0,10), BorderBrush = _glassBorder, BorderThickness = new Thickness(1) };
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var info = new StackPanel();
                info.Children.Add(new TextBlock { Text = th.Name, FontWeight = FontWeights.Bold, Foreground = Brushes.OrangeRed, FontSize = 14 });
                info.Children.Add(new TextBlock { Text = th.Path, FontSize = 11, Foreground = Brushes.DarkGray, TextTrimming = TextTrimming.CharacterEllipsis });
                info.Children.Add(new TextBlock { Text = "Detectado: " + th.DetectionDate.ToString("dd/MM/yyyy HH:mm"), FontSize = 10, Foreground = Brushes.DimGray });
                g.Children.Add(info);
                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                actions.Children.Add(CreateActionButton("RESTAURAR", new SolidColorBrush(Color.FromArgb(20,255,255,255)), Brushes.White, () =>
                {
                    // A failed restore is only logged. In both cases the list is rebuilt
                    // afterwards to show the current quarantine.
                    try { _engine.Restore(th); Log($"CUARENTENA: {th.Name} restaurado en {th.Path}"); }
                    catch (Exception ex) { Log("CUARENTENA ERROR: " + ex.Message); }
                    ShowQuarantine();
                }));
                actions.Children.Add(CreateActionButton("ELIMINAR", Brushes.OrangeRed, Brushes.White, () =>
                {
                    // The row is removed only by the ShowQuarantine rebuild that follows, which
                    // reads IsolatedThreats again.
                    _engine.DeleteThreat(th);
                    Log($"CUARENTENA: {th.Name} eliminado definitivamente.");
                    ShowQuarantine();
                }));
                // The buttons sit in the auto-width column on the right, and the text takes the
                // star column, where long paths are cut with an ellipsis.
                Grid.SetColumn(actions, 1);
                g.Children.Add(actions);
                row.Child = g;
                sp.Children.Add(row);
            }
            // The rows are wrapped in a ScrollViewer so a long quarantine list scrolls inside the
            // star row.
            ShowScreen("QuarantineGrid", "N-CUARENTENA", "Archivos aislados por N-CORE. Restáuralos o elimínalos definitivamente.", new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sp });
        }

        private void ShowLicense()
        {
            var sp = new StackPanel { Width = 560, HorizontalAlignment = HorizontalAlignment.Left };
            // The status box has a gold border and a gold title for Pro, and the plain glass
            // border for the basic licence.
            var status = new Border { Background = _sidebarBg, Padding = new Thickness(25), CornerRadius = new CornerRadius(15), BorderBrush = _engine.IsPro ? Brushes.Gold : _glassBorder, BorderThickness = new Thickness(1), Margin = new Thickness(0,0,0,25) };
            var st = new StackPanel();
            st.Children.Add(new TextBlock { Text = _engine.IsPro ? "TALTENO GOLD ⭐" : "TALTENO BASIC", FontSize = 24, FontWeight = FontWeights.Black, Foreground = _engine.IsPro ? Brushes.Gold : Brushes.White });
            st.Children.Add(new TextBlock { Text = _engine.IsPro ? $"Titular: {_engine.LicenseUser} · Válida hasta {_engine.LicenseExpiry:dd/MM/yyyy}" : "Protección esencial. Las funciones Elite Pro están bloqueadas.", FontSize = 12, Foreground = Brushes.Gray, Margin = new Thickness(0,5,0,0) });
            st.Children.Add(new TextBlock { Text = "ID DE DISPOSITIVO: " + _engine.DeviceID, FontSize = 10, Foreground = Brushes.DimGray, Margin = new Thickness(0,10,0,0) });
            status.Child = st;
            sp.Children.Add(status);

            sp.Children.Add(new TextBlock { Text = L10n.Get("DESC_LICENSE_KEY"), FontSize = 12, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,10) });
            var txtKey = new TextBox { Height = 40, FontSize = 14, Background = Brushes.Black, Foreground = Brushes.White, BorderBrush = _glassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(10,8,10,8), Margin = new Thickness(0,0,0,15) };
            sp.Children.Add(txtKey);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // The variable is declared as null first so the lambda can refer to it. By the time a
            // click runs it holds the button, whose Child is the TextBlock created by
            // CreateActionButton; ActivateLicenseAsync relabels that TextBlock while it works.
            Border btnActivate = null;
            // The key is trimmed, so spaces around a pasted key are not sent.
            btnActivate = CreateActionButton(L10n.Get("BTN_ACTIVATE"), _npGreen, Brushes.Black, () => ActivateLicenseAsync(txtKey.Text.Trim(), (TextBlock)btnActivate.Child));
            buttons.Children.Add(btnActivate);
            buttons.Children.Add(CreateActionButton(L10n.Get("BTN_BUY_GOLD"), Brushes.Gold, Brushes.Black, () =>
            {
                // UseShellExecute lets the shell open the localized purchase address with its
                // default handler. If that fails, the exception is swallowed and nothing is shown.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(L10n.Get("URL_BUY_GOLD")) { UseShellExecute = true }); } catch { }
            }));
            sp.Children.Add(buttons);

            ShowScreen("LicenseGrid", "N-LICENCIA", "Estado de tu suscripción y activación de Talteno Gold.", sp);
        }

        /// <summary>
        /// Turns a percentage p into a clockwise arc that starts at the top of the circle. At p
        /// &gt;= 100 it returns a full ellipse, since an arc from a point back to itself draws
        /// nothing. The angle is p * 3.6 degrees, and subtracting 90 moves zero to the top. For p =
        /// 25 the angle is 90, rad is 0, and the end point is (cx + r, cy), a quarter turn to the
        /// right. IsLargeArc makes p = 75 go the long way round. At p = 0 the start and end points
        /// are the same, so nothing is drawn.
        /// </summary>
        Geometry CalculateArc(double cx, double cy, double r, double p)
        {
            if (p >= 100) return new EllipseGeometry(new Point(cx, cy), r, r);
            double angle = p * 3.6; double rad = (angle - 90) * Math.PI / 180;
            double x = cx + r * Math.Cos(rad); double y = cy + r * Math.Sin(rad);
            var fig = new PathFigure { StartPoint = new Point(cx, cy - r), IsClosed = false };
            fig.Segments.Add(new ArcSegment { Point = new Point(x, y), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise, IsLargeArc = angle > 180 });
            return new PathGeometry(new[] { fig });
        }

        void ShowFeedbackDialog()
        {
            // The nearly opaque black grid covers the whole overlay, dimming the screen behind the
            // card.
            var dialogGrid = new Grid { Background = new SolidColorBrush(Color.FromArgb(220, 0, 0, 0)) };
            var card = new Border { Width = 500, Height = 400, Background = _sidebarBg, CornerRadius = new CornerRadius(15), BorderBrush = _npGreen, BorderThickness = new Thickness(1), Padding = new Thickness(25) };
            
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "REPORTAR ERROR / FEEDBACK", FontSize = 24, FontWeight = FontWeights.Black, Foreground = _npGreen });
            sp.Children.Add(new TextBlock { Text = "Tu opinión es vital para mejorar Talteno. Describe el error o sugerencia:", FontSize = 12, Foreground = Brushes.Gray, Margin = new Thickness(0,10,0,15) });
            
            var txtInput = new TextBox { Height = 200, FontSize = 14, Background = Brushes.Black, Foreground = Brushes.White, BorderBrush = _glassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(10), TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
            sp.Children.Add(txtInput);

            var btnSend = new Border { Background = _npGreen, Height = 45, CornerRadius = new CornerRadius(6), Margin = new Thickness(0,20,0,0), Cursor = Cursors.Hand };
            btnSend.Child = new TextBlock { Text = "ENVIAR REPORTE", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // SendTelemetryAsync catches its own exceptions and returns false, so the catch below
            // is reached only when something else in this handler throws.
            btnSend.MouseDown += async (s, e) => 
            {
                try
                {
                    // The dialog stays open with the text when the report doesn't reach the server.
                    if (!await SendTelemetryAsync(txtInput.Text)) { ShowAlert("ERROR", "No se pudo enviar el reporte. Comprueba tu conexión e inténtalo de nuevo.", false); return; } // LLAMADA AL CLOUD
                    ShowAlert("FEEDBACK ENVIADO", "Gracias. Tu reporte ha sido enviado directamente al equipo de ingeniería de Talteno.", true);
                    // Clearing the overlay and turning off hit testing closes the dialog and gives
                    // clicks back to the screen below.
                    _overlayRoot.Children.Clear(); _overlayRoot.IsHitTestVisible = false;
                }
                catch { ShowAlert("ERROR", "No se pudo guardar el reporte.", false); }
            };
            sp.Children.Add(btnSend);

            var btnCancel = new TextBlock { Text = "Cancelar", FontSize = 12, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,15,0,0), Cursor = Cursors.Hand };
            // Cancel closes the dialog the same way and discards the typed text.
            btnCancel.MouseDown += (s, e) => { _overlayRoot.Children.Clear(); _overlayRoot.IsHitTestVisible = false; };
            sp.Children.Add(btnCancel);

            card.Child = sp; dialogGrid.Children.Add(card);
            // Clearing first ensures only one dialog is shown. Hit testing is turned on so the
            // overlay takes the clicks and blocks the screen beneath it.
            _overlayRoot.Children.Clear(); _overlayRoot.Children.Add(dialogGrid); _overlayRoot.IsHitTestVisible = true;
        }

        /// <summary>
        /// After the progress alert and a 1.2 s pause, ApplyDNS runs once the await resumes on the
        /// UI thread. Its result picks the success or failure alert, and ShowPrivacy then redraws
        /// the toggles against the current DnsProfile.
        /// </summary>
        async void ApplyDNSWithUI(string p, string s, string n)
        {
            ShowAlert("CONFIGURANDO N-DNS", "Aplicando protocolo de blindaje: " + n + "...", false);
            await Task.Delay(1200);
            if (_engine.ApplyDNS(p, s, n))
                ShowAlert("CONEXIÓN BLINDADA", "El perfil " + n + " ha sido activado con éxito. Tu rastro digital está ahora protegido.", true);
            else ShowAlert("ERROR", "No se pudo activar el perfil " + n + ". Windows solo permite cambiar los DNS con permisos de administrador.", false);
            ShowPrivacy();
        }

        /// <summary>
        /// Posts one JSON report and returns true only for a success status code. Any exception,
        /// network failures included, is logged and returns false.
        /// </summary>
        async Task<bool> SendTelemetryAsync(string userMessage)
        {
            try {
                Log("CLOUD: Sincronizando telemetría con service.example...");
                // The payload carries the licence holder, the Pro flag, the OS version and machine
                // name, the message, recent log lines, each isolated threat's name, path and date,
                // three counters, and _version. Log keeps at most six lines, so Take(20) sends all
                // of them.
                var payload = new { user = _engine.LicenseUser, pro = _engine.IsPro, sys = $"{Environment.OSVersion} | {Environment.MachineName}", msg = userMessage, logs = _logs.Take(20).ToList(), threats = _engine.IsolatedThreats.Select(t => new { n = t.Name, p = t.Path, d = t.DetectionDate }).ToList(), stats = new { b = _engine.IntrusionsBlocked, a = _engine.WebAdsBlocked, l = _engine.PacketsAnalyzed }, v = _version };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var res = await _http.PostAsync("https://service.example/api/telemetry", content);
                if(res.IsSuccessStatusCode) Log("CLOUD: Reporte enviado con éxito."); else Log("CLOUD: Error de conexión (Local-Backup guardado).");
                return res.IsSuccessStatusCode;
            } catch { Log("CLOUD: Sin conexión. Backup generado."); return false; }
        }

        /// <summary>
        /// Because this method is async void, its exceptions cannot reach a caller, so the outer
        /// catch logs every failure. Missing JSON fields fall back to an empty string or to false.
        /// </summary>
        async void CheckForUpdatesAsync()
        {
            try {
                var response = await _http.GetAsync("https://service.example/api/version");
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    dynamic data = JsonConvert.DeserializeObject(json);
                    string latestVersion = data?.version?.ToString() ?? "";
                    string downloadUrl = data?.downloadUrl?.ToString() ?? "";
                    bool mandatory = data?.mandatory ?? false;

                    // Versions are compared only by inequality after trimming, so any version
                    // string that differs from _version counts as new.
                    if (!string.IsNullOrEmpty(latestVersion) && latestVersion.Trim() != _version)
                    {
                        Log("UPDATE: Nueva versión disponible: " + latestVersion);
                        string msg = mandatory ? "⚠️ ACTUALIZACIÓN CRÍTICA REQUERIDA" : "🆕 Actualización Disponible";
                        // A mandatory update shows an OK-only box and goes ahead whatever the
                        // result. An optional one goes ahead only on Yes.
                        if (MessageBox.Show(mandatory ? $"Hay una actualización crítica de seguridad (v{latestVersion}). Es necesario actualizar ahora." : $"Nueva versión disponible: {latestVersion}. ¿Deseas descargar e instalar ahora?", 
                                          msg, mandatory ? MessageBoxButton.OK : MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes || mandatory)
                        {
                             await DownloadAndInstallUpdateAsync(downloadUrl, latestVersion);
                        }
                    }
                }
            } catch (Exception ex) { Log("UPDATE CHECK FAILED: " + ex.Message); }
        }
    }
}
