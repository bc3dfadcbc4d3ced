/*
 * Drives the master-data endpoints of a running host over HTTP. Each test posts anonymous objects,
 * dictionaries or JObjects through the host's shared client, then checks the answer and reads the
 * stored rows back with SQL through the Rows and Scalar helpers. Expected row strings join each
 * row's columns with '|', in the order the query's ORDER BY gives. Each test creates most of the
 * owners, SKUs and keys it reads back before checking them. Refusals go through TryPost, which
 * yields a success flag and the response text, where the other calls use the parsed answer of
 * Post.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// Every class in the xUnit "host" collection receives this same fixture, so the host and
        /// its client are shared across these tests.
        /// </summary>
        private readonly HostFixture host;

        /// <summary>
        /// xUnit builds a new instance for each test and injects the one collection fixture each
        /// time, so state kept on this class lasts for one test only while the host itself is
        /// shared.
        /// </summary>
        public MasterDataJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Saves SKUs of two owners in one SaveSku call, where an empty array answer means nothing
        /// was refused. It then expects one sku_pack row per owner/SKU pair on the shared pack, and
        /// expects each barcode to resolve to its SKU when asked together with its own owner.
        /// </summary>
        [Fact]
        public async Task M1_skus_of_two_owners_share_a_pack_and_their_barcodes_turn_into_them()
        {
            var client = host.Client;
            var (ownerA, ownerB) = (await Owner(client), await Owner(client));
            var pack = await Pack(client);
            var (skuA, skuB) = (Key("SK"), Key("SK"));
            Assert.Empty((JArray)await client.Post("SkuService/SaveSku", new[]
            {
                new { OWNER_ID = ownerA, SKU_ID = skuA, SKU_NAME = "sku " + skuA, PACK_ID = pack, WH_ID = "W1" },
                new { OWNER_ID = ownerB, SKU_ID = skuB, SKU_NAME = "sku " + skuB, PACK_ID = pack, WH_ID = "W1" }
            }));
            Assert.Equal("sku " + skuB, (string)(await client.Post("SkuService/GetSkuEditDtoById", new { OWNER_ID = ownerB, SKU_ID = skuB }))["SKU_NAME"]);
            // The expected pairs are sorted in memory so they line up with the rows the query
            // returns ordered by OWNER_ID.
            Assert.Equal(new[] { ownerA + "|" + skuA, ownerB + "|" + skuB }.OrderBy(x => x),
                await Rows("SELECT OWNER_ID, SKU_ID FROM sku_pack WHERE PACK_ID = @pack ORDER BY OWNER_ID", ("@pack", pack)));

            var (barcodeA, barcodeB) = (Key("BC"), Key("BC"));
            // The list is wrapped under barcodeList. The answer is not checked; the effect is read
            // back through GetSkuId below.
            await client.Post("SkuBarcodeService/SaveSkuBarcodeList", new { barcodeList = new[]
            {
                new { OWNER_ID = ownerA, SKU_ID = skuA, BARCODE = barcodeA },
                new { OWNER_ID = ownerB, SKU_ID = skuB, BARCODE = barcodeB }
            } });
            // The lookup is keyed by barcode and owner together, and each pair must return the SKU
            // it was saved on.
            Assert.Equal(skuA, (string)await client.Post("SkuBarcodeService/GetSkuId", new { barcode = barcodeA, ownerId = ownerA }));
            Assert.Equal(skuB, (string)await client.Post("SkuBarcodeService/GetSkuId", new { barcode = barcodeB, ownerId = ownerB }));
        }

        /// <summary>
        /// Reads back the owner the Owner helper made, expecting OWNER_NAME "owner " plus its id.
        /// It then saves two order types in one call and expects them from both the query and the
        /// table in SEQ_NO order.
        /// </summary>
        [Fact]
        public async Task M4_owner_and_owner_type_are_saved_and_found()
        {
            var client = host.Client;
            var owner = await Owner(client);
            Assert.Equal("owner " + owner, (string)(await client.Post("OwnerService/GetOwnerEditDtoById", new { ownerID = owner }))["OWNER_NAME"]);

            var (first, second) = (Key("OT"), Key("OT"));
            Assert.Empty((JArray)await client.Post("OwnerService/SaveOwnerType", new[]
            {
                new { GUID = first, OWNER_ID = owner, TYPE_ID_SC = "ORDER", OWNER_ORDER_TYPE_SC = "10", OWNER_ORDER_TYPE_DESCR = "normal", SEQ_NO = 1m },
                new { GUID = second, OWNER_ID = owner, TYPE_ID_SC = "ORDER", OWNER_ORDER_TYPE_SC = "20", OWNER_ORDER_TYPE_DESCR = "return", SEQ_NO = 2m }
            }));
            var types = (JArray)await client.Post("OwnerService/GetOwnerTypeSettingQueryDTOByParam", Search("OWNER_ID", owner, "SEQ_NO"));
            // The query sorts on SEQ_NO, so the GUID saved with 1 comes before the one saved with
            // 2.
            Assert.Equal(new[] { first, second }, types.Select(t => (string)t["GUID"]));
            Assert.Equal(new[] { "10|normal|1", "20|return|2" },
                await Rows("SELECT OWNER_ORDER_TYPE_SC, OWNER_ORDER_TYPE_DESCR, SEQ_NO FROM owner_type_setting WHERE OWNER_ID = @owner ORDER BY SEQ_NO", ("@owner", owner)));
        }

        /// <summary>
        /// Expects the helper's pack to carry PACK_NAME "pack " plus its id and two levels, EA of 1
        /// and CS of 12, in PACK_LEVEL order. It then saves two UOMs one call at a time, each
        /// answering true.
        /// </summary>
        [Fact]
        public async Task M2_pack_with_its_name_and_levels_and_two_uoms_are_saved_and_read_back()
        {
            var client = host.Client;
            var pack = await Pack(client);
            Assert.Equal("pack " + pack, await Scalar("SELECT PACK_NAME FROM pack WHERE PACK_ID = @pack", ("@pack", pack)));
            var levels = (JArray)await client.Post("PackService/GetPackDetailQueryByParam", Search("PACK_ID", pack, "PACK_LEVEL"));
            // PACK_QTY arrives as a JSON number and is cast through decimal to int, so a stored
            // 12.0 is compared as "CS:12".
            Assert.Equal(new[] { "EA:1", "CS:12" }, levels.Select(l => (string)l["UOM_ID"] + ":" + (int)(decimal)l["PACK_QTY"]));

            var (each, box) = (Key("U"), Key("U"));
            Assert.True((bool)await client.Post("UomService/SaveUom", new { UOM_ID = each, UOM_NAME = "each", UOM_GROUP = "COUNT" }));
            Assert.True((bool)await client.Post("UomService/SaveUom", new { UOM_ID = box, UOM_NAME = "box", UOM_GROUP = "CARTON" }));
            Assert.Equal("box", (string)(await client.Post("UomService/GetUomEditDTOById", new { uomId = box }))["UOM_NAME"]);
            // ORDER BY UOM_ID = @box sorts on a MySQL boolean. The each row compares false (0) and
            // sorts before the box row (1), giving "each|COUNT" then "box|CARTON" whatever the two
            // keys' text is.
            Assert.Equal(new[] { "each|COUNT", "box|CARTON" },
                await Rows("SELECT UOM_NAME, UOM_GROUP FROM uom WHERE UOM_ID IN (@each, @box) ORDER BY UOM_ID = @box", ("@each", each), ("@box", box)));
        }

        /// <summary>
        /// BaseInfoService.UpdatePack, the pack update of the outside interface: a pack sent without levels takes its new name, and
        /// the shelf life sent goes onto the SKU's rule.
        /// </summary>
        [Fact]
        public async Task M2_a_pack_update_without_levels_renames_the_pack_and_stores_the_skus_shelf_life()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var sku = await Sku(client, owner);
            var pack = await Pack(client);

            // Sends one pack without levels, with skuId, ownerId and shelfLifeDays as separate
            // arguments. The answer is an object with EXEC_RESULT and ERROR_MSG rather than a
            // bool.
            var result = await client.Post("BaseInfoService/UpdatePack", new { packdtos = new[] { new { PACK_ID = pack, PACK_NAME = "box of 12" } }, skuId = sku, ownerId = owner, shelfLifeDays = 30m });

            // ERROR_MSG is the assertion message, so a refused update reports the service's
            // reason.
            Assert.True((string)result["EXEC_RESULT"] == "Y", (string)result["ERROR_MSG"]);
            Assert.Equal("box of 12", await Scalar("SELECT PACK_NAME FROM pack WHERE PACK_ID = @pack", ("@pack", pack)));
            // Convert.ToDecimal lets a stored 30 compare equal to 30m whatever numeric type the
            // driver returns for the column.
            Assert.Equal(30m, Convert.ToDecimal(await Scalar("SELECT SHELF_LIFE_DAYS FROM sku_rule WHERE OWNER_ID = @owner AND SKU_ID = @sku", ("@owner", owner), ("@sku", sku))));
        }

        /// <summary>
        /// Saves a parent class and a child under it, then checks the link through both the edit
        /// DTO and the table. It then tries to make the parent its own parent, a save expected to
        /// fail with SkuManage_000714 in the response text.
        /// </summary>
        [Fact]
        public async Task M3_sku_class_is_saved_under_its_parent_and_refused_as_its_own_parent()
        {
            var client = host.Client;
            var parent = Key("CL");
            var child = Key("CL");
            Assert.True((bool)await client.Post("SkuClassService/SaveSkuClass", new { SKU_CLASS_ID = parent, SKU_CLASS_NAME = "food" }));
            Assert.True((bool)await client.Post("SkuClassService/SaveSkuClass", new { SKU_CLASS_ID = child, SKU_CLASS_ID_PARENT = parent, SKU_CLASS_NAME = "fruit" }));
            Assert.Equal(parent, (string)(await client.Post("SkuClassService/GetSkuClassEditDTOById", new { SkuClassId = child }))["SKU_CLASS_ID_PARENT"]);
            // Ordering by SKU_CLASS_ID = @child puts the parent (false) before the child (true).
            // The parent's missing SKU_CLASS_ID_PARENT is expected as an empty field after the
            // '|'.
            Assert.Equal(new[] { "food|", "fruit|" + parent },
                await Rows("SELECT SKU_CLASS_NAME, SKU_CLASS_ID_PARENT FROM sku_class WHERE SKU_CLASS_ID IN (@parent, @child) ORDER BY SKU_CLASS_ID = @child", ("@parent", parent), ("@child", child)));

            // TryPost gives back the success flag and the raw response text, which is then
            // searched for the error code.
            var (ok, text) = await client.TryPost("SkuClassService/SaveSkuClass", new { SKU_CLASS_ID = parent, SKU_CLASS_ID_PARENT = parent });
            Assert.False(ok);
            Assert.Contains("SkuManage_000714", text);
        }

        /// <summary>
        /// A second Save for the same owner and SKU is expected to fail. The search by SKU must
        /// still find exactly one setting, the one whose ID the first Save returned.
        /// </summary>
        [Fact]
        public async Task M3_sku_qc_setting_is_saved_once_per_owner_and_sku()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var sku = await Sku(client, owner);
            var saved = await client.Post("SkuQcSettingService/Save", new { OWNER_ID = owner, SKU_ID = sku });
            var found = (JArray)await client.Post("SkuQcSettingService/Search", Search("SKU_ID", sku, "ID"));
            // Assert.Single both checks that there is one match and returns it, so its ID can be
            // compared with the saved one.
            Assert.Equal((string)saved["ID"], (string)Assert.Single(found)["ID"]);

            var (ok, _) = await client.TryPost("SkuQcSettingService/Save", new { OWNER_ID = owner, SKU_ID = sku });
            Assert.False(ok);
            Assert.Single((JArray)await client.Post("SkuQcSettingService/Search", Search("SKU_ID", sku, "ID")));
        }

        /// <summary>
        /// Puts two SKUs of one owner into a substitution group with coefficients 1 and 2. A third
        /// SKU of another owner must keep an empty SUBSTITUTE_CODE_GROUP in sku_rule, and
        /// sku_replace must get one row naming both grouped SKUs.
        /// </summary>
        [Fact]
        public async Task M3_substitution_group_is_written_on_its_own_owners_skus_only()
        {
            var client = host.Client;
            var (owner, other) = (await Owner(client), await Owner(client));
            var (first, second, others) = (await Sku(client, owner), await Sku(client, owner), await Sku(client, other));
            var group = Key("SG");
            // SaveskuReplaceEdit answers with the group code it saved under, which must be the one
            // sent.
            Assert.Equal(group, (string)await client.Post("SkuReplaceService/SaveskuReplaceEdit", new
            {
                SUBSTITUTE_CODE_GROUP = group,
                GROUP_DESCRIBE = "substitutes " + group,
                OWNER_ID = owner,
                SKU_ID1 = first,
                REPLACE_MODULUS1 = 1m,
                SKU_ID2 = second,
                REPLACE_MODULUS2 = 2m
            }));
            // The other owner's SKU has no group, so its expected string ends at the '|'. The list
            // is sorted to match ORDER BY SKU_ID.
            Assert.Equal(new[] { first + "|" + group, second + "|" + group, others + "|" }.OrderBy(x => x),
                await Rows("SELECT SKU_ID, SUBSTITUTE_CODE_GROUP FROM sku_rule WHERE SKU_ID IN (@a, @b, @c) ORDER BY SKU_ID", ("@a", first), ("@b", second), ("@c", others)));
            Assert.Equal($"substitutes {group}|{owner}|{first}|{second}",
                Assert.Single(await Rows("SELECT GROUP_DESCRIBE, OWNER_ID, SKU_ID1, SKU_ID2 FROM sku_replace WHERE SUBSTITUTE_CODE_GROUP = @id", ("@id", group))));
        }

        /// <summary>
        /// Saves two lifecycle masters and expects the stored repetitions to depend on ENTITY_TYPE.
        /// It then saves two status changes and checks what the two validators answer for existing
        /// data.
        /// </summary>
        [Fact]
        public async Task M3_lifecycles_and_their_status_changes_are_saved_once_per_process()
        {
            var client = host.Client;
            var (first, second) = (Key("LC"), Key("LC"));
            await client.Post("LifecycleService/SaveLifeCycleMaster", new { PROCESS_ID = first, ENTITY_TYPE = "1", NUMBER_OF_REPETITIONS = "3" });
            await client.Post("LifecycleService/SaveLifeCycleMaster", new { PROCESS_ID = second, ENTITY_TYPE = "0", NUMBER_OF_REPETITIONS = "3" });
            // Both processes send NUMBER_OF_REPETITIONS "3", yet the ENTITY_TYPE "0" process is
            // expected back with it empty. Ordering by PROCESS_ID = @b lists the first process
            // before the second.
            Assert.Equal(new[] { first + "|1|3", second + "|0|" },
                await Rows("SELECT PROCESS_ID, ENTITY_TYPE, NUMBER_OF_REPETITIONS FROM lifecycle WHERE PROCESS_ID IN (@a, @b) ORDER BY PROCESS_ID = @b", ("@a", first), ("@b", second)));
            // CreateValidateLifeCycla is expected to answer false for a PROCESS_ID that was just
            // saved.
            Assert.False((bool)await client.Post("LifecycleService/CreateValidateLifeCycla", new { PROCESS_ID = first }));

            await client.Post("LifecycleService/SaveLifeCycleDetail", new { PROCESS_ID = first, CHG_TYPE = "IN", STATUS = "10" });
            await client.Post("LifecycleService/SaveLifeCycleDetail", new { PROCESS_ID = first, CHG_TYPE = "OUT", STATUS = "20" });
            Assert.Equal(new[] { "IN|10", "OUT|20" }, await Rows("SELECT CHG_TYPE, STATUS FROM lifecycle_detail WHERE PROCESS_ID = @a ORDER BY STATUS", ("@a", first)));
            // CreateValidateLifeCyclaDetail is expected to answer true for the IN/10 pair saved
            // above.
            Assert.True((bool)await client.Post("LifecycleService/CreateValidateLifeCyclaDetail", new { PROCESS_ID = first, CHG_TYPE = "IN", STATUS = "10" }));
        }

        /// <summary>
        /// Builds a pick face with IS_MIXSKU "N" and imports replenishment settings for two SKUs on
        /// it. The first SKU's 2/8 limits are expected in sku_replenishment, while the second SKU
        /// is refused with BaseInfoService_000116.
        /// </summary>
        [Fact]
        public async Task M3_an_import_of_replenishment_settings_of_two_skus_on_one_pick_face_that_mixes_no_skus_keeps_the_first_and_refuses_the_second()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var (first, second) = (await Sku(client, owner), await Sku(client, owner));
            var face = Key("PF");
            Assert.True((bool)await client.Post("LocationService/SaveLocation", new { model = new { LOC = face, LOC_NAME = "face " + face, LOC_USAGE_SC = "PICK", LOC_VAILDATION = "10", IS_MIXSKU = "N", IS_ACTIVE = "Y", STATUS = "OK" } }));

            // Select gives both settings the same owner, location and PICK usage, and operation is
            // sent empty. The answer lists only the refused items, each with its DATA and
            // ERROR_MSG.
            var refused = (JArray)await client.Post("BaseInfoService/SaveSkuReplenishment", new
            {
                operation = "",
                importData = new[] { new { SKU_ID = first, LOC_MIN_QTY = 2m, LOC_MAX_QTY = 8m }, new { SKU_ID = second, LOC_MIN_QTY = 3m, LOC_MAX_QTY = 6m } }
                    .Select(s => new { OWNER_ID = owner, s.SKU_ID, LOC = face, TO_LOC_USAGE = "PICK", s.LOC_MIN_QTY, s.LOC_MAX_QTY })
            });

            // Tuples compare element by element, so one assertion checks both that the single
            // refused item is the second SKU and that its message carries the expected code.
            Assert.Equal((second, "BaseInfoService_000116"), ((string)Assert.Single(refused)["DATA"]["SKU_ID"], (string)refused[0]["ERROR_MSG"]));
            Assert.Equal(new[] { $"{first}|2|8" }, await Rows("SELECT SKU_ID, LOC_MIN_QTY, LOC_MAX_QTY FROM sku_replenishment WHERE LOC = @face", ("@face", face)));
        }

        /// <summary>
        /// Each SaveSkuStore is expected to fill SKU_NAME and CUSTOMER_NAME from the saved SKU and
        /// customer and to set SKU_STORE_STATUS to 10. A store row without CUSTOMER_ID is refused
        /// with that field named in the text. Vendor links are then saved and read back with their
        /// names and vendor SKU codes.
        /// </summary>
        [Fact]
        public async Task M3_a_customers_store_skus_and_the_skus_vendor_links_are_saved_with_their_names()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var (first, second) = (await Sku(client, owner), await Sku(client, owner));
            var customer = Key("CU");
            Assert.True((bool)await client.Post("CustomersService/SaveCustomer", new { CUSTOMER_ID = customer, CUSTOMER_NAME = "shop " + customer }));
            // Each row is wrapped under data. CUSTOMER_SKU_ID is "C-" plus the SKU id, so the two
            // rows differ and sort the same way as the expected list.
            foreach (var sku in new[] { first, second })
                await client.Post("SkuStoreService/SaveSkuStore", new { data = new { OWNER_ID = owner, SKU_ID = sku, CUSTOMER_ID = customer, CUSTOMER_SKU_ID = "C-" + sku } });
            Assert.Equal(new[] { $"C-{first}|sku {first}|shop {customer}|10", $"C-{second}|sku {second}|shop {customer}|10" }.OrderBy(x => x),
                await Rows("SELECT CUSTOMER_SKU_ID, SKU_NAME, CUSTOMER_NAME, SKU_STORE_STATUS FROM sku_store WHERE CUSTOMER_ID = @c ORDER BY CUSTOMER_SKU_ID", ("@c", customer)));
            // Only OWNER_ID and SKU_ID are sent, and the refusal text is expected to mention
            // CUSTOMER_ID.
            var (ok, text) = await client.TryPost("SkuStoreService/SaveSkuStore", new { data = new { OWNER_ID = owner, SKU_ID = first } });
            Assert.False(ok);
            Assert.Contains("CUSTOMER_ID", text);

            var vendor = Key("VE");
            foreach (var sku in new[] { first, second })
                await client.Post("SkuRelatedVendorService/SaveSkuRelateVendor", new { skuVendorDTO = new { OWNER_ID = owner, SKU_ID = sku, VENDOR_ID = vendor, VENDOR_NAME = "maker " + vendor, VENDOR_SKU_ID = "V-" + sku } });
            // VENDOR_NAME goes in with each link and is expected back as sent. The expected rows
            // are sorted to match ORDER BY SKU_ID.
            Assert.Equal(new[] { $"{first}|maker {vendor}|V-{first}", $"{second}|maker {vendor}|V-{second}" }.OrderBy(x => x),
                await Rows("SELECT SKU_ID, VENDOR_NAME, VENDOR_SKU_ID FROM sku_related_vendor WHERE VENDOR_ID = @v ORDER BY SKU_ID", ("@v", vendor)));
        }

        /// <summary>
        /// Uses one key for a customer, a vendor and a carrier. The test expects the same key to
        /// save in all three services and each edit DTO to return its own name.
        /// </summary>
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

        /// <summary>
        /// SaveContainer answers with the id it saved, while SaveCarton answers true. Both are then
        /// read back through their edit DTOs, and the cartons also through the table, where ORDER
        /// BY LENGTH puts 30 before 60.
        /// </summary>
        [Fact]
        public async Task M9_container_and_carton_are_saved_and_found()
        {
            var client = host.Client;
            var container = Key("CT");
            Assert.Equal(container, (string)await client.Post("ContainerService/SaveContainer", new { CONTAINER_ID = container, CONTAINER_TYPE = "PALLET" }));
            Assert.Equal("PALLET", (string)(await client.Post("ContainerService/GetContainerEditDTOById", new { ContainerId = container }))["CONTAINER_TYPE"]);

            var (small, large) = (Key("CA"), Key("CA"));
            Assert.True((bool)await client.Post("CartonService/SaveCarton", new { CARTON_ID = small, CARTON_TYPE = "BOX", LENGTH = 30m, WIDTH = 20m, HEIGHT = 10m }));
            Assert.True((bool)await client.Post("CartonService/SaveCarton", new { CARTON_ID = large, CARTON_TYPE = "BOX", LENGTH = 60m, WIDTH = 40m, HEIGHT = 35m }));
            // LENGTH is cast to decimal, so the JSON number compares with 60m.
            Assert.Equal(60m, (decimal)(await client.Post("CartonService/GetCartonEditDTOById", new { CartonId = large }))["LENGTH"]);
            Assert.Equal(new[] { "BOX|30|20|10", "BOX|60|40|35" },
                await Rows("SELECT CARTON_TYPE, LENGTH, WIDTH, HEIGHT FROM carton WHERE CARTON_ID IN (@small, @large) ORDER BY LENGTH", ("@small", small), ("@large", large)));
        }

        /// <summary>
        /// Saves one template with two detail lines in a single SaveLotTemplate call, where an
        /// empty array means none was refused. It then saves two codes in one lot attribute group
        /// and reads one back by group and code.
        /// </summary>
        [Fact]
        public async Task M10_lot_template_and_lot_attribute_code_are_saved_and_found()
        {
            var client = host.Client;
            var template = Key("LT");
            // Each detail line repeats the template's LOT_TEMPLATE_ID. The lines come back ordered
            // by LOT_ATTR_SEQNO 1 and 2.
            Assert.Empty((JArray)await client.Post("LotTemplateService/SaveLotTemplate", new[]
            {
                new
                {
                    LOT_TEMPLATE_ID = template,
                    LotTemplateDetailList = new[]
                    {
                        new { LOT_TEMPLATE_ID = template, LOT_ATTR_FIELD = "LOT_ATTR01", LOT_ATTR_LABEL = "production date", LOT_ATTR_TYPE = "DATE", LOT_ATTR_MANDATORY_IN = "Y", LOT_ATTR_SEQNO = 1m },
                        new { LOT_TEMPLATE_ID = template, LOT_ATTR_FIELD = "LOT_ATTR02", LOT_ATTR_LABEL = "batch", LOT_ATTR_TYPE = "TEXT", LOT_ATTR_MANDATORY_IN = "N", LOT_ATTR_SEQNO = 2m }
                    }
                }
            }));
            Assert.Equal(template, (string)(await client.Post("LotTemplateService/GetLotTemplateEditDTOById", new { LotTemplateId = template }))["LOT_TEMPLATE_ID"]);
            Assert.Equal(new[] { "LOT_ATTR01|production date|DATE|Y", "LOT_ATTR02|batch|TEXT|N" },
                await Rows("SELECT LOT_ATTR_FIELD, LOT_ATTR_LABEL, LOT_ATTR_TYPE, LOT_ATTR_MANDATORY_IN FROM lot_template_detail WHERE LOT_TEMPLATE_ID = @id ORDER BY LOT_ATTR_SEQNO", ("@id", template)));

            var group = Key("GR");
            Assert.True((bool)await client.Post("LotAttributeCodeService/SaveLotAttributeCode", new { GROUP_ID = group, CODE_ID = "C1", GROUP_NAME = "group " + group, CODE_NAME = "red" }));
            Assert.True((bool)await client.Post("LotAttributeCodeService/SaveLotAttributeCode", new { GROUP_ID = group, CODE_ID = "C2", GROUP_NAME = "group " + group, CODE_NAME = "blue" }));
            // The lookup takes both groupId and codeId, and the GROUP_NAME saved with C2 is read
            // back from it.
            var code = await client.Post("LotAttributeCodeService/GetLotAttributeCodeEditDTOById", new { groupId = group, codeId = "C2" });
            Assert.Equal("group " + group, (string)code["GROUP_NAME"]);
            Assert.Equal(new[] { "C1|red", "C2|blue" }, await Rows("SELECT CODE_ID, CODE_NAME FROM lot_attribute_code WHERE GROUP_ID = @id ORDER BY CODE_ID", ("@id", group)));
        }

        /// <summary>
        /// The facade (BaseInfoService.SaveLotTemplate) saves each template on its own: one whose detail line has no
        /// attribute field is refused, and the next template of the batch is saved and answered as saved, while the
        /// refused one leaves no header behind.
        /// </summary>
        [Fact]
        public async Task M10_the_facade_refuses_a_template_whose_detail_line_has_no_field_and_still_saves_the_next_one()
        {
            var client = host.Client;
            var (refused, saved) = (Key("LT"), Key("LT"));
            // Template builds each item as a JObject so it can carry a "$type" property naming
            // LotTemplateEditDTO, a name an anonymous type cannot have. With field null the detail
            // line simply lacks LOT_ATTR_FIELD instead of carrying a null.
            JObject Template(string id, string field)
            {
                var line = new JObject { ["LOT_TEMPLATE_ID"] = id, ["LOT_ATTR_LABEL"] = "batch" };
                if (field != null) line["LOT_ATTR_FIELD"] = field;
                return new JObject { ["$type"] = "LotTemplateEditDTO", ["LOT_TEMPLATE_ID"] = id, ["IS_ACTIVE"] = "Y", ["LotTemplateDetailList"] = new JArray(line) };
            }
            // The refused template is sent first, so the saved one is handled after a refusal
            // within the same batch.
            var failed = (JArray)await client.Post("BaseInfoService/SaveLotTemplate", new { operation = "", objectList = new[] { Template(refused, null), Template(saved, "LOT_ATTR02") } });
            // The answer holds one entry per refused template, and that entry's first element
            // carries the template's LOT_TEMPLATE_ID.
            Assert.Equal(refused, (string)Assert.Single(failed)[0]["LOT_TEMPLATE_ID"]);
            // Querying both ids with IN and finding only the saved one shows that no lot_template
            // row exists for the refused id.
            Assert.Equal(new[] { saved + "|Y" }, await Rows("SELECT LOT_TEMPLATE_ID, IS_ACTIVE FROM lot_template WHERE LOT_TEMPLATE_ID IN (@a, @b)", ("@a", refused), ("@b", saved)));
            Assert.Equal(new[] { saved + "|LOT_ATTR02|batch" },
                await Rows("SELECT LOT_TEMPLATE_ID, LOT_ATTR_FIELD, LOT_ATTR_LABEL FROM lot_template_detail WHERE LOT_TEMPLATE_ID IN (@a, @b)", ("@a", refused), ("@b", saved)));
        }

        /// <summary>
        /// Adds two attributes to the template of an inbound SKU: LOT_ATTR02 from
        /// RECEIPT.RECEIPT_TYPE_SC and LOT_ATTR05 from SKU.SKU_NAME, both with IS_REPLACE "Y". It
        /// then auto-receives a receipt and checks those two lot fields on the received history
        /// row.
        /// </summary>
        [Fact]
        public async Task M10_lot_template_attributes_fill_the_received_lot_from_the_receipt_and_the_sku()
        {
            var client = host.Client;
            InboundData.ReceivingRules();
            var goods = InboundData.NewGoods();
            // The template is the one the goods' SKU already points at, so attributes added to it
            // bear on the receipt created below.
            var template = (string)await Scalar("SELECT LOT_TEMPLATE_ID FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s", ("@o", goods.Owner), ("@s", goods.Sku));
            Assert.Empty((JArray)await client.Post("LotTemplateService/SaveLotTemplate", new[]
            {
                new
                {
                    LOT_TEMPLATE_ID = template,
                    LotTemplateAttributes = new[]
                    {
                        new { GUID = Key("TA"), LOT_TEMPLATE_ID = template, LOT_ATTR_FIELD = "LOT_ATTR02", TABLE_NAME_SC = "RECEIPT", FIELD_NAME = "RECEIPT_TYPE_SC", IS_REPLACE = "Y", IS_ACTIVE = "Y" },
                        new { GUID = Key("TA"), LOT_TEMPLATE_ID = template, LOT_ATTR_FIELD = "LOT_ATTR05", TABLE_NAME_SC = "SKU", FIELD_NAME = "SKU_NAME", IS_REPLACE = "Y", IS_ACTIVE = "Y" }
                    }
                }
            }));
            Assert.Equal(new[] { "LOT_ATTR02|RECEIPT|RECEIPT_TYPE_SC|Y", "LOT_ATTR05|SKU|SKU_NAME|Y" },
                await Rows("SELECT LOT_ATTR_FIELD, TABLE_NAME_SC, FIELD_NAME, IS_REPLACE FROM lot_template_attribute WHERE LOT_TEMPLATE_ID = @t ORDER BY LOT_ATTR_FIELD", ("@t", template)));

            // The receipt is made in status 20, expecting 5 units, not palletized.
            var receiptId = InboundData.NewReceipt(goods, status: 20, expected: 5, palletized: false);
            var received = (JArray)await client.Post("ReceiptReceivingAppService/AutoReceivingAsPossible", new { receiptId });
            // Every line of the answer must report IS_OK "Y", and a failing line shows its
            // ERROR_MSG.
            Assert.All(received, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // Assert.Single requires exactly one history row for the receipt. Its LOT_ATTR02 is
            // expected to be "PO" and its LOT_ATTR05 the goods' SKU id.
            Assert.Equal("PO|" + goods.Sku, Assert.Single(await Rows("SELECT LOT_ATTR02, LOT_ATTR05 FROM receipt_detail_history WHERE RECEIPT_ID = @r", ("@r", receiptId))));
        }

        /// <summary>
        /// Saves a BOM for the kit with component lines part ×2 and other ×3 and checks header and
        /// lines in the tables. It then syncs two further BOMs twice through the facade.
        /// </summary>
        [Fact]
        public async Task M11_bom_and_its_two_component_lines_are_saved_with_their_quantities_and_two_synced_boms_are_stored_and_renamed()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var kit = await Sku(client, owner);
            var part = await Sku(client, owner);
            var bom = Key("BM");
            Assert.True((bool)await client.Post("BomService/SaveBom", new { BOM_ID = bom, OWNER_ID = owner, SKU_ID = kit }));
            var other = await Sku(client, owner);
            Assert.True((bool)await client.Post("BomService/SaveBomDetail", new { BOM_ID = bom, LINE_ID = 1m, COMPONENT_SKU_ID = part, BOM_QTY = 2m }));
            Assert.True((bool)await client.Post("BomService/SaveBomDetail", new { BOM_ID = bom, LINE_ID = 2m, COMPONENT_SKU_ID = other, BOM_QTY = 3m }));

            Assert.Equal(kit, await Scalar("SELECT SKU_ID FROM bom WHERE BOM_ID = @id", ("@id", bom)));
            // Ordering by BOM_QTY puts the line of 2 before the line of 3.
            Assert.Equal(new[] { part + "|2", other + "|3" }, await Rows("SELECT COMPONENT_SKU_ID, BOM_QTY FROM bom_detail WHERE BOM_ID = @id ORDER BY BOM_QTY", ("@id", bom)));

            // Two BOMs synced by BaseInfoService.SyncBom take the owner's SKU owner, as SaveBom's do; a second sync renames
            // them as the field settings (Suite:FieldSettings) let it, and BOM_UDF1, which they forbid it to cover, keeps its value.
            var (first, second) = (Key("BM"), Key("BM"));
            // Sync builds two BomEditDTO JObjects, (first, kit) and (second, part), each with
            // BOM_NAME set to name plus its id and BOM_UDF1 set to udf. The service answers with a
            // JSON string, which is parsed into the array of per-item results.
            async Task<JArray> Sync(string name, string udf) => JArray.Parse((string)await client.Post("BaseInfoService/SyncBom", new
            {
                list = new[] { (first, kit), (second, part) }.Select(b => new JObject(new JProperty("$type", "BomEditDTO"),
                    new JProperty("BOM_ID", b.Item1), new JProperty("BOM_NAME", name + b.Item1), new JProperty("BOM_UDF1", udf), new JProperty("OWNER_ID", owner), new JProperty("SKU_ID", b.Item2)))
            }));
            // The first sync stores the two BOMs with names "bom …" and BOM_UDF1 "first".
            Assert.All(await Sync("bom ", "first"), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal(new[] { $"{first}|bom {first}|{owner}|{kit}", $"{second}|bom {second}|{owner}|{part}" }.OrderBy(b => b),
                await Rows("SELECT BOM_ID, BOM_NAME, SKU_OWNER_ID, SKU_ID FROM bom WHERE BOM_ID IN (@a, @b) ORDER BY BOM_ID", ("@a", first), ("@b", second)));
            // Sends the same two ids again, and both must still report IS_OK "Y".
            Assert.All(await Sync("renamed ", "second"), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal(new[] { $"{first}|renamed {first}|first", $"{second}|renamed {second}|first" }.OrderBy(b => b),
                await Rows("SELECT BOM_ID, BOM_NAME, BOM_UDF1 FROM bom WHERE BOM_ID IN (@a, @b) ORDER BY BOM_ID", ("@a", first), ("@b", second)));
        }

        /// <summary>
        /// Syncs two BOMs, each with its header and two component lines, in one SyncBomInfo call.
        /// It expects all results to report IS_OK "Y" and both headers and all four lines to be
        /// stored.
        /// </summary>
        [Fact]
        public async Task M11_two_boms_synced_with_their_component_lines_by_sync_bom_info_are_stored_with_their_lines()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var (kit, kit2, part, other) = (await Sku(client, owner), await Sku(client, owner), await Sku(client, owner), await Sku(client, owner));
            var (first, second) = (Key("BM"), Key("BM"));
            // Info returns a dictionary so the "$type" key can sit beside Bom and Details. The
            // lines get qty and qty + 1, so first (2) gets 2 and 3 and second (4) gets 4 and 5.
            object Info(string bom, string sku, decimal qty) => new Dictionary<string, object>
            {
                ["$type"] = "BomInfo", ["Bom"] = new { BOM_ID = bom, BOM_NAME = "bom " + bom, OWNER_ID = owner, SKU_OWNER_ID = owner, SKU_ID = sku },
                ["Details"] = new[] { new { LINE_ID = 1m, COMPONENT_SKU_ID = part, BOM_QTY = qty }, new { LINE_ID = 2m, COMPONENT_SKU_ID = other, BOM_QTY = qty + 1 } }
            };

            var synced = JArray.Parse((string)await client.Post("BaseInfoService/SyncBomInfo", new { list = new[] { Info(first, kit, 2), Info(second, kit2, 4) } }));

            Assert.All(synced, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal(new[] { $"{first}|bom {first}|{kit}", $"{second}|bom {second}|{kit2}" }.OrderBy(b => b), await Rows("SELECT BOM_ID, BOM_NAME, SKU_ID FROM bom WHERE BOM_ID IN (@a, @b) ORDER BY BOM_ID", ("@a", first), ("@b", second)));
            // Ordering all four lines by BOM_QTY gives 2, 3, 4, 5, which is the order of the
            // expected list.
            Assert.Equal(new[] { $"{first}|{part}|2", $"{first}|{other}|3", $"{second}|{part}|4", $"{second}|{other}|5" },
                await Rows("SELECT BOM_ID, COMPONENT_SKU_ID, BOM_QTY FROM bom_detail WHERE BOM_ID IN (@a, @b) ORDER BY BOM_QTY", ("@a", first), ("@b", second)));
        }

        /// <summary>
        /// Saves a receipt flow with steps 20 arrival and 40 receiving, and an order flow with
        /// steps 20 allocate and 60 pick. For each, it checks the header type and description, the
        /// steps in SEQ_NO order, and for the receipt flow the RECEIPT_OPERATION_FLOW summary text.
        /// </summary>
        [Fact]
        public async Task M5_owner_receipt_and_order_flows_keep_their_types_steps_and_summary()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var flow = Key("RP");
            Assert.True((bool)await client.Post("OwnerService/SaveOwnerRpFlow", new
            {
                ORPS_GUID = flow,
                OWNER_ID = owner,
                WH_ID = "W1",
                RECEIPT_TYPE_SC = "PO",
                RECEIPT_TYPE_DESCR = "purchase",
                RpSettingList = new[]
                {
                    new { ORPS_GUID = flow, EXECUTE_STEP_SC = 20, EXECUTE_STEP_DESCR = "arrival", SEQ_NO = 1m },
                    new { ORPS_GUID = flow, EXECUTE_STEP_SC = 40, EXECUTE_STEP_DESCR = "receiving", SEQ_NO = 2m }
                }
            }));
            var steps = (JArray)await client.Post("OwnerService/GetOwnerRPSettingListQueryByParam", Search("ORPS_GUID", flow, "SEQ_NO"));
            // The step codes are cast to int because the query returns them as JSON numbers.
            Assert.Equal(new[] { 20, 40 }, steps.Select(x => (int)x["EXECUTE_STEP_SC"]));
            Assert.Equal(new[] { "20|arrival", "40|receiving" }, await Rows("SELECT EXECUTE_STEP_SC, EXECUTE_STEP_DESCR FROM owner_rp_setting_list WHERE ORPS_GUID = @id ORDER BY SEQ_NO", ("@id", flow)));
            Assert.Equal("PO|purchase", Assert.Single(await Rows("SELECT RECEIPT_TYPE_SC, RECEIPT_TYPE_DESCR FROM owner_rp_setting WHERE ORPS_GUID = @id", ("@id", flow))));
            var summary = (string)await Scalar("SELECT RECEIPT_OPERATION_FLOW FROM owner_rp_setting WHERE ORPS_GUID = @id", ("@id", flow));
            // Comparing IndexOf positions requires the summary to name arrival ahead of receiving.
            // The summary itself is the failure message.
            Assert.True(summary.IndexOf("arrival") < summary.IndexOf("receiving"), summary);

            var order = Key("OP");
            Assert.True((bool)await client.Post("OwnerService/SaveOwnerOpFlow", new
            {
                OOPS_GUID = order,
                OWNER_ID = owner,
                WH_ID = "W1",
                ORDER_TYPE_SC = "SO",
                ORDER_TYPE_DESCR = "sales",
                OpSettingList = new[]
                {
                    new { OOPS_GUID = order, EXECUTE_STEP_SC = 20, EXECUTE_STEP_DESCR = "allocate", SEQ_NO = 1m },
                    new { OOPS_GUID = order, EXECUTE_STEP_SC = 60, EXECUTE_STEP_DESCR = "pick", SEQ_NO = 2m }
                }
            }));
            Assert.Equal("SO|sales", Assert.Single(await Rows("SELECT ORDER_TYPE_SC, ORDER_TYPE_DESCR FROM owner_op_setting WHERE OOPS_GUID = @id", ("@id", order))));
            // SEQ_NO values 1 and 2 are expected back beside each step.
            Assert.Equal(new[] { "20|allocate|1", "60|pick|2" }, await Rows("SELECT EXECUTE_STEP_SC, EXECUTE_STEP_DESCR, SEQ_NO FROM owner_op_setting_list WHERE OOPS_GUID = @id ORDER BY SEQ_NO", ("@id", order)));
        }

        /// <summary>
        /// Saves two zones, then builds locations in the first one and expects three of them. It
        /// puts one location on hold with a reason.
        /// </summary>
        [Fact]
        public async Task M7_locations_are_batch_built_in_a_zone_and_held()
        {
            var client = host.Client;
            var (zone, other) = (Key("ZN"), Key("ZN"));
            Assert.True((bool)await client.Post("ZoneService/SaveZone", new { ZONE_ID = zone, ZONE_NAME = "cold room" }));
            Assert.True((bool)await client.Post("ZoneService/SaveZone", new { ZONE_ID = other, ZONE_NAME = "dry room" }));
            Assert.Equal(new[] { "cold room", "dry room" }, await Rows("SELECT ZONE_NAME FROM zone WHERE ZONE_ID IN (@a, @b) ORDER BY ZONE_NAME", ("@a", zone), ("@b", other)));
            // The remainder of % 900000000 lies in 0..899999999, and adding 100000000 keeps the
            // prefix at nine digits. For example, a remainder of 5 gives 100000005.
            var prefix = (Math.Abs(Guid.NewGuid().GetHashCode()) % 900000000 + 100000000).ToString();
            // The field before the first '|' is the separator used in the built codes, as prefix +
            // "-01" shows. The later '#'-separated segments start with the fixed nine-digit
            // prefix, and the last three are marked empty.
            var built = (JArray)await client.Post("LocationService/SaveBuildLocation", new
            {
                dataList = $"-|x#数字#9#{prefix}#{prefix}|x#数字#2#1#3|x#empty#empty#empty#empty|x#empty#empty#empty#empty|x#empty#empty#empty#empty",
                locInfo = new { LOC_TEMPLATE_ID = "T1", ZONE_ID = zone }
            });
            // The whole build answers with a single result, which must report IS_OK "Y".
            Assert.Equal("Y", (string)Assert.Single(built)["IS_OK"]);
            // MySQL returns COUNT(*) as a 64-bit integer, hence the 3L.
            Assert.Equal(3L, await Scalar("SELECT COUNT(*) FROM location WHERE ZONE_ID = @zone", ("@zone", zone)));

            // listKey names one built location. The status "Hold" and reason "count" are expected
            // in STATUS and STATUS_REASON.
            await client.Post("LocationService/BatchModifyLocstatus", new { listKey = new[] { prefix + "-01" }, status = "Hold", statusRes = "count" });
            Assert.Equal("Hold", await Scalar("SELECT STATUS FROM location WHERE LOC = @loc", ("@loc", prefix + "-01")));
            Assert.Equal("count", await Scalar("SELECT STATUS_REASON FROM location WHERE LOC = @loc", ("@loc", prefix + "-01")));
        }

        /// <summary>
        /// Creates one passage, then imports two locations through the facade: one in that passage
        /// and one in a passage 100000 higher. Only the first is expected to be stored, with its
        /// passage, and the second is reported as failed.
        /// </summary>
        [Fact]
        public async Task M7_an_import_of_two_locations_stores_the_one_in_a_known_passage_and_refuses_the_other()
        {
            var client = host.Client;
            var (zone, known, unknown) = (Key("ZN"), Key("LC"), Key("LC"));
            // The remainder lies in 0..99999, so passage is 1..100000 and passage + 100000 is
            // 100001..200000, outside what this expression yields. For example, a remainder of
            // 12345 gives 12346 and 112346.
            var passage = Math.Abs(Guid.NewGuid().GetHashCode()) % 100000 + 1;
            await client.Post("PassageService/Create", new { editDto = new { PASSAGE_ID = passage, PASSAGE_NAME = "aisle " + passage, STATUS = "OK" } });
            var failed = (JArray)await client.Post("BaseInfoService/SaveLocationInfo", new
            {
                operation = "",
                objectList = new[] { (loc: known, passage), (loc: unknown, passage: passage + 100000) }.Select(l => new Dictionary<string, object>
                {
                    ["$type"] = "LocationEditDTO", ["LOC"] = l.loc, ["ZONE_ID"] = zone, ["LOC_TEMPLATE_ID"] = "T1", ["IS_ACTIVE"] = "Y", ["PASSAGE"] = l.passage
                })
            });
            // The single failed entry's first element carries the refused LOC.
            Assert.Equal(unknown, (string)Assert.Single(failed)[0]["LOC"]);
            Assert.Equal(new[] { known + "|" + passage }, await Rows("SELECT LOC, PASSAGE FROM location WHERE ZONE_ID = @zone", ("@zone", zone)));
        }

        /// <summary>
        /// Changes the status of one known and one unknown passage in one call. The call is
        /// expected to fail with the unknown id in its text while the known passage stays "OK".
        /// </summary>
        [Fact]
        public async Task M7_a_status_change_of_a_known_and_an_unknown_passage_is_refused_whole_and_leaves_the_known_one_unchanged()
        {
            var client = host.Client;
            var passage = Math.Abs(Guid.NewGuid().GetHashCode()) % 100000 + 1;
            // Saves "Hold" under the LocStatus code type before it is used as the new status. The
            // answer of this save is not checked.
            await client.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "LocStatus", SYS_CODE = "Hold", SEQ_NO = 2, IS_ACTIVE = "Y" });
            await client.Post("PassageService/Create", new { editDto = new { PASSAGE_ID = passage, PASSAGE_NAME = "aisle " + passage, STATUS = "OK" } });

            // Both ids go in one request, so the unchanged known passage shows that the whole
            // change was refused, not just the unknown part.
            var (ok, error) = await client.TryPost("PassageAppService/ModifyPassageStatus", new { passageIds = new[] { passage, passage + 100000 }, status = "Hold" });
            Assert.False(ok);
            Assert.Contains((passage + 100000).ToString(), error);
            Assert.Equal(new[] { passage + "|OK" }, await Rows("SELECT PASSAGE_ID, STATUS FROM passage WHERE PASSAGE_ID = @p", ("@p", passage)));
        }

        /// <summary>
        /// Imports two pick routes, each with one main container, then deletes one route by its
        /// database ID.
        /// </summary>
        [Fact]
        public async Task M7_an_import_of_two_pick_routes_keeps_their_containers_and_one_is_deleted_by_its_id()
        {
            var client = host.Client;
            var (first, second, box) = (Key("PR"), Key("PR"), Key("CT"));
            // Registers the box code under ContainersType with description "box", which the
            // container rows are then expected to carry as CONTAINER_DESCRIPTION.
            await client.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "ContainersType", SYS_CODE = box, SYS_CODE_DESCR_CH = "box", SEQ_NO = 1, IS_ACTIVE = "Y" });
            Assert.Empty((JArray)await client.Post("LocationPickRouteService/Import", new
            {
                data = new[] { first, second }.Select((route, i) => new Dictionary<string, object>
                {
                    ["$type"] = "LocationPickRouteEditDTO", ["PICK_ROUTE_ID"] = route, ["PICK_ROUTE_NAME"] = "route " + i,
                    ["PickRouteContainers"] = new[] { new { PICK_ROUTE_ID = route, CONTAINER_SYS_CODE = box, VOLUME_LIMIT = 3 + i, IS_MAIN = "Y" } }
                })
            }));
            Assert.Equal(new[] { $"{first}|box|3", $"{second}|box|4" },
                await Rows("SELECT PICK_ROUTE_ID, CONTAINER_DESCRIPTION, VOLUME_LIMIT FROM location_pick_route_container WHERE CONTAINER_SYS_CODE = @box ORDER BY VOLUME_LIMIT", ("@box", box)));
            // Delete takes the route's numeric ID, sent as a string, not its PICK_ROUTE_ID.
            // Deleting the first route leaves only "route 1".
            var id = await Scalar("SELECT ID FROM location_pick_route WHERE PICK_ROUTE_ID = @first", ("@first", first));
            await client.Post("LocationPickRouteService/Delete", new { ids = id.ToString() });
            Assert.Equal(new[] { "route 1" }, await Rows("SELECT PICK_ROUTE_NAME FROM location_pick_route WHERE PICK_ROUTE_ID IN (@a, @b)", ("@a", first), ("@b", second)));
        }

        /// <summary>
        /// Saves a consolidation location in status 10 and occupies it. It expects status 30
        /// afterwards and a refusal when the same location is occupied again.
        /// </summary>
        [Fact]
        public async Task M8_consolidation_location_is_occupied_once_and_refused_while_occupied()
        {
            var client = host.Client;
            var converge = Key("CV");
            Assert.True((bool)await client.Post("LocationConvergeService/SaveLocationConverge", new { LOC_CONVERGE = converge, LOC_CONVERGE_STATUS = "10", IS_ACTIVE = "Y" }));

            await client.Post("LocationConvergeAppService/Occupy", new { locConvergeIds = new[] { converge } });
            // Convert.ToInt32 accepts whatever type the status column comes back as.
            Assert.Equal(30, Convert.ToInt32(await Scalar("SELECT LOC_CONVERGE_STATUS FROM location_converge WHERE LOC_CONVERGE = @id", ("@id", converge))));

            var (ok, _) = await client.TryPost("LocationConvergeAppService/Occupy", new { locConvergeIds = new[] { converge } });
            Assert.False(ok);
        }

        /// <summary>
        /// Saves the configuration for WH_GID "T1.W1". It expects WH_ID "W1" and WH_DATABASE equal
        /// to the database named in the test's connection string.
        /// </summary>
        [Fact]
        public async Task M12_warehouse_configuration_is_saved_from_the_current_warehouse()
        {
            await host.Client.Post("WhConfigService/Save", new { WH_GID = "T1.W1" });
            Assert.Equal("W1", await Scalar("SELECT WH_ID FROM wh_config WHERE WH_GID = @gid", ("@gid", "T1.W1")));
            // MySqlConnectionStringBuilder parses the connection string, and its Database property
            // yields the schema name to compare.
            Assert.Equal(new MySqlConnector.MySqlConnectionStringBuilder(ConnectionString).Database, await Scalar("SELECT WH_DATABASE FROM wh_config WHERE WH_GID = @gid", ("@gid", "T1.W1")));
        }

        /// <summary>
        /// Saves an equipment with two workbench settings, registers how its module is copied, then
        /// clones it under a new code.
        /// </summary>
        [Fact]
        public async Task M12_an_equipment_is_cloned_with_its_two_workbench_settings_by_Init_and_Excute()
        {
            var client = host.Client;
            var (from, copy) = (Key("EQ"), Key("EQ"));
            await client.Post("EquipmentManagementService/SaveEuqipment", new { EQUIPMENT_ID = from, EQUIPMENT_CODE = from, EQUIPMENT_TYPE = "100", MODULE = "M12" });
            // One setting is made for each of the Receipt and Shipping modules, each with a small
            // JSON page config naming its module.
            foreach (var module in new[] { "Receipt", "Shipping" })
                await client.Post("EquipmentManagementService/CreateWorkBenchSetting", new { equipmentCode = from, module, type = "", jsonData = "{\"M\":\"" + module + "\"}" });
            // The module's copy setting, as a user configures it: the equipment by its code, its settings by theirs.
            await Execute("INSERT IGNORE INTO copy_data_config (COPY_CONFIG, COPY_DATA_CONFIG_ID) VALUES (@config, 'EquipmentManagement')", ("@config",
                "{\"TableName\":\"equipment_management\",\"PrimaryField\":\"EQUIPMENT_CODE\",\"DataSettings\":[{\"TableName\":\"equipment_work_bench_setting\",\"ReferenceField\":\"EQUIPMENT_CODE\",\"HasGUID\":true}]}"));
            // Posts to the service name alone with a list of method calls: Init with the source
            // code, the copy code and the module id, then Excute.
            await client.Post("CloneSourceDataService", new object[]
            {
                new { method = "Init", args = new { fromID = from, copyID = copy, moduleID = "EquipmentManagement" } },
                new { method = "Excute" }
            });
            // The copy is expected to take the new code as its EQUIPMENT_ID as well, with type and
            // module taken from the source.
            Assert.Equal(new[] { $"{copy}|{copy}|100|M12" }, await Rows("SELECT EQUIPMENT_ID, EQUIPMENT_CODE, EQUIPMENT_TYPE, MODULE FROM equipment_management WHERE EQUIPMENT_CODE = @copy", ("@copy", copy)));
            // Each setting is expected under the new EQUIPMENT_CODE with its module and page JSON
            // unchanged, in MODULE order.
            Assert.Equal(new[] { "Receipt|{\"M\":\"Receipt\"}", "Shipping|{\"M\":\"Shipping\"}" },
                await Rows("SELECT MODULE, PAGE_CONFIG FROM equipment_work_bench_setting WHERE EQUIPMENT_CODE = @copy ORDER BY MODULE", ("@copy", copy)));
        }

        /// <summary>
        /// Saves and reads back a system code type, a system setting, and an import setting saved
        /// under two templates with two detail lines each.
        /// </summary>
        [Fact]
        public async Task M13_system_code_system_setting_and_import_setting_are_saved_and_found()
        {
            var client = host.Client;
            var code = Key("SC");
            Assert.True((bool)await client.Post("SysCodeService/SaveSysCode", new { SYS_CODE_TYPE = code }));
            // The key goes in as a one-element array under keyValue.
            Assert.Equal(code, (string)(await client.Post("SysCodeService/GetSysCodeEditDTOById", new { keyValue = new[] { code } }))["SYS_CODE_TYPE"]);

            var setting = Key("SYS-");
            Assert.True((bool)await client.Post("SysSettingService/SaveSysSetting", new { SYS_SETTING_ID = setting, VALUE = "Y" }));
            Assert.Equal("Y", (string)(await client.Post("SysSettingService/GetSysSettingEditDTOById", new { SysSettingId = setting }))["VALUE"]);

            var import = Key("IM");
            // The same IMPORT_SETTING_ID is saved with templates T1 and T2. Both headers are
            // expected to remain, with four detail lines in all.
            foreach (var template in new[] { "T1", "T2" })
            {
                Assert.True((bool)await client.Post("ImportSettingService/SaveImportSetting", new
                {
                    IMPORT_SETTING_ID = import,
                    IMPORT_TEMPLATE_ID = template,
                    IMPORT_TYPE = "SKU",
                    IMPORT_SHEET_NAME = "sheet " + template,
                    ImportSettingDetailEditDTOList = new[]
                    {
                        new { IMPORT_SETTING_ID = import, LINE_ID = 1m, FIELD_ID = "SKU_ID", IMPORT_NAME = "item " + template, IMPORT_SEQ_NO = 1m },
                        new { IMPORT_SETTING_ID = import, LINE_ID = 2m, FIELD_ID = "SKU_NAME", IMPORT_NAME = "name " + template, IMPORT_SEQ_NO = 2m }
                    }
                }));
            }
            Assert.Equal(new[] { "T1|SKU|sheet T1", "T2|SKU|sheet T2" },
                await Rows("SELECT IMPORT_TEMPLATE_ID, IMPORT_TYPE, IMPORT_SHEET_NAME FROM import_setting WHERE IMPORT_SETTING_ID = @id ORDER BY IMPORT_TEMPLATE_ID", ("@id", import)));
            // Ordering by template and then LINE_ID gives T1's two lines before T2's.
            Assert.Equal(new[] { "T1|1|SKU_ID|item T1", "T1|2|SKU_NAME|name T1", "T2|1|SKU_ID|item T2", "T2|2|SKU_NAME|name T2" },
                await Rows("SELECT IMPORT_TEMPLATE_ID, LINE_ID, FIELD_ID, IMPORT_NAME FROM import_setting_detail WHERE IMPORT_SETTING_ID = @id ORDER BY IMPORT_TEMPLATE_ID, LINE_ID", ("@id", import)));
        }

        /// <summary>
        /// Saves a generator with prefix T1, leading zeros and length 6, then draws two numbers
        /// from it. They must differ and must leave NEXT_NUMBER at 2, and a key with no generator
        /// is refused with NextNumGenService_000004.
        /// </summary>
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
            // Two draws from a freshly saved key are expected to leave NEXT_NUMBER at 2.
            Assert.Equal(2, Convert.ToInt32(await Scalar("SELECT NEXT_NUMBER FROM next_number_gen WHERE KEY_NAME = @key", ("@key", key))));

            var (ok, text) = await client.TryPost("NextNumGenService/GenNextNumStr", new { sTableName = Key("NG"), whid = "T1.W1" });
            Assert.False(ok);
            Assert.Contains("NextNumGenService_000004", text);
        }

        /// <summary>
        /// Saves two label settings for one customer and trade type that split on weight, then asks
        /// which template fits an order at two weights.
        /// </summary>
        [Fact]
        public async Task M13_label_printing_settings_are_saved_and_pick_the_template_of_the_order()
        {
            var client = host.Client;
            var customer = Key("CU");
            var (light, heavy) = (Key("PT"), Key("PT"));
            // OPERATOR1 "≤" and ">" with WEIGHT1 5 split the weights. Each save answers with the
            // stored setting, whose ID is compared below.
            var first = await client.Post("LabelPrintingSettingsService/SaveOrUpdateEditDTO", new { IS_STRAIGHT = "Y", CUSTOMER = customer, TRADE_TYPE = "B2C", OPERATOR1 = "≤", WEIGHT1 = 5m, PRINT_TEMPLATE_ID = light });
            var second = await client.Post("LabelPrintingSettingsService/SaveOrUpdateEditDTO", new { IS_STRAIGHT = "Y", CUSTOMER = customer, TRADE_TYPE = "B2C", OPERATOR1 = ">", WEIGHT1 = 5m, PRINT_TEMPLATE_ID = heavy });
            Assert.NotEqual((int)first["ID"], (int)second["ID"]);
            Assert.Equal(new[] { $"Y|{customer}|B2C|≤|5|{light}", $"Y|{customer}|B2C|>|5|{heavy}" },
                await Rows("SELECT IS_STRAIGHT, CUSTOMER, TRADE_TYPE, OPERATOR1, WEIGHT1, PRINT_TEMPLATE_ID FROM label_printing_setting WHERE CUSTOMER = @customer ORDER BY ID", ("@customer", customer)));

            var order = new { SO_UDF9 = "Y", CUSTOMER_ID = customer, SO_UDF7 = "B2C" };
            // The order's SO_UDF9, CUSTOMER_ID and SO_UDF7 carry the same Y, customer and B2C
            // values the settings hold. Weight 3 meets "≤ 5" and picks light, and weight 8 meets
            // "> 5" and picks heavy.
            Assert.Equal(light, (string)await client.Post("LabelPrintingSettingsService/GetLabelPrintingSettingPrintID", new { shippingOrderQueryDto = order, weight = 3m }));
            Assert.Equal(heavy, (string)await client.Post("LabelPrintingSettingsService/GetLabelPrintingSettingPrintID", new { shippingOrderQueryDto = order, weight = 8m }));
        }

        [Fact]
        public async Task M13_a_print_template_prints_the_owner_whose_id_holds_a_quote()
        {
            var client = host.Client;
            // The key puts a single quote inside the owner id.
            var owner = Key("O'N");
            Assert.True((bool)await client.Post("OwnerService/SaveOwnerAndLotAttr", new { OWNER_ID = owner, OWNER_NAME = "owner " + owner }));
            // No served method saves print templates: the template is test data.
            var template = Key("PT");
            // The doubled quotes inside the SQL literal store each query as … WHERE OWNER_ID =
            // '{0}'. UDF4 holds "OWNER_ID|OWNER_NAME".
            await Execute("INSERT INTO print_template (PRINT_TEMPLATE_ID, HEADER_CONTENT, DETAIL_CONTENT, UDF4) VALUES (@t, " +
                          "'SELECT OWNER_ID, OWNER_NAME FROM owner WHERE OWNER_ID = ''{0}''', 'SELECT OWNER_ID FROM owner WHERE OWNER_ID = ''{0}''', 'OWNER_ID|OWNER_NAME')", ("@t", template));

            // GetPrintData fills {0} with the quoted owner id, so the checks below show the
            // owner's row is still found.
            var data = await client.Post("BaseInfoService/GetPrintData", new { templateId = template, id = owner });
            // Header is a list of columns, each with a Name and its Data values, joined here as
            // "Name:values".
            Assert.Equal(new[] { "OWNER_ID:" + owner, "OWNER_NAME:owner " + owner }, data["Header"].Select(c => (string)c["Name"] + ":" + string.Join(",", c["Data"].Select(d => (string)d))));
            // Details must hold exactly one entry, whose Data is the owner id.
            Assert.Equal(new[] { owner }, data["Details"].Single()["Data"].Select(d => (string)d));
        }

        /// <summary>
        /// Creates two grid ports and expects a second create of the same id to be refused. It then
        /// edits one port through its GUID and frees both ports after one is occupied directly in
        /// the database.
        /// </summary>
        [Fact]
        public async Task M8_grid_ports_are_created_refused_twice_edited_and_released()
        {
            var client = host.Client;
            var (port, other) = (Key("GP"), Key("GP"));
            var created = await client.Post("GridPortService/SaveGridPort", new { GRID_PORT_ID = port, GRID_PORT_TYPE = "WALL", GRID_PORT_SORT = 1m });
            Assert.Equal("Y", (string)created["IS_OK"]);
            Assert.Equal("Y", (string)(await client.Post("GridPortService/SaveGridPort", new { GRID_PORT_ID = other, GRID_PORT_TYPE = "WALL", GRID_PORT_SORT = 2m }))["IS_OK"]);
            // Sending the same GRID_PORT_ID without a GUID is answered "N" with
            // AssetsManager_000019 in ERROR_MSG, not as an HTTP failure.
            var again = await client.Post("GridPortService/SaveGridPort", new { GRID_PORT_ID = port, GRID_PORT_TYPE = "WALL" });
            Assert.Equal("N", (string)again["IS_OK"]);
            Assert.Contains("AssetsManager_000019", (string)again["ERROR_MSG"]);

            // The create answers with the row's GUID as DATA_ID. Sending that GUID with the same
            // GRID_PORT_ID edits the port instead of creating one.
            var guid = (string)created["DATA_ID"];
            Assert.Equal("Y", (string)(await client.Post("GridPortService/SaveGridPort", new { GUID = guid, GRID_PORT_ID = port, GRID_PORT_TYPE = "WALL", GRID_PORT_SORT = 5m, STATUS = 10 }))["IS_OK"]);
            // Descending GRID_PORT_SORT puts the edited port (5) before the other (2), both in
            // status 10.
            Assert.Equal(new[] { port + "|10|5", other + "|10|2" },
                await Rows("SELECT GRID_PORT_ID, STATUS, GRID_PORT_SORT FROM grid_port WHERE GRID_PORT_ID IN (@a, @b) ORDER BY GRID_PORT_SORT DESC", ("@a", port), ("@b", other)));

            // Only the first port is set to status 30 with an operation order before the free
            // call, and the other stays at 10.
            await Execute("UPDATE grid_port SET STATUS = 30, OPERATION_ORDER_ID = 'WAVE1' WHERE GUID = @guid", ("@guid", guid));
            var otherGuid = (string)await Scalar("SELECT GUID FROM grid_port WHERE GRID_PORT_ID = @id", ("@id", other));
            var freed = (JArray)await client.Post("GridPortService/FreeGridPort", new { ids = new[] { guid, otherGuid } });
            // Sorting the answers descending puts "Y" before "N" whatever order they arrive in, so
            // exactly one port must be freed and one refused.
            Assert.Equal(new[] { "Y", "N" }, freed.Select(r => (string)r["IS_OK"]).OrderByDescending(x => x));
            // The freed port is expected back at status 10 with an empty OPERATION_ORDER_ID.
            Assert.Equal("10|", Assert.Single(await Rows("SELECT STATUS, OPERATION_ORDER_ID FROM grid_port WHERE GUID = @guid", ("@guid", guid))));
        }

        /// <summary>
        /// Defines an LPN type as a system code, then generates an LPN for it. A type that was
        /// never defined is refused with WebApiService_000006.
        /// </summary>
        [Fact]
        public async Task M9_lpn_numbers_are_generated_for_a_defined_lpn_type_only()
        {
            var client = host.Client;
            var type = Key("LT");
            Assert.True((bool)await client.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "LpnType", SYS_CODE = type, IS_ACTIVE = "Y" }));
            // Scalar gives null when no LPN_ID generator row exists, so the generator is saved
            // only in that case.
            if (await Scalar("SELECT KEY_NAME FROM next_number_gen WHERE KEY_NAME = 'LPN_ID'") == null)
                await client.Post("NextNumberGenService/SaveNextNumberGen", new { KEY_NAME = "LPN_ID", ALPHA_PREFIX = "LP", LEADING_ZEROS = "Y", TOTAL_LENGTH = 8 });

            // The generated LPN is expected to begin with the type code and to be stored in lpn
            // with that type.
            var lpn = (string)await client.Post("BaseInfoService/GenerateLpnByLpnType", new { lpntype = type });
            Assert.StartsWith(type, lpn);
            Assert.Equal(type, await Scalar("SELECT LPN_TYPE_SC FROM lpn WHERE LPN_ID = @lpn", ("@lpn", lpn)));

            var (ok, text) = await client.TryPost("BaseInfoService/GenerateLpnByLpnType", new { lpntype = Key("LT") });
            Assert.False(ok);
            Assert.Contains("WebApiService_000006", text);
        }
    

        /// <summary>
        /// Saves two SKUs of one owner with distinct group, alias and UDF values, then expects both
        /// the paged SKU search and GetSkuAndRule to return them.
        /// </summary>
        [Fact]
        public async Task M1_two_skus_keep_their_rule_udf_and_alias_columns_and_the_sku_search_answers_them()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var pack = await Pack(client);
            var (skuA, skuB) = (Key("SK"), Key("SK"));
            Assert.Empty((JArray)await client.Post("SkuService/SaveSku", new[]
            {
                new { OWNER_ID = owner, SKU_ID = skuA, SKU_NAME = "sku " + skuA, PACK_ID = pack, WH_ID = "W1", SKU_GROUP1 = "G1", CUSTOMER_ALIAS1 = "CA1", SKU_UDF5 = "U5A" },
                new { OWNER_ID = owner, SKU_ID = skuB, SKU_NAME = "sku " + skuB, PACK_ID = pack, WH_ID = "W1", SKU_GROUP1 = "G2", CUSTOMER_ALIAS1 = "CA2", SKU_UDF5 = "U5B" }
            }));

            // The query has one Equal filter on OWNER_ID and asks for page 1 of 10 sorted by
            // SKU_ID ascending, with sqlWhere left empty.
            var found = (JArray)await client.Post("BaseInfoService/GetAllSkuList", new
            {
                queryparameters = new { QueryModel = new { Items = new[] { new { Field = "OWNER_ID", Method = "Equal", Value = owner } } }, PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = "SKU_ID", SortDirection = "ASC" } },
                sqlWhere = ""
            });
            // Each found row is turned into a tuple and compared with the expected tuples sorted
            // by SKU id, matching the ascending sort.
            Assert.Equal(new[] { (skuA, "sku " + skuA, "G1", "CA1", "U5A"), (skuB, "sku " + skuB, "G2", "CA2", "U5B") }.OrderBy(s => s.Item1),
                found.Select(s => ((string)s["SKU_ID"], (string)s["SKU_NAME"], (string)s["SKU_GROUP1"], (string)s["CUSTOMER_ALIAS1"], (string)s["SKU_UDF5"])));
            // GetSkuAndRule is asked once per SKU and must give back that SKU's own group and
            // alias.
            foreach (var (sku, group, alias) in new[] { (skuA, "G1", "CA1"), (skuB, "G2", "CA2") })
            {
                var rule = await client.Post("BaseInfoService/GetSkuAndRule", new { ownerid = owner, skuid = sku });
                Assert.Equal((group, alias), ((string)rule["SKU_GROUP1"], (string)rule["CUSTOMER_ALIAS1"]));
            }
        }

        /// <summary>
        /// Builds locations from the prefix and a second segment, with the later segments left
        /// blank by "empty||empty". It expects exactly prefix-01 and prefix-02.
        /// </summary>
        [Fact]
        public async Task M7_locations_are_built_from_two_segments_when_the_later_segments_are_left_blank()
        {
            var client = host.Client;
            var zone = Key("ZN");
            Assert.True((bool)await client.Post("ZoneService/SaveZone", new { ZONE_ID = zone, ZONE_NAME = "cold room" }));
            // Same nine-digit range as the build test: 100000000..999999999.
            var prefix = (Math.Abs(Guid.NewGuid().GetHashCode()) % 900000000 + 100000000).ToString();
            var built = (JArray)await client.Post("LocationService/SaveBuildLocation", new
            {
                dataList = $"-|x#数字#9#{prefix}#{prefix}|x#数字#2#1#2|empty||empty",
                locInfo = new { LOC_TEMPLATE_ID = "T1", ZONE_ID = zone }
            });
            Assert.Equal("Y", (string)Assert.Single(built)["IS_OK"]);
            Assert.Equal(new[] { prefix + "-01", prefix + "-02" }, await Rows("SELECT LOC FROM location WHERE ZONE_ID = @zone ORDER BY LOC", ("@zone", zone)));
        }
        /// <summary>
        /// Adds a custom step to a two-step order flow and checks it in the step list and in the
        /// ORDER_OPERATION_FLOW summary. It then deletes the step and expects the list and summary
        /// without it.
        /// </summary>
        [Fact]
        public async Task M5_a_custom_order_step_is_saved_after_the_last_step_and_its_delete_leaves_the_flow_summary()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var order = Key("OP");
            Assert.True((bool)await client.Post("OwnerService/SaveOwnerOpFlow", new
            {
                OOPS_GUID = order,
                OWNER_ID = owner,
                WH_ID = "W1",
                ORDER_TYPE_SC = "SO",
                ORDER_TYPE_DESCR = "sales",
                OpSettingList = new[]
                {
                    new { OOPS_GUID = order, EXECUTE_STEP_SC = 20, EXECUTE_STEP_DESCR = "allocate", SEQ_NO = 10m },
                    new { OOPS_GUID = order, EXECUTE_STEP_SC = 60, EXECUTE_STEP_DESCR = "pick", SEQ_NO = 20m }
                }
            }));
            // SaveOpSettingUdf answers "" on success.
            Assert.Equal("", (string)await client.Post("OwnerService/SaveOpSettingUdf", new { OOPS_GUID = order, EXECUTE_STEP_DESCR = "weigh", BUTTON_NAME = "btnWeigh" }));
            // The custom step is expected as EXECUTE_STEP_SC 170 with SEQ_NO 30, after the last
            // step's 20.
            Assert.Equal(new[] { "20|allocate|10", "60|pick|20", "170|weigh|30" }, await Rows("SELECT EXECUTE_STEP_SC, EXECUTE_STEP_DESCR, SEQ_NO FROM owner_op_setting_list WHERE OOPS_GUID = @id ORDER BY SEQ_NO", ("@id", order)));
            Assert.Contains("weigh", (string)await Scalar("SELECT ORDER_OPERATION_FLOW FROM owner_op_setting WHERE OOPS_GUID = @id", ("@id", order)));

            // The custom step's GUID comes from owner_op_setting_udf, and DeleteOpSettingUdf takes
            // it as a string. The delete must answer with one "Y" result.
            var udf = (string)await Scalar("SELECT GUID FROM owner_op_setting_udf WHERE OOPS_GUID = @id", ("@id", order));
            Assert.Equal("Y", (string)Assert.Single((JArray)await client.Post("OwnerService/DeleteOpSettingUdf", new { guids = udf }))["IS_OK"]);
            Assert.Equal(new[] { "20|allocate|10", "60|pick|20" }, await Rows("SELECT EXECUTE_STEP_SC, EXECUTE_STEP_DESCR, SEQ_NO FROM owner_op_setting_list WHERE OOPS_GUID = @id ORDER BY SEQ_NO", ("@id", order)));
            Assert.DoesNotContain("weigh", (string)await Scalar("SELECT ORDER_OPERATION_FLOW FROM owner_op_setting WHERE OOPS_GUID = @id", ("@id", order)));
        }

        /// <summary>
        /// Saves the same receipt setting twice with only the description changed. It expects one
        /// row holding the later description.
        /// </summary>
        [Fact]
        public async Task M5_a_receipt_setting_saved_again_with_a_new_description_stores_the_new_description()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var flow = Key("RP");
            // Setting builds a one-item array with a fixed GUID, owner and step, and only
            // RECEIPT_TYPE_DESCR varies. Both saves therefore target the same flow.
            object Setting(string descr) => new[]
            {
                new
                {
                    ORPS_GUID = flow,
                    OWNER_ID = owner,
                    WH_ID = "W1",
                    RECEIPT_TYPE_SC = "PO",
                    RECEIPT_TYPE_DESCR = descr,
                    RpSettingList = new[] { new { ORPS_GUID = flow, EXECUTE_STEP_SC = 40, EXECUTE_STEP_DESCR = "receiving", SEQ_NO = 1m } }
                }
            };
            Assert.Empty((JArray)await client.Post("OwnerService/SaveRpSetting", Setting("purchase")));
            Assert.Empty((JArray)await client.Post("OwnerService/SaveRpSetting", Setting("purchase order")));
            // Assert.Single requires that the second save left one row, not two.
            Assert.Equal("PO|purchase order", Assert.Single(await Rows("SELECT RECEIPT_TYPE_SC, RECEIPT_TYPE_DESCR FROM owner_rp_setting WHERE ORPS_GUID = @id", ("@id", flow))));
        }
    

        /// <summary>
        /// Gives the same SKU id to two owners, saves barcode y for both and x for owner A. It then
        /// deletes A's x and B's y by list.
        /// </summary>
        [Fact]
        public async Task M1_deleting_barcodes_by_list_removes_only_the_requested_owner_sku_and_barcode_rows()
        {
            var client = host.Client;
            var (ownerA, ownerB) = (await Owner(client), await Owner(client));
            var pack = await Pack(client);
            var sku = Key("SK");
            Assert.Empty((JArray)await client.Post("SkuService/SaveSku", new[]
            {
                new { OWNER_ID = ownerA, SKU_ID = sku, SKU_NAME = "sku " + sku, PACK_ID = pack, WH_ID = "W1" },
                new { OWNER_ID = ownerB, SKU_ID = sku, SKU_NAME = "sku " + sku, PACK_ID = pack, WH_ID = "W1" }
            }));
            var (x, y) = (Key("BC"), Key("BC"));
            // With isUpdate false, owner A gets x and y and owner B gets y, so y exists under both
            // owners. Every answer must report IS_OK "Y".
            Assert.All((JArray)await client.Post("SkuBarcodeService/BatchSaveSkuBarcode", new
            {
                barcodeList = new[]
                {
                    new { OWNER_ID = ownerA, SKU_ID = sku, SkuBarcodeList = new[] { new { OWNER_ID = ownerA, SKU_ID = sku, BARCODE = x }, new { OWNER_ID = ownerA, SKU_ID = sku, BARCODE = y } } },
                    new { OWNER_ID = ownerB, SKU_ID = sku, SkuBarcodeList = new[] { new { OWNER_ID = ownerB, SKU_ID = sku, BARCODE = y } } }
                },
                isUpdate = false
            }), r => Assert.Equal("Y", (string)r["IS_OK"]));

            // DeleteByList answers "" on success. Each entry names owner, SKU and barcode
            // together.
            Assert.Equal("", (string)await client.Post("SkuBarcodeService/DeleteByList", new
            {
                list = new[] { new { OWNER_ID = ownerA, SKU_ID = sku, BARCODE = x }, new { OWNER_ID = ownerB, SKU_ID = sku, BARCODE = y } }
            }));
            // Owner A's barcode y was not asked for and stays, beside each owner's own SKU code.
            Assert.Equal(new[] { ownerA + "|" + sku, ownerA + "|" + y, ownerB + "|" + sku }.OrderBy(r => r),
                await Rows("SELECT OWNER_ID, BARCODE FROM sku_barcode_list WHERE SKU_ID = @sku ORDER BY OWNER_ID, BARCODE", ("@sku", sku)));
        }

        /// <summary>
        /// Puts the same SKU id under two owners, each with a qc setting and one category detail.
        /// It then deletes the first owner's setting by its ID.
        /// </summary>
        [Fact]
        public async Task M3_deleting_one_owners_qc_setting_of_a_sku_keeps_the_other_owners_lines_of_that_sku()
        {
            var client = host.Client;
            var (owner, other) = (await Owner(client), await Owner(client));
            var sku = await Sku(client, owner);
            Assert.Empty((JArray)await client.Post("SkuService/SaveSku", new[] { new { OWNER_ID = other, SKU_ID = sku, SKU_NAME = "sku " + sku, PACK_ID = await Pack(client), WH_ID = "W1" } }));
            var ids = new List<string>();
            foreach (var o in new[] { owner, other })
            {
                // ids[0] is the first owner's setting and ids[1] the other's. Each owner's detail
                // line carries "C-" plus that owner's id as CATEGORY_ID.
                ids.Add((string)(await client.Post("SkuQcSettingService/Save", new { OWNER_ID = o, SKU_ID = sku }))["ID"]);
                await client.Post("SkuQcSettingService/SvaeDetail", new { OWNER_ID = o, SKU_ID = sku, CATEGORY_ID = "C-" + o });
            }

            // Only the first owner's ID is sent. The other owner's setting and detail line must
            // remain for the same SKU.
            await client.Post("SkuQcSettingService/Delete", new { ids = new[] { ids[0] } });
            Assert.Equal(new[] { other }, await Rows("SELECT OWNER_ID FROM sku_qc_setting WHERE SKU_ID = @sku", ("@sku", sku)));
            Assert.Equal(new[] { $"{other}|C-{other}" }, await Rows("SELECT OWNER_ID, CATEGORY_ID FROM sku_qc_category_detail WHERE SKU_ID = @sku", ("@sku", sku)));
        }

        /// <summary>
        /// Saves one vendor link, then posts an empty list to the delete call.
        /// </summary>
        [Fact]
        public async Task M3_deleting_sku_vendor_links_by_an_empty_list_deletes_none()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var sku = await Sku(client, owner);
            var vendor = Key("VE");
            await client.Post("SkuRelatedVendorService/SaveSkuRelateVendor", new { skuVendorDTO = new { OWNER_ID = owner, SKU_ID = sku, VENDOR_ID = vendor, VENDOR_NAME = "maker " + vendor } });

            // The body is an empty array. The answer must be a single "N" result, and the link
            // saved above must still be there.
            var answer = (JArray)await client.Post("SkuRelatedVendorService/DeteleSkuRelatedVendors", new object[0]);
            Assert.Equal("N", (string)Assert.Single(answer)["IS_OK"]);
            Assert.Equal(new[] { $"{owner}|{sku}|maker {vendor}" }, await Rows("SELECT OWNER_ID, SKU_ID, VENDOR_NAME FROM sku_related_vendor WHERE VENDOR_ID = @v", ("@v", vendor)));
        }

        /// <summary>
        /// Syncs a new qc category with two detail lines in one call and reads header and lines
        /// back.
        /// </summary>
        [Fact]
        public async Task M3_a_qc_category_synced_for_the_first_time_is_stored_with_its_lines()
        {
            var client = host.Client;
            var category = Key("QC");
            var result = await client.Post("SkuQcCategoryService/SyncSkuQcCategory", new
            {
                data = new { CATEGORY_ID = category, WH_ID = "W1", Details = new[] { "S1", "S2" }.Select(s => new { CATEGORY_ID = category, OWNER_ID = "O1", SKU_ID = s, LINE_ID = s == "S1" ? 1m : 2m }) }
            });
            Assert.Equal("Y", (string)result["IS_OK"]);
            // Only the length of the generated ID is checked: 32 characters.
            Assert.Equal(32, ((string)await Scalar("SELECT ID FROM sku_qc_category WHERE CATEGORY_ID = @c", ("@c", category))).Length);
            // LINE_ID 1 and 2 come from the S1/S2 choice in the Select above.
            Assert.Equal(new[] { "O1|S1|1", "O1|S2|2" }, await Rows("SELECT OWNER_ID, SKU_ID, LINE_ID FROM sku_qc_category_detail WHERE CATEGORY_ID = @c ORDER BY LINE_ID", ("@c", category)));
        }

        /// <summary>
        /// Gives one SKU id a UDF under a second owner whose id contains the first owner's id. It
        /// then batch-edits only the first owner's UDF and expects the second owner's to stay.
        /// </summary>
        [Fact]
        public async Task M1_a_batch_udf_edit_of_one_owners_sku_keeps_the_udf_of_an_owner_whose_id_contains_that_owners_id()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var sku = await Sku(client, owner);
            // The other owner's id is "X" followed by the first owner's id, so it contains that
            // id.
            var other = "X" + owner;
            // The new owner reuses the first owner's LOT_TEMPLATE_ID, read from the owner table.
            Assert.True((bool)await client.Post("OwnerService/SaveOwnerAndLotAttr", new { OWNER_ID = other, OWNER_NAME = "owner " + other, WH_ID = "W1", PACK_ID = await Pack(client),
                LOT_TEMPLATE_ID = await Scalar("SELECT LOT_TEMPLATE_ID FROM owner WHERE OWNER_ID = @o", ("@o", owner)) }));
            Assert.Empty((JArray)await client.Post("SkuService/SaveSku", new[] { new { OWNER_ID = other, SKU_ID = sku, SKU_NAME = "sku " + sku, PACK_ID = await Pack(client), WH_ID = "W1", SKU_UDF1 = "kept" } }));

            // BatchEditSku names only the first owner. The expected rows show "new" for that owner
            // and "kept" for the other.
            Assert.Empty((JArray)await client.Post("SkuService/BatchEditSku", new[] { new { OWNER_ID = owner, SKU_ID = sku, SKU_UDF1 = "new" } }));
            Assert.Equal(new[] { $"{owner}|new", $"{other}|kept" }, await Rows("SELECT OWNER_ID, SKU_UDF1 FROM sku_udf WHERE SKU_ID = @sku ORDER BY OWNER_ID", ("@sku", sku)));
        }
    }
}
