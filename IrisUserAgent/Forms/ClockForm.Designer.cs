namespace IrisUserAgent.Forms
{
    partial class ClockForm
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
            this.components = new System.ComponentModel.Container();
            this.UserLabel = new System.Windows.Forms.Label();
            this.TimesLabel = new System.Windows.Forms.Label();
            this.TimeLeftLabel = new System.Windows.Forms.Label();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.EndSessionButton = new System.Windows.Forms.Button();
            this.AuthenticateButton = new System.Windows.Forms.Button();
            this.RefreshTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // UserLabel
            // 
            this.UserLabel.Location = new System.Drawing.Point(10, 8);
            this.UserLabel.Name = "UserLabel";
            this.UserLabel.Size = new System.Drawing.Size(260, 20);
            // 
            // TimesLabel
            // 
            this.TimesLabel.Location = new System.Drawing.Point(10, 30);
            this.TimesLabel.Name = "TimesLabel";
            this.TimesLabel.Size = new System.Drawing.Size(260, 20);
            // 
            // TimeLeftLabel
            // 
            this.TimeLeftLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.TimeLeftLabel.Location = new System.Drawing.Point(10, 52);
            this.TimeLeftLabel.Name = "TimeLeftLabel";
            this.TimeLeftLabel.Size = new System.Drawing.Size(260, 28);
            // 
            // StatusLabel
            // 
            this.StatusLabel.Location = new System.Drawing.Point(10, 82);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(260, 20);
            // 
            // EndSessionButton
            // 
            this.EndSessionButton.Location = new System.Drawing.Point(10, 106);
            this.EndSessionButton.Name = "EndSessionButton";
            this.EndSessionButton.Size = new System.Drawing.Size(125, 26);
            this.EndSessionButton.Text = "End Session";
            this.EndSessionButton.Click += new System.EventHandler(this.EndSessionButton_Click);
            // 
            // AuthenticateButton
            // 
            this.AuthenticateButton.Location = new System.Drawing.Point(145, 106);
            this.AuthenticateButton.Name = "AuthenticateButton";
            this.AuthenticateButton.Size = new System.Drawing.Size(125, 26);
            this.AuthenticateButton.Text = "Authenticate";
            this.AuthenticateButton.Click += new System.EventHandler(this.AuthenticateButton_Click);
            // 
            // RefreshTimer
            // 
            this.RefreshTimer.Interval = 1000;
            this.RefreshTimer.Tick += new System.EventHandler(this.RefreshTimer_Tick);
            // 
            // ClockForm
            // 
            this.ClientSize = new System.Drawing.Size(280, 140);
            this.Controls.Add(this.UserLabel);
            this.Controls.Add(this.TimesLabel);
            this.Controls.Add(this.TimeLeftLabel);
            this.Controls.Add(this.StatusLabel);
            this.Controls.Add(this.EndSessionButton);
            this.Controls.Add(this.AuthenticateButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "ClockForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "IRIS Session Clock";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
        #endregion

        public System.Windows.Forms.Label UserLabel;
        public System.Windows.Forms.Label TimesLabel;
        public System.Windows.Forms.Label TimeLeftLabel;
        public System.Windows.Forms.Label StatusLabel;
        public System.Windows.Forms.Button EndSessionButton;
        public System.Windows.Forms.Button AuthenticateButton;
        private System.Windows.Forms.Timer RefreshTimer;
    }
}
