/*
 * Builds a localized dialog for video and audio settings, with a video tab, an audio tab, a folder
 * button and a time limit. The constructor sets the thread's UI culture from Module1.GetLangID
 * before the designer code runs, so each ApplyResources call loads text and layout for that
 * culture. Check boxes turn their paired numeric boxes on and off, and the video format combo
 * controls the mute box. The format and filter buttons open Module1 dialogs owned by this window.
 * Dispose runs DisposeWindow before the base form is released.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Resources;
using System.Threading;
using System.Globalization;


namespace lanvoBex
{
	public partial class VideoSet : System.Windows.Forms.Form
	{
		/// <summary>
		/// Built in the constructor over the "lanvoBex.lanvoBex" resources of the executing
		/// assembly, before InitializeComponent. DisposeWindow disposes it only if it implements
		/// IDisposable.
		/// </summary>
		private System.Resources.ResourceManager m_resString;

		private System.Windows.Forms.CheckBox chkTimeLimit;
		private System.Windows.Forms.Label lblTimeLimit;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.NumericUpDown numTimeLimit;
		private System.Windows.Forms.Label lblFolder;
		private System.Windows.Forms.Button btnFolder;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.NumericUpDown numContinue;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.CheckBox chkContinue;
		private System.Windows.Forms.CheckBox chkMute;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btnVideo;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label lblVideo;
		private System.Windows.Forms.ComboBox comboVideo;
		private System.Windows.Forms.Label lblImg;
		private System.Windows.Forms.ComboBox comboImg;
		private System.Windows.Forms.NumericUpDown numVTimer;
		private System.Windows.Forms.NumericUpDown numFrameRate;
		private System.Windows.Forms.Label lblVTimer;
		private System.Windows.Forms.Label lblFrameRate;
		private System.Windows.Forms.CheckBox chkVTimer;
		private System.Windows.Forms.Button btnVFilter;
		private System.Windows.Forms.Label lblRes;
		private System.Windows.Forms.ComboBox comboRes;
		private System.Windows.Forms.ComboBox comboVDev;
		private System.Windows.Forms.Label lblVDev;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.Label lblADev;
		private System.Windows.Forms.ComboBox comboADev;
		private System.Windows.Forms.Label lblSound;
		private System.Windows.Forms.ComboBox comboSound;
		private System.Windows.Forms.Button btnAFilter;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public VideoSet()
		{
			// Set to true only after every step in the try succeeds, so the finally block can tell
			// a failed construction from a good one.
			bool bRet = false;
			try
			{
				ushort nLang = Module1.GetLangID();
				// This must come before InitializeComponent, because ApplyResources without a
				// culture argument reads CurrentUICulture. Passing false ignores the user's
				// overrides of that culture's settings.
				Thread.CurrentThread.CurrentUICulture = new CultureInfo(nLang,false);
				m_resString = new ResourceManager("lanvoBex.lanvoBex",System.Reflection.Assembly.GetExecutingAssembly());
				//
				// Required for Windows Form Designer support
				//
				InitializeComponent();
				
				bRet = true;
			}
			finally
			{
				// 初期化失敗の場合は、すべてのリソースを破棄
				if( !bRet ) {
					// Calls the base implementation directly, so DisposeWindow in this class's override does
					// not run on this path.
					base.Dispose(true);  
				} 
			}			
		}



		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		private void DisposeWindow()
		{
			if( components != null )
				components.Dispose();

			// A null check covers a constructor that threw before the manager was assigned.
			if( m_resString!=null && m_resString is IDisposable ) {
				((IDisposable)m_resString).Dispose();
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VideoSet));
			this.chkTimeLimit = new System.Windows.Forms.CheckBox();
			this.lblTimeLimit = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.numTimeLimit = new System.Windows.Forms.NumericUpDown();
			this.lblFolder = new System.Windows.Forms.Label();
			this.btnFolder = new System.Windows.Forms.Button();
			this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.numContinue = new System.Windows.Forms.NumericUpDown();
			this.label4 = new System.Windows.Forms.Label();
			this.chkContinue = new System.Windows.Forms.CheckBox();
			this.chkMute = new System.Windows.Forms.CheckBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.btnVideo = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.lblVideo = new System.Windows.Forms.Label();
			this.comboVideo = new System.Windows.Forms.ComboBox();
			this.lblImg = new System.Windows.Forms.Label();
			this.comboImg = new System.Windows.Forms.ComboBox();
			this.numVTimer = new System.Windows.Forms.NumericUpDown();
			this.numFrameRate = new System.Windows.Forms.NumericUpDown();
			this.lblVTimer = new System.Windows.Forms.Label();
			this.lblFrameRate = new System.Windows.Forms.Label();
			this.chkVTimer = new System.Windows.Forms.CheckBox();
			this.btnVFilter = new System.Windows.Forms.Button();
			this.lblRes = new System.Windows.Forms.Label();
			this.comboRes = new System.Windows.Forms.ComboBox();
			this.comboVDev = new System.Windows.Forms.ComboBox();
			this.lblVDev = new System.Windows.Forms.Label();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.lblADev = new System.Windows.Forms.Label();
			this.comboADev = new System.Windows.Forms.ComboBox();
			this.lblSound = new System.Windows.Forms.Label();
			this.comboSound = new System.Windows.Forms.ComboBox();
			this.btnAFilter = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.numTimeLimit)).BeginInit();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numContinue)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numVTimer)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numFrameRate)).BeginInit();
			this.tabPage2.SuspendLayout();
			this.SuspendLayout();
			// 
			// chkTimeLimit
			// 
			resources.ApplyResources(this.chkTimeLimit, "chkTimeLimit");
			this.chkTimeLimit.BackColor = System.Drawing.Color.Transparent;
			this.chkTimeLimit.ForeColor = System.Drawing.Color.Black;
			this.chkTimeLimit.Name = "chkTimeLimit";
			this.chkTimeLimit.UseVisualStyleBackColor = false;
			this.chkTimeLimit.CheckedChanged += new System.EventHandler(this.chkTimeLimit_CheckedChanged);
			// 
			// lblTimeLimit
			// 
			resources.ApplyResources(this.lblTimeLimit, "lblTimeLimit");
			this.lblTimeLimit.BackColor = System.Drawing.Color.Transparent;
			this.lblTimeLimit.ForeColor = System.Drawing.Color.Black;
			this.lblTimeLimit.Name = "lblTimeLimit";
			// 
			// btnOK
			// 
			resources.ApplyResources(this.btnOK, "btnOK");
			this.btnOK.BackColor = System.Drawing.Color.White;
			this.btnOK.Name = "btnOK";
			this.btnOK.UseVisualStyleBackColor = false;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.BackColor = System.Drawing.Color.White;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = false;
			// 
			// numTimeLimit
			// 
			resources.ApplyResources(this.numTimeLimit, "numTimeLimit");
			this.numTimeLimit.Maximum = new System.Decimal(new int[] {
																		 11000,
																		 0,
																		 0,
																		 0});
			this.numTimeLimit.Minimum = new System.Decimal(new int[] {
																		 1,
																		 0,
																		 0,
																		 0});
			this.numTimeLimit.Name = "numTimeLimit";
			this.numTimeLimit.Value = new System.Decimal(new int[] {
																	   1,
																	   0,
																	   0,
																	   0});
			// 
			// lblFolder
			// 
			this.lblFolder.BackColor = System.Drawing.Color.Transparent;
			this.lblFolder.ForeColor = System.Drawing.Color.Black;
			resources.ApplyResources(this.lblFolder, "lblFolder");
			this.lblFolder.Name = "lblFolder";
			// 
			// btnFolder
			// 
			this.btnFolder.BackColor = System.Drawing.Color.White;
			this.btnFolder.ForeColor = System.Drawing.Color.Black;
			resources.ApplyResources(this.btnFolder, "btnFolder");
			this.btnFolder.Name = "btnFolder";
			this.btnFolder.UseVisualStyleBackColor = false;
			this.btnFolder.Click += new System.EventHandler(this.btnFolder_Click);
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			resources.ApplyResources(this.tabControl1, "tabControl1");
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			// 
			// tabPage1
			// 
			this.tabPage1.BackColor = System.Drawing.Color.Black;
			resources.ApplyResources(this.tabPage1, "tabPage1");
			this.tabPage1.Controls.Add(this.numContinue);
			this.tabPage1.Controls.Add(this.label4);
			this.tabPage1.Controls.Add(this.chkContinue);
			this.tabPage1.Controls.Add(this.chkMute);
			this.tabPage1.Controls.Add(this.label3);
			this.tabPage1.Controls.Add(this.label2);
			this.tabPage1.Controls.Add(this.btnVideo);
			this.tabPage1.Controls.Add(this.label1);
			this.tabPage1.Controls.Add(this.lblVideo);
			this.tabPage1.Controls.Add(this.comboVideo);
			this.tabPage1.Controls.Add(this.lblImg);
			this.tabPage1.Controls.Add(this.comboImg);
			this.tabPage1.Controls.Add(this.numVTimer);
			this.tabPage1.Controls.Add(this.numFrameRate);
			this.tabPage1.Controls.Add(this.lblVTimer);
			this.tabPage1.Controls.Add(this.lblFrameRate);
			this.tabPage1.Controls.Add(this.chkVTimer);
			this.tabPage1.Controls.Add(this.btnVFilter);
			this.tabPage1.Controls.Add(this.lblRes);
			this.tabPage1.Controls.Add(this.comboRes);
			this.tabPage1.Controls.Add(this.comboVDev);
			this.tabPage1.Controls.Add(this.lblVDev);
			this.tabPage1.Name = "tabPage1";
			// 
			// numContinue
			// 
			resources.ApplyResources(this.numContinue, "numContinue");
			this.numContinue.Maximum = new System.Decimal(new int[] {
																		12,
																		0,
																		0,
																		0});
			this.numContinue.Minimum = new System.Decimal(new int[] {
																		3,
																		0,
																		0,
																		0});
			this.numContinue.Name = "numContinue";
			this.numContinue.Value = new System.Decimal(new int[] {
																	  3,
																	  0,
																	  0,
																	  0});
			// 
			// label4
			// 
			this.label4.BackColor = System.Drawing.Color.Transparent;
			this.label4.ForeColor = System.Drawing.Color.White;
			resources.ApplyResources(this.label4, "label4");
			this.label4.Name = "label4";
			// 
			// chkContinue
			// 
			this.chkContinue.BackColor = System.Drawing.Color.Transparent;
			this.chkContinue.ForeColor = System.Drawing.Color.White;
			resources.ApplyResources(this.chkContinue, "chkContinue");
			this.chkContinue.Name = "chkContinue";
			this.chkContinue.UseVisualStyleBackColor = false;
			this.chkContinue.CheckedChanged += new System.EventHandler(this.chkContinue_CheckedChanged);
			// 
			// chkMute
			// 
			this.chkMute.BackColor = System.Drawing.Color.Transparent;
			this.chkMute.ForeColor = System.Drawing.Color.White;
			resources.ApplyResources(this.chkMute, "chkMute");
			this.chkMute.Name = "chkMute";
			this.chkMute.UseVisualStyleBackColor = false;
			// 
			// label3
			// 
			this.label3.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.label3, "label3");
			this.label3.Name = "label3";
			// 
			// label2
			// 
			this.label2.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// btnVideo
			// 
			this.btnVideo.BackColor = System.Drawing.Color.Black;
			this.btnVideo.ForeColor = System.Drawing.Color.White;
			resources.ApplyResources(this.btnVideo, "btnVideo");
			this.btnVideo.Name = "btnVideo";
			this.btnVideo.UseVisualStyleBackColor = false;
			this.btnVideo.Click += new System.EventHandler(this.btnVideo_Click);
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.BackColor = System.Drawing.Color.Transparent;
			this.label1.ForeColor = System.Drawing.Color.White;
			this.label1.Name = "label1";
			// 
			// lblVideo
			// 
			resources.ApplyResources(this.lblVideo, "lblVideo");
			this.lblVideo.BackColor = System.Drawing.Color.Transparent;
			this.lblVideo.ForeColor = System.Drawing.Color.White;
			this.lblVideo.Name = "lblVideo";
			// 
			// comboVideo
			// 
			this.comboVideo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboVideo.FormattingEnabled = true;
			this.comboVideo.Items.AddRange(new object[] {
															resources.GetString("comboVideo.Items"),
															resources.GetString("comboVideo.Items1")});
			resources.ApplyResources(this.comboVideo, "comboVideo");
			this.comboVideo.Name = "comboVideo";
			this.comboVideo.Tag = "";
			this.comboVideo.SelectedIndexChanged += new System.EventHandler(this.comboVideo_SelectedIndexChanged);
			// 
			// lblImg
			// 
			resources.ApplyResources(this.lblImg, "lblImg");
			this.lblImg.BackColor = System.Drawing.Color.Transparent;
			this.lblImg.ForeColor = System.Drawing.Color.White;
			this.lblImg.Name = "lblImg";
			// 
			// comboImg
			// 
			this.comboImg.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboImg.FormattingEnabled = true;
			this.comboImg.Items.AddRange(new object[] {
														  resources.GetString("comboImg.Items"),
														  resources.GetString("comboImg.Items1"),
														  resources.GetString("comboImg.Items2")});
			resources.ApplyResources(this.comboImg, "comboImg");
			this.comboImg.Name = "comboImg";
			// 
			// numVTimer
			// 
			resources.ApplyResources(this.numVTimer, "numVTimer");
			this.numVTimer.Maximum = new System.Decimal(new int[] {
																	  20,
																	  0,
																	  0,
																	  0});
			this.numVTimer.Minimum = new System.Decimal(new int[] {
																	  3,
																	  0,
																	  0,
																	  0});
			this.numVTimer.Name = "numVTimer";
			this.numVTimer.Value = new System.Decimal(new int[] {
																	5,
																	0,
																	0,
																	0});
			// 
			// numFrameRate
			// 
			resources.ApplyResources(this.numFrameRate, "numFrameRate");
			this.numFrameRate.Maximum = new System.Decimal(new int[] {
																		 30,
																		 0,
																		 0,
																		 0});
			this.numFrameRate.Minimum = new System.Decimal(new int[] {
																		 10,
																		 0,
																		 0,
																		 0});
			this.numFrameRate.Name = "numFrameRate";
			this.numFrameRate.Value = new System.Decimal(new int[] {
																	   15,
																	   0,
																	   0,
																	   0});
			// 
			// lblVTimer
			// 
			resources.ApplyResources(this.lblVTimer, "lblVTimer");
			this.lblVTimer.BackColor = System.Drawing.Color.Transparent;
			this.lblVTimer.ForeColor = System.Drawing.Color.White;
			this.lblVTimer.Name = "lblVTimer";
			// 
			// lblFrameRate
			// 
			resources.ApplyResources(this.lblFrameRate, "lblFrameRate");
			this.lblFrameRate.BackColor = System.Drawing.Color.Transparent;
			this.lblFrameRate.ForeColor = System.Drawing.Color.White;
			this.lblFrameRate.Name = "lblFrameRate";
			// 
			// chkVTimer
			// 
			resources.ApplyResources(this.chkVTimer, "chkVTimer");
			this.chkVTimer.BackColor = System.Drawing.Color.Transparent;
			this.chkVTimer.ForeColor = System.Drawing.Color.White;
			this.chkVTimer.Name = "chkVTimer";
			this.chkVTimer.UseVisualStyleBackColor = false;
			this.chkVTimer.CheckedChanged += new System.EventHandler(this.chkVTimer_CheckedChanged);
			// 
			// btnVFilter
			// 
			resources.ApplyResources(this.btnVFilter, "btnVFilter");
			this.btnVFilter.BackColor = System.Drawing.Color.Black;
			this.btnVFilter.ForeColor = System.Drawing.Color.White;
			this.btnVFilter.Name = "btnVFilter";
			this.btnVFilter.UseVisualStyleBackColor = false;
			this.btnVFilter.Click += new System.EventHandler(this.btnVFilter_Click);
			// 
			// lblRes
			// 
			resources.ApplyResources(this.lblRes, "lblRes");
			this.lblRes.BackColor = System.Drawing.Color.Transparent;
			this.lblRes.ForeColor = System.Drawing.Color.White;
			this.lblRes.Name = "lblRes";
			// 
			// comboRes
			// 
			this.comboRes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboRes.FormattingEnabled = true;
			resources.ApplyResources(this.comboRes, "comboRes");
			this.comboRes.Name = "comboRes";
			this.comboRes.Tag = "";
			// 
			// comboVDev
			// 
			this.comboVDev.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			resources.ApplyResources(this.comboVDev, "comboVDev");
			this.comboVDev.Name = "comboVDev";
			this.comboVDev.Tag = "";
			// 
			// lblVDev
			// 
			resources.ApplyResources(this.lblVDev, "lblVDev");
			this.lblVDev.BackColor = System.Drawing.Color.Transparent;
			this.lblVDev.ForeColor = System.Drawing.Color.White;
			this.lblVDev.Name = "lblVDev";
			this.lblVDev.UseMnemonic = false;
			// 
			// tabPage2
			// 
			this.tabPage2.BackColor = System.Drawing.Color.Black;
			resources.ApplyResources(this.tabPage2, "tabPage2");
			this.tabPage2.Controls.Add(this.lblADev);
			this.tabPage2.Controls.Add(this.comboADev);
			this.tabPage2.Controls.Add(this.lblSound);
			this.tabPage2.Controls.Add(this.comboSound);
			this.tabPage2.Controls.Add(this.btnAFilter);
			this.tabPage2.Name = "tabPage2";
			// 
			// lblADev
			// 
			resources.ApplyResources(this.lblADev, "lblADev");
			this.lblADev.BackColor = System.Drawing.Color.Transparent;
			this.lblADev.ForeColor = System.Drawing.Color.White;
			this.lblADev.Name = "lblADev";
			// 
			// comboADev
			// 
			this.comboADev.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboADev.FormattingEnabled = true;
			resources.ApplyResources(this.comboADev, "comboADev");
			this.comboADev.Name = "comboADev";
			this.comboADev.Tag = "";
			// 
			// lblSound
			// 
			resources.ApplyResources(this.lblSound, "lblSound");
			this.lblSound.BackColor = System.Drawing.Color.Transparent;
			this.lblSound.ForeColor = System.Drawing.Color.White;
			this.lblSound.Name = "lblSound";
			// 
			// comboSound
			// 
			this.comboSound.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboSound.FormattingEnabled = true;
			this.comboSound.Items.AddRange(new object[] {
															resources.GetString("comboSound.Items"),
															resources.GetString("comboSound.Items1")});
			resources.ApplyResources(this.comboSound, "comboSound");
			this.comboSound.Name = "comboSound";
			this.comboSound.Tag = "";
			// 
			// btnAFilter
			// 
			resources.ApplyResources(this.btnAFilter, "btnAFilter");
			this.btnAFilter.BackColor = System.Drawing.Color.Black;
			this.btnAFilter.ForeColor = System.Drawing.Color.White;
			this.btnAFilter.Name = "btnAFilter";
			this.btnAFilter.UseVisualStyleBackColor = false;
			this.btnAFilter.Click += new System.EventHandler(this.btnAFilter_Click);
			// 
			// VideoSet
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.btnFolder);
			this.Controls.Add(this.lblFolder);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.chkTimeLimit);
			this.Controls.Add(this.numTimeLimit);
			this.Controls.Add(this.lblTimeLimit);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "VideoSet";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Load += new System.EventHandler(this.VideoSet_Load);
			((System.ComponentModel.ISupportInitialize)(this.numTimeLimit)).EndInit();
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.numContinue)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numVTimer)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numFrameRate)).EndInit();
			this.tabPage2.ResumeLayout(false);
			this.tabPage2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// numTimeLimit accepts only 1 to 11000. Disabling it leaves its last value in place.
		/// </summary>
		private void chkTimeLimit_CheckedChanged(object sender, System.EventArgs e)
		{
			if( chkTimeLimit.Checked ) {
				numTimeLimit.Enabled  = true;
			} else {
				numTimeLimit.Enabled  = false;
			}
		}

		/// <summary>
		/// The same gating applies to numVTimer, which ranges from 3 to 20 with a default of 5.
		/// </summary>
		private void chkVTimer_CheckedChanged(object sender, System.EventArgs e)
		{
			if( chkVTimer.Checked ) {
				numVTimer.Enabled  = true;
			} else {
				numVTimer.Enabled  = false;
			}
		}

		/// <summary>
		/// The same gating applies to numContinue, which ranges from 3 to 12.
		/// </summary>
		private void chkContinue_CheckedChanged(object sender, System.EventArgs e)
		{
			if( chkContinue.Checked ) {
				numContinue.Enabled = true;
			} else {
				numContinue.Enabled = false;
			}
		}

		private void btnVideo_Click(object sender, System.EventArgs e)
		{
			// This compares the displayed item text, so any item whose text is not exactly "ASF"
			// opens the AVI dialog.
			if( comboVideo.Text == "ASF") {
				Module1.ShowAsfConfig(this.Handle);
			} else {
				Module1.ShowAviConfig(this.Handle);
			}
		}

		private void comboVideo_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// 音声のミュートを処理する。(ASFの場合は、音声はMUXに入るのでミュートには
			// できないので、強制的にミュートを解除する)
			if( comboVideo.Text == "ASF") {
				// The box is unchecked before it is disabled, so it cannot stay checked while the
				// user is unable to change it.
				chkMute.Checked = false;
				chkMute.Enabled = false;
			} else {
				chkMute.Enabled = true;
			}
		}

		private void btnAFilter_Click(object sender, System.EventArgs e)
		{
			// The form's handle is passed so that Module1 can own its dialog with this window.
			Module1.ShowAudioSourceConfig(this.Handle);
		}

		private void btnVFilter_Click(object sender, System.EventArgs e)
		{
			Module1.ShowVideoSourceConfig(this.Handle);
		}

        protected override void Dispose(bool disposing)
        {
            // DisposeWindow runs only when disposing is true. On the finalizer path, the managed
            // objects it touches may already have been finalized.
            if (disposing)
            {
                // The finally block makes sure the base form is disposed even if DisposeWindow throws.
                try
                {
                    DisposeWindow();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
            {
                base.Dispose(disposing);
            }
        }
    }
}
