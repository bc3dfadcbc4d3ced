using System;
using System.Threading.Tasks;
using SCM.StandIns;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Carrier-interface job C1 over HTTP for the express carriers other than DANNIAO: an e-waybill from each carrier's
    /// stand-in (its carrier interface's PLATFORM_INTERFACE_ID picks the client: a registered remote proxy, or a case
    /// of ThreeCarrierInterfaceService.GetWayBill), asked as the review asks it and recorded against the order and carton.
    /// Setup as CarrierData's, with each carrier's interface columns (URL at its stand-in, setting, request template).
    /// </summary>
    [Collection("host")]
    public class CarrierParcelJobTests
    {
        private const string Order = "{\"order\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"phone\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}";

        private readonly HostFixture host;

        public CarrierParcelJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Theory]
        [InlineData("yunda", "YD")]
        [InlineData("BestKD", "BK")]
        [InlineData("BestKY", "BY")]
        [InlineData("KYSY", "KY")]
        [InlineData("YT", "YT")]
        [InlineData("STO", "ST")]
        [InlineData("ZTO", "ZT")]
        [InlineData("kuaidiniao", "KN")]
        public async Task C1_each_carriers_waybill_number_is_recorded_on_the_order_and_its_carton(string platform, string prefix)
        {
            var data = await Create(platform);
            var carton = "CT" + data.Outbound.Run;

            var (ok, response) = await data.GetWayBill(carton);
            Assert.True(ok, response?.ToString());
            var wayBill = (string)response["WayBill"];
            Assert.StartsWith(prefix, wayBill);

            Assert.Equal(wayBill, await data.Outbound.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c AND CARTON_NO = @t AND SHIPPING_ORDER_ID = @o",
                ("@c", data.Carrier), ("@t", carton), ("@o", data.Order)));
            Assert.Contains(wayBill, (string)await data.Outbound.Scalar("SELECT WAYBILL_NO FROM shipping_order WHERE SHIPPING_ORDER_ID = @o", ("@o", data.Order)));
        }

        [Fact]
        public async Task C1_a_proxy_carriers_label_printed_through_a_report_carries_its_report_id_and_the_bare_number_is_recorded()
        {
            // The configurable interface (ThreeCarrierInterfaceAPIProxy) that supports printing but does not print itself
            // hands the report to print the label with beside the number.
            var data = await Create("BestKD");
            await data.Outbound.Exec("UPDATE carrier_interface SET IS_SUPPORT_PRINT = 'Y', IS_AUTO_PRINT = 'N', PRINT_REPORT_ID = 'RPT1' WHERE CARRIER_INTERFACE_ID = @i",
                ("@i", data.CarrierInterface));
            var carton = "CT" + data.Outbound.Run;

            var (ok, response) = await data.GetWayBill(carton);
            Assert.True(ok, response?.ToString());
            var wayBill = (string)response["WayBill"];
            Assert.StartsWith("BK", wayBill);
            Assert.Equal(wayBill + ",RPT1", (string)response["WayBillResult"]["v"]);
            Assert.Equal(wayBill, await data.Outbound.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c AND CARTON_NO = @t",
                ("@c", data.Carrier), ("@t", carton)));
        }

        [Theory]
        [InlineData("yunda")]
        [InlineData("ZTO")]
        public async Task C1_a_carriers_refusal_reaches_the_caller_and_no_number_is_recorded(string platform)
        {
            // A request template that gives no JSON: the carrier refuses the order it is sent.
            var data = await Create(platform, "order @SHIPPING_ORDER.SHIPPING_ORDER_ID@");

            var (ok, error) = await data.GetWayBill("CT" + data.Outbound.Run);
            Assert.False(ok);
            Assert.Contains("is not a JSON object", (string)error["error"]);
            Assert.Null(await data.Outbound.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c", ("@c", data.Carrier)));
        }

        /// <summary>
        /// CarrierData's order (with a receiver phone, a sender phone on its owner and a carton the STO client writes its
        /// codes on) and a carrier whose interface is the platform's, at its stand-in; the request template may be given.
        /// </summary>
        private async Task<CarrierData> Create(string platform, string template = null)
        {
            var data = await CarrierData.Create(host);
            string Url(string path) => new Uri(host.Client.BaseAddress, path).ToString();
            var (path, setting, request) = platform switch
            {
                "yunda" => (YunDaStandIn.Path, "AppKey=K1,AppSecret=S1,PartnerId=P1,Secret=X1", Order),
                "BestKD" or "BestKY" => (BestStandIn.Path, "PartnerID=P1,PartnerKey=K1", Order),
                "KYSY" => (KuaYueStandIn.Path, "AppKey=K1,AppSecret=S1,AccessToken=" + Url(KuaYueStandIn.TokenPath), Order),
                "YT" => (YuanTongStandIn.Path, "AppSecret=S1,Version=v1", Order),
                "STO" => (ShenTongStandIn.Path, "AppKey=K1,AppSecret=S1", Order),
                "ZTO" => (ZhongTongStandIn.Path, "AppKey=K1,CustomerName=P1", Order),
                _ => (KuaiDiNiaoStandIn.Path, "AppKey=K1,CustomerName=P1",
                    "{\"ShipperCode\":\"SF\",\"Receiver\":{\"Name\":\"@SHIPPING_ORDER.SHIPPING_ORDER_ID@\",\"Mobile\":\"@SHIPPING_ORDER.CUSTOMER_PHONE@\"}," +
                    "\"Sender\":{\"Name\":\"@OWNER.OWNER_ID@\",\"Mobile\":\"@OWNER.OWNER_PHONE1@\"}}")
            };
            await data.Outbound.Exec(
                "UPDATE carrier_interface SET PLATFORM_INTERFACE_ID = @f, CARRIER_INTERFACE_URL = @u, CARRIER_INTERFACE_SETTING = @s, CARRIER_INTERFACE_REQUEST = @r " +
                "WHERE CARRIER_INTERFACE_ID = @i; UPDATE carrier SET INTERFACE_URL = @u WHERE CARRIER_ID = @c;" +
                "UPDATE owner SET OWNER_PHONE1 = '13900000000' WHERE OWNER_ID = @w;" +
                "INSERT INTO shipping_packing_detail (SHIPPING_PACKING_ID, CARTON_NO, SHIPPING_ORDER_ID, WH_ID) VALUES (CONCAT('PK', @t), CONCAT('CT', @t), @o, 'T1.W1')",
                ("@f", platform), ("@u", Url(path)), ("@s", setting), ("@r", template ?? request), ("@i", data.CarrierInterface), ("@c", data.Carrier),
                ("@w", data.Outbound.Owner), ("@t", data.Outbound.Run), ("@o", data.Order));
            return data;
        }

        /// <summary>A carrier interface that names no platform gets its number from the default client (KuaiDiNiao).</summary>
        [Fact]
        public async Task C1_an_interface_without_a_platform_records_the_default_clients_number()
        {
            var data = await Create("kuaidiniao");
            await data.Outbound.Exec("UPDATE carrier_interface SET PLATFORM_INTERFACE_ID = NULL WHERE CARRIER_INTERFACE_ID = @i", ("@i", data.CarrierInterface));
            var carton = "CT" + data.Outbound.Run;

            var (ok, response) = await data.GetWayBill(carton);
            Assert.True(ok, response?.ToString());
            var wayBill = (string)response["WayBill"];
            Assert.StartsWith("KN", wayBill);
            Assert.Equal(wayBill, await data.Outbound.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c AND CARTON_NO = @t AND SHIPPING_ORDER_ID = @o",
                ("@c", data.Carrier), ("@t", carton), ("@o", data.Order)));
        }
    }
}
