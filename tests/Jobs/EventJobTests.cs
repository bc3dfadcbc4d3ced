/*
 * Drives two domain-event effects end to end through the shared host's web API: a SKU rename saved
 * through SkuService, and the confirmation of a stock adjustment through InvInfoService. Neither
 * test calls a subscriber directly. Each acts only over HTTP and then reads the subscriber's
 * written row straight from the database, so an assertion passes only once the save and the work
 * that follows it have both landed.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Domain-event jobs (JOBS.md X5) over HTTP: a save hands its entities to the unit of work (Notify), and the
    /// subscribers that take them write their effect when it commits.
    /// </summary>
    [Collection("host")]
    public class EventJobTests
    {
        private readonly HostFixture host;

        public EventJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task X5_a_changed_sku_field_is_logged_by_the_field_subscriber()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var sku = await Sku(client, owner);
            // The edit DTO is fetched first so the save sends every current field back and only
            // SKU_NAME differs; SaveSku answers an array of errors, and an empty one means the
            // save went through.
            var edit = (JObject)await client.Post("SkuService/GetSkuEditDtoById", new { OWNER_ID = owner, SKU_ID = sku });
            edit["SKU_NAME"] = "renamed " + sku;
            var errors = (JArray)await client.Post("SkuService/SaveSku", new[] { edit });
            Assert.True(errors.Count == 0, errors.ToString());

            // The field subscriber's row is keyed by owner and SKU joined with "|^|";
            // Assert.Single also requires exactly one SKU row for that key.
            var log = Assert.Single(await Rows("SELECT OPERATION_LOG FROM inventory_operation WHERE INVENTORY_ID = @id AND OPERATION_TYPE = 'SKU'",
                ("@id", owner + "|^|" + sku)));
            Assert.Contains("renamed " + sku, log);
        }

        [Fact]
        public async Task X5_a_confirmed_adjustment_is_passed_on_as_oms_transaction_data()
        {
            var (goods, lot, lpn) = StockData.NewStockLine(10);
            var adjId = StockData.NewAdjustment(goods, lot, lpn, 10, -3);

            var confirmed = (JArray)await InboundData.Post(host.Client, "SCM.WMS7.Service.InvInfoService/ConfirmInvAdjDetail", new { adjId, lineIds = "1" });

            Assert.True((string)confirmed[0]["IS_OK"] == "Y", (string)confirmed[0]["ERROR_MSG"]);
            // The adjustment takes a line of 10 by -3, so the OMS row must carry the signed change
            // -3, not the resulting 7.
            Assert.Equal(-3m, Convert.ToDecimal(await Scalar("SELECT TRANS_QTY FROM oms_trans_data WHERE ORDER_ID = @adjId AND TRANS_TYPE = 'AJ' AND LOT = @lot",
                ("@adjId", adjId), ("@lot", lot))));
        }
    }
}
