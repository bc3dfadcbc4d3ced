/*
 * Drives the assembly, disassembly and scrap endpoints from end to end. Each test writes rows
 * straight into the database through InboundData, calls a service over the shared host's HTTP
 * client, then reads the tables back to check what was stored. The detail tests search by order
 * id, edit the returned JSON lines in place and post them back, so each save receives the same
 * shape the search produced. The scrap test builds an assembly order with over-allocated
 * consumable picks, creates a report from it, then fills in each loss line.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// What the user gives the assembly, disassembly and scrap jobs (JOBS.md V2-V4) is stored and answered back over
    /// HTTP: the lines' searches answer their columns and the lines' edit forms save them.
    /// </summary>
    [Collection("host")]
    public class AssemblyJobTests
    {
        /// <summary>
        /// Supplied by xUnit through the "host" collection, so every test here posts through the
        /// same Client.
        /// </summary>
        private readonly HostFixture host;

        public AssemblyJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Builds a single Equal filter on one column, asking for the first page of ten sorted by
        /// LINE_ID ascending. The ordered tuple assertions depend on that sort returning lines in
        /// the order they were inserted.
        /// </summary>
        private static object Search(string field, string value) => new
        {
            QueryModel = new { Items = new[] { new { Field = field, Method = "Equal", Value = value } } },
            PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = "LINE_ID", SortDirection = "ASC" }
        };

        [Fact]
        public async Task V2_the_search_answers_two_assembly_lines_with_their_columns_and_a_remark_saved_on_each_is_kept()
        {
            // Every insert and query filters on this id, so the assertions see only this test's
            // order.
            var id = InboundData.Key("AS");
            InboundData.Exec("INSERT INTO assembly_order (ASSEMBLY_ID, SKU_ID, ASSEMBLY_STATUS) VALUES (@id, 'K', 70);" +
                             "INSERT INTO assembly_detail (ASSEMBLY_ID, LINE_ID, SKU_ID, ASSEMBLY_QTY, LOT, LPN_ID) VALUES (@id, 1, 'K1', 2, 'LOT1', 'LPN1'), (@id, 2, 'K2', 3, 'LOT2', 'LPN2')", new { id });

            // The query parameter is named seachParameters here, while the disassembly call uses
            // searchParameters; each name is passed exactly as written.
            var lines = (JArray)await InboundData.Post(host.Client, "AssemblyService/GetAssemblyDetailQueryDto", new { seachParameters = Search("ASSEMBLY_ID", id) });
            // The quantity is read as decimal so that 2m and 3m compare equal to the stored
            // values.
            Assert.Equal(new[] { ("K1", 2m, "LOT1", "LPN1"), ("K2", 3m, "LOT2", "LPN2") }, lines.Select(l => ((string)l["SKU_ID"], (decimal)l["ASSEMBLY_QTY"], (string)l["LOT"], (string)l["LPN_ID"])));
            foreach (JObject line in lines)
            {
                // Only the remark is changed on the returned object, so every other column goes
                // back to SaveDetail exactly as the search gave it.
                line["ASSEMBLY_DREMARK"] = "checked " + line["SKU_ID"];
                // SaveDetail is expected to answer with the id of the order the line belongs to.
                Assert.Equal(id, (string)await InboundData.Post(host.Client, "AssemblyService/SaveDetail", new { assemblyDetailDto = line }));
            }
            // Reading back in LINE_ID order checks that each remark landed on its own line and
            // that LOT was left as it was.
            Assert.Equal(new[] { ("K1", "LOT1", "checked K1"), ("K2", "LOT2", "checked K2") },
                InboundData.Rows("SELECT SKU_ID, LOT, ASSEMBLY_DREMARK FROM assembly_detail WHERE ASSEMBLY_ID = @id ORDER BY LINE_ID", new { id })
                    .Select(r => ((string)r["SKU_ID"], (string)r["LOT"], (string)r["ASSEMBLY_DREMARK"])));
        }

        [Fact]
        public async Task V3_the_search_answers_two_disassembly_lines_with_their_columns_and_a_remark_saved_on_each_is_kept()
        {
            var id = InboundData.Key("DS");
            InboundData.Exec("INSERT INTO disassembly_order (DISASSEMBLY_ID, SKU_ID, DISASSEMBLY_STATUS) VALUES (@id, 'K', 70);" +
                             "INSERT INTO disassembly_detail (DISASSEMBLY_ID, LINE_ID, SKU_ID, DISASSEMBLY_QTY, LOT, LPN_ID) VALUES (@id, 1, 'C1', 2, 'LOT1', 'LPN1'), (@id, 2, 'C2', 4, 'LOT2', 'LPN2')", new { id });

            // Works the same way as the assembly search, but through DisassemblyService and its
            // own parameter names.
            var lines = (JArray)await InboundData.Post(host.Client, "DisassemblyService/GetDisassemblyDetailQueryDto", new { searchParameters = Search("DISASSEMBLY_ID", id) });
            Assert.Equal(new[] { ("C1", 2m, "LOT1", "LPN1"), ("C2", 4m, "LOT2", "LPN2") }, lines.Select(l => ((string)l["SKU_ID"], (decimal)l["DISASSEMBLY_QTY"], (string)l["LOT"], (string)l["LPN_ID"])));
            foreach (JObject line in lines)
            {
                line["DISASSEMBLY_DREMARK"] = "checked " + line["SKU_ID"];
                // The disassembly save takes the edited line under detailDto rather than
                // assemblyDetailDto.
                Assert.Equal(id, (string)await InboundData.Post(host.Client, "DisassemblyService/SaveDetail", new { detailDto = line }));
            }
            Assert.Equal(new[] { ("C1", "LOT1", "checked C1"), ("C2", "LOT2", "checked C2") },
                InboundData.Rows("SELECT SKU_ID, LOT, DISASSEMBLY_DREMARK FROM disassembly_detail WHERE DISASSEMBLY_ID = @id ORDER BY LINE_ID", new { id })
                    .Select(r => ((string)r["SKU_ID"], (string)r["LOT"], (string)r["DISASSEMBLY_DREMARK"])));
        }

        [Fact]
        public async Task V4_the_two_loss_lines_of_a_scrap_report_keep_the_losses_the_user_saved_on_them()
        {
            var goods = InboundData.NewGoodsOfTwo();
            var assembly = InboundData.Key("AS");
            var line = InboundData.Key("PL");
            // A produced assembly order whose two consumables (5 of Sku, 4 of Sku2) were picked over their allocation: the report's loss lines.
            InboundData.Exec("INSERT INTO production_line (PRODUCTION_LINE_ID) VALUES (@l);" +
                             "INSERT INTO assembly_order (ASSEMBLY_ID, OWNER_ID, SKU_ID, ASSEMBLY_STATUS, ACTUAL_PRODUCT_DATE, PRODUCTION_LINE) VALUES (@a, @o, @s, 70, CURDATE(), @l);" +
                             "INSERT INTO assembly_bom_detail (ASSEMBLY_ID, LINE_ID, OWNER_ID, SKU_ID, IS_CONSUMABLES) VALUES (@a, 1, @o, @s, 'Y'), (@a, 2, @o, @s2, 'Y');" +
                             "INSERT INTO assembly_pick_detail (ASSEMBLY_PICK_ID, ASSEMBLY_ID, LINE_ID, OWNER_ID, SKU_ID, PICKED_QTY, TO_LOC, IS_CONSUMABLES_OVER_ALLOCATE) " +
                             "VALUES (CONCAT(@a, '-1'), @a, 1, @o, @s, 5, @d, 'Y'), (CONCAT(@a, '-2'), @a, 2, @o, @s2, 4, @d, 'Y')",
                new { l = line, a = assembly, o = goods.Owner, s = goods.Sku, s2 = goods.Sku2, d = goods.Dock });
            // The PRODUCE_SCRAP rule is set up before the save, and the save's answer is then used
            // as the report id for the loss lines.
            InboundData.NumberRule("PRODUCE_SCRAP", "PS");
            var id = (string)await InboundData.Post(host.Client, "ProduceScrapService/SaveProduceScrap", new { PRODUCE_PROCESS_DATE = DateTime.Today, PRODUCE_LINE_ID = line, PRODUCE_ORDER_ID = assembly });

            // The user opens each loss line, enters its loss (2 of Sku, 1 of Sku2) and saves it.
            foreach (var lineId in new[] { 1m, 2m })
            {
                // Line ids are sent as decimals, 1 and 2, which are the two loss lines the report
                // is expected to hold.
                var loss = (JObject)await InboundData.Post(host.Client, "ProduceScrapService/GetProduceScrapLossDetailEditDTO", new { PRODUCE_SCRAP_ID = id, LINE_ID = lineId });
                // The loss is chosen by the line's SKU rather than by its line id, so the test
                // does not depend on which line holds which SKU.
                loss["LOSS_QTY"] = (string)loss["SKU_ID"] == goods.Sku ? 2m : 1m;
                // An empty answer is treated as a successful save.
                Assert.Equal("", (string)await InboundData.Post(host.Client, "ProduceScrapService/SaveLossDetail", loss));
            }
            // Rows are ordered by SKU_ID. The remaining quantity is expected to be picked minus
            // loss, so 5 − 2 = 3 for Sku and 4 − 1 = 3 for Sku2, with LOC equal to the dock the
            // picks went to.
            Assert.Equal(new[] { (goods.Sku, goods.Dock, 5m, 2m, 3m), (goods.Sku2, goods.Dock, 4m, 1m, 3m) },
                InboundData.Rows("SELECT SKU_ID, LOC, PICKED_QTY, LOSS_QTY, REMAIN_QTY FROM produce_scrap_loss_detail WHERE PRODUCE_SCRAP_ID = @id ORDER BY SKU_ID", new { id })
                    .Select(r => ((string)r["SKU_ID"], (string)r["LOC"], StockData.Dec(r["PICKED_QTY"]), StockData.Dec(r["LOSS_QTY"]), StockData.Dec(r["REMAIN_QTY"]))));
        }
    }
}
