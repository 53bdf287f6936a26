/*
 * Checks the page's two outcomes against a FakeSite. A healthy answer comes back as 200, with a
 * summary line followed by the site's own body. A failing answer comes back as 502 with "Failed: "
 * and the error. Once the FakeSite is disposed, nothing listens on port 80, so the same Site fails
 * too.
 */
using Xunit;

namespace Dratavo.HealthMonitor.Tests
{
    public class PageTests
    {
        [Fact]
        public void HealthySiteAnswers200WithSummaryAndFailingSite502()
        {
            int status;
            using (var site = new Site())
            {
                using (var fake = new FakeSite(FakeSite.Text(200, "<p>hello</p>")))
                {
                    string body = site.Get(out status);
                    Assert.Equal(200, status);
                    // 12 bytes is the UTF-8 length of "<p>hello</p>".
                    Assert.Matches(@"^localhost responded with a 12 byte response in [\d,]+ milliseconds<p>hello</p>$", body);
                    Assert.Equal(new[] { "/ localhost" }, fake.Requests);

                    fake.Answer = FakeSite.Text(500, "broken");
                    Assert.Equal("Failed: The remote server returned an error: (500) Internal Server Error.", site.Get(out status));
                    Assert.Equal(502, status);
                }
                Assert.StartsWith("Failed: ", site.Get(out status));
                Assert.Equal(502, status);
            }
        }
    }
}
