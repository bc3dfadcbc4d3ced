/*
 * Runs the K20 stock compare end to end over HTTP and checks one result row against the remote
 * batch stock. A fresh stock line gets a plant, storage location and batch, and its SKU is mapped
 * to a random material number. The four SYS-RALBENO-SAPINV-* settings are pointed at the host's
 * own /sap/bc/soap/rfc endpoint. The test then calls GetDataList and compares the row with a
 * second, direct SOAP call to that endpoint, so the expected remote quantities are read rather
 * than hard-coded.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// K20's SAP stock compare (RALBENO's SAPInvCompareService) over HTTP: the warehouse's settings
    /// SYS-RALBENO-SAPINV-* point at the host's SAP stand-in (stubs/SCM/StandIns/SapInvStandIn.cs), and the
    /// compare rows set a known stock line beside the batch stock SAP reports for it.
    /// </summary>
    [Collection("host")]
    public class SapCompareJobTests
    {
        /// <summary>
        /// Sent both as the FUNCTION setting and as the SOAP body element name, so the compare
        /// service and the direct query ask for the same function.
        /// </summary>
        private const string Function = "ZWMS_BATCH_STOCK";

        /// <summary>
        /// The shared HostFixture of the "host" xUnit collection; tests in one collection do not
        /// run in parallel, so the settings written here are not raced.
        /// </summary>
        private readonly HostFixture host;

        public SapCompareJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task K20_sap_compare_sets_the_wms_stock_line_beside_sap_batch_stock()
        {
            var goods = NewGoods();
            // The 12 units here are the WMS_INV_QTY the compare row must show, with nothing on
            // hold.
            var lot = NewStock(goods, 12, Key("LPN"));
            // Plant and storage location put a letter before a fresh key; the material is an
            // eight-digit number from 10000000 to 99999998, since Random.Next excludes its upper
            // bound.
            var (plant, storage, batch, material) = ("F" + Key(""), "S" + Key(""), Key("B"), new Random().Next(10000000, 99999999).ToString());
            Exec("UPDATE lot_attribute SET FACTORY_CODE = @plant, STORAGE_LOCATION = @storage, EXTERNAL_LOT = @batch WHERE LOT = @lot", new { plant, storage, batch, lot });
            Exec("INSERT INTO sku_rule (OWNER_ID, SKU_ID, PALLET_QTY, SALE_PRICE, SHELF_LIFE_DAYS, WH_ID) VALUES (@o, @s, 0, 0, 0, @wh)", new { o = goods.Owner, s = goods.Sku, wh = Warehouse });
            Exec("INSERT INTO sku_udf (OWNER_ID, SKU_ID, SKU_UDF3) VALUES (@o, @s, @material)", new { o = goods.Owner, s = goods.Sku, material });
            var sap = new Uri(host.Client.BaseAddress, "/sap/bc/soap/rfc").ToString();
            // The upsert rewrites settings that an earlier run may have left, so the URL follows
            // this host's base address on every run.
            foreach (var (key, value) in new[] { ("URL", sap), ("USER", "wms"), ("PASSWORD", "wms"), ("FUNCTION", Function) })
                Exec("INSERT INTO sys_setting (SYS_SETTING_ID, IS_AUTHORIZE_ROLE, VALUE) VALUES (@id, 'N', @value) ON DUPLICATE KEY UPDATE VALUE = @value", new { id = "SYS-RALBENO-SAPINV-" + key, value });

            // The filter names the SKU, plant, storage location and batch that were written to
            // lot_attribute above.
            var rows = (JArray)await Post(host.Client, "SAPInvCompareService/GetDataList", new { SKU_ID = goods.Sku, FACTORY_CODE = plant, STORAGE_LOCATION = storage, EXTERNAL_LOT = batch });

            // SAP's batch stock for the material the program sends in the SKU's place (SKU_UDF3), asked of SAP itself.
            var (sapQty, sapHold) = await SapBatchStock(sap, material, plant, storage, batch);
            // Single fails the test if the SKU comes back in no row or in several.
            var row = rows.Single(r => (string)r["SKU_ID"] == goods.Sku);
            // Example: with 12 units in the warehouse and CLABS answering 5, DIFF_INV_QTY must be
            // 12 - 5 = 7, and the hold columns are 0 and whatever CSPEM answers.
            Assert.Equal((12m, 0m, sapQty, sapHold, 12m - sapQty), ((decimal)row["WMS_INV_QTY"], (decimal)row["WMS_HOLD_QTY"], (decimal)row["SAP_INV_QTY"], (decimal)row["SAP_HOLD_QTY"], (decimal)row["DIFF_INV_QTY"]));
            // KEY is the SKU and the external batch joined by a pipe, e.g. SKU R1 with batch B9
            // gives "R1|B9".
            Assert.Equal(goods.Sku + "|" + batch, (string)row["KEY"]);
        }

        /// <summary>The unrestricted (CLABS) and blocked (CSPEM) quantities SAP answers for one batch.</summary>
        private async Task<(decimal, decimal)> SapBatchStock(string sap, string material, string plant, string storage, string batch)
        {
            // SOAP 1.1 envelope namespace; only Envelope and Body are qualified, and the function
            // element and its fields carry no namespace.
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            var request = new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(Function,
                new XElement("MATNR", material), new XElement("WERKS", plant), new XElement("LGORT", storage), new XElement("CHARG", batch))));
            var response = await host.Client.PostAsync(sap, new StringContent(request.ToString(), Encoding.UTF8, "text/xml"));
            // The reply must hold exactly one item element; casting a missing CLABS or CSPEM
            // element to decimal throws instead of yielding zero.
            var item = XDocument.Parse(await response.Content.ReadAsStringAsync()).Descendants("item").Single();
            return ((decimal)item.Element("CLABS"), (decimal)item.Element("CSPEM"));
        }
    }
}
