// Stand-in for Microsoft.Web.WebView2.Core, the Windows-only Edge WebView2 engine of NuGet's
// Microsoft.Web.WebView2, with only the members that OmniPOS calls. It renders nothing: it makes the
// user data folder, keeps the settings and raises NavigationStarting for each address set.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        /// <summary>
        /// As the engine does, the returned task faults when the user data folder can't be made.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }
    }

    public class CoreWebView2
    {
        internal CoreWebView2()
        {
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

#pragma warning disable CS0067 // no page asks for a permission here, so this is never raised
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore CS0067

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        /// <summary>
        /// Returns false when a handler cancelled the navigation.
        /// </summary>
        internal bool RaiseNavigationStarting(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            return !args.Cancel;
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public enum CoreWebView2PermissionKind
    {
        Microphone = 1,
        Camera = 2,
        ClipboardRead = 6
    }

    public enum CoreWebView2PermissionState
    {
        Default,
        Allow
    }
}
