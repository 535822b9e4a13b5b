/*
 * Installs the OmniPOS program files either silently or through a form. When any argument is /S or
 * /SILENT in any letter case, Main writes each bundled file into Programs\OmniPOS under the user's
 * local application data folder, then adds a desktop shortcut through
 * InstallerForm.CreateShortcut. Otherwise it runs InstallerForm with no further work here. An
 * exception anywhere in the silent path stops the remaining steps.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace OmniPOS.Installer {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            // Other arguments are ignored, so "/s extra" still selects the silent path.
            bool isSilent = false;
            foreach(string arg in args) {
                if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase) || 
                    arg.Equals("/SILENT", StringComparison.OrdinalIgnoreCase)) {
                    isSilent = true;
                }
            }
            
            // The silent path shows no window and reports only through the exit code.
            if (isSilent) {
                string targetDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "OmniPOS");
                
                try {
                    if (!Directory.Exists(targetDir)) {
                        Directory.CreateDirectory(targetDir);
                    }
                    
                    ExtractSilentResource("OmniPOS.exe", Path.Combine(targetDir, "OmniPOS.exe"));
                    ExtractSilentResource("Microsoft.Web.WebView2.WinForms.dll", Path.Combine(targetDir, "Microsoft.Web.WebView2.WinForms.dll"));
                    ExtractSilentResource("Microsoft.Web.WebView2.Core.dll", Path.Combine(targetDir, "Microsoft.Web.WebView2.Core.dll"));
                    ExtractSilentResource("WebView2Loader.dll", Path.Combine(targetDir, "WebView2Loader.dll"));
                    ExtractSilentResource("index.html", Path.Combine(targetDir, "index.html"));
                    ExtractSilentResource("OmniPOS.ico", Path.Combine(targetDir, "OmniPOS.ico"));
                    ExtractSilentResource("favicon.ico", Path.Combine(targetDir, "favicon.ico"));
                    ExtractSilentResource("icon.png", Path.Combine(targetDir, "icon.png"));
                    ExtractSilentResource("uninstall.exe", Path.Combine(targetDir, "uninstall.exe"));
                    
                    // Create Desktop Shortcut
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    string shortcutPath = Path.Combine(desktop, "OmniPOS Enterprise.lnk");
                    // The shortcut's target and icon are files written just above, so an exception
                    // during extraction means no shortcut is created.
                    InstallerForm.CreateShortcut(shortcutPath, 
                        Path.Combine(targetDir, "OmniPOS.exe"), 
                        targetDir, 
                        "OmniPOS Enterprise", 
                        Path.Combine(targetDir, "OmniPOS.ico"));
                } catch {
                    // A partial install ends with a failure code for the caller.
                    Environment.ExitCode = 1;
                }
            } else {
                Application.Run(new InstallerForm());
            }
        }
        
        /// <summary>
        /// Embedded resource names carry a namespace prefix, so a suffix match lets "index.html"
        /// find a resource such as "OmniPOS.Installer.index.html". The first matching name with a
        /// readable stream wins, and FileMode.Create overwrites an existing file at outputPath.
        /// </summary>
        private static void ExtractSilentResource(string resourceName, string outputPath) {
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (var name in asm.GetManifestResourceNames()) {
                if (name.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase)) {
                    using (Stream stream = asm.GetManifestResourceStream(name)) {
                        // A null stream moves on to the next matching name instead of returning.
                        if (stream != null) {
                            using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write)) {
                                stream.CopyTo(fs);
                            }
                            return;
                        }
                    }
                }
            }
            // When no resource matched, files beside the installer are used, with lib checked
            // before dist-binaries; the copy overwrites any existing target.
            string lib = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib", resourceName);
            if (File.Exists(lib)) {
                File.Copy(lib, outputPath, true);
            } else {
                // If neither folder holds the file, nothing is written and no exception is raised.
                string dist = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dist-binaries", resourceName);
                if (File.Exists(dist)) {
                    File.Copy(dist, outputPath, true);
                }
            }
        }
    }
}
