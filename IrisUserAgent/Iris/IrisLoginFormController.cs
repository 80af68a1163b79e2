/*
 * Shows an embedded-browser login form across the primary display and plain topmost forms on every
 * other display, then calls Utilities.HideTaskbar, installs a keyboard hook that filters system
 * shortcuts, and starts a one-second timer that pulls a maximized login form back to the
 * foreground. StartAuthentication and MaximizeLoginForm build that state. MinimizeLoginForm and
 * the login form's FormClosed handler undo it by closing overlays, detaching the hook, showing the
 * taskbar and stopping the timer. The login form and hook handle are static and shared by all
 * controller instances, while the overlay list and timer belong to each instance. Only the thread
 * that owns the login form changes it; other threads leave a minimize request in Utilities under a
 * lock.
 */
using IrisUserAgent.BLL;
using IrisUserAgent.Entities;
using IrisUserAgent.Forms;
using CefSharp;
using CefSharp.WinForms;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

namespace IrisUserAgent.Iris {
    public class IrisLoginFormController {
        private static NLog.Logger _defaultLogger = NLog.LogManager.GetLogger("Default");
        private static NLog.Logger _eventLogger = NLog.LogManager.GetLogger("EventLog");

        /// <summary>
        /// Kept in a static readonly field so the delegate handed to native code through SetHook
        /// stays reachable for the life of the process.
        /// </summary>
        private static readonly Utilities.InterceptKeys.LowLevelKeyboardProc _proc = HookCallback;
        /// <summary>
        /// Handle of the most recently installed hook. IntPtr.Zero means none, which
        /// DetachKeyboardHook checks before unhooking, and HookCallback passes it to
        /// CallNextHookEx.
        /// </summary>
        private static IntPtr _hookID = IntPtr.Zero;

        /// <summary>
        /// Static, so one login form is shared by every controller instance. It is null until
        /// StartAuthentication creates it and becomes null again when it closes.
        /// </summary>
        private static IrisLoginForm _irisLoginForm = null;
        /// <summary>
        /// Plain forms covering non-primary screens. CloseOverlayForms closes and empties this
        /// list.
        /// </summary>
        private List<Form> _overlayForms = new List<Form>();
        private DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// The timer ticks every second once Start is called, on the dispatcher of the thread that
        /// built this controller.
        /// </summary>
        public IrisLoginFormController() {
            _timer.Tick += new EventHandler(Timer_Tick);
            _timer.Interval = new TimeSpan(0, 0, 1);
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// Combined as 0x2 | 0x4 = 0x6, a single mouse_event call gives one press and release, that
        /// is one click at the current cursor position.
        /// </summary>
        private const int MOUSEEVENTF_LEFTDOWN = 0x2;
        private const int MOUSEEVENTF_LEFTUP = 0x4;


        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo);
        /// <summary>
        /// Acts only while the login form exists and is maximized, forcing it to the foreground and
        /// giving it keyboard focus on each tick.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e) {
            if (_irisLoginForm != null) {
                // Any exception, for example from a form disposed between the check and the Handle
                // read, is ignored so the next tick simply tries again.
                try {
                    if (_irisLoginForm.WindowState == FormWindowState.Maximized) {
                        var handle = _irisLoginForm.Handle;

                        SetForegroundWindow(handle);
                        SetFocus(handle);
                    }
                } catch (Exception) {
                }
            }

        }


        /// <summary>
        /// Raised by IrisLoginForm_FormClosed with a null EventArgs, so handlers must not use the
        /// second argument.
        /// </summary>
        public event FormClosedHandler FormClosed;
        public delegate void FormClosedHandler(IrisLoginFormController controller, EventArgs e);

        public bool SettingsInitialized => Cef.IsInitialized;

