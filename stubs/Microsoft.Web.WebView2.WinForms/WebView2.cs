// Stand-in for Microsoft.Web.WebView2.WinForms, the control of NuGet's Microsoft.Web.WebView2 that
// hosts the Windows-only Edge WebView2 engine, with only the members that OmniPOS calls. It renders
// no page: it shows the address that it navigated to.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri _source;

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Setting it raises NavigationStarting; a cancelled navigation keeps the old address.
        /// </summary>
        public Uri Source
        {
            get { return _source; }
            set
            {
                if (CoreWebView2 != null && CoreWebView2.RaiseNavigationStarting(value.ToString()))
                {
                    _source = value;
                    Invalidate();
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_source != null)
            {
                TextRenderer.DrawText(e.Graphics, _source.ToString(), Font, new Point(8, 8), Color.White);
            }
        }
    }
}
