using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Outbound jobs (JOBS.md O1-O17) over HTTP, on an owner, SKU and order flow of their own (OutboundData).
    /// </summary>
    [Collection("host")]
    public class OutboundJobTests
    {
        private readonly HostFixture host;

        public OutboundJobTests(HostFixture host)
        {
            this.host = host;
        }

        private static object Search(string field, string value)
        {
            return new
            {
                QueryModel = new { Items = new[] { new { Field = field, Method = "Equal", Value = value } } },
                PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = field, SortDirection = "ASC" }
            };
        }

        [Fact]
        public async Task O1_a_created_order_is_found_new_with_its_lines_of_one_sku_merged()
        {
            var data = await OutboundData.Create(host);
            var orderId = "SO" + data.Run;
            Assert.Equal(orderId, (string)await data.Post("ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = orderId,
                OWNER_ID = data.Owner,
                ORDER_TYPE_SC = OutboundData.OrderType,
                ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 2m }, new { SKU_ID = data.Sku, ORDER_QTY = 3m } }
            }));

            var found = (JArray)await data.Post("ShippingOrderService/GetShippingOrderByQuery", Search("SHIPPING_ORDER_ID", orderId));
            var order = Assert.Single(found);
            Assert.Equal(data.Owner, (string)order["OWNER_ID"]);
            Assert.Equal(10, (int)order["ORDER_STATUS_SC"]);
            Assert.Equal(1L, await data.Scalar("SELECT COUNT(*) FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
            Assert.Equal(5m, await data.Scalar("SELECT ORDER_QTY FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));

            // An order type the owner has no outbound flow for is refused.
            var (ok, error) = await data.Try("ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = orderId + "X", OWNER_ID = data.Owner, ORDER_TYPE_SC = "XX", ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 1m } } });
            Assert.False(ok);
            Assert.Contains("OutboundInfoService_000012", (string)error["error"]);
        }

        [Fact]
        public async Task O2_a_closed_order_is_reopened_and_only_a_closed_order_can_be()
        {
            var data = await OutboundData.Create(host);
            var orderId = await data.CreateOrder(2);

            var (ok, error) = await data.Try("ShippingService/RevokerClosed", new { shippingOrderId = orderId });
            Assert.False(ok);
            Assert.Contains("Outbound_000402", (string)error["error"]);

            await data.Post("ShippingService/CancelToClosed", new { shippingOrderId = orderId });
            Assert.Equal(150, await Status(data, orderId));
            Assert.Equal(150, Convert.ToInt32(await data.Scalar("SELECT ORDER_STATUS_SC FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId))));

            await data.Post("ShippingService/RevokerClosed", new { shippingOrderId = orderId });
            Assert.Equal(10, await Status(data, orderId));
            Assert.Equal(10, Convert.ToInt32(await data.Scalar("SELECT ORDER_STATUS_SC FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId))));
        }

        [Fact]
        public async Task O3_an_order_without_available_stock_is_not_allocated_and_stays_new()
        {
            var data = await OutboundData.Create(host);
            var orderId = await data.CreateOrder(2);

            var refused = Assert.Single((JArray)await data.Post("AllocationAppService/AutoAllocateAsPossible", new { shippingOrderId = orderId }));
            Assert.Equal("N", (string)refused["IS_OK"]);
            Assert.Equal("Processor_OrderProcessor_000001", (string)refused["ERROR_MSG"]);
            Assert.Equal(10, await Status(data, orderId));
            Assert.Equal(0L, await data.Scalar("SELECT COUNT(*) FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
        }

        [Fact]
        public async Task O11_a_packing_list_is_saved_with_its_cartons_and_their_lines()
        {
            var data = await OutboundData.Create(host);
            var orderId = await data.CreateOrder(5);
            var packingId = "PL" + data.Run;
            var carton = "CN" + data.Run;
            Assert.Equal(packingId, (string)await data.Post("ShippingPackingService/AddPacking", new
            {
                SHIPPING_PACKING_ID = packingId,
                SHIPPING_ORDER_ID = orderId,
                packingdetail = new[]
                {
                    new { CARTON_NO = carton, packingdetaillist = new[] { new { SHIPPING_ORDER_ID = orderId, CARTON_NO = carton, SKU_ID = data.Sku, PACKING_QTY = 2m }, new { SHIPPING_ORDER_ID = orderId, CARTON_NO = carton, SKU_ID = data.Sku, PACKING_QTY = 3m } } }
                }
            }));

            Assert.Equal(15, Convert.ToInt32(await data.Scalar("SELECT PACKING_STATUS_SC FROM shipping_packing WHERE SHIPPING_PACKING_ID = @p", ("@p", packingId))));
            Assert.Equal(1, Convert.ToInt32(await data.Scalar("SELECT TOTAL_CARTON_COUNT FROM shipping_packing WHERE SHIPPING_PACKING_ID = @p", ("@p", packingId))));
            Assert.Equal(5m, await data.Scalar("SELECT CARTON_QTY FROM shipping_packing_detail WHERE SHIPPING_PACKING_ID = @p AND CARTON_NO = @c", ("@p", packingId), ("@c", carton)));
            Assert.Equal(5m, await data.Scalar("SELECT SUM(PACKING_QTY) FROM shipping_packing_detail_list WHERE CARTON_NO = @c", ("@c", carton)));
        }

        [Fact]
        public async Task O12_a_shipping_container_is_created_under_its_own_id_once()
        {
            var data = await OutboundData.Create(host);
            var container = "SC" + data.Run;
            var dto = new { SHIPPING_CONTAINER_ID = container, CUSTOMER_ID = data.Owner, CONTAINER_CREATION_MODE = "Manual" };
            Assert.Equal(container, (string)await data.Post("ShippingContainerService/Create", new { dto, isAppointId = true }));
            Assert.Equal(data.Owner, await data.Scalar("SELECT CUSTOMER_ID FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @c", ("@c", container)));

            var (ok, error) = await data.Try("ShippingContainerService/Create", new { dto, isAppointId = true });
            Assert.False(ok);
            Assert.Contains("Outbound_000312", (string)error["error"]);
            Assert.Equal(1L, await data.Scalar("SELECT COUNT(*) FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @c", ("@c", container)));
        }

        [Fact]
        public async Task O13_a_seal_is_saved_on_its_load_and_a_broken_seal_leaves_the_load()
        {
            var data = await OutboundData.Create(host);
            var seal = "SL" + data.Run;
            var load = "LD" + data.Run;
            Assert.True((bool)await data.Post("SealService/SaveSeal", new { SEAL_ID = seal, STATUS = 20, LOAD_ID = load }));
            await data.Exec("INSERT INTO load_seal (LOAD_ID, SEAL_ID) VALUES (@l, @s)", ("@l", load), ("@s", seal));
            Assert.Equal(load, (string)(await data.Post("SealService/GetSealEditDTOById", new { SealId = seal }))["LOAD_ID"]);

            await data.Post("SealService/BatchUpdate", new { SealDtos = new[] { new { SEAL_ID = seal, STATUS = 30, LOAD_ID = load } } });
            var saved = await data.Post("SealService/GetSealEditDTOById", new { SealId = seal });
            Assert.Equal(30, (int)saved["STATUS"]);
            Assert.Equal("", (string)saved["LOAD_ID"]);
            Assert.Equal(0L, await data.Scalar("SELECT COUNT(*) FROM load_seal WHERE SEAL_ID = @s", ("@s", seal)));
        }

        private static async Task<int> Status(OutboundData data, string orderId)
        {
            return Convert.ToInt32(await data.Scalar("SELECT ORDER_STATUS_SC FROM shipping_order WHERE SHIPPING_ORDER_ID = @id", ("@id", orderId)));
        }
    }
}