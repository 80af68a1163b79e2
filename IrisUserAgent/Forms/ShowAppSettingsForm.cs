/*
 * Shows the agent's settings as read-only text in a window that outlives a user close. Both the
 * title-bar close and the Close button only hide it, so the same instance can be refilled with
 * ReadAppSettings and shown again. A static helper masks secret values for display.
 */
using System;
using System.Windows.Forms;
using NLog;

namespace IrisUserAgent.Forms
{
    /// <summary>
    /// Shows the agent's current settings read only, secrets camouflaged.
    /// </summary>
    public partial class ShowAppSettingsForm : Form
    {
        private static readonly Logger _defaultLogger = LogManager.GetLogger("Default");

        public ShowAppSettingsForm()
        {
            InitializeComponent();
            // Only closes started by the user are cancelled; closes for other reasons, such as
            // Windows shutting down, still go through.
            FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        public void ReadAppSettings()
        {
            _defaultLogger.Trace("BEGIN ReadAppSettings()");
            // An exception while reading the settings reaches the caller after the END trace is
            // written, and the text box keeps its previous content.
            try
            {
                Entities.AppSettings appSettings = BLL.AppSettings.GetAppSettings(true);
                SettingsTextBox.Text = SysTrayApp.GetSettingsText(appSettings) + "Process Monitoring:" + Environment.NewLine + appSettings.ProcessMonitoring;
            }
            finally
            {
                _defaultLogger.Trace("END ReadAppSettings()");
            }
        }

        /// <summary>
        /// Keeps the first and the last characters of a secret and masks the rest, at most maxLength characters long.
        /// </summary>
        public static string GetCamouflagedValue(string value, int visibleStart, int maxLength, int visibleEnd)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Values no longer than the two visible parts are masked completely, so "abc" with 2
            // and 2 gives "***".
            if (value.Length <= visibleStart + visibleEnd)
            {
                return new string('*', value.Length);
            }
            // The mask length comes from maxLength, not from the real length. For "abcdefghij"
            // with start 2, maxLength 8 and end 2: min(10,8)-4 = 4, giving "ab****ij". If
            // maxLength is below start+end, at least one star is still shown.
            int masked = Math.Max(1, Math.Min(value.Length, maxLength) - visibleStart - visibleEnd);
            return value.Substring(0, visibleStart) + new string('*', masked) + value.Substring(value.Length - visibleEnd);
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Hide();
        }
    }
}
