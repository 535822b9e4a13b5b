/*
 * Runs a single-window setup wizard that copies an application's files into a chosen folder, then
 * adds shortcuts and a per-user uninstall entry in the registry. Clicking Install checks the path,
 * locks the inputs and starts a background thread running InstallWorker. InstallWorker stops
 * running instances, writes each file through ExtractResource (an embedded resource first, else a
 * copy from disk), then calls CreateShortcut and writes the registry. Progress reaches the UI
 * thread through UpdateProgress and Invoke. The _isInstalling and _isFinished flags are shared by
 * the click handler and the worker, and after a successful install the same button acts as Finish.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

namespace OmniPOS.Installer
{
    /// <summary>
    /// The Install button carries the whole flow: a first click starts installation, and after
    /// success the click launches the installed app and closes the form.
    /// </summary>
    public class InstallerForm : Form
    {
        private Label lblHeaderTitle;
        private Label lblHeaderSubtitle;
        private Panel pnlHeader;
        
        private Label lblDestination;
        private TextBox txtDestination;
        private Button btnBrowse;
        
        private CheckBox chkDesktopShortcut;
        private CheckBox chkStartMenu;
        private CheckBox chkLaunchOnFinish;
        
        private ProgressBar progressBar;
        private Label lblStatus;
        
        private Button btnInstall;
        private Button btnCancel;
        
        private Panel pnlMain;
        
        /// <summary>
        /// Set on the UI thread when installation starts and cleared only on the error path, so
        /// clicks during a running or finished install do nothing.
        /// </summary>
        private bool _isInstalling = false;
        /// <summary>
        /// Set only by the worker, through Invoke, after every step has succeeded; it switches
        /// BtnInstall_Click into its Finish behaviour.
        /// </summary>
        private bool _isFinished = false;

        public InstallerForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds every control in code at fixed pixel positions on a fixed-size, non-resizable
        /// dialog, so moving one control means adjusting its neighbours' coordinates by hand.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "OmniPOS Enterprise Edition v5.4.0 Setup";
            this.Size = new Size(580, 440);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // Set the setup window's own icon if the .ico file is present
            try
            {
                string setupIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OmniPOS.ico");
                if (File.Exists(setupIconPath))
                {
                    this.Icon = new Icon(setupIconPath, 256, 256);
                }
            }
            catch { }

            // Header
            pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 85,
                BackColor = Color.FromArgb(15, 23, 42)
            };

            lblHeaderTitle = new Label
            {
                Text = "OmniPOS Enterprise Edition Setup",
                Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(248, 250, 252),
                Location = new Point(20, 16),
                AutoSize = true
            };

            lblHeaderSubtitle = new Label
            {
                Text = "Install offline multi-branch Point of Sale on your Windows system",
                Font = new Font("Segoe UI", 8.75F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(22, 46),
                AutoSize = true
            };

            pnlHeader.Controls.Add(lblHeaderTitle);
            pnlHeader.Controls.Add(lblHeaderSubtitle);

            // Main Panel
            pnlMain = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24)
            };

            // Folder Selection
            lblDestination = new Label
            {
                Text = "Installation Folder:",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(30, 41, 59),
                Location = new Point(24, 105),
                AutoSize = true
            };

            string defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "OmniPOS");
            txtDestination = new TextBox
            {
                Text = defaultPath,
                Location = new Point(24, 130),
                Width = 410,
                Font = new Font("Segoe UI", 9F)
            };

            btnBrowse = new Button
            {
                Text = "Browse...",
                Location = new Point(444, 128),
                Width = 90,
                Height = 26,
                BackColor = Color.FromArgb(241, 245, 249),
                FlatStyle = FlatStyle.System
            };
            btnBrowse.Click += (s, e) =>
            {
                using (var fbd = new FolderBrowserDialog())
                {
                    fbd.Description = "Select Destination Folder for OmniPOS";
                    if (fbd.ShowDialog() == DialogResult.OK)
                    {
                        txtDestination.Text = Path.Combine(fbd.SelectedPath, "OmniPOS");
                    }
                }
            };

            // Options
            chkDesktopShortcut = new CheckBox
            {
                Text = "Create Desktop Shortcut",
                Checked = true,
                Location = new Point(24, 175),
                AutoSize = true,
                ForeColor = Color.FromArgb(51, 65, 85)
            };

            chkStartMenu = new CheckBox
            {
                Text = "Create Start Menu Folder & Shortcut",
                Checked = true,
                Location = new Point(24, 205),
                AutoSize = true,
                ForeColor = Color.FromArgb(51, 65, 85)
            };

            chkLaunchOnFinish = new CheckBox
            {
                Text = "Launch OmniPOS Enterprise when setup closes",
                Checked = true,
                Location = new Point(24, 235),
                AutoSize = true,
                ForeColor = Color.FromArgb(51, 65, 85)
            };

            // Progress UI
            progressBar = new ProgressBar
            {
                Location = new Point(24, 275),
                Width = 510,
                Height = 20,
                Visible = false
            };

            lblStatus = new Label
            {
                Text = "Ready to install. Click Install to begin setup.",
                Location = new Point(24, 302),
                Width = 510,
                Height = 20,
                ForeColor = Color.FromArgb(100, 116, 139)
            };

            // Action Buttons
            btnInstall = new Button
            {
                Text = "Install",
                Location = new Point(344, 350),
                Width = 95,
                Height = 32,
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                FlatStyle = FlatStyle.System
            };
            btnInstall.Click += BtnInstall_Click;

            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(449, 350),
                Width = 85,
                Height = 32,
                BackColor = Color.FromArgb(241, 245, 249),
                FlatStyle = FlatStyle.System
            };
            btnCancel.Click += (s, e) =>
            {
                this.Close();
            };

            // Add controls to the form
            this.Controls.Add(btnInstall);
            this.Controls.Add(btnCancel);
            this.Controls.Add(lblStatus);
            this.Controls.Add(progressBar);
            this.Controls.Add(chkLaunchOnFinish);
            this.Controls.Add(chkStartMenu);
            this.Controls.Add(chkDesktopShortcut);
            this.Controls.Add(btnBrowse);
            this.Controls.Add(txtDestination);
            this.Controls.Add(lblDestination);
            this.Controls.Add(pnlHeader);
        }

        /// <summary>
        /// Handles both roles of the Install button, chosen by _isFinished and _isInstalling.
        /// </summary>
        private void BtnInstall_Click(object sender, EventArgs e)
        {
            // Finish path: the destination box is still disabled from the install, so its text is
            // the folder that was installed to.
            if (_isFinished)
            {
                // Launch app if selected and close
                if (chkLaunchOnFinish.Checked)
                {
                    string targetExe = Path.Combine(txtDestination.Text.Trim(), "OmniPOS.exe");
                    if (File.Exists(targetExe))
                    {
                        // The app is started with the install folder as its working directory, and
                        // only if its exe actually exists there.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = targetExe,
                            WorkingDirectory = txtDestination.Text.Trim()
                        });
                    }
                }
                this.Close();
                return;
            }

            // Guards against a repeat click while the worker runs, in addition to the button being
            // disabled below.
            if (_isInstalling) return;

            // Trimming turns a whitespace-only path into an empty one, which is rejected; any
            // other bad path is not checked here and surfaces as an exception in the worker.
            string targetDir = txtDestination.Text.Trim();
            if (string.IsNullOrEmpty(targetDir))
            {
                MessageBox.Show("Please specify a valid installation directory.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // All UI state changes happen before the thread starts, so the worker never races with
            // them.
            _isInstalling = true;
            btnInstall.Enabled = false;
            btnBrowse.Enabled = false;
            txtDestination.Enabled = false;
            progressBar.Visible = true;
            // Progress runs 10, 15, 30, 50, 65, 75, 85, 95, then 100, all inside the bar's default
            // 0 to 100 range.
            progressBar.Value = 10;
            lblStatus.Text = "Preparing installation directory...";

            // Run installation in a separate thread to prevent UI block
            System.Threading.Thread installThread = new System.Threading.Thread(() =>
            {
                // targetDir was copied into a local string, so later edits to the text box cannot
                // change where the worker writes.
                InstallWorker(targetDir);
            });
            // A background thread does not keep the process alive, so closing the form with Cancel
            // can end setup part-way through copying.
            installThread.IsBackground = true;
            installThread.Start();
        }

        /// <summary>
        /// Runs on the worker thread. The steps run in order, and the first exception that is not
        /// caught locally skips every later step and goes to the catch block below.
        /// </summary>
        private void InstallWorker(string targetDir)
        {
            try
            {
                // 0. Kill running OmniPOS instances to avoid file-lock extraction failures
                foreach (var proc in Process.GetProcessesByName("OmniPOS"))
                {
                    // Kill only starts the termination, so the exit is awaited before files are replaced.
                    try { proc.Kill(); proc.WaitForExit(); } catch { }
                }

                // 1. Create target directory
                if (!Directory.Exists(targetDir))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(targetDir);
                }

                // 2. Extract OmniPOS.exe
                UpdateProgress(15, "Extracting OmniPOS desktop executable...");
                // ExtractResource writes nothing and raises no error when a source is not found,
                // so an absent file is skipped and progress continues.
                ExtractResource("OmniPOS.exe", Path.Combine(targetDir, "OmniPOS.exe"));

                // 3. Extract WebView2 runtime libraries
                UpdateProgress(30, "Extracting WebView2 desktop runtime libraries...");
                ExtractResource("Microsoft.Web.WebView2.WinForms.dll", Path.Combine(targetDir, "Microsoft.Web.WebView2.WinForms.dll"));
                ExtractResource("Microsoft.Web.WebView2.Core.dll", Path.Combine(targetDir, "Microsoft.Web.WebView2.Core.dll"));
                ExtractResource("WebView2Loader.dll", Path.Combine(targetDir, "WebView2Loader.dll"));

                // Create runtime import folders
                try
                {
                    // A second copy of the loader goes under runtimes\win-x64\native; any failure
                    // here is swallowed so this extra copy never stops the install.
                    string nativeDir = Path.Combine(targetDir, "runtimes", "win-x64", "native");
                    if (!Directory.Exists(nativeDir)) Directory.CreateDirectory(nativeDir);
                    ExtractResource("WebView2Loader.dll", Path.Combine(nativeDir, "WebView2Loader.dll"));
                }
                catch { }

                // 4. Extract self-contained app bundle HTML
                UpdateProgress(50, "Extracting single-file application bundle...");
                ExtractResource("index.html", Path.Combine(targetDir, "index.html"));

                // 5. Extract assets
                UpdateProgress(65, "Extracting icons and visual assets...");
                ExtractResource("OmniPOS.ico", Path.Combine(targetDir, "OmniPOS.ico"));
                ExtractResource("favicon.ico", Path.Combine(targetDir, "favicon.ico"));
                ExtractResource("icon.png", Path.Combine(targetDir, "icon.png"));

                // 6. Extract uninstaller
                UpdateProgress(75, "Extracting uninstaller and utilities...");
                ExtractResource("uninstall.exe", Path.Combine(targetDir, "uninstall.exe"));

                // 7. Create README.txt
                string readme = "OmniPOS Enterprise Edition v5.4.0\r\n===================================\r\n\r\nA modern, offline-first, multi-branch Point of Sale and Inventory Management System.\r\n\r\nFeatures:\r\n- Lightning Fast Offline POS Register\r\n- Full Cashier & Manager RBAC Security\r\n- Dual-Screen Customer Display\r\n- Multi-Language Support (English, Khmer, Spanish, Arabic, Hindi, Chinese)\r\n- Automatic Invoice & Thermal Receipt Printing\r\n- Google Sheets Live Cloud Gateway Sync\r\n\r\n";
                // The README is overwritten on every run; Encoding.UTF8 writes a byte-order mark
                // at the start.
                File.WriteAllText(Path.Combine(targetDir, "README.txt"), readme, System.Text.Encoding.UTF8);

                // 8. Create shortcuts with the application icon
                UpdateProgress(85, "Creating Windows shortcuts with application icon...");
                string targetExe = Path.Combine(targetDir, "OmniPOS.exe");
                string icoFile = Path.Combine(targetDir, "OmniPOS.ico");
                string iconRef = File.Exists(icoFile) ? icoFile : (targetExe + ",0"); // Prefer the installed .ico file, else the exe's own icon
                
                if (chkDesktopShortcut.Checked)
                {
                    // DesktopDirectory is the current user's desktop, so the shortcut is per-user.
                    string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    string shortcutPath = Path.Combine(desktopDir, "OmniPOS Enterprise.lnk");
                    CreateShortcut(shortcutPath, targetExe, targetDir, "OmniPOS Enterprise Point of Sale", iconRef);
                }

                if (chkStartMenu.Checked)
                {
                    // StartMenu is also the current user's folder; the shortcuts go into a
                    // subfolder under its Programs folder.
                    string startMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                    string folderPath = Path.Combine(startMenuDir, "Programs", "OmniPOS Enterprise");
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }
                    string shortcutPath = Path.Combine(folderPath, "OmniPOS Enterprise.lnk");
                    CreateShortcut(shortcutPath, targetExe, targetDir, "OmniPOS Enterprise Point of Sale", iconRef);

                    string uninstallShortcut = Path.Combine(folderPath, "Uninstall OmniPOS.lnk");
                    // The uninstall shortcut always uses the first icon embedded in uninstall.exe
                    // rather than iconRef.
                    CreateShortcut(uninstallShortcut, Path.Combine(targetDir, "uninstall.exe"), targetDir, "Uninstall OmniPOS Enterprise", Path.Combine(targetDir, "uninstall.exe") + ",0");
                }

                // 9. Registry Uninstall Entry (Control Panel -> Add/Remove Programs)
                UpdateProgress(95, "Registering Windows Add/Remove entry...");
                // Registry failures are swallowed, so a missing Programs-list entry never fails
                // the install.
                try
                {
                    // Per-user registration under CurrentUser; no elevation required
                    using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                    {
                        // OpenSubKey returns null when the Uninstall key does not exist, and in
                        // that case no entry is written.
                        if (uninstallKey != null)
                        {
                            // CreateSubKey opens the key if it already exists, so reinstalling
                            // overwrites the same values instead of adding a duplicate entry.
                            using (RegistryKey appKey = uninstallKey.CreateSubKey("OmniPOS"))
                            {
                                appKey.SetValue("DisplayName", "OmniPOS Enterprise Edition");
                                appKey.SetValue("DisplayVersion", "5.4.0");
                                appKey.SetValue("Publisher", "Example Retail Software");
                                appKey.SetValue("InstallLocation", targetDir);
                                // The path is quoted so an install folder containing spaces still
                                // runs as one command.
                                appKey.SetValue("UninstallString", "\"" + Path.Combine(targetDir, "uninstall.exe") + "\"");
                                appKey.SetValue("DisplayIcon", iconRef);
                                // These two DWORD flags set to 1 hide the Modify and Repair
                                // options for this entry in the Programs list.
                                appKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                                appKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                            }
                        }
                    }
                }
                catch { }

                // Complete
                UpdateProgress(100, "Installation completed successfully!");
                
                // Invoke runs this block on the UI thread and blocks the worker until it
                // completes.
                this.Invoke(new MethodInvoker(() =>
                {
                    _isFinished = true;
                    btnInstall.Text = "Finish";
                    btnInstall.Enabled = true;
                    // With Cancel hidden, Finish and the window's close box are the only ways left
                    // to close the form.
                    btnCancel.Visible = false;
                    lblStatus.ForeColor = Color.FromArgb(16, 185, 129);
                    lblStatus.Text = "Installation finished successfully! Click Finish to complete.";
                }));
            }
            catch (Exception ex)
            {
                // Clearing _isInstalling and re-enabling the inputs lets the user retry after an
                // error. Files already copied stay in place. A form that Cancel has already closed
                // can't be invoked, and then no one is left to tell.
                try
                {
                    this.Invoke(new MethodInvoker(() =>
                    {
                        _isInstalling = false;
                        btnInstall.Enabled = true;
                        btnBrowse.Enabled = true;
                        txtDestination.Enabled = true;
                        lblStatus.ForeColor = Color.FromArgb(239, 68, 68);
                        lblStatus.Text = "Installation error: " + ex.Message;
                        MessageBox.Show("An error occurred during installation: " + ex.Message, "Setup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
                catch { }
            }
        }

        /// <summary>
        /// Called from the worker; when off the UI thread it re-enters itself through Invoke, which
        /// waits for the update. A value outside 0 to 100 would throw and end the install through
        /// the worker's catch.
        /// </summary>
        private void UpdateProgress(int value, string text)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => UpdateProgress(value, text)));
            }
            else
            {
                progressBar.Value = value;
                lblStatus.Text = text;
            }
        }

        /// <summary>
        /// Looks for the file first among the assembly's embedded resources, then on disk in the
        /// base folder, then in dist-binaries, then in lib. The first source found is written to
        /// outputPath.
        /// </summary>
        private void ExtractResource(string resourceName, string outputPath)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string foundResource = null;
            
            // Search for resource containing the file name
            foreach (string r in assembly.GetManifestResourceNames())
            {
                // Matching is a case-insensitive suffix test and the first match in manifest order
                // wins, so a name such as X.Resources.OmniPOS.exe matches a request for
                // OmniPOS.exe.
                if (r.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase))
                {
                    foundResource = r;
                    break;
                }
            }

            if (foundResource != null)
            {
                using (Stream resStream = assembly.GetManifestResourceStream(foundResource))
                {
                    if (resStream != null)
                    {
                        // FileMode.Create truncates an existing file, which is why running
                        // instances are stopped before their exe is replaced.
                        using (FileStream fileOut = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                        {
                            resStream.CopyTo(fileOut);
                        }
                        // Returns only after a successful copy; a null stream falls through to the
                        // disk lookups.
                        return;
                    }
                }
            }

            // Fallback to local file if resource is missing
            string localFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, resourceName);
            // If none of the three disk locations has the file, nothing is written and the method
            // returns quietly.
            if (File.Exists(localFile))
            {
                File.Copy(localFile, outputPath, true);
            }
            else
            {
                string localDist = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dist-binaries", resourceName);
                if (File.Exists(localDist))
                {
                    File.Copy(localDist, outputPath, true);
                }
                else
                {
                    string localLib = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib", resourceName);
                    if (File.Exists(localLib))
                    {
                        File.Copy(localLib, outputPath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Makes a .lnk file through the WScript.Shell COM object, and if that fails, through a
        /// PowerShell command using the same object.
        /// </summary>
        public static void CreateShortcut(string shortcutPath, string targetPath, string workingDir, string description, string iconLocation = null)
        {
            // A null or empty icon falls back to the target's first embedded icon, for example
            // C:\App\OmniPOS.exe,0.
            if (string.IsNullOrEmpty(iconLocation))
            {
                iconLocation = targetPath + ",0";
            }

            try
            {
                // Method 1: Native COM Automation
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                // GetTypeFromProgID returns null when the ProgID is not registered, and then the
                // PowerShell route is used.
                if (t != null)
                {
                    // dynamic binds the COM calls at run time, so any failure in them is caught
                    // below and also leads to the PowerShell route.
                    dynamic shell = Activator.CreateInstance(t);
                    var shortcut = shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = targetPath;
                    shortcut.WorkingDirectory = workingDir;
                    shortcut.Description = description;
                    shortcut.IconLocation = iconLocation;
                    shortcut.Save();
                    // Returning here keeps the PowerShell route from writing the shortcut a second
                    // time.
                    return;
                }
            }
            catch { }

            // Method 2: Standard PowerShell fallback
            try
            {
                // Every value goes inside single quotes, where PowerShell reads a doubled quote as
                // one quote, so a path like O'Neil becomes 'O''Neil'.
                string psCmd = string.Format(
                    "$s=(New-Object -COM WScript.Shell).CreateShortcut('{0}');$s.TargetPath='{1}';$s.WorkingDirectory='{2}';$s.Description='{3}';$s.IconLocation='{4}';$s.Save()",
                    shortcutPath.Replace("'", "''"),
                    targetPath.Replace("'", "''"),
                    workingDir.Replace("'", "''"),
                    description.Replace("'", "''"),
                    iconLocation.Replace("'", "''"));
                    
                // Runs without a profile or any prompt, and with no visible window.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -Command \"" + psCmd + "\"",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // The process is started but not awaited and its exit code is not read, so this
                // returns before the shortcut exists, and a failure here goes unreported.
                Process.Start(psi);
            }
            catch { }
        }
    }
}
