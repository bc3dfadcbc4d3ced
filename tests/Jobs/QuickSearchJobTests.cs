using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// UI-helper job (JOBS.md part 13, Q3) over HTTP.
    /// </summary>
    [Collection("host")]
    public class QuickSearchJobTests
    {
        private readonly HostFixture host;

        public QuickSearchJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task Q3_feature_status_reports_the_lock_and_its_data_ids_and_refuses_an_unknown_feature()
        {
            var function = Key("FN");
            await Execute("INSERT INTO function_status (FUNCTION_ID, FUNCTION_NAME, IS_LOCKED, LOCKED_BY, DATA_ID_LIST) VALUES (@id, @name, 'Y', 'admin', 'A,,B')",
                ("@id", function), ("@name", "feature " + function));

            var status = await host.Client.Post("FunctionStatusProxyService/GetFunctionStatus", new { functionID = function });
            Assert.True((bool)status["IsLocked"]);
            Assert.Equal("feature " + function, (string)status["FunctionName"]);
            Assert.Equal(new[] { "A", "B" }, ((JArray)status["DataIDList"]).ToObject<string[]>());

            var (ok, text) = await host.Client.TryPost("FunctionStatusProxyService/GetFunctionStatus", new { functionID = Key("FN") });
            Assert.False(ok);
            Assert.Contains("FunctionStatusProxyService_000017", text);
        }
    }
}
