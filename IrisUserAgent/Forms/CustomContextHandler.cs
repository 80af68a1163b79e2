/*
 * Suppresses the browser's right-click menu: the menu model is emptied before it is shown, and
 * RunContextMenu reports the menu as handled, so no menu appears.
 */
using CefSharp;
using System.Windows.Forms;

namespace IrisUserAgent.Forms
{
    /// <summary>
    /// https://stackoverflow.com/questions/27888661/how-to-disable-right-click-context-menu-in-cefsharp#
    /// </summary>
    public class CustomContextHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Removing every item leaves nothing to display.
            model.Clear();
        }

        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {

        }

        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // Returning true tells CefSharp that this handler shows the menu itself, so CEF draws
            // no default menu.
            return true;
        }
    }
}
