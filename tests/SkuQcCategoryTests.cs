/*
 * One test saves a QC category and then two detail lines for it. It checks the lines' LINE_ID
 * values, checks that a second save with the same CATEGORY_ID is refused without adding a row, and
 * checks that deleting the category by ID also removes its lines. Saves answer an empty string on
 * success, so every save result is compared against "".
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests
{
    /// <summary>
    /// SKU QC categories (src/SkuManage/SkuQcCategoryService) over HTTP: a category and its numbered
    /// lines are saved and committed, a category id is taken once, and deleting a category deletes
    /// its lines.
    /// </summary>
    [Collection("host")]
    public class SkuQcCategoryTests
    {
        private readonly HostFixture host;

        public SkuQcCategoryTests(HostFixture host)
        {
            this.host = host;
        }

        private async Task<JToken> Post(string method, object body)
        {
            var response = await host.Client.PostAsync("/api/SkuQcCategoryService/" + method,
                new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            // An empty body becomes null instead of a parse error, so calls such as the delete,
            // whose answer is not read, still go through this helper.
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Builds a search with one Equal condition and a first page of 10 sorted by ID, which is
        /// enough for the one category and two lines made here.
        /// </summary>
        private static object Search(string field, string value)
        {
            return new
            {
                QueryModel = new { Items = new[] { new { Field = field, Method = "Equal", Value = value } } },
                PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = "ID", SortDirection = "ASC" }
            };
        }

        [Fact]
        public async Task A_category_keeps_numbered_lines_refuses_a_second_copy_and_is_deleted_with_them()
        {
            var category = "QC" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal("", (string)await Post("SaveSkuQcCategory", new { CATEGORY_ID = category, WH_ID = "W1" }));
            var saved = (JArray)await Post("GetQuerySkuQcCategoryList", Search("CATEGORY_ID", category));
            // Assert.Single fails unless exactly one row matches and returns that row; its ID is
            // what the delete takes.
            var id = (string)Assert.Single(saved)["ID"];

            Assert.Equal("", (string)await Post("SaveSkuQcCategoryDetail", new { CATEGORY_ID = category, OWNER_ID = "O1", SKU_ID = "S1" }));
            Assert.Equal("", (string)await Post("SaveSkuQcCategoryDetail", new { CATEGORY_ID = category, OWNER_ID = "O1", SKU_ID = "S2" }));
            var lines = (JArray)await Post("GetQuerySkuQcCategoryDetailList", Search("CATEGORY_ID", category));
            // Both lines must be numbered, 1 and 2; the values are sorted here because the search
            // sorts by ID, not by LINE_ID.
            Assert.Equal(new[] { 1m, 2m }, new[] { (decimal)lines[0]["LINE_ID"], (decimal)lines[1]["LINE_ID"] }.OrderBy(x => x));

            // A second save of the same CATEGORY_ID answers a non-empty string, and the check that
            // follows confirms no second row was stored.
            Assert.NotEqual("", (string)await Post("SaveSkuQcCategory", new { CATEGORY_ID = category, WH_ID = "W1" }));
            Assert.Single((JArray)await Post("GetQuerySkuQcCategoryList", Search("CATEGORY_ID", category)));

            // The delete takes the row ID, while the checks after it search by CATEGORY_ID, so
            // they cover the detail lines as well.
            await Post("DeleteSkuQcCategory", new { ids = new[] { id } });
            Assert.Empty((JArray)await Post("GetQuerySkuQcCategoryList", Search("CATEGORY_ID", category)));
            Assert.Empty((JArray)await Post("GetQuerySkuQcCategoryDetailList", Search("CATEGORY_ID", category)));
        }
    }
}
