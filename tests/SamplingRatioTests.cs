/*
 * One test saves three sampling ratios over HTTP, reads one back by the id Save answered, and
 * pages through an "in list" search. It then checks that saving a LOGICAL_WH_ID a second time is
 * refused.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests
{
    /// <summary>
    /// SamplingRatioService (src/Review) over HTTP: Save inserts through its repository and commits
    /// its unit of work; GetQueryModeList runs a search's conditions and page on MariaDB.
    /// </summary>
    [Collection("host")]
    public class SamplingRatioTests
    {
        private readonly HostFixture host;

        public SamplingRatioTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Serializes the body as JSON, fails the test with the response body as its message on any
        /// non-success status, then parses the answer.
        /// </summary>
        private async Task<JToken> Post(string path, object body)
        {
            var response = await host.Client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            return JToken.Parse(text);
        }

        [Fact]
        public async Task Saved_ratios_are_committed_and_found_by_conditions_one_page_at_a_time()
        {
            // Eight hex digits of a new GUID keep this run's warehouse ids apart from rows left by
            // earlier runs.
            var run = Guid.NewGuid().ToString("N").Substring(0, 8);
            var first = (string)await Post("/api/SamplingRatioService/Save", new { LOGICAL_WH_ID = run + "A" });
            await Post("/api/SamplingRatioService/Save", new { LOGICAL_WH_ID = run + "B" });
            // This row shares the run suffix but is not in the StdIn list, so it must not show up
            // in the search.
            await Post("/api/SamplingRatioService/Save", new { LOGICAL_WH_ID = "other" + run });

            var search = new
            {
                QueryModel = new { Items = new[] { new { Field = "LOGICAL_WH_ID", Method = "StdIn", Value = run + "A," + run + "B" } } },
                PageInfo = new { CurrentPage = 2, PageSize = 1, SortField = "LOGICAL_WH_ID", SortDirection = "ASC" }
            };
            var page = (JArray)await Post("/api/SamplingRatioService/GetQueryModeList", search);
            Assert.Single(page);
            Assert.Equal(run + "B", (string)page[0]["LOGICAL_WH_ID"]);

            var saved = await Post("/api/SamplingRatioService/GetById", new { id = first });
            Assert.Equal(run + "A", (string)saved["LOGICAL_WH_ID"]);

            // The Post helper is bypassed because it asserts success, and this duplicate save is
            // expected to fail.
            var again = await host.Client.PostAsync("/api/SamplingRatioService/Save",
                new StringContent(JsonConvert.SerializeObject(new { LOGICAL_WH_ID = run + "A" }), Encoding.UTF8, "application/json"));
            Assert.False(again.IsSuccessStatusCode);
        }
    }
}
