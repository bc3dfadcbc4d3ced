/*
 * Tests of customer-specific service endpoints, called over HTTP through the shared host's client
 * (and, in one grid-port test, through the started program's client). Each test puts in its rows
 * with Exec, OutboundData, InboundData or CustomerData helpers, calls one or more endpoints, then
 * reads the stored rows back with Scalar and Rows and asserts on them. Post covers calls that must
 * succeed; Refusal covers calls that must fail and returns their error text. All tests share one
 * database through the "host" collection, so their rows carry fresh Key values rather than being
 * cleaned up, and the one grant made to the shared admin user is undone in a finally block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Customer flows of the families G-Z (JOBS.md K1-K21) over HTTP at /api/{Service}/{Method}, each on two
    /// items, their stored rows read back with plain SQL.
    /// </summary>
    [Collection("host")]
    public class CustomerFlowJobTests : IClassFixture<ProgramHostFixture>
    {
        /// <summary>
        /// The collection's host fixture; its Client is the one Post and Refusal send every call
        /// through.
        /// </summary>
        private readonly HostFixture host;
        /// <summary>
        /// The started program, one per class; only the second grid-port test calls through its
        /// Client.
        /// </summary>
        private readonly ProgramHostFixture program;

        /// <summary>
        /// xUnit supplies host from the "host" collection fixture and program from IClassFixture.
        /// </summary>
        public CustomerFlowJobTests(HostFixture host, ProgramHostFixture program)
        {
            this.host = host;
            this.program = program;
        }

        /// <summary>
        /// Shorthand for InboundData.Post on the host client, so each test gives only the path and
        /// the body.
        /// </summary>
        private Task<JToken> Post(string path, object body) => InboundData.Post(host.Client, path, body);

        /// <summary>
        /// Asserts that the call fails and returns the message it failed with, for tests that check
        /// a rule is enforced.
        /// </summary>
        private async Task<string> Refusal(string path, object body)
        {
            // TryPost gives the success flag and the raw body text, not a parsed token, so a
            // refused call does not throw here.
            var (ok, text) = await TryPost(host.Client, path, body);
            // The body text goes into the failure message, so an unexpected success shows what the
            // endpoint returned.
            Assert.False(ok, path + " was not refused: " + text);
            // A refused body must be a JSON object; a missing "error" key gives null, which the
            // caller's Contains or Equal then fails on.
            return (string)JObject.Parse(text)["error"];
        }

        /// <summary>
        /// Two free ports (status 10), each in an area of its own that holds one waiting pick task
        /// of one wave; after the call each task names its area's port and each port stands at 30.
        /// </summary>
        [Fact]
        public async Task K5_Solviria_freed_grid_ports_are_assigned_to_the_oldest_waiting_pick_task_of_their_area()
        {
            // One key suffix is shared by the wave, ports, areas and tasks, so index i pairs port
            // i, area i and task i.
            var key = Key("");
            var (wave, ports, areas, tasks) = ("W" + key, new[] { "G1" + key, "G2" + key }, new[] { "A1" + key, "A2" + key }, new[] { "T1" + key, "T2" + key });
            Exec("INSERT INTO wave (WAVE_ID, WAVE_UDF1) VALUES (@wave, @wave)", new { wave });
            for (var i = 0; i < 2; i++)
            {
                // Type '50' is set here because the split row is later asserted to carry it.
                Exec("INSERT INTO grid_port (GUID, GRID_PORT_ID, GRID_PORT_AREA_ID, GRID_PORT_TYPE, STATUS) VALUES (@port, @port, @area, '50', 10)", new { port = ports[i], area = areas[i] });
                // Each area holds only this one task, so the oldest-task choice in that area has a
                // single candidate.
                Exec("INSERT INTO wave_pick_task (TASK_ID, WAVE_ID, PICK_AREA, CREATED_DATE) VALUES (@task, @wave, @area, '2020-01-01')", new { task = tasks[i], wave, area = areas[i] });
            }

            // The body is the bare array of port ids, not an object.
            await Post("SolviriaService/ReAssignGirdPortToWavePickTask", ports);

            for (var i = 0; i < 2; i++)
            {
                // The task records its assigned port in WAVE_PICK_TASK_UDF1.
                Assert.Equal(ports[i], Scalar("SELECT WAVE_PICK_TASK_UDF1 FROM wave_pick_task WHERE TASK_ID = @task", new { task = tasks[i] }));
                // One split row per wave and area records the port.
                var split = Rows("SELECT GRID_PORT_ID, GRID_PORT_TYPE, WPTCS_UDF1 FROM wave_pick_task_customer_split WHERE WAVE_ID = @wave AND AREA_ID = @area", new { wave, area = areas[i] });
                Assert.Equal(ports[i], Assert.Single(split)["GRID_PORT_ID"]);
                Assert.Equal("50", split[0]["GRID_PORT_TYPE"]);
                // The new split row carries WPTCS_UDF1 "N".
                Assert.Equal("N", split[0]["WPTCS_UDF1"]);
                // The port moves from the 10 it was put in with to 30.
                Assert.Equal(30, Convert.ToInt32(Scalar("SELECT STATUS FROM grid_port WHERE GRID_PORT_ID = @port", new { port = ports[i] })));
            }
        }

        /// <summary>
        /// A port whose area has no waiting task is listed first; the second port, in the area of a
        /// real wave task, must still be assigned, so the idle port does not end the pass over the
        /// list.
        /// </summary>
        [Fact]
        public async Task K5_Solviria_a_freed_grid_port_listed_after_one_with_no_waiting_task_is_still_reassigned()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            var template = await data.WaveTemplate();
            // Nothing is allocated or picked through the order here; it only has to give RunWave a
            // wave with lines.
            var orderId = await data.CreateOrder(2, 3);
            await data.Post("OutboundInfoService/RunWave", new { waveTemplateId = template, shippingOrderIds = new[] { orderId } });
            // RunWave records the wave id on the order, which is the only way the test learns it.
            var wave = (string)Scalar("SELECT WAVE_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @orderId", new { orderId });
            // The wave's task rule and the stock location's area, as O7 sets them up.
            await data.Exec("INSERT INTO generate_task_rule (GENERATE_TASK_RULE_ID, BILL_TYPE, EXCUTE_MODE) VALUES (@t, 'ShippingOrder', 'Allocated');" +
                            "INSERT INTO generate_task_rule_detail (GENERATE_TASK_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE, TASK_DIMENSION, TASK_STATUS, PICK_TASK_TYPE) VALUES (@t, 1, 1, 'Y', 'OWNER_ID', '10', 'PIECE');" +
                            "UPDATE wave_template SET GENERATE_TASK_RULE_ID = @t WHERE WAVE_TEMPLATE_ID = @t;" +
                            "UPDATE location SET ZONE_ID = @t WHERE LOC = @l; INSERT INTO area_detail (AREA_ID, LINE_ID, ZONE_ID) VALUES (@t, 1, @t)", ("@t", template), ("@l", data.Loc));
            // Task ids come from this number rule, so it must exist before CreateWavePickTask.
            NumberRule("WAVE_PICK_TASK", "WT");
            await data.Post("WaveAppService/CreateWavePickTask", new { waveId = wave });
            // Exactly one task comes out for the wave; its PICK_AREA decides which port area can
            // take it.
            var task = Assert.Single(Rows("SELECT TASK_ID, PICK_AREA FROM wave_pick_task WHERE WAVE_ID = @wave", new { wave }));
            // Two fresh port ids; SaveGridPort creates them through the program.
            var (idle, port) = (Key("GP"), Key("GP"));
            // The first port's area has no waiting task; the second port's area holds the wave's task.
            foreach (var (id, area) in new[] { (idle, "X" + idle), (port, (string)task["PICK_AREA"]) })
                Assert.Equal("Y", (string)(await InboundData.Post(program.Client, "GridPortService/SaveGridPort", new { GRID_PORT_ID = id, GRID_PORT_TYPE = "50", GRID_PORT_AREA_ID = area }))["IS_OK"]);

            // Through the started program, as its users call it.
            await InboundData.Post(program.Client, "SolviriaService/ReAssignGirdPortToWavePickTask", new[] { idle, port });

            // Only the second port, whose area holds the task, is written onto it.
            Assert.Equal(port, Scalar("SELECT WAVE_PICK_TASK_UDF1 FROM wave_pick_task WHERE TASK_ID = @task", new { task = task["TASK_ID"] }));
            // One split row for the whole wave, naming the second port.
            Assert.Equal(port, Assert.Single(Rows("SELECT GRID_PORT_ID FROM wave_pick_task_customer_split WHERE WAVE_ID = @wave", new { wave }))["GRID_PORT_ID"]);
            // The idle port keeps status 10; the assigned one moves to 30.
            Assert.Equal((10, 30), (Convert.ToInt32(Scalar("SELECT STATUS FROM grid_port WHERE GRID_PORT_ID = @idle", new { idle })), Convert.ToInt32(Scalar("SELECT STATUS FROM grid_port WHERE GRID_PORT_ID = @port", new { port }))));
        }

        /// <summary>
        /// The picks of a pallet are listed only to a user granted (UserLisenseService.AreaSetAuthorization) the area of the
        /// zone they were picked in: refused before the grant, each pallet's line after it.
        /// </summary>
        [Fact]
        public async Task K5_Solviria_a_pallets_picks_are_listed_only_to_a_user_granted_the_area_of_their_zone()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // Picks 3 of Sku onto Lpn and 2 of Sku2 onto Lpn2, the pairs the later loop expects
            // back.
            await data.PickedOrder(3, 2);
            // A fresh zone and area; binding the stock location's zone to the area makes the area
            // govern these picks.
            var (zone, area) = (Key("Z"), Key("AR"));
            await data.Exec("UPDATE location SET ZONE_ID = @z WHERE LOC = @l; INSERT INTO area_detail (AREA_ID, LINE_ID, ZONE_ID) VALUES (@a, 1, @z)", ("@z", zone), ("@a", area), ("@l", data.Loc));

            // Before any grant the lookup is refused with a message naming the zone.
            Assert.Contains(zone, await Refusal("SolviriaService/CheckAndGetPickDetailByLpn", new { lpnId = data.Lpn }));
            // The grant goes to the shared admin user, which is why the finally block below
            // removes it again.
            await Post("UserLisenseService/AreaSetAuthorization", new { saveList = new[] { new { USER_ID = "admin", AREA_ID = area } }, userid = "admin" });
            try
            {
                // Each pallet lists a single line: its SKU and the qty picked onto it.
                foreach (var (lpn, sku, qty) in new[] { (data.Lpn, data.Sku, 3m), (data.Lpn2, data.Sku2, 2m) })
                {
                    var line = Assert.Single((JArray)await Post("SolviriaService/CheckAndGetPickDetailByLpn", new { lpnId = lpn }));
                    Assert.Equal((sku, qty), ((string)line["SKU_ID"], (decimal)line["PICKED_QTY"]));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so later tests calling as admin do not
                // inherit the area grant.
                await Post("UserLisenseService/AreaCancelAuthorization", new { areaids = new[] { area }, userid = "admin" });
            }
        }

        /// <summary>
        /// Two pallets received through SaleReturnReceiving (4 of Sku, 3 of Sku2) are the pallets
        /// an order of 3 and 2 is picked from; whole shipping ships both lines and closes the
        /// order, and each pallet keeps what was not shipped.
        /// </summary>
        [Fact]
        public async Task K5_Solviria_pallets_received_by_its_sale_return_receiving_ship_whole_with_the_order_picked_from_them()
        {
            var data = await OutboundData.Create(host);
            // Gives the owner the IP01 receipt flow and returns the dock location the receiving
            // puts stock on.
            var dock = CustomerData.CrossWarehouseReceiving(data);
            // Pick detail ids come from this number rule, needed by the picking in PickedOrder.
            NumberRule("SHIPPING_PICK_DETAIL", "PK");
            // The owner's SO flow has the stock-up step (80) whose status the whole shipping sets.
            Exec("INSERT INTO owner_op_setting_list (GUID, OOPS_GUID, EXECUTE_STEP_SC, SEQ_NO, WH_ID) VALUES (CONCAT(@o, '-80'), @o, 80, 18, @wh)", new { o = data.Owner, wh = Warehouse });
            // The receipt is made by the normal create endpoint, as type IP01, expecting 4 and 3.
            var receipt = (string)Assert.Single((JArray)await Post("ReceiptAppService/CreateReceiptAsPossible", new { editDTOs = new[] { new { OWNER_ID = data.Owner, RECEIPT_TYPE_SC = "IP01", RECEIPT_FROM_SC = "FromManual",
                ReceiptDetailList = new[] { new { SKU_ID = data.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA" }, new { SKU_ID = data.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA" } } } } }))["DATA_ID"];
            // Each SKU is received onto data.Lpn or data.Lpn2, the same pallet ids the later order
            // is picked from; B1 fills LOT_ATTR01, the key attribute of the lot template
            // CrossWarehouseReceiving sets.
            foreach (var (sku, qty, lpn) in new[] { (data.Sku, 4m, data.Lpn), (data.Sku2, 3m, data.Lpn2) })
                await Post("SolviriaService/SaleReturnReceiving", new { receiptId = receipt, skuId = sku, receivedQty = qty, invInfo = new { LOC = dock, LPN_ID = lpn }, lot = new { LOT_ATTR01 = "B1" } });
            // The second tuple value is not needed here.
            var (orderId, _) = await data.PickedOrder(3, 2);

            // Ships the whole order in one call.
            await Post("SolviriaService/WholeShipping", new { orderIds = new[] { orderId } });

            // Lines ship their picked 3 and 2 and the order reaches status 60.
            Assert.Equal((3m, 2m, 60m), (data.Line(orderId, 1, "SHIPPED_QTY"), data.Line(orderId, 2, "SHIPPED_QTY"), data.Order(orderId, "ORDER_STATUS_SC")));
            // Each pallet's case record keeps what was not shipped.
            Assert.Equal(new[] { 1m, 1m }, new[] { data.Lpn, data.Lpn2 }.Select(lpn => (decimal)Scalar("SELECT QTY FROM lpn_detail WHERE TO_LPN_ID = @lpn", new { lpn })));
        }

        [Fact]
        public async Task K2_Lorrovex_an_asn_lists_its_lines_per_sku_with_their_expected_qty_and_by_sku_on_request()
        {
            var goods = NewGoods();
            var receipt = NewReceipt(goods, expected: 5);
            // A second SKU of the same owner and pack, so its line fits the receipt.
            var other = "S2" + goods.Sku;
            Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, WH_ID, IS_ACTIVE, GROSS_WEIGHT, NET_WEIGHT, STD_GROSS_WGT, STD_NET_WGT, TARE_WGT) VALUES (@o, @s, @s, @p, @wh, 'Y', 0, 0, 0, 0, 0)",
                new { o = goods.Owner, s = other, p = goods.Pack, wh = Warehouse });
            Exec("INSERT INTO receipt_detail (RECEIPT_ID, LINE_ID, RECEIPT_LINE_ID, ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, PACK_ID, EXPECTED_QTY, ARRIVED_QTY, PALLETIZED_QTY, RECEIVED_QTY, REJECTED_QTY, RECEIPT_STATUS_SC, RECEIPT_TYPE_SC,"
                 + " DISTRIBUTE_STATUS_SC, HEIGHT, LENGTH, WIDTH, VOLUME, PREQC_QTY, QTY_RECEIVING, UNIT_PRICE, WH_ID) VALUES (@receipt, 2, 2, @id, @o, @o, @s, @p, 8, 0, 0, 0, 0, 10, 'PO', 10, 0, 0, 0, 0, 0, 0, 0, @wh)",
                new { receipt, id = Guid.NewGuid().ToString("N"), o = goods.Owner, s = other, p = goods.Pack, wh = Warehouse });
            // As a created receipt's lines carry them (ReceiptProcessService sets ORIGINAL_QTY from EXPECTED_QTY).
            Exec("UPDATE receipt_detail SET ORIGINAL_LINE_ID = LINE_ID, ORIGINAL_QTY = EXPECTED_QTY WHERE RECEIPT_ID = @receipt", new { receipt });

            // Empty skuId and poId mean no filter: both lines come back.
            var lines = (JArray)await Post("LorrovexService/SearchReceiptDetail", new { receiptId = receipt, skuId = "", poId = "" });
            var one = (JArray)await Post("LorrovexService/SearchReceiptDetail", new { receiptId = receipt, skuId = other, poId = "" });

            // Lines come back in line order, each with its own SKU and expected qty.
            Assert.Equal(new[] { (goods.Sku, 5m), (other, 8m) }, lines.Select(l => ((string)l["SKU_ID"], (decimal)l["EXPECTED_QTY"])).ToArray());
            // With skuId set only the second SKU's line is returned.
            Assert.Equal(other, (string)Assert.Single(one)["SKU_ID"]);
        }

        [Fact]
        public async Task K4_Garbetro_count_tasks_are_listed_per_task_with_their_status_assignee_and_location()
        {
            // One count with two task ids; the second task gets two lines.
            var (count, first, second) = (Key("IC"), Key("CT"), Key("CT"));
            // INVCOUNT_MODE_SC 'BLIND' is asserted to come back on the task row.
            Exec("INSERT INTO inv_count (INVCOUNT_ID, INVCOUNT_MODE_SC, INVCOUNT_TYPE_SC, OWNER_ID) VALUES (@count, 'BLIND', 'FST', 'O1')", new { count });
            Exec("INSERT INTO inv_count_detail (INVCOUNT_ID, LINE_ID, INVCOUNT_TASK_ID, INVCOUNT_STATUS_SC, LOC, ASSIGN_BY) VALUES (@count, 1, @first, 10, 'L1', 'admin'),"
                 + " (@count, 2, @second, 20, 'L2', 'u2'), (@count, 3, @second, 30, 'L2', 'u2')", new { count, first, second });

            // Filtered on the count id; a page of 100 holds every row of it.
            var tasks = (JArray)await Post("GarbetroService/SearchInvCountTask",
                new { QueryModel = new { Items = new[] { new { Field = "INVCOUNT_ID", Method = "Equal", Value = count } } }, PageInfo = new { CurrentPage = 1, PageSize = 100 } });

            // Two rows, one per task, not one per line.
            Assert.Equal(2, tasks.Count);
            // Rows are found by task id, so their order does not matter.
            var (a, b) = (tasks.First(t => (string)t["INVCOUNT_TASK_ID"] == first), tasks.First(t => (string)t["INVCOUNT_TASK_ID"] == second));
            // The first task's assignee is read from ASSIGN_NAME and its location from FROM_LOC.
            Assert.Equal((10, "L1", "admin", "BLIND"), ((int)a["INVCOUNT_STATUS_SC"], (string)a["FROM_LOC"], (string)a["ASSIGN_NAME"], (string)a["INVCOUNT_MODE_SC"]));
            // A task whose lines stand at 20 and 30 is under way: the highest status less 5.
            Assert.Equal((25, "L2", "u2"), ((int)b["INVCOUNT_STATUS_SC"], (string)b["FROM_LOC"], (string)b["ASSIGN_BY"]));
        }

        /// <summary>
        /// Two assembly orders with pick lines; GenerateData gives each one's external id, status
        /// name, date, qty and summed allocated and picked qtys.
        /// </summary>
        [Fact]
        public async Task K6_LF_assembly_work_orders_sum_their_picks_and_name_their_status_from_its_code_table()
        {
            var (first, second) = (Key("AS"), Key("AS"));
            // INSERT IGNORE leaves any existing code rows in place, so the expected names are read
            // back through Name rather than taken from this statement.
            Exec("INSERT IGNORE INTO sys_code_detail (SYS_CODE_TYPE, SYS_CODE, SYS_CODE_DESCR_CH, IS_ACTIVE) VALUES ('AssemblyStatus', '10', '新建', 'Y'), ('AssemblyStatus', '20', '已分配', 'Y')");
            // The first has a date and qty 5; the second has no date and qty 7.
            Exec("INSERT INTO assembly_order (ASSEMBLY_ID, EXTERNAL_ASSEMBLY_ID, ASSEMBLY_STATUS, ASSEMBLY_DATE, ASSEMBLY_QTY) VALUES (@first, 'E1', 10, '2026-12-01', 5), (@second, 'E2', 20, NULL, 7)", new { first, second });
            // First order: allocated 3 + 2 = 5, picked 1 + 2 = 3; second: allocated 7, picked 0.
            Exec("INSERT INTO assembly_pick_detail (ASSEMBLY_PICK_ID, ASSEMBLY_ID, ALLOCATED_QTY, PICKED_QTY) VALUES (@a, @first, 3, 1), (@b, @first, 2, 2), (@c, @second, 7, 0)",
                new { a = Key("AP"), b = Key("AP"), c = Key("AP"), first, second });

            var a = await Post("LfAssemblyService/GenerateData", new { orderId = first });
            var b = await Post("LfAssemblyService/GenerateData", new { orderId = second });

            string Name(int code) => (string)Scalar("SELECT SYS_CODE_DESCR_CH FROM sys_code_detail WHERE SYS_CODE_TYPE = 'AssemblyStatus' AND SYS_CODE = @code", new { code = code.ToString() });
            // TOTAL_QTY is the assembly qty 5; the totals are the sums 5 and 3; the date comes
            // back as yyyy-MM-dd.
            Assert.Equal(("E1", Name(10), "2026-12-01", 5m, 5m, 3m), ((string)a["EXTERNAL_ORDER_ID"], (string)a["ORDER_STATUS"], (string)a["EXPECT_SHIPPED_DATE"], (decimal)a["TOTAL_QTY"], (decimal)a["TOTAL_ALLOCATED_QTY"], (decimal)a["TOTAL_PICKED_QTY"]));
            // A NULL assembly date comes back as an empty string, not null.
            Assert.Equal(("E2", Name(20), "", 7m, 7m, 0m), ((string)b["EXTERNAL_ORDER_ID"], (string)b["ORDER_STATUS"], (string)b["EXPECT_SHIPPED_DATE"], (decimal)b["TOTAL_QTY"], (decimal)b["TOTAL_ALLOCATED_QTY"], (decimal)b["TOTAL_PICKED_QTY"]));
        }

        /// <summary>
        /// Picking each of an order's two lines by SKU once must move the order totals by the
        /// picked qty and no more.
        /// </summary>
        [Fact]
        public async Task K6_LF_a_pick_by_sku_of_each_of_an_orders_two_lines_moves_the_order_totals_once()
        {
            var data = await OutboundData.Create(host);
            await data.Stock(10);
            // Two lines allocated at 5 and 3, so 8 is allocated in all.
            var orderId = await data.AllocatedOrder(5, 3);

            await Post("LFService/PickBySku", new { pickDto = new { SHIPPING_ORDER_ID = orderId, SKU_ID = data.Sku, PICKED_QTY = 4m } });
            await Post("LFService/PickBySku", new { pickDto = new { SHIPPING_ORDER_ID = orderId, SKU_ID = data.Sku2, PICKED_QTY = 3m } });

            Assert.Equal((4m, 3m), (data.Line(orderId, 1, "PICKED_QTY"), data.Line(orderId, 2, "PICKED_QTY")));
            Assert.Equal((7m, 1m), (data.Order(orderId, "TOTAL_PICKED_QTY"), data.Order(orderId, "TOTAL_ALLOCATED_QTY")));
        }

        /// <summary>
        /// Two receipts arrived on one waybill each get one equipment row carrying the waybill, and
        /// move to status 20.
        /// </summary>
        [Fact]
        public async Task K7_QUARETOR_receipts_arrive_on_a_waybill_which_each_records_as_arrived_equipment()
        {
            var goods = NewGoods();
            // Both receipts belong to the same goods; the waybill id is fresh.
            var (first, second, waybill) = (NewReceipt(goods), NewReceipt(goods), Key("WB"));

            // Both receipts go in one call with arrivalType "10".
            await Post("QUARETORService/Arrival", new { waybillNos = new[] { waybill }, arrivalType = "10", receiptIds = new[] { first, second } });

            foreach (var receipt in new[] { first, second })
            {
                var equipment = Rows("SELECT EQUIPMENT_NO, EQIPMENT_STATUS FROM receipt_equipment_detail WHERE RECEIPT_ID = @receipt", new { receipt });
                // Exactly one equipment row per receipt, numbered with the waybill.
                Assert.Equal(waybill, Assert.Single(equipment)["EQUIPMENT_NO"]);
                // The equipment status is stored as the text "11".
                Assert.Equal("11", equipment[0]["EQIPMENT_STATUS"]);
                // Receipt status goes to 20 on arrival.
                Assert.Equal(20, Convert.ToInt32(Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @receipt", new { receipt })));
            }
        }

        /// <summary>
        /// A container holding two orders' stock-up lines (3 and 2) is picked in two goes; only the
        /// go that covers all 5 reports completion, after which every line and order is picked and
        /// the container refuses more.
        /// </summary>
        [Fact]
        public async Task K17_TBrarito_a_vlm_pick_allocates_and_picks_the_stockup_lines_of_its_container_over_their_orders()
        {
            // pickMode "40"; orders of 3 and 2 stocked up onto one container from 20 in stock.
            var (data, orders, container) = await CustomerData.StoreStockup(host, "40", 3, 2);
            // The pick names the container and SKU but no location.
            var pickInfo = new { OWNER_ID = data.Owner, SKU_ID = data.Sku, TO_LPN_ID = container, PACK_ID = data.Pack, UOM_ID = "EA" };

            // 2 of 5 returns false and leaves the container at 25, one of the status codes
            // StoreWave saves.
            Assert.False((bool)await Post("TBraritoService/StockupVLMPick", new { pickInfo, pickedQty = 2 }));
            Assert.Equal(25, Convert.ToInt32(Scalar("SELECT STATUS FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @container", new { container })));
            // 3 more makes 5 = 3 + 2, so every line is covered and the call returns true.
            Assert.True((bool)await Post("TBraritoService/StockupVLMPick", new { pickInfo, pickedQty = 3 }));

            foreach (var (order, qty) in new[] { (orders[0], 3m), (orders[1], 2m) })
            {
                // StoreWave gives each order exactly one line, so row 0 is the order's only line.
                var line = Rows("SELECT ALLOCATED_QTY, PICKED_QTY, ORDER_STATUS_SC FROM shipping_order_detail WHERE SHIPPING_ORDER_ID = @order", new { order })[0];
                // Allocation is used up (0), the line is picked at its order qty and the line
                // reaches status 30.
                Assert.Equal((0m, qty, 30), (Convert.ToDecimal(line["ALLOCATED_QTY"]), Convert.ToDecimal(line["PICKED_QTY"]), Convert.ToInt32(line["ORDER_STATUS_SC"])));
                var stockup = Rows("SELECT PICKED_QTY, STOCKUP_STATUS_SC FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @order", new { order })[0];
                Assert.Equal((qty, 30), (Convert.ToDecimal(stockup["PICKED_QTY"]), Convert.ToInt32(stockup["STOCKUP_STATUS_SC"])));
                // Pick rows for the order on this container sum to the order's qty.
                Assert.Equal(qty, Convert.ToDecimal(Scalar("SELECT SUM(PICKED_QTY) FROM shipping_pick_detail WHERE SHIPPING_ORDER_ID = @order AND TO_LPN_ID = @container", new { order, container })));
            }
            // Fully picked, the container reaches 30.
            Assert.Equal(30, Convert.ToInt32(Scalar("SELECT STATUS FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @container", new { container })));
            // 20 in stock less 5 picked leaves 15 at the stock location.
            Assert.Equal(15m, StockData.Dec(data.StockLine(data.Loc)["INV_QTY"]));
            // A further pick of 1 is refused with a message naming the container.
            Assert.Contains(container, await Refusal("TBraritoService/StockupVLMPick", new { pickInfo, pickedQty = 1 }));
        }

        /// <summary>
        /// After 1 of 5 is picked, a shortage pick closes both open stock-up lines at what they
        /// hold, marks the container picked, and refuses a second call.
        /// </summary>
        [Fact]
        public async Task K17_TBrarito_a_short_pick_closes_the_open_stockup_lines_of_its_container_and_marks_it_picked()
        {
            var (data, orders, container) = await CustomerData.StoreStockup(host, "40", 3, 2);
            // This pick info also names the location.
            var pickInfo = new { OWNER_ID = data.Owner, SKU_ID = data.Sku, LOC = data.Loc, TO_LPN_ID = container, PACK_ID = data.Pack, UOM_ID = "EA" };
            // Only 1 is picked, so one line stays short.
            await Post("TBraritoService/StockupVLMPick", new { pickInfo, pickedQty = 1 });

            await Post("TBraritoService/StockupShortagePick", pickInfo);

            var lines = Rows("SELECT STOCKUP_STATUS_SC, PICKED_QTY, UPDATED_BY FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID IN (@a, @b)", new { a = orders[0], b = orders[1] });
            Assert.All(lines, l => Assert.Equal(30, Convert.ToInt32(l["STOCKUP_STATUS_SC"])));
            // Sorted by qty, since which order took the 1 is not what is checked: one line holds
            // 1, the other 0.
            Assert.Equal(new[] { 0m, 1m }, lines.Select(l => Convert.ToDecimal(l["PICKED_QTY"])).OrderBy(q => q));
            // Only the first row's updater is checked.
            Assert.Equal("admin", lines[0]["UPDATED_BY"]);
            // The container reaches 30 although its lines were short.
            Assert.Equal(30, Convert.ToInt32(Scalar("SELECT STATUS FROM shipping_container WHERE SHIPPING_CONTAINER_ID = @container", new { container })));
            // With no open stock-up lines left the call is refused with this exact text.
            Assert.Equal("没有备货信息", await Refusal("TBraritoService/StockupShortagePick", pickInfo));
        }

        [Fact]
        public async Task K17_JALROTOR_a_pick_after_the_first_line_of_the_sku_is_fully_picked_picks_the_next_line_of_the_sku()
        {
            var data = await OutboundData.Create(host);
            // 10 in stock covers the 7 ordered.
            await data.Stock(10);
            // Two lines of the SKU, 3 and 4: CreateOrder merges lines of one SKU unless an inventory attribute (INV_ATTR_xx, no lot attribute) tells them apart.
            var orderId = "SO" + data.Run;
            // INV_ATTR_01 values A and B keep the two lines apart, as the comment above says.
            await Post("ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = orderId, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType,
                ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 3m, INV_ATTR_01 = "A" }, new { SKU_ID = data.Sku, ORDER_QTY = 4m, INV_ATTR_01 = "B" } } });
            // Every pick uses the same location and pallet and no case; only the qty changes.
            object Pick(decimal qty) => new { shippingOrderId = orderId, loc = data.Loc, lpnId = data.Lpn, caseId = (string)null, pickNum = qty };

            await Post("JALROTORService/ShippingOrderPick", Pick(3));
            await Post("JALROTORService/ShippingOrderPick", Pick(2));

            Assert.Equal((3m, 2m), (data.Line(orderId, 1, "PICKED_QTY"), data.Line(orderId, 2, "PICKED_QTY")));
            // Order total 3 + 2 = 5.
            Assert.Equal(5m, data.Order(orderId, "TOTAL_PICKED_QTY"));
            Assert.Equal("拣货数量大于该货品待拣量，拣货失败！", await Refusal("JALROTORService/ShippingOrderPick", Pick(3)));
        }

        [Fact]
        public async Task K18_Jalvavia_load_orders_are_flagged_synced_and_a_refusal_confirm_of_an_unrefused_order_is_refused()
        {
            // Two loads and three orders, none linked to the loads by these rows.
            var (loads, orders) = (new[] { Key("LD"), Key("LD") }, new[] { Key("SO"), Key("SO"), Key("SO") });
            Exec("INSERT INTO load_order (LOAD_ID) VALUES (@a), (@b)", new { a = loads[0], b = loads[1] });
            // Two orders stand at inspect status '270', the third at '10'.
            Exec("INSERT INTO shipping_order (SHIPPING_ORDER_ID, ORDER_STATUS_SC, INSPECT_STATUS_SC) VALUES (@a, 10, '270'), (@b, 10, '270'), (@c, 10, '10')", new { a = orders[0], b = orders[1], c = orders[2] });

            // Each load is refreshed on its own.
            foreach (var load in loads)
                await Post("JalvaviaService/RefreshLoadOrderSync", new { loadId = load });

            // Each load gets LOAD_UDF10 = "Y".
            foreach (var load in loads)
                Assert.Equal("Y", Scalar("SELECT LOAD_UDF10 FROM load_order WHERE LOAD_ID = @load", new { load }));
            // Two orders at '270' are confirmed together and the call returns true.
            Assert.True((bool)await Post("JalvaviaService/RefusedConfirm", new[] { orders[0], orders[1] }));
            // A list holding the '10' order is refused with a message ending in that order's id.
            Assert.EndsWith(orders[2], await Refusal("JalvaviaService/RefusedConfirm", new[] { orders[0], orders[2] }));
        }

        /// <summary>
        /// Count compares are created under a given or generated number, the given type is stored,
        /// and each approval appends its user.
        /// </summary>
        [Fact]
        public async Task K20_InvCompare_count_compares_are_kept_by_their_numbers_and_record_each_approval()
        {
            // The service segment of the path is the full type name.
            const string service = "SCM.WMS7.Service.CustomsDeclaration.InvCompareService/";
            // The number a caller supplies.
            var given = Key("IC");

            // A given number is kept and returned as is.
            Assert.Equal(given, (string)await Post(service + "Create", new { INV_COUNT_NO = given, INVCOUNT_TYPE_SC = "10" }));
            // Without a number one is generated.
            var first = (string)await Post(service + "Create", new { INVCOUNT_TYPE_SC = "20" });
            var second = (string)await Post(service + "Create", new { INVCOUNT_TYPE_SC = "20" });
            // Two approvals by different users of the same compare.
            await Post(service + "ApplyInvComPare", new { invCountID = given, userID = "u1" });
            await Post(service + "ApplyInvComPare", new { invCountID = given, userID = "u2" });

            // Generated numbers begin with "PD-" and the current year.
            Assert.StartsWith("PD-" + DateTime.Now.Year, first);
            // Two generated numbers are distinct.
            Assert.NotEqual(first, second);
            Assert.Equal("20", Scalar("SELECT INVCOUNT_TYPE_SC FROM invcompare WHERE INV_COUNT_NO = @second", new { second }));
            var approved = Rows("SELECT INVCOUNT_TYPE_SC, UDF1, UDF2 FROM invcompare WHERE INV_COUNT_NO = @given", new { given });
            Assert.Equal("10", approved[0]["INVCOUNT_TYPE_SC"]);
            // Approvers are appended in call order, comma-separated.
            Assert.Equal("u1,u2", approved[0]["UDF1"]);
            // UDF2 gets one entry per approval; only the count is checked.
            Assert.Equal(2, ((string)approved[0]["UDF2"]).Split(',').Length);
            // Creating the given number again is refused with a message naming it.
            Assert.Contains(given, await Refusal(service + "Create", new { INV_COUNT_NO = given, INVCOUNT_TYPE_SC = "10" }));
        }

        [Fact]
        public async Task K21_TTTransfer_two_lines_of_a_transfer_order_keep_their_batch_and_qty_and_are_read_back_by_line_and_by_order()
        {
            const string service = "TTTransferOrderService/";
            var order = Key("TT");
            // Create returns the id it was given.
            Assert.Equal(order, (string)await Post(service + "Create", new { transferOrderDTO = new { TRANSFER_ORDER_ID = order, TRANSFER_OUT_COMPANY = "OUT", TRANSFER_IN_COMPANY = "IN", TRANSFER_IN_DEPARTMENT = "D1" } }));
            var header = Assert.Single(Rows("SELECT TRANSFER_IN_COMPANY, TRANSFER_IN_DEPARTMENT FROM tt_transfer_order WHERE TRANSFER_ORDER_ID = @order", new { order }));
            Assert.Equal(("IN", "D1"), ((string)header["TRANSFER_IN_COMPANY"], (string)header["TRANSFER_IN_DEPARTMENT"]));

            await Post(service + "CreateDetail", new { transferOrderDetailDTO = new { TRANSFER_ORDER_ID = order, LOT_ATTR02 = "B1", ORDER_QTY = 3.5m } });
            await Post(service + "CreateDetail", new { transferOrderDetailDTO = new { TRANSFER_ORDER_ID = order, LOT_ATTR02 = "B2", ORDER_QTY = 7m } });

            var rows = Rows("SELECT LINE_ID, LOT_ATTR02, ORDER_QTY FROM tt_transfer_order_detail WHERE TRANSFER_ORDER_ID = @order ORDER BY LINE_ID", new { order });
            Assert.Equal(new[] { "1/B1/3.5", "2/B2/7" }, rows.Select(r => $"{(decimal)r["LINE_ID"]:0.##}/{r["LOT_ATTR02"]}/{(decimal)r["ORDER_QTY"]:0.##}"));
            // The line id goes as a decimal.
            var line = await Post(service + "GetDetail", new { id = order, lineID = 2m });
            Assert.Equal(("B2", 7m), ((string)line["LOT_ATTR02"], (decimal)line["ORDER_QTY"]));
            // The order's lines come back in line order.
            Assert.Equal(new[] { "B1", "B2" }, ((JArray)await Post(service + "SearchDetailByID", new { Id = order })).Select(d => (string)d["LOT_ATTR02"]));
            // An empty LOT_ATTR02 is refused with a message naming the field.
            Assert.Contains("LOT_ATTR02", await Refusal(service + "CreateDetail", new { transferOrderDetailDTO = new { TRANSFER_ORDER_ID = order, LOT_ATTR02 = "", ORDER_QTY = 1m } }));
        }

        /// <summary>
        /// Surcharges keep owner, name, type, rent and status; a missing status becomes "10"; type
        /// CCF without a rent id is refused, type BY is not.
        /// </summary>
        [Fact]
        public async Task K21_Surcharge_surcharges_keep_their_owner_name_type_and_rent_and_a_storage_one_needs_its_rent()
        {
            var (first, second) = (Key("SC"), Key("SC"));

            // No status and no rent given.
            await Post("SurchargeService/Create", new { SURCHARGE_ID = first, OWNER_ID = "O1", SURCHARGE_NAME = "forklift", SURCHARGE_TYPE = "BY" });
            await Post("SurchargeService/Create", new { SURCHARGE_ID = second, OWNER_ID = "O2", SURCHARGE_NAME = "storage", SURCHARGE_TYPE = "CCF", RENT_ID = "R1", SURCHARGE_STATUS_SC = "20" });

            // Ordering by name puts forklift (the first) before storage.
            var rows = Rows("SELECT OWNER_ID, SURCHARGE_NAME, SURCHARGE_TYPE, RENT_ID, SURCHARGE_STATUS_SC FROM surcharge WHERE SURCHARGE_ID IN (@first, @second) ORDER BY SURCHARGE_NAME", new { first, second });
            // The first surcharge, given no status, reads back at "10".
            Assert.Equal(new object[] { "O1", "forklift", "BY", "10" }, new[] { rows[0]["OWNER_ID"], rows[0]["SURCHARGE_NAME"], rows[0]["SURCHARGE_TYPE"], rows[0]["SURCHARGE_STATUS_SC"] });
            Assert.Equal(new object[] { "O2", "storage", "CCF", "R1", "20" }, new[] { rows[1]["OWNER_ID"], rows[1]["SURCHARGE_NAME"], rows[1]["SURCHARGE_TYPE"], rows[1]["RENT_ID"], rows[1]["SURCHARGE_STATUS_SC"] });
            // Same type CCF as the second but without RENT_ID, so it is refused with a message
            // naming RENT_ID.
            Assert.Contains("RENT_ID", await Refusal("SurchargeService/Create", new { SURCHARGE_ID = Key("SC"), OWNER_ID = "O2", SURCHARGE_NAME = "storage", SURCHARGE_TYPE = "CCF" }));
        }

        /// <summary>
        /// Deleting ids kept1 and kept2 must leave kept, whose id is a prefix of both.
        /// </summary>
        [Fact]
        public async Task K21_Surcharge_deleting_two_surcharges_keeps_one_whose_id_is_part_of_theirs()
        {
            var kept = Key("SC");
            // Three surcharges; kept is a prefix of the other two ids.
            foreach (var id in new[] { kept, kept + "1", kept + "2" })
                await Post("SurchargeService/Create", new { SURCHARGE_ID = id, OWNER_ID = "O1", SURCHARGE_NAME = "forklift", SURCHARGE_TYPE = "BY" });

            // The ids go as one comma-separated string.
            await Post("SurchargeService/delete", new { ids = kept + "1," + kept + "2" });

            // The prefix match finds all three ids; only kept may remain.
            var left = Rows("SELECT SURCHARGE_ID FROM surcharge WHERE SURCHARGE_ID LIKE CONCAT(@kept, '%')", new { kept });
            // Exactly one row is left, so the deleted ids were matched whole and not as parts of
            // kept.
            Assert.Equal(kept, Assert.Single(left)["SURCHARGE_ID"]);
        }
    }
}