        /// <summary>
        /// Guarded by Cef.IsInitialized, so later calls are no-ops and the first call's logging and
        /// proxy options stay in force.
        /// </summary>
        public void InitializeSettings(string loggingLevel, Entities.AppSettings appSettings) {
            if (!Cef.IsInitialized) {
                var settings = new CefSharp.WinForms.CefSettings();
                settings.LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IrisUserAgent", "CefSharp.log");

                // "Info" maps to Info, and "Debug" or "Trace" map to Verbose. Any other value
                // leaves the CefSharp default severity.
                if (loggingLevel == "Info") {
                    settings.LogSeverity = LogSeverity.Info;
                } else if (loggingLevel == "Debug" || loggingLevel == "Trace") {
                    settings.LogSeverity = LogSeverity.Verbose;
                }

                if (appSettings.WebProxyEnabled) {
                    // Auto-detection takes precedence, and the explicit address, bypass list and
                    // PAC URL are then all ignored.
                    if (appSettings.WebProxyAutoDetect) {
                        settings.CefCommandLineArgs.Add("proxy-auto-detect", "1");
                    } else {
                        if (!string.IsNullOrEmpty(appSettings.WebProxyAddress)) {
                            var proxyAddress = appSettings.WebProxyAddress;

                            if (proxyAddress.EndsWith("/")) {
                                proxyAddress = proxyAddress.TrimEnd('/');
                            }

                            settings.CefCommandLineArgs.Add("proxy-server", proxyAddress);

                            // A bypass list is passed only together with an explicit proxy
                            // address.
                            var proxyBypassList = appSettings.AgentWebProxyBypassList;

                            if (!string.IsNullOrEmpty(proxyBypassList)) {
                                settings.CefCommandLineArgs.Add("proxy-bypass-list", proxyBypassList);
                            }
                        }

                        // The PAC URL is added independently of the address, so both arguments can
                        // be set at once.
                        if (!string.IsNullOrEmpty(appSettings.WebProxyScriptLocation)) {
                            settings.CefCommandLineArgs.Add("proxy-pac-url", appSettings.WebProxyScriptLocation);
                        }
                    }
                }

                settings.UserAgent = "IRIS User-Agent embedded browser";

                settings.CefCommandLineArgs.Add("disable-gpu", "disable-gpu");

                Cef.Initialize(settings);
            }
        }

        /// <summary>
        /// Exceptions from Cef.Shutdown are swallowed so callers can always call this during exit.
        /// </summary>
        public void Shutdown() {
            try {
                Cef.Shutdown();
            }
            catch {

            }
        }

