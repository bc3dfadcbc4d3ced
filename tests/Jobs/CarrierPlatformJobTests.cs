/*
 * Checks, for each platform key in Platforms, that pointing the carrier interface at that
 * platform's path on the test host yields a waybill number, and that the number is stored both on
 * the carrier_waybill row for the order and carton and on the shipping order itself. A second
 * theory checks that a request the platform refuses returns the platform's reason and stores no
 * waybill. Every test runs in the same order: CarrierData.Create builds fresh rows, UsePlatform
 * rewrites the interface and carrier rows, and only then is GetWayBill called. The Platforms
 * dictionary is the one table that both theories and UsePlatform read: path and settings choose
 * the endpoint, the template is the stored request, and the prefix is what the returned number
 * must start with.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SCM.StandIns;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Carrier-interface job C1 for the e-commerce platforms' logistics APIs: an e-waybill from each platform's client
    /// (chosen by the carrier interface's PLATFORM_INTERFACE_ID) through the review's GetWayBill, answered by the
    /// platform's stand-in at the host, recorded against the order and carton. CarrierData's order and carrier, with
    /// the carrier interface turned to the platform (its address, settings and request template).
    /// </summary>
    [Collection("host")]
    public class CarrierPlatformJobTests
    {
        /// <summary>Per platform: the stand-in path, the interface settings, the request template and the number's prefix.</summary>
        private static readonly Dictionary<string, (string path, string setting, string request, string prefix)> Platforms = new()
        {
            ["CAINIAO"] = (CaiNiaoStandIn.RouterPath, "AppKey=K1,CustomerName=S1,CustomerPwd=P1",
                "{\"cp_code\":\"YTO\",\"trade_order_info_dtos\":[{\"object_id\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\"," +
                "\"order_info\":{\"order_channels_type\":\"OTHERS\",\"trade_order_list\":[\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\"]}," +
                "\"package_info\":{\"id\":\"1\",\"items\":[{\"count\":1,\"name\":\"goods\"}]},\"recipient\":{\"phone\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"},\"user_id\":1}]}", "CN"),
            ["CAINIAO_TP"] = (CaiNiaoStandIn.RouterPath, "AppKey=K1,AppSecret=S1,CustomerName=C1",
                "{\"deliveryOrder\":{\"deliveryOrderCode\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"receiverInfo\":{\"mobile\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}}}", "CP"),
            ["CAINIAO_EXPRESS"] = (CaiNiaoStandIn.LinkPath, "AppSecret=S1,CustomerName=C1",
                "{\"orderCode\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"receiverPhone\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}", "CL"),
            ["DouYin"] = (DouYinStandIn.Path, "AppKey=K1,AppSecret=S1,AccessToken=T1,v=2",
                "{\"logistics_code\":\"zhongtong\",\"order_infos\":[{\"order_id\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"pack_id\":\"1\"," +
                "\"receiver_info\":{\"contact\":{\"mobile\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}},\"items\":[{\"item_name\":\"goods\",\"item_count\":\"1\"}]}]}", "DY"),
            ["DW"] = (DWStandIn.Path, "AppKey=K1,AppSecret=S1", "{\"order_no\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"type\":1}", "DW"),
            ["KOP"] = (KOPStandIn.Path, "AppId=A1,AppKey=K1", "{\"order_id\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"phone\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}", "KP"),
            ["WX_VIDEO"] = (WxVideoStandIn.OrderPath, "AppId=A1,AppSecret=S1",
                "{\"delivery_id\":\"@PARAM.CARRIER_ID@\",\"ewaybill_acct_id\":\"@AccountParameter.sender_name@\",\"shop_id\":\"@AccountParameter.shop_id@\"," +
                "\"template_id\":\"@AccountParameter.templates_id@\",\"order_id\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"receiver\":{\"mobile\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}}", "WX"),
            ["vipshop"] = (VipShopStandIn.Path, "EBUSINESSID=SPSP,AppKey=K1,AppSecret=S1,AppToken=T1",
                "{\"vendor_id\":1,\"order_sn\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"carrier_code\":\"ZTO\"}", "VS"),
        };

        /// <summary>
        /// Fixture shared by the whole "host" collection; its Client.BaseAddress is the base that
        /// UsePlatform resolves every platform path against.
        /// </summary>
        private readonly HostFixture host;

        /// <summary>
        /// xUnit hands in the single collection-wide fixture, so all tests here talk to the same
        /// running host.
        /// </summary>
        public CarrierPlatformJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// One case per key of Platforms. A dictionary entry with no InlineData here is never
        /// exercised, and an InlineData with no dictionary entry throws KeyNotFoundException inside
        /// UsePlatform.
        /// </summary>
        [Theory]
        [InlineData("CAINIAO")]
        [InlineData("CAINIAO_TP")]
        [InlineData("CAINIAO_EXPRESS")]
        [InlineData("DouYin")]
        [InlineData("DW")]
        [InlineData("KOP")]
        [InlineData("WX_VIDEO")]
        [InlineData("vipshop")]
        public async Task C1_the_platforms_waybill_number_is_recorded_on_the_order_and_its_carton(string platform)
        {
            var data = await CarrierData.Create(host);
            // Must run before GetWayBill: until it does, the interface and carrier are not aimed
            // at the platform's path and carry none of its settings or request template.
            await UsePlatform(data, platform);
            // The carton number is built from the run, e.g. a Run of 42 gives "CT42"; the
            // carrier_waybill query below filters on this same value.
            var carton = "CT" + data.Outbound.Run;

            var (ok, response) = await data.GetWayBill(carton);
            // On failure the response is printed as the assertion message, so a failing case shows
            // what the platform answered.
            Assert.True(ok, response?.ToString());
            // Casting a missing property yields null, and the Matches check below then fails on
            // it.
            var wayBill = (string)response["WayBill"];
            // The pattern is anchored at both ends: the platform's two-letter prefix and then
            // exactly twelve digits. For DW, "DW" followed by 12 digits passes, while "DW12345" or
            // a number with trailing text fails.
            Assert.Matches("^" + Platforms[platform].prefix + "[0-9]{12}$", wayBill);

            // The row is matched on carrier, carton and order together, so a number recorded under
            // another carton or carrier does not satisfy this check.
            Assert.Equal(wayBill, await data.Outbound.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c AND CARTON_NO = @t AND SHIPPING_ORDER_ID = @o",
                ("@c", data.Carrier), ("@t", carton), ("@o", data.Order)));
            // The same number must also be written onto the shipping order header, not only onto
            // the carton's waybill row.
            Assert.Equal(wayBill, await data.Outbound.Scalar("SELECT WAYBILL_NO FROM shipping_order WHERE SHIPPING_ORDER_ID = @o", ("@o", data.Order)));
        }

        /// <summary>A request the platform refuses: its reason reaches the caller and no waybill is recorded.</summary>
        [Theory]
        [InlineData("CAINIAO", "{\"cp_code\":\"YTO\",\"trade_order_info_dtos\":[]}", "trade_order_info_dtos is required")]
        [InlineData("DouYin", "{\"order_infos\":[{\"order_id\":\"\",\"pack_id\":\"1\",\"items\":[]}]}", "order_id is required")]
        [InlineData("DW", "{\"type\":1}", "order_no is required")]
        [InlineData("vipshop", "{\"vendor_id\":1,\"carrier_code\":\"ZTO\"}", "getTransportNos: the request is not well formed")]
        public async Task C1_a_request_the_platform_refuses_records_no_waybill(string platform, string request, string reason)
        {
            var data = await CarrierData.Create(host);
            // The request passed here replaces the platform's template, so the stored request
            // lacks the field the platform insists on.
            await UsePlatform(data, platform, request);

            // Same carton form as the success theory. The refusal comes back as ok false with an
            // error object, not as an exception.
            var (ok, error) = await data.GetWayBill("CT" + data.Outbound.Run);
            Assert.False(ok);
            // Contains rather than Equal, because the caller's error text may wrap the platform's
            // reason with more words around it.
            Assert.Contains(reason, (string)error["error"]);
            // Filtered by carrier alone, so a waybill row for this carrier under any carton or
            // order counts as recorded and fails the test.
            Assert.Null(await data.Outbound.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c", ("@c", data.Carrier)));
        }

        /// <summary>Turns CarrierData's carrier interface (and carrier) to the platform's client and stand-in.</summary>
        private async Task UsePlatform(CarrierData data, string platform, string request = null)
        {
            // The prefix is discarded here; only the number check in the success theory uses it.
            var (path, setting, template, _) = Platforms[platform];
            // Uri(Uri, string) resolution: a path starting with "/" replaces the base's path,
            // while a relative one is appended after the base's last "/".
            var url = new Uri(host.Client.BaseAddress, path).ToString();
            // Both updates run in one Exec. The interface gets the platform key, URL, settings and
            // request; the carrier gets the same URL. request ?? template falls back to the
            // platform's own template when no override is given, so the success theory sends the
            // template and the refusal theory sends its malformed request.
            await data.Outbound.Exec(
                "UPDATE carrier_interface SET PLATFORM_INTERFACE_ID = @p, CARRIER_INTERFACE_URL = @u, CARRIER_INTERFACE_SETTING = @s, CARRIER_INTERFACE_REQUEST = @r WHERE CARRIER_INTERFACE_ID = @i;" +
                "UPDATE carrier SET INTERFACE_URL = @u WHERE CARRIER_ID = @c",
                ("@p", platform), ("@u", url), ("@s", setting), ("@r", request ?? template), ("@i", data.CarrierInterface), ("@c", data.Carrier));
        }
    }
}
