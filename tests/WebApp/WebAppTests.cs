/*
 * Starts the upload web app under a separate host process and checks it over HTTP: the page must
 * carry a form posting to the handler, and the handler must save PNG and JPEG uploads under
 * Uploads/ and refuse an empty body. One HostFixture is shared by all tests of the class, so the
 * host starts once and uploads from earlier tests stay in its folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WebApp.Tests
{
    // Runs the host example on a free port over a copy of the upload web app (page, handler, bin/), so the
    // uploads land in the copy's Uploads/.
    public class HostFixture : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "webapp-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        readonly Process host;

        public HostFixture()
        {
            // This path assumes the test binaries sit three levels below the folder that holds
            // src/WebCam.
            string app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "src", "WebCam");
            Directory.CreateDirectory(Path.Combine(Dir, "bin"));
            Directory.CreateDirectory(Path.Combine(Dir, "Uploads"));
            foreach (string f in new[] { "WebForm1.aspx", "setImg.ashx" }) File.Copy(Path.Combine(app, f), Path.Combine(Dir, f));
            foreach (string f in Directory.GetFiles(Path.Combine(app, "bin"))) File.Copy(f, Path.Combine(Dir, "bin", Path.GetFileName(f)));
            // Binding to port 0 makes the system pick a free port. The listener is then stopped so
            // the host can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The host gets the quoted exe path, the quoted site folder and the port.
            host = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(Dir, "bin", "WebHost.exe"), Dir, port)) { UseShellExecute = false, RedirectStandardOutput = true });
            host.StandardOutput.ReadLine(); // printed once it listens
            Url = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            // The host is killed and waited for before the folder is deleted, so no running
            // process still uses its files.
            host.Kill();
            host.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    public class WebAppTests : IClassFixture<HostFixture>
    {
        readonly HostFixture web;

        public WebAppTests(HostFixture web) { this.web = web; }

        [Fact]
        public void PageIsServedAndPostsToTheHandler()
        {
            string page = new WebClient().DownloadString(web.Url + "WebForm1.aspx");
            Assert.Contains("<form", page);
            Assert.Contains("\"setImg.ashx\"", page);
        }

        [Fact]
        public void UploadedPngAndJpegAreSavedUnderUploads()
        {
            foreach (var image in new[] { new { Format = ImageFormat.Png, Size = new Size(40, 30) }, new { Format = ImageFormat.Jpeg, Size = new Size(64, 48) } })
            {
                var body = new MemoryStream();
                using (var bmp = new Bitmap(image.Size.Width, image.Size.Height)) bmp.Save(body, image.Format);
                string answer = System.Text.Encoding.UTF8.GetString(new WebClient().UploadData(web.Url + "setImg.ashx", body.ToArray()));
                // The answer is a path relative to the site folder: 18 digits, an underscore and
                // 32 hex digits. It ends in .jpg whichever format was sent.
                Assert.Matches(@"^Uploads/\d{18}_[0-9a-f]{32}\.jpg$", answer);
                // Disposing the image releases the file.
                using (var saved = Image.FromFile(Path.Combine(web.Dir, answer))) Assert.Equal(image.Size, saved.Size);
            }
        }

        [Fact]
        public void EmptyBodyFailsAndSavesNothing()
        {
            // The folder is shared with the upload test and may already hold files, so counts
            // before and after are compared, not checked for zero.
            int before = Directory.GetFiles(Path.Combine(web.Dir, "Uploads")).Length;
            var e = Assert.Throws<WebException>(() => new WebClient().UploadData(web.Url + "setImg.ashx", new byte[0]));
            Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)e.Response).StatusCode);
            Assert.Equal(before, Directory.GetFiles(Path.Combine(web.Dir, "Uploads")).Length);
        }
    }
}
