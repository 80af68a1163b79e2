using IrisUserAgent.BLL;
using IrisUserAgent.Entities;
using IrisUserAgent.Iris;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Windows.Forms;

namespace IrisUserAgent.Forms
{
    /// <summary>
    /// Edits, tests and saves the agent's settings.
    /// </summary>
    public partial class AppSettingsForm : Form
    {
        private static readonly Logger _defaultLogger = LogManager.GetLogger("Default");

        private readonly System.Timers.Timer _intervalTimer;
        /// <summary>
        /// Remembers whether polling ran before the form was shown, so hiding restarts only a timer
        /// that was running then.
        /// </summary>
        private bool _intervalTimerWasEnabled;
        /// <summary>
        /// Pairs each AppSettings property with its editor. ReadAppSettings and ReadFields both
        /// walk this list in the order the rows were added.
        /// </summary>
        private readonly List<KeyValuePair<PropertyInfo, Control>> _fields = new List<KeyValuePair<PropertyInfo, Control>>();
        private DownloadSettings _downloadSettings;

        public delegate void AppSettingsChangedHandler(AppSettingsForm appSettingsForm, EventArgs e);
        public event AppSettingsChangedHandler AppSettingsChanged;

        public bool ExitAfterSave { get; private set; }

        /// <summary>
        /// intervalTimer may be null, as the wizard passes. In that case showing or hiding the form
        /// leaves polling alone.
        /// </summary>
        public AppSettingsForm(System.Timers.Timer intervalTimer)
        {
            InitializeComponent();
            _intervalTimer = intervalTimer;

            // Each first argument must be the exact name of a public Entities.AppSettings
            // property. Otherwise GetProperty yields null and reading or saving fails on that row.
            AddField("IrisBaseUrl", "IRIS Base URL", new TextBox());
            AddField("IrisApiUrl", "IRIS API URL", new TextBox());
            AddField("IrisApiUrlExcludedDomains", "IRIS API URL Excluded Domains", new TextBox());
            AddField("IrisClientId", "IRIS GUID", new TextBox());
            AddField("IrisClientSecret", "IRIS Secret Key", new TextBox { UseSystemPasswordChar = true });
            AddField("AgentEnforceSSL", "Enforce SSL", new CheckBox());
            AddField("AgentEnableAuth", "Enable Auth.", new CheckBox());
            AddField("AgentEnforceLogins", "Enforce Logins", new CheckBox());
            AddField("AgentIncludeLocalAdmins", "Incl. Local Admins", new CheckBox());
            AddField("AgentRequireBookingIfUsed", "Req. Booking if Used", new CheckBox());
            AddField("AgentStealthMode", "Stealth Mode", new CheckBox());
            AddField("AgentSendEmailExpired", "Send Email Expired", new CheckBox());
            AddField("AgentKeepCalendarOpen", "Keep Calendar Open (after login)", new CheckBox());
            AddField("AgentTriggerEndSession", "Trigger End Session (after logoff)", new CheckBox());
            AddField("AgentShowClock", "Show Clock", new CheckBox());
            AddField("AgentDarkMode", "Clock Dark Mode", new CheckBox());
            // Values outside 0.5 to 1.5 are clamped when loaded. For example, a stored 2.0 shows
            // as 1.5.
            AddField("AgentClockScalingFactor", "Clock Scaling Factor", new NumericUpDown { Minimum = 0.5m, Maximum = 1.5m, Increment = 0.1m, DecimalPlaces = 1 });
            AddField("AgentAllowPostpone", "Allow Postpone", new CheckBox());
            // 1440 minutes is 24 hours.
            AddField("AgentMaxMinutesPostpone", "Max. Minutes Postpone", new NumericUpDown { Minimum = 1, Maximum = 1440 });
            AddField("AgentUnlockPassword", "Unlock Password", new TextBox { UseSystemPasswordChar = true });
            // DropDownList allows only these six names to be picked. ReadFields saves the selected
            // text.
            var loggingLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            loggingLevel.Items.AddRange(new object[] { "Trace", "Debug", "Info", "Warn", "Error", "Fatal" });
            AddField("AgentLoggingLevel", "Logging Level", loggingLevel);
            AddField("WebProxyEnabled", "Web Proxy Enabled", new CheckBox());
            AddField("WebProxyAddress", "Web Proxy Address", new TextBox());
            AddField("WebProxySystemDefault", "Web Proxy SystemDefault", new CheckBox());
            AddField("WebProxyAutoDetect", "Web Proxy AutoDetect", new CheckBox());
            AddField("WebProxyScriptLocation", "Web Proxy Script Location (PAC)", new TextBox());
            AddField("AgentWebProxyBypassList", "Web Proxy Bypass List", new TextBox());
            AddField("LdapEnabled", "LDAP Enabled", new CheckBox());
            AddField("LdapConnection", "LDAP Path", new TextBox());
            AddField("LdapSearchFilter", "LDAP Search (person)", new TextBox());
            AddField("LdapEmailAttribute", "LDAP Attribute (email)", new TextBox());
            // The whole text is saved as one trimmed string, with one pair per line.
            AddField("ProcessMonitoring", "Process Monitoring (process;display name per line)", new TextBox { Multiline = true, Height = 80, ScrollBars = ScrollBars.Vertical });

            // Polling stays paused while the settings are open.
            VisibleChanged += (s, e) =>
            {
                // The wizard has no timer to pause.
                if (_intervalTimer == null)
                    return;
                if (Visible)
                {
                    // The state is read before Stop, because afterwards Enabled is always false.
                    _intervalTimerWasEnabled = _intervalTimer.Enabled;
                    _intervalTimer.Stop();
                }
                else if (_intervalTimerWasEnabled)
                {
                    _intervalTimer.Start();
                }
            };
            // The close box only hides the form, so the instance and its AppSettingsChanged
            // subscribers survive. Other close reasons still close it.
            FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        /// <summary>
        /// Adds the label and then the editor, so the panel lays them out as label/editor pairs.
        /// </summary>
        private void AddField(string propertyName, string label, Control control)
        {
            control.Name = propertyName;
            control.Dock = DockStyle.Fill;
            FieldsPanel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            FieldsPanel.Controls.Add(control);
            _fields.Add(new KeyValuePair<PropertyInfo, Control>(typeof(Entities.AppSettings).GetProperty(propertyName), control));
        }

        /// <summary>
        /// Asks for the unlock password or the secret when one is set.
        /// </summary>
        public bool AccessAllowed(string unlockPassword, string clientSecret)
        {
            // With neither value set, no prompt is shown.
            if (string.IsNullOrEmpty(unlockPassword) && string.IsNullOrEmpty(clientSecret))
            {
                return true;
            }
            string value = Utilities.ShowPromptDialog("Please provide correct password within time limit of 20 seconds.", "Unlock Password", 20, true);
            // Either value unlocks. An unset one never matches, so an empty answer cannot pass
            // through an unset password.
            return (!string.IsNullOrEmpty(unlockPassword) && value == unlockPassword) || (!string.IsNullOrEmpty(clientSecret) && value == clientSecret);
        }

        /// <summary>
        /// downloadSettings may be null, as from the wizard, which hides the update panel.
        /// </summary>
        public void ReadAppSettings(DownloadSettings downloadSettings, string iniIrisApiUrlExcludedDomains)
        {
            _defaultLogger.Trace("BEGIN ReadAppSettings(DownloadSettings downloadSettings, string iniIrisApiUrlExcludedDomains)");
            try
            {
                Entities.AppSettings appSettings = BLL.AppSettings.GetAppSettings(true, true, iniIrisApiUrlExcludedDomains);
                foreach (var field in _fields)
                {
                    // CheckBox rows need bool properties, or the cast throws. NumericUpDown throws
                    // outside its Minimum and Maximum, so numbers are clamped first. Text is
                    // formatted invariantly, so a decimal point does not turn into a comma.
                    object value = field.Key.GetValue(appSettings);
                    if (field.Value is CheckBox checkBox)
                        checkBox.Checked = (bool)value;
                    else if (field.Value is NumericUpDown numeric)
                        numeric.Value = Math.Min(numeric.Maximum, Math.Max(numeric.Minimum, Convert.ToDecimal(value)));
                    else
                        field.Value.Text = Convert.ToString(value, CultureInfo.InvariantCulture);
                }

                _downloadSettings = downloadSettings;
                // Shown only when a remote version string is known.
                UpdatePanel.Visible = downloadSettings != null && !string.IsNullOrEmpty(downloadSettings.AppVersionRemote);
                if (UpdatePanel.Visible)
                {
                    UpdateLabel.Text = $"A newer version is available ({downloadSettings.AppVersionRemote}).";
                    ReleaseNotesTextBox.Text = downloadSettings.ReleaseNotes;
                }
                // Cleared on every load, so an earlier exit choice does not carry over to the next
                // save.
                ExitAfterSaveCheckBox.Checked = false;
            }
            finally
            {
                _defaultLogger.Trace("END ReadAppSettings(DownloadSettings downloadSettings, string iniIrisApiUrlExcludedDomains)");
            }
        }

        /// <summary>
        /// Builds a fresh AppSettings from the editors alone. Properties without a row keep the new
        /// object's defaults.
        /// </summary>
        private Entities.AppSettings ReadFields()
        {
            var appSettings = new Entities.AppSettings();
            foreach (var field in _fields)
            {
                object value;
                if (field.Value is CheckBox checkBox)
                    value = checkBox.Checked;
                else if (field.Value is NumericUpDown numeric)
                    value = Convert.ChangeType(numeric.Value, field.Key.PropertyType);
                else
                    value = field.Value.Text.Trim();
                field.Key.SetValue(appSettings, value);
            }
            return appSettings;
        }

        /// <summary>
        /// async void: every exception has to be caught here, because nothing awaits this handler.
        /// </summary>
        private async void TestConnectionButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Tests the values currently in the editors, not the saved ones.
                Entities.AppSettings appSettings = ReadFields();
                var irisApiClient = new IrisApiClient(appSettings, 5);
                // Reachability is checked first, so an unreachable host reports a plain connect
                // failure instead of a ping error.
                if (!await Utilities.CheckAvailabilityWebsiteAsync(irisApiClient.BaseUrl, irisApiClient.WebProxy))
                {
                    throw new WebException($"{irisApiClient.BaseUrl} cannot be reached.", WebExceptionStatus.ConnectFailure);
                }
                await irisApiClient.SendApiPingAsync(appSettings.IrisClientId, 10);
                MessageBox.Show($"Successfully connected to {irisApiClient.BaseUrl}!", "Test connection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                _defaultLogger.Warn(ex);
                MessageBox.Show(Utilities.GetExceptionMessage(ex), "Test connection", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            try
            {
                // If saving throws, the form stays open and ExitAfterSave and the event are
                // untouched.
                BLL.AppSettings.SaveAppSettings(ReadFields(), true);
                // Set before the event, so handlers can read it.
                ExitAfterSave = ExitAfterSaveCheckBox.Checked;
                Hide();
                // Raised after Hide, so polling has already been restarted if it had been running.
                AppSettingsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _defaultLogger.Error(ex);
                MessageBox.Show(Utilities.GetExceptionMessage(ex), "Save settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CancelSettingsButton_Click(object sender, EventArgs e)
        {
            Hide();
        }

        private void DownloadLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(_downloadSettings.DownloadRootUrl);
        }
    }
}