        /// <summary>
        /// True only while the login form exists and its WindowState is Maximized. The Normal state
        /// set by StartAuthentication does not count.
        /// </summary>
        public bool LoginFormIsActive => (_irisLoginForm != null && _irisLoginForm.WindowState == FormWindowState.Maximized);
        /// <summary>
        /// Makes one pass over all screens. The primary screen gets the login form, reused if it
        /// belongs to the calling thread and otherwise created, and every other screen gets a new
        /// overlay form. On failure the exception is published in Utilities, the form is minimized,
        /// and the exception is rethrown.
        /// </summary>
        public void StartAuthentication(string authUrl, string irisBaseUrl, string unlockPassword, string irisClientId, string irisClientSecret, bool allowPostpone = false, int maxMinutesPostpone = 10) {
            _defaultLogger.Trace("BEGIN StartAuthentication(string authUrl, string unlockPassword = \"\")");
            try {

                Utilities.HideTaskbar();

                foreach (Screen s in Screen.AllScreens) {
                    Form form = null;
                    bool mainDisplay = false;

                    if (s.Primary) {
                        // Reuse happens only on the thread that owns the form. mainDisplay then
                        // marks that it is already shown and needs only its postpone controls
                        // updated.
                        if (_irisLoginForm != null && _irisLoginForm.ThreadId == Thread.CurrentThread.ManagedThreadId) {
                            form = _irisLoginForm;
                            mainDisplay = true;

                            _irisLoginForm.LogOffButton.Visible = true;
                            _irisLoginForm.PostponeLabel.Visible = allowPostpone;
                            _irisLoginForm.PostponeComboBox.Visible = allowPostpone;
                            _irisLoginForm.PostponeButton.Visible = allowPostpone;
                        }
                        // A new login form is subscribed to FormClosed so that closing it clears
                        // the static reference and tears down the overlays, hook and timer.
                        if (form == null) {
                            _irisLoginForm = new IrisLoginForm(this, irisBaseUrl, unlockPassword, irisClientId, irisClientSecret, allowPostpone, maxMinutesPostpone);
                            _irisLoginForm.FormClosed += IrisLoginForm_FormClosed;
                            form = _irisLoginForm;
                        }
                    } else {
                        form = new Form();
                    }

                    form.StartPosition = FormStartPosition.Manual;
                    form.Left = s.Bounds.Left;
                    form.Top = s.Bounds.Top;
                    form.Width = s.Bounds.Width;
                    form.Height = s.Bounds.Height;
                    // Only overlays are TopMost. The login form is instead kept in front by
                    // SetForegroundWindow, SetFocus and the timer.
                    if (!(form is IrisLoginForm)) {
                        form.TopMost = true;
                    }
                    form.AllowTransparency = false;
                    form.BackColor = Color.WhiteSmoke;

                    // The login form stays Normal with its bounds set to the full screen
                    // rectangle, while overlays use Maximized.
                    if (form is IrisLoginForm) {
                        form.WindowState = FormWindowState.Normal;
                        form.FormBorderStyle = FormBorderStyle.None;
                        form.Bounds = s.Bounds;
                    } else {
                        form.FormBorderStyle = FormBorderStyle.None;
                        form.WindowState = FormWindowState.Maximized;
                    }

                    if (form is IrisLoginForm) {
                        // Both new and reused login forms navigate to authUrl and are relocked on
                        // every call.
                        _irisLoginForm.LoadUrl(authUrl);
                        _irisLoginForm.RelockLoginForm();
                    } else {
                        _overlayForms.Add(form);
                    }

                    // Only newly created forms are shown, because a reused login form is already
                    // visible.
                    if (!mainDisplay) {
                        form.Show();
                    }
                    if (form is IrisLoginForm) {
                        // OriginalArea and OriginalBounds are recorded only for a newly created
                        // login form, so a reused form keeps its first values.
                        if (!mainDisplay) {
                            _irisLoginForm.OriginalArea = s.WorkingArea;
                            _irisLoginForm.OriginalBounds = _irisLoginForm.Bounds;
                        }

                        var handle = _irisLoginForm.Handle;

                        SetForegroundWindow(handle);
                        SetFocus(handle);

                        // Overwrites _hookID, so DetachKeyboardHook acts only on the hook
                        // installed by the latest call.
                        _hookID = Utilities.InterceptKeys.SetHook(_proc);

                        _timer.Start();

                        // Centers the cursor on the primary screen. For bounds Left 0, Top 0, 1920
                        // by 1080, the cursor moves to (960, 540) before the click.
                        var posRect = s.Bounds;
                        Cursor.Position = new Point(posRect.Left + ((posRect.Width / 2)), posRect.Top + ((posRect.Height / 2)));
                        uint X = (uint)Cursor.Position.X;
                        uint Y = (uint)Cursor.Position.Y;

                        mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, X, Y, 0, 0);
                    }

                }
            }
            catch (Exception authException) {
                // The failure is stored under the shared lock so other threads can read it after
                // this method rethrows.
                lock (Utilities.LockIrisLoginFormException) {
                    Utilities.IrisLoginFormException = authException;
                }
                // The rollback is attempted but its own failure is ignored, so the original
                // exception is the one that propagates.
                try {
                    MinimizeLoginForm();
                }
                catch {

                }
                // A bare throw rethrows the original exception with its stack trace unchanged.
                throw;
            }
            finally {
                _defaultLogger.Trace("END StartAuthentication(string authUrl, string unlockPassword = \"\")");
            }
        }
        /// <summary>
        /// On the owning thread it shrinks the form and undoes the locked state. enforceMinimize
        /// forces Minimized even when Utilities.IrisLoginFormKeepCalendarOpen asks to keep the form
        /// in Normal state.
        /// </summary>
        public void MinimizeLoginForm(bool enforceMinimize = false) {
            if (_irisLoginForm != null && _irisLoginForm.ThreadId == Thread.CurrentThread.ManagedThreadId) {
                try {
                    _irisLoginForm.FormBorderStyle = FormBorderStyle.Sizable;
                    // Clamps a full-screen height to the primary working area. For example, 1080
                    // becomes 1040 when the working area is 1040 pixels high.
                    if (_irisLoginForm.Height > Screen.PrimaryScreen.WorkingArea.Height) {
                        _irisLoginForm.Height = Screen.PrimaryScreen.WorkingArea.Height;
                    }
                    if (Utilities.IrisLoginFormKeepCalendarOpen && !enforceMinimize) {
                        _irisLoginForm.WindowState = FormWindowState.Normal;
                    } else {
                        _irisLoginForm.WindowState = FormWindowState.Minimized;
                    }
                    _irisLoginForm.PostponeLabel.Visible = false;
                    _irisLoginForm.PostponeComboBox.Visible = false;
                    _irisLoginForm.PostponeButton.Visible = false;

                    CloseOverlayForms();
                }
                finally {
                    // The cleanup runs in finally, even if the form changes above throw, and each
                    // step is wrapped so one failure does not skip the others.
                    try {
                        DetachKeyboardHook();
                    }
                    catch {

                    }
                    try {
                        Utilities.ShowTaskbar();
                    } catch {
                    }
                    if (_timer != null && _timer.IsEnabled) { 
                        _timer.Stop();
                    }
                }
            } else {
                // Called from another thread, the method does not touch the form. It records the
                // request, with enforceMinimize, in a shared field under its lock.
                lock (Utilities.LockIrisLoginFormDoMinimize) {
                    Utilities.IrisLoginFormDoMinimizeAction = new Utilities.LoginFormDoMinimzeAction(enforceMinimize);
                }
            }
        }

        /// <summary>
        /// Rebuilds the locked state like StartAuthentication, but never creates, navigates or
        /// relocks the login form. The primary screen is skipped when no login form belongs to the
        /// calling thread.
        /// </summary>
        public void MaximizeLoginForm() {
            _defaultLogger.Trace("BEGIN MaximizeLoginForm()");
            try {

                Utilities.HideTaskbar();

                foreach (Screen s in Screen.AllScreens) {
                    Form form = null;
                    bool mainDisplay = false;

                    if (s.Primary) {
                        if (_irisLoginForm != null && _irisLoginForm.ThreadId == Thread.CurrentThread.ManagedThreadId) {
                            form = _irisLoginForm;
                            mainDisplay = true;
                        }
                    } else {
                        form = new Form();
                    }
                    // Only reached for the primary screen, because every other screen gets a new
                    // overlay form.
                    if (form == null) {
                        continue;
                    }

                    form.StartPosition = FormStartPosition.Manual;
                    form.Left = s.Bounds.Left;
                    form.Top = s.Bounds.Top;
                    form.Width = s.Bounds.Width;
                    form.Height = s.Bounds.Height;
                    if (!(form is IrisLoginForm)) {
                        form.TopMost = true;
                    }
                    form.AllowTransparency = false;
                    form.BackColor = Color.WhiteSmoke;

                    if (form is IrisLoginForm) {
                        form.WindowState = FormWindowState.Normal;
                        form.FormBorderStyle = FormBorderStyle.None;
                        form.Bounds = s.Bounds;
                    } else {
                        form.FormBorderStyle = FormBorderStyle.None;
                        form.WindowState = FormWindowState.Maximized;
                    }

                    // An existing login form is never shown here, because mainDisplay is true
                    // whenever it is used.
                    if (!(form is IrisLoginForm)) {
                        _overlayForms.Add(form);
                    }

                    if (!mainDisplay) {
                        form.Show();
                    }
                    if (form is IrisLoginForm) {
                        if (!mainDisplay) {
                            _irisLoginForm.OriginalArea = s.WorkingArea;
                            _irisLoginForm.OriginalBounds = _irisLoginForm.Bounds;
                        }

                        var handle = _irisLoginForm.Handle;

                        SetForegroundWindow(handle);
                        SetFocus(handle);

                        _hookID = Utilities.InterceptKeys.SetHook(_proc);

                        _timer.Start();

                        var posRect = s.Bounds;
                        Cursor.Position = new Point(posRect.Left + ((posRect.Width / 2)), posRect.Top + ((posRect.Height / 2)));
                        uint X = (uint)Cursor.Position.X;
                        uint Y = (uint)Cursor.Position.Y;

                        mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, X, Y, 0, 0);
                    }

                }
            }
            catch (Exception) {
                try {
                    MinimizeLoginForm();
                }
                catch {

                }
                throw;
            }
            finally {
                _defaultLogger.Trace("END MaximizeLoginForm()");
            }
        }
        /// <summary>
        /// All exceptions are swallowed so that minimize and close handling can continue.
        /// </summary>
        private void CloseOverlayForms() {
            try {
                if (_overlayForms.Count > 0) {
                    foreach (var form in _overlayForms) {
                        form.Close();
                    }
                    _overlayForms.Clear();
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Removes the form's thread from the shared authentication thread list under its lock,
        /// disposes the form and clears the static reference. It then closes overlays, detaches the
        /// hook, stops the timer and notifies FormClosed subscribers.
        /// </summary>
        private void IrisLoginForm_FormClosed(object sender, FormClosedEventArgs e) {
            if (_irisLoginForm != null) {
                lock (Utilities.LockIrisAuthenticationThreadList) {
                    if (Utilities.IrisAuthenticationThreadList.Count > 0 && Utilities.IrisAuthenticationThreadList.Contains(_irisLoginForm.ThreadId)) {
                        Utilities.IrisAuthenticationThreadList.Remove(_irisLoginForm.ThreadId);
                    }
                }
                _irisLoginForm.Dispose();
            }
            _irisLoginForm = null;
            CloseOverlayForms();
            try {
                DetachKeyboardHook();
            }
            catch {

            }
            if (_timer != null && _timer.IsEnabled) {
                _timer.Stop();
            }
            if (FormClosed != null) {
                FormClosed(this, null);
            }
        }

        private static void DetachKeyboardHook() {
            if (_hookID != IntPtr.Zero) {
                Utilities.InterceptKeys.UnhookWindowsHookEx(_hookID);
            }
        }

        /// <summary>
        /// A zero or positive nCode lets the hook inspect the key, and a negative nCode goes
        /// straight to the next hook. Returning 1 swallows the key, while anything else is passed
        /// on through CallNextHookEx.
        /// </summary>
        public static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam) {
            if (nCode >= 0) {
                var alt = (Control.ModifierKeys & Keys.Alt) != 0;
                var control = (Control.ModifierKeys & Keys.Control) != 0;
                // Reads the first 32-bit value at lParam as the virtual key code.
                var key = (Keys)Marshal.ReadInt32(lParam);

                // Alt+F4 is blocked before the general filter, because AllowKeyboardInput does not
                // check F4.
                if (alt && key == Keys.F4) {
                    return (IntPtr)1;
                }

                if (!AllowKeyboardInput(alt, control, key)) {
                    return (IntPtr)1;
                }
            }
            return Utilities.InterceptKeys.CallNextHookEx(_hookID, nCode, wParam, lParam);
        }

        /// <summary>
        /// Returns false for keys that are blocked. Printable keys, function keys, arrows and OEM
        /// keys pass unless combined as Alt+Tab, Alt+Space or Ctrl+Escape.
        /// </summary>
        public static bool AllowKeyboardInput(bool alt, bool control, Keys key) {
            // Codes below Back, the Alt key itself (Menu), Pause and Help are always refused.
            // Keys.None is 0 and so is already below Back.
            if (key < Keys.Back || key == Keys.None || key == Keys.Menu || key == Keys.Pause || key == Keys.Help) {
                return false;
            }
            // Refuses whole ranges: the Windows, Apps and Sleep keys, IME mode and conversion
            // keys, media and launch keys, and everything from ProcessKey up to, but not
            // including, the KeyCode mask value.
            if ((key >= Keys.LWin && key <= Keys.Sleep) ||
                    (key >= Keys.KanaMode && key <= Keys.KanjiMode) ||
                    (key >= Keys.IMEConvert && key <= Keys.IMEModeChange) ||
                    (key >= Keys.MediaNextTrack && key <= Keys.LaunchApplication2) ||
                    (key >= Keys.ProcessKey && key < Keys.KeyCode)) {
                return false;
            }
            if ((alt && key == Keys.Tab) ||
                    (alt && key == Keys.Space) ||
                    (control && key == Keys.Escape)) {
                return false;
            }
            // For example, Keys.A with neither Alt nor Control passes every check and is allowed.
            return true;
        }
    }
}
