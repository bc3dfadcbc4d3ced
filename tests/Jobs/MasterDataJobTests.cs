using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Master-data jobs (JOBS.md part 1, M1-M13) over HTTP: each saves through the job's entry point and
    /// reads the effect back through the service's own queries or the database.
    /// </summary>
    [Collection("host")]
    public class MasterDataJobTests
    {
        private readonly HostFixture host;

        public MasterDataJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task M1_sku_and_barcode_are_saved_and_the_barcode_turns_into_the_sku()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var sku = await Sku(client, owner);
            var saved = await client.Post("SkuService/GetSkuEditDtoById", new { OWNER_ID = owner, SKU_ID = sku });
            Assert.Equal("sku " + sku, (string)saved["SKU_NAME"]);

            var barcode = Key("BC");
            await client.Post("SkuBarcodeService/SaveSkuBarcodeList", new { barcodeList = new[] { new { OWNER_ID = owner, SKU_ID = sku, BARCODE = barcode } } });
            Assert.Equal(sku, (string)await client.Post("SkuBarcodeService/GetSkuId", new { barcode, ownerId = owner }));
        }

        [Fact]
        public async Task M4_owner_and_owner_type_are_saved_and_found()
        {
            var client = host.Client;
            var owner = await Owner(client);
            Assert.Equal("owner " + owner, (string)(await client.Post("OwnerService/GetOwnerEditDtoById", new { ownerID = owner }))["OWNER_NAME"]);

            var guid = Key("OT");
            Assert.Empty((JArray)await client.Post("OwnerService/SaveOwnerType", new[] { new { GUID = guid, OWNER_ID = owner } }));
            var types = (JArray)await client.Post("OwnerService/GetOwnerTypeSettingQueryDTOByParam", Search("OWNER_ID", owner));
            Assert.Equal(guid, (string)Assert.Single(types)["GUID"]);
        }

        [Fact]
        public async Task M2_pack_levels_and_uom_are_saved_and_read_back()
        {
            var client = host.Client;
            var pack = await Pack(client);
            var levels = (JArray)await client.Post("PackService/GetPackDetailQueryByParam", Search("PACK_ID", pack, "PACK_LEVEL"));
            Assert.Equal(new[] { "EA:1", "CS:12" }, levels.Select(l => (string)l["UOM_ID"] + ":" + (int)(decimal)l["PACK_QTY"]));

            var uom = Key("U");
            Assert.True((bool)await client.Post("UomService/SaveUom", new { UOM_ID = uom }));
            Assert.Equal(uom, (string)(await client.Post("UomService/GetUomEditDTOById", new { uomId = uom }))["UOM_ID"]);
        }

        [Fact]
        public async Task M3_sku_class_is_saved_under_its_parent_and_refused_as_its_own_parent()
        {
            var client = host.Client;
            var parent = Key("CL");
            var child = Key("CL");
            Assert.True((bool)await client.Post("SkuClassService/SaveSkuClass", new { SKU_CLASS_ID = parent }));
            Assert.True((bool)await client.Post("SkuClassService/SaveSkuClass", new { SKU_CLASS_ID = child, SKU_CLASS_ID_PARENT = parent }));
            Assert.Equal(parent, (string)(await client.Post("SkuClassService/GetSkuClassEditDTOById", new { SkuClassId = child }))["SKU_CLASS_ID_PARENT"]);

            var (ok, text) = await client.TryPost("SkuClassService/SaveSkuClass", new { SKU_CLASS_ID = parent, SKU_CLASS_ID_PARENT = parent });
            Assert.False(ok);
            Assert.Contains("SkuManage_000714", text);
        }

        [Fact]
        public async Task M3_sku_qc_setting_is_saved_once_per_owner_and_sku()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var sku = await Sku(client, owner);
            var saved = await client.Post("SkuQcSettingService/Save", new { OWNER_ID = owner, SKU_ID = sku });
            var found = (JArray)await client.Post("SkuQcSettingService/Search", Search("SKU_ID", sku, "ID"));
            Assert.Equal((string)saved["ID"], (string)Assert.Single(found)["ID"]);

            var (ok, _) = await client.TryPost("SkuQcSettingService/Save", new { OWNER_ID = owner, SKU_ID = sku });
            Assert.False(ok);
            Assert.Single((JArray)await client.Post("SkuQcSettingService/Search", Search("SKU_ID", sku, "ID")));
        }

        [Fact]
        public async Task M6_customer_vendor_and_carrier_are_saved_and_found()
        {
            var client = host.Client;
            var id = Key("TP");
            Assert.True((bool)await client.Post("CustomersService/SaveCustomer", new { CUSTOMER_ID = id, CUSTOMER_NAME = "customer " + id }));
            Assert.True((bool)await client.Post("VendorService/SaveVendor", new { VENDOR_ID = id, VENDOR_NAME = "vendor " + id }));
            Assert.True((bool)await client.Post("CarrierService/SaveCarrier", new { CARRIER_ID = id, CARRIER_NAME = "carrier " + id }));

            Assert.Equal("customer " + id, (string)(await client.Post("CustomersService/GetCustomerEditDTOById", new { customerID = id }))["CUSTOMER_NAME"]);
            Assert.Equal("vendor " + id, (string)(await client.Post("VendorService/GetVendorEditDTOById", new { vendorID = id }))["VENDOR_NAME"]);
            Assert.Equal("carrier " + id, (string)(await client.Post("CarrierService/GetCarrierEditDTOById", new { carrierID = id }))["CARRIER_NAME"]);
        }

        [Fact]
        public async Task M9_container_and_carton_are_saved_and_found()
        {
            var client = host.Client;
            var container = Key("CT");
            Assert.Equal(container, (string)await client.Post("ContainerService/SaveContainer", new { CONTAINER_ID = container, CONTAINER_TYPE = "PALLET" }));
            Assert.Equal("PALLET", (string)(await client.Post("ContainerService/GetContainerEditDTOById", new { ContainerId = container }))["CONTAINER_TYPE"]);

            var carton = Key("CA");
            Assert.True((bool)await client.Post("CartonService/SaveCarton", new { CARTON_ID = carton }));
            Assert.Equal(carton, (string)(await client.Post("CartonService/GetCartonEditDTOById", new { CartonId = carton }))["CARTON_ID"]);
        }

        [Fact]
        public async Task M10_lot_template_and_lot_attribute_code_are_saved_and_found()
        {
            var client = host.Client;
            var template = Key("LT");
            Assert.Empty((JArray)await client.Post("LotTemplateService/SaveLotTemplate", new[] { new { LOT_TEMPLATE_ID = template } }));
            Assert.Equal(template, (string)(await client.Post("LotTemplateService/GetLotTemplateEditDTOById", new { LotTemplateId = template }))["LOT_TEMPLATE_ID"]);

            var group = Key("GR");
            Assert.True((bool)await client.Post("LotAttributeCodeService/SaveLotAttributeCode", new { GROUP_ID = group, CODE_ID = "C1", GROUP_NAME = "group " + group }));
            var code = await client.Post("LotAttributeCodeService/GetLotAttributeCodeEditDTOById", new { groupId = group, codeId = "C1" });
            Assert.Equal("group " + group, (string)code["GROUP_NAME"]);
        }

        [Fact]
        public async Task M11_bom_and_its_component_line_are_saved()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var kit = await Sku(client, owner);
            var part = await Sku(client, owner);
            var bom = Key("BM");
            Assert.True((bool)await client.Post("BomService/SaveBom", new { BOM_ID = bom, OWNER_ID = owner, SKU_ID = kit }));
            Assert.True((bool)await client.Post("BomService/SaveBomDetail", new { BOM_ID = bom, COMPONENT_SKU_ID = part }));

            Assert.Equal(kit, await Scalar("SELECT SKU_ID FROM bom WHERE BOM_ID = @id", ("@id", bom)));
            Assert.Equal(part, await Scalar("SELECT COMPONENT_SKU_ID FROM bom_detail WHERE BOM_ID = @id", ("@id", bom)));
        }

        [Fact]
        public async Task M5_owner_receipt_flow_keeps_its_steps_and_its_summary()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var flow = Key("RP");
            Assert.True((bool)await client.Post("OwnerService/SaveOwnerRpFlow", new
            {
                ORPS_GUID = flow,
                OWNER_ID = owner,
                WH_ID = "W1",
                RpSettingList = new[] { new { ORPS_GUID = flow, EXECUTE_STEP_SC = 20, EXECUTE_STEP_DESCR = "arrival" } }
            }));
            var steps = (JArray)await client.Post("OwnerService/GetOwnerRPSettingListQueryByParam", Search("ORPS_GUID", flow));
            Assert.Equal(20, (int)Assert.Single(steps)["EXECUTE_STEP_SC"]);
            Assert.Contains("arrival", (string)await Scalar("SELECT RECEIPT_OPERATION_FLOW FROM owner_rp_setting WHERE ORPS_GUID = @id", ("@id", flow)));
        }

        [Fact]
        public async Task M7_locations_are_batch_built_in_a_zone_and_held()
        {
            var client = host.Client;
            var zone = Key("ZN");
            Assert.True((bool)await client.Post("ZoneService/SaveZone", new { ZONE_ID = zone }));
            var prefix = (Math.Abs(Guid.NewGuid().GetHashCode()) % 900000000 + 100000000).ToString();
            var built = (JArray)await client.Post("LocationService/SaveBuildLocation", new
            {
                dataList = $"-|x#数字#9#{prefix}#{prefix}|x#数字#2#1#3|x#empty#empty#empty#empty|x#empty#empty#empty#empty|x#empty#empty#empty#empty",
                locInfo = new { LOC_TEMPLATE_ID = "T1", ZONE_ID = zone }
            });
            Assert.Equal("Y", (string)Assert.Single(built)["IS_OK"]);
            Assert.Equal(3L, await Scalar("SELECT COUNT(*) FROM location WHERE ZONE_ID = @zone", ("@zone", zone)));

            await client.Post("LocationService/BatchModifyLocstatus", new { listKey = new[] { prefix + "-01" }, status = "Hold", statusRes = "count" });
            Assert.Equal("Hold", await Scalar("SELECT STATUS FROM location WHERE LOC = @loc", ("@loc", prefix + "-01")));
            Assert.Equal("count", await Scalar("SELECT STATUS_REASON FROM location WHERE LOC = @loc", ("@loc", prefix + "-01")));
        }

        [Fact]
        public async Task M8_consolidation_location_is_occupied_once_and_refused_while_occupied()
        {
            var client = host.Client;
            var converge = Key("CV");
            Assert.True((bool)await client.Post("LocationConvergeService/SaveLocationConverge", new { LOC_CONVERGE = converge, LOC_CONVERGE_STATUS = "10", IS_ACTIVE = "Y" }));

            await client.Post("LocationConvergeAppService/Occupy", new { locConvergeIds = new[] { converge } });
            Assert.Equal(20, Convert.ToInt32(await Scalar("SELECT LOC_CONVERGE_STATUS FROM location_converge WHERE LOC_CONVERGE = @id", ("@id", converge))));

            var (ok, _) = await client.TryPost("LocationConvergeAppService/Occupy", new { locConvergeIds = new[] { converge } });
            Assert.False(ok);
        }

        [Fact]
        public async Task M12_warehouse_configuration_is_saved_from_the_current_warehouse()
        {
            await host.Client.Post("WhConfigService/Save", new { WH_GID = "T1.W1" });
            Assert.Equal("W1", await Scalar("SELECT WH_ID FROM wh_config WHERE WH_GID = @gid", ("@gid", "T1.W1")));
            Assert.Equal("scmwms", await Scalar("SELECT WH_DATABASE FROM wh_config WHERE WH_GID = @gid", ("@gid", "T1.W1")));
        }

        [Fact]
        public async Task M13_system_code_system_setting_and_import_setting_are_saved_and_found()
        {
            var client = host.Client;
            var code = Key("SC");
            Assert.True((bool)await client.Post("SysCodeService/SaveSysCode", new { SYS_CODE_TYPE = code }));
            Assert.Equal(code, (string)(await client.Post("SysCodeService/GetSysCodeEditDTOById", new { keyValue = new[] { code } }))["SYS_CODE_TYPE"]);

            var setting = Key("SYS-");
            Assert.True((bool)await client.Post("SysSettingService/SaveSysSetting", new { SYS_SETTING_ID = setting, VALUE = "Y" }));
            Assert.Equal("Y", (string)(await client.Post("SysSettingService/GetSysSettingEditDTOById", new { SysSettingId = setting }))["VALUE"]);

            var import = Key("IM");
            Assert.True((bool)await client.Post("ImportSettingService/SaveImportSetting", new { IMPORT_SETTING_ID = import, IMPORT_TEMPLATE_ID = "T1", IMPORT_TYPE = "SKU" }));
            Assert.Equal("SKU", await Scalar("SELECT IMPORT_TYPE FROM import_setting WHERE IMPORT_SETTING_ID = @id", ("@id", import)));
        }

        [Fact]
        public async Task M13_number_generator_is_saved_and_hands_out_consecutive_numbers()
        {
            var client = host.Client;
            var key = Key("NG");
            Assert.True((bool)await client.Post("NextNumberGenService/SaveNextNumberGen", new { KEY_NAME = key, ALPHA_PREFIX = "T1", LEADING_ZEROS = "Y", TOTAL_LENGTH = 6 }));
            var first = (string)await client.Post("NextNumGenService/GenNextNumStr", new { sTableName = key, whid = "T1.W1" });
            var second = (string)await client.Post("NextNumGenService/GenNextNumStr", new { sTableName = key, whid = "T1.W1" });
            Assert.StartsWith("T1", first);
            Assert.NotEqual(first, second);
            Assert.Equal(2, Convert.ToInt32(await Scalar("SELECT NEXT_NUMBER FROM next_number_gen WHERE KEY_NAME = @key", ("@key", key))));

            var (ok, text) = await client.TryPost("NextNumGenService/GenNextNumStr", new { sTableName = Key("NG"), whid = "T1.W1" });
            Assert.False(ok);
            Assert.Contains("NextNumGenService_000004", text);
        }

        [Fact]
        public async Task M9_lpn_numbers_are_generated_for_a_defined_lpn_type_only()
        {
            var client = host.Client;
            var type = Key("LT");
            Assert.True((bool)await client.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "LpnType", SYS_CODE = type, IS_ACTIVE = "Y" }));
            if (await Scalar("SELECT KEY_NAME FROM next_number_gen WHERE KEY_NAME = 'LPN_ID'") == null)
                await client.Post("NextNumberGenService/SaveNextNumberGen", new { KEY_NAME = "LPN_ID", ALPHA_PREFIX = "LP", LEADING_ZEROS = "Y", TOTAL_LENGTH = 8 });

            var lpn = (string)await client.Post("BaseInfoService/GenerateLpnByLpnType", new { lpntype = type });
            Assert.StartsWith(type, lpn);
            Assert.Equal(type, await Scalar("SELECT LPN_TYPE_SC FROM lpn WHERE LPN_ID = @lpn", ("@lpn", lpn)));

            var (ok, text) = await client.TryPost("BaseInfoService/GenerateLpnByLpnType", new { lpntype = Key("LT") });
            Assert.False(ok);
            Assert.Contains("WebApiService_000006", text);
        }
    }
}
