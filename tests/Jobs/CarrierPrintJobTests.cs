using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SCM.StandIns;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Carrier-interface job C1, the label half: a carrier interface that supports printing and prints itself
    /// (IS_SUPPORT_PRINT and IS_AUTO_PRINT Y) asks its platform for the label's print data after the e-waybill, through
    /// the review's GetWayBill as the other carrier tests; the client's print data is recorded on the carton's
    /// carrier_waybill (PRINT_TEMPLATE). CarrierData's order and carrier, the interface turned to the platform with its
    /// print request (CARRIER_INTERFACE_PRINT_REQ) drawn from the order and the number just given (@RESPONSE...@).
    /// </summary>
    [Collection("host")]
    public class CarrierPrintJobTests
    {
        /// <summary>Per platform: the stand-in path, the interface settings, the waybill request and the print request.</summary>
        private static readonly Dictionary<string, (string path, string setting, string request, string print)> Platforms = new()
        {
            ["DouYin"] = (DouYinStandIn.Path, "AppKey=K1,AppSecret=S1,AccessToken=T1,v=2",
                "{\"logistics_code\":\"zhongtong\",\"order_infos\":[{\"order_id\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"pack_id\":\"1\"," +
                "\"receiver_info\":{\"contact\":{\"mobile\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}},\"items\":[{\"item_name\":\"goods\",\"item_count\":\"1\"}]}]}",
                "{\"waybill_apply_reqs\":[{\"logistics_code\":\"zhongtong\",\"track_no\":\"@RESPONSE.waybill@\",\"order_id\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\"}]}"),
            ["DW"] = (DWStandIn.Path, "AppKey=K1,AppSecret=S1", "{\"order_no\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"type\":1}",
                "{\"app_key\":\"K1\",\"order_no\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"print_type\":1,\"version\":2}"),
            ["KOP"] = (KOPStandIn.Path, "AppId=A1,AppKey=K1", "{\"order_id\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"phone\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}",
                "{\"waybill_no\":\"@RESPONSE.waybill_no@\",\"order_id\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\"}"),
        };

        private readonly HostFixture host;

        public CarrierPrintJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// DouYin and DW store the platform's print data (DouYin: waybill_infos with the print_data and sign; DW: the
        /// express sheet); KOP's client (the base print proxy) sends the print and keeps no data of it.
        /// </summary>
        [Theory]
        [InlineData("DouYin")]
        [InlineData("DW")]
        [InlineData("KOP")]
        public async Task C1_a_carrier_that_prints_records_the_labels_print_data_with_the_waybill(string platform)
        {
            var data = await CarrierData.Create(host);
            await UsePlatform(data, platform);
            var carton = "CT" + data.Outbound.Run;

            var (ok, response) = await data.GetWayBill(carton);
            Assert.True(ok, response?.ToString());
            var wayBill = (string)response["WayBill"];
            Assert.False(string.IsNullOrEmpty(wayBill));

            var print = (string)await data.Outbound.Scalar("SELECT PRINT_TEMPLATE FROM carrier_waybill WHERE CARRIER_ID = @c AND CARTON_NO = @t AND WAYBILL_NO = @w",
                ("@c", data.Carrier), ("@t", carton), ("@w", wayBill));
            switch (platform)
            {
                case "DouYin":
                    var info = JObject.Parse(print)["waybill_infos"][0];
                    Assert.Equal(wayBill, (string)info["track_no"]);
                    Assert.Equal(data.Order, (string)info["order_id"]);
                    Assert.Equal(wayBill, (string)JObject.Parse((string)info["print_data"])["track_no"]);
                    Assert.False(string.IsNullOrEmpty((string)info["sign"]));
                    break;
                case "DW":
                    var sheet = JObject.Parse(print);
                    Assert.Equal(wayBill, (string)sheet["waybill_no"]);
                    Assert.Equal(data.Order, (string)sheet["mask_order_no"]);
                    Assert.Equal(2, (int)sheet["version"]);
                    break;
                default:
                    Assert.Null(print);
                    break;
            }
        }

        /// <summary>A print the platform refuses fails the job with its reason, and no waybill is recorded.</summary>
        [Theory]
        [InlineData("DouYin", "{\"waybill_apply_reqs\":[{\"logistics_code\":\"zhongtong\",\"track_no\":\"\"}]}", "track_no is required")]
        [InlineData("DW", "{\"app_key\":\"K1\",\"order_no\":\"X@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"print_type\":1,\"version\":2}", "no waybill was given for order_no X")]
        [InlineData("KOP", "{\"order_id\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\"}", "waybill_no is required")]
        public async Task C1_a_print_the_carrier_refuses_fails_the_waybill(string platform, string print, string reason)
        {
            var data = await CarrierData.Create(host);
            await UsePlatform(data, platform, print);

            var (ok, error) = await data.GetWayBill("CT" + data.Outbound.Run);
            Assert.False(ok);
            Assert.Contains(reason, (string)error["error"]);
            Assert.Null(await data.Outbound.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c", ("@c", data.Carrier)));
        }

        /// <summary>Turns CarrierData's carrier interface (and carrier) to the platform's client and stand-in, printing itself.</summary>
        private async Task UsePlatform(CarrierData data, string platform, string print = null)
        {
            var (path, setting, request, printRequest) = Platforms[platform];
            var url = new Uri(host.Client.BaseAddress, path).ToString();
            await data.Outbound.Exec(
                "UPDATE carrier_interface SET PLATFORM_INTERFACE_ID = @p, CARRIER_INTERFACE_URL = @u, CARRIER_INTERFACE_SETTING = @s, CARRIER_INTERFACE_REQUEST = @r, " +
                "CARRIER_INTERFACE_PRINT_REQ = @q, IS_SUPPORT_PRINT = 'Y', IS_AUTO_PRINT = 'Y' WHERE CARRIER_INTERFACE_ID = @i;" +
                "UPDATE carrier SET INTERFACE_URL = @u WHERE CARRIER_ID = @c",
                ("@p", platform), ("@u", url), ("@s", setting), ("@r", request), ("@q", print ?? printRequest), ("@i", data.CarrierInterface), ("@c", data.Carrier));
        }

        /// <summary>DW's express sheet is stored as the platform gave it: it gave no PDF address, so the label has none.</summary>
        [Fact]
        public async Task C1_the_dw_label_carries_no_pdf_address_but_the_platforms()
        {
            var data = await CarrierData.Create(host);
            await UsePlatform(data, "DW");
            var carton = "CT" + data.Outbound.Run;

            var (ok, response) = await data.GetWayBill(carton);
            Assert.True(ok, response?.ToString());
            var sheet = JObject.Parse((string)await data.Outbound.Scalar("SELECT PRINT_TEMPLATE FROM carrier_waybill WHERE CARRIER_ID = @c AND CARTON_NO = @t",
                ("@c", data.Carrier), ("@t", carton)));
            Assert.Equal(data.Order, (string)sheet["mask_order_no"]);
            Assert.Null((string)sheet["pdf_url"]);
        }
    }
}
