// Stand-in for CefSharp.WinForms (embedded Chromium, a renderer that is not served here).
// The browser control fetches the page and shows its address and its text; it runs no script.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class CefSettings
    {
        public string LogFile { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string UserAgent { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private class MainFrame : IFrame
        {
            public bool IsMain => true;
        }

        private readonly TextBox _address = new TextBox { Dock = DockStyle.Top, ReadOnly = true };
        private readonly TextBox _content = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical };

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        /// <summary>
        /// This stub never calls the handler, unlike CefSharp, which calls it when a context menu
        /// is about to open.
        /// </summary>
        public IContextMenuHandler MenuHandler { get; set; }

        public string Address { get; private set; }

        public ChromiumWebBrowser(string address)
        {
            Controls.Add(_content);
            Controls.Add(_address);
            Load(address);
        }

        public void Load(string url)
        {
            Address = url;
            _address.Text = url;
            Task.Run(() =>
            {
                string text;
                try
                {
                    using (var client = new WebClient())
                    {
                        text = client.DownloadString(url);
                    }
                    text = Regex.Replace(Regex.Replace(text, "<[^>]+>", " "), @"[ \t]+", " ").Trim();
                }
                catch (Exception ex)
                {
                    text = ex.Message;
                }
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(new Action(() => _content.Text = text));
                }
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(new MainFrame(), url));
            });
        }
    }
}
