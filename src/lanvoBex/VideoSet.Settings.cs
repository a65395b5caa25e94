/*
 * Moves the capture settings between the INI store and this dialog. Loading fills the camera,
 * microphone and resolution lists from the capture library and sets every control from its key. OK
 * writes each control back under its key and closes with DialogResult.OK. Count settings follow
 * one rule both ways, 0 meaning unchecked, so the values OK writes load back the same way.
 */
using System;
using System.Windows.Forms;

namespace lanvoBex
{
	public partial class VideoSet
	{
		private unsafe void VideoSet_Load(object sender, System.EventArgs e)
		{
			int nWidth, nHeight, n;
			FillList(comboVDev, 0, Module1.GetINIValue("VideoDevice"));
			FillList(comboADev, 1, Module1.GetINIValue("AudioDevice"));
			Module1.iecGetResolution(&nWidth, &nHeight);
			// The resolution list is matched against the camera's current resolution, as text such
			// as "640x480", not against the saved Resolution key.
			FillList(comboRes, 2, nWidth + "x" + nHeight);

			SetCheck(chkTimeLimit, numTimeLimit, "TimeLimit");
			lblFolder.Text = Module1.GetFolder();
			n = Module1.GetINIInt("FrameRate");
			// A frame rate of 0 or less keeps the box's current value.
			if( n > 0 )
				numFrameRate.Value = n;
			SetCheck(chkVTimer, numVTimer, "SelfTimer");
			SetCheck(chkContinue, numContinue, "Continue");
			// Mute is set before the video format, whose ASF rule may clear it.
			chkMute.Checked = (Module1.GetINIInt("Mute") != 0);
			Select(comboVideo, Module1.GetINIValue("VideoFormat"));
			Select(comboImg, Module1.GetINIValue("ImageFormat"));
			Select(comboSound, Module1.GetINIValue("SoundFormat"));

			// Setting Checked raises CheckedChanged only when the value changes, so each handler
			// is called once here to match the loaded state.
			chkTimeLimit_CheckedChanged(chkTimeLimit, e);
			chkVTimer_CheckedChanged(chkVTimer, e);
			chkContinue_CheckedChanged(chkContinue, e);
		}

		/// <summary>
		/// nType 0: cameras, 1: microphones, 2: resolutions, from the capture library, one a line.
		/// </summary>
		private unsafe void FillList(ComboBox combo, int nType, string sSelected)
		{
			char* szList = stackalloc char[260];
			// The list comes back as one string with items separated by newlines; when nothing is
			// reported the box stays empty and Select leaves it unselected.
			if( Module1.iecGetList(nType, szList) > 0 )
				combo.Items.AddRange(new string(szList).Split('\n'));
			Select(combo, sSelected);
		}

		/// <summary>
		/// Selects the item shown as sValue, or else the first.
		/// </summary>
		private static void Select(ComboBox combo, string sValue)
		{
			// FindStringExact gives -1 for a missing value, which Math.Max turns into 0, the first
			// item.
			if( combo.Items.Count > 0 )
				combo.SelectedIndex = Math.Max(0, combo.FindStringExact(sValue));
		}

		/// <summary>
		/// A count setting: 0 leaves the box unchecked, any other value is the number.
		/// </summary>
		private static void SetCheck(CheckBox chk, NumericUpDown num, string sKey)
		{
			int n = Module1.GetINIInt(sKey);
			chk.Checked = (n > 0);
			if( n > 0 )
				num.Value = n;
		}

		private static string GetCheck(CheckBox chk, NumericUpDown num)
		{
			return chk.Checked ? num.Value.ToString() : "0";
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			Module1.SetINIValue("VideoDevice", comboVDev.Text);
			Module1.SetINIValue("AudioDevice", comboADev.Text);
			Module1.SetINIValue("Resolution", comboRes.Text);
			Module1.SetINIValue("TimeLimit", GetCheck(chkTimeLimit, numTimeLimit));
			Module1.SetINIValue("Folder", lblFolder.Text);
			Module1.SetINIValue("VideoFormat", comboVideo.Text);
			Module1.SetINIValue("ImageFormat", comboImg.Text);
			Module1.SetINIValue("FrameRate", numFrameRate.Value.ToString());
			Module1.SetINIValue("SelfTimer", GetCheck(chkVTimer, numVTimer));
			Module1.SetINIValue("Continue", GetCheck(chkContinue, numContinue));
			Module1.SetINIValue("Mute", chkMute.Checked ? "1" : "0");
			Module1.SetINIValue("SoundFormat", comboSound.Text);
			this.DialogResult = DialogResult.OK;
			Close();
		}

		private void btnFolder_Click(object sender, System.EventArgs e)
		{
			folderBrowserDialog1.Description = m_resString.GetString("strSelFolder");
			folderBrowserDialog1.SelectedPath = lblFolder.Text;
			if( folderBrowserDialog1.ShowDialog(this) == DialogResult.OK )
				lblFolder.Text = folderBrowserDialog1.SelectedPath;
		}
	}
}
