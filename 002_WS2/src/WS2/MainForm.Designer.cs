using System;
using System.Windows.Forms;

namespace WS2
{
    partial class MainForm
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

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.LogonBT = new System.Windows.Forms.Button();
            this.LogTB = new System.Windows.Forms.TextBox();
            this.IPTB = new System.Windows.Forms.TextBox();
            this.StartPortTB = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // LogonBT
            // 
            this.LogonBT.Location = new System.Drawing.Point(12, 7);
            this.LogonBT.Name = "LogonBT";
            this.LogonBT.Size = new System.Drawing.Size(94, 28);
            this.LogonBT.TabIndex = 1;
            this.LogonBT.Text = "Logon + GAC";
            this.LogonBT.UseVisualStyleBackColor = true;
            this.LogonBT.Visible = false;
            this.LogonBT.Click += new System.EventHandler(this.LogonBT_Click);
            // 
            // LogTB
            // 
            this.LogTB.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.LogTB.Location = new System.Drawing.Point(12, 41);
            this.LogTB.Multiline = true;
            this.LogTB.Name = "LogTB";
            this.LogTB.ReadOnly = true;
            this.LogTB.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.LogTB.Size = new System.Drawing.Size(386, 543);
            this.LogTB.TabIndex = 2;
            // 
            // IPTB
            // 
            this.IPTB.Location = new System.Drawing.Point(112, 12);
            this.IPTB.Name = "IPTB";
            this.IPTB.Size = new System.Drawing.Size(118, 20);
            this.IPTB.TabIndex = 3;
            this.IPTB.Text = "192.168.0.204";
            this.IPTB.Visible = false;
            // 
            // StartPortTB
            // 
            this.StartPortTB.Location = new System.Drawing.Point(245, 12);
            this.StartPortTB.Name = "StartPortTB";
            this.StartPortTB.Size = new System.Drawing.Size(118, 20);
            this.StartPortTB.TabIndex = 4;
            this.StartPortTB.Text = "80";
            this.StartPortTB.Visible = false;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(410, 596);
            this.Controls.Add(this.StartPortTB);
            this.Controls.Add(this.IPTB);
            this.Controls.Add(this.LogTB);
            this.Controls.Add(this.LogonBT);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WS2";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button LogonBT;
        private System.Windows.Forms.TextBox LogTB;
        private TextBox IPTB;
        private TextBox StartPortTB;
    }
}
