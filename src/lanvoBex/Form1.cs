/*
 * Main window of a webcam capture tool. The constructor sets the UI culture from
 * Module1.GetLangID, opens the image and string resource managers, builds the controls, then
 * stores each button's enabled and "_off" images and sets its tooltip. Form1_Load passes the
 * preview panel and window handles to Module1.iecInit, and closes the form if that fails. Button
 * clicks and WndProc messages drive SnapShot, VideoCapture and AudioCapture. Those calls share
 * m_bCapturing, m_dt and m_nTimeLimit with timer1_Tick, which shows elapsed time or a countdown in
 * lblStatus. Disposal stops any capture or the preview before Module1.iecClose and before the
 * resource managers and dialogs are released.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Threading;
using System.Windows.Forms;

namespace lanvoBex
{
    public partial class Form1 : Form
    {
        //resource

        private Image m_bmpSnap;
        /// <summary>
        /// Each button has an enabled image and an "_off" image; ObjectEnable sets one or the other
        /// as the button's BackgroundImage.
        /// </summary>
        private Image m_bmpCapture;
        private Image m_bmpCapture_stop;
        private Image m_bmpSndRec;
        private Image m_bmpSndRec_stop;
        private Image m_bmpFolder;
        private Image m_bmpVSet;
        private Image m_bmpQuick;
        private Image m_bmpClose;
        private Image m_bmpSnap_off;
        private Image m_bmpCapture_off;
        private Image m_bmpSndRec_off;
        private Image m_bmpFolder_off;
        private Image m_bmpVSet_off;
        private Image m_bmpQuick_off;
        private Image m_bmpClose_off;

        private System.Media.SoundPlayer m_player;

        /// <summary>
        /// Set to null in the constructor; Form1_Move keeps it docked to the form's left edge,
        /// ObjectEnable hides it and DisposeWindow disposes it.
        /// </summary>
        private QuickDlg m_dlgQuick;

        //status
        private bool m_bCapturing;
        /// <summary>
        /// Start time that timer1_Tick subtracts from DateTime.Now to get the elapsed or remaining
        /// time.
        /// </summary>
        private DateTime m_dt;
        /// <summary>
        /// Limit in seconds; timer1_Tick applies it only when it is greater than 0, so 0 means no
        /// limit.
        /// </summary>
        private int m_nTimeLimit;

        private int m_nWin_W, m_nWin_H;

        /// <summary>
        /// Images come from the lanvoBex.iecImage resources and strings from lanvoBex.lanvoBex;
        /// GetString looks strings up with the UI culture set in the constructor.
        /// </summary>
        private ResourceManager m_resources;
        private ResourceManager m_resString;

        /// <summary>
        /// Gates the sound-record button in ObjectEnable: with this false the button stays disabled
        /// even when its bit is set.
        /// </summary>
        public bool m_bAudio;

        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Panel pnlButtons;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Button btnQuick;
        private System.Windows.Forms.Panel pnlView;
        private System.Windows.Forms.Button btnSnap;
        private System.Windows.Forms.Button btnVSet;
        private System.Windows.Forms.Button btnCapture;
        private System.Windows.Forms.Button btnSndRec;
        private System.Windows.Forms.Button btnFolder;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Panel pnlStatus;
        private System.Windows.Forms.Label lblStatus;

        /// <summary>
        /// Must run after InitializeComponent, because the enabled images are read from the
        /// buttons' designer BackgroundImage. The quick button is handled the other way round: its
        /// resting image becomes m_bmpQuick_off and the hover image is loaded from resources,
        /// matching the swap in btnQuick_MouseEnter/MouseLeave.
        /// </summary>
        private void LoadBitmaps()
        {
            m_bmpSnap_off = (Bitmap)m_resources.GetObject("camera_off");
            m_bmpSnap = btnSnap.BackgroundImage;

            m_bmpCapture_off = (Bitmap)m_resources.GetObject("capture_off");
            m_bmpCapture = btnCapture.BackgroundImage;
            m_bmpCapture_stop = (Bitmap)m_resources.GetObject("capure_stop");

            m_bmpSndRec_off = (Bitmap)m_resources.GetObject("rec_sound_off");
            m_bmpSndRec = btnSndRec.BackgroundImage;
            m_bmpSndRec_stop = (Bitmap)m_resources.GetObject("rec_sound_stop");

            m_bmpFolder_off = (Bitmap)m_resources.GetObject("folder_off");
            m_bmpFolder = btnFolder.BackgroundImage;

            m_bmpVSet_off = (Bitmap)m_resources.GetObject("camera_set_off");
            m_bmpVSet = btnVSet.BackgroundImage;

            m_bmpClose_off = (Bitmap)m_resources.GetObject("close_off");
            m_bmpClose = btnClose.BackgroundImage;

            m_bmpQuick = (Bitmap)m_resources.GetObject("quick");
            m_bmpQuick_off = btnQuick.BackgroundImage;
        }
        /// <summary>
        /// Obj is a bit mask, one bit per button: 0x1 snap, 0x2 video, 0x4 sound, 0x8 folder, 0x10
        /// settings, 0x40 quick. For example, 1|2|8 enables snap, video and folder, and disables
        /// sound and settings with their off images. It also disables the quick button and hides
        /// its dialog.
        /// </summary>
        private void ObjectEnable(int Obj)
        {
                if ((Obj & 0x1) != 0)
                {
                    btnSnap.Enabled = true;
                    btnSnap.BackgroundImage = m_bmpSnap;
                }
                else
                {
                    btnSnap.Enabled = false;
                    btnSnap.BackgroundImage = m_bmpSnap_off;
                }
                if ((Obj & 0x2) != 0)
                {
                    btnCapture.Enabled = true;
                    btnCapture.BackgroundImage = m_bmpCapture;
                }
                else
                {
                    btnCapture.Enabled = false;
                    btnCapture.BackgroundImage = m_bmpCapture_off;
                }
                // Sound recording needs both its bit and m_bAudio.
                if (((Obj & 0x4) != 0) && (m_bAudio))
                {
                    btnSndRec.Enabled = true;
                    btnSndRec.BackgroundImage = m_bmpSndRec;
                }
                else
                {
                    btnSndRec.Enabled = false;
                    btnSndRec.BackgroundImage = m_bmpSndRec_off;
                }
                if ((Obj & 0x8) != 0)
                {
                    btnFolder.Enabled = true;
                    btnFolder.BackgroundImage = m_bmpFolder;
                }
                else
                {
                    btnFolder.Enabled = false;
                    btnFolder.BackgroundImage = m_bmpFolder_off;
                }
                if ((Obj & 0x10) != 0)
                {
                    btnVSet.Enabled = true;
                    btnVSet.BackgroundImage = m_bmpVSet;
                }
                else
                {
                    btnVSet.Enabled = false;
                    btnVSet.BackgroundImage = m_bmpVSet_off;
                }
                // Enabling the quick button leaves its image alone, so the hover handlers stay in
                // charge of it; disabling it forces the off image and hides the open quick dialog.
                if ((Obj & 0x40) != 0)
                {
                    btnQuick.Enabled = true;
                }
                else
                {
                    btnQuick.Enabled = false;
                    btnQuick.BackgroundImage = m_bmpQuick_off;
                    if (m_dlgQuick != null)
                        m_dlgQuick.Hide();
                }
            
        }

        /// <summary>
        /// initialize window
        /// </summary>
        public Form1()
        {
            //setup dialog resource string before InitializeComponent();
            bool bInitOK = false;
            try
            {
                // The language ID becomes a CultureInfo through its numeric constructor, and
                // useUserOverride false ignores the user's customized regional settings.
                UInt16 wLangID = Module1.GetLangID();
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(wLangID, false);
                m_resources = new ResourceManager("lanvoBex.iecImage", System.Reflection.Assembly.GetExecutingAssembly());
                m_resString = new ResourceManager("lanvoBex.lanvoBex", System.Reflection.Assembly.GetExecutingAssembly());

                InitializeComponent();

                this.TopLevel = true;

                m_bCapturing = false;
                m_nTimeLimit = 0;
                m_nWin_W = 0; m_nWin_H = 0;
                m_bAudio = true;

                m_dlgQuick = null;

                LoadBitmaps();

                this.toolTip1.SetToolTip(this.btnSnap, m_resString.GetString("strPhoto"));
                this.toolTip1.SetToolTip(this.btnFolder, m_resString.GetString("strFolder"));
                this.toolTip1.SetToolTip(this.btnVSet, m_resString.GetString("strSettings"));
                this.toolTip1.SetToolTip(this.btnClose, m_resString.GetString("strExit"));
                this.toolTip1.SetToolTip(this.btnQuick, m_resString.GetString("strQuick"));


                m_player = new System.Media.SoundPlayer();

                bInitOK = true;
            }
            finally
            {
                // If any step above throws, bInitOK stays false, and the base form is disposed
                // before the exception propagates. Calling base.Dispose directly skips the
                // override, so DisposeWindow and its Module1 calls never run on a half-built form.
                if (!bInitOK)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// DisposeWindow
        /// </summary>
        private void DisposeWindow()
        {
            // The capture type is read from btnCapture.Enabled: if it is enabled, video capture is
            // stopped, otherwise audio capture is. When nothing is capturing, only the preview is
            // stopped.
            if (m_bCapturing)
            {
                if (btnCapture.Enabled)
                    this.VideoCapture(false, false);
                else
                    this.AudioCapture(false, false);
            }
            else
                Module1.StopPreview();
            // Runs after capture or preview has been stopped, and before the components it may
            // still rely on are disposed.
            Module1.iecClose();

            if (components != null)
            {
                components.Dispose();
            }
            if (m_resources != null)
            {
                m_resources.ReleaseAllResources();
            }
            if (m_resString != null)
            {
                m_resString.ReleaseAllResources();
            }

            if (m_player != null)
            {
                m_player.Dispose();
            }

            if (m_dlgQuick != null)
            {
                m_dlgQuick.Dispose();
            }
        }


        /// <summary>
        /// Win32 message and power-event values; MY_WM_NOTIFY and MY_WM_SNAPSHOT are
        /// application-defined messages above WM_USER (0x400).
        /// </summary>
        const int MY_WM_DISPLAYCHANGE = 0x7E;
        const int MY_WM_POWERBROADCAST  = 0x218;
        const int MY_WM_DEVICECHANGE = 0x219;
        const int MY_WM_WTSSESSION_CHANGE = 0x2B1;
        const int MY_WM_NOTIFY = 0x401;
        const int MY_WM_SNAPSHOT = 0x464;
        const int PBT_APMQUERYSUSPEND = 0;
        const int PBT_APMQUERYSTANDBY = 1;
        const int PBT_APMSUSPEND = 4;
        const int PBT_APMSTANDBY = 5;
        /// <summary>
        /// Result codes of Module1.iecDeviceChange, compared in the WM_DEVICECHANGE case.
        /// </summary>
        const int IEC_DELETE_COM_DEVICE = 1;
        const int IEC_DELETE_CAP_DEVICE = 2;

        /// <summary>
        /// override windows procedure to receive WM_DEVICECHANGE messages.
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            // Every message, handled or not, still reaches base.WndProc at the end, even after
            // Close has been called.
            switch (m.Msg)
            {
                // Any session change, such as a lock or user switch, closes the window.
                case MY_WM_WTSSESSION_CHANGE:
                    this.Close();
                    break;

                case MY_WM_DISPLAYCHANGE:
                    {
                        // When Module1.iecDisplayChange returns false, a running video capture is
                        // stopped; TopLevel is set again in both cases.
                        if (!Module1.iecDisplayChange())
                            VideoCapture(false, true);
                        TopLevel = true;
                    }
                    break;

                case MY_WM_POWERBROADCAST:
                    // Both the suspend/standby queries and the actual suspend/standby events close
                    // the form; other power events, such as resume, fall through.
                    switch ((int)m.WParam)
                    {
                        case PBT_APMQUERYSUSPEND:
                        case PBT_APMQUERYSTANDBY:
                        case PBT_APMSUSPEND:
                        case PBT_APMSTANDBY:
                            this.Close();
                            break;
                    }
                    break;

                case MY_WM_DEVICECHANGE:
                    {
                        // wParam carries the device event and lParam its data; both are narrowed
                        // to 32 bits for the native call.
                        int result = Module1.iecDeviceChange((uint)m.WParam.ToInt32(), m.LParam.ToInt32());
                        // Losing the capture device stops a running recording, choosing video or
                        // sound the same way as DisposeWindow, and audio is re-detected.
                        if (result == IEC_DELETE_CAP_DEVICE)
                        {
                            // current device lost

                            if (m_bCapturing)
                            {
                                if (btnCapture.Enabled)
                                    this.VideoCapture(false, true);
                                else
                                    this.AudioCapture(false, true);
                            }

                            DetectAudio();
                        }
                        else if (result == IEC_DELETE_COM_DEVICE)
                        {
                            // communication device lost
                            this.Close();

                        }
                    }
                    break;

                case MY_WM_NOTIFY:
                    // Notifications are forwarded to Module1 without being inspected here.
                    Module1.NotifyWindowsProc();
                    break;

                case MY_WM_SNAPSHOT:
                    // A snapshot request is ignored while timer1 runs, that is, during a recording
                    // or a countdown.
                    if (timer1.Enabled == false)
                    {
                        SnapShot(true);
                    }
                    break;

            }
            base.WndProc(ref m);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.btnSnap = new System.Windows.Forms.Button();
            this.pnlView = new System.Windows.Forms.Panel();
            this.btnCapture = new System.Windows.Forms.Button();
            this.btnVSet = new System.Windows.Forms.Button();
            this.btnFolder = new System.Windows.Forms.Button();
            this.btnQuick = new System.Windows.Forms.Button();
            this.btnSndRec = new System.Windows.Forms.Button();
            this.pnlButtons = new System.Windows.Forms.Panel();
            this.btnClose = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.pnlStatus = new System.Windows.Forms.Panel();
            this.lblStatus = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.pnlButtons.SuspendLayout();
            this.pnlStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnSnap
            // 
            this.btnSnap.BackColor = System.Drawing.Color.Black;
            this.btnSnap.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnSnap.BackgroundImage")));
            this.btnSnap.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnSnap.FlatAppearance.BorderSize = 0;
            this.btnSnap.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSnap.Location = new System.Drawing.Point(3, 3);
            this.btnSnap.Name = "btnSnap";
            this.btnSnap.Size = new System.Drawing.Size(47, 47);
            this.btnSnap.TabIndex = 0;
            this.btnSnap.UseVisualStyleBackColor = false;
            this.btnSnap.Enter += new System.EventHandler(this.btnSnap_Enter);
            this.btnSnap.MouseLeave += new System.EventHandler(this.btnSnap_MouseLeave);
            this.btnSnap.Click += new System.EventHandler(this.btnSnap_Click);
            this.btnSnap.Leave += new System.EventHandler(this.btnSnap_Leave);
            this.btnSnap.MouseEnter += new System.EventHandler(this.btnSnap_MouseEnter);
            // 
            // pnlView
            // 
            this.pnlView.BackColor = System.Drawing.Color.Black;
            this.pnlView.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pnlView.BackgroundImage")));
            this.pnlView.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pnlView.ForeColor = System.Drawing.Color.Black;
            this.pnlView.Location = new System.Drawing.Point(25, 45);
            this.pnlView.Name = "pnlView";
            this.pnlView.Size = new System.Drawing.Size(354, 265);
            this.pnlView.TabIndex = 4;
            // 
            // btnCapture
            // 
            this.btnCapture.BackColor = System.Drawing.Color.Black;
            this.btnCapture.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnCapture.BackgroundImage")));
            this.btnCapture.FlatAppearance.BorderSize = 0;
            this.btnCapture.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCapture.Location = new System.Drawing.Point(3, 51);
            this.btnCapture.Name = "btnCapture";
            this.btnCapture.Size = new System.Drawing.Size(47, 47);
            this.btnCapture.TabIndex = 1;
            this.btnCapture.UseVisualStyleBackColor = false;
            this.btnCapture.Enter += new System.EventHandler(this.btnCapture_Enter);
            this.btnCapture.MouseLeave += new System.EventHandler(this.btnCapture_MouseLeave);
            this.btnCapture.Click += new System.EventHandler(this.btnCapture_Click);
            this.btnCapture.Leave += new System.EventHandler(this.btnCapture_Leave);
            this.btnCapture.MouseEnter += new System.EventHandler(this.btnCapture_MouseEnter);
            // 
            // btnVSet
            // 
            this.btnVSet.BackColor = System.Drawing.Color.Black;
            this.btnVSet.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnVSet.BackgroundImage")));
            this.btnVSet.FlatAppearance.BorderSize = 0;
            this.btnVSet.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnVSet.Location = new System.Drawing.Point(3, 195);
            this.btnVSet.Name = "btnVSet";
            this.btnVSet.Size = new System.Drawing.Size(48, 47);
            this.btnVSet.TabIndex = 4;
            this.btnVSet.UseVisualStyleBackColor = false;
            this.btnVSet.Enter += new System.EventHandler(this.btnVSet_Enter);
            this.btnVSet.MouseLeave += new System.EventHandler(this.btnVSet_MouseLeave);
            this.btnVSet.Click += new System.EventHandler(this.btnVSet_Click);
            this.btnVSet.Leave += new System.EventHandler(this.btnVSet_Leave);
            this.btnVSet.MouseEnter += new System.EventHandler(this.btnVSet_MouseEnter);
            // 
            // btnFolder
            // 
            this.btnFolder.BackColor = System.Drawing.Color.Black;
            this.btnFolder.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnFolder.BackgroundImage")));
            this.btnFolder.FlatAppearance.BorderSize = 0;
            this.btnFolder.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnFolder.Location = new System.Drawing.Point(3, 147);
            this.btnFolder.Name = "btnFolder";
            this.btnFolder.Size = new System.Drawing.Size(47, 47);
            this.btnFolder.TabIndex = 3;
            this.btnFolder.UseVisualStyleBackColor = false;
            this.btnFolder.Enter += new System.EventHandler(this.btnFolder_Enter);
            this.btnFolder.MouseLeave += new System.EventHandler(this.btnFolder_MouseLeave);
            this.btnFolder.Click += new System.EventHandler(this.btnFolder_Click);
            this.btnFolder.Leave += new System.EventHandler(this.btnFolder_Leave);
            this.btnFolder.MouseEnter += new System.EventHandler(this.btnFolder_MouseEnter);
            // 
            // btnQuick
            // 
            this.btnQuick.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnQuick.BackgroundImage")));
            this.btnQuick.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnQuick.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnQuick.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnQuick.Location = new System.Drawing.Point(0, 120);
            this.btnQuick.Margin = new System.Windows.Forms.Padding(1);
            this.btnQuick.Name = "btnQuick";
            this.btnQuick.Size = new System.Drawing.Size(22, 90);
            this.btnQuick.TabIndex = 6;
            this.btnQuick.UseVisualStyleBackColor = false;
            this.btnQuick.Enter += new System.EventHandler(this.btnQuick_Enter);
            this.btnQuick.MouseLeave += new System.EventHandler(this.btnQuick_MouseLeave);
            this.btnQuick.Click += new System.EventHandler(this.btnQuick_Click);
            this.btnQuick.Leave += new System.EventHandler(this.btnQuick_Leave);
            this.btnQuick.MouseEnter += new System.EventHandler(this.btnQuick_MouseEnter);
            // 
            // btnSndRec
            // 
            this.btnSndRec.BackColor = System.Drawing.Color.Black;
            this.btnSndRec.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnSndRec.BackgroundImage")));
            this.btnSndRec.FlatAppearance.BorderSize = 0;
            this.btnSndRec.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSndRec.Location = new System.Drawing.Point(3, 99);
            this.btnSndRec.Name = "btnSndRec";
            this.btnSndRec.Size = new System.Drawing.Size(47, 47);
            this.btnSndRec.TabIndex = 2;
            this.btnSndRec.UseVisualStyleBackColor = false;
            this.btnSndRec.Enter += new System.EventHandler(this.btnSndRec_Enter);
            this.btnSndRec.MouseLeave += new System.EventHandler(this.btnSndRec_MouseLeave);
            this.btnSndRec.Click += new System.EventHandler(this.btnSndRec_Click);
            this.btnSndRec.Leave += new System.EventHandler(this.btnSndRec_Leave);
            this.btnSndRec.MouseEnter += new System.EventHandler(this.btnSndRec_MouseEnter);
            // 
            // pnlButtons
            // 
            this.pnlButtons.BackColor = System.Drawing.Color.Transparent;
            this.pnlButtons.Controls.Add(this.btnClose);
            this.pnlButtons.Controls.Add(this.btnSnap);
            this.pnlButtons.Controls.Add(this.btnVSet);
            this.pnlButtons.Controls.Add(this.btnCapture);
            this.pnlButtons.Controls.Add(this.btnFolder);
            this.pnlButtons.Controls.Add(this.btnSndRec);
            this.pnlButtons.Location = new System.Drawing.Point(396, 15);
            this.pnlButtons.Name = "pnlButtons";
            this.pnlButtons.Size = new System.Drawing.Size(50, 295);
            this.pnlButtons.TabIndex = 5;
            // 
            // btnClose
            // 
            this.btnClose.BackColor = System.Drawing.Color.Black;
            this.btnClose.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnClose.BackgroundImage")));
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.FlatAppearance.BorderSize = 0;
            this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnClose.Location = new System.Drawing.Point(3, 243);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(47, 47);
            this.btnClose.TabIndex = 5;
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Enter += new System.EventHandler(this.btnClose_Enter);
            this.btnClose.MouseLeave += new System.EventHandler(this.btnClose_MouseLeave);
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            this.btnClose.Leave += new System.EventHandler(this.btnClose_Leave);
            this.btnClose.MouseEnter += new System.EventHandler(this.btnClose_MouseEnter);
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // pnlStatus
            // 
            this.pnlStatus.BackColor = System.Drawing.Color.Transparent;
            this.pnlStatus.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pnlStatus.BackgroundImage")));
            this.pnlStatus.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.pnlStatus.Controls.Add(this.lblStatus);
            this.pnlStatus.Location = new System.Drawing.Point(25, 15);
            this.pnlStatus.Name = "pnlStatus";
            this.pnlStatus.Size = new System.Drawing.Size(354, 30);
            this.pnlStatus.TabIndex = 21;
            // 
            // lblStatus
            // 
            this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))));
            this.lblStatus.ForeColor = System.Drawing.Color.PaleGoldenrod;
            this.lblStatus.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblStatus.Location = new System.Drawing.Point(0, 0);
            this.lblStatus.Margin = new System.Windows.Forms.Padding(0);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(354, 25);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "WebCam Studio";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // toolTip1
            // 
            this.toolTip1.AutomaticDelay = 0;
            this.toolTip1.AutoPopDelay = 2000;
            this.toolTip1.BackColor = System.Drawing.Color.DarkOliveGreen;
            this.toolTip1.ForeColor = System.Drawing.Color.White;
            this.toolTip1.InitialDelay = 0;
            this.toolTip1.ReshowDelay = 0;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.Black;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(458, 322);
            this.Controls.Add(this.pnlButtons);
            this.Controls.Add(this.pnlStatus);
            this.Controls.Add(this.btnQuick);
            this.Controls.Add(this.pnlView);
            this.ForeColor = System.Drawing.Color.Black;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(458, 322);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WebCam Studio";
            this.SizeChanged += new System.EventHandler(this.Form1_SizeChanged);
            this.Move += new System.EventHandler(this.Form1_Move);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.pnlButtons.ResumeLayout(false);
            this.pnlStatus.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Reading Handle forces the window handle to be created before it is given to iecInit,
            // together with the preview panel's handle.
            IntPtr hWnd = this.Handle;
            if (!Module1.iecInit(pnlView.Handle, hWnd))
            {
                Close();
            }
            else
            {
                FitWindowSize();
                // Layout and audio detection run only after iecInit has succeeded.
                DetectAudio();
            }
        }


        private void Form1_SizeChanged(object sender, EventArgs e)
        {
            FitWindowSize();
        }
        /// <summary>
        /// Keeps a visible quick dialog flush against the form's left edge. For example, with the
        /// form at (500, 200) and a dialog client width of 120, the dialog moves to (380, 200).
        /// </summary>
        private void Form1_Move(object sender, EventArgs e)
        {
            if ((m_dlgQuick != null) && m_dlgQuick.Visible)
            {
                m_dlgQuick.Location = new Point(this.Location.X - m_dlgQuick.ClientSize.Width, this.Location.Y);
            }
        }

        private void btnSnap_MouseEnter(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The tooltip is chosen at hover time because the same button both starts and stops
        /// capture, depending on m_bCapturing.
        /// </summary>
        private void btnCapture_MouseEnter(object sender, EventArgs e)
        {
            if (m_bCapturing)
            {
                this.toolTip1.SetToolTip(this.btnCapture, m_resString.GetString("strStop"));
            }
            else
            {
                this.toolTip1.SetToolTip(this.btnCapture, m_resString.GetString("strVideo"));
            }
        }

        /// <summary>
        /// Same start/stop tooltip switch as the video button, using the sound string when idle.
        /// </summary>
        private void btnSndRec_MouseEnter(object sender, EventArgs e)
        {
            if (m_bCapturing)
            {
                this.toolTip1.SetToolTip(this.btnSndRec, m_resString.GetString("strStop"));
            }
            else
            {
                this.toolTip1.SetToolTip(this.btnSndRec, m_resString.GetString("strSound"));
            }
        }

        private void btnFolder_MouseEnter(object sender, EventArgs e)
        {
        }

        private void btnVSet_MouseEnter(object sender, EventArgs e)
        {
        }

        private void btnClose_MouseEnter(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The hover image is shown on enter and the resting off image is put back on leave.
        /// </summary>
        private void btnQuick_MouseEnter(object sender, EventArgs e)
        {
            this.btnQuick.BackgroundImage = m_bmpQuick;
        }

        private void btnSnap_MouseLeave(object sender, EventArgs e)
        {
        }
        private void btnQuick_MouseLeave(object sender, EventArgs e)
        {
            this.btnQuick.BackgroundImage = m_bmpQuick_off;
        }

        private void btnCapture_MouseLeave(object sender, EventArgs e)
        {
        }

        private void btnSndRec_MouseLeave(object sender, EventArgs e)
        {
        }

        private void btnFolder_MouseLeave(object sender, EventArgs e)
        {
        }

        private void btnVSet_MouseLeave(object sender, EventArgs e)
        {
        }

        private void btnClose_MouseLeave(object sender, EventArgs e)
        {
        }

        private void btnSnap_Click(object sender, EventArgs e)
        {
            this.SnapShot(true);
        }

        /// <summary>
        /// Toggles recording on m_bCapturing, then returns focus to the button.
        /// </summary>
        private void btnCapture_Click(object sender, EventArgs e)
        {
            if (m_bCapturing)
            {
                VideoCapture(false, true);
            }
            else
            {
                VideoCapture(true, true);
            }
            btnCapture.Focus();
        }


        /// <summary>
        /// Opens the settings dialog modally, with Tag giving it a reference back to this form.
        /// After it is disposed, audio detection runs again.
        /// </summary>
        private void btnVSet_Click(object sender, EventArgs e)
        {
            VideoSet pageSet = new VideoSet();
            pageSet.Tag = this;
            pageSet.ShowDialog();
            pageSet.Dispose();

            DetectAudio();
        }

        /// <summary>
        /// Opens the video source configuration, with this window's handle passed as its owner.
        /// </summary>
        private void btnQuick_Click(object sender, EventArgs e)
        {
            Module1.ShowVideoSourceConfig(this.Handle);
        }

        private void btnSndRec_Click(object sender, EventArgs e)
        {
            if (m_bCapturing)
            {
                AudioCapture(false, true);
            }
            else
            {
                AudioCapture(true, true);
            }
            btnSndRec.Focus();
        }


        /// <summary>
        /// btnClose is also the form's CancelButton, so Escape takes this same path.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }


        private void btnSnap_Enter(object sender, EventArgs e)
        {
        }

        private void btnSnap_Leave(object sender, EventArgs e)
        {
        }

        private void btnCapture_Enter(object sender, EventArgs e)
        {
        }

        private void btnCapture_Leave(object sender, EventArgs e)
        {
        }

        private void btnSndRec_Enter(object sender, EventArgs e)
        {
        }

        private void btnSndRec_Leave(object sender, EventArgs e)
        {
        }

        private void btnFolder_Enter(object sender, EventArgs e)
        {
        }

        private void btnFolder_Leave(object sender, EventArgs e)
        {
        }

        private void btnVSet_Enter(object sender, EventArgs e)
        {
        }

        private void btnVSet_Leave(object sender, EventArgs e)
        {
        }

        private void btnClose_Enter(object sender, EventArgs e)
        {
        }

        private void btnClose_Leave(object sender, EventArgs e)
        {
        }
        private void btnQuick_Enter(object sender, EventArgs e)
        {
        }
        private void btnQuick_Leave(object sender, EventArgs e)
        {

        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            string sTemp;
            // Elapsed time since m_dt. The limit check uses TotalSeconds, but the display uses the
            // Hours, Minutes and Seconds components.
            TimeSpan ts = (DateTime.Now - m_dt);
            // The limit is exceeded only when the time is strictly past it. With a 1000 ms
            // interval, a limit of 10 triggers on the first tick after 10 seconds.
            if ((m_nTimeLimit > 0) && (ts.TotalSeconds > m_nTimeLimit))
            {
                if (btnCapture.Enabled)
                    VideoCapture(false, true);
                else if (btnSndRec.Enabled)
                    AudioCapture(false, true);
                else
                {
                    // With both capture buttons disabled (a countdown), the end of the limit takes
                    // the photo, resets the title text and stops the timer.
                    SnapShot(false);
                    lblStatus.Text = "WebCam Studio";
                    timer1.Enabled = false;
                }

            }
            else
            {
                // With both capture buttons disabled, a countdown is shown. For example, a limit
                // of 10 after 3 seconds gives "07". Because ts.Seconds is only the 0 to 59
                // component, this countdown suits limits under a minute.
                if (!btnCapture.Enabled && !btnSndRec.Enabled)
                {
                    sTemp = string.Format("{0:D2}", (m_nTimeLimit - ts.Seconds));
                }
                else if (ts.Hours > 0)
                    sTemp = string.Format("{0:D2}:{1:D2}:{2:D2}", ts.Hours, ts.Minutes, ts.Seconds);
                else
                    sTemp = string.Format("{0:D2}:{1:D2}", ts.Minutes, ts.Seconds);
                lblStatus.Text = sTemp;
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Turns every button bit back on when the background work finishes; the sound button
            // still also depends on m_bAudio.
            ObjectEnable(1 | 2 | 4 | 8 | 0x010 | 0x040);
        }

        protected override void Dispose(bool disposing)
        {
            // DisposeWindow runs only on explicit disposal; base.Dispose is called in the finally block so it
            // runs even if DisposeWindow throws.
            if (disposing == true)
            {
                try
                {
                    DisposeWindow();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                // On the finalizer path, DisposeWindow is skipped, since the managed objects it
                // touches may already have been finalized.
                base.Dispose(false);
            }
        }
    }
}
