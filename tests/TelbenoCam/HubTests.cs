using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using SkiaSharp;
using System.Threading.Tasks;
using valrevan;
using valrevan.WebCam;
using Xunit;

namespace TelbenoCam.Tests
{
    /// <summary>
    /// A camera and a viewer (the example, each in its own process with its own settings, started as a user starts
    /// them) meet on the CamHub replacement that the test runs on 127.0.0.1, and share one drive account with this process.
    /// What each app does is read from its log (Debug output, sent to stderr).
    /// </summary>
    [Collection("App")]
    public class HubTests
    {
        static readonly string repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        static readonly string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        static string Built(string project, string dll) => Path.Combine(repo, project, "bin", configuration, "net10.0", dll);

        static string FreeUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>A program run by the test: its output lines are kept, its input stays open until it is disposed.</summary>
        sealed class Program : IDisposable
        {
            readonly Process process;
            readonly List<string> lines = new List<string>();

            public Program(string dll, string args, Dictionary<string, string> env)
            {
                var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var e in env)
                    info.Environment[e.Key] = e.Value;
                process = Process.Start(info);
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public void Type(string text) => process.StandardInput.Write(text);

            /// <summary>The first group of the first line matching the pattern, waiting up to 40 s for it.</summary>
            public string Find(string pattern)
            {
                for (var i = 0; i < 400; i++, Thread.Sleep(100))
                    lock (lines)
                        foreach (var line in lines)
                            if (Regex.Match(line, pattern) is Match m && m.Success)
                                return m.Groups[m.Groups.Count > 1 ? 1 : 0].Value;
                lock (lines)
                    Assert.Fail("no line /" + pattern + "/ in:\n" + string.Join("\n", lines.TakeLast(40)));
                return null;
            }

            public void Dispose()
            {
                try { process.StandardInput.Close(); } catch (IOException) { }
                if (!process.WaitForExit(10000))
                    process.Kill(true);
                process.Dispose();
            }
        }

        [Fact]
        public async Task CameraAndViewerSeeEachOtherAndTheCamerasUploadAndMessage()
        {
            DriveTests.SignIn();
            var dir = Directory.CreateTempSubdirectory("telbeno-hub").FullName;
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
            string hubUrl = FreeUrl(), webSyncUrl = FreeUrl() + "websync.ashx";
            using var hub = new Program(Built("stubs/CamHub", "CamHub.dll"), hubUrl, new Dictionary<string, string> { ["CAMHUB_WEBSYNC_URL"] = webSyncUrl });
            hub.Find("^CamHub listening on " + Regex.Escape(hubUrl) + "$");

            Program Device(string role)
            {
                var videos = Directory.CreateDirectory(Path.Combine(dir, role, "Videos")).FullName;
                return new Program(Built("examples/TelbenoCam", "TelbenoCam.dll"), "", new Dictionary<string, string>
                {
                    ["ANDROID_DATA"] = Path.Combine(dir, role, "android"), ["EXTERNAL_STORAGE"] = Path.Combine(dir, role, "sdcard"), ["XDG_VIDEOS_DIR"] = videos,
                    ["TELBENO_SIGNALR_URL"] = hubUrl, ["TELBENO_WEBSYNC_URL"] = webSyncUrl, ["TELBENO_DRIVE_ROOT"] = Environment.GetEnvironmentVariable("TELBENO_DRIVE_ROOT"),
                    ["DOTNET_DebugWriteToStdErr"] = "1",
                });
            }

            // A clip the camera recorded waits in its send folder: at start the camera uploads it with its thumbnail and tells the viewers.
            string clip = "Cam_video_" + ServiceFunctions.GetPostFileName(DateTime.Now) + ".mkv", thumb = DriveService.GetThumbFileNameFromVideoName(clip);
            var send = Directory.CreateDirectory(Path.Combine(dir, "camera", "Videos", "TelbenoCamSend")).FullName;
            byte[] clipBytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray(), thumbBytes;
            using (var bitmap = new SKBitmap(160, 120))
                thumbBytes = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
            File.WriteAllBytes(Path.Combine(send, thumb), thumbBytes);
            File.WriteAllBytes(Path.Combine(send, clip), clipBytes);

            using var camera = Device("camera");
            using var viewer = Device("viewer");
            camera.Type("camera\ngoogle\nstart\n");
            viewer.Type("viewer\ngoogle\nstart\n");
            camera.Find("UploadFileToDriveAsync Successfull, .*" + Regex.Escape(clip));
            string cameraName = camera.Find("JoinGroupAsync start groupName: .*, deviceName: (.*)$");
            string viewerName = viewer.Find("JoinGroupAsync start groupName: .*, deviceName: (.*)$");
            Assert.NotEqual(cameraName, viewerName);

            // Each learns of the other through the hub.
            viewer.Find("DeviceInfo.Add deviceName: " + Regex.Escape(cameraName) + ", rule: Camera, connected: True");
            camera.Find("DeviceInfo.Add deviceName: " + Regex.Escape(viewerName) + ", rule: Viewer, connected: True");

            // The camera's message reaches the viewer, which keeps the thumbnail it carries, and the receipt reaches the camera.
            viewer.Find("App_Instance_OnNotification motion CamMessages.Add deviceName: Cam , videoFileName: " + Regex.Escape(clip));
            camera.Find("addCamMessageResponse listMessageR.Remove videoFileName: " + Regex.Escape(clip));
            var received = Path.Combine(dir, "viewer", "Videos", "Receive", thumb);
            for (var i = 0; i < 50 && !(File.Exists(received) && File.ReadAllBytes(received).SequenceEqual(thumbBytes)); i++)
                Thread.Sleep(100);
            Assert.Equal(thumbBytes, File.ReadAllBytes(received));

            // Another instance on the same account finds the camera's upload on the drive and downloads it.
            var items = new List<VideoListItem>();
            Assert.True(await DriveService.Instance.GetThumbListItemsFromDriveAsync(items));
            Assert.Contains(items, i => i.VideoFileName == clip && i.ThumbFileName == thumb);
            var local = await DriveService.Instance.DownloadFileFromDriveAsync(clip, true, new DriveService.CancelTokenClass(), false);
            Assert.Equal(clipBytes, File.ReadAllBytes(local));
            File.Delete(local);
        }
    }
}
