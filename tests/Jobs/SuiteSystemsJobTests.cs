/*
 * Each test builds its own rows with a per-run suffix (data.Run or a Key), so repeated runs never
 * meet earlier rows. It then calls one service of the host and reads the columns that service
 * writes back. Most tests reach the host through OutboundData.Create(host); only the cloud test
 * uses host.Client directly. A test that posts twice asserts the state after each post, so the
 * order of its steps is part of what it checks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Jobs that reach the suite's other systems over HTTP (the stand-ins of host/: TMS, AMS, cloud), through the
    /// services the host serves, asserting what each job records from the other system's answer: a MIBENEX order
    /// synced to the TMS in its three steps, AlreLia's shipped quantities sent to the TMS, a Mitano wave booked in the
    /// AMS, a receipt's arrival at an AMS dock, a RENLAVIA pick area released in the AMS queue, and a resource key's
    /// text from the cloud.
    /// </summary>
    [Collection("host")]
    public class SuiteSystemsJobTests
    {
        /// <summary>
        /// The fixture of the "host" collection, which xUnit passes to the constructor, so every
        /// test here shares one running host.
        /// </summary>
        private readonly HostFixture host;

        public SuiteSystemsJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task TMS_a_MIBENEX_order_is_synced_header_lines_then_loading_and_its_TMS_status_is_checked()
        {
            // Create sets up the owner, SKU and warehouse data that OutboundData's helpers use;
            // CreateOrder returns the new order's id, which every later post and query names.
            var data = await OutboundData.Create(host);
            var order = await data.CreateOrder(5);

            // The first of the three syncs sends the header; SO_UDF6 'Y' is how the order records
            // that the TMS took it.
            await data.Post("MIBENEXService/SyncDataToTMS", new { shippingOrderId = order, syncType = "SyncShippingOrderToTMS" });
            Assert.Equal("Y", await Udf(data, order, "SO_UDF6"));

            // The TMS holds the order now, open (status 10): saving is allowed below status 20 and refused from 10.
            await data.Post("MIBENEXService/CheckTMSOrderStatus", new { orderId = order, status = 20 });
            // Try reports a refusal as (false, error body) instead of failing the test; the error
            // text starts with the order id, which shows which order was refused.
            var (ok, error) = await data.Try("MIBENEXService/CheckTMSOrderStatus", new { orderId = order, status = 10 });
            Assert.False(ok);
            Assert.StartsWith(order, (string)error["error"]);

            // The test sets SO_UDF8 and a shipment number in SO_UDF10 by SQL before the line sync,
            // so that sync sees them; the shipment number reuses the run suffix.
            await data.Exec("UPDATE shipping_udf SET SO_UDF8 = 'Y', SO_UDF10 = @s WHERE SHIPPING_ORDER_ID = @o", ("@o", order), ("@s", "SH" + data.Run));
            await data.Post("MIBENEXService/SyncDataToTMS", new { shippingOrderId = order, syncType = "SyncShippingOrderDetailToTMS" });
            // After the line sync SO_UDF9 holds 'T'; the loading sync below turns the same column
            // to 'Y', so these two asserts also check the order of the steps.
            Assert.Equal("T", await Udf(data, order, "SO_UDF9"));

            await data.Post("MIBENEXService/SyncDataToTMS", new { shippingOrderId = order, syncType = "SyncShippingHistoryDetailToTMS" });
            Assert.Equal("Y", await Udf(data, order, "SO_UDF9"));
        }

        /// <summary>
        /// TMS: BaseInfoService.UpdateShippingOrderByCustomerGroup takes the TMS's dates and customer group onto the order
        /// of each external order id; an item whose customer group the settings do not hold is refused and leaves its
        /// order's dates as they were.
        /// </summary>
        [Fact]
        public async Task TMS_a_customer_group_update_of_an_unknown_group_is_refused_and_leaves_the_orders_dates()
        {
            var data = await OutboundData.Create(host);
            // The order, external and group ids share the run suffix; the group name matches no
            // group in the settings, which is the case under test.
            var (order, external, group) = ("SO" + data.Run, "EX" + data.Run, "G" + data.Run);
            await data.Post("ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = order, EXTERNAL_ORDER_ID = external, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType, ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 2m } } });

            // Assert.Single checks that the one item sent gives exactly one result row.
            var result = Assert.Single((JArray)await data.Post("BaseInfoService/UpdateShippingOrderByCustomerGroup", new
            {
                data = new[] { new { externalOrderId = external, customerGroup = group, orderDate = "2027-01-05T00:00:00", requireArriveTime = "2027-01-06T00:00:00" } }
            }));
            Assert.Equal("N", (string)result["IS_OK"]);
            // The error message starts with the refused group's name.
            Assert.StartsWith(group, (string)result["ERROR_MSG"]);
            // Both dates stay null, so the refused item wrote none of the TMS dates onto the
            // order.
            Assert.Null(await data.Scalar("SELECT REQUEST_SHIP_DATE FROM shipping_order WHERE SHIPPING_ORDER_ID = @o", ("@o", order)));
            Assert.Null(await data.Scalar("SELECT REQUEST_ARRIVAL_DATE FROM shipping_order WHERE SHIPPING_ORDER_ID = @o", ("@o", order)));
        }

        /// <summary>
        /// X3: BaseInfoService.CancelReceiptAndShippingOrderForTMS cancels, for a TMS shipment, the receipt whose transport
        /// carries it as waybill and the shipping order of the shipment (each with its lines), one at a time; a receipt that
        /// has arrived is refused and kept.
        /// </summary>
        [Fact]
        public async Task X3_a_tms_shipments_receipt_and_shipping_order_are_cancelled_and_an_arrived_receipt_is_refused()
        {
            // Goods with two SKUs (Sku and Sku2), so each receipt gets two lines.
            var goods = InboundData.NewGoodsOfTwo();
            var data = await OutboundData.Create(host);
            // Three shipment ids: [0] is the waybill of the receipt to cancel, [1] the TMS
            // shipment of the shipping order, and [2] the waybill of the receipt that will arrive.
            var shipments = new[] { InboundData.Key("TS"), InboundData.Key("TS"), InboundData.Key("TS") };
            // Creates a receipt with two lines (4 of Sku, 3 of Sku2) and returns the DATA_ID of
            // the first result, which is the new receipt's id.
            async Task<string> Receipt(string waybill) => (string)(await data.Post("ReceiptAppService/CreateReceiptAsPossible", new
            {
                editDTOs = new[] { new { OWNER_ID = goods.Owner, RECEIPT_TYPE_SC = "PO", RECEIPT_FROM_SC = "FromManual", WAYBILL_NO = waybill, ReceiptDetailList = new[] { new { SKU_ID = goods.Sku, EXPECTED_QTY = 4m, UOM_ID = "EA" }, new { SKU_ID = goods.Sku2, EXPECTED_QTY = 3m, UOM_ID = "EA" } } } }
            }))[0]["DATA_ID"];
            // Tuple elements are evaluated left to right, so the receipt for shipment 0 is created
            // before the one for shipment 2.
            var (receipt, arrived, order) = (await Receipt(shipments[0]), await Receipt(shipments[2]), InboundData.Key("SO"));
            await data.Post("ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = order, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType, TMS_SHIPMENT_ID = shipments[1], ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 2m } } });
            // The arrival moves this receipt to status 20 (checked below), which is the state in
            // which a cancel is refused.
            await data.Post("ArrivalService/BatchExecute", new { datas = new[] { new { RECEIPT_ID = arrived } } });

            async Task<JToken> Cancel(string shipment) => await data.Post("BaseInfoService/CancelReceiptAndShippingOrderForTMS", new { tmsOrder = new { SHIPMENT_ID = shipment } });
            // The first cancel finds a receipt by waybill and the second finds a shipping order by
            // TMS shipment; comparing them as one tuple shows all four values on any failure.
            var (first, second) = (await Cancel(shipments[0]), await Cancel(shipments[1]));
            Assert.Equal((receipt, "Y", order, "Y"), ((string)first["RECEIPT_ID"], (string)first["EXEC_RESULT"], (string)second["SHIPPING_ORDER_ID"], (string)second["EXEC_RESULT"]));
            var refused = await Cancel(shipments[2]);

            // The refusal message is the arrived receipt's id followed by a message code.
            Assert.Equal(("N", arrived + ",InboundInfoService_000096"), ((string)refused["EXEC_RESULT"], (string)refused["EXEC_MESSAGE"]));
            // UNION ALL returns the header row and then one row per line. With two lines this
            // gives three rows, so "160|160|160" means the header and both lines are cancelled.
            Assert.Equal("160|160|160", string.Join("|", InboundData.Rows("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @r UNION ALL SELECT RECEIPT_STATUS_SC FROM receipt_detail WHERE RECEIPT_ID = @r", new { r = receipt }).Select(r => r["RECEIPT_STATUS_SC"])));
            // The refused receipt keeps the status 20 that its arrival gave it.
            Assert.Equal(20, Convert.ToInt32(InboundData.Scalar("SELECT RECEIPT_STATUS_SC FROM receipt WHERE RECEIPT_ID = @arrived", new { arrived })));
            // Single() checks that there is one order row; its Values come in SELECT order, status
            // then IS_CANCEL.
            Assert.Equal("160|Y", string.Join("|", InboundData.Rows("SELECT ORDER_STATUS_SC, IS_CANCEL FROM shipping_order WHERE SHIPPING_ORDER_ID = @order", new { order }).Single().Values));
        }

        [Fact]
        public async Task TMS_AlreLia_shipped_quantities_are_marked_sent_once_the_TMS_takes_them()
        {
            var data = await OutboundData.Create(host);
            var order = await data.CreateOrder(25);
            var history = "SH" + data.Run;
            // The history row is written by SQL with SHIPPED_QTY 25, the order's quantity;
            // SDH_UDF2 starts out null.
            await data.Exec("INSERT INTO shipping_detail_history (SHIPPING_HISTORY_ID, SHIPPING_ORDER_ID, ORDER_LINE_ID, OWNER_ID, SKU_ID, SHIPPED_QTY, WH_ID) " +
                            "VALUES (@h, @o, 1, @w, @s, 25, 'T1.W1')", ("@h", history), ("@o", order), ("@w", data.Owner), ("@s", data.Sku));

            // Without the order's external number the TMS refuses the shipment, and nothing is marked sent.
            var (ok, error) = await data.Try("AlreLiaService/ShippingQtyToTms", new { orderId = order });
            Assert.False(ok);
            Assert.Contains("EXTERNAL_ORDER_ID", (string)error["error"]);
            // After the refusal SDH_UDF2 is still null: nothing was marked sent.
            Assert.Null(await data.Scalar("SELECT SDH_UDF2 FROM shipping_detail_history WHERE SHIPPING_HISTORY_ID = @h", ("@h", history)));

            // Setting the external number is the only change between the refused call and the one
            // that succeeds.
            await data.Exec("UPDATE shipping_order SET EXTERNAL_ORDER_ID = @e WHERE SHIPPING_ORDER_ID = @o", ("@o", order), ("@e", "EX" + data.Run));
            await data.Post("AlreLiaService/ShippingQtyToTms", new { orderId = order });
            Assert.Equal("Y", await data.Scalar("SELECT SDH_UDF2 FROM shipping_detail_history WHERE SHIPPING_HISTORY_ID = @h", ("@h", history)));
        }

        [Fact]
        public async Task AMS_a_Mitano_wave_is_booked_once_and_its_appointment_recorded_on_the_orders()
        {
            var data = await OutboundData.Create(host);
            var order = await data.CreateOrder(3);
            var wave = "WV" + data.Run;
            // The wave and its single line pointing at the order are written by SQL; every line of
            // the order gets a gross weight of 1.5.
            await data.Exec("UPDATE shipping_order_detail SET GROSS_WGT = 1.5 WHERE SHIPPING_ORDER_ID = @o;" +
                            "INSERT INTO wave (WAVE_ID) VALUES (@w);" +
                            "INSERT INTO wave_detail (WAVE_ID, LINE_ID, SHIPPING_ORDER_ID) VALUES (@w, 1, @o)", ("@w", wave), ("@o", order));

            var result = Assert.Single((JArray)await data.Post("MitanoService/PushAppointmentToAMS", new { waveIds = new[] { wave } }));
            Assert.Equal("Y", (string)result["IS_OK"]);
            // A successful booking stores an appointment id starting with "AP" on the order and
            // sets WAVE_UDF2 to 'Y' on the wave.
            var appointment = (string)await data.Scalar("SELECT APPOINTMENT_ORDER_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @o", ("@o", order));
            Assert.StartsWith("AP", appointment);
            Assert.Equal("Y", await data.Scalar("SELECT WAVE_UDF2 FROM wave WHERE WAVE_ID = @w", ("@w", wave)));

            // Pushing the same wave again is refused, and the order keeps the first appointment
            // id: a wave is booked only once.
            result = Assert.Single((JArray)await data.Post("MitanoService/PushAppointmentToAMS", new { waveIds = new[] { wave } }));
            Assert.Equal("N", (string)result["IS_OK"]);
            Assert.Equal(appointment, await data.Scalar("SELECT APPOINTMENT_ORDER_ID FROM shipping_order WHERE SHIPPING_ORDER_ID = @o", ("@o", order)));
        }

        [Fact]
        public async Task AMS_an_arrival_at_a_dock_the_AMS_holds_takes_its_name_and_an_unknown_dock_is_refused()
        {
            var data = await OutboundData.Create(host);
            // D1 is a dock the AMS holds (host settings Suite:Docks).
            var (dock, appointment, receipt, other) = ("D1", "AP" + data.Run, "R" + data.Run, "R2" + data.Run);
            // Two appointment lines of the same appointment, both at status 20; the line for
            // 'other' is used for the refused call.
            await data.Exec("INSERT INTO receipt_appointment_detail (APPOINTMENT_ID, RECEIPT_ID, LINE_ID, APPOINTMENT_QTY, APPOINTMENT_STATUS) VALUES (@a, @r, 1, 1, 20), (@a, @o, 1, 1, 20)",
                ("@a", appointment), ("@r", receipt), ("@o", other));
            // Asks to move the receipt's line from 20 to 30 at dock D1.
            var entry = new { APPOINTMENT_ID = appointment, RECEIPT_ID = receipt, APPOINTMENT_STATUS = "30", APPOINTMENT_STATUS_CODE = "20", ACTUAL_DOCK_ID = dock };
            var result = await data.Post("BaseInfoService/ExecAppoinment", new { editdata = new[] { entry } });
            Assert.Equal("Y", (string)result["EXEC_RESULT"]);
            // The dock name stored is the one the AMS gives for D1.
            Assert.Equal("Dock 1", await data.Scalar("SELECT ACTUAL_DOCK_NAME FROM receipt_appointment_detail WHERE RECEIPT_ID = @r", ("@r", receipt)));
            Assert.Equal(30, Convert.ToInt32(await data.Scalar("SELECT APPOINTMENT_STATUS FROM receipt_appointment_detail WHERE RECEIPT_ID = @r", ("@r", receipt))));

            // "XD1" is not a dock the AMS holds; the error names it, and the other line stays at
            // 20.
            result = await data.Post("BaseInfoService/ExecAppoinment", new { editdata = new[] { new { APPOINTMENT_ID = appointment, RECEIPT_ID = other, APPOINTMENT_STATUS = "30", APPOINTMENT_STATUS_CODE = "20", ACTUAL_DOCK_ID = "X" + dock } } });
            Assert.Equal("N", (string)result["EXEC_RESULT"]);
            Assert.Contains("X" + dock, (string)result["ERROR_MSG"]);
            Assert.Equal(20, Convert.ToInt32(await data.Scalar("SELECT APPOINTMENT_STATUS FROM receipt_appointment_detail WHERE RECEIPT_ID = @r", ("@r", other))));
        }

        [Fact]
        public async Task AMS_a_RENLAVIA_pick_task_releases_its_area_in_the_queue_and_is_marked()
        {
            var data = await OutboundData.Create(host);
            var (task, noArea) = ("TK" + data.Run, "TN" + data.Run);
            // Both tasks share the same UDF1 value; only the first has a pick area, so only it
            // names a queue.
            await data.Exec("INSERT INTO wave_pick_task (TASK_ID, WAVE_PICK_TASK_UDF1, PICK_AREA) VALUES (@t, 'CAR1', @a), (@n, 'CAR1', NULL)",
                ("@t", task), ("@n", noArea), ("@a", "AREA" + data.Run));

            // An empty string as the answer means the release went through; the task is then
            // marked with 'Y' in WAVE_PICK_TASK_UDF4.
            Assert.Equal("", (string)await data.Post("RENLAVIAService/TaskReleaseArea", new { taskId = task }));
            Assert.Equal("Y", await data.Scalar("SELECT WAVE_PICK_TASK_UDF4 FROM wave_pick_task WHERE TASK_ID = @t", ("@t", task)));

            // A task without a pick area names no queue: the AMS refuses and the task stays unmarked.
            Assert.Contains("queueDockId", (string)await data.Post("RENLAVIAService/TaskReleaseArea", new { taskId = noArea }));
            Assert.Null(await data.Scalar("SELECT WAVE_PICK_TASK_UDF4 FROM wave_pick_task WHERE TASK_ID = @t", ("@t", noArea)));
        }

        [Fact]
        public async Task Cloud_the_text_of_a_resource_key_comes_from_the_cloud()
        {
            // A unique key that has no translation, so the text that comes back is expected to be
            // the key itself.
            var key = MasterData.Key("KEY_");
            var response = await host.Client.GetAsync("/api/BaseInfoService/GetConvertWMSConvertLanguage?text=" + key + "&lang=en-US");
            var text = await response.Content.ReadAsStringAsync();
            // Passing the body as the message shows the host's answer when the status is not a
            // success.
            Assert.True(response.IsSuccessStatusCode, text);
            Assert.Equal(key, JToken.Parse(text).ToString());
        }

        /// <summary>
        /// The column name is put into the SQL text because a parameter cannot stand for a column
        /// name; every call here passes a fixed SO_UDF column, and only the order id is a
        /// parameter.
        /// </summary>
        private static async Task<object> Udf(OutboundData data, string order, string column)
        {
            return await data.Scalar($"SELECT {column} FROM shipping_udf WHERE SHIPPING_ORDER_ID = @o", ("@o", order));
        }
    }
}
