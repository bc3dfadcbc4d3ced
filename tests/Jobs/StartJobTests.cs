/*
 * Checks how service calls are started, through the shared host's HTTP client. Each test makes
 * fresh keys with Key and master data with Owner, Sku and Pack, posts to a service route, then
 * reads the stored rows back with Rows and compares them as pipe-joined column strings. Refusals
 * go through TryPost, which returns a success flag and the response text instead of failing the
 * test. A batched route takes an array of method-and-args calls, which run in order on one service
 * instance.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// What the start does for the services' callers: items of object-typed parameters named by "$type", several calls
    /// on one instance in one request, class-typed service parameters, and the commit of a call's work.
    /// </summary>
    [Collection("host")]
    public class StartJobTests
    {
        /// <summary>
        /// The fixture is shared by every class in the "host" collection, so the database is shared
        /// too; tests stay apart only through the unique keys that Key makes.
        /// </summary>
        private readonly HostFixture host;

        public StartJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Json.NET reads a "$type" marker only when it is the object's first property by default,
        /// so AddFirst is needed: with Add, the marker would come after the data fields and would
        /// not pick the item's class.
        /// </summary>
        private static JObject Typed(string type, object item)
        {
            var typed = JObject.FromObject(item);
            typed.AddFirst(new JProperty("$type", type));
            return typed;
        }

        [Fact]
        public async Task M1_an_import_of_two_skus_and_a_sync_of_two_owners_take_their_items_by_type_and_a_second_sync_renames_them()
        {
            var client = host.Client;
            var owner = await Owner(client);
            // The tuple's awaits run left to right, so both SKUs exist under the same owner before
            // the import names them.
            var (skuA, skuB) = (await Sku(client, owner), await Sku(client, owner));
            // An import updates the SKUs it names: the stored name stays, the empty group is filled.
            await client.Post("BaseInfoService/ThreadImport", new
            {
                id = Key("IM"),
                operation = "SkuEditDTO",
                objectList = new[]
                {
                    Typed("SkuEditDTO", new { OWNER_ID = owner, SKU_ID = skuA, SKU_NAME = "renamed", WH_ID = "W1", SKU_GROUP1 = "GA" }),
                    Typed("SCM.WMS7.DTO.Edit.SkuEditDTO", new { OWNER_ID = owner, SKU_ID = skuB, WH_ID = "W1", SKU_GROUP1 = "GB" })
                }
            });
            // The expected strings are sorted to match the query's ORDER BY SKU_ID. Both the short
            // type name and the full one are accepted. skuB's name stays "sku {skuB}" even though
            // the item gives none.
            Assert.Equal(new[] { $"{skuA}|sku {skuA}|GA", $"{skuB}|sku {skuB}|GB" }.OrderBy(s => s),
                await Rows("SELECT s.SKU_ID, s.SKU_NAME, r.SKU_GROUP1 FROM sku s JOIN sku_rule r ON r.OWNER_ID = s.OWNER_ID AND r.SKU_ID = s.SKU_ID WHERE s.OWNER_ID = @owner ORDER BY s.SKU_ID", ("@owner", owner)));

            var (ownerA, ownerB) = (Key("OW"), Key("OW"));
            var pack = await Pack(client);
            // SyncData answers with a JSON string, not a JSON array, so the result is parsed again
            // to get one result object per owner.
            var synced = JArray.Parse((string)await client.Post("BaseInfoService/SyncData", new
            {
                objList = new[] { ownerA, ownerB }.Select(o => Typed("OwnerEditDTO", new { OWNER_ID = o, OWNER_NAME = "synced " + o, OWNER_UDF1 = "first", WH_ID = "T1.W1", PACK_ID = pack }))
            }));
            Assert.All(synced, r => Assert.Equal("Y", (string)r["IS_OK"]));
            Assert.Equal(new[] { $"{ownerA}|synced {ownerA}|{pack}", $"{ownerB}|synced {ownerB}|{pack}" }.OrderBy(s => s),
                await Rows("SELECT OWNER_ID, OWNER_NAME, PACK_ID FROM owner WHERE OWNER_ID IN (@a, @b) ORDER BY OWNER_ID", ("@a", ownerA), ("@b", ownerB)));
            // A second sync renames them as the field settings (Suite:FieldSettings) let it; OWNER_UDF1, which they
            // forbid it to cover, keeps its value.
            synced = JArray.Parse((string)await client.Post("BaseInfoService/SyncData", new
            {
                objList = new[] { ownerA, ownerB }.Select(o => Typed("OwnerEditDTO", new { OWNER_ID = o, OWNER_NAME = "renamed " + o, OWNER_UDF1 = "second", WH_ID = "T1.W1", PACK_ID = pack }))
            }));
            Assert.All(synced, r => Assert.Equal("Y", (string)r["IS_OK"]));
            // Worked case: the first sync stored OWNER_UDF1 "first" and the second sent "second";
            // the row still reads "first", while OWNER_NAME moved from "synced" to "renamed".
            Assert.Equal(new[] { $"{ownerA}|renamed {ownerA}|first", $"{ownerB}|renamed {ownerB}|first" }.OrderBy(s => s),
                await Rows("SELECT OWNER_ID, OWNER_NAME, OWNER_UDF1 FROM owner WHERE OWNER_ID IN (@a, @b) ORDER BY OWNER_ID", ("@a", ownerA), ("@b", ownerB)));

            // A "$type" that names no class of the service assembly is refused.
            var (ok, text) = await client.TryPost("BaseInfoService/SyncData", new { objList = new[] { Typed("System.IO.FileInfo, System.IO", new { OWNER_ID = ownerA }) } });
            Assert.False(ok);
            // The refusal text names the type it could not take, which shows the refusal came from
            // the type check and not from a later step.
            Assert.Contains("System.IO.FileInfo", text);
        }

        [Fact]
        public async Task S5_an_isolation_set_gets_its_filters_roles_and_users_in_one_request_on_one_instance()
        {
            var client = host.Client;
            var id = Key("DI");
            // Init is sent first because the later calls work on the set it sets up. All five
            // calls must reach the same instance for CreateFilters, CreateRoles and CreateUsers to
            // attach to DI_ID id.
            await client.Post("DataInsulateServiceNew", new object[]
            {
                new { method = "Init", args = new { dataInsulateId = id } },
                new { method = "Create", args = new { editDTO = new { DI_ID = id, MODULE_NAME = "Receipt" } } },
                new { method = "CreateFilters", args = new { filters = new[]
                {
                    new { DI_ID = id, FIELD = "OWNER_ID", QUERY_METHOD = "==", OBJ_VALUE = "O1", GROUPS = "A", LOGIC = "or" },
                    new { DI_ID = id, FIELD = "RECEIPT_TYPE_SC", QUERY_METHOD = "in", OBJ_VALUE = "10,20", GROUPS = "A", LOGIC = "and" }
                } } },
                new { method = "CreateRoles", args = new { roleIds = new[] { "CLERK" } } },
                new { method = "CreateUsers", args = new { userIds = new[] { "admin" } } }
            });
            // SORTID numbers the filters from 1 in the order the request lists them.
            Assert.Equal(new[] { "OWNER_ID|==|O1|A|or|1", "RECEIPT_TYPE_SC|in|10,20|A|and|2" },
                await Rows("SELECT FIELD, QUERY_METHOD, OBJ_VALUE, GROUPS, LOGIC, SORTID FROM data_insulate_rule WHERE DI_ID = @id ORDER BY SORTID", ("@id", id)));
            // EQUIPMENT_TYPE, ROLE_NAME and USER_NAME are not in the request, so the service must
            // fill them in from what it looks up.
            Assert.Equal(new[] { "Receipt|PC|CLERK|Warehouse clerk|admin|admin" },
                await Rows("SELECT MODULE_NAME, EQUIPMENT_TYPE, ROLE_ID, ROLE_NAME, USER_ID, USER_NAME FROM data_insulate WHERE DI_ID = @id", ("@id", id)));

            // A role the role management does not know is refused, with the index of the failing call.
            var (ok, text) = await client.TryPost("DataInsulateServiceNew", new object[]
            {
                new { method = "Init", args = new { dataInsulateId = id } },
                new { method = "CreateRoles", args = new { roleIds = new[] { "NOSUCH" } } }
            });
            Assert.False(ok);
            // The index counts from zero over the posted array: Init is call 0, so the failing
            // CreateRoles is call 1.
            Assert.Equal(1, (int)JObject.Parse(text)["call"]);
        }

        [Fact]
        public async Task M13_labels_of_a_rule_are_stored_with_the_numbers_they_take()
        {
            var client = host.Client;
            var generator = Key("LG");
            // The generator's key is also its prefix, and TOTAL_LENGTH 16 with LEADING_ZEROS "Y"
            // pads the numbers it makes.
            Assert.True((bool)await client.Post("NextNumberGenService/SaveNextNumberGen", new { KEY_NAME = generator, ALPHA_PREFIX = generator, LEADING_ZEROS = "Y", TOTAL_LENGTH = 16 }));
            // LABEL_RULE_ID names the generator saved above, so each of the 2 labels takes its id
            // from that generator.
            var labels = ((JArray)await client.Post("LabelService/BatchCreateLabel", new { rule = new { LABEL_RULE_ID = generator, LABEL_RULE_TYPE = "SKU", IS_ACTIVE = "Y" }, count = 2 })).Select(l => (string)l).ToList();
            // The returned ids are compared in order against rows sorted by LABEL_ID, so the
            // labels must come back in ascending id order.
            Assert.Equal(labels.Select(l => l + "|SKU"),
                await Rows("SELECT LABEL_ID, LABEL_TYPE FROM label WHERE LABEL_RULE_ID = @rule ORDER BY LABEL_ID", ("@rule", generator)));
            Assert.Equal(2, labels.Count);
        }

        [Fact]
        public async Task B3_a_payable_adjustment_held_in_the_wrap_is_stored()
        {
            var client = host.Client;
            // The payable's id comes from the BILLING_PAYABLE number rule, so the rule has to
            // exist before the save.
            InboundData.NumberRule("BILLING_PAYABLE", "AP");
            var carrier = Key("CR");
            var payable = (string)await client.Post("BillingService/SavePayableAjust", new { adjustDTO = new { CHARGE_OBJECT_ID = carrier, CONTRACT_TYPE_SC = "20", TOTAL_RPAYABLE_CHARGE = 12.5m } });
            // STATUS is not in the request: 10 is the value the save sets itself. 12.5m is written
            // without trailing zeros because Rows joins the values as text.
            Assert.Equal(new[] { $"{carrier}|10|12.5" },
                await Rows("SELECT CHARGE_OBJECT_ID, STATUS, TOTAL_RPAYABLE_CHARGE FROM billing_payable WHERE PAYABLE_ID = @id", ("@id", payable)));
        }

        [Fact]
        public async Task K10_a_service_class_parameter_is_the_requests_service()
        {
            // SYDATECService.QcConfirm takes the InboundInfoService that does the confirm: an unknown QC order is
            // refused by it, not a null service.
            var (ok, text) = await host.Client.TryPost("SYDATECService/QcConfirm", new { qcId = Key("QC"), qcGuIds = new[] { "x" } });
            Assert.False(ok);
            // A BusinessException can only come from the confirm running inside a real
            // InvInfoService. A null parameter would fail with a different exception type.
            Assert.Contains("BusinessException", text);
        }
    }
}
