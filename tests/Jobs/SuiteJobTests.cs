using System.Threading.Tasks;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Jobs that name a warehouse by its WH_GID, whose configuration the services ask the suite's role-management
    /// service for (SCMRoleManageClinet, answered by the host's stand-in); effects read back with plain SQL.
    /// </summary>
    [Collection("host")]
    public class SuiteJobTests
    {
        private readonly HostFixture host;

        public SuiteJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task O4_a_wave_saved_for_a_warehouse_named_by_id_is_stored_in_that_warehouse()
        {
            // SaveWave takes its warehouse's configuration from the role service (UnityTool.GetUnityContainer(whid)).
            var wave = Key("W");

            var result = await Post(host.Client, "OutboundInfoService/SaveWave", new { waveDto = new { WAVE_ID = wave }, whid = "T1.W1" });

            Assert.Equal("Y", (string)result[0]["IS_OK"]);
            Assert.Equal(wave, Scalar("SELECT WAVE_ID FROM wave WHERE WAVE_ID = @wave", new { wave }));
        }
    }
}
