namespace IrisUserAgent.Forms
{
    /// <summary>
    /// First configuration of the agent: the settings window, for administrators only.
    /// </summary>
    public class AppSettingsWizardForm : AppSettingsForm
    {
        /// <summary>
        /// Without a timer, opening the wizard never pauses or restarts polling.
        /// </summary>
        public AppSettingsWizardForm() : base(null)
        {
            Text = "IRIS User Agent - Settings Wizard";
        }

        /// <summary>
        /// Only an elevated process may open it. The settings are loaded only when access is
        /// allowed.
        /// </summary>
        public bool AccessAllowed()
        {
            if (!BLL.ProcessInfo.IsRunAsAdmin())
            {
                return false;
            }
            ReadAppSettings(null, string.Empty);
            return true;
        }
    }
}
