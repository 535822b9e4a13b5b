using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace OmniPOS.Desktop
{
    /// <summary>
    /// Core native Windows Form window enclosing the WebView2 browser control.
    /// Provides a native-window UX that hides the browser chrome.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Assigned in InitializeComponent, which the constructor always runs, so the
        /// null-forgiving initializer never survives to first use.
        /// </summary>
        private WebView2 _webView = null!;
        private string _targetUrl;
        private Icon? _appIcon = null;

        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

        /// <summary>
        /// The icon may be null; the form then keeps the default Windows Forms icon. The url is
        /// what gets loaded on Load and is also what the default-browser fallback opens.
        /// </summary>
        public MainForm(string url, Icon? icon)
        {
            _targetUrl = url;
            _appIcon = icon;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            // Set process AppUserModelID so Windows taskbar groups it as a unique application with our logo
            try
            {
                SetCurrentProcessExplicitAppUserModelID("OmniPOS.Enterprise.Terminal.v5");
            }
            catch { }

            this.Text = "OmniPOS Enterprise Edition - Point of Sale";
            this.WindowState = FormWindowState.Maximized;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42); // Match splash/dark slate color #0f172a

            // Apply application icon
            if (_appIcon != null)
            {
                this.Icon = _appIcon;
            }

            // Initialize WebView2 control
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(15, 23, 42)
            };
            this.Controls.Add(_webView);

            this.Load += MainForm_Load;
        }

        /// <summary>
        /// This is async void because it is an event handler. Every failure from engine creation
        /// through navigation setup must be caught here, or it would escape to the UI thread's
        /// message loop.
        /// </summary>
        private async void MainForm_Load(object? sender, EventArgs e)
        {
            try
            {
                // Configure WebView2 environment with custom user data folder
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "OmniPOS", "WebView2Data"
                );

                // If creating the folder fails, that failure is swallowed. Any real problem then
                // surfaces from CreateAsync below and lands in the fallback dialog.
                if (!Directory.Exists(userDataFolder))
                {
                    try { Directory.CreateDirectory(userDataFolder); } catch { }
                }

                // Passing null for the browser folder lets WebView2 locate the installed runtime.
                // A missing runtime throws here and leads to the default-browser offer.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                // CoreWebView2 is only usable after this await completes, so every Settings and
                // event line below depends on this order.
                await _webView.EnsureCoreWebView2Async(env);

                // Customize WebView2 settings for native standalone app (no browser chrome)
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false; // Disable dev tools for production security
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = false; // Raw fixed POS zoom
                
                // Grant native permissions (Camera, Microphone, Clipboard read)
                _webView.CoreWebView2.PermissionRequested += (s, args) =>
                {
                    // Only these three kinds are granted, and only to the local terminal host's own
                    // origin. Any other request keeps the engine's default state and is neither
                    // allowed nor denied here.
                    if ((args.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                        args.PermissionKind == CoreWebView2PermissionKind.Camera ||
                        args.PermissionKind == CoreWebView2PermissionKind.ClipboardRead) &&
                        Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? origin) &&
                        Uri.Compare(origin, new Uri(_targetUrl), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        args.State = CoreWebView2PermissionState.Allow;
                    }
                };

                // Intercept navigation to block the Super Administrator portal
                _webView.CoreWebView2.NavigationStarting += (s, args) =>
                {
                    // A missing Uri becomes the empty string, which matches neither pattern, so
                    // that navigation proceeds.
                    string uri = args.Uri ?? "";
                    // The match is a case-insensitive substring test over the whole URI, query
                    // string included. For example, "/SuperAdmin" and "x/superadmin/y" both match.
                    bool isSuperAdmin = uri.ToLowerInvariant().Contains("/superadmin") ||
                                       uri.ToLowerInvariant().Contains("superadmin/");

                    if (isSuperAdmin)
                    {
                        // Cancelling must happen inside the handler, before it returns. The dialog
                        // below blocks until dismissed, but the navigation has already been
                        // cancelled.
                        args.Cancel = true;
                        MessageBox.Show(
                            "Access Denied: The Super Administrator SaaS Management Portal is restricted.\r\nPOS terminal operators can only access their store terminal and settings.",
                            "OmniPOS Security Notice",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning
                        );
                    }
                };

                // Disable default browser keyboard accelerators (Ctrl+P, F5, Alt+Left) to ensure POS stability
                _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;

                // Navigate to the local terminal host
                _webView.Source = new Uri(_targetUrl);
            }
            catch (Exception ex)
            {
                // This also runs for failures after the engine started, such as an invalid
                // _targetUrl, not only for a missing runtime.
                var result = MessageBox.Show(
                    $"OmniPOS Enterprise uses the Microsoft WebView2 Engine for high performance native desktop rendering.\r\n\r\n" +
                    $"Details: {ex.Message}\r\n\r\n" +
                    $"Would you like to open OmniPOS in your default browser?",
                    "OmniPOS Enterprise Notice",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information
                );

                if (result == DialogResult.Yes)
                {
                    // Process.Start on a URL string relies on shell execution, which is the
                    // default on .NET Framework.
                    try { Process.Start(_targetUrl); } catch { }
                }
            }
        }
    }
}
