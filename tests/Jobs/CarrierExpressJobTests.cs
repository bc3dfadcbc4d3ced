/*
 * Asks the shipping-order review's waybill call for e-waybill numbers from the JD and SF family of
 * carrier platforms. Setup creates an order with a receiver phone and gives the owner a phone. It
 * inserts a carrier_interface row holding the platform, request template and settings, plus an
 * e-waybill carrier linked to it whose URL is the host itself at the given path. GetWayBill wraps
 * the review call. The tests check that the number returned is stored in carrier_waybill and on
 * shipping_order, and that a refused request stores nothing. A further test asks
 * ThreeCarrierInterfaceService/GetRoute for the route of two issued SF numbers and of one never
 * issued.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// E-waybills (JOBS.md C1) from the JD and SF express carriers' clients, through the review's waybill call as
    /// CarrierJobTests does for DANNIAO: the carrier interface's platform picks the client (a registered remote
    /// proxy, or ThreeCarrierInterfaceService's own switch), its URL is the host's JD or SF stand-in, and the number
    /// the stand-in draws from the order is recorded against the order and carton.
    /// </summary>
    [Collection("host")]
    public class CarrierExpressJobTests
    {
        private const string JsonOrder = "{\"orderId\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"receiverMobile\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}";

        private readonly HostFixture host;

        public CarrierExpressJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Each row gives the platform id, the host path the carrier URL points to, the request
        /// template and the settings string. For sfexpress the template is two XML requests,
        /// OrderService and OrderZDService, joined by a separator character.
        /// </summary>
        [Theory]
        [InlineData("JD", "/Carriers/JD/routerjson", JsonOrder, "AppKey=K1,AppSecret=S1,v=2.0")]
        [InlineData("JDKD", "/Carriers/JD/ecap/v1/orders/create", JsonOrder, "AppKey=K1,AppSecret=S1,v=2.0")]
        [InlineData("JDWL", "/Carriers/JD", JsonOrder, "AppKey=K1,AppSecret=S1,v=2.0")]
        [InlineData("JDWLNEW", "/Carriers/JD", JsonOrder, "AppKey=K1,AppSecret=S1,v=2.0")]
        [InlineData("JDYCCPXS", "/Carriers/JD", JsonOrder, "AppKey=K1,AppSecret=S1,v=2.0")]
        [InlineData("sfexpress", "/Carriers/SF/bsp-oisp/sfexpressService",
            "<Request service=\"OrderService\"><Head>P1</Head><Body><Order orderid=\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\" d_mobile=\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"/></Body></Request>" +
            "╣<Request service=\"OrderZDService\"><Head>P1</Head><Body><OrderZD orderid=\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\" parcel_quantity=\"1\"/></Body></Request>", "AppKey=K1")]
        [InlineData("SFQF", "/Carriers/SF/std/service",
            "{\"orderId\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"expressTypeId\":\"#expressTypeId\",\"contactInfoList\":[{\"mobile\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}]}",
            "AppKey=K1,AppSecret=S1,CustomerType={}")]
        [InlineData("SFKDGJ", "/Carriers/SF/kdgj/order", JsonOrder, "AppKey=K1,AppSecret=S1")]
        public async Task C1_the_express_carriers_waybill_number_is_recorded_on_the_order_and_its_carton(string platform, string path, string request, string setting)
        {
            var (data, order, carrier) = await Setup(platform, path, request, setting);
            // Deriving the carton from the run suffix keeps the carrier_waybill lookup below
            // unique to this run.
            var carton = "CT" + data.Run;

            var (ok, response) = await GetWayBill(data, order, carrier, carton);
            Assert.True(ok, response?.ToString());
            var wayBill = (string)response["WayBill"];
            // Every platform id starting with "JD" must yield a JD-prefixed number; all the others
            // here are SF platforms and yield SF.
            Assert.StartsWith(platform.StartsWith("JD") ? "JD" : "SF", wayBill);

            Assert.Equal(wayBill, await data.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c AND CARTON_NO = @t AND SHIPPING_ORDER_ID = @o",
                ("@c", carrier), ("@t", carton), ("@o", order)));
            // Checked with Contains rather than Equal, so the order's WAYBILL_NO passes whether it
            // holds this number alone or alongside others.
            Assert.Contains(wayBill, (string)await data.Scalar("SELECT WAYBILL_NO FROM shipping_order WHERE SHIPPING_ORDER_ID = @o", ("@o", order)));
        }

        [Fact]
        public async Task C1_a_carriers_refusal_reaches_the_caller_and_nothing_is_recorded()
        {
            // The template here is plain text rather than JSON, so the JD client rejects the order
            // before anything is stored.
            var (data, order, carrier) = await Setup("JDWL", "/Carriers/JD", "order @SHIPPING_ORDER.SHIPPING_ORDER_ID@", "AppKey=K1,AppSecret=S1,v=2.0");

            var (ok, error) = await GetWayBill(data, order, carrier, "CT" + data.Run);
            Assert.False(ok);
            Assert.Contains("the order is not a JSON object", (string)error["error"]);
            // Filtered by carrier alone: no waybill row of any carton may exist for the refused
            // request.
            Assert.Null(await data.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c", ("@c", carrier)));
        }

        [Fact]
        public async Task C3_the_route_of_each_of_two_sf_waybills_is_answered_and_an_unknown_number_is_refused()
        {
            // An SFQF template without the contactInfoList of the theory case; the phone is still
            // passed to GetRoute below.
            var (data, order, carrier) = await Setup("SFQF", "/Carriers/SF/std/service",
                "{\"orderId\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"expressTypeId\":\"#expressTypeId\"}", "AppKey=K1,AppSecret=S1,CustomerType={}");
            var second = "SP" + data.Run;
            // A second order of the same owner and SKU, so the same carrier issues two distinct
            // numbers.
            await data.Post("ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = second, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType, CUSTOMER_PHONE = "13800000000",
                ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 1m } }
            });
            foreach (var each in new[] { order, second })
            {
                // The carton is built from each order id, so the two waybill rows never collide.
                var (ok, response) = await GetWayBill(data, each, carrier, "CT" + each);
                Assert.True(ok, response?.ToString());
                var wayBill = (string)response["WayBill"];
                var route = (JArray)await data.Post("ThreeCarrierInterfaceService/GetRoute", new { trackingNumber = wayBill, carrierId = carrier, phone = "13800000000" });
                // Each issued number has exactly one route entry, and its content names that
                // number.
                Assert.Equal("waybill " + wayBill + " received", (string)Assert.Single(route)["Content"]);
            }
            // "SF0" plus the run suffix was never issued in this run, so GetRoute must fail and
            // name the number in its error.
            var (found, error) = await data.Try("ThreeCarrierInterfaceService/GetRoute", new { trackingNumber = "SF0" + data.Run, carrierId = carrier, phone = "13800000000" });
            Assert.False(found);
            Assert.Contains("no route for SF0" + data.Run, error.ToString());
        }

        /// <summary>
        /// An order with a receiver phone, of an owner with a phone (the SF client asks the sender's), and an
        /// e-waybill carrier whose interface (platform, request template, settings) sends to the host at path.
        /// </summary>
        private async Task<(OutboundData, string, string)> Setup(string platform, string path, string request, string setting)
        {
            var data = await OutboundData.Create(host);
            var order = "SO" + data.Run;
            var carrier = "C" + data.Run;
            Assert.Equal(order, (string)await data.Post("ShippingOrderService/CreateOrder", new
            {
                SHIPPING_ORDER_ID = order,
                OWNER_ID = data.Owner,
                ORDER_TYPE_SC = OutboundData.OrderType,
                CUSTOMER_PHONE = "13800000000",
                ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 1m } }
            }));
            // The carrier URL is absolute, resolved against the test client's base address, so
            // carrier calls go back to the host under test.
            var url = new Uri(host.Client.BaseAddress, path).ToString();
            // All three statements run in one call. The owner phone is set first, the interface
            // row is inserted before the carrier that references it through CARRIER_INTERFACE_ID,
            // and the carrier is marked as an e-waybill carrier that is not cross-platform.
            await data.Exec(
                "UPDATE owner SET OWNER_PHONE1 = '13900000000' WHERE OWNER_ID = @o;" +
                "INSERT INTO carrier_interface (CARRIER_INTERFACE_ID, PLATFORM_INTERFACE_ID, CARRIER_INTERFACE_URL, CARRIER_INTERFACE_SETTING, " +
                "CARRIER_INTERFACE_REQUEST, IS_AUTO_PRINT) VALUES (@i, @pf, @u, @s, @r, 'Y');" +
                "INSERT INTO carrier (CARRIER_ID, CARRIER_NAME, IS_ELECTRO_WAYBILL, IS_CROSS_PLATFORM, CARRIER_INTERFACE_ID, INTERFACE_URL, WH_ID) " +
                "VALUES (@c, @c, 'Y', 'N', @i, @u, 'T1.W1')",
                ("@o", data.Owner), ("@i", "CI" + data.Run), ("@pf", platform), ("@u", url), ("@s", setting), ("@r", request), ("@c", carrier));
            return (data, order, carrier);
        }

        /// <summary>The order's waybill for a carton, as the review asks it (ShippingOrderReviewAppService.GetWayBill).</summary>
        private static Task<(bool, JToken)> GetWayBill(OutboundData data, string order, string carrier, string carton)
        {
            // Try reports success with the response, or failure with an error token whose "error"
            // field the refusal tests read.
            return data.Try("ShippingOrderReviewAppService/GetWayBill", new
            {
                shippingOrderId = order,
                cartonNo = carton,
                wayBillInfo = new { CarrierId = carrier },
                weightInfo = new { Weight = 1.5m }
            });
        }
    }
}
