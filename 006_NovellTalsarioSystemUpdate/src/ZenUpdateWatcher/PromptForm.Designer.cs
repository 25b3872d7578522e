namespace Novell.Talsario.SystemUpdate.ZenUpdateWatcher
{
    partial class PromptForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.messagePanel = new System.Windows.Forms.Panel();
            this.messageIcon = new System.Windows.Forms.PictureBox();
            this.msgBox = new System.Windows.Forms.TextBox();
            this.buttonsPanel = new System.Windows.Forms.Panel();
            this.postponeBtn = new System.Windows.Forms.Button();
            this.nowBtn = new System.Windows.Forms.Button();
            this.flowLayoutPanel1.SuspendLayout();
            this.messagePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.messageIcon)).BeginInit();
            this.buttonsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.messagePanel);
            this.flowLayoutPanel1.Controls.Add(this.buttonsPanel);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(463, 147);
            this.flowLayoutPanel1.TabIndex = 0;
            // 
            // messagePanel
            // 
            this.messagePanel.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.messagePanel.Controls.Add(this.messageIcon);
            this.messagePanel.Controls.Add(this.msgBox);
            this.flowLayoutPanel1.SetFlowBreak(this.messagePanel, true);
            this.messagePanel.Location = new System.Drawing.Point(0, 0);
            this.messagePanel.Margin = new System.Windows.Forms.Padding(0);
            this.messagePanel.Name = "messagePanel";
            this.messagePanel.Size = new System.Drawing.Size(463, 100);
            this.messagePanel.TabIndex = 0;
            // 
            // messageIcon
            // 
            this.messageIcon.Image = Properties.Resources.Information;
            this.messageIcon.Location = new System.Drawing.Point(12, 12);
            this.messageIcon.Name = "messageIcon";
            this.messageIcon.Size = new System.Drawing.Size(36, 36);
            this.messageIcon.TabIndex = 2;
            this.messageIcon.TabStop = false;
            // 
            // msgBox
            // 
            this.msgBox.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.msgBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.msgBox.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.msgBox.Location = new System.Drawing.Point(54, 12);
            this.msgBox.Multiline = true;
            this.msgBox.Name = "msgBox";
            this.msgBox.ReadOnly = true;
            this.msgBox.ShortcutsEnabled = false;
            this.msgBox.Size = new System.Drawing.Size(379, 85);
            this.msgBox.TabIndex = 1;
            this.msgBox.TabStop = false;
            this.msgBox.Text = "This is sample text that will be displayed";
            // 
            // buttonsPanel
            // 
            this.buttonsPanel.Controls.Add(this.postponeBtn);
            this.buttonsPanel.Controls.Add(this.nowBtn);
            this.buttonsPanel.Location = new System.Drawing.Point(0, 100);
            this.buttonsPanel.Margin = new System.Windows.Forms.Padding(0);
            this.buttonsPanel.Name = "buttonsPanel";
            this.buttonsPanel.Size = new System.Drawing.Size(463, 47);
            this.buttonsPanel.TabIndex = 1;
            // 
            // postponeBtn
            // 
            this.postponeBtn.Location = new System.Drawing.Point(366, 10);
            this.postponeBtn.Name = "postponeBtn";
            this.postponeBtn.Size = new System.Drawing.Size(85, 25);
            this.postponeBtn.TabIndex = 1;
            this.postponeBtn.Text = "Postpone";
            this.postponeBtn.UseVisualStyleBackColor = true;
            this.postponeBtn.Click += new System.EventHandler(this.postponeBtn_Click);
            // 
            // nowBtn
            // 
            this.nowBtn.Location = new System.Drawing.Point(275, 10);
            this.nowBtn.Name = "nowBtn";
            this.nowBtn.Size = new System.Drawing.Size(85, 25);
            this.nowBtn.TabIndex = 0;
            this.nowBtn.Text = "Now";
            this.nowBtn.UseVisualStyleBackColor = true;
            this.nowBtn.Click += new System.EventHandler(this.nowBtn_Click);
            // 
            // PromptForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(463, 147);
            this.Controls.Add(this.flowLayoutPanel1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PromptForm";
            this.ShowIcon = false;
            this.Text = "PromptForm";
            this.flowLayoutPanel1.ResumeLayout(false);
            this.messagePanel.ResumeLayout(false);
            this.messagePanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.messageIcon)).EndInit();
            this.buttonsPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Panel messagePanel;
        private System.Windows.Forms.Panel buttonsPanel;
        private System.Windows.Forms.Button postponeBtn;
        private System.Windows.Forms.Button nowBtn;
        private System.Windows.Forms.TextBox msgBox;
        private System.Windows.Forms.PictureBox messageIcon;
    }
}
