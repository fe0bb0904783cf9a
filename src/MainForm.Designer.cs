namespace ZenriMex
{
    partial class MainForm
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
            this.panelTop = new System.Windows.Forms.Panel();
            this.textBoxHex = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.checkBoxSimple = new System.Windows.Forms.CheckBox();
            this.groupBoxDevices = new System.Windows.Forms.GroupBox();
            this.gridDevices = new System.Windows.Forms.DataGridView();
            this.groupBoxRun = new System.Windows.Forms.GroupBox();
            this.gridRun = new System.Windows.Forms.DataGridView();
            this.panelTop.SuspendLayout();
            this.groupBoxDevices.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridDevices)).BeginInit();
            this.groupBoxRun.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridRun)).BeginInit();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.Controls.Add(this.textBoxHex);
            this.panelTop.Controls.Add(this.label1);
            this.panelTop.Controls.Add(this.checkBoxSimple);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Name = "panelTop";
            this.panelTop.Padding = new System.Windows.Forms.Padding(3);
            this.panelTop.Size = new System.Drawing.Size(600, 28);
            // 
            // textBoxHex
            // 
            this.textBoxHex.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxHex.Name = "textBoxHex";
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Left;
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(70, 22);
            this.label1.Text = "HEX 파일";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // checkBoxSimple
            // 
            this.checkBoxSimple.Dock = System.Windows.Forms.DockStyle.Right;
            this.checkBoxSimple.Name = "checkBoxSimple";
            this.checkBoxSimple.Size = new System.Drawing.Size(90, 22);
            this.checkBoxSimple.Text = "간편 모드";
            // 
            // groupBoxDevices
            // 
            this.groupBoxDevices.Controls.Add(this.gridDevices);
            this.groupBoxDevices.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBoxDevices.Name = "groupBoxDevices";
            this.groupBoxDevices.Text = "검색된 장치";
            // 
            // gridDevices
            // 
            this.gridDevices.AllowUserToAddRows = false;
            this.gridDevices.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gridDevices.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridDevices.Name = "gridDevices";
            this.gridDevices.ReadOnly = true;
            // 
            // groupBoxRun
            // 
            this.groupBoxRun.Controls.Add(this.gridRun);
            this.groupBoxRun.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.groupBoxRun.Name = "groupBoxRun";
            this.groupBoxRun.Size = new System.Drawing.Size(600, 140);
            this.groupBoxRun.Text = "다운로드 장치";
            // 
            // gridRun
            // 
            this.gridRun.AllowUserToAddRows = false;
            this.gridRun.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gridRun.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridRun.Name = "gridRun";
            this.gridRun.ReadOnly = true;
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 440);
            this.Controls.Add(this.groupBoxDevices);
            this.Controls.Add(this.groupBoxRun);
            this.Controls.Add(this.panelTop);
            this.Location = new System.Drawing.Point(30, 30);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "ZenriMex - DalneLor550 펌웨어 다운로드";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            this.groupBoxDevices.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridDevices)).EndInit();
            this.groupBoxRun.ResumeLayout(false);
            this.groupBoxRun.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridRun)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panelTop;
        private System.Windows.Forms.TextBox textBoxHex;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox checkBoxSimple;
        private System.Windows.Forms.GroupBox groupBoxDevices;
        private System.Windows.Forms.DataGridView gridDevices;
        private System.Windows.Forms.GroupBox groupBoxRun;
        private System.Windows.Forms.DataGridView gridRun;
    }
}
