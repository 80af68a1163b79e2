// Stand-in for CefSharp (embedded Chromium, a renderer that is not served here).
// Only the types and members that IrisUserAgent calls; no page is rendered.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CefSharp
{
    public enum LogSeverity
    {
        Verbose,
        Info,
    }

    public enum CefMenuCommand
    {
        NotFound = -1,
    }

    [Flags]
    public enum CefEventFlags
    {
        None = 0,
    }

    public interface IWebBrowser { }
    public interface IBrowser { }
    public interface IContextMenuParams { }
    public interface IRunContextMenuCallback { }

    public interface IFrame
    {
        bool IsMain { get; }
    }

    public interface IMenuModel
    {
        bool Clear();
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame, string url)
        {
            Frame = frame;
            Url = url;
        }

        public IFrame Frame { get; private set; }
        public string Url { get; private set; }
    }

    /// <summary>Completes when the cookies have been deleted.</summary>
    public class TaskDeleteCookiesCallback
    {
        private readonly TaskCompletionSource<int> _source = new TaskCompletionSource<int>();

        public Task<int> Task => _source.Task;

        internal void OnComplete(int numDeleted) => _source.TrySetResult(numDeleted);
    }

    /// <summary>The browser's cookie store: the stand-in keeps no cookies across loads.</summary>
    public class CookieManager
    {
        /// <summary>
        /// This stub deletes nothing and completes the callback at once with a count of 0, unlike
        /// CefSharp, whose cookie manager removes the matching cookies and reports how many it
        /// deleted.
        /// </summary>
        public bool DeleteCookies(string url, string name, TaskDeleteCookiesCallback callback)
        {
            callback?.OnComplete(0);
            return true;
        }
    }

    public static class Cef
    {
        private static readonly CookieManager _cookieManager = new CookieManager();

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// The settings are ignored here, unlike CefSharp, which starts Chromium with them.
        /// </summary>
        public static bool Initialize(WinForms.CefSettings settings)
        {
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }

        public static CookieManager GetGlobalCookieManager() => _cookieManager;
    }
}
