/*
 * Hosts a Chromium browser for signing in, with a bottom bar for postponing or logging off. The
 * constructor builds the postpone choices from allowPostpone, maxMinutesPostpone and the unlock
 * password. It then starts a one-second timer on the form's thread that polls shared Utilities
 * state for a pending authentication URL or minimize request and passes it to the controller. The
 * buttons report their outcome by storing a LogOffException or PostponingException in Utilities
 * under its lock, then force the form to minimize. The first LoadUrl creates the browser; later
 * calls go through LoadSafe, which reloads if a script redirect overtakes the load.
 */
using IrisUserAgent.BLL;
using IrisUserAgent.Iris;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Timers;
using NLog;
using CefSharp;
using CefSharp.WinForms;
using IrisUserAgent.Exceptions;

namespace IrisUserAgent.Forms
{
    public partial class IrisLoginForm : Form
    {
        private static readonly Logger _defaultLogger = LogManager.GetLogger("Default");

        private static readonly Logger _eventLogger = LogManager.GetLogger("EventLog");

        /// <summary>
        /// 0x200 is the Win32 CS_NOCLOSE class style; adding it to the window class disables the
        /// title-bar close button.
        /// </summary>
        const int CP_NOCLOSE_BUTTON = 0x200;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams myCp = base.CreateParams;
                // OR keeps every class style the base form already set.
                myCp.ClassStyle = myCp.ClassStyle | CP_NOCLOSE_BUTTON;
                return myCp;
            }
        }

        /// <summary>
        /// Set in the constructor to the managed thread that built the form.
        /// </summary>
        public int ThreadId { get; private set; }

        private readonly IrisLoginFormController _controller;

        private ChromiumWebBrowser _webBrowser;

        /// <summary>
        /// Empty means no "unlimited (password)" choice is offered.
        /// </summary>
        private string _unlockPassword = String.Empty;

        private string _irisClientId = String.Empty;

        private string _irisClientSecret = String.Empty;

        private string _irisBaseUrl = String.Empty;

        private System.Timers.Timer _checkIrisAuthenticationActionsTimer;

        /// <summary>
        /// Non-empty only while LoadSafe waits for the main frame to finish loading; OnFrameLoadEnd
        /// clears it.
        /// </summary>
        private string _expectedUrl = "";

        public Rectangle OriginalArea { get; set; }

        public Rectangle OriginalBounds { get; set; }

        public IrisLoginForm(IrisLoginFormController controller, string irisBaseUrl, string unlockPassword, string irisClientId, string irisClientSecret, bool allowPostpone = false, int maxMinutesPostpone = 10)
        {
            _defaultLogger.Trace("BEGIN IrisLoginForm(IrisLoginFormController controller, string unlockPassword = \"\")");

            try
            {
                InitializeComponent();

                _controller = controller;

                _unlockPassword = unlockPassword;
                _irisClientId = irisClientId;
                _irisClientSecret = irisClientSecret;
                _irisBaseUrl = irisBaseUrl;

                // The designer hides these controls, so they appear only when postponing is
                // allowed or a password unlocks unlimited postponing.
                if (allowPostpone || !String.IsNullOrEmpty(_unlockPassword))
                {
                    PostponeLabel.Visible = true;
                    PostponeComboBox.Visible = true;
                    PostponeButton.Visible = true;
                    PostponeButton.Cursor = Cursors.Hand;
                }

                if (allowPostpone)
                {
                    // The designer's "5 minutes" and "10 minutes" stay, and the maximum is
                    // appended after them, e.g. 30 gives 5, 10 and 30.
                    if (maxMinutesPostpone > 10)
                    {
                        PostponeComboBox.Items.Add($"{maxMinutesPostpone.ToString()} minutes");
                    }
                    else
                    {
                        // Trims the list to the maximum: items up to the maximum are kept, and the
                        // first larger one is replaced by the maximum before stopping. For
                        // example, max 7 gives 5 and 7, max 3 gives only 3, and max 10 keeps 5 and
                        // 10.
                        if (this.PostponeComboBox.Items.Count > 0)
                        {
                            List<int> postponTimes = new List<int>();
                            foreach (var item in PostponeComboBox.Items)
                            {
                                // Reads the leading digits, e.g. 10 from "10 minutes".
                                var m = Regex.Matches(item.ToString(), @"^\d*");
                                if (m.Count > 0)
                                {
                                    int iItem = Int32.Parse(m[0].Value);
                                    if (maxMinutesPostpone < iItem)
                                    {
                                        // Prevents a duplicate when the maximum is already kept,
                                        // e.g. max 5: the 10 item is skipped, leaving only 5.
                                        if (postponTimes.Contains(maxMinutesPostpone))
                                        {
                                            continue;
                                        }
                                        postponTimes.Add(maxMinutesPostpone);
                                        break;
                                    }
                                    else
                                    {
                                        postponTimes.Add(iItem);
                                    }
                                }
                            }

                            if (postponTimes.Count > 0)
                            {
                                PostponeComboBox.Items.Clear();
                                foreach (var item in postponTimes)
                                {
                                    PostponeComboBox.Items.Add($"{item.ToString()} minutes");
                                }
                            }
                        }
                        else
                        {
                            // With no items, the maximum becomes the only choice.
                            PostponeComboBox.Items.Add($"{maxMinutesPostpone.ToString()} minutes");
                        }
                    }
                }

                if (!String.IsNullOrEmpty(_unlockPassword))
                {
                    // Without postponing, the minute choices are removed, so the password choice
                    // is the only entry.
                    if (!allowPostpone)
                    {
                        PostponeComboBox.Items.Clear();
                    }

                    PostponeComboBox.Items.Add("unlimited (password)");
                }

                // Every branch above leaves at least one entry, so index 0 exists.
                PostponeComboBox.SelectedIndex = 0;

                this.ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                
                // The timer ticks every 1000 ms; SynchronizingObject runs Elapsed on the form's UI
                // thread, so the handler can touch controls and call the controller directly.
                _checkIrisAuthenticationActionsTimer = new System.Timers.Timer(1000.0);
                _checkIrisAuthenticationActionsTimer.SynchronizingObject = this;
                _checkIrisAuthenticationActionsTimer.Elapsed += OnCheckIrisAuthenticationActionsTimer_Elapsed;
                _checkIrisAuthenticationActionsTimer.Start();
            }
            finally
            {
                _defaultLogger.Trace("END IrisLoginForm(IrisLoginFormController controller, string unlockPassword = \"\")");
            }
        }

        /// <summary>
        /// The first call creates the browser with the URL and ignores deleteCookies. Later calls
        /// can first delete every cookie, then load through LoadSafe.
        /// </summary>
        public void LoadUrl(string authUrl, bool deleteCookies = false)
        {
            _defaultLogger.Trace("BEGIN LoadUrl(string authUrl)");

            try
            {
                if (_webBrowser == null)
                {
                    _webBrowser = new ChromiumWebBrowser(authUrl);
                    _webBrowser.Dock = DockStyle.Fill;
                    // disable main context (right-click) menu
                    _webBrowser.MenuHandler = new CustomContextHandler();
                    this.WebBrowserPanel.Controls.Add(_webBrowser);
                }
                else
                {
                    if (deleteCookies)
                    {
                        _defaultLogger.Trace("BEGIN Cef.GetGlobalCookieManager().DeleteCookies(string url = \"\", string name = \"\", IDeleteCookiesCallback callback)");

                        // The callback's Task completes when CEF reports the deletion. Waiting on
                        // it blocks this thread, so the new page never loads with the old cookies.
                        var future = new TaskDeleteCookiesCallback();
                        // delete all cookies
                        Cef.GetGlobalCookieManager().DeleteCookies(String.Empty, String.Empty, future);
                        future.Task.Wait();

                        _defaultLogger.Trace("END Cef.GetGlobalCookieManager().DeleteCookies(string url = \"\", string name = \"\", IDeleteCookiesCallback callback)");
                    }

                    LoadSafe(authUrl);
                }
            }
            finally
            {
                _defaultLogger.Trace("END LoadUrl(string authUrl)");
            }
        }

        /// <summary>
        /// Unsubscribing first keeps a single FrameLoadEnd subscription when LoadSafe runs again
        /// before the previous load ended.
        /// </summary>
        private void LoadSafe(string expectedUrl)
        {
            _expectedUrl = expectedUrl;
            _webBrowser.FrameLoadEnd -= OnFrameLoadEnd; // on duplicate, remove and re-add!
            _webBrowser.FrameLoadEnd += OnFrameLoadEnd;
            _webBrowser.Load(expectedUrl);
        }

        /// <summary>
        /// javascript redirect (location.href...) can overtake LoadUrl().
        /// Check after full page-load that final url is our expected one. If not, re-load the page.
        /// The javascript can over-take your LoadUrl's when called from another thread....
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnFrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Subframe loads are ignored, and so is any load when no URL is expected. The URL
            // comparison ignores case.
            if (e.Frame.IsMain && !string.IsNullOrEmpty(_expectedUrl))
            { //remove handler since we've got our content:
                //was redirected by javaScript:
                if (!e.Url.Equals(_expectedUrl, StringComparison.OrdinalIgnoreCase))
                {
                    //now do what was intended:
                    _webBrowser.Load(_expectedUrl);
                }
                // Clearing the expectation and unhooking after one check means the corrective load
                // is not checked again and cannot loop.
                _expectedUrl = "";

                _webBrowser.FrameLoadEnd -= OnFrameLoadEnd;
            }
        }

        /// <summary>
        /// Re-enables the postpone controls that PostponeButton_Click disabled, but only when they
        /// are shown. It optionally asks the controller to maximize, then makes the two interop
        /// calls.
        /// </summary>
        public void RelockLoginForm(bool doMaximize = true)
        {
            if (PostponeComboBox.Visible)
            {
                PostponeComboBox.Enabled = true;
                PostponeButton.Enabled = true;
            }

            if (doMaximize)
            {
                _controller.MaximizeLoginForm();
            }

            IrisUserAgentInterop.IrisLoginForm.SetAction(null);
            IrisUserAgentInterop.ClockWindow.GetAction();
        }

        /// <summary>
        /// Handles at most one action per tick, in priority order: a pending authentication URL,
        /// then a minimize request, otherwise the clock-window poll. Each request is copied and
        /// cleared inside its lock, so it is acted on once. The controller is called after the lock
        /// is released.
        /// </summary>
        private void OnCheckIrisAuthenticationActionsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            string authenticationActionLoadUrl = String.Empty;
            bool authenticationActionAllowPostpone = false;
            lock (Utilities.LockIrisAuthenticationThreadList)
            {
                if (!String.IsNullOrEmpty(Utilities.IrisAuthenticationLoadUrl))
                {
                    authenticationActionLoadUrl = Utilities.IrisAuthenticationLoadUrl;
                    authenticationActionAllowPostpone = Utilities.IrisAuthenticationAllowPostpone;
                    Utilities.IrisAuthenticationLoadUrl = String.Empty;
                }
            }

            if (!String.IsNullOrEmpty(authenticationActionLoadUrl))
            {
                // Combines the request's postpone flag with the settings this form was created
                // with.
                _controller.StartAuthentication(authenticationActionLoadUrl, this._irisBaseUrl, this._unlockPassword, this._irisClientId, this._irisClientSecret, authenticationActionAllowPostpone);
                return;
            }


            bool doMinimizeAction = false;
            bool doMinimizeActionForce = false;
            lock (Utilities.LockIrisLoginFormDoMinimize)
            {
                if (Utilities.IrisLoginFormDoMinimizeAction != null)
                {
                    doMinimizeAction = true;
                    // Forwards whether the request demands an enforced minimize.
                    doMinimizeActionForce = Utilities.IrisLoginFormDoMinimizeAction.EnforceMinimize;
                    Utilities.IrisLoginFormDoMinimizeAction = null;
                }
            }

            if (doMinimizeAction)
            {
                _controller.MinimizeLoginForm(doMinimizeActionForce);
                return;
            }

            IrisUserAgentInterop.ClockWindow.GetAction();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each step has its own try, so a failure disposing the timer or components still
                // lets the browser and the base form be disposed.
                try
                {
                    if (components != null)
                        components.Dispose();
                    // Disposing the timer stops further Elapsed ticks from reaching a disposed
                    // form.
                    if (_checkIrisAuthenticationActionsTimer != null)
                        _checkIrisAuthenticationActionsTimer.Dispose();
                }
                catch
                {

                }

                try
                {
                    // dispose the chromiumwebbrowser otherwise the program hangs when Exit menu item is selected:
                    if (_webBrowser != null)
                    {
                        _webBrowser.Dispose();
                        _webBrowser = null;
                    }
                }
                catch
                {

                }
            }

            try
            {
                // Runs whether or not disposing is true, so the base form always releases its
                // window resources.
                base.Dispose(disposing);
            }
            catch
            {

            }            
        }

        /// <summary>
        /// Minimizes with force, then records a LogOffException in the shared Utilities slot under
        /// its lock. This handler does not end the session itself.
        /// </summary>
        private void LogOffButton_Click(object sender, EventArgs e)
        {
            _controller.MinimizeLoginForm(true);

            lock (Utilities.LockIrisLoginFormException)
            {
                Utilities.IrisLoginFormException = new LogOffException(String.Empty, true);
            }
        }

        /// <summary>
        /// With a client id, "timeline/&lt;id&gt;" is appended, and a slash is added only if
        /// missing, e.g. base "b" and id "x" give "b/timeline/x". Otherwise the base URL loads
        /// unchanged, with cookies kept.
        /// </summary>
        private void OpenIrisLinkButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (!String.IsNullOrEmpty(_irisBaseUrl))
            {
                string url = _irisBaseUrl;
                if (!String.IsNullOrEmpty(_irisClientId))
                {
                    if (!url.EndsWith("/"))
                        url += "/";
                    url += $"timeline/{_irisClientId}";
                }
                LoadUrl(url);
            }
        }

        /// <summary>
        /// Returns int.MinValue when the selection is not recognized. "N minutes" yields N from the
        /// text before " minutes", e.g. "7 minutes" gives 7, and "unlimited…" yields int.MaxValue.
        /// </summary>
        private int MinutesToPostpone
        {
            get
            {
                int minutes = int.MinValue;
                if (PostponeComboBox.SelectedItem.ToString() == "5 minutes")
                {
                    minutes = 5;
                }
                else if (PostponeComboBox.SelectedItem.ToString() == "10 minutes")
                {
                    minutes = 10;
                }
                else if (PostponeComboBox.SelectedItem.ToString().Contains(" minutes"))
                {
                    string value = PostponeComboBox.SelectedItem.ToString();
                    value = value.Substring(0, value.IndexOf(" minutes"));
                    // TryParse writes directly into minutes.
                    Int32.TryParse(value, out minutes);
                }
                else if (PostponeComboBox.SelectedItem.ToString().StartsWith("unlimited"))
                {
                    minutes = int.MaxValue;
                }

                return minutes;
            }
        }

        /// <summary>
        /// Does nothing while Utilities.CurrentBookingGuid is set. Choosing unlimited postponing
        /// prompts for a value, which is accepted if it equals the unlock password or a non-blank
        /// client secret.
        /// </summary>
        private void PostponeButton_Click(object sender, EventArgs e)
        {
            if (Utilities.CurrentBookingGuid != null)
                return;

            bool postponeIsAllowed = true;
            if (PostponeComboBox.SelectedItem.ToString().StartsWith("unlimited") && !String.IsNullOrEmpty(_unlockPassword))
            {                
                var value = Utilities.ShowPromptDialog("Please provide correct password to activate unlimited postponing.", "Unlock Password", 20, true);
                if (value != _unlockPassword)
                {
                    if (String.IsNullOrWhiteSpace(_irisClientSecret) || value != _irisClientSecret)
                        postponeIsAllowed = false;
                }
            }                
            
            // A rejected password or an unrecognized selection leaves everything unchanged.
            // Otherwise the controls stay disabled until RelockLoginForm re-enables them.
            if (postponeIsAllowed && this.MinutesToPostpone > int.MinValue)
            {
                this.PostponeComboBox.Enabled = false;
                this.PostponeButton.Enabled = false;

                if (!String.IsNullOrEmpty(_irisBaseUrl))
                {
                    // The query is appended directly with no slash, e.g. base "b" loads
                    // "b?agent=true".
                    LoadUrl($"{_irisBaseUrl}{"?agent=true"}");
                }

                lock (Utilities.LockIrisLoginFormException)
                {
                    // MinutesToPostpone is read again, e.g. "5 minutes" records a
                    // PostponingException of 5.
                    Utilities.IrisLoginFormException = new PostponingException(this.MinutesToPostpone);
                }

                _controller.MinimizeLoginForm(true);
            }
        }
    }
}
