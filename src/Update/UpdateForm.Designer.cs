namespace Update
{
    partial class UpdateForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateForm));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbComPort = new System.Windows.Forms.ComboBox();
            this.btnStart = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnExit = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.tbInfo = new System.Windows.Forms.TextBox();
            this.gbUpdateInfo = new System.Windows.Forms.GroupBox();
            this.lvUpdateInfo = new GlacialComponents.Controls.GlacialList();
            this.btnUpdateFpga = new System.Windows.Forms.Button();
            this.btnUpdateFonts = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.gbUpdateInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cbComPort);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // cbComPort
            // 
            this.cbComPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbComPort.FormattingEnabled = true;
            resources.ApplyResources(this.cbComPort, "cbComPort");
            this.cbComPort.Name = "cbComPort";
            this.cbComPort.Sorted = true;
            this.cbComPort.DropDown += new System.EventHandler(this.cbComPort_DropDown);
            // 
            // btnStart
            // 
            resources.ApplyResources(this.btnStart, "btnStart");
            this.btnStart.Name = "btnStart";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnExit
            // 
            this.btnExit.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.btnExit, "btnExit");
            this.btnExit.Name = "btnExit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.tbInfo);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // tbInfo
            // 
            this.tbInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            resources.ApplyResources(this.tbInfo, "tbInfo");
            this.tbInfo.Name = "tbInfo";
            this.tbInfo.ReadOnly = true;
            // 
            // gbUpdateInfo
            // 
            this.gbUpdateInfo.Controls.Add(this.lvUpdateInfo);
            resources.ApplyResources(this.gbUpdateInfo, "gbUpdateInfo");
            this.gbUpdateInfo.Name = "gbUpdateInfo";
            this.gbUpdateInfo.TabStop = false;
            // 
            // lvUpdateInfo
            // 
            this.lvUpdateInfo.AllowColumnResize = false;
            this.lvUpdateInfo.AllowMultiselect = false;
            this.lvUpdateInfo.AlternateBackground = System.Drawing.Color.DarkGreen;
            this.lvUpdateInfo.AlternatingColors = false;
            this.lvUpdateInfo.AutoHeight = true;
            this.lvUpdateInfo.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.lvUpdateInfo.BackgroundStretchToFit = true;
            this.lvUpdateInfo.ControlStyle = GlacialComponents.Controls.GLControlStyles.Normal;
            resources.ApplyResources(this.lvUpdateInfo, "lvUpdateInfo");
            this.lvUpdateInfo.FullRowSelect = true;
            this.lvUpdateInfo.GridColor = System.Drawing.Color.LightGray;
            this.lvUpdateInfo.GridLines = GlacialComponents.Controls.GLGridLines.gridBoth;
            this.lvUpdateInfo.GridLineStyle = GlacialComponents.Controls.GLGridLineStyles.gridSolid;
            this.lvUpdateInfo.GridTypes = GlacialComponents.Controls.GLGridTypes.gridOnExists;
            this.lvUpdateInfo.HeaderHeight = 22;
            this.lvUpdateInfo.HeaderVisible = true;
            this.lvUpdateInfo.HeaderWordWrap = false;
            this.lvUpdateInfo.HotColumnTracking = false;
            this.lvUpdateInfo.HotItemTracking = false;
            this.lvUpdateInfo.HotTrackingColor = System.Drawing.Color.LightGray;
            this.lvUpdateInfo.HoverEvents = false;
            this.lvUpdateInfo.HoverTime = 1;
            this.lvUpdateInfo.ImageList = null;
            this.lvUpdateInfo.ItemHeight = 18;
            this.lvUpdateInfo.ItemWordWrap = false;
            this.lvUpdateInfo.Name = "lvUpdateInfo";
            this.lvUpdateInfo.Selectable = true;
            this.lvUpdateInfo.SelectedTextColor = System.Drawing.Color.White;
            this.lvUpdateInfo.SelectionColor = System.Drawing.Color.DarkBlue;
            this.lvUpdateInfo.ShowBorder = true;
            this.lvUpdateInfo.ShowFocusRect = false;
            this.lvUpdateInfo.SortType = GlacialComponents.Controls.SortTypes.InsertionSort;
            this.lvUpdateInfo.SuperFlatHeaderColor = System.Drawing.Color.White;
            // 
            // btnUpdateFpga
            // 
            resources.ApplyResources(this.btnUpdateFpga, "btnUpdateFpga");
            this.btnUpdateFpga.Name = "btnUpdateFpga";
            this.btnUpdateFpga.UseVisualStyleBackColor = true;
            this.btnUpdateFpga.Click += new System.EventHandler(this.btnUpdateFpga_Click);
            // 
            // btnUpdateFonts
            // 
            resources.ApplyResources(this.btnUpdateFonts, "btnUpdateFonts");
            this.btnUpdateFonts.Name = "btnUpdateFonts";
            this.btnUpdateFonts.UseVisualStyleBackColor = true;
            this.btnUpdateFonts.Click += new System.EventHandler(this.btnUpdateFonts_Click);
            // 
            // UpdateForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnExit;
            this.Controls.Add(this.btnUpdateFonts);
            this.Controls.Add(this.btnUpdateFpga);
            this.Controls.Add(this.gbUpdateInfo);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "UpdateForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UpdateForm_FormClosing);
            this.Load += new System.EventHandler(this.UpdateForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.gbUpdateInfo.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.ComboBox cbComPort;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox tbInfo;
        private System.Windows.Forms.GroupBox gbUpdateInfo;
        private GlacialComponents.Controls.GlacialList lvUpdateInfo;
        private System.Windows.Forms.Button btnUpdateFpga;
        private System.Windows.Forms.Button btnUpdateFonts;
    }
}
