/*
 * Checks services that read or write the configuration centre: submitting and cancelling invoices,
 * copying a contract's attachment to its owner, listing transfer-receipt lines with their point
 * name, writing cancelled handover serials to a middle table, and saving item volume, weight and
 * pack rows. Tests seed WMS tables with Exec, call a service through the Post wrapper, and then
 * read both the WMS tables (Scalar) and what the centre stored (SuiteStore.All<T>). In the invoice
 * tests BillingParty must be called first, because it writes the system setting that sends
 * invoices to this host's /OMS path.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.StandIns;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Jobs that read or write the suite's configuration centre over HTTP (SCMConfigrationClinet and
    /// SCMConfigrationApiServiceClient at AppSettings:SCMConfigrationApiUrl), answered by its stand-in
    /// (stubs/SCM/StandIns/ConfigrationStandIn.cs, ConfigrationDataStandIn.cs): Torbeza's invoices (the billing
    /// party's data and print sites, the invoice titles; the invoices themselves go to the OMS stand-in at {host}/OMS,
    /// system setting SYS-ZC-00004), Torbeza's copy of contract attachments to owners, and Garbetro's item standards.
    /// The centre's own master data (billing parties, owners, storage locations) comes from the host's settings.
    /// </summary>
    [Collection("host")]
    public class ConfigrationJobTests
    {
        private readonly HostFixture host;

        public ConfigrationJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Binds the shared InboundData.Post to this fixture's client, so tests pass only the
        /// service path and body.
        /// </summary>
        private Task<JToken> Post(string path, object body) => InboundData.Post(host.Client, path, body);

        /// <summary>
        /// A billing party of the configuration centre (host settings Suite:BillingParties: BP1 active, BP2 not), whose
        /// invoices go through the OMS stand-in, with a print site of the signed-in user.
        /// </summary>
        private string BillingParty(string active = "Y")
        {
            // An upsert: ON DUPLICATE KEY UPDATE keeps the single SYS-ZC-00004 row pointing at
            // this host's /OMS, however many tests call it.
            Exec("INSERT INTO sys_setting (SYS_SETTING_ID, IS_AUTHORIZE_ROLE, VALUE) VALUES ('SYS-ZC-00004', 'N', @value) ON DUPLICATE KEY UPDATE VALUE = @value",
                new { value = new Uri(host.Client.BaseAddress, "/OMS").ToString() });
            // Only the key is returned: "Y" gives BP1 and any other value gives BP2, e.g.
            // BillingParty("N") is BP2.
            return active == "Y" ? "BP1" : "BP2";
        }

        [Fact]
        public async Task K21_Torbeza_an_invoice_submitted_for_receivables_records_the_billing_party_and_keeps_the_title()
        {
            var party = BillingParty();
            // Fresh ids for the batch, the receivable and the invoice title.
            var (batch, receivable, title) = (Key("RP"), Key("BR"), Key("TI"));
            // UDF6 holds the batch id, which is what FPSubmit later receives as
            // RECEIVABLE_PAYABLE_ID; UDF7 gets a serial built from the receivable, e.g. receivable
            // R gives FPR.
            Exec("INSERT INTO billing_receivable (RECEIVABLE_ID, RECEIVABLE_UDF6, RECEIVABLE_UDF7, STATUS) VALUES (@receivable, @batch, @serial, 10)",
                new { receivable, batch, serial = "FP" + receivable });
            // One detail line of 120.5 at tax rate 0.06 for quantity 2, so the receivable has a
            // charge to invoice.
            Exec("INSERT INTO billing_receivable_detail (BILLING_RECEIVABLE_DETAIL_ID, LINE_ID, RECEIVABLE_ID, CHARGE_TYPE_SC, RECEIVABLE_CHARGE, TAX_RATE, BILLING_QTY) VALUES (@id, 1, @receivable, 'STORAGE', 120.5, 0.06, 2)",
                new { id = "D" + receivable, receivable });

            // The tax number is derived from the title ("T" + title), so the check below can pair
            // the two.
            var result = await Post("TorbezaService/FPSubmit", new { FP_TITLE = title, FP_TAX_NO = "T" + title, RECEIVABLE_PAYABLE_ID = batch, BILLING_PARTY = party });

            // Fails with the whole result printed unless IS_OK is "Y".
            Assert.True((string)result["IS_OK"] == "Y", result.ToString());
            // The party is written back onto the receivable that was found through its batch id.
            Assert.Equal(party, Scalar("SELECT BILLING_PARTY FROM billing_receivable WHERE RECEIVABLE_ID = @receivable", new { receivable }));
            // The centre must now hold an invoice-title record carrying both the title and its tax
            // number.
            Assert.Contains(SuiteStore.All<BillingInfoEditDTO>(), t => t.INVOICE_TITLE == title && t.TAX_NUMBER == "T" + title);
        }

        [Fact]
        public async Task K21_Torbeza_an_invoice_submitted_with_only_a_company_name_records_that_name_as_the_title()
        {
            var (party, company) = (BillingParty(), Key("CO"));

            // COMPANY_NAME is sent with no FP_TITLE, so the company name has to serve as the
            // title.
            await Post("TorbezaService/FPSubmit", new { COMPANY_NAME = company, FP_TAX_NO = "T" + company, RECEIVABLE_PAYABLE_ID = Key("RP"), BILLING_PARTY = party });

            // The stored title equals the company name, paired with the tax number derived from
            // it.
            Assert.Contains(SuiteStore.All<BillingInfoEditDTO>(), t => t.INVOICE_TITLE == company && t.TAX_NUMBER == "T" + company);
        }

        [Fact]
        public async Task K21_Torbeza_an_invoice_is_cancelled_through_the_active_billing_party_only()
        {
            // BP1 is active and BP2 inactive in the host's settings.
            var (party, inactive) = (BillingParty(), BillingParty("N"));

            // Both calls send the same invoice number, so only the party's active flag can tell
            // the outcomes apart.
            var cancelled = await Post("TorbezaService/CancelInvoice", new { BILLING_PARTY = party, FPDM_FPHM = "0441/7788" });
            var refused = await Post("TorbezaService/CancelInvoice", new { BILLING_PARTY = inactive, FPDM_FPHM = "0441/7788" });

            Assert.True((string)cancelled["IS_OK"] == "Y", cancelled.ToString());
            // The refusal comes back as IS_OK "N" in the result body.
            Assert.Equal("N", (string)refused["IS_OK"]);
        }

        [Fact]
        public async Task K21_Torbeza_an_owner_without_a_contract_attachment_gets_a_copy_of_its_contracts_one()
        {
            // OW1 is an owner of the configuration centre (host settings Suite:Owners); its contract's file is uploaded to
            // the centre, as the contract page does.
            var (owner, contract) = ("OW1", Key("C"));
            // CHARGE_OBJECT_ID ties the contract to the owner the sync is later run for.
            Exec("INSERT INTO billing_contract (CONTRACT_ID, CHARGE_OBJECT_ID, UPDATED_DATE) VALUES (@contract, @owner, NOW())", new { contract, owner });
            // The attachment's RELATED_KEY joins the warehouse and the contract id with ".", its
            // type is 600, and FILE_PATH is what the copy must keep.
            var upload = new { GUID = Key("A"), RELATED_KEY = Warehouse + "." + contract, RELATED_ID = contract, RELATED_TYPE = "600", DISPLAY_NAME = "contract.pdf", FILE_PATH = "/files/" + contract };
            // The body is wrapped as {v: ...} and posted straight to the centre's SaveAttachment
            // path on the host; a non-success status fails the test.
            Assert.True((await host.Client.PostAsync("/SCM.Configration.Apis/api/BaseInfo/SaveAttachment",
                new System.Net.Http.StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new { v = upload }), System.Text.Encoding.UTF8, "application/json"))).IsSuccessStatusCode);

            // The body is a bare array of owner ids.
            await Post("TorbezaService/SyncAttachmentByOwner", new[] { owner });

            // Single fails on zero copies or on duplicates; the copy's key is "T1.PUBLIC." +
            // owner, e.g. T1.PUBLIC.OW1.
            var copy = Assert.Single(SuiteStore.All<AttachmentEditDTO>(), a => a.RELATED_KEY == "T1.PUBLIC." + owner);
            // The copy has type 2 and points at the owner, but keeps the contract file's path.
            Assert.Equal(("2", owner, "/files/" + contract), (copy.RELATED_TYPE, copy.RELATED_ID, copy.FILE_PATH));
        }

        [Fact]
        public async Task K1_SolnoRen_open_transfer_receipt_lines_are_listed_with_the_point_named_by_their_factory_and_warehouse()
        {
            var goods = NewGoods();
            // The factory and storage location of the settings' warehouse T1.W1 (Suite:WarehouseLocations).
            var (receipt, factory, store) = (NewReceipt(goods), "F1", "L1");
            Exec("UPDATE receipt SET RECEIPT_TYPE_SC = 'TI03', EXTERNAL_RECEIPT_ID = @e WHERE RECEIPT_ID = @receipt; UPDATE receipt_detail SET EXTERNAL_RECEIPT_ID = @e, PACK_QTY = 12, ORIGINAL_LINE_ID = 1, ORIGINAL_QTY = EXPECTED_QTY WHERE RECEIPT_ID = @receipt;"
                 + " INSERT INTO receipt_detail_udf (RECEIPT_ID, LINE_ID, RD_UDF4, RD_UDF5) VALUES (@receipt, 1, @factory, @store)", new { receipt, e = "E" + receipt, factory, store });

            // Looked up by external id, with udf8 and udf9 left empty.
            var lines = await Post("SolnoRenService/GetReceiptDetails", new { externalReceiptId = "E" + receipt, udf8 = "", udf9 = "" });

            // The receipt has a single line, so exactly one row must come back.
            var line = Assert.Single(lines);
            // The name resolved from the F1 and L1 pair must be exactly "Local storage location",
            // and the line's expected quantity must read 60.
            Assert.Equal(("Local storage location", 60m), ((string)line["POINT_NAME"], (decimal)line["EXPECTED_QTY"]));
        }

        [Fact]
        public async Task K18_Calvinix_cancelled_handover_serials_are_written_back_to_the_middle_table_and_a_repeated_one_marked_reversed()
        {
            // Fresh serial number and SKU shared by both handovers below.
            var (serial, sku) = (Key("SN"), Key("S"));
            // Inserts one inv_serial row for the serial under a new row guid, with UDF1 set to the
            // handover guid and UDF2 to 'M', and returns that handover guid.
            string Handover(string guid)
            {
                Exec("INSERT INTO inv_serial (SERIAL_GUID, SERIAL_NO, SKU_ID, SERIAL_UDF1, SERIAL_UDF2, PACK_QTY) VALUES (@id, @serial, @sku, @guid, 'M', 1)",
                    new { id = Guid.NewGuid().ToString("N"), serial, sku, guid });
                return guid;
            }
            var first = Handover(Key("G"));

            // Cancels the first handover by its guid.
            await Post("CalvinixService/CancelReceiptDetailHistoryProcessSerialInvs", new { guid = first });
            // Exactly one middle-table row for the serial, matched on BAGCODE.
            var row = Assert.Single(SuiteStore.All<TTCalvinixSerialMiddleQueryDTO>(), m => m.BAGCODE == serial);
            // ORDERCODE holds the handover guid, CODE the SKU, and UDF1 is still null after the
            // first write.
            Assert.Equal((first, sku, (string)null), (row.ORDERCODE, row.CODE, row.UDF1));

            // A second handover of the same serial is made and cancelled.
            await Post("CalvinixService/CancelReceiptDetailHistoryProcessSerialInvs", new { guid = Handover(Key("G")) });

            // Still a single row for the serial, now with UDF1 "N".
            Assert.Equal("N", Assert.Single(SuiteStore.All<TTCalvinixSerialMiddleQueryDTO>(), m => m.BAGCODE == serial).UDF1);
            // Neither handover's inv_serial row remains after its cancel.
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM inv_serial WHERE SERIAL_NO = @serial", new { serial }));
        }

        [Fact]
        public async Task K4_Garbetro_a_sku_saved_with_its_volume_and_weight_sends_them_as_the_item_standard()
        {
            var goods = NewGoods();

            // isUpdateSkuVolumeWeight is true, so the volume and gross weight are applied to the
            // SKU as well as sent on.
            var result = await Post("GarbetroService/SaveSkuPackData", new { skuPackDto = new { OWNER_ID = goods.Owner, SKU_ID = goods.Sku, SKU_VOLUME = 2.5m, SKU_GROSS_WGT = 3.5m }, isUpdateSkuVolumeWeight = true });

            Assert.True((string)result["IS_OK"] == "Y", result.ToString());
            // The SKU row's VOLUME becomes 2.5.
            Assert.Equal(2.5m, Scalar("SELECT VOLUME FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s", new { o = goods.Owner, s = goods.Sku }));
            // The item standard's id joins the fixed T1.PUBLIC prefix with owner and SKU, e.g.
            // owner O and SKU S give T1.PUBLIC.O.S.
            var standard = Assert.Single(SuiteStore.All<ItemStandardQueryDTO>(), s => s.ItemGID == $"T1.PUBLIC.{goods.Owner}.{goods.Sku}");
            // Weight 3.5 and volume 2.5 come through unchanged.
            Assert.Equal((3.5m, 2.5m), (standard.GrossWGT, standard.Volume));
        }

        [Fact]
        public async Task K4_Garbetro_pack_rows_saved_with_and_without_a_pack_id_update_the_named_pack_and_the_skus_own_pack()
        {
            var goods = NewGoods();
            var other = Key("P");
            // A second active pack in the test warehouse, with one level-1 detail row below.
            Exec("INSERT INTO pack (PACK_ID, PACK_NAME, WH_ID, IS_ACTIVE) VALUES (@p, @p, @wh, 'Y')", new { p = other, wh = Warehouse });
            Exec("INSERT INTO pack_detail (PACK_ID, PACK_LEVEL, PACK_QTY, QTY, UOM_RATE, UOM_ID) VALUES (@p, '1', 1, 1, 1, 'EA')", new { p = other });

            // The first row names that pack at level 1; the second has no PACK_ID and is at level
            // 4. The flag is false, so volume and weight are left alone.
            var result = await Post("GarbetroService/SaveSkuPackData", new { skuPackDto = new { OWNER_ID = goods.Owner, SKU_ID = goods.Sku, PACK_DETAIL = new object[] {
                new { PACK_ID = other, PACK_LEVEL = "1", LENGTH = 7m, QTY = 1m, UOM_RATE = 1m },
                new { PACK_LEVEL = "4", LENGTH = 9m, QTY = 2m, UOM_RATE = 2m } } }, isUpdateSkuVolumeWeight = false });

            Assert.True((string)result["IS_OK"] == "Y", result.ToString());
            // The named pack's level-1 length becomes 7.
            Assert.Equal(7m, Scalar("SELECT LENGTH FROM pack_detail WHERE PACK_ID = @p AND PACK_LEVEL = '1'", new { p = other }));
            // The row without a pack id lands on the SKU's own pack at level 4, with length 9.
            Assert.Equal(9m, Scalar("SELECT LENGTH FROM pack_detail WHERE PACK_ID = @p AND PACK_LEVEL = '4'", new { p = goods.Pack }));
        }
    }
}
