using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Quick-search and UI-helper jobs (JOBS.md part 13, Q1 and Q3) over HTTP.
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
        public async Task Q1_a_collaborative_share_is_created_found_by_its_title_edited_and_deleted()
        {
            var client = host.Client;
            var title = Key("CS");
            await client.Post("CollaborateShareService/Create", new { COLLABORATE_TITLE = title, COLLABORATE_DATA = "{\"menu\":\"receipt\"}", COLLABORATE_CONTENT = "first" });
            var share = Assert.Single((JArray)await client.Post("CollaborateShareService/Search", Search("COLLABORATE_TITLE", title)));
            Assert.Equal("first", (string)share["COLLABORATE_CONTENT"]);

            var (ok, text) = await client.TryPost("CollaborateShareService/Create", new { COLLABORATE_TITLE = Key("CS"), COLLABORATE_DATA = "", COLLABORATE_CONTENT = "x" });
            Assert.False(ok);
            Assert.Contains("COLLABORATE_DATA", text);

            await client.Post("CollaborateShareService/Edit", new { GUID = (string)share["GUID"], COLLABORATE_TITLE = title, COLLABORATE_DATA = "{}", COLLABORATE_CONTENT = "second" });
            Assert.Equal("second", (string)(await client.Post("CollaborateShareService/Get", new { guid = (string)share["GUID"] }))["COLLABORATE_CONTENT"]);
            await client.Post("CollaborateShareService/Delete", new { guid = (string)share["GUID"] });
            Assert.Empty((JArray)await client.Post("CollaborateShareService/Search", Search("COLLABORATE_TITLE", title)));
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
