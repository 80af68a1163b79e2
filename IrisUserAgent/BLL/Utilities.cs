using IrisUserAgent.Entities;
using IrisUserAgent.Iris;
using IrisUserAgent.Properties;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IrisUserAgent.BLL
{
    public static class Utilities
    {
        private static NLog.Logger _defaultLogger = NLog.LogManager.GetLogger("Default");

        #region shared state
        public static Form MainForm { get; set; }

        public static NotifyIcon TrayIcon { get; set; }

        public static List<string> ProviderAdmins { get; set; }

        /// <summary>
        /// This is false until ProviderAdmins is assigned; an empty list still counts as
        /// initialized.
        /// </summary>
        public static bool IsProviderAdminsInitialized => ProviderAdmins != null;

        public static ResourceBookingRecordDTO LatestValidBooking { get; set; }

        public static Guid? CurrentBookingGuid { get; set; }

        public static readonly object LockIrisLoginFormException = new object();
        public static Exception IrisLoginFormException { get; set; }

        public static readonly object LockIrisAuthenticationThreadList = new object();
        /// <summary>
        /// These are the managed thread ids of running login window threads. While the list is
        /// non-empty, no new thread is started. Access it only under
        /// LockIrisAuthenticationThreadList.
        /// </summary>
        public static readonly List<int> IrisAuthenticationThreadList = new List<int>();
        /// <summary>
        /// This is set instead of starting a second login thread when one is already running.
        /// </summary>
        public static string IrisAuthenticationLoadUrl { get; set; } = string.Empty;
        public static bool IrisAuthenticationAllowPostpone { get; set; }

        public static readonly object LockIrisLoginFormDoMinimize = new object();
        public static LoginFormDoMinimzeAction IrisLoginFormDoMinimizeAction { get; set; }

        public static bool IrisLoginFormKeepCalendarOpen { get; set; }

        public class LoginFormDoMinimzeAction
        {
            public LoginFormDoMinimzeAction(bool enforceMinimize)
            {
                EnforceMinimize = enforceMinimize;
            }

            public bool EnforceMinimize { get; private set; }
        }
        #endregion

        #region notifications and prompts
        /// <summary>
        /// The notification is logged even when there is no tray icon to show it on. A null
        /// trayIcon falls back to TrayIcon. Silent only updates the tooltip.
        /// </summary>
        public static void ShowNotification(NotifyIcon trayIcon, int timeoutMs, string title, string text, ToolTipIcon icon, string shortText = "", bool silent = false)
        {
            _defaultLogger.Info($"Notification '{title}': {text}");
            trayIcon = trayIcon ?? TrayIcon;
            if (trayIcon == null)
            {
                return;
            }
            RunOnMainForm(() =>
            {
                if (!string.IsNullOrEmpty(shortText))
                {
                    // The tooltip is cut to 63 characters, the length NotifyIcon.Text accepts
                    // here.
                    trayIcon.Text = shortText.Length > 63 ? shortText.Substring(0, 63) : shortText;
                }
                if (!silent)
                {
                    trayIcon.ShowBalloonTip(timeoutMs, title, text, icon);
                }
            });
        }

        /// <summary>
        /// Cancel, close or timeout all return an empty string, which is the same result as an
        /// empty entry.
        /// </summary>
        public static string ShowPromptDialog(string text, string caption, int timeoutSeconds, bool hideInput)
        {
            return RunOnMainForm(() =>
            {
                var textBox = new TextBox { Left = 20, Top = 50, Width = 340, UseSystemPasswordChar = hideInput };
                using (var form = CreatePromptForm(text, caption, timeoutSeconds, textBox, new Button { Text = "OK", DialogResult = DialogResult.OK }))
                {
                    return form.ShowDialog() == DialogResult.OK ? textBox.Text : string.Empty;
                }
            });
        }

        /// <summary>
        /// Closing the dialog or letting it time out yields defaultResult, since the timer answers
        /// Cancel.
        /// </summary>
        public static DialogResult ShowPromptYesNo(string text, string caption, DialogResult defaultResult, int timeoutSeconds)
        {
            return RunOnMainForm(() =>
            {
                using (var form = CreatePromptForm(text, caption, timeoutSeconds, null,
                    new Button { Text = "Yes", DialogResult = DialogResult.Yes }, new Button { Text = "No", DialogResult = DialogResult.No }))
                {
                    var result = form.ShowDialog();
                    return result == DialogResult.Yes || result == DialogResult.No ? result : defaultResult;
                }
            });
        }

        /// <summary>
        /// At least one button is required, because buttons[0] becomes the accept button. The
        /// caller disposes the form.
        /// </summary>
        private static Form CreatePromptForm(string text, string caption, int timeoutSeconds, Control input, params Button[] buttons)
        {
            var form = new Form
            {
                Text = caption,
                Width = 400,
                Height = 180,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = true,
                MinimizeBox = false,
                MaximizeBox = false,
            };
            form.Controls.Add(new Label { Left = 20, Top = 10, Width = 340, Height = 40, Text = text });
            if (input != null)
            {
                form.Controls.Add(input);
                form.Shown += (s, e) => input.Focus();
            }
            for (int i = 0; i < buttons.Length; i++)
            {
                // Buttons are right-aligned with the last one at x=280, each earlier one 90
                // further left. For example, with Yes/No, Yes is at 190 and No at 280.
                buttons[i].SetBounds(280 - (buttons.Length - 1 - i) * 90, 100, 80, 25);
                form.Controls.Add(buttons[i]);
            }
            form.AcceptButton = buttons[0];
            // The prompt answers by itself when the time limit runs out.
            var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, timeoutSeconds) * 1000 };
            // The timer stops first so it cannot tick again. Setting DialogResult closes the modal
            // dialog.
            timer.Tick += (s, e) => { timer.Stop(); form.DialogResult = DialogResult.Cancel; };
            // The time limit counts from when the form is shown, not from when it is built.
            // Math.Max makes 0 or a negative value one second (1000 ms).
            form.Shown += (s, e) => timer.Start();
            form.FormClosed += (s, e) => timer.Dispose();
            return form;
        }

        public static void ShowClock(double scalingFactor, bool darkMode)
        {
            RunOnMainForm(() => new Forms.ClockForm(scalingFactor, darkMode).Show());
        }

        public static void SetTrayIconGray()
        {
            // TrayIcon must already be set, otherwise this throws on the UI thread and the
            // exception reaches the caller.
            RunOnMainForm(() => TrayIcon.Icon = Resources.IconGray);
        }

        public static void HideForm(Form form)
        {
            // Hide must run on the form's own thread.
            if (form.InvokeRequired)
            {
                form.Invoke(new Action(form.Hide));
            }
            else
            {
                form.Hide();
            }
        }

        internal static void RunOnMainForm(Action action)
        {
            // The Action is wrapped as a Func so both overloads share one dispatch path.
            RunOnMainForm(() => { action(); return true; });
        }

        /// <summary>
        /// The call is marshalled synchronously to the main form's thread once its handle exists.
        /// Before that, or when already on that thread, it runs inline on the caller's thread.
        /// </summary>
        private static T RunOnMainForm<T>(Func<T> func)
        {
            if (MainForm != null && MainForm.IsHandleCreated && MainForm.InvokeRequired)
            {
                return (T)MainForm.Invoke(func);
            }
            return func();
        }
        #endregion

        #region texts
        /// <summary>
        /// ErrorMessage wins over StatusDescription, and the body is appended. For example, "Not
        /// Found - {body}".
        /// </summary>
        public static string GetErrorDetails(RestSharp.RestResponse response)
        {
            var details = string.Empty;

            if (!string.IsNullOrEmpty(response.ErrorMessage))
                details = response.ErrorMessage;
            else if (!string.IsNullOrEmpty(response.StatusDescription))
                details = response.StatusDescription;
            else
                details = "Unknown error";

            if (!string.IsNullOrEmpty(response.Content))
                return $"{details} - {response.Content}";

            return details;
        }

        /// <summary>
        /// Messages are joined outer to inner, one per line.
        /// </summary>
        public static string GetExceptionMessage(Exception ex, bool includeInnerExceptions = true)
        {
            string message = ex.Message;
            for (var inner = ex.InnerException; includeInnerExceptions && inner != null; inner = inner.InnerException)
            {
                message += Environment.NewLine + inner.Message;
            }
            return message;
        }

        public static string GetFullUserName(string firstName, string lastName, string email)
        {
            // Null names become empty in the interpolation. When both names are empty or blank,
            // the email is used.
            string name = $"{firstName} {lastName}".Trim();
            return string.IsNullOrEmpty(name) ? email : name;
        }

        public static string GetTextShortBooking(string firstName, string lastName, string email, DateTime start, DateTime end)
        {
            // For example, "08:00-09:30 " followed by the name, capped at 63 characters so it fits
            // the tray tooltip.
            string text = $"{start:HH:mm}-{end:HH:mm} {GetFullUserName(firstName, lastName, email)}";
            return text.Length > 63 ? text.Substring(0, 63) : text;
        }

        public static bool IsValidJson(string json)
        {
            // Any well-formed JSON value counts, including a bare number or string.
            if (string.IsNullOrWhiteSpace(json))
                return false;
            try
            {
                using var jsonDoc = System.Text.Json.JsonDocument.Parse(json);
                return true;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }
        #endregion

        #region provider admins
        public static bool IsProviderAdmin(string email)
        {
            // The email is lowercased before lookup, so only lowercase list entries can match.
            return !string.IsNullOrEmpty(email) && ProviderAdmins != null && ProviderAdmins.Contains(email.ToLower());
        }
        #endregion

        #region network
        public static bool CheckConnectedState()
        {
            // This only reports that some network interface is up, not that a server is reachable.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static bool CheckAvailabilityWebsite(string url, IWebProxy proxy)
        {
            try
            {
                using (var client = new WebClientShortTimeout { Proxy = proxy })
                {
                    // Reachability is probed by a fixed image path under the site root. Any
                    // failure, including an HTTP error status, counts as unreachable.
                    client.DownloadData(url.TrimEnd('/') + "/Styles/images/favicon.ico");
                }
                return true;
            }
            catch (Exception ex)
            {
                _defaultLogger.Warn($"{url} cannot be reached: {ex.Message}");
                return false;
            }
        }

        public static Task<bool> CheckAvailabilityWebsiteAsync(string url, IWebProxy proxy)
        {
            // The blocking probe runs on the thread pool so callers can await it without blocking.
            return Task.Run(() => CheckAvailabilityWebsite(url, proxy));
        }

        /// <summary>
        /// Returns the version published at the download root when it is newer than this agent, else an empty string.
        /// </summary>
        public static async Task<string> CheckVersionUpdateAsync(string downloadRootUrl, IWebProxy proxy)
        {
            string remote = await DownloadTextAsync(downloadRootUrl, "version.txt", proxy);
            // Only a parseable version strictly higher than the running one is returned. For
            // example, remote "2.1.0" against 2.0.5 returns "2.1.0". A download failure gives an
            // empty string.
            return Version.TryParse(remote, out Version remoteVersion) && remoteVersion > new Version(Application.ProductVersion) ? remote : string.Empty;
        }

        public static Task<string> GetReleaseNotesAsync(string downloadRootUrl, IWebProxy proxy)
        {
            return DownloadTextAsync(downloadRootUrl, "releasenotes.txt", proxy);
        }

        private static async Task<string> DownloadTextAsync(string downloadRootUrl, string fileName, IWebProxy proxy)
        {
            try
            {
                using (var client = new WebClientShortTimeout { Proxy = proxy })
                {
                    // Trimming drops a trailing newline that would make Version.TryParse fail.
                    return (await client.DownloadStringTaskAsync(downloadRootUrl.TrimEnd('/') + "/" + fileName)).Trim();
                }
            }
            catch (Exception ex)
            {
                _defaultLogger.Warn($"{fileName} could not be read from {downloadRootUrl}: {ex.Message}");
                // A failed download is reported the same way as an empty file.
                return string.Empty;
            }
        }

        private class WebClientShortTimeout : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                var request = base.GetWebRequest(uri);
                // The timeout is in milliseconds, so 10000 is ten seconds per request.
                request.Timeout = 10000;
                return request;
            }
        }
        #endregion

        #region bookings and programs
        public static async Task<ResourceBookingRecordDTO> SelectBookingRecordAsync(IrisApiClient client, Func<Task<IEnumerable<ResourceBookingRecordDTO>>> getBookings)
        {
            IEnumerable<ResourceBookingRecordDTO> bookings = await getBookings();
            // This returns the booking that starts earliest, or null when the list is null or
            // empty.
            return bookings?.OrderBy(p => p.Start).FirstOrDefault();
        }

        public static bool TryLaunch(string path, string args, string workingDir, bool hideWindow, out string error, ResourceBookingRecordDTO booking = null)
        {
            error = string.Empty;
            try
            {
                // Args are left untouched without a booking. Every {{booking.json}} becomes the
                // booking JSON escaped for the command line, for example {"A":1} becomes
                // {\"A\":1}.
                if (booking != null && !string.IsNullOrEmpty(args))
                {
                    // a quote in the argument and the backslashes before it are escaped with backslashes
                    args = args.Replace("{{booking.json}}", System.Text.RegularExpressions.Regex.Replace(JsonConvert.SerializeObject(booking), "(\\\\*)\"", "$1$1\\\""));
                }
                // With UseShellExecute false, path must be an executable, not a document or URL.
                // CreateNoWindow affects only console programs.
                var startInfo = new ProcessStartInfo(path, args ?? string.Empty)
                {
                    UseShellExecute = false,
                    CreateNoWindow = hideWindow,
                    WindowStyle = hideWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                };
                if (!string.IsNullOrEmpty(workingDir))
                {
                    startInfo.WorkingDirectory = workingDir;
                }
                // The method does not wait for the process to exit. True means only that it
                // started.
                Process.Start(startInfo);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
        #endregion

        #region login window
        /// <summary>
        /// Opens the IRIS login window on a UI thread of its own, or hands the URL to the open one.
        /// </summary>
        public static void StartIrisAuthentication(string browserUrl, bool allowPostpone)
        {
            // The check and the add happen under one lock, so concurrent callers cannot start two
            // login threads.
            lock (LockIrisAuthenticationThreadList)
            {
                if (IrisAuthenticationThreadList.Count > 0)
                {
                    // Only the URL and postpone flag are handed over. The running window keeps the
                    // settings it started with.
                    IrisAuthenticationLoadUrl = browserUrl;
                    IrisAuthenticationAllowPostpone = allowPostpone;
                    return;
                }

                // Settings are read once on the calling thread and captured by the login thread.
                Entities.AppSettings settings = AppSettings.GetAppSettings();
                var thread = new Thread(() =>
                {
                    try
                    {
                        MyIrisLoginFormController.Current.StartAuthentication(browserUrl, settings.IrisBaseUrlSafe, settings.AgentUnlockPassword,
                            settings.IrisClientId, settings.IrisClientSecret, allowPostpone, settings.AgentMaxMinutesPostpone);
                        // This runs a message loop with no form until the loop is exited on this
                        // thread. Then the finally removes the id.
                        Application.Run();
                    }
                    catch (Exception ex)
                    {
                        _defaultLogger.Error(ex);
                    }
                    finally
                    {
                        lock (LockIrisAuthenticationThreadList)
                        {
                            IrisAuthenticationThreadList.Remove(Thread.CurrentThread.ManagedThreadId);
                        }
                    }
                });
                // A Windows Forms message loop needs a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                // As a background thread, it does not keep the process alive at exit.
                thread.IsBackground = true;
                // The id is added before Start and inside the lock. The finally takes the same
                // lock, so removal cannot happen before addition.
                IrisAuthenticationThreadList.Add(thread.ManagedThreadId);
                thread.Start();
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static void HideTaskbar()
        {
            // Shell_TrayWnd is the taskbar window class, and 0 is SW_HIDE. If the window is not
            // found, the call fails and its result is ignored.
            ShowWindow(FindWindow("Shell_TrayWnd", null), 0);
        }

        public static void ShowTaskbar()
        {
            // 5 is SW_SHOW.
            ShowWindow(FindWindow("Shell_TrayWnd", null), 5);
        }

        /// <summary>
        /// The caller must keep the delegate passed to SetHook referenced while the hook is
        /// installed, or it may be collected. The hook needs a message loop on the thread that
        /// installs it.
        /// </summary>
        public static class InterceptKeys
        {
            private const int WH_KEYBOARD_LL = 13;

            public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

            public static IntPtr SetHook(LowLevelKeyboardProc proc)
            {
                // IntPtr.Zero means failure, and Marshal.GetLastWin32Error gives the reason.
                return SetWindowsHookEx(WH_KEYBOARD_LL, proc, IntPtr.Zero, 0);
            }

            [DllImport("user32.dll", SetLastError = true)]
            private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        }
        #endregion
    }
}
