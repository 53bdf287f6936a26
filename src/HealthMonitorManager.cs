using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Web;
using Microsoft.Web.Administration;

namespace Dratavo.HealthMonitor
{

    public class HealthMonitorManager
    {
        /// <summary>
        /// Stays null until a host is found; CheckSite treats null as a configuration failure.
        /// </summary>
        private string _hostToMonitor;
        private string _configIssues;
        /// <summary>
        /// Set when no IIS site survives the binding filter. Checks then return success with a
        /// placeholder message instead of failing.
        /// </summary>
        private bool _hostIsNotProvisioned;

        /// <summary>
        /// Created by the static initializer, so the constructor's lookup and mails run once per
        /// app domain, on first access to the type.
        /// </summary>
        private static readonly HealthMonitorManager _instance = new HealthMonitorManager();

        public static HealthMonitorManager Instance
        {
            get
            {
                return _instance;
            }
        }

        public string HostToMonitor
        {
            get
            {
                return this._hostToMonitor;
            }
        }

        public HealthMonitorManager()
        {
            try
            {
                Logger.Log("Health monitor starting...", ELogLevel.Info);
                // Recipients are a semicolon-separated list, and a trailing semicolon gives an
                // empty entry that is logged as invalid. If the setting is missing, Split throws,
                // and the outer catch logs the error and mails the default recipient with no host
                // set.
                string[] addresses = ConfigurationManager.AppSettings["EmailAddresses"].Split(';');
                List<MailAddress> addressList = new List<MailAddress>();
                for (int i = 0; i < addresses.Length; i++)
                {
                    string address = addresses[i];
                    try
                    {
                        MailAddress ma = new MailAddress(address);
                        addressList.Add(ma);
                    }
                    catch (Exception)
                    {
                        this._configIssues = "Invalid email address: " + address;
                        // A bad address is logged and skipped, and the addresses after it are kept.
                        Logger.Log(this._configIssues, ELogLevel.Warning);
                    }
                }
                // When no valid address remains, a fixed fallback recipient is used so that alerts
                // still have a destination.
                if (addressList.Count == 0)
                {
                    addressList.Add(new MailAddress("health-check-alerts@mail.example"));
                }
                SimpleMailUtility.MailAddresses = addressList.ToArray();
                string host = ConfigurationManager.AppSettings["host"];
                // A configured host wins and skips both the IIS lookup and the start-up mail.
                if (!string.IsNullOrEmpty(host))
                {
                    this._hostToMonitor = host;
                    return;
                }
                ServerManager serverManager = new ServerManager();
                // Drops every site that has a binding for a fixed host name, leaving the sites
                // that may hold the application.
                var candidateSites = (from p in serverManager.Sites
                            where !p.Bindings.Any(b => b.Host.Equals("health-check.internal.example", StringComparison.InvariantCultureIgnoreCase) && b.Host.IndexOf("cdn.example", StringComparison.InvariantCultureIgnoreCase) == -1)
                            select p).ToArray();
                if (!candidateSites.Any())
                {
                    SimpleMailUtility.SendMessage("[Warning] Health Monitor Configuration Issue on " + Environment.MachineName + " at " + DateTime.Now.ToString("h:mm:ss tt"), "The health was not able to determine the site URL to monitor.");
                    this._hostIsNotProvisioned = true;
                }
                else
                {
                    // From the remaining sites, takes the started site with the lowest Id,
                    // skipping one named HealthMonitor.
                    Site site = (from p in candidateSites
                                 where !p.Name.Equals("HealthMonitor")
                                 orderby p.Id
                                 where p.State == ObjectState.Started
                                 select p).FirstOrDefault();
                    if (site == null)
                    {
                        SimpleMailUtility.SendMessage("[Fatal] Health Monitor Failure on " + Environment.MachineName + " at " + DateTime.Now.ToString("h:mm:ss tt"), "The health monitor was unable to identify a web site to monitor.");
                        Logger.Log("Health monitor was not able to identify a web site to monitor.", ELogLevel.Error);
                    }
                    else
                    {
                        if (site.Bindings.Any(p => p.Host.StartsWith("www.", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            this._hostToMonitor = site.Bindings.First(p => p.Host.StartsWith("www.", StringComparison.InvariantCultureIgnoreCase)).Host;
                        }
                        else
                        {
                            // A site with no bindings at all makes First throw, which is handled
                            // by the outer catch.
                            Binding b = site.Bindings.FirstOrDefault(p => !string.IsNullOrEmpty(p.Host)) ?? site.Bindings.First();
                            this._hostToMonitor = b.Host;
                        }
                        Logger.Log("Health monitor started. It is monitoring: " + this._hostToMonitor, ELogLevel.Info);
                        SimpleMailUtility.SendMessage("[Info] Health Monitor Started on " + Environment.MachineName + " at " + DateTime.Now.ToString("h:mm:ss tt"), "The health monitor has started on " + Environment.MachineName + ", and will monitor the web application at: " + this._hostToMonitor);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Health monitor failed to start: " + ex.Message + ", Stack: " + ex.StackTrace, ELogLevel.Error);
                SimpleMailUtility.SendMessage("[Error] Health Monitor Failed to Start on " + Environment.MachineName + " at " + DateTime.Now.ToString("h:mm:ss tt"), "The health monitor has failed to start on " + Environment.MachineName + ". Error Message: " + ex.Message + ". Stack Trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Maps each case to a status, in this order. An unprovisioned node gives success. No host
        /// gives Configuration. A non-empty page gives success with the elapsed time. An error
        /// response carrying the offline marker gives success. A timeout gives Timeout, other web
        /// errors give Error, and anything else, including too many redirects, gives Unknown.
        /// </summary>
        public HealthCheckStatus CheckSite()
        {
            // Ensure that IIS does not override the response to return a custom error page instead of line text.
            HttpContext.Current.Response.TrySkipIisCustomErrors = true;

            // Reported as a success, which also resets the failure counters in HealthCheckStatus.
            if (this._hostIsNotProvisioned)
            {
                return new HealthCheckStatus("None", TimeSpan.FromMilliseconds(100.0), "This node is not yet provisioned with a web application.");
            }
            if (this._hostToMonitor == null)
            {
                return new HealthCheckStatus(this._hostToMonitor, FailureReason.Configuration, "Health monitor was unable to auto-detect the host to monitor, and one is not defined in the configuration. To correct this, ensure that IIS has a web site configured with at least one non-empty binding.");
            }
            // The elapsed time covers the whole redirect chain, including reading each body.
            DateTime startTimestamp = DateTime.UtcNow;
            try
            {
                string content = this.GetWebPage("http://127.0.0.1", 1);
                // An empty body is turned into a failure by throwing into the WebException
                // handler; since no response is attached, it ends up as Error.
                if (content.Length == 0)
                {
                    throw new WebException("Empty response");
                }
                return new HealthCheckStatus(this._hostToMonitor, DateTime.UtcNow - startTimestamp, content);
            }
            catch (WebException we)
            {
                // An error response is still read. If its text contains the marker of the
                // app-offline page, it counts as a success rather than a failure.
                if (we.Response != null)
                {
                    using (StreamReader sr = new StreamReader(we.Response.GetResponseStream()))
                    {
                        string text = sr.ReadToEnd();
                        if (!string.IsNullOrEmpty(text) && text.Contains("cobalt-app-offline-htm"))
                        {
                            return new HealthCheckStatus(this._hostToMonitor, DateTime.UtcNow - startTimestamp, text);
                        }
                    }
                }
                Logger.Log("Healthcheck failed due to a web exception:" + we.Message, ELogLevel.Warning);
                if (we.Status == WebExceptionStatus.Timeout)
                {
                    // Mono keeps a timed-out request's connection busy, and once the connection
                    // limit is reached no later check gets through; closing them frees it.
                    ServicePointManager.FindServicePoint(new Uri("http://127.0.0.1")).CloseConnectionGroup(null);
                    // Only timeouts pass the elapsed time; other failures leave ResponseTime at
                    // zero.
                    return new HealthCheckStatus(this._hostToMonitor, FailureReason.Timeout, "The request to " + this._hostToMonitor + " timed out.", DateTime.UtcNow - startTimestamp);
                }
                return new HealthCheckStatus(this._hostToMonitor, FailureReason.Error, we.Message);
            }
            catch (Exception ex)
            {
                Logger.Log("Healthcheck failed due to a unhandled exception:" + ex.Message, ELogLevel.Warning);
                return new HealthCheckStatus(this._hostToMonitor, FailureReason.Unknown, "Check to " + this._hostToMonitor + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches url and recursively follows Location headers, returning the last body. count
        /// starts at 1 and the call with count 6 throws, so at most five requests are made: the
        /// first plus four redirects. The HttpException is not a WebException, so CheckSite reports
        /// it as Unknown.
        /// </summary>
        private string GetWebPage(string url, int count)
        {
            if (count > 5)
            {
                throw new HttpException("Number of redirects exceeded configured amount.");
            }
            HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(url);
            httpReq.UserAgent = "googlebot (Dratavo Health Monitor)";
            // With no proxy, the request goes straight to the loopback address.
            httpReq.Proxy = null;
            httpReq.Host = this._hostToMonitor;
            // The 2000 ms limit applies separately to each request in a redirect chain.
            httpReq.Timeout = 2000;
            // Automatic redirects are turned off so that each hop can be rewritten to loopback
            // below.
            httpReq.AllowAutoRedirect = false;
            HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse();
            string resContent = null;
            using (StreamReader sr = new StreamReader(httpRes.GetResponseStream()))
            {
                resContent = sr.ReadToEnd();
            }
            // Any response with a Location header is followed whatever its status, and its own
            // body is discarded.
            if (httpRes.Headers.AllKeys.Contains("Location"))
            {
                string redirectUrl = httpRes.Headers["Location"];
                int skipChars = 0;
                string protocol = "http://";
                if (redirectUrl.StartsWith("http://"))
                {
                    skipChars = 7;
                }
                else
                {
                    if (redirectUrl.StartsWith("https://"))
                    {
                        protocol = "https://";
                        skipChars = 8;
                    }
                }
                if (skipChars > 0)
                {
                    redirectUrl = redirectUrl.Substring(skipChars);
                    string[] parts = redirectUrl.Split('/');
                    redirectUrl = protocol + "127.0.0.1/" + string.Join("/", parts.Skip(1));
                }
                else
                {
                    redirectUrl = protocol + "127.0.0.1" + redirectUrl;
                }
                return this.GetWebPage(redirectUrl, count + 1);
            }
            return resContent;
        }
    }
}
