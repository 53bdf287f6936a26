/*
 * Serves the health check page: each request runs one check through the shared monitor and reports
 * the outcome. A success writes a timing summary and then the fetched page, while a failure writes
 * a reason and sets status 502.
 */
using System;

namespace Dratavo.HealthMonitor
{
    public class _Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var healthMonitorStatus = HealthMonitorManager.Instance.CheckSite();

            if (healthMonitorStatus.IsSuccessful)
            {
                // Tolerated timeouts also take this branch, with content such as "Timeout #3" and
                // the time elapsed until the request timed out.
                Response.Write(HealthMonitorManager.Instance.HostToMonitor + " responded with a " + healthMonitorStatus.ContentLength.ToString("n0") + " byte response in " + healthMonitorStatus.ResponseTime.TotalMilliseconds.ToString("n0") + " milliseconds");
                Response.Write(healthMonitorStatus.ResponseContent);
            }
            else
            {
                if (healthMonitorStatus.FailureMessage != null)
                {
                    Response.Write("Failed: " + healthMonitorStatus.FailureMessage);
                }
                else
                {
                    Response.Write(HealthMonitorManager.Instance.HostToMonitor + " failed to respond in a timely fashion!");
                }
                // Only the failure branch changes the status code, so a success keeps the default
                // 200 and a failure is visible as 502 to anything polling this page.
                Response.StatusCode = 502;
                Response.Flush();
            }
        }
    }
}
