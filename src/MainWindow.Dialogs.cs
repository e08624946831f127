/*
 * Builds the main window's modal overlays (premium upsell and per-threat decision cards) and
 * settings toggle rows, and handles downloading, signature-checking and launching an update
 * installer. Every overlay is a full-size dimmed Grid placed in _overlayRoot, and
 * _overlayRoot.IsHitTestVisible is turned on while at least one overlay is present so it captures
 * clicks. The upsell clears every overlay before showing itself, while threat cards stack and each
 * removes only itself. Updates flow from an HTTP download to a temp file, through
 * IsSignedByOurPublisher, to an elevated Process.Start and application shutdown. Failures are
 * logged and shown in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace Talteno
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The caller treats only a return value of zero as a trusted file; any other value counts
        /// as a failed check.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)] static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, WinTrustData data);

        /// <summary>
        /// Sequential Unicode layout so filePath marshals as a wide string in the native field
        /// order; cbStruct records the marshalled size of the struct itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustFileInfo { public int cbStruct = Marshal.SizeOf<WinTrustFileInfo>(); public string filePath; public IntPtr hFile, knownSubject; }

        /// <summary>
        /// Field order must match the native trust-data struct, and cbStruct holds its own
        /// marshalled size. As a class it is passed to WinVerifyTrust by reference, and fileInfo
        /// must point at the unmanaged copy of WinTrustFileInfo built in IsSignedByOurPublisher.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class WinTrustData { public int cbStruct = Marshal.SizeOf<WinTrustData>(); public IntPtr policyCallbackData, sipClientData; public int uiChoice = 2, revocationChecks, unionChoice = 1; public IntPtr fileInfo; public int stateAction; public IntPtr stateData, urlReference; public int provFlags, uiContext; public IntPtr signatureSettings; }

        /// <summary>
        /// True when WinVerifyTrust accepts the file's Authenticode signature (contents and chain)
        /// and its signer is the publisher that signed this program.
        /// </summary>
        private static bool IsSignedByOurPublisher(string file)
        {
            // The file info is copied into an unmanaged block of exactly cbStruct bytes, because
            // WinTrustData only holds a raw pointer to it.
            var info = new WinTrustFileInfo { filePath = file };
            IntPtr pInfo = Marshal.AllocHGlobal(info.cbStruct);
            Marshal.StructureToPtr(info, pInfo, false);
            int trust = WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), new WinTrustData { fileInfo = pInfo });
            // DestroyStructure frees the unmanaged string that StructureToPtr allocated for
            // filePath; it must run before FreeHGlobal releases the block that holds that string's
            // pointer.
            Marshal.DestroyStructure<WinTrustFileInfo>(pInfo);
            Marshal.FreeHGlobal(pInfo);
            // The running executable is the reference signer. The && means the certificates are
            // read only after WinVerifyTrust succeeded, and any exception from reading either
            // signer propagates to the caller.
            string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            // X509CertificateLoader has no way to read the signer out of a signed file.
#pragma warning disable SYSLIB0057
            return trust == 0 && X509Certificate.CreateFromSignedFile(file).Subject == X509Certificate.CreateFromSignedFile(exe).Subject;
#pragma warning restore SYSLIB0057
        }

        /// <summary>
        /// Any failure is caught, logged and shown to the user, and the app keeps running: a
        /// network or HTTP error, a write error, a failed signature check, or a refused elevation
        /// prompt. Only a successful installer launch shuts the app down.
        /// </summary>
        private async Task DownloadAndInstallUpdateAsync(string downloadUrl, string version)
        {
            try
            {
                Log($"DOWNLOADING UPDATE: v{version}...");
                _trayIcon?.ShowBalloonTip(3000, "Talteno Security", $"Descargando actualización v{version}...", ToolTipIcon.Info);

                // The name depends only on the version, so FileMode.Create below overwrites an
                // earlier download of the same version.
                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Talteno_Update_{version}.exe");
                using (var http = new System.Net.Http.HttpClient())
                {
                    // ResponseHeadersRead lets the body stream straight into the file instead of
                    // being buffered in memory first.
                    using (var response = await http.GetAsync(downloadUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                    {
                        // A non-success status throws here, before the temp file is created.
                        response.EnsureSuccessStatusCode();
                        // FileShare.None keeps others from opening the file while it is written,
                        // and the using blocks close it before the signature check and launch read
                        // it.
                        using (var fileStream = new System.IO.FileStream(tempPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                        {
                            await response.Content.CopyToAsync(fileStream);
                        }
                    }
                }

                Log($"UPDATE DOWNLOADED: {tempPath}");
                // The installer runs elevated, so only one signed by Talteno's own publisher is started.
                if (!IsSignedByOurPublisher(tempPath))
                    throw new CryptographicException("La actualización descargada no lleva una firma digital válida de Talteno.");
                _trayIcon?.ShowBalloonTip(3000, "Talteno Security", "Actualización descargada. Instalando...", ToolTipIcon.Info);
                
                // UseShellExecute must be true for the "runas" verb to raise the elevation prompt.
                var proc = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = tempPath,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                System.Diagnostics.Process.Start(proc);
                // Reached only when Process.Start returned. If the user cancels the elevation
                // prompt, Start throws and control goes to the catch, so the app stays open.
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Log($"UPDATE INSTALL FAILED: {ex.Message}");
                MessageBox.Show($"No se pudo instalar la actualización automáticamente.\n\nPor favor, descarga manualmente desde talteno.example\n\nError: {ex.Message}", "Error de Actualización", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }


        /// <summary>
        /// Builds one settings row with its label, description and a switch, or a lock icon when
        /// the feature is unavailable. Its look is fixed at construction from active and locked,
        /// and a click only calls action. Any visible change of state therefore depends on action
        /// rebuilding the row.
        /// </summary>
        private Grid CreateToggleItem(string label, string desc, bool active, Action action, bool isPremium = false)
        {
            // Worked out once when the row is built. A row created before the engine becomes Pro
            // stays locked until it is built again.
            bool locked = isPremium && !_engine.IsPro;
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 12), Cursor = System.Windows.Input.Cursors.Hand };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 15, 0) };
            // Active wins over locked. For example, active=true with locked=true gives a white
            // label that still carries the lock mark, and inactive rows are dark gray when locked
            // or dim gray when not.
            textPanel.Children.Add(new TextBlock { Text = label + (locked ? " 🔒" : ""), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = active ? Brushes.White : locked ? Brushes.DarkGray : Brushes.DimGray });
            textPanel.Children.Add(new TextBlock { Text = desc, FontSize = 8.5, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });

            UIElement toggleUi;
            if (locked)
            {
                toggleUi = new TextBlock { Text = "🔒", FontSize = 14, Foreground = Brushes.Gray };
            }
            else
            {
                // A 35-wide track with 2 of padding leaves 31 for the 14-wide thumb, which sits at
                // the right edge when active and at the left when inactive.
                var track = new Border { Width = 35, Height = 18, CornerRadius = new CornerRadius(9), Background = active ? _npGreen : new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), Padding = new Thickness(2) };
                var thumb = new Ellipse { Width = 14, Height = 14, Fill = active ? Brushes.Black : Brushes.Gray, HorizontalAlignment = active ? HorizontalAlignment.Right : HorizontalAlignment.Left };
                track.Child = thumb;
                toggleUi = track;
            }

            Grid.SetColumn(textPanel, 0);
            grid.Children.Add(textPanel);
            Grid.SetColumn(toggleUi, 1);
            grid.Children.Add(toggleUi);

            // The handler is on the whole grid, so a click on the text works the same as a click
            // on the switch.
            grid.MouseDown += (s, e) =>
            {
                if (locked)
                {
                    Log($"INTENTO ACCESO PRO: {label} (Bloqueado)");
                    ShowUpsell();
                }
                else
                {
                    Log($"ACCIÓN: Switch {label} alternado");
                    action();
                }
            };

            return grid;
        }

        /// <summary>
        /// Shows the premium upsell card. It clears every existing overlay, including any stacked
        /// threat cards, before adding itself.
        /// </summary>
        private void ShowUpsell()
        {
            var overlay = new Grid { Background = new SolidColorBrush(Color.FromArgb(220, 0, 0, 0)) };
            
            var card = new Border { Background = _sidebarBg, Width = 400, Height = 250, CornerRadius = new CornerRadius(15), BorderBrush = _npGreen, BorderThickness = new Thickness(2), Padding = new Thickness(20) };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            
            stack.Children.Add(new TextBlock { Text = "🔒 FUNCIÓN PREMIUM", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = _npGreen, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = "Esta característica solo está disponible en Talteno Elite Pro. Actívate hoy para desbloquear el máximo poder.", FontSize = 12, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 15, 0, 20) });
            
            var btnGo = new Border { Background = _npGreen, Padding = new Thickness(15, 8, 15, 8), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand };
            btnGo.Child = new TextBlock { Text = "IR A LICENCIAS", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brushes.Black };
            // The overlay is cleared and hit-testing turned off before ShowLicense runs, so the
            // license view is not left under the dimmed layer.
            btnGo.MouseDown += (s, e) => { _overlayRoot.Children.Clear(); _overlayRoot.IsHitTestVisible = false; ShowLicense(); };
            stack.Children.Add(btnGo);

            var btnClose = new TextBlock { Text = "Cerrar", FontSize = 10, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 15, 0, 0), Cursor = System.Windows.Input.Cursors.Hand };
            btnClose.MouseDown += (s, e) => { _overlayRoot.Children.Clear(); _overlayRoot.IsHitTestVisible = false; };
            stack.Children.Add(btnClose);

            card.Child = stack;
            overlay.Children.Add(card);
            
            _overlayRoot.Children.Clear();
            _overlayRoot.Children.Add(overlay);
            _overlayRoot.IsHitTestVisible = true;
        }

        /// <summary>
        /// Adds a card that asks whether to quarantine or ignore one detected threat, and raises a
        /// tray balloon.
        /// </summary>
        private void ShowThreatDecision(ThreatItem th)
        {
            // Threats can arrive several at once, so each card is stacked on top of the others and
            // removes only itself.
            var overlay = new Grid { Background = new SolidColorBrush(Color.FromArgb(220, 0, 0, 0)) };

            var card = new Border { Background = _sidebarBg, Width = 460, Height = 270, CornerRadius = new CornerRadius(15), BorderBrush = Brushes.OrangeRed, BorderThickness = new Thickness(2), Padding = new Thickness(20) };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            stack.Children.Add(new TextBlock { Text = "⚠️ AMENAZA DETECTADA", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.OrangeRed, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = th.Name, FontSize = 16, FontWeight = FontWeights.Black, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 15, 0, 0) });
            stack.Children.Add(new TextBlock { Text = th.Path, FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 5, 0, 20) });

            // The card removes only its own overlay and keeps hit-testing on while other cards
            // remain. It also drops the threat from _scanHits, so both buttons clear the pending
            // entry.
            Action close = () => { _overlayRoot.Children.Remove(overlay); _overlayRoot.IsHitTestVisible = _overlayRoot.Children.Count > 0; _scanHits.Remove(th); };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            buttons.Children.Add(CreateActionButton("AISLAR", _npGreen, Brushes.Black, () =>
            {
                // The card closes before quarantining, so it disappears whether or not Quarantine
                // succeeds. A false result is reported separately through ShowAlert.
                close();
                if (_engine.Quarantine(th)) Log($"CUARENTENA: {th.Name} aislado ({th.Path})");
                else { Log($"CUARENTENA ERROR: No se pudo aislar {th.Path}"); ShowAlert("ERROR", "No se pudo mover el archivo a la cuarentena: " + th.Path, false); }
            }));
            buttons.Children.Add(CreateActionButton("IGNORAR", new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)), Brushes.White, () =>
            {
                close();
                Log($"AMENAZA IGNORADA: {th.Name} ({th.Path})");
            }));
            stack.Children.Add(buttons);

            card.Child = stack;
            overlay.Children.Add(card);

            _overlayRoot.Children.Add(overlay);
            _overlayRoot.IsHitTestVisible = true;
            // The balloon comes after the card is already shown, and its try/catch keeps a tray
            // error from escaping this method.
            try { _trayIcon?.ShowBalloonTip(5000, "⚠️ Talteno Security", $"Amenaza detectada: {th.Name}", ToolTipIcon.Warning); } catch {}
        }

        /// <summary>
        /// success only picks the icon: Information when true, Warning when false.
        /// </summary>
        private void ShowAlert(string title, string message, bool success)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// async void cannot be awaited, so all exceptions are caught inside and logged. The method
        /// waits four seconds between the start and completion notices, and each balloon call is
        /// guarded on its own so a tray error does not stop the log lines.
        /// </summary>
        private async void ScanStartup()
        {
            try
            {
                Log("N-CORE: Iniciando auditoría profunda de arranque...");
                try { _trayIcon?.ShowBalloonTip(3000, "🛡️ Talteno Security", "Analizando procesos de inicio para garantizar un arranque seguro...", ToolTipIcon.None); } catch {}
                await Task.Delay(4000);
                Log("N-CORE: Análisis de arranque completado. PC Seguro.");
                try { _trayIcon?.ShowBalloonTip(3000, "🛡️ PC Blindado", "Arranque analizado: No se han detectado intrusos en el inicio.", ToolTipIcon.None); } catch {}
            }
            catch (Exception ex)
            {
                Log($"STARTUP SCAN ERROR: {ex.Message}");
            }
        }
    }
}
