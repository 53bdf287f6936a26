/*
 * Hosts the monitor in its own ASP.NET AppDomain for each test and gives the test its page, its
 * log and its shutdown. The constructor copies the src files and the test assembly into a
 * temporary app folder and rewrites Web.config's appSettings and SMTP network element. It then
 * makes that folder the working directory and creates the host. Runner is created inside the new
 * domain and reached through a proxy; each Get runs one request to Default.aspx and waits for it
 * to end. FakeSite is the site being checked: an HttpListener on port 80 whose handler a test can
 * swap between requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Dratavo.HealthMonitor.Tests
{
    /// <summary>
    /// The health monitor as the ASP.NET runtime runs it: src/'s Default.aspx, Global.asax,
    /// Web.config and bin/ copied to an application folder of its own (so each site has its own
    /// AppDomain and static state), with the settings a test gives.
    /// </summary>
    public class Site : IDisposable
    {
        /// <summary>
        /// The port MailTests' receiver listens on; each Site writes it into its Web.config.
        /// </summary>
        public const int SmtpPort = 2525;
        /// <summary>
        /// Unique for each Site, so the copied files, logs and working directory of different sites
        /// never mix.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "hm-" + Guid.NewGuid().ToString("N"));
        private readonly Runner _runner;

        public Site(params string[] settings)
        {
            // Walks up from the test's base folder until one holds src/Default.aspx. At a root,
            // GetDirectoryName returns null, so with no src folder the next Path.Combine throws.
            string src = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(src, "src", "Default.aspx")))
            {
                src = Path.GetDirectoryName(src);
            }
            src = Path.Combine(src, "src");
            string app = Path.Combine(Folder, "app");
            Directory.CreateDirectory(Path.Combine(app, "bin"));
            File.Copy(Path.Combine(src, "Default.aspx"), Path.Combine(app, "Default.aspx"));
            File.Copy(Path.Combine(src, "Global.asax"), Path.Combine(app, "Global.asax"));
            // The test assembly goes into bin too, since CreateApplicationHost loads Runner's type
            // from the app's bin folder.
            foreach (string dll in Directory.GetFiles(Path.Combine(src, "bin"), "*.dll").Concat(new[] { typeof(Runner).Assembly.Location }))
            {
                File.Copy(dll, Path.Combine(app, "bin", Path.GetFileName(dll)));
            }
            // settings: "key=value" sets an appSetting, "key" removes it.
            XDocument config = XDocument.Load(Path.Combine(src, "Web.config"));
            foreach (string setting in settings)
            {
                string[] pair = setting.Split(new[] { '=' }, 2);
                // Single throws unless exactly one add element has the key, so a test can only
                // change or remove settings that Web.config already lists.
                XElement add = config.Descendants("add").Single(a => (string)a.Attribute("key") == pair[0]);
                // Without "=" there is one part and the setting is removed; "EmailAddresses="
                // gives two parts and keeps an empty value.
                if (pair.Length == 1) add.Remove(); else add.SetAttributeValue("value", pair[1]);
            }
            // Points the mail settings at the local receiver; Single requires exactly one network
            // element.
            config.Descendants("network").Single().SetAttributeValue("host", "127.0.0.1");
            config.Descendants("network").Single().SetAttributeValue("port", SmtpPort);
            config.Save(Path.Combine(app, "Web.config"));
            // The Logger's "C:\Dratavo\Logs\HealthMonitor" folder lands in the working directory.
            Environment.CurrentDirectory = Folder;
            // Returns a proxy to a Runner created in a new AppDomain rooted at the app folder.
            _runner = (Runner)ApplicationHost.CreateApplicationHost(typeof(Runner), "/", app);
        }

        public string Get(out int status)
        {
            return _runner.Get(out status);
        }

        public void Dispose()
        {
            // Unloads the hosted domain from inside it; the folder stays on disk.
            _runner.Unload();
        }

        /// <summary>The log file that Application_Start opened, once it holds the text.</summary>
        public string WaitForLog(string text)
        {
            // Polls up to 100 times, 100 ms apart, so about ten seconds before it throws.
            for (int i = 0; i < 100; i++)
            {
                // Searches all of Folder because the log lands in a subfolder of the working
                // directory. No file reads as empty, and more than one .log file makes
                // SingleOrDefault throw.
                string log = Directory.GetFiles(Folder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).SingleOrDefault() ?? "";
                if (log.Contains(text)) return log;
                Thread.Sleep(100);
            }
            throw new TimeoutException("The log never held " + text);
        }
    }

    /// <summary>
    /// Lives in the hosted domain. As a MarshalByRefObject it is reached through a proxy, and the
    /// out parameter comes back across the boundary.
    /// </summary>
    public class Runner : MarshalByRefObject
    {
        public void Unload()
        {
            HttpRuntime.UnloadAppDomain();
        }

        public string Get(out int status)
        {
            var output = new StringWriter();
            var request = new Request(output);
            // The request may finish after ProcessRequest returns, so Get waits for EndOfRequest.
            // After 30 seconds it returns whatever has been written.
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne(TimeSpan.FromSeconds(30));
            status = request.Status;
            return output.ToString();
        }

        private class Request : SimpleWorkerRequest
        {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            /// <summary>
            /// Stays 200 unless the page sends another status.
            /// </summary>
            public int Status = 200;

            /// <summary>
            /// Every request is for Default.aspx with no query string, and the page writes to the
            /// given writer.
            /// </summary>
            public Request(TextWriter output) : base("Default.aspx", null, output) { }

            public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }

            /// <summary>
            /// Signals Get only after the base class has finished the response.
            /// </summary>
            public override void EndOfRequest() { base.EndOfRequest(); Done.Set(); }
        }
    }

    /// <summary>A site on 127.0.0.1:80 whose answers the test gives; it records each request's path and Host.</summary>
    public sealed class FakeSite : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly List<string> Requests = new List<string>();
        public Action<HttpListenerContext> Answer;

        public FakeSite(Action<HttpListenerContext> answer)
        {
            Answer = answer;
            // "+" takes every host name on port 80, so requests arrive whatever Host they carry.
            _listener.Prefixes.Add("http://+:80/");
            _listener.Start();
            new Thread(() =>
            {
                // Runs on a background thread so it does not keep the process alive. Close makes
                // GetContext throw, which ends the loop.
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch { return; }
                    // Recorded as "path host" before answering, under a lock because the test
                    // thread reads the list.
                    lock (Requests) Requests.Add(context.Request.RawUrl + " " + context.Request.Headers["Host"]);
                    // Each answer runs on its own thread, so a slow one, such as the 3-second
                    // sleep, does not hold up the next request.
                    new Thread(() =>
                    {
                        // Answer is read when the request is handled, so a change by the test
                        // applies to later requests; exceptions here are swallowed.
                        try { Answer(context); context.Response.Close(); } catch { }
                    }).Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Builds an answer with the given status and UTF-8 body; FakeSite's handler closes the
        /// response.
        /// </summary>
        public static Action<HttpListenerContext> Text(int status, string body)
        {
            return context =>
            {
                context.Response.StatusCode = status;
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            };
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
