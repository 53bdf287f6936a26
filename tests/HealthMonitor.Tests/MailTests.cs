/*
 * Runs Sites against an in-process netDumbster SMTP receiver on Site.SmtpPort, which each Site's
 * Web.config points at. The tests check the alert, recovery, start-up and configuration mails the
 * monitor sends. xUnit builds a new MailTests for each test, so each test gets a fresh receiver
 * and temporary file, and Dispose stops the receiver and clears APPLICATIONHOST_CONFIG. The
 * discovery tests write sites into that file, which ServerManager reads through the variable.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using netDumbster.smtp;
using Xunit;

namespace Dratavo.HealthMonitor.Tests
{
    public class MailTests : IDisposable
    {
        /// <summary>
        /// Port 2525, the same port each Site writes into its Web.config network element.
        /// </summary>
        private readonly SimpleSmtpServer _smtp = SimpleSmtpServer.Start(Site.SmtpPort);
        /// <summary>
        /// GetTempFileName creates an empty file, which WriteIisConfig overwrites.
        /// </summary>
        private readonly string _iisConfig = Path.GetTempFileName();

        public void Dispose()
        {
            _smtp.Stop();
            // With the variable cleared, a later ServerManager throws instead of reading this
            // test's file.
            Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", null);
        }

        /// <summary>The mails received since the last call; the receiver keeps no order.</summary>
        private SmtpMessage[] Take()
        {
            // Reading and then clearing lets each assertion see only the mails sent since the
            // previous Take.
            SmtpMessage[] mails = _smtp.ReceivedEmail;
            _smtp.ClearReceivedEmail();
            return mails;
        }

        private void WriteIisConfig(string sites)
        {
            // The sites sit under configuration/system.applicationHost/sites, the path
            // ServerManager reads below the root.
            File.WriteAllText(_iisConfig, "<configuration><system.applicationHost><sites>" + sites + "</sites></system.applicationHost></configuration>");
            Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", _iisConfig);
        }

        [Fact]
        public void AlertAfterThresholdIsThrottledAndRecoveryFollowsIt()
        {
            int status;
            using (var site = new Site("FailureAlertThreshold=2", "EmailAddresses=a@mail.example;b@mail.example"))
            using (var fake = new FakeSite(FakeSite.Text(500, "broken")))
            {
                // A short streak that alerted no one must not count toward a later one's time to resolve.
                site.Get(out status);
                fake.Answer = FakeSite.Text(200, "ok");
                site.Get(out status);
                // A 31-second healthy gap between the short streak and the next one.
                Thread.Sleep(TimeSpan.FromSeconds(31));
                fake.Answer = FakeSite.Text(500, "broken");
                // One failure under a threshold of 2 sends nothing.
                site.Get(out status);
                Assert.Empty(Take());
                // The second failure reaches the threshold and sends the alert; the third adds no
                // mail, so Single holds.
                site.Get(out status);
                site.Get(out status);
                var alert = Take().Single();
                Assert.StartsWith("[Error] localhost on " + Environment.MachineName + " at ", alert.Subject);
                // Both addresses from the semicolon list receive the alert, in the listed order.
                Assert.Equal(new[] { "a@mail.example", "b@mail.example" }, alert.ToAddresses.Select(a => a.Address));

                fake.Answer = FakeSite.Text(200, "ok");
                // Healthy checks after the alert give one Resolved mail. Its time to resolve is 0
                // minutes, so the earlier streak before the gap was not counted.
                site.Get(out status);
                site.Get(out status);
                var resolved = Take().Single();
                Assert.StartsWith("[Resolved] localhost on ", resolved.Subject);
                Assert.Contains("Time to resolve: 0 minutes.", resolved.MessageParts[0].BodyData);
            }
        }

        [Fact]
        public void BadAddressIsSkippedAndNoneGivesTheDefault()
        {
            int status;
            // With a threshold of 1 the first failed check alerts; no FakeSite runs, so the check
            // fails.
            using (var site = new Site("FailureAlertThreshold=1", "EmailAddresses=a@mail.example;not an address;c@mail.example"))
            {
                site.Get(out status);
                // The invalid middle entry is logged as a warning and dropped; the test waits for
                // that line before the Site is disposed.
                site.WaitForLog("Warning] Invalid email address: not an address");
            }
            Assert.Equal(new[] { "a@mail.example", "c@mail.example" }, Take().Single().ToAddresses.Select(a => a.Address));
            // An empty address list falls back to one default recipient.
            using (var site = new Site("FailureAlertThreshold=1", "EmailAddresses="))
                site.Get(out status);
            Assert.Equal("health-check-alerts@mail.example", Take().Single().ToAddresses.Single().Address);
        }

        [Fact]
        public void DiscoveryWatchesLowestStartedSitePreferringWww()
        {
            // Site 3 is stopped through serverAutoStart="false", and site 4 is listed after site
            // 5. The test expects sites 1 and 2 to be passed over, site 4 to be chosen as the
            // lowest started id left, and, of its two bindings, the www host.
            WriteIisConfig(
                "<site name='HealthMonitor' id='1'><bindings><binding bindingInformation='*:80:' /></bindings></site>" +
                "<site name='Internal' id='2'><bindings><binding bindingInformation='*:80:health-check.internal.example' /></bindings></site>" +
                "<site name='Stopped' id='3' serverAutoStart='false'><bindings><binding bindingInformation='*:80:www.stopped.example' /></bindings></site>" +
                "<site name='Other' id='5'><bindings><binding bindingInformation='*:80:other.example' /></bindings></site>" +
                "<site name='Shop' id='4'><bindings><binding bindingInformation='*:80:shop.example' /><binding bindingInformation='*:80:www.shop.example' /></bindings></site>");
            int status;
            // The lone key "host" removes that appSetting, leaving the monitor to find its target
            // from the IIS sites.
            using (var site = new Site("host"))
            using (var fake = new FakeSite(FakeSite.Text(200, "shop")))
            {
                Assert.StartsWith("www.shop.example responded with a 4 byte response", site.Get(out status));
                // The fake received the check with the discovered name as its Host.
                Assert.Equal(new[] { "/ www.shop.example" }, fake.Requests);
            }
            // Taken after disposal; the start-up mail is the only one, and it names the discovered
            // host.
            var started = Take().Single();
            Assert.StartsWith("[Info] Health Monitor Started on ", started.Subject);
            Assert.EndsWith("will monitor the web application at: www.shop.example", started.MessageParts[0].BodyData);
        }

        [Fact]
        public void DiscoveryWithoutASiteWarnsFailsOrReportsTheError()
        {
            int status;
            // Only the internal site is listed. The page is expected to answer 200 with a
            // not-provisioned message and to mail one configuration warning.
            WriteIisConfig("<site name='Internal' id='2'><bindings><binding bindingInformation='*:80:health-check.internal.example' /></bindings></site>");
            using (var site = new Site("host"))
                Assert.EndsWith("This node is not yet provisioned with a web application.", site.Get(out status));
            Assert.Equal(200, status);
            Assert.StartsWith("[Warning] Health Monitor Configuration Issue on ", Take().Single().Subject);

            // A started site with no bindings and a stopped site leave no host. With threshold 1
            // the page fails with 502 and two mails arrive; their subject prefixes are sorted
            // because the receiver keeps no order.
            WriteIisConfig("<site name='HealthMonitor' id='1' /><site name='Stopped' id='3' serverAutoStart='false' />");
            using (var site = new Site("host", "FailureAlertThreshold=1"))
                Assert.StartsWith("Failed: Health monitor was unable to auto-detect the host to monitor", site.Get(out status));
            Assert.Equal(502, status);
            Assert.Equal(new[] { "[Configuration]  on ", "[Fatal] Health Monitor Failure on " }, Take().Select(m => m.Subject.Substring(0, m.Subject.IndexOf(" on ") + 4)).OrderBy(x => x));

            // A path under an existing file cannot exist, so XDocument.Load in ServerManager
            // throws. The monitor is expected to mail that it failed to start.
            Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", Path.Combine(_iisConfig, "missing"));
            using (var site = new Site("host"))
                site.Get(out status);
            Assert.StartsWith("[Error] Health Monitor Failed to Start on ", Take().Single().Subject);
        }
    }
}
