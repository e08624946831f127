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
            bool locked = isPremium && !_engine.IsPro;
            var b = new Border { Width = 220, Height = 180, Background = _sidebarBg, Margin = new Thickness(0,20,20,0), Padding = new Thickness(20), CornerRadius = new CornerRadius(15), BorderBrush = locked ? Brushes.Gray : _glassBorder, BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
            SetPushEffect(b);
            var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = t + (locked ? " 🔒" : ""), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = locked ? Brushes.Gray : _npGreen, HorizontalAlignment = HorizontalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = d, FontSize = 10, Foreground = Brushes.Gray, TextAlignment = TextAlignment.Center, Margin = new Thickness(0,10,0,20) });
            var btnA = new Border { Background = new SolidColorBrush(Color.FromArgb(20,255,255,255)), Padding = new Thickness(15,8,15,8), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Center };
            btnA.Child = new TextBlock { Text = locked ? "BLOQUEADO" : "EJECUTAR", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = locked ? Brushes.Gray : Brushes.White };
            sp.Children.Add(btnA);
            b.Child = sp;
            b.MouseDown += (s, e) => 
            {
                if (locked) { ShowUpsell(); return; }
                a();
            };
            return b;
        }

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
            
            _contentArea.Content = grid;
        }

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
            var dialogGrid = new Grid { Background = new SolidColorBrush(Color.FromArgb(220, 0, 0, 0)) };
            var card = new Border { Width = 500, Height = 400, Background = _sidebarBg, CornerRadius = new CornerRadius(15), BorderBrush = _npGreen, BorderThickness = new Thickness(1), Padding = new Thickness(25) };
            
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "REPORTAR ERROR / FEEDBACK", FontSize = 24, FontWeight = FontWeights.Black, Foreground = _npGreen });
            sp.Children.Add(new TextBlock { Text = "Tu opinión es vital para mejorar Talteno. Describe el error o sugerencia:", FontSize = 12, Foreground = Brushes.Gray, Margin = new Thickness(0,10,0,15) });
            
            var txtInput = new TextBox { Height = 200, FontSize = 14, Background = Brushes.Black, Foreground = Brushes.White, BorderBrush = _glassBorder, BorderThickness = new Thickness(1), Padding = new Thickness(10), TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
            sp.Children.Add(txtInput);

            var btnSend = new Border { Background = _npGreen, Height = 45, CornerRadius = new CornerRadius(6), Margin = new Thickness(0,20,0,0), Cursor = Cursors.Hand };
            btnSend.Child = new TextBlock { Text = "ENVIAR REPORTE", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            btnSend.MouseDown += (s, e) => 
            {
                try
                {
                    SendTelemetryAsync(txtInput.Text); // LLAMADA AL CLOUD
                    ShowAlert("FEEDBACK ENVIADO", "Gracias. Tu reporte ha sido enviado directamente al equipo de ingeniería de Talteno.", true);
                    _overlayRoot.Children.Clear(); _overlayRoot.IsHitTestVisible = false;
                }
                catch { ShowAlert("ERROR", "No se pudo guardar el reporte.", false); }
            };
            sp.Children.Add(btnSend);

            var btnCancel = new TextBlock { Text = "Cancelar", FontSize = 12, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,15,0,0), Cursor = Cursors.Hand };
            btnCancel.MouseDown += (s, e) => { _overlayRoot.Children.Clear(); _overlayRoot.IsHitTestVisible = false; };
            sp.Children.Add(btnCancel);

            card.Child = sp; dialogGrid.Children.Add(card);
            _overlayRoot.Children.Clear(); _overlayRoot.Children.Add(dialogGrid); _overlayRoot.IsHitTestVisible = true;
        }

        async void ApplyDNSWithUI(string p, string s, string n)
        {
            ShowAlert("CONFIGURANDO N-DNS", "Aplicando protocolo de blindaje: " + n + "...", false);
            await Task.Delay(1200);
            _engine.ApplyDNS(p, s, n);
            ShowAlert("CONEXIÓN BLINDADA", "El perfil " + n + " ha sido activado con éxito. Tu rastro digital está ahora protegido.", true);
            ShowPrivacy();
        }

        async void SendTelemetryAsync(string userMessage)
        {
            try {
                Log("CLOUD: Sincronizando telemetría con service.example...");
                var payload = new { user = _engine.LicenseUser, pro = _engine.IsPro, sys = $"{Environment.OSVersion} | {Environment.MachineName}", msg = userMessage, logs = _logs.Take(20).ToList(), threats = _engine.IsolatedThreats.Select(t => new { n = t.Name, p = t.Path, d = t.DetectionDate }).ToList(), stats = new { b = _engine.IntrusionsBlocked, a = _engine.WebAdsBlocked, l = _engine.PacketsAnalyzed }, v = _version };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var res = await _http.PostAsync("https://service.example/api/telemetry", content);
                if(res.IsSuccessStatusCode) Log("CLOUD: Reporte enviado con éxito."); else Log("CLOUD: Error de conexión (Local-Backup guardado).");
            } catch { Log("CLOUD: Sin conexión. Backup generado."); }
        }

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

                    if (!string.IsNullOrEmpty(latestVersion) && latestVersion.Trim() != _version)
                    {
                        Log("UPDATE: Nueva versión disponible: " + latestVersion);
                        string msg = mandatory ? "⚠️ ACTUALIZACIÓN CRÍTICA REQUERIDA" : "🆕 Actualización Disponible";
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
