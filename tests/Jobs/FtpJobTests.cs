using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.FileEx;
using Quantum.FrameWorkCore.FileEx.QuantumFile;
using SCM.Configration.DTO.Edit;
using SCM.Contract.Configration.IService.Proxy;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Jobs that move files over FTP, through the host's file server (FtpStandIn: the package's FTP server, at the
    /// FtpInfo the configuration centre serves): a SKU label printed from its attachment (downloaded and uploaded to
    /// the tenant's print folder), AD's receipt documents copied from a vendor's FTP server to the file server, and
    /// Mitano's receiving copying the receipt's photo to the SKU (it finds the photo through the configuration
    /// centre's stand-in, BaseInfo/GetQueryAttachmentList). Files are put on and read back from the server through
    /// the FtpInfo the host serves; the configuration centre's attachment records are kept in its store (SuiteStore).
    /// </summary>
    [Collection("host")]
    public class FtpJobTests
    {
        private readonly HostFixture host;

        public FtpJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task M13_a_sku_label_is_copied_from_its_attachment_into_the_tenants_print_folder()
        {
            var goods = InboundData.NewGoods();
            var receiptId = InboundData.NewReceipt(goods);
            var ftp = await FtpInfo();
            var label = Encoding.UTF8.GetBytes("label of " + goods.Sku);
            var remote = "SCM_TMS/T1/" + MasterData.Key("F") + "/" + MasterData.Key("L") + ".pdf";
            Upload(ftp, remote, label);
            // The configuration centre's record of the SKU's label attachment.
            BaseInfoServiceProxy.GetInstance().SaveAttachment(new AttachmentEditDTO
            {
                RELATED_TYPE = "ITEM", RELATED_KEY = "T1.DBA." + goods.Owner + "." + goods.Sku, DISPLAY_NAME = "BOX", FILE_PATH = remote, TT_ID = "T1"
            });

            var url = (string)await host.Client.Post("BaseInfoService/SkuLabelPrint", new { receiptId, lineId = 1, labelType = "BOX" });

            var fileName = url.Substring(url.IndexOf("fileName=", StringComparison.Ordinal) + "fileName=".Length);
            Assert.EndsWith(".BOX." + Path.GetFileName(remote), fileName);
            Assert.Equal(label, Download(ftp, "T1/LocalPrint/" + fileName));
        }

        [Fact]
        public async Task K18_ads_datasheet_is_copied_from_the_vendors_ftp_and_recorded_on_the_receipt_history()
        {
            var owner = MasterData.Key("O");
            var sku = MasterData.Key("S");
            var guid = Guid.NewGuid().ToString("N");
            await MasterData.Execute("INSERT INTO sku_rule (OWNER_ID, SKU_ID, SKU_GROUP2, AVERAGE_SHPPPING_QTY, COST_PRICE, SAFETY_INV_QTY, TURNOVER_DAYS, WH_ID) VALUES (@o, @s, 'G', 0, 0, 0, 0, @wh)",
                ("@o", owner), ("@s", sku), ("@wh", InboundData.Warehouse));
            await MasterData.Execute("INSERT INTO receipt_detail_history (GUID, RECEIPT_ID, OWNER_ID, SKU_ID, VENDOR_ID, COMPLETE_QTY, EXPECTED_QTY, HEIGHT, LENGTH, WIDTH, PROCESS_STATUS, RECEIPT_LINE_ID, WH_ID)"
                + " VALUES (@g, @r, @o, @s, 'NOVUS', 1, 1, 0, 0, 0, 0, 1, @wh)", ("@g", guid), ("@r", MasterData.Key("R")), ("@o", owner), ("@s", sku), ("@wh", InboundData.Warehouse));
            // The vendor's datasheet, on the vendor's FTP server (here the same server, addressed by the call's arguments).
            var ftp = await FtpInfo();
            var sheets = "vendor/" + MasterData.Key("DS");
            var sheet = Encoding.UTF8.GetBytes("datasheet of " + sku);
            Upload(ftp, sheets + "/" + sku + ".pdf", sheet);

            await host.Client.Post("ADService/AutoUploadReceiptDetailHistoryAD", new
            {
                coaPath = "", dataSheetPath = sheets, ftpAddress = ftp.Ip, ftpPort = ftp.Port.ToString(), ftpUser = "vendor", ftpPwd = "pw", ftpRoot = "", guids = new[] { guid }
            });

            Assert.Equal(sku + ".pdf", await MasterData.Scalar("SELECT RDH_UDF1 FROM receipt_detail_history WHERE GUID = @g", ("@g", guid)));
            var copied = (string)await MasterData.Scalar("SELECT RDH_UDF2 FROM receipt_detail_history WHERE GUID = @g", ("@g", guid));
            Assert.StartsWith("T1/", copied);
            Assert.Equal(sheet, Download(ftp, copied));
        }

        [Fact]
        public async Task K19_mitanos_receiving_copies_the_receipts_photo_to_the_sku()
        {
            InboundData.ReceivingRules();
            var goods = InboundData.NewGoods();
            var receiptId = InboundData.NewReceipt(goods, status: 20, expected: 5, palletized: false);
            InboundData.Exec("UPDATE receipt_detail SET PACK_QTY = 1 WHERE RECEIPT_ID = @receiptId", new { receiptId });
            var ftp = await FtpInfo();
            var photo = Encoding.UTF8.GetBytes("photo of " + receiptId);
            var remote = "SCM_TMS/T1/" + MasterData.Key("F") + "/" + MasterData.Key("P") + ".jpg";
            Upload(ftp, remote, photo);
            // The configuration centre's record of the receipt's photo.
            BaseInfoServiceProxy.GetInstance().SaveAttachment(new AttachmentEditDTO
            {
                RELATED_TYPE = "210", RELATED_KEY = "T1.W1." + receiptId, DISPLAY_NAME = "photo", FILE_PATH = remote, TT_ID = "T1", CREATED_DATE = DateTime.Now
            });

            await host.Client.Post("MitanoService/CodeReceiving", new { receiptId, lineId = 1, skuId = goods.Sku, receivedQty = 5, lpnId = MasterData.Key("LP"), loc = goods.Dock });

            // The copy runs in the background after the receiving: the SKU's attachment (no item domain kept: an empty segment).
            var skuKey = "T1.." + goods.Owner + "." + goods.Sku;
            AttachmentEditDTO copied = null;
            for (var i = 0; i < 50 && copied == null; i++, await Task.Delay(200))
                copied = SCM.StandIns.SuiteStore.All<AttachmentEditDTO>().FirstOrDefault(a => a.RELATED_KEY == skuKey && a.RELATED_TYPE == "ITEM");
            Assert.NotNull(copied);
            Assert.Equal("photo", copied.DISPLAY_NAME);
            Assert.NotEqual(remote, copied.FILE_PATH);
            Assert.Equal(photo, Download(ftp, copied.FILE_PATH));
        }

        /// <summary>The file server the configuration centre names (BaseInfo/GetFtpInfo, as SCMConfigrationClinet asks).</summary>
        private async Task<FtpInfo> FtpInfo()
        {
            var response = await host.Client.PostAsync(SCM.StandIns.ConfigrationStandIn.Path + "BaseInfo/GetFtpInfo",
                new StringContent("{\"v\":\"\"}", Encoding.UTF8, "application/json"));
            var envelope = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.True((bool)envelope["Success"], envelope.ToString());
            return envelope["v"].ToObject<FtpInfo>();
        }

        private static void Upload(FtpInfo ftp, string path, byte[] content)
        {
            using var client = new QuantumFtp(ftp);
            Assert.True(client.UpLoad(new MemoryStream(content), Path.GetFileName(path), Path.GetDirectoryName(path), true));
        }

        private static byte[] Download(FtpInfo ftp, string path)
        {
            using var client = new QuantumFtp(ftp);
            return client.DownLoadBytes(path);
        }
    }
}
