using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Shared setup of the carrier job tests: an order of an owner of its own (OutboundData) with a receiver phone,
    /// and a DANNIAO e-waybill carrier whose INTERFACE_URL is the host's DANNIAO stand-in, with its carrier
    /// interface (request template, AppKey) - carrier and carrier_interface by parameterized SQL, keyed per run.
    /// </summary>
    public class CarrierData
    {
        public OutboundData Outbound { get; private set; }

        public string Order { get; private set; }

        public string Carrier => "C" + Outbound.Run;

        public string CarrierInterface => "CI" + Outbound.Run;

        /// <summary>
        /// The order and carrier; with a print report the interface does not print itself (IS_AUTO_PRINT N) and
        /// names that report (PRINT_REPORT_ID).
        /// </summary>
        public static async Task<CarrierData> Create(HostFixture host, string isElectroWaybill = "Y", string printReportId = null)
        {
            var data = new CarrierData { Outbound = await OutboundData.Create(host) };
            data.Order = "SO" + data.Outbound.Run;
            Assert.Equal(data.Order, (string)await data.Outbound.Post("ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = data.Order,
                OWNER_ID = data.Outbound.Owner,
                ORDER_TYPE_SC = OutboundData.OrderType,
                CUSTOMER_PHONE = "13800000000",
                ShippingOrderDetailList = new[] { new { SKU_ID = data.Outbound.Sku, ORDER_QTY = 1m } }
            }));
            var url = new Uri(host.Client.BaseAddress, SCM.StandIns.DanNiaoStandIn.Path).ToString();
            await data.Outbound.Exec(
                "INSERT INTO carrier_interface (CARRIER_INTERFACE_ID, PLATFORM_INTERFACE_ID, CARRIER_INTERFACE_URL, CARRIER_INTERFACE_SETTING, " +
                "CARRIER_INTERFACE_REQUEST, IS_AUTO_PRINT, PRINT_REPORT_ID) VALUES (@i, 'danniao', @u, 'AppKey=K1,CustomerName=P1', @r, @a, @p);" +
                "INSERT INTO carrier (CARRIER_ID, CARRIER_NAME, IS_ELECTRO_WAYBILL, IS_CROSS_PLATFORM, CARRIER_INTERFACE_ID, INTERFACE_URL, WH_ID) " +
                "VALUES (@c, @c, @e, 'N', @i, @u, 'T1.W1')",
                ("@i", data.CarrierInterface), ("@u", url), ("@c", data.Carrier), ("@e", isElectroWaybill),
                ("@a", printReportId == null ? "Y" : "N"), ("@p", printReportId),
                ("@r", "{\"order\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"phone\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}"));
            return data;
        }

        /// <summary>The order's waybill for a carton, as the review asks it (ShippingOrderReviewAppService.GetWayBill).</summary>
        public Task<(bool, JToken)> GetWayBill(string cartonNo)
        {
            return Outbound.Try("ShippingOrderReviewAppService/GetWayBill", new
            {
                shippingOrderId = Order,
                cartonNo,
                wayBillInfo = new { CarrierId = Carrier },
                weightInfo = new { Weight = 1.5m }
            });
        }
    }
}
