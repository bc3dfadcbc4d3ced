using System.Threading.Tasks;
using Xunit;

namespace SCM.WMS7.Tests
{
    /// <summary>P1: the health check runs against each tenant's warehouse database (src/HealthCheck).</summary>
    [Collection("host")]
    public class HealthTests
    {
        private readonly HostFixture host;

        public HealthTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task P1_the_warehouse_database_is_checked_and_healthy()
        {
            var response = await host.Client.GetAsync("/health");
            Assert.Equal("Healthy", await response.Content.ReadAsStringAsync());
        }
    }
}
