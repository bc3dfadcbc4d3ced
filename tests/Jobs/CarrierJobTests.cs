/*
 * Calls the carrier-interface jobs over the shared host. CarrierData builds an order, a carton and
 * a DANNIAO carrier and wraps the review's waybill call. The tests check the returned number and
 * where it is recorded. They also check a report id appended for printing, refusals for a carrier
 * without e-waybills and for an order with no receiver phone, and which platform ids answer true
 * to IsECommercePlatformAuth.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Carrier-interface jobs (JOBS.md C1, C2) over HTTP: an e-waybill from the DANNIAO carrier's stand-in, recorded
    /// against the order and carton, and which e-commerce platforms authorize their carrier APIs.
    /// </summary>
    [Collection("host")]
    public class CarrierJobTests
    {
        private readonly HostFixture host;

        public CarrierJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task C1_the_carriers_waybill_number_is_recorded_on_the_order_and_its_carton()
        {
            // Default setup: an e-waybill carrier with no print report, so the answer is the bare
            // number.
            var data = await CarrierData.Create(host);
            var carton = "CT" + data.Outbound.Run;

            var (ok, response) = await data.GetWayBill(carton);
            Assert.True(ok, response?.ToString());
            var wayBill = (string)response["WayBill"];
            Assert.StartsWith("DN", wayBill);

            Assert.Equal(wayBill, await data.Outbound.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c AND CARTON_NO = @t AND SHIPPING_ORDER_ID = @o",
                ("@c", data.Carrier), ("@t", carton), ("@o", data.Order)));
            Assert.Contains(wayBill, (string)await data.Outbound.Scalar("SELECT WAYBILL_NO FROM shipping_order WHERE SHIPPING_ORDER_ID = @o", ("@o", data.Order)));
        }

        [Fact]
        public async Task C1_a_label_printed_through_a_report_carries_its_report_id_and_the_bare_number_is_recorded()
        {
            // With a print report id the answer is "number,RPT1"; only the part before the comma
            // is stored.
            var data = await CarrierData.Create(host, printReportId: "RPT1");
            var carton = "CT" + data.Outbound.Run;

            var (ok, response) = await data.GetWayBill(carton);
            Assert.True(ok, response?.ToString());
            var parts = ((string)response["WayBill"]).Split(',');
            // Skip(1) must leave exactly the report id, so the answer holds one comma and no
            // further parts.
            Assert.Equal(new[] { "RPT1" }, parts.Skip(1));
            Assert.StartsWith("DN", parts[0]);
            Assert.Equal(parts[0], await data.Outbound.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c AND CARTON_NO = @t",
                ("@c", data.Carrier), ("@t", carton)));
            Assert.Equal(parts[0], await data.Outbound.Scalar("SELECT WAYBILL_NO FROM shipping_order WHERE SHIPPING_ORDER_ID = @o", ("@o", data.Order)));
        }

        [Fact]
        public async Task C1_a_carrier_without_e_waybills_and_an_order_without_a_receiver_phone_are_refused()
        {
            // The carrier is saved with IS_ELECTRO_WAYBILL = 'N', and the refusal message must
            // name the carrier id.
            var data = await CarrierData.Create(host, isElectroWaybill: "N");
            var carton = "CT" + data.Outbound.Run;

            var (ok, error) = await data.GetWayBill(carton);
            Assert.False(ok);
            Assert.Contains(data.Carrier, (string)error["error"]);

            // The carrier's client refuses an order with no receiver phone before it calls the carrier.
            await data.Outbound.Exec("UPDATE carrier SET IS_ELECTRO_WAYBILL = 'Y' WHERE CARRIER_ID = @c; UPDATE shipping_trade_partner SET CUSTOMER_PHONE = NULL WHERE SHIPPING_ORDER_ID = @o",
                ("@c", data.Carrier), ("@o", data.Order));
            (ok, error) = await data.GetWayBill(carton);
            Assert.False(ok);
            // The exact fixed message the client returns when the receiver phone is missing,
            // checked character for character.
            Assert.Equal("收件人-电话与手机，必填一个!", (string)error["error"]);
            // Neither refusal may leave a waybill row for this carrier.
            Assert.Null(await data.Outbound.Scalar("SELECT WAYBILL_NO FROM carrier_waybill WHERE CARRIER_ID = @c", ("@c", data.Carrier)));
        }

        [Fact]
        public async Task C2_only_platforms_whose_carrier_api_authorizes_ask_for_platform_auth()
        {
            // JD and DouYin must ask for platform authorization; yunda and danniao must not.
            foreach (var (platform, auth) in new[] { ("JD", true), ("DouYin", true), ("yunda", false), ("danniao", false) })
            {
                // Posted as raw JSON, and the body is read before the status check so that a
                // failure shows the server's text.
                var response = await host.Client.PostAsync("/api/ThreeCarrierInterfaceService/IsECommercePlatformAuth",
                    new StringContent(JsonConvert.SerializeObject(new { PLATFORM_INTERFACE_ID = platform }), Encoding.UTF8, "application/json"));
                var text = await response.Content.ReadAsStringAsync();
                Assert.True(response.IsSuccessStatusCode, text);
                // The body is a bare JSON boolean.
                Assert.Equal(auth, JsonConvert.DeserializeObject<bool>(text));
            }
        }
    }
}
