// Stand-in for the web server (xsp4, which dies at start with Mono 6.8 here): serves the upload web app in
// src/WebCam through Mono's System.Web on 127.0.0.1, handing each request and its body to HttpRuntime.
// Start: mono src/WebCam/bin/WebHost.exe [app folder, default: the folder above bin/] [port, default 8080]
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public class Host : MarshalByRefObject
    {
        static void Main(string[] args)
        {
            string dir = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            string port = args.Length > 1 ? args[1] : "8080";
            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", dir);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving " + dir + " at http://127.0.0.1:" + port + "/WebForm1.aspx");
            while (true)
            {
                HttpListenerContext c = listener.GetContext();
                var body = new MemoryStream();
                c.Request.InputStream.CopyTo(body);
                int status;
                string type;
                byte[] bytes = host.Process(c.Request.HttpMethod, c.Request.Url.AbsolutePath.TrimStart('/'), c.Request.Url.Query.TrimStart('?'), body.ToArray(), out status, out type);
                c.Response.StatusCode = status;
                if (type != null) c.Response.ContentType = type;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
        }

        // Runs in the application's domain.
        public byte[] Process(string verb, string path, string query, byte[] body, out int status, out string type)
        {
            var request = new Request(path, query, verb, body);
            HttpRuntime.ProcessRequest(request);
            status = request.Status;
            type = request.Type;
            return request.Output.ToArray();
        }

        // The host is kept for the whole run, however long between requests.
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    // Carries the whole path (SimpleWorkerRequest alone would take "Uploads/x.jpg" as page "Uploads" with path
    // info "/x.jpg"), the verb, the request body and the response's status, type and bytes.
    class Request : SimpleWorkerRequest
    {
        string path;
        string verb;
        byte[] body;
        public int Status = 200;
        public string Type;
        public MemoryStream Output = new MemoryStream();

        public Request(string path, string query, string verb, byte[] body) : base(path, query, TextWriter.Null)
        {
            this.path = path;
            this.verb = verb;
            this.body = body;
        }

        public override string GetUriPath() { return "/" + path; }
        public override string GetFilePath() { return "/" + path; }
        public override string GetPathInfo() { return ""; }
        public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, path); }
        public override string GetHttpVerbName() { return verb; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override string GetKnownRequestHeader(int index)
        {
            return index == HeaderContentLength ? body.Length.ToString() : base.GetKnownRequestHeader(index);
        }
        public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
        public override void SendKnownResponseHeader(int index, string value)
        {
            if (index == HeaderContentType) Type = value;
        }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            Output.Write(File.ReadAllBytes(filename), (int)offset, (int)length);
        }
    }
}
