using System;
using System.Text;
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
            try
            {
                Entities.AppSettings appSettings = BLL.AppSettings.GetAppSettings(true);
                var sb = new StringBuilder();
                sb.AppendLine($"IRIS Base URL: {appSettings.IrisBaseUrlSafe}");
                sb.AppendLine($"IRIS API URL: {appSettings.IrisApiUrlSafe}");
                sb.AppendLine($"IRIS GUID: {GetCamouflagedValue(appSettings.IrisClientId, 3, 30, 3)}");
                sb.AppendLine($"IRIS Secret Key: {GetCamouflagedValue(appSettings.IrisClientSecret, 3, 30, 3)}");
                sb.AppendLine($"Enforce SSL: {appSettings.AgentEnforceSSL}");
                sb.AppendLine($"Enable Auth.: {appSettings.AgentEnableAuth}");
                sb.AppendLine($"Enforce Logins: {appSettings.AgentEnforceLogins}");
                sb.AppendLine($"Incl. Local Admins: {appSettings.AgentIncludeLocalAdmins}");
                sb.AppendLine($"Req. Booking if Used: {appSettings.AgentRequireBookingIfUsed}");
                sb.AppendLine($"Stealth Mode: {appSettings.AgentStealthMode}");
                sb.AppendLine($"Send Email Expired: {appSettings.AgentSendEmailExpired}");
                sb.AppendLine($"Keep Calendar Open (after login): {appSettings.AgentKeepCalendarOpen}");
                sb.AppendLine($"Trigger End Session (after logoff): {appSettings.AgentTriggerEndSession}");
                sb.AppendLine($"Show Clock: {appSettings.AgentShowClock}");
                sb.AppendLine($"Allow Postpone: {appSettings.AgentAllowPostpone}");
                sb.AppendLine($"Max. Minutes Postpone: {appSettings.AgentMaxMinutesPostpone}");
                sb.AppendLine($"Clock Scaling Factor: {appSettings.AgentClockScalingFactor:N1}");
                sb.AppendLine($"Clock Dark Mode: {appSettings.AgentDarkMode}");
                sb.AppendLine($"Unlock Password: {GetCamouflagedValue(appSettings.AgentUnlockPassword, 3, 30, 3)}");
                sb.AppendLine($"Logging Level: {appSettings.AgentLoggingLevel}");
                sb.AppendLine($"Web Proxy Enabled: {appSettings.WebProxyEnabled}");
                sb.AppendLine($"Web Proxy Address: {appSettings.WebProxyAddress}");
                sb.AppendLine($"Web Proxy SystemDefault: {appSettings.WebProxySystemDefault}");
                sb.AppendLine($"Web Proxy AutoDetect: {appSettings.WebProxyAutoDetect}");
                sb.AppendLine($"Web Proxy Script Location (PAC): {appSettings.WebProxyScriptLocation}");
                sb.AppendLine($"Web Proxy Bypass List: {appSettings.AgentWebProxyBypassList}");
                sb.AppendLine($"LDAP Path: {appSettings.LdapConnection}");
                sb.AppendLine($"LDAP Search (person): {appSettings.LdapSearchFilter}");
                sb.AppendLine($"LDAP Attribute (email): {appSettings.LdapEmailAttribute}");
                sb.AppendLine($"LDAP Enabled: {appSettings.LdapEnabled}");
                sb.AppendLine("Process Monitoring:");
                sb.Append(appSettings.ProcessMonitoring);
                SettingsTextBox.Text = sb.ToString();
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
            if (value.Length <= visibleStart + visibleEnd)
            {
                return new string('*', value.Length);
            }
            int masked = Math.Max(1, Math.Min(value.Length, maxLength) - visibleStart - visibleEnd);
            return value.Substring(0, visibleStart) + new string('*', masked) + value.Substring(value.Length - visibleEnd);
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Hide();
        }
    }
}
