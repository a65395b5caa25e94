using System;
using System.ComponentModel;
using System.Diagnostics;

namespace lanvoBex
{
    public partial class Form1
    {
        /// <summary>
        /// Takes a photo. With bTimer and the self-timer setting on, it only starts the countdown
        /// that timer1_Tick shows and ends with SnapShot(false); otherwise backgroundWorker1 takes
        /// the photo, or the continuous-shot setting's count of them, with all buttons disabled.
        /// </summary>
        private void SnapShot(bool bTimer)
        {
            int nTimer = Module1.GetINIInt("SelfTimer");
            ObjectEnable(0);
            if (bTimer && (nTimer > 0))
            {
                // Both capture buttons disabled and the timer running mark the countdown.
                m_nTimeLimit = nTimer;
                m_dt = DateTime.Now;
                lblStatus.Text = string.Format("{0:D2}", nTimer);
                timer1.Enabled = true;
            }
            else
            {
                int nCount = Module1.GetINIInt("Continue");
                backgroundWorker1.RunWorkerAsync((nCount > 0) ? nCount : 1);
            }
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // One shutter sound and one photo a shot; the sound file lies beside the program.
            m_player.SoundLocation = "shutter.wav";
            for (int i = 0; i < (int)e.Argument; i++)
            {
                m_player.PlaySync();
                Module1.iecSnapshot();
            }
        }

        /// <summary>
        /// Starts or stops a video recording. bUpdate false (DisposeWindow, at close) only stops it; true also
        /// goes back to the preview and to the idle buttons.
        /// </summary>
        private void VideoCapture(bool bStart, bool bUpdate)
        {
            if (bStart)
            {
                // The mute setting records the video without sound.
                if (Module1.iecStartCapVideo(m_bAudio && (Module1.GetINIInt("Mute") == 0)))
                {
                    CaptureStarted(0x2);
                    btnCapture.BackgroundImage = m_bmpCapture_stop;
                }
            }
            else
                CaptureStopped(bUpdate);
        }

        /// <summary>
        /// Starts or stops a sound recording, as VideoCapture does.
        /// </summary>
        private void AudioCapture(bool bStart, bool bUpdate)
        {
            if (bStart)
            {
                if (Module1.iecStartCapAudio())
                {
                    CaptureStarted(0x4);
                    btnSndRec.BackgroundImage = m_bmpSndRec_stop;
                }
            }
            else
                CaptureStopped(bUpdate);
        }

        /// <summary>
        /// Only the running recording's button stays enabled, so DisposeWindow and timer1_Tick can tell video
        /// from sound; the time limit setting (0 = none) is taken for timer1_Tick.
        /// </summary>
        private void CaptureStarted(int Obj)
        {
            m_bCapturing = true;
            ObjectEnable(Obj);
            m_nTimeLimit = Module1.GetINIInt("TimeLimit");
            m_dt = DateTime.Now;
            lblStatus.Text = "00:00";
            timer1.Enabled = true;
        }

        private void CaptureStopped(bool bUpdate)
        {
            timer1.Enabled = false;
            Module1.StopCapture();
            m_bCapturing = false;
            if (bUpdate)
            {
                Module1.iecPreview();
                lblStatus.Text = "WebCam Studio";
                ObjectEnable(1 | 2 | 4 | 8 | 0x010 | 0x040);
            }
        }

        private void DetectAudio()
        {
            m_bAudio = Module1.IsAudioDeviceAlive();
            ObjectEnable(1 | 2 | 4 | 8 | 0x010 | 0x040);
        }

        /// <summary>
        /// Fits the preview panel, at the video's aspect ratio, into the room left of the buttons and
        /// under the status bar (354 x 265 at the smallest window), and the video window into it.
        /// </summary>
        private unsafe void FitWindowSize()
        {
            int nWidth, nHeight, w, h;
            Module1.iecGetResolution(&nWidth, &nHeight);
            m_nWin_W = this.ClientSize.Width - 104;
            m_nWin_H = this.ClientSize.Height - 57;
            w = m_nWin_W;
            h = m_nWin_W * nHeight / nWidth;
            if (h > m_nWin_H)
            {
                h = m_nWin_H;
                w = m_nWin_H * nWidth / nHeight;
            }
            pnlView.SetBounds(25 + (m_nWin_W - w) / 2, 45 + (m_nWin_H - h) / 2, w, h);
            pnlButtons.Left = this.ClientSize.Width - 62;
            Module1.SetVideoWindowPosition(0, 0, w, h);
        }

        private void btnFolder_Click(object sender, EventArgs e)
        {
            string sFolder = Module1.GetFolder();
            // Windows opens a folder by its name; elsewhere (Mono) the desktop's opener does.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                Process.Start(sFolder);
            else
                Process.Start("xdg-open", "\"" + sFolder + "\"");
        }
    }
}
