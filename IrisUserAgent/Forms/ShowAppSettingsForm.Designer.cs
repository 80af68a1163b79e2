namespace IrisUserAgent.Forms
{
    partial class ShowAppSettingsForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.SettingsTextBox = new System.Windows.Forms.TextBox();
            this.CloseButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // SettingsTextBox
            // 
            this.SettingsTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SettingsTextBox.Multiline = true;
            this.SettingsTextBox.Name = "SettingsTextBox";
            this.SettingsTextBox.ReadOnly = true;
            this.SettingsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            // 
            // CloseButton
            // 
            this.CloseButton.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Text = "Close";
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // ShowAppSettingsForm
            // 
            this.ClientSize = new System.Drawing.Size(520, 560);
            this.Controls.Add(this.SettingsTextBox);
            this.Controls.Add(this.CloseButton);
            this.Name = "ShowAppSettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "IRIS User Agent - Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        public System.Windows.Forms.TextBox SettingsTextBox;
        private System.Windows.Forms.Button CloseButton;
    }
}
