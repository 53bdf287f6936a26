/*
 * Drives the monitor's page through a Site against a FakeSite on port 80 and checks how the page
 * treats each kind of answer. Timeouts are counted against a threshold. Redirects are followed on
 * loopback with the Host kept as localhost. A maintenance page counts as healthy, while error
 * statuses and empty bodies fail. Thresholds that are missing or not numbers fall back to their
 * defaults. Each test builds its own Site, so the monitor's static state starts fresh, and
 * disposing the FakeSite frees port 80 for the next test.
 */
using System.Net;
using System.Threading;
using Xunit;

namespace Dratavo.HealthMonitor.Tests
{
    public class CheckTests
    {
        /// <summary>
        /// Sends a 302 to the given location; FakeSite's handler closes the response after this
        /// returns.
        /// </summary>
        private static void Redirect(HttpListenerContext context, string location)
        {
            context.Response.StatusCode = 302;
            context.Response.RedirectLocation = location;
        }

        [Fact]
        public void TimeoutsAreToleratedUntilTheThresholdAndSuccessResetsThem()
        {
            int status;
            // The fake waits 3000 ms before each answer, which the monitor treats as a timeout.
            var slow = FakeSite.Text(200, "late");
            using (var site = new Site("TimeoutIncidentThreshold=2"))
            using (var fake = new FakeSite(context => { Thread.Sleep(3000); slow(context); }))
            {
                // With TimeoutIncidentThreshold=2, the first timeout stays under the threshold:
                // the page still answers 200 and ends its summary with "Timeout #1".
                Assert.Matches(@"^localhost responded with a 10 byte response in [\d,]+ millisecondsTimeout #1$", site.Get(out status));
                Assert.Equal(200, status);
                // The second timeout in a row reaches the threshold, so the page reports a failure
                // with 502.
                Assert.Equal("Failed: The request to localhost timed out.", site.Get(out status));
                Assert.Equal(502, status);
                // One fast answer in between is expected to reset the count, so the next slow
                // answer is again "Timeout #1" and not a failure.
                var answer = fake.Answer;
                fake.Answer = FakeSite.Text(200, "ok");
                site.Get(out status);
                fake.Answer = answer;
                Assert.EndsWith("Timeout #1", site.Get(out status));
            }
        }

        [Fact]
        public void RedirectsStayOnLoopbackWithTheHostUntilFiveRequests()
        {
            int status;
            using (var site = new Site())
            using (var fake = new FakeSite(context =>
            {
                // The chain goes / to /next, then to an absolute URL on another host. The recorded
                // requests show each hop sent to loopback with Host localhost, and only the path
                // /final taken from the foreign URL.
                if (context.Request.RawUrl == "/") Redirect(context, "/next");
                else if (context.Request.RawUrl == "/next") Redirect(context, "http://other.host/final");
                else FakeSite.Text(200, "final")(context);
            }))
            {
                Assert.EndsWith("final", site.Get(out status));
                Assert.Equal(new[] { "/ localhost", "/next localhost", "/final localhost" }, fake.Requests);

                // Cleared so that the count below holds only the looping redirects.
                fake.Requests.Clear();
                // A redirect from / to itself never ends. The monitor is expected to stop after
                // five requests and fail with its redirect-limit message.
                fake.Answer = context => Redirect(context, "/");
                Assert.Equal("Failed: Check to localhost failed: Number of redirects exceeded configured amount.", site.Get(out status));
                Assert.Equal(5, fake.Requests.Count);
            }
        }

        [Fact]
        public void MaintenancePageCountsAsHealthyButOtherErrorsAndEmptyBodiesFail()
        {
            int status;
            using (var site = new Site())
            using (var fake = new FakeSite(FakeSite.Text(503, "<div id='cobalt-app-offline-htm'>back soon</div>")))
            {
                Assert.EndsWith("back soon</div>", site.Get(out status));
                Assert.Equal(200, status);
                // A 503 without the marker fails with the web request's exception message.
                fake.Answer = FakeSite.Text(503, "down");
                Assert.Equal("Failed: The remote server returned an error: (503) Service Unavailable.", site.Get(out status));
                // A 200 with no body still fails.
                fake.Answer = FakeSite.Text(200, "");
                Assert.Equal("Failed: Empty response", site.Get(out status));
                Assert.Equal(502, status);
            }
        }

        [Fact]
        public void MissingOrNonNumericThresholdsKeepTheDefaults()
        {
            int status;
            // "TimeoutIncidentThreshold" alone removes that key from Web.config, and "ten" cannot
            // be parsed. Each is expected to log a line naming the default it uses: 6 and 10.
            using (var site = new Site("TimeoutIncidentThreshold", "FailureAlertThreshold=ten"))
            {
                // The first request starts the application, and its start-up writes the threshold
                // lines. WaitForLog polls until both are there.
                site.Get(out status);
                Assert.Contains("The default failure alert threshold of 10 will be used", site.WaitForLog("The default timeout incident threshold of 6 will be used"));
            }
        }
    }
}
