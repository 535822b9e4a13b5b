using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace OmniPOS.Desktop
{
    /// <summary>
    /// Enterprise-grade native desktop host for OmniPOS Point of Sale.
    /// Hosts a local streaming HTTP server (127.0.0.1:18080) for zero-error local hosting (bypasses file:// CORS policies),
    /// equipped with taskbar system tray icons and native Microsoft WebView2 windows.
    /// </summary>
    internal static class Program
    {
        private static HttpListener? _listener;
        /// <summary>
        /// Starts at the preferred port. StartLocalServer overwrites it with the port that actually
        /// bound, and Main builds the window URL from it afterwards.
        /// </summary>
        private static int _port = 18080;
        private static Thread? _serverThread;
        /// <summary>
        /// Filled once in Main before the server starts. Request threads only read it afterwards.
        /// </summary>
        private static string _appHtml = "";
        private static byte[]? _icoBytes = null;
        private static byte[]? _pngBytes = null;
        private static NotifyIcon? _trayIcon = null;
        private static ContextMenu? _trayMenu = null;
        private static Icon? _appIcon = null;
        private static MainForm? _mainForm = null;

        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);

        /// <summary>
        /// WinForms and the WebView2 control require a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Enable full Per-Monitor v2 DPI Awareness for crisp high-resolution 4K/QHD text and UI rendering
            try
            {
                // DPI awareness must be set before any window is created, so this runs first in
                // Main. The value -4 is the per-monitor v2 context, which only newer Windows 10
                // builds accept. On older systems the entry point is missing, which throws
                // EntryPointNotFoundException; each call catches its own so the fallbacks still run.
                bool dpiSuccess = false;
                try { dpiSuccess = SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { } // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
                if (!dpiSuccess)
                {
                    // This returns an HRESULT, and 0 (S_OK) means success. It runs when the call
                    // above returned false or threw.
                    try { dpiSuccess = SetProcessDpiAwareness(2) == 0; } catch { } // PROCESS_PER_MONITOR_DPI_AWARE
                    if (!dpiSuccess)
                    {
                        SetProcessDPIAware(); // System DPI Aware fallback
                    }
                }
            }
            catch { }

            // Embed fallback DLL resolver to prevent any Form-Load FileNotFoundException
            AppDomain.CurrentDomain.AssemblyResolve += (sender, resolveArgs) =>
            {
                // The handler must be registered before any method that references WebView2 types
                // is JIT-compiled. RunMainForm constructs MainForm, so Main never touches those
                // types directly.
                try
                {
                    // Only the simple name is kept, so version and public key token are ignored.
                    // Any file or resource with that name satisfies the request.
                    string simpleName = new AssemblyName(resolveArgs.Name).Name!;
                    
                    // 1. Check root folder on disk
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    string pathRoot = Path.Combine(baseDir, simpleName + ".dll");
                    if (File.Exists(pathRoot)) return Assembly.LoadFrom(pathRoot);

                    // 2. Check lib folder on disk
                    string pathLib = Path.Combine(baseDir, "lib", simpleName + ".dll");
                    if (File.Exists(pathLib)) return Assembly.LoadFrom(pathLib);

                    // 3. Check for embedded assembly resources within this main executable
                    var currentAssembly = Assembly.GetExecutingAssembly();
                    // Resources are matched by suffix, so a resource such as "Foo.Bar.dll" also
                    // satisfies a request for "Bar". The first match in enumeration order wins.
                    foreach (var resName in currentAssembly.GetManifestResourceNames())
                    {
                        if (resName.EndsWith(simpleName + ".dll", StringComparison.OrdinalIgnoreCase))
                        {
                            using (Stream? stream = currentAssembly.GetManifestResourceStream(resName))
                            {
                                if (stream != null)
                                {
                                    byte[] rawAssembly = new byte[stream.Length];
                                    stream.Read(rawAssembly, 0, rawAssembly.Length);
                                    return Assembly.Load(rawAssembly);
                                }
                            }
                        }
                    }
                }
                catch { }
                // Returning null lets the runtime raise its normal load failure.
                return null;
            };

            // Register explicit Application User Model ID immediately at startup to control taskbar logo & grouping!
            try
            {
                // This must be set before any window exists so the taskbar groups the process
                // under this ID. MainForm sets the same string again later.
                SetCurrentProcessExplicitAppUserModelID("OmniPOS.Enterprise.Terminal.v5");
            }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 1. Load Application Icon
            _appIcon = LoadAppIcon();

            // 2. Locate and load built HTML UI
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            // Candidate locations are tried in order and the first existing file wins. The last
            // candidate is index.html beside the executable.
            string indexPath = Path.Combine(appDir, "dist-binaries", "index.html");
            if (!File.Exists(indexPath))
            {
                indexPath = Path.Combine(appDir, "dist", "index.html");
            }
            if (!File.Exists(indexPath))
            {
                indexPath = Path.Combine(appDir, "apps-script", "dist", "index.html");
            }
            if (!File.Exists(indexPath))
            {
                indexPath = Path.Combine(appDir, "index.html");
            }

            // Page markup is read once at startup. Editing the file while the app runs has no
            // effect until restart.
            if (File.Exists(indexPath))
            {
                string html = File.ReadAllText(indexPath, Encoding.UTF8);
                
                // Inline Raw Mode Protection: never use Vite dev server for Desktop Native Host
                if (html.Contains("/src/main.tsx") && !indexPath.Contains("dist"))
                {
                    // Try dist folders one more time (case sensitivity or context gap)
                    string alternatePath = Path.Combine(appDir, "dist-binaries", "index.html");
                    if (!File.Exists(alternatePath))
                    {
                        alternatePath = Path.Combine(appDir, "dist", "index.html");
                    }
                    if (File.Exists(alternatePath))
                    {
                        html = File.ReadAllText(alternatePath, Encoding.UTF8);
                    }
                }
                
                _appHtml = html;
            }
            else
            {
                // With no local page, the served HTML immediately redirects the embedded browser
                // to the remote terminal.
                _appHtml = "<html><head><title>OmniPOS Enterprise</title>" +
                           "<meta http-equiv='refresh' content='0;url=https://cloud-terminal.example/app/'>" +
                           "</head><body style='font-family:sans-serif;background:#0f172a;color:#fff;display:flex;align-items:center;justify-content:center;height:100vh;'>" +
                           "<h2>Connecting to OmniPOS Cloud...</h2></body></html>";
            }

            // 3. Pre-load raw adaptive icon bytes for native OS UI resolution support
            LoadIconBytes(appDir);

            // 4. Start local HTTP server on 127.0.0.1:18080 (or next available port)
            StartLocalServer();

            // 5. Setup Taskbar System Tray (NotifyIcon)
            SetupTray();

            // 6. Open main native window
            string targetUrl = $"http://127.0.0.1:{_port}/";
            RunMainForm(targetUrl);

            // Closing the window ends the program too, so the tray icon is removed here as well.
            try { _trayIcon!.Visible = false; } catch { }
        }

        /// <summary>
        /// Kept out of Main so that compiling Main loads no WebView2 type before the resolver is
        /// registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunMainForm(string targetUrl)
        {
            // Application.Run blocks until the form closes or Application.Exit is called from the
            // tray menu.
            _mainForm = new MainForm(targetUrl, _appIcon);
            Application.Run(_mainForm);
        }

        /// <summary>
        /// Never returns null. Any failure or missing file ends at the stock application icon.
        /// </summary>
        private static Icon LoadAppIcon()
        {
            try
            {
                // 1. Absolute Primary: strict high-resolution persistent OmniPOS.ico
                string absoluteIco = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OmniPOS.ico");
                if (File.Exists(absoluteIco))
                {
                    // Asks for the 256×256 image; Icon picks the closest size the file contains.
                    return new Icon(absoluteIco, 256, 256);
                }

                // 2. Secondary Fallback: favicon.ico
                string favicon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "favicon.ico");
                if (File.Exists(favicon))
                {
                    return new Icon(favicon, 256, 256);
                }

                // 3. Last Fallback: embedded executable icon
                Icon? exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (exeIcon != null)
                {
                    return exeIcon;
                }
            }
            catch { }

            return SystemIcons.Application;
        }

        /// <summary>
        /// Missing files leave the byte arrays null, and the matching routes then answer 404.
        /// </summary>
        private static void LoadIconBytes(string appDir)
        {
            try
            {
                string icoPath = Path.Combine(appDir, "OmniPOS.ico");
                if (!File.Exists(icoPath))
                {
                    icoPath = Path.Combine(appDir, "favicon.ico");
                }
                if (File.Exists(icoPath))
                {
                    _icoBytes = File.ReadAllBytes(icoPath);
                }

                string pngPath = Path.Combine(appDir, "icon.png");
                if (!File.Exists(pngPath))
                {
                    pngPath = Path.Combine(appDir, "public", "icon.png");
                }
                if (File.Exists(pngPath))
                {
                    _pngBytes = File.ReadAllBytes(pngPath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Up to 20 consecutive ports are tried, 18080 through 18099. A fresh listener is needed
        /// each time because a failed Start leaves the old one unusable. If none starts, the last
        /// failure is shown and the program ends.
        /// </summary>
        private static void StartLocalServer()
        {
            int startPort = _port;
            Exception? startError = null;
            for (int p = startPort; p < startPort + 20; p++)
            {
                try
                {
                    _listener = new HttpListener();
                    // Both hosts are registered so requests to either name reach the same
                    // listener.
                    _listener.Prefixes.Add($"http://127.0.0.1:{p}/");
                    _listener.Prefixes.Add($"http://localhost:{p}/");
                    _listener.Start();
                    _port = p;
                    break;
                }
                catch (Exception ex)
                {
                    startError = ex;
                    if (_listener != null)
                    {
                        try { _listener.Close(); } catch { }
                    }
                }
            }

            if (_listener == null || !_listener.IsListening)
            {
                MessageBox.Show(
                    $"OmniPOS could not start its local terminal host on ports {startPort} to {startPort + 19}.\r\n\r\nDetails: {startError?.Message}",
                    "OmniPOS Enterprise Notice",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                Environment.Exit(1);
            }

            // A background thread does not keep the process alive after the UI thread leaves
            // Application.Run.
            _serverThread = new Thread(ListenLoop);
            _serverThread.IsBackground = true;
            _serverThread.Start();
        }

        /// <summary>
        /// Stopping or closing the listener makes GetContext throw, which ends the loop.
        /// </summary>
        private static void ListenLoop()
        {
            while (_listener != null && _listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    // Each request is handled on the thread pool so a slow client does not block
                    // accepting the next one.
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        ProcessRequest((HttpListenerContext)state!);
                    }, context);
                }
                catch { break; }
            }
        }

        private static void ProcessRequest(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var response = context.Response;

                string urlPath = request.RawUrl ?? "/";
                // Only the query string is dropped. A fragment never reaches the server, and paths
                // are compared exactly and case-sensitively.
                string path = urlPath.Split('?')[0];

                if (path == "/favicon.ico")
                {
                    if (_icoBytes != null && _icoBytes.Length > 0)
                    {
                        response.ContentType = "image/x-icon";
                        response.ContentLength64 = _icoBytes.Length;
                        response.OutputStream.Write(_icoBytes, 0, _icoBytes.Length);
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
                else if (path == "/icon.png" || path == "/logo.png")
                {
                    if (_pngBytes != null && _pngBytes.Length > 0)
                    {
                        response.ContentType = "image/png";
                        response.ContentLength64 = _pngBytes.Length;
                        response.OutputStream.Write(_pngBytes, 0, _pngBytes.Length);
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
                else if (path == "/manifest.json" || path == "/manifest.webmanifest")
                {
                    string manifestJson = "{\"name\":\"OmniPOS Enterprise\",\"short_name\":\"OmniPOS\",\"start_url\":\"/\",\"display\":\"standalone\",\"theme_color\":\"#0f172a\",\"background_color\":\"#0f172a\",\"icons\":[{\"src\":\"/icon.png\",\"sizes\":\"256x256\",\"type\":\"image/png\"},{\"src\":\"/favicon.ico\",\"sizes\":\"48x48 32x32 16x16\",\"type\":\"image/x-icon\"}]}";
                    byte[] manifestBytes = Encoding.UTF8.GetBytes(manifestJson);
                    response.ContentType = "application/manifest+json";
                    response.ContentLength64 = manifestBytes.Length;
                    response.OutputStream.Write(manifestBytes, 0, manifestBytes.Length);
                }
                else if (path == "/ping")
                {
                    byte[] pingBytes = Encoding.UTF8.GetBytes("{\"status\":\"ok\",\"service\":\"OmniPOS Desktop Host Service\"}");
                    response.ContentType = "application/json";
                    response.ContentLength64 = pingBytes.Length;
                    response.OutputStream.Write(pingBytes, 0, pingBytes.Length);
                }
                else
                {
                    // Every unmatched path gets the app page, so client-side routes such as
                    // "/settings" load the same HTML.
                    byte[] bytes = Encoding.UTF8.GetBytes(_appHtml);
                    response.ContentType = "text/html; charset=utf-8";
                    response.ContentLength64 = bytes.Length;
                    // Prevents the embedded browser from showing a cached page after the bundled
                    // HTML changes.
                    response.AddHeader("Cache-Control", "no-cache, no-store, must-revalidate");
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                // Closing the output stream sends the response. The 404 branches write no body but
                // still need this close.
                response.OutputStream.Close();
            }
            catch { }
        }

        /// <summary>
        /// Must run on the UI thread before Application.Run so the tray menu events are pumped.
        /// </summary>
        private static void SetupTray()
        {
            _trayMenu = new ContextMenu();
            _trayMenu.MenuItems.Add("Show OmniPOS", (s, e) => {
                if (_mainForm != null)
                {
                    _mainForm.WindowState = FormWindowState.Maximized;
                    _mainForm.Activate();
                    _mainForm.BringToFront();
                }
            });
            _trayMenu.MenuItems.Add("-");
            _trayMenu.MenuItems.Add("Exit OmniPOS", (s, e) => {
                // Hiding the icon before exit avoids a stale tray icon. Stopping the listener ends
                // ListenLoop.
                try { _trayIcon!.Visible = false; } catch { }
                try { _listener?.Stop(); } catch { }
                Application.Exit();
            });

            _trayIcon = new NotifyIcon()
            {
                Text = "OmniPOS Enterprise Edition",
                Icon = _appIcon,
                ContextMenu = _trayMenu,
                Visible = true
            };

            // Same restore as the "Show OmniPOS" menu item.
            _trayIcon.DoubleClick += (s, e) => {
                if (_mainForm != null)
                {
                    _mainForm.WindowState = FormWindowState.Maximized;
                    _mainForm.Activate();
                    _mainForm.BringToFront();
                }
            };
        }
    }
}
