/*
 * Drives WebCam Studio's main window and settings dialog as a user would: buttons are pressed with
 * PerformClick, private controls and fields are read through reflection, and settings are written
 * beforehand through the program's own SetINIValue. The constructor gives each test a fresh start.
 * The working directory is the program's folder, the settings file and Capture folder are deleted,
 * and the audio override is cleared. Pump keeps the WinForms message loop turning on the test
 * thread, so timers and posted work advance while a condition is awaited. Mask turns the enabled
 * buttons into one number to compare. Tests run one at a time because they share the working
 * directory, environment and settings file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using lanvoBex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebCamStudio.Tests
{
    // WebCam Studio's jobs, driven through its windows on the stand-in capture engine (stubs/iecCam), whose
    // settings file and default capture folder lie in the current directory: the program's folder, as Main sets it.
    public class JobTests : IDisposable
    {
        static readonly string Dir = Path.GetDirectoryName(typeof(Form1).Assembly.Location);
        /// <summary>
        /// Module1 is looked up by name because its methods are non-public statics that only
        /// reflection can call.
        /// </summary>
        static readonly Type Module1 = typeof(Form1).Assembly.GetType("Module1");
        readonly string capture = Path.Combine(Dir, "Capture");
        /// <summary>
        /// Set by Show, or by the timer in the Main test.
        /// </summary>
        Form1 form;

        public JobTests()
        {
            // This must come first: the settings file is deleted by a relative name, so the
            // working directory must already be the program's folder.
            Directory.SetCurrentDirectory(Dir);
            File.Delete("iecCam.ini");
            if (Directory.Exists(capture))
                Directory.Delete(capture, true);
            // A null value removes the variable, so sound devices count as present unless a test
            // sets it.
            Environment.SetEnvironmentVariable("IECCAM_NO_AUDIO", null);
            // With this context, work posted to the current context runs through the message loop
            // that Pump drives on this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose()
        {
            // OpenForms changes as forms close, so it is copied first. Every open form is closed,
            // dialogs included, not just this test's window.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                f.Close();
            Environment.SetEnvironmentVariable("IECCAM_NO_AUDIO", null);
        }

        static object Call(string name, params object[] args)
        {
            // The call's target is null because the methods are static. An exception thrown inside
            // them comes back wrapped in a TargetInvocationException.
            return Module1.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        /// <summary>
        /// Tests call this before a window opens, and the asserted behaviour shows the window then
        /// uses the value.
        /// </summary>
        static void Ini(string key, string value) { Call("SetINIValue", key, value); }

        static T Get<T>(object o, string name)
        {
            // Designer controls and state flags are private instance fields, so they are read this
            // way.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Runs queued messages and timers every 10 ms until the condition holds or the time runs
        /// out. It then returns a last check, so a condition met at the deadline still counts. With
        /// an always-false condition, for example Pump(() =&gt; false, 200), it just runs the
        /// message loop for 200 ms.
        /// </summary>
        static bool Pump(Func<bool> until, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return until();
        }

        Button Btn(string name) { return Get<Button>(form, name); }
        string Status { get { return Get<Label>(form, "lblStatus").Text; } }
        /// <summary>
        /// A missing folder yields an empty list, so asserts about nothing being saved do not
        /// throw.
        /// </summary>
        string[] Files(string dir, string pattern) { return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern) : new string[0]; }

        // The enabled buttons as ObjectEnable's mask: 0x1 snap, 0x2 video, 0x4 sound, 0x8 folder, 0x10 settings, 0x40 quick.
        int Mask
        {
            get
            {
                // The bit doubles for each name, and the empty name keeps 0x20 unset. With all
                // buttons enabled this gives 1+2+4+8+0x10+0x40 = 0x5F. Without sound it gives 0x5F
                // − 4 = 0x5B.
                int mask = 0, bit = 1;
                foreach (string name in new[] { "btnSnap", "btnCapture", "btnSndRec", "btnFolder", "btnVSet", "", "btnQuick" })
                {
                    if (name != "" && Btn(name).Enabled)
                        mask |= bit;
                    bit <<= 1;
                }
                return mask;
            }
        }

        void Show()
        {
            form = new Form1();
            form.Show();
            // Lets the window finish loading before the test acts.
            Pump(() => false, 200);
        }

        // Runs act on the settings dialog once btnVSet_Click shows it (modal).
        static void OnDialog(Action<VideoSet> act)
        {
            // PerformClick on the settings button blocks until the modal dialog closes, so this
            // must be set up before the click. The timer ticks inside the dialog's own message
            // loop.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                VideoSet v = Application.OpenForms.OfType<VideoSet>().FirstOrDefault(f => f.Visible);
                if (v == null)
                    return;
                // Stopped before act runs, so act runs only once even if it takes longer than a
                // tick.
                timer.Stop();
                act(v);
            };
            timer.Start();
        }

        [Fact]
        public void MainShowsTheWindowFitsTheViewAndCloseEndsTheProgram()
        {
            // A 16:9 resolution makes the view's height depend on its width.
            Ini("Resolution", "1280x720");
            // GetTempPath ends with a separator, which is trimmed here and in the final
            // comparison.
            string start = Path.GetTempPath().TrimEnd('/'), dirSeen = null, status = null;
            int mask = -1;
            Size view = Size.Empty;
            // Main blocks in its message loop until the window closes. So a timer reads the
            // window's state from inside that loop and then presses Close to let Main return.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                form = Application.OpenForms.OfType<Form1>().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                timer.Stop();
                dirSeen = Directory.GetCurrentDirectory();
                mask = Mask;
                status = Status;
                view = Get<Panel>(form, "pnlView").Size;
                Btn("btnClose").PerformClick();
            };
            timer.Start();
            // Starting away from the program's folder shows that Main moves into it and then back.
            Directory.SetCurrentDirectory(start);

            Assert.Equal(0, Call("Main", new object[] { new string[0] }));
            Assert.Equal(Dir, dirSeen);
            Assert.Equal(0x5F, mask);
            Assert.Equal("WebCam Studio", status);
            // The width 354 is fixed, and the height follows the resolution: 354 × 720 / 1280 =
            // 199.125, which integer division cuts to 199.
            Assert.Equal(new Size(354, 354 * 720 / 1280), view);
            Assert.True(form.IsDisposed);
            Assert.Equal(start, Directory.GetCurrentDirectory().TrimEnd('/'));
        }

        [Fact]
        public void SnapshotTakesTheContinuousShotsWithTheButtonsOffUntilDone()
        {
            Ini("Continue", "3");
            Show();
            Btn("btnSnap").PerformClick();
            // The buttons are disabled as soon as the click returns, before any shot is taken.
            Assert.Equal(0, Mask);
            Assert.True(Pump(() => Mask == 0x5F, 5000));
            Assert.Equal(3, Files(capture, "IMG_*.bmp").Length);
        }

        [Fact]
        public void SelfTimerCountsDownThenTakesOnePhoto()
        {
            Ini("SelfTimer", "3");
            Show();
            Btn("btnSnap").PerformClick();
            // The countdown shows "03" at once and then counts down.
            Assert.Equal("03", Status);
            Assert.Equal(0, Mask);
            Assert.True(Pump(() => Status == "02", 2000));
            // No picture exists while the countdown runs.
            Assert.Empty(Files(capture, "IMG_*"));
            Assert.True(Pump(() => Mask == 0x5F, 5000));
            Assert.Equal("WebCam Studio", Status);
            Assert.Single(Files(capture, "IMG_*.bmp"));
        }

        [Fact]
        public void VideoRecordingRunsWithOnlyItsStopButtonAndShowsTheTime()
        {
            Show();
            Btn("btnCapture").PerformClick();
            // Only the recording button stays enabled, and it now shows the stop image. The video
            // file exists as soon as recording starts.
            Assert.Equal(0x2, Mask);
            Assert.Same(Get<Image>(form, "m_bmpCapture_stop"), Btn("btnCapture").BackgroundImage);
            Assert.Single(Files(capture, "VID_*.avi"));
            // The status shows elapsed minutes and seconds.
            Assert.True(Pump(() => Status == "00:01", 2500));
            Btn("btnCapture").PerformClick();
            Assert.Equal(0x5F, Mask);
            Assert.Equal("WebCam Studio", Status);
            Assert.False(Get<System.Windows.Forms.Timer>(form, "timer1").Enabled);
        }

        [Fact]
        public void SoundRecordingRunsWithOnlyItsStopButton()
        {
            Show();
            Btn("btnSndRec").PerformClick();
            Assert.Equal(0x4, Mask);
            Assert.Same(Get<Image>(form, "m_bmpSndRec_stop"), Btn("btnSndRec").BackgroundImage);
            Assert.Single(Files(capture, "SND_*.wav"));
            Btn("btnSndRec").PerformClick();
            Assert.Equal(0x5F, Mask);
            Assert.Equal("WebCam Studio", Status);
        }

        [Fact]
        public void WithoutAudioDeviceSoundRecordingStaysOff()
        {
            // Set before the window opens, so the window sees no audio device. The sound button
            // then stays disabled and 0x4 is missing from the mask.
            Environment.SetEnvironmentVariable("IECCAM_NO_AUDIO", "1");
            Show();
            Assert.Equal(0x5B, Mask);
            Btn("btnSndRec").PerformClick();
            // A disabled button ignores PerformClick, so no sound file may appear.
            Pump(() => false, 300);
            Assert.Empty(Files(capture, "SND_*"));
            Assert.Equal("WebCam Studio", Status);
        }

        [Fact]
        public void TimeLimitEndsTheRecordingAndTakesNoPhoto()
        {
            // Audio is off here, so the idle mask is 0x5B.
            Ini("TimeLimit", "1");
            Environment.SetEnvironmentVariable("IECCAM_NO_AUDIO", "1");
            Show();
            Btn("btnCapture").PerformClick();
            Assert.True(Pump(() => Mask == 0x5B, 4000));
            // The extra wait shows that nothing else follows once recording ends, in particular no
            // photo.
            Pump(() => false, 500);
            Assert.Equal(0x5B, Mask);
            Assert.Equal("WebCam Studio", Status);
            Assert.False(Get<bool>(form, "m_bCapturing"));
            Assert.Empty(Files(capture, "IMG_*"));
        }

        [Fact]
        public void FolderButtonOpensTheCaptureFolder()
        {
            string bin = Path.Combine(Path.GetTempPath(), "wcs-opener"), log = Path.Combine(bin, "opened");
            string path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(bin);
            File.Delete(log);
            // This script takes the place of xdg-open: it writes the path it is given into the log
            // file. PATH is prepended so the script is found first, and the finally block restores
            // it.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + log + "'\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Show();
                Btn("btnFolder").PerformClick();
                // The folder opened must be the default Capture folder, and the click must have
                // created it.
                Assert.True(Pump(() => File.Exists(log) && File.ReadAllText(log).Trim() == capture, 3000));
                Assert.True(Directory.Exists(capture));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void SettingsSavedWithOkAreShownAgainAndUsedByTheMainWindow()
        {
            // The folder is cleared first so the single-file check counts only this test's photo.
            string folder = Path.Combine(Path.GetTempPath(), "wcs-photos");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            string[] devices = null, shown = null;
            Show();
            OnDialog(v =>
            {
                devices = new[] { "comboVDev", "comboADev", "comboRes" }.Select(n => string.Join(",", Get<ComboBox>(v, n).Items.Cast<string>())).ToArray();
                Get<CheckBox>(v, "chkTimeLimit").Checked = true;
                Get<NumericUpDown>(v, "numTimeLimit").Value = 2;
                Get<CheckBox>(v, "chkVTimer").Checked = true;
                Get<NumericUpDown>(v, "numVTimer").Value = 4;
                Get<ComboBox>(v, "comboRes").SelectedItem = "320x240";
                Get<ComboBox>(v, "comboVideo").SelectedItem = "ASF";
                // The folder choice is set directly on its label.
                Get<Label>(v, "lblFolder").Text = folder;
                Get<Button>(v, "btnOK").PerformClick();
            });
            Btn("btnVSet").PerformClick();
            // This is queued after the first dialog has closed, because the click above returns
            // only then. It handles the second opening.
            OnDialog(v =>
            {
                shown = new[] { Get<NumericUpDown>(v, "numTimeLimit").Enabled + " " + Get<NumericUpDown>(v, "numTimeLimit").Value,
                    Get<NumericUpDown>(v, "numVTimer").Enabled + " " + Get<NumericUpDown>(v, "numVTimer").Value,
                    Get<ComboBox>(v, "comboRes").Text, Get<ComboBox>(v, "comboVideo").Text, Get<CheckBox>(v, "chkMute").Enabled.ToString(),
                    Get<Label>(v, "lblFolder").Text };
                Get<Button>(v, "btnCancel").PerformClick();
            });
            Btn("btnVSet").PerformClick();

            // Both dialogs have closed by now, so their captured values can be checked.
            Assert.Equal(new[] { "Stand-in Camera", "Stand-in Microphone", "320x240,640x480,1280x720" }, devices);
            // The mute box is disabled because ASF is chosen.
            Assert.Equal(new[] { "True 2", "True 4", "320x240", "ASF", "False", folder }, shown);
            Btn("btnSnap").PerformClick();
            // The 4-second timer starts the countdown at "04", so the wait below covers the
            // countdown and the shot.
            Assert.Equal("04", Status);
            Assert.True(Pump(() => Mask == 0x5F, 7000));
            Assert.Single(Files(folder, "IMG_*.bmp"));
            // The photo goes to the chosen folder, not to the default one.
            Assert.Empty(Files(capture, "IMG_*"));
        }

        [Fact]
        public void CancelSavesNothing()
        {
            string shown = null;
            Show();
            OnDialog(v =>
            {
                Get<CheckBox>(v, "chkTimeLimit").Checked = true;
                Get<ComboBox>(v, "comboImg").SelectedItem = "PNG";
                Get<Button>(v, "btnCancel").PerformClick();
            });
            Btn("btnVSet").PerformClick();
            OnDialog(v =>
            {
                shown = Get<CheckBox>(v, "chkTimeLimit").Checked + " " + Get<ComboBox>(v, "comboImg").Text;
                Get<Button>(v, "btnCancel").PerformClick();
            });
            Btn("btnVSet").PerformClick();
            // Both changes were cancelled, so the dialog reopens with unchecked and BMP.
            Assert.Equal("False BMP", shown);
        }

        [Fact]
        public void SettingsDialogRulesForMuteAndTheNumberBoxes()
        {
            // The settings file asks for mute, but ASF overrides it: the box comes up unchecked
            // and disabled.
            Ini("Mute", "1");
            Ini("VideoFormat", "ASF");
            // Shown without a modal loop, so the test can change the controls directly.
            var v = new VideoSet();
            v.Show();
            Pump(() => false, 200);
            CheckBox mute = Get<CheckBox>(v, "chkMute");
            ComboBox video = Get<ComboBox>(v, "comboVideo");
            // ASF muxes the sound, so it cannot be muted
            Assert.Equal("ASF", video.Text);
            Assert.False(mute.Checked || mute.Enabled);
            // Switching to AVI enables mute again but does not restore the check.
            video.SelectedItem = "AVI";
            Assert.True(mute.Enabled && !mute.Checked);
            mute.Checked = true;
            video.SelectedItem = "ASF";
            Assert.False(mute.Checked || mute.Enabled);

            // Each number box is enabled only while its check box is checked.
            foreach (string n in new[] { "TimeLimit", "VTimer", "Continue" })
            {
                CheckBox chk = Get<CheckBox>(v, "chk" + n);
                NumericUpDown num = Get<NumericUpDown>(v, "num" + n);
                Assert.False(num.Enabled);
                chk.Checked = true;
                Assert.True(num.Enabled);
                chk.Checked = false;
                Assert.False(num.Enabled);
            }
        }
    }
}
