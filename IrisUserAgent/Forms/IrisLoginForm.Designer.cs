namespace IrisUserAgent.Forms
{
    partial class IrisLoginForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel MainLayoutPanel;
        private System.Windows.Forms.Panel WebBrowserPanel;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel2;

        public System.Windows.Forms.Button LogOffButton;
        private System.Windows.Forms.LinkLabel OpenIrisLinkButton;
        public System.Windows.Forms.ComboBox PostponeComboBox;
        public System.Windows.Forms.Label PostponeLabel;
        public System.Windows.Forms.Button PostponeButton;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IrisLoginForm));
            this.MainLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.WebBrowserPanel = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
            this.LogOffButton = new System.Windows.Forms.Button();
            this.PostponeButton = new System.Windows.Forms.Button();
            this.PostponeComboBox = new System.Windows.Forms.ComboBox();
            this.PostponeLabel = new System.Windows.Forms.Label();
            this.OpenIrisLinkButton = new System.Windows.Forms.LinkLabel();
            this.MainLayoutPanel.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.flowLayoutPanel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // MainLayoutPanel
            // 
            this.MainLayoutPanel.ColumnCount = 1;
            this.MainLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.MainLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.MainLayoutPanel.Controls.Add(this.WebBrowserPanel, 0, 0);
            this.MainLayoutPanel.Controls.Add(this.tableLayoutPanel1, 0, 1);
            this.MainLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MainLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.MainLayoutPanel.Name = "MainLayoutPanel";
            this.MainLayoutPanel.RowCount = 2;
            this.MainLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.MainLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.MainLayoutPanel.Size = new System.Drawing.Size(1055, 342);
            this.MainLayoutPanel.TabIndex = 0;
            // 
            // WebBrowserPanel
            // 
            this.WebBrowserPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.WebBrowserPanel.Location = new System.Drawing.Point(3, 3);
            this.WebBrowserPanel.Name = "WebBrowserPanel";
            this.WebBrowserPanel.Size = new System.Drawing.Size(1049, 286);
            this.WebBrowserPanel.TabIndex = 0;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 350F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel2, 1, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(3, 295);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(1049, 44);
            this.tableLayoutPanel1.TabIndex = 1;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.flowLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Padding = new System.Windows.Forms.Padding(5, 5, 0, 0);
            this.flowLayoutPanel1.Size = new System.Drawing.Size(350, 100);
            this.flowLayoutPanel1.TabIndex = 0;
            this.flowLayoutPanel1.WrapContents = false;
            // 
            // flowLayoutPanel2
            // 
            this.flowLayoutPanel2.Controls.Add(this.LogOffButton);
            this.flowLayoutPanel2.Controls.Add(this.PostponeButton);
            this.flowLayoutPanel2.Controls.Add(this.PostponeComboBox);
            this.flowLayoutPanel2.Controls.Add(this.PostponeLabel);
            this.flowLayoutPanel2.Controls.Add(this.OpenIrisLinkButton);
            this.flowLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel2.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowLayoutPanel2.Location = new System.Drawing.Point(350, 0);
            this.flowLayoutPanel2.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanel2.Name = "flowLayoutPanel2";
            this.flowLayoutPanel2.Padding = new System.Windows.Forms.Padding(0, 5, 5, 0);
            this.flowLayoutPanel2.Size = new System.Drawing.Size(699, 100);
            this.flowLayoutPanel2.TabIndex = 1;
            // 
            // LogOffButton
            // 
            this.LogOffButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.LogOffButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LogOffButton.ForeColor = System.Drawing.Color.Red;
            this.LogOffButton.Location = new System.Drawing.Point(544, 8);
            this.LogOffButton.Name = "LogOffButton";
            this.LogOffButton.Size = new System.Drawing.Size(147, 23);
            this.LogOffButton.TabIndex = 8;
            this.LogOffButton.Text = "Logoff from Windows";
            this.LogOffButton.UseVisualStyleBackColor = true;
            this.LogOffButton.Click += new System.EventHandler(this.LogOffButton_Click);
            // 
            // PostponeButton
            // 
            this.PostponeButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.PostponeButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.PostponeButton.Location = new System.Drawing.Point(456, 8);
            this.PostponeButton.Margin = new System.Windows.Forms.Padding(3, 3, 10, 3);
            this.PostponeButton.Name = "PostponeButton";
            this.PostponeButton.Size = new System.Drawing.Size(75, 23);
            this.PostponeButton.TabIndex = 7;
            this.PostponeButton.Text = "Postpone";
            this.PostponeButton.UseVisualStyleBackColor = true;
            this.PostponeButton.Visible = false;
            this.PostponeButton.Click += new System.EventHandler(this.PostponeButton_Click);
            // 
            // PostponeComboBox
            // 
            this.PostponeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.PostponeComboBox.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.PostponeComboBox.FormattingEnabled = true;
            this.PostponeComboBox.Items.AddRange(new object[] {
            "5 minutes",
            "10 minutes"});
            this.PostponeComboBox.Location = new System.Drawing.Point(332, 8);
            this.PostponeComboBox.Name = "PostponeComboBox";
            this.PostponeComboBox.Size = new System.Drawing.Size(118, 21);
            this.PostponeComboBox.TabIndex = 6;
            this.PostponeComboBox.Visible = false;
            // 
            // PostponeLabel
            // 
            this.PostponeLabel.AutoSize = true;
            this.PostponeLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.PostponeLabel.Location = new System.Drawing.Point(243, 10);
            this.PostponeLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 0);
            this.PostponeLabel.Name = "PostponeLabel";
            this.PostponeLabel.Size = new System.Drawing.Size(83, 13);
            this.PostponeLabel.TabIndex = 5;
            this.PostponeLabel.Text = "Postpone for:";
            this.PostponeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.PostponeLabel.Visible = false;
            // 
            // OpenIrisLinkButton
            // 
            this.OpenIrisLinkButton.AutoSize = true;
            this.OpenIrisLinkButton.Location = new System.Drawing.Point(170, 5);
            this.OpenIrisLinkButton.Name = "OpenIrisLinkButton";
            this.OpenIrisLinkButton.Padding = new System.Windows.Forms.Padding(0, 8, 10, 0);
            this.OpenIrisLinkButton.Size = new System.Drawing.Size(67, 21);
            this.OpenIrisLinkButton.TabIndex = 4;
            this.OpenIrisLinkButton.TabStop = true;
            this.OpenIrisLinkButton.Text = "Open IRIS";
            this.OpenIrisLinkButton.Visible = false;
            this.OpenIrisLinkButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OpenIrisLinkButton_LinkClicked);
            // 
            // IrisLoginForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1055, 342);
            this.Controls.Add(this.MainLayoutPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "IrisLoginForm";
            this.Text = "IRIS";
            this.MainLayoutPanel.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel2.ResumeLayout(false);
            this.flowLayoutPanel2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

    }
}
