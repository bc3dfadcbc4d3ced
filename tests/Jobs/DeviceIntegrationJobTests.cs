/*
 * Drives the warehouse service over HTTP through the shared host fixture's client, one test per
 * job. Each test posts to a service endpoint, then checks the outcome in one of two ways: it reads
 * the entity back through another endpoint, or it queries tables directly with the statically
 * imported Scalar, Rows and Execute helpers. Some tests seed rows with raw SQL first, so the
 * endpoint has something to act on. Tests that create device tasks first register a number rule
 * for DEVICE_INTERACTIVE_TASK. Refusals are checked with TryPost, which returns an ok flag and the
 * response text instead of failing the call.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Device, automation and integration jobs (JOBS.md D1-D3, D5, D6, X1, X2, X4, X6, C2, C3) over HTTP: each saves through
    /// the job's entry point and reads the effect back through the service's own queries.
    /// </summary>
    [Collection("host")]
    public class DeviceIntegrationJobTests
    {
        /// <summary>
        /// The fixture from the "host" collection, supplied by xUnit through the constructor; every
        /// test in the collection works against the same host and its Client.
        /// </summary>
        private readonly HostFixture host;

        public DeviceIntegrationJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task D1_equipment_is_saved_and_read_back_by_its_id()
        {
            // Post returns the response as a JSON token, which the assertions cast to bool, string
            // or JArray depending on the endpoint.
            var client = host.Client;
            var id = Key("EQ");
            var code = Key("EC");
            // The save answers true on success; the code is then read back through the edit
            // endpoint by the same id, which shows that the row was stored under that id.
            Assert.True((bool)await client.Post("EquipmentManagementService/SaveEuqipment", new { EQUIPMENT_ID = id, EQUIPMENT_CODE = code }));
            Assert.Equal(code, (string)(await client.Post("EquipmentManagementService/GetEquipmentManagementEditDTOById", new { gid = id }))["EQUIPMENT_CODE"]);
        }

        /// <summary>A device's two cargo lines keep the execution order and flag they are created with; one without an order is refused.</summary>
        [Fact]
        public async Task D1_a_devices_cargo_lines_keep_their_execution_order()
        {
            var client = host.Client;
            var id = Key("EQ");
            await client.Post("EquipmentManagementService/SaveEuqipment", new { EQUIPMENT_ID = id, EQUIPMENT_CODE = Key("EC") });
            // Lines are created with sequence 20 first, then 10, so the check below can tell
            // creation order apart from sequence order.
            foreach (var seq in new[] { 20m, 10m })
                await client.Post("EquipmentManagementService/CreateEquipmentCargo", new { equipmentCargoDto = new { EQUIPMENT_ID = id, CARGO_CODE = Key("CG"), EXECUTE_SEQ_NO = seq, IS_ACTIVE = "Y" } });
            // This third line has no EXECUTE_SEQ_NO and no IS_ACTIVE, and it must be refused;
            // because it adds no row, the line ids stay at 1 and 2.
            Assert.False((await client.TryPost("EquipmentManagementService/CreateEquipmentCargo", new { equipmentCargoDto = new { EQUIPMENT_ID = id, CARGO_CODE = Key("CG") } })).ok);

            Assert.Equal(new[] { "1|20|Y", "2|10|Y" }, await Rows("SELECT CARGO_LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE FROM equipment_cargo WHERE EQUIPMENT_ID = @id ORDER BY CARGO_LINE_ID", ("@id", id)));
        }

        [Fact]
        public async Task D2_a_device_task_is_launched_with_its_lines_and_D3_cancelled_once()
        {
            var client = host.Client;
            // Without this number rule the create call would have no rule to draw a
            // DEVICE_INTERACTIVE_TASK id from; the same call opens every test that creates device
            // tasks.
            InboundData.NumberRule("DEVICE_INTERACTIVE_TASK", "DT");
            var order = Key("UD");
            // CreateUdfDeviceTask returns the new task id, which keys every query below. The
            // header carries the order, and the single detail line carries the locations, the LPN
            // and the quantity.
            var id = (string)await client.Post("DeviceTaskAppService/CreateUdfDeviceTask", new
            {
                task = new { TASK_TYPE = "Carry", ORDER_ID = order },
                taskDetails = new[] { new { LOC = "L1", TO_LOC = "L2", LPN_ID = "LP" + order, QTY = 2m } }
            });
            Assert.Equal(order, await Scalar("SELECT ORDER_ID FROM device_interactive_task WHERE DEVICE_INTERACTIVE_TASK_ID = @id", ("@id", id)));
            // The module is set by the service, not by the request, since the task body sends only
            // TASK_TYPE and ORDER_ID.
            Assert.Equal("Udf", await Scalar("SELECT MODULE FROM device_interactive_task WHERE DEVICE_INTERACTIVE_TASK_ID = @id", ("@id", id)));
            Assert.Equal("L2", await Scalar("SELECT TO_LOC FROM device_interactive_task_detail WHERE DEVICE_INTERACTIVE_TASK_ID = @id", ("@id", id)));
            // A freshly created task is expected at EXECUTE_STATUS 10.
            Assert.Equal(10, await Scalar("SELECT EXECUTE_STATUS FROM device_interactive_task WHERE DEVICE_INTERACTIVE_TASK_ID = @id", ("@id", id)));

            // Cancel takes a list of ids and answers one result per id; with one id the result
            // array holds exactly one entry.
            Assert.Equal("Y", (string)Assert.Single((JArray)await client.Post("DeviceTaskAppService/CancelDeviceTasks", new { deviceInteractiveTaskIds = new[] { id } }))["IS_OK"]);
            // After the first cancel the status moves from 10 to 160.
            Assert.Equal(160, await Scalar("SELECT EXECUTE_STATUS FROM device_interactive_task WHERE DEVICE_INTERACTIVE_TASK_ID = @id", ("@id", id)));
            // Cancelling again is answered per task rather than thrown: IS_OK is "N" and ERROR_MSG
            // holds the message key checked below, so cancellation happens only once.
            var again = Assert.Single((JArray)await client.Post("DeviceTaskAppService/CancelDeviceTasks", new { deviceInteractiveTaskIds = new[] { id } }));
            Assert.Equal("N", (string)again["IS_OK"]);
            Assert.Equal("Setting_000743", (string)again["ERROR_MSG"]);
        }

        [Fact]
        public async Task D5_a_pallet_with_stock_is_called_out_by_the_device_at_its_location_and_one_without_is_refused()
        {
            var client = host.Client;
            InboundData.NumberRule("DEVICE_INTERACTIVE_TASK", "DT");
            var goods = InboundData.NewGoods();
            var lpn = Key("LPN");
            InboundData.NewStock(goods, 4m, lpn);
            var target = InboundData.NewGoods().Loc;
            // The equipment row is inserted straight into the table with DEVICE_LOC set to the
            // pallet's location; this gives the call-out a device standing where the stock is.
            await Execute("INSERT INTO equipment_management (EQUIPMENT_ID, EQUIPMENT_CODE, DEVICE_LOC) VALUES (@e, @e, @l)", ("@e", Key("EQ")), ("@l", goods.Loc));

            // The LPN holds 4 units of stock at goods.Loc, and target is a second goods location
            // to which it is called out.
            await client.Post("DeviceTaskAppService/CallEmptyLpn", new { lpnId = lpn, toLoc = target });
            Assert.Equal("CallOut", await Scalar("SELECT TASK_TYPE FROM device_interactive_task WHERE LPN_ID = @lpn", ("@lpn", lpn)));
            // The detail line runs from the pallet's current location to the requested TO_LOC.
            Assert.Equal(goods.Loc, await Scalar("SELECT LOC FROM device_interactive_task_detail WHERE LPN_ID = @lpn AND TO_LOC = @t", ("@lpn", lpn), ("@t", target)));

            var empty = Key("LPN");
            // This LPN never received stock, so the call is refused, and the error text names the
            // LPN.
            var (ok, text) = await client.TryPost("DeviceTaskAppService/CallEmptyLpn", new { lpnId = empty, toLoc = target });
            Assert.False(ok);
            Assert.Contains(empty, text);
        }

        [Fact]
        public async Task D1_two_handhelds_are_saved_with_their_level_and_renamed_in_place()
        {
            var client = host.Client;
            var ids = new[] { Key("G"), Key("G") };
            var guids = new string[2];
            for (var i = 0; i < 2; i++)
                guids[i] = (string)await client.Post("EquipmentGpsService/SaveGps", new { GPS_GID = "T1.D." + ids[i], GPS_ID = ids[i], GPS_NAME = "scanner " + i, STORAGE_LEVEL = "WH", LEVEL_NAME = "W1" });
            // Reading back the second handheld by its guid shows that both saves made separate
            // records, each keeping its own id and level.
            var second = await client.Post("EquipmentGpsService/GetGpsEditDTOById", new { gpsGuid = guids[1] });
            Assert.Equal(ids[1], (string)second["GPS_ID"]);
            Assert.Equal("WH", (string)second["STORAGE_LEVEL"]);

            // Saving again with the first handheld's GPS_GID and only a new name returns the same
            // guid, so the record is updated in place rather than duplicated.
            Assert.Equal(guids[0], (string)await client.Post("EquipmentGpsService/SaveGps", new { GPS_GID = "T1.D." + ids[0], GPS_ID = ids[0], GPS_NAME = "renamed" }));
            Assert.Equal("renamed", await Scalar("SELECT GPS_NAME FROM equipment_gps WHERE GUID = @g AND GPS_ID = @i", ("@g", guids[0]), ("@i", ids[0])));
            // The second handheld keeps its original name "scanner 1", so the rename touches only
            // the record it names.
            Assert.Equal("scanner 1", await Scalar("SELECT GPS_NAME FROM equipment_gps WHERE GUID = @g", ("@g", guids[1])));
        }

        [Fact]
        public async Task D3_two_device_tasks_are_sent_to_the_device_then_succeed_and_a_step_back_is_refused()
        {
            var client = host.Client;
            InboundData.NumberRule("DEVICE_INTERACTIVE_TASK", "DT");
            var ids = new string[2];
            for (var i = 0; i < 2; i++)
                ids[i] = (string)await client.Post("DeviceTaskAppService/CreateUdfDeviceTask", new
                {
                    task = new { TASK_TYPE = "Carry", ORDER_ID = Key("UD") },
                    taskDetails = new[] { new { LOC = "L1", TO_LOC = "L2", LPN_ID = Key("LP"), QTY = 2m } }
                });
            // Each step reports one status for both tasks at once; "SendToDeviceSucceed" is
            // expected to give status 20, and "Succeed" to give 30.
            foreach (var (status, code) in new[] { ("SendToDeviceSucceed", 20), ("Succeed", 30) })
            {
                await client.Post("DeviceTaskAppService/SendDeviceTaskResult", new { taskIDs = ids, status, responseMessage = status });
                foreach (var id in ids)
                {
                    // The status is checked on the header and on the detail table, so both must
                    // move together at each step.
                    Assert.Equal(code, await Scalar("SELECT EXECUTE_STATUS FROM device_interactive_task WHERE DEVICE_INTERACTIVE_TASK_ID = @id", ("@id", id)));
                    Assert.Equal(code, await Scalar("SELECT EXECUTE_STATUS FROM device_interactive_task_detail WHERE DEVICE_INTERACTIVE_TASK_ID = @id", ("@id", id)));
                }
            }
            // After the second step both tasks stand at 30. Reporting "SendToDeviceSucceed" again
            // for the first task is a step back to 20, so the call is refused.
            var (ok, _) = await client.TryPost("DeviceTaskAppService/SendDeviceTaskResult", new { taskIDs = new[] { ids[0] }, status = "SendToDeviceSucceed", responseMessage = "again" });
            Assert.False(ok);
            // The refused report leaves the stored status at 30.
            Assert.Equal(30, await Scalar("SELECT EXECUTE_STATUS FROM device_interactive_task WHERE DEVICE_INTERACTIVE_TASK_ID = @id", ("@id", ids[0])));
        }

        [Fact]
        public async Task D6_device_task_rule_is_created_and_refused_twice_or_without_a_name()
        {
            var client = host.Client;
            var id = Key("DTR");
            // The rule is read back through its Get endpoint for the name, and straight from the
            // table for IS_ACTIVE.
            await client.Post("DeviceTaskRuleService/Create", new { DEVICE_TASK_RULE_ID = id, DEVICE_TASK_RULE_NAME = "rule " + id, IS_ACTIVE = "Y" });
            var rule = await client.Post("DeviceTaskRuleService/Get", new { id });
            Assert.Equal("rule " + id, (string)rule["DEVICE_TASK_RULE_NAME"]);
            Assert.Equal("Y", await Scalar("SELECT IS_ACTIVE FROM device_task_rule WHERE DEVICE_TASK_RULE_ID = @id", ("@id", id)));

            // A second Create with the same id is refused, and the error text contains that id.
            var (ok, text) = await client.TryPost("DeviceTaskRuleService/Create", new { DEVICE_TASK_RULE_ID = id, DEVICE_TASK_RULE_NAME = "again" });
            Assert.False(ok);
            Assert.Contains(id, text);

            (ok, _) = await client.TryPost("DeviceTaskRuleService/Create", new { DEVICE_TASK_RULE_ID = Key("DTR"), DEVICE_TASK_RULE_NAME = " " });
            // The call just above uses a new id but a name of a single space; it is refused, so a
            // blank name counts as missing.
            Assert.False(ok);
        }

        [Fact]
        public async Task D6_generate_task_rule_is_created_and_read_back()
        {
            var client = host.Client;
            var id = Key("GTR");
            // BILL_TYPE is read back along with the name, so both fields must survive the create.
            await client.Post("GenerateTaskRuleService/Create", new { GENERATE_TASK_RULE_ID = id, GENERATE_TASK_RULE_NAME = "rule " + id, BILL_TYPE = "SO" });
            var rule = await client.Post("GenerateTaskRuleService/Get", new { id });
            Assert.Equal("rule " + id, (string)rule["GENERATE_TASK_RULE_NAME"]);
            Assert.Equal("SO", (string)rule["BILL_TYPE"]);
        }

        [Fact]
        public async Task D6_task_generation_scheduler_and_dispatch_rules_keep_their_names_and_settings()
        {
            var client = host.Client;
            var generation = Key("TG");
            // Create takes the rule together with its order and source constraint lists, sent
            // empty here, and returns the rule id.
            Assert.Equal(generation, (string)await client.Post("TaskGenerationRuleAppService/Create", new
            {
                rule = new { TASK_GENERATION_RULE_ID = generation, TASK_GENERATION_RULE_NAME = "gen " + generation, DATA_SOURCE = "PK", GENERATE_DIMENSION = "Order" },
                orderConstraint = new object[0], sourceConstraint = new object[0]
            }));
            // GENERATE_DIMENSION sits in the WHERE clause, so a row is found only if the name and
            // the dimension were both stored.
            Assert.Equal("gen " + generation, await Scalar("SELECT TASK_GENERATION_RULE_NAME FROM task_generate_rule WHERE TASK_GENERATION_RULE_ID = @id AND GENERATE_DIMENSION = 'Order'", ("@id", generation)));

            var scheduler = Key("TS");
            await client.Post("TaskSchedulerRuleAppService/Create", new { TASK_SCHEDULER_RULE_ID = scheduler, TASK_SCHEDULER_RULE_NAME = "sched " + scheduler, TASK_ISSUED_MODE = "10", TASK_GROUP = "G1" });
            // Two sort details are added, PRIORITY first and CREATED_DATE second, each sorting
            // DESC on its own field.
            foreach (var field in new[] { "PRIORITY", "CREATED_DATE" })
                await client.Post("TaskSchedulerRuleAppService/CreateDetail", new { TASK_SCHEDULER_RULE_ID = scheduler, SCHEDULER_NAME = field, SCHEDULER_SETTING = "Sort", SORT_FIELD1 = field, SORT_SC1 = "DESC" });
            Assert.Equal("G1", await Scalar("SELECT TASK_GROUP FROM task_scheduler_rule WHERE TASK_SCHEDULER_RULE_ID = @id AND TASK_SCHEDULER_RULE_NAME = @n", ("@id", scheduler), ("@n", "sched " + scheduler)));
            // Detail line ids follow creation order, so CREATED_DATE, added second, is found at
            // LINE_ID 2 with its DESC sort.
            Assert.Equal("CREATED_DATE", await Scalar("SELECT SORT_FIELD1 FROM task_scheduler_rule_detail WHERE TASK_SCHEDULER_RULE_ID = @id AND LINE_ID = 2 AND SORT_SC1 = 'DESC'", ("@id", scheduler)));

            var dispatch = Key("TD");
            // PASSAGE_ID is "9" followed by a random number from 100000 to 999999, for example
            // "9123456", so each run sends a different passage.
            await client.Post("TaskDispatchRuleService/Create", new { TASK_DISPATCH_RULE_ID = dispatch, TASK_DISPATCH_RULE_NAME = "disp " + dispatch, PASSAGE_ID = "9" + new System.Random().Next(100000, 999999) });
            Assert.Equal("disp " + dispatch, await Scalar("SELECT TASK_DISPATCH_RULE_NAME FROM task_dispatch_rule WHERE TASK_DISPATCH_RULE_ID = @id", ("@id", dispatch)));
        }

        [Fact]
        public async Task C2_only_a_platform_whose_carrier_client_authorizes_needs_e_commerce_authorization()
        {
            var client = host.Client;
            // The first platform id is expected to need authorization, the second is not, and an
            // id made by Key that matches no platform also gives false.
            Assert.True((bool)await client.Post("ThreeCarrierInterfaceService/IsECommercePlatformAuth", new { PLATFORM_INTERFACE_ID = "DouYin" }));
            Assert.False((bool)await client.Post("ThreeCarrierInterfaceService/IsECommercePlatformAuth", new { PLATFORM_INTERFACE_ID = "yunda" }));
            Assert.False((bool)await client.Post("ThreeCarrierInterfaceService/IsECommercePlatformAuth", new { PLATFORM_INTERFACE_ID = Key("P") }));
        }

        [Fact]
        public async Task C3_carrier_interface_is_saved_then_updated_in_place()
        {
            var client = host.Client;
            var id = Key("CI");
            // Both saves use the same id and both answer true; the read-back then shows the second
            // name, so the second save updated the row.
            Assert.True((bool)await client.Post("CarrierInterfaceService/SaveCarrierInterface", new { CARRIER_INTERFACE_ID = id, CARRIER_INTERFACE_NAME = "first" }));
            Assert.True((bool)await client.Post("CarrierInterfaceService/SaveCarrierInterface", new { CARRIER_INTERFACE_ID = id, CARRIER_INTERFACE_NAME = "second" }));
            Assert.Equal("second", (string)(await client.Post("CarrierInterfaceService/GetCarrierInterfaceEditDTOById", new { id }))["CARRIER_INTERFACE_NAME"]);
        }

        [Fact]
        public async Task X4_a_customs_entry_response_is_kept_on_the_order_of_its_entry_code_and_an_empty_one_is_refused()
        {
            var client = host.Client;
            var order = Key("SO");
            var entry = Key("EC");
            // The order's udf row holds the entry code in SO_UDF17, which is where the response is
            // matched.
            await Execute("INSERT INTO shipping_udf (SHIPPING_ORDER_ID, SO_UDF17) VALUES (@o, @e)", ("@o", order), ("@e", entry));
            // The entryCode is sent with a space on each side, yet it still reaches the order, so
            // the match ignores the padding.
            var response = new { wEntryResponse = new[] { new { entryCode = " " + entry + " ", rspCode = "B001", rspMsg = "checked", entryID = "E1" } } };

            // A successful response is answered with an empty array.
            Assert.Empty((JArray)await client.Post("BaseInfoService/wEntryResponse", new { data = JsonConvert.SerializeObject(response), whgids = new string[0] }));
            // SO_UDF15 receives rspCode and rspMsg joined by a colon: "B001" and "checked" give
            // "B001:checked".
            Assert.Equal("B001:checked", await Scalar("SELECT SO_UDF15 FROM shipping_udf WHERE SHIPPING_ORDER_ID = @o", ("@o", order)));
            // SO_UDF18 is expected to stay null.
            Assert.Null(await Scalar("SELECT SO_UDF18 FROM shipping_udf WHERE SHIPPING_ORDER_ID = @o", ("@o", order)));
            // The response is expected to leave exactly two shipping_operation rows for the order.
            Assert.Equal(2L, await Scalar("SELECT COUNT(*) FROM shipping_operation WHERE SHIPPING_ORDER_ID = @o", ("@o", order)));

            // A response with an empty wEntryResponse list is refused, and the text carries the
            // message key asserted below.
            var (ok, text) = await client.TryPost("BaseInfoService/wEntryResponse", new { data = "{\"wEntryResponse\":[]}", whgids = new string[0] });
            Assert.False(ok);
            Assert.Contains("CustomizationWebApiService_000114", text);
        }

        [Fact]
        public async Task X4_a_customs_declaration_result_is_answered_empty_before_the_entry_response_and_with_it_after()
        {
            var client = host.Client;
            var data = await OutboundData.Create(host);
            var order = await data.CreateOrder(2);
            var (external, entry) = (Key("EX"), Key("EC"));
            // The declaration result is queried by the external order id, so the order is given a
            // fresh one here.
            await Execute("UPDATE shipping_order SET EXTERNAL_ORDER_ID = @x WHERE SHIPPING_ORDER_ID = @o", ("@x", external), ("@o", order));
            // The insert falls back to an update on a duplicate key, so it works whether or not
            // the created order already has a udf row.
            await Execute("INSERT INTO shipping_udf (SHIPPING_ORDER_ID, SO_UDF17) VALUES (@o, @e) ON DUPLICATE KEY UPDATE SO_UDF17 = @e", ("@o", order), ("@e", entry));

            // The query returns a JSON string; before any entry response, rspCode and rspMsg are
            // both empty strings.
            var before = JObject.Parse((string)await client.Post("BaseInfoService/QueryCustomsDecResult", new { data = external, whgids = new string[0] }));
            Assert.Equal(("", ""), ((string)before["rspCode"], (string)before["rspMsg"]));

            var response = new { wEntryResponse = new[] { new { entryCode = entry, rspCode = "B001", rspMsg = "checked", entryID = "E1" } } };
            Assert.Empty((JArray)await client.Post("BaseInfoService/wEntryResponse", new { data = JsonConvert.SerializeObject(response), whgids = new string[0] }));
            Assert.Equal("B001:checked", await Scalar("SELECT SO_UDF15 FROM shipping_udf WHERE SHIPPING_ORDER_ID = @o", ("@o", order)));
            // After the entry response, the query splits the stored "B001:checked" back into its
            // code and message.
            var after = JObject.Parse((string)await client.Post("BaseInfoService/QueryCustomsDecResult", new { data = external, whgids = new string[0] }));
            Assert.Equal(("B001", "checked"), ((string)after["rspCode"], (string)after["rspMsg"]));
        }

        [Fact]
        public async Task X6_resetting_a_receipts_flow_writes_its_operation_log_and_a_closed_receipt_is_refused()
        {
            var client = host.Client;
            var goods = InboundData.NewGoods();
            var receipt = InboundData.NewReceipt(goods);
            // The second receipt is created with status 150 and is expected to be refused by the
            // flow reset.
            var closed = InboundData.NewReceipt(goods, status: 150);

            // Both receipt ids go in one comma-separated string, and FLOW_INITIALIZATION asks for
            // the flow to be reset.
            var answer = (string)await client.Post("InboundInfoService/SaveReceiptProcess", new { ReceiptDto = new { FLOW_INITIALIZATION = true }, receiptids = receipt + "," + closed });
            Assert.Equal("InboundInfoService_000044", answer); // the summary of a call with failed receipts
            // The open receipt gets an operation log row whose OPERATION_PAR holds a message key
            // and whose user is "admin".
            Assert.Equal("InboundInfoService_000047", await Scalar("SELECT OPERATION_PAR FROM receipt_operation WHERE RECEIPT_ID = @r", ("@r", receipt)));
            Assert.Equal("admin", await Scalar("SELECT OPERATION_USER FROM receipt_operation WHERE RECEIPT_ID = @r", ("@r", receipt)));
            // The refused receipt gets no log row at all.
            Assert.Null(await Scalar("SELECT OPERATION_ID FROM receipt_operation WHERE RECEIPT_ID = @r", ("@r", closed)));
        }

        [Fact]
        public async Task X1_a_system_setting_synced_to_the_owners_reaches_an_active_owner_and_is_withdrawn_again()
        {
            var client = host.Client;
            var setting = Key("ST");
            var owner = Key("OW");
            await Execute("INSERT INTO sys_setting (SYS_SETTING_ID, SYS_SETTING_DESCR_CH, VALUE) VALUES (@s, 'time zone', '8')", ("@s", setting));
            // The owner is active and belongs to warehouse T1.W1; it is the owner the synced
            // setting is expected to reach.
            await Execute("INSERT INTO owner (OWNER_ID, OWNER_NAME, SKU_OWNER_ID, WH_ID, IS_ACTIVE) VALUES (@o, @o, @o, 'T1.W1', 'Y')", ("@o", owner));

            // With IS_OWNER "Y", the setting is copied into owner_work_setting for the owner,
            // taking the value and the description from sys_setting.
            await client.Post("BaseInfoService/SyncOwnerWorkSetting", new { SYS_SETTING_ID = setting, IS_OWNER = "Y", VALUE = "8" });
            Assert.Equal("8", await Scalar("SELECT VALUE FROM owner_work_setting WHERE OWNER_ID = @o AND SETTING_ID = @s", ("@o", owner), ("@s", setting)));
            Assert.Equal("time zone", await Scalar("SELECT SETTING_DESCR_CH FROM owner_work_setting WHERE OWNER_ID = @o AND SETTING_ID = @s", ("@o", owner), ("@s", setting)));

            // With IS_OWNER "N", the owner rows for the setting are deleted; the count below
            // covers every owner, not only this one.
            await client.Post("BaseInfoService/SyncOwnerWorkSetting", new { SYS_SETTING_ID = setting, IS_OWNER = "N" });
            Assert.Equal(0L, await Scalar("SELECT COUNT(*) FROM owner_work_setting WHERE SETTING_ID = @s", ("@s", setting)));
        }

        [Fact]
        public async Task X1_two_skus_synced_on_a_pack_named_by_its_code_are_stored_with_the_packs_id()
        {
            var client = host.Client;
            // Owner, from the imported helpers, gives an owner id through the client; its lot
            // template is read below and passed to the sync.
            var owner = await Owner(client);
            var (pack, code) = (Key("PK"), Key("PC"));
            // SavePack takes a list of packs and answers an empty array when none fails; this pack
            // has one level of 1 EA.
            Assert.Empty((JArray)await client.Post("PackService/SavePack", new[] { new { PACK_ID = pack, PACK_CODE = code, PACK_NAME = "pack " + pack, PackDetailList = new[] { new { PACK_LEVEL = "1", PACK_QTY = 1, UOM_ID = "EA" } } } }));
            var template = await Scalar("SELECT LOT_TEMPLATE_ID FROM owner WHERE OWNER_ID = @o", ("@o", owner));
            var (skuA, skuB) = (Key("SK"), Key("SK"));

            // The sync names the pack by its code (SkuEditDTO.PACK_ID) and stores the pack's id.
            var synced = JArray.Parse((string)await client.Post("BaseInfoService/SyncData", new
            {
                objList = new[] { skuA, skuB }.Select(s => new JObject(new JProperty("$type", "SkuEditDTO"), new JProperty("OWNER_ID", owner), new JProperty("SKU_ID", s),
                    new JProperty("SKU_NAME", "sku " + s), new JProperty("PACK_ID", code), new JProperty("LOT_TEMPLATE_ID", template), new JProperty("WH_ID", "T1.W1")))
            }));
            // Each SkuEditDTO is tagged with a "$type" property and names the pack by its code.
            // Every result must report IS_OK "Y", and ERROR_MSG is shown if one does not.
            Assert.All(synced, r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            // Both sku and sku_pack must hold the pack's id, not the code that was sent; the
            // expected strings are sorted to match the ORDER BY in the query.
            Assert.Equal(new[] { $"{skuA}|sku {skuA}|{pack}", $"{skuB}|sku {skuB}|{pack}" }.OrderBy(s => s),
                await Rows("SELECT SKU_ID, SKU_NAME, PACK_ID FROM sku WHERE OWNER_ID = @o ORDER BY SKU_ID", ("@o", owner)));
            Assert.Equal(new[] { $"{skuA}|{pack}", $"{skuB}|{pack}" }.OrderBy(s => s),
                await Rows("SELECT SKU_ID, PACK_ID FROM sku_pack WHERE OWNER_ID = @o ORDER BY SKU_ID", ("@o", owner)));
        }

        [Fact]
        public async Task X1_a_batch_sync_of_two_vendors_in_the_session_warehouse_stores_them_in_it_and_a_second_one_renames_them()
        {
            var client = host.Client;
            var (first, second) = (Key("VD"), Key("VD"));
            // The same two vendor ids are synced twice. The second round changes only the names,
            // and the same two rows must show the new names.
            foreach (var name in new[] { "vendor ", "renamed " })
            {
                var synced = (JArray)await client.Post("BaseInfoService/BatchSyncData", new
                {
                    data = new[] { first, second }.Select(v => new JObject(new JProperty("$type", "VendorEditDTO"), new JProperty("VENDOR_ID", v), new JProperty("VENDOR_NAME", name + v)))
                });
                // The request sends no WH_ID, yet every result reports T1.W1, and the rows are
                // stored under it.
                Assert.All(synced, r => Assert.True((string)r["IS_OK"] == "Y" && (string)r["WH_ID"] == "T1.W1", (string)r["ERROR_MSG"]));
                Assert.Equal(new[] { $"{first}|{name}{first}|T1.W1", $"{second}|{name}{second}|T1.W1" }.OrderBy(v => v),
                    await Rows("SELECT VENDOR_ID, VENDOR_NAME, WH_ID FROM vendor WHERE VENDOR_ID IN (@a, @b) ORDER BY VENDOR_ID", ("@a", first), ("@b", second)));
            }
        }

        [Fact]
        public async Task X2_failed_interface_line_is_reset_for_resending_and_a_synced_one_is_refused()
        {
            var client = host.Client;
            var receipt = Key("RX");
            var guid = Key("G");
            // A history line is seeded with IS_EDI_SYNC_FLG 'E'; the numeric columns are all
            // filled with 0.
            await Execute("INSERT INTO receipt_detail_history (GUID, RECEIPT_ID, RECEIPT_LINE_ID, IS_EDI_SYNC_FLG, EXPECTED_QTY, COMPLETE_QTY, LENGTH, WIDTH, HEIGHT, NEW_LINE_FLAG, PROCESS_STATUS) VALUES (@g, @r, 1, 'E', 0, 0, 0, 0, 0, 0, 0)",
                ("@g", guid), ("@r", receipt));
            // lineids carries the line's GUID and id carries the receipt id. The reset answers one
            // result per line and turns the 'E' flag into 'N'.
            var result = (JArray)await client.Post("InboundInfoService/InterfaceErrorReset", new { id = receipt, lineids = guid });
            Assert.Equal("Y", (string)Assert.Single(result)["IS_OK"]);
            Assert.Equal("N", await Scalar("SELECT IS_EDI_SYNC_FLG FROM receipt_detail_history WHERE GUID = @g", ("@g", guid)));

            // Once the line is marked synced with 'Y', a second reset is answered with IS_OK "N",
            // and the flag stays 'Y'.
            await Execute("UPDATE receipt_detail_history SET IS_EDI_SYNC_FLG = 'Y' WHERE GUID = @g", ("@g", guid));
            result = (JArray)await client.Post("InboundInfoService/InterfaceErrorReset", new { id = receipt, lineids = guid });
            Assert.Equal("N", (string)Assert.Single(result)["IS_OK"]);
            Assert.Equal("Y", await Scalar("SELECT IS_EDI_SYNC_FLG FROM receipt_detail_history WHERE GUID = @g", ("@g", guid)));
        }
    }
}
