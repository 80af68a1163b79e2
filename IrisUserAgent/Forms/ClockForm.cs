/*
 * Shows a small always-on-top window that polls the shared ClockWindow state once a second and
 * displays the current session, its time left, any postponement and the connection status. The
 * constructor marks the clock visible in ClockWindow, and the FormClosed handler resets it to
 * uninitialized, so other readers of that status can tell whether the window exists. The buttons
 * do nothing themselves; they only post an action to ClockWindow. The form closes itself once
 * ClockWindow reports the disposed status.
 */
using IrisUserAgentInterop;
using IrisUserAgentInterop.Entities;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IrisUserAgent.Forms
{
    /// <summary>
    /// The session clock: shows the shared state of IrisUserAgentInterop.ClockWindow and hands its actions to the agent.
    /// </summary>
    public partial class ClockForm : Form
    {
        public ClockForm(double scalingFactor, bool darkMode)
        {
            InitializeComponent();
            // Scale runs after InitializeComponent, so it multiplies the designer's positions and
            // sizes. A factor of 1.5 turns the 280x140 client area into 420x210, so the window
            // must be positioned after this call.
            Scale(new SizeF((float)scalingFactor, (float)scalingFactor));
            // Dark mode recolors only the form and the two buttons; the labels pick up the form's
            // ForeColor because the designer sets none of their own.
            if (darkMode)
            {
                BackColor = Color.FromArgb(32, 32, 32);
                ForeColor = Color.WhiteSmoke;
                EndSessionButton.BackColor = AuthenticateButton.BackColor = Color.FromArgb(64, 64, 64);
            }
            var area = Screen.PrimaryScreen.WorkingArea;
            // Width and Height are the scaled outer size, so the window sits 10 pixels inside the
            // bottom-right corner of the working area and leaves the taskbar clear.
            Location = new Point(area.Right - Width - 10, area.Bottom - Height - 10);
            FormClosed += (s, e) => ClockWindow.SetVisibilityStatus(ClockWindow.ClockVisibilityStatus.IsUninitialized);
            // The visibility status must be set before the first refresh, because RefreshClock
            // derives Visible from it; that first synchronous call fills the labels before the
            // first timer tick a second later.
            ClockWindow.SetVisibilityStatus(ClockWindow.ClockVisibilityStatus.IsVisible);
            RefreshClock();
            RefreshTimer.Start();
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            RefreshClock();
        }

        private void RefreshClock()
        {
            // The status is read once per refresh and feeds both the close check and the status
            // label, so the two cannot disagree within one tick.
            ClockWindow.ClockWindowStatus status = ClockWindow.GetStatus();
            if (status == ClockWindow.ClockWindowStatus.IsDisposed)
            {
                Close();
                return;
            }
            // Visible is recomputed on every tick, so showing and hiding follow the shared status
            // alone; any value other than IsHidden shows the window.
            Visible = ClockWindow.GetVisibilityStatus() != ClockWindow.ClockVisibilityStatus.IsHidden;

            ClockInfo clockInfo = ClockWindow.ReadClockInfo();
            DateTime? postponedEndTime = ClockWindow.GetPostponedEndTime();
            DateTime now = DateTime.Now;
            // The provider-admin case wins over a booking. A null clockInfo or an empty
            // BookingGuid falls through to the no-session case.
            if (clockInfo != null && clockInfo.IsProviderAdmin)
            {
                UserLabel.Text = "Provider admin";
                TimesLabel.Text = string.Empty;
                TimeLeftLabel.Text = string.Empty;
            }
            else if (clockInfo != null && clockInfo.BookingGuid != Guid.Empty)
            {
                // For a booking from 09:00 to 11:30 at 10:15, this shows the date and "09:00 -
                // 11:30", and the time-left label reads "01:15:00 left".
                UserLabel.Text = clockInfo.UserFullName + (clockInfo.IsCurrentValidBooking ? string.Empty : " (not signed in)");
                TimesLabel.Text = $"{clockInfo.StartTime:dd.MM.yyyy HH:mm} - {clockInfo.EndTime:HH:mm}";
                TimeLeftLabel.Text = FormatTimeLeft(clockInfo.EndTime - now);
            }
            else
            {
                UserLabel.Text = "No session";
                TimesLabel.Text = string.Empty;
                TimeLeftLabel.Text = string.Empty;
            }
            // A postponement overwrites whatever the branches above put into TimeLeftLabel, even
            // the empty text of the admin and no-session cases. DateTime.MaxValue stands for an
            // unlimited postponement.
            if (postponedEndTime.HasValue)
            {
                TimeLeftLabel.Text = postponedEndTime.Value == DateTime.MaxValue ? "Postponed (unlimited)" : "Postponed: " + FormatTimeLeft(postponedEndTime.Value - now);
            }
            // Any status other than online or offline is shown as Error. Every non-online status
            // is drawn in red, while online uses the form's ForeColor so it stays readable in dark
            // mode.
            StatusLabel.Text = status == ClockWindow.ClockWindowStatus.IsOnline ? "Online"
                : status == ClockWindow.ClockWindowStatus.IsOffline ? "Offline" : "Error";
            StatusLabel.ForeColor = status == ClockWindow.ClockWindowStatus.IsOnline ? ForeColor : Color.Red;
        }

        private static string FormatTimeLeft(TimeSpan timeLeft)
        {
            // Hours come from TotalHours, so spans over a day do not wrap: 26 h 5 min 9 s gives
            // "26:05:09 left". A zero or negative span gives "Time is up".
            return timeLeft > TimeSpan.Zero ? $"{(int)timeLeft.TotalHours:00}:{timeLeft.Minutes:00}:{timeLeft.Seconds:00} left" : "Time is up";
        }

        private void EndSessionButton_Click(object sender, EventArgs e)
        {
            ClockWindow.SetAction(ClockWindow.ClockWindowActions.EndSession);
        }

        private void AuthenticateButton_Click(object sender, EventArgs e)
        {
            ClockWindow.SetAction(ClockWindow.ClockWindowActions.StartAuthentication);
        }
    }
}
