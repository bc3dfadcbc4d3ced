/*
 * Three tests post JSON to order, packing and consumables endpoints on the shared host, then check
 * the answers and, for the order delete, the rows left in the database. The order and packing
 * tests get their owner, SKUs, run suffix and Post helper from an OutboundData instance. The
 * consumables test uses the helpers imported statically from InboundData: it inserts the order
 * rows with SQL, then creates the uses over HTTP. Every assertion is filtered by that data's owner
 * or by ids built from it, so other tests' rows in the same database don't affect the counts.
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
    /// Jobs that read or clear a table or view that had no columns in the schema, over HTTP; each test
    /// reads the job's effect back from the warehouse database.
    /// </summary>
    [Collection("host")]
    public class ViewJobTests
    {
        /// <summary>
        /// xUnit gives every class in the "host" collection the same fixture instance, so these
        /// tests share one running host and its database.
        /// </summary>
        private readonly HostFixture host;

        public ViewJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task O1_two_new_orders_are_deleted_with_their_lines()
        {
            var data = await OutboundData.Create(host);
            // The array keeps creation order, and the DATA_ID check below compares against it in
            // that order.
            var orders = new[] { await data.CreateOrder(2, 3), await data.CreateOrder(4, 5) };

            // The cast throws if the batch delete answers with anything other than a JSON array;
            // it is expected to hold one result per posted id.
            var results = (JArray)await data.Post("ShippingAppService/BatchDeleteOrder", new { orderIds = orders });

            // Assert.Equal on sequences compares element by element, so the results must come back
            // in the same order as the posted ids.
            Assert.Equal(orders, results.Select(r => (string)r["DATA_ID"]));
            Assert.All(results, r => Assert.Equal("Y", (string)r["IS_OK"]));
            // Counting by owner instead of by id checks that no order of this owner is left;
            // COUNT(*) is a BIGINT in MySQL and MariaDB, hence the long literal.
            Assert.Equal(0L, await data.Scalar("SELECT COUNT(*) FROM shipping_order WHERE OWNER_ID = @o", ("@o", data.Owner)));
            Assert.Equal(0L, await data.Scalar("SELECT COUNT(*) FROM shipping_order_detail WHERE OWNER_ID = @o", ("@o", data.Owner)));
        }

        [Fact]
        public async Task O11_the_two_cartons_of_a_packing_list_are_listed()
        {
            var data = await OutboundData.Create(host);
            var orderId = await data.CreateOrder(2, 3);
            // "CN" sorts before "CO", so the cartons array is already in ascending CARTON_NO
            // order, matching the ASC sort requested in both searches.
            var packingId = "PL" + data.Run;
            var cartons = new[] { "CN" + data.Run, "CO" + data.Run };
            // Each carton holds one packed line: 2 of data.Sku in the first carton and 3 of
            // data.Sku2 in the second.
            await data.Post("ShippingPackingService/AddPacking", new
            {
                SHIPPING_PACKING_ID = packingId,
                SHIPPING_ORDER_ID = orderId,
                packingdetail = new[]
                {
                    new { CARTON_NO = cartons[0], packingdetaillist = new[] { new { SHIPPING_PACKING_ID = packingId, SHIPPING_ORDER_ID = orderId, CARTON_NO = cartons[0], SKU_ID = data.Sku, PACKING_QTY = 2m } } },
                    new { CARTON_NO = cartons[1], packingdetaillist = new[] { new { SHIPPING_PACKING_ID = packingId, SHIPPING_ORDER_ID = orderId, CARTON_NO = cartons[1], SKU_ID = data.Sku2, PACKING_QTY = 3m } } }
                }
            });

            // A first page of 10 holds both carton rows, so nothing is cut off by paging.
            var listed = ((JArray)await data.Post("ShippingPackingService/SearchPackingDetailList", new
            {
                QueryModel = new { Items = new[] { new { Field = "SHIPPING_PACKING_ID", Method = "Equal", Value = packingId } } },
                PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = "CARTON_NO", SortDirection = "ASC" }
            })).ToList();

            Assert.Equal(cartons, listed.Select(r => (string)r["CARTON_NO"]));
            Assert.All(listed, r => Assert.Equal(packingId, (string)r["SHIPPING_PACKING_ID"]));
            // The same filter against the SKU-level list answers one row per packed line, not per
            // carton.
            var lines = ((JArray)await data.Post("ShippingPackingService/SearchPackingDetailSkuList", new
            {
                QueryModel = new { Items = new[] { new { Field = "SHIPPING_PACKING_ID", Method = "Equal", Value = packingId } } },
                PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = "CARTON_NO", SortDirection = "ASC" }
            })).ToList();
            // Each row must match as a whole tuple in order, for example (CN + run, data.Sku, 2)
            // first, so a quantity swapped between cartons fails.
            Assert.Equal(new[] { (cartons[0], data.Sku, 2m), (cartons[1], data.Sku2, 3m) }, lines.Select(r => ((string)r["CARTON_NO"], (string)r["SKU_ID"], (decimal)r["PACKING_QTY"])));
        }

        [Fact]
        public async Task N12_two_consumables_uses_are_listed_with_their_orders_and_quantities()
        {
            var goods = NewGoodsOfTwo();
            // Each use gets its own order key, so the two uses are listed under different orders.
            var uses = new[] { (order: Key("SO"), sku: goods.Sku, qty: 2m), (order: Key("SO"), sku: goods.Sku2, qty: 3m) };
            foreach (var use in uses)
            {
                // The order row a use refers to is written straight into shipping_order before
                // that use is created.
                Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, OWNER_ID, SKU_OWNER_ID, ORDER_STATUS_SC, ORDER_TYPE_SC, WH_ID) VALUES (@so, @o, @o, 60, 'SO', @wh)", new { so = use.order, o = goods.Owner, wh = Warehouse });
                await Post(host.Client, "ConsumablesHistoryService/Create", new { ORDER_ID = use.order, OWNER_ID = goods.Owner, CONSUMABLES_ID = use.sku, CONSUMABLES_NAME = use.sku, USE_QTY = use.qty, CONSUMP_CONFIRM = "N", BUSINESS_TYPE = "10" });
            }

            // No page info is sent, and the rows are sorted here by CONSUMABLES_ID; the
            // comparisons below assume goods.Sku sorts before goods.Sku2.
            var listed = ((JArray)await Post(host.Client, "ConsumablesHistoryService/QuerySearchV", new { search = new { Items = new[] { new { Field = "OWNER_ID", Method = "Equal", Value = goods.Owner } } } }))
                .OrderBy(r => (string)r["CONSUMABLES_ID"]).ToList();

            Assert.Equal(uses.Select(u => u.order), listed.Select(r => (string)r["ORDER_ID"]));
            // CONSUMABLES_NAME was posted equal to the SKU, so the name is checked against the
            // SKU.
            Assert.Equal(uses.Select(u => u.sku), listed.Select(r => (string)r["CONSUMABLES_NAME"]));
            Assert.Equal(new[] { 2m, 3m }, listed.Select(r => (decimal)r["USE_QTY"]));
        }
    }
}
