/*
 * Calls GetVersion over HTTP and checks that it names the system "WMS" and reports a non-empty
 * running version.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests
{
    [Collection("host")]
    public class VersionTests
    {
        private readonly HostFixture host;

        public VersionTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task GetVersion_answers_the_system_name_and_running_version_over_http()
        {
            var response = await host.Client.GetAsync("/api/VersionService/GetVersion");
            // Throws on a non-success status, so the test fails there before trying to parse the
            // body as JSON.
            response.EnsureSuccessStatusCode();
            var version = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("WMS", (string)version["SysName"]);
            Assert.False(string.IsNullOrEmpty((string)version["SysVersion"]));
        }
    }
}
