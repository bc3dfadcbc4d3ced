/*
 * Creates one receipt of two lines through the receipt app service and then searches its lines
 * back through the view-based search. It checks that each line's SKU, expected quantity, unit and
 * first user field come back exactly as they were sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Jobs whose input or answer passes through a DTO that the code maps a row onto: each test reads
    /// back the values it gave, which the DTO dropped while it lacked the row's columns.
    /// </summary>
    [Collection("host")]
    public class MappedDtoJobTests
    {
        /// <summary>
        /// The fixture shared by the "host" collection; every call in this class goes through its
        /// Client.
        /// </summary>
        private readonly HostFixture host;

        public MappedDtoJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task I1_the_receipt_lines_searched_from_their_view_answer_the_unit_and_udf_they_were_given()
        {
            var goods = NewGoodsOfTwo();
            // CreateReceiptAsPossible answers one result per edit DTO, so Assert.Single both
            // unwraps the result and fails if the receipt was split or dropped.
            var created = Assert.Single((JArray)await Post(host.Client, "ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[]
                {
                    new
                    {
                        OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual",
                        ReceiptDetailList = new[]
                        {
                            new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA", RD_UDF1 = "first" },
                            new { SKU_ID = goods.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA", RD_UDF1 = "second" }
                        }
                    }
                }
            }));
            // A "Y" in IS_OK marks success, and ERROR_MSG becomes the failure text, so a refusal
            // shows the service's own reason.
            Assert.True((string)created["IS_OK"] == "Y", (string)created["ERROR_MSG"]);

            // The search is filtered on the new receipt's id, which the create answered in
            // DATA_ID.
            var lines = (JArray)await Post(host.Client, "ReceiptService/SearchVReceiptDetails", new
            {
                search = new { Items = new[] { new { Field = "RECEIPT_ID", Method = "Equal", Value = (string)created["DATA_ID"] } } }
            });

            // The test sorts the lines by LINE_ID itself rather than trusting the search's order.
            // The lines then pair Sku with 4 EA "first" and Sku2 with 3 EA "second", in the order
            // they were sent.
            Assert.Equal(new[] { (goods.Sku, 4m, "EA", "first"), (goods.Sku2, 3m, "EA", "second") },
                lines.OrderBy(l => (decimal)l["LINE_ID"]).Select(l => ((string)l["SKU_ID"], (decimal)l["EXPECTED_QTY"], (string)l["UOM_ID"], (string)l["RD_UDF1"])));
        }
    }
}
