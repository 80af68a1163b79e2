namespace IrisUserAgent.Forms
{
    partial class AppSettingsForm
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
            this.FieldsPanel = new System.Windows.Forms.TableLayoutPanel();
            this.UpdatePanel = new System.Windows.Forms.Panel();
            this.UpdateLabel = new System.Windows.Forms.Label();
            this.ReleaseNotesTextBox = new System.Windows.Forms.TextBox();
            this.DownloadLinkLabel = new System.Windows.Forms.LinkLabel();
            this.ButtonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.SaveButton = new System.Windows.Forms.Button();
            this.TestConnectionButton = new System.Windows.Forms.Button();
            this.CancelSettingsButton = new System.Windows.Forms.Button();
            this.ExitAfterSaveCheckBox = new System.Windows.Forms.CheckBox();
            this.UpdatePanel.SuspendLayout();
            this.ButtonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // FieldsPanel
            // 
            this.FieldsPanel.AutoScroll = true;
            this.FieldsPanel.ColumnCount = 2;
            this.FieldsPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 220F));
            this.FieldsPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.FieldsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FieldsPanel.Name = "FieldsPanel";
            // 
            // UpdatePanel
            // 
            this.UpdatePanel.Controls.Add(this.ReleaseNotesTextBox);
            this.UpdatePanel.Controls.Add(this.DownloadLinkLabel);
            this.UpdatePanel.Controls.Add(this.UpdateLabel);
            this.UpdatePanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.UpdatePanel.Height = 120;
            this.UpdatePanel.Name = "UpdatePanel";
            this.UpdatePanel.Visible = false;
            // 
            // UpdateLabel
            // 
            this.UpdateLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.UpdateLabel.Name = "UpdateLabel";
            // 
            // ReleaseNotesTextBox
            // 
            this.ReleaseNotesTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ReleaseNotesTextBox.Multiline = true;
            this.ReleaseNotesTextBox.Name = "ReleaseNotesTextBox";
            this.ReleaseNotesTextBox.ReadOnly = true;
            this.ReleaseNotesTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            // 
            // DownloadLinkLabel
            // 
            this.DownloadLinkLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.DownloadLinkLabel.Name = "DownloadLinkLabel";
            this.DownloadLinkLabel.Text = "Download the new version";
            this.DownloadLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.DownloadLinkLabel_LinkClicked);
            // 
            // ButtonsPanel
            // 
            this.ButtonsPanel.Controls.Add(this.SaveButton);
            this.ButtonsPanel.Controls.Add(this.TestConnectionButton);
            this.ButtonsPanel.Controls.Add(this.CancelSettingsButton);
            this.ButtonsPanel.Controls.Add(this.ExitAfterSaveCheckBox);
            this.ButtonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonsPanel.Height = 40;
            this.ButtonsPanel.Name = "ButtonsPanel";
            // 
            // SaveButton
            // 
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.Size = new System.Drawing.Size(100, 28);
            this.SaveButton.Text = "Save";
            this.SaveButton.Click += new System.EventHandler(this.SaveButton_Click);
            // 
            // TestConnectionButton
            // 
            this.TestConnectionButton.Name = "TestConnectionButton";
            this.TestConnectionButton.Size = new System.Drawing.Size(130, 28);
            this.TestConnectionButton.Text = "Test connection";
            this.TestConnectionButton.Click += new System.EventHandler(this.TestConnectionButton_Click);
            // 
            // CancelSettingsButton
            // 
            this.CancelSettingsButton.Name = "CancelSettingsButton";
            this.CancelSettingsButton.Size = new System.Drawing.Size(100, 28);
            this.CancelSettingsButton.Text = "Cancel";
            this.CancelSettingsButton.Click += new System.EventHandler(this.CancelSettingsButton_Click);
            // 
            // ExitAfterSaveCheckBox
            // 
            this.ExitAfterSaveCheckBox.AutoSize = true;
            this.ExitAfterSaveCheckBox.Name = "ExitAfterSaveCheckBox";
            this.ExitAfterSaveCheckBox.Text = "Exit agent after saving (proxy changes apply at the next start)";
            // 
            // AppSettingsForm
            // 
            this.ClientSize = new System.Drawing.Size(760, 700);
            this.Controls.Add(this.FieldsPanel);
            this.Controls.Add(this.UpdatePanel);
            this.Controls.Add(this.ButtonsPanel);
            this.Name = "AppSettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "IRIS User Agent - Adapt Settings";
            this.UpdatePanel.ResumeLayout(false);
            this.UpdatePanel.PerformLayout();
            this.ButtonsPanel.ResumeLayout(false);
            this.ButtonsPanel.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion

        public System.Windows.Forms.TableLayoutPanel FieldsPanel;
        private System.Windows.Forms.Panel UpdatePanel;
        public System.Windows.Forms.Label UpdateLabel;
        private System.Windows.Forms.TextBox ReleaseNotesTextBox;
        private System.Windows.Forms.LinkLabel DownloadLinkLabel;
        private System.Windows.Forms.FlowLayoutPanel ButtonsPanel;
        public System.Windows.Forms.Button SaveButton;
        public System.Windows.Forms.Button TestConnectionButton;
        private System.Windows.Forms.Button CancelSettingsButton;
        public System.Windows.Forms.CheckBox ExitAfterSaveCheckBox;
    }
}
