/*
 * Drives several services over HTTP and reads back the status codes they store, checking each code
 * against the one a later step compares against: claiming replenishment tasks, cancelling sampled
 * lines, holding and releasing stock, deleting serials, and switching device states. Each fact
 * creates its own rows keyed with Key, either by direct inserts or through a service, then posts
 * through Post or TryPost and queries the tables with Scalar. Within a test the order of calls
 * matters, because later calls see the status earlier ones wrote. For example, a repeated cancel
 * or release is expected to be refused because the first call already moved the status.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;
using static SCM.WMS7.Tests.Jobs.StockData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Jobs whose statuses are the codes that the code stores and compares: the status a job
    /// writes is read back as the code the next step of the job tests for.
    /// </summary>
    [Collection("host")]
    public class CodeValuesJobTests
    {
        /// <summary>
        /// Shared collection host; only its Client is used, for every service call in this class.
        /// </summary>
        private readonly HostFixture host;

        public CodeValuesJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task N8_replenishment_tasks_are_claimed_as_fetched_and_only_an_open_one_of_another_user()
        {
            // Two tasks of another user: one still open (10), one already fetched (30).
            var open = Key("RP");
            // Both rows are assigned to the user OTHER in the test warehouse, so the call acts on
            // another user's tasks rather than the caller's.
            var fetched = Key("RP");
            // Inserted directly into the table, so nothing but these status and assignee columns
            // decides how the claim treats each row.
            Exec("INSERT INTO replenishment (REPLENISHMENT_ID, REPLENISHMENT_STATUS_SC, ASSIGN_BY, WH_ID) VALUES (@open, '10', 'OTHER', @wh), (@fetched, '30', 'OTHER', @wh)",
                new { open, fetched, wh = Warehouse });

            // Both ids go in one call. The test expects the open task to be claimed and the
            // fetched one to be left as it is.
            await Post(host.Client, "ReplenishmentTaskService/ReceiveReplenishmentTask", new { ids = new[] { open, fetched } });

            // The open task moves from 10 to 30, the fetched code.
            Assert.Equal("30", Scalar("SELECT REPLENISHMENT_STATUS_SC FROM replenishment WHERE REPLENISHMENT_ID = @open", new { open }));
            // Its assignee is no longer OTHER. The test checks only that it changed, not which
            // user it now names.
            Assert.NotEqual("OTHER", Scalar("SELECT ASSIGN_BY FROM replenishment WHERE REPLENISHMENT_ID = @open", new { open }));
            // The task already at 30 keeps OTHER: a task another user has fetched is not taken
            // over.
            Assert.Equal("OTHER", Scalar("SELECT ASSIGN_BY FROM replenishment WHERE REPLENISHMENT_ID = @fetched", new { fetched }));
        }

        [Fact]
        public async Task O10_cancelling_the_two_sampled_lines_of_a_sampling_container_takes_it_and_its_task_back_to_their_new_state()
        {
            // A sampling container and its task as binding leaves them (sampling, 20), with its status rows and two
            // lines of two SKUs sampled 3 and 2.
            var container = Key("SC");
            // The container id doubles as its shipping container id and as ORDER_ID of its status
            // rows, which is how the status query below finds them.
            var task = Key("ST");
            // Seeded consistently: the header total of 5 equals the lines' 3 + 2, status rows 10
            // and 20 carry an execute time while 30 has none, and the task stands at 20.
            Exec("INSERT INTO sampling_container (SAMPLING_CONTAINER_ID, SHIPPING_CONTAINER_ID, STATUS, TOTAL_SAMPLING_QTY, WH_ID) VALUES (@container, @container, 20, 5, @wh);" +
                 "INSERT INTO sampling_container_detail (SAMPLING_CONTAINER_ID, LINE_ID, SKU_ID, SAMPLING_SKU_QTY, IS_VALUABLE, WH_ID) VALUES (@container, 1, 'SKU1', 3, 'N', @wh), (@container, 2, 'SKU2', 2, 'N', @wh);" +
                 "INSERT INTO sampling_container_status (GUID, ORDER_ID, STATUS, SEQ_NO, EXECUTE_B_DATE, WH_ID) VALUES (CONCAT(@container, '-10'), @container, 10, 10, NOW(), @wh), (CONCAT(@container, '-20'), @container, 20, 20, NOW(), @wh), (CONCAT(@container, '-30'), @container, 30, 30, NULL, @wh);" +
                 "INSERT INTO sampling_container_task (SAMPLING_TASK_ID, SAMPLING_CONTAINER_ID, SHIPPING_CONTAINER_ID, STATUS, IS_VALUABLE, WH_ID) VALUES (@task, @container, @container, 20, 'N', @wh)",
                new { container, task, wh = Warehouse });

            // Cancelling the first line leaves 2 sampled: still sampling.
            await Post(host.Client, "SamplingContainerService/CancelGeneralSampling", new { samplingContainerId = container, lineids = new[] { 1m } });
            Assert.Equal(0m, Convert.ToDecimal(Scalar("SELECT SAMPLING_SKU_QTY FROM sampling_container_detail WHERE SAMPLING_CONTAINER_ID = @container AND LINE_ID = 1", new { container })));
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT STATUS FROM sampling_container WHERE SAMPLING_CONTAINER_ID = @container", new { container })));
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT STATUS FROM sampling_container_task WHERE SAMPLING_TASK_ID = @task", new { task })));

            // Cancelling the second leaves nothing sampled: container and task are back at 10, the sampling row's time cleared.
            await Post(host.Client, "SamplingContainerService/CancelGeneralSampling", new { samplingContainerId = container, lineids = new[] { 2m } });
            // With both lines cancelled, the header total is 5 - 3 - 2 = 0.
            Assert.Equal(0m, Convert.ToDecimal(Scalar("SELECT TOTAL_SAMPLING_QTY FROM sampling_container WHERE SAMPLING_CONTAINER_ID = @container", new { container })));
            // Zero sampled takes the container back to 10.
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT STATUS FROM sampling_container WHERE SAMPLING_CONTAINER_ID = @container", new { container })));
            // The task follows its container back to 10.
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT STATUS FROM sampling_container_task WHERE SAMPLING_TASK_ID = @task", new { task })));
            // The status-20 row, seeded with NOW(), is expected to have its execute time cleared.
            Assert.Null(Scalar("SELECT EXECUTE_B_DATE FROM sampling_container_status WHERE ORDER_ID = @container AND STATUS = 20", new { container }));

            // A task back at 10 is not cancelled again.
            var (ok, text) = await TryPost(host.Client, "SamplingContainerService/CancelGeneralSampling", new { samplingContainerId = container, lineids = new[] { 2m } });
            // TryPost reports the refusal as ok false instead of throwing, so the response body
            // can be inspected.
            Assert.False(ok);
            // The refusal is recognised by its error code in the response text, not by its
            // wording.
            Assert.Contains("Review_000575", text);
        }
        [Fact]
        public async Task N5_two_holds_are_stored_held_and_released_in_full_and_in_part_and_a_released_one_is_not_released_again()
        {
            // Two stock lines, each held 4: a new hold is 10, as the inbound hold stores it.
            var lines = new[] { NewStockLine(10), NewStockLine(10) };
            // Hold ids come back from the service, one per stock line; the release calls need
            // them.
            var holds = new string[2];
            for (var i = 0; i < 2; i++)
            {
                var (goods, lot, lpn) = lines[i];
                // Holds 4 of the line's 10. Assert.Single requires exactly one result for the
                // one-item request list.
                var held = Assert.Single((JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ExecuteHold", new
                {
                    invHoldList = new[] { new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = lot, KEY_LOT = "K" + lot, LOC = goods.Loc, LPN_ID = lpn, CASE_ID = "*", HOLD_QTY = 4, HOLD_REASON_SC = "QC" } }
                }));
                // IS_OK "Y" is the success flag; otherwise ERROR_MSG becomes the assertion
                // message.
                Assert.True((string)held["IS_OK"] == "Y", (string)held["ERROR_MSG"]);
                // DATA_ID carries the id of the hold just created.
                holds[i] = (string)held["DATA_ID"];
                // A freshly stored hold reads back as status 10.
                Assert.Equal(10, Convert.ToInt32(Scalar("SELECT HOLD_STATUS_SC FROM inv_hold WHERE HOLD_ID = @id", new { id = holds[i] })));
            }

            // The first is released in full (30), the second in part (20).
            async Task<JToken> Release(int i, decimal qty)
            {
                // Local function that releases qty of hold i, sending the same owner, SKU, lot,
                // location, LPN and case the hold was made with.
                var (goods, lot, lpn) = lines[i];
                // Only the first result is read, since the request list holds a single item.
                return ((JArray)await Post(host.Client, "SCM.WMS7.Service.InvInfoService/ExecuteUnHold", new
                {
                    invHoldList = new[] { new { HOLD_ID = holds[i], UNHOLD_QTY = qty, OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = goods.Sku, LOT = lot, KEY_LOT = "K" + lot, LOC = goods.Loc, LPN_ID = lpn, CASE_ID = "*" } }
                }))[0];
            }
            // Releasing all 4 of a hold of 4 is a full release.
            Assert.Equal("Y", (string)(await Release(0, 4))["IS_OK"]);
            // Releasing 1 of 4 is a partial release, leaving 3 held.
            Assert.Equal("Y", (string)(await Release(1, 1))["IS_OK"]);
            Assert.Equal(30, Convert.ToInt32(Scalar("SELECT HOLD_STATUS_SC FROM inv_hold WHERE HOLD_ID = @id", new { id = holds[0] })));
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT HOLD_STATUS_SC FROM inv_hold WHERE HOLD_ID = @id", new { id = holds[1] })));
            // The stock line's held quantity is 4 - 4 = 0.
            Assert.Equal(0m, Dec(Line(lines[0].lot, lines[0].goods.Loc, lines[0].lpn)["HOLD_QTY"]));
            // Here 4 - 1 = 3 is still held on the second line.
            Assert.Equal(3m, Dec(Line(lines[1].lot, lines[1].goods.Loc, lines[1].lpn)["HOLD_QTY"]));

            // A hold released in full is not released again.
            Assert.Equal("N", (string)(await Release(0, 1))["IS_OK"]);
        }
        [Fact]
        public async Task N10_serials_in_stock_and_frozen_are_deleted_from_the_ledger_and_a_shipped_one_is_refused()
        {
            // Three serials of one SKU: in stock (10), frozen (20, as a serial hold writes it) and shipped (60).
            var owner = Key("O");
            // Three fresh serial numbers of one owner and SKU1, paired with statuses 10, 20 and
            // 60.
            var serials = new[] { (no: Key("SN"), status: 10), (no: Key("SN"), status: 20), (no: Key("SN"), status: 60) };
            var guids = new string[3];
            // Create returns the new row's guid, and Delete is keyed on that guid.
            for (var i = 0; i < 3; i++)
                guids[i] = (string)await Post(host.Client, "InvSerialManagerService/Create", new { editDto = new { SERIAL_NO = serials[i].no, OWNER_ID = owner, SKU_ID = "SKU1", SERIAL_STATUS = serials[i].status } });
            // Confirms the frozen status 20 is stored as given, so the delete below really acts on
            // a frozen serial.
            Assert.Equal(20, Convert.ToInt32(Scalar("SELECT SERIAL_STATUS FROM inv_serial WHERE SERIAL_GUID = @guid", new { guid = guids[1] })));

            await Post(host.Client, "InvSerialManagerService/Delete", new { guid = guids[0] });
            await Post(host.Client, "InvSerialManagerService/Delete", new { guid = guids[1] });
            // Both rows are gone: the count over the two guids is 0. COUNT(*) comes back as a
            // 64-bit integer, hence the conversion to Int64.
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM inv_serial WHERE SERIAL_GUID IN (@a, @b)", new { a = guids[0], b = guids[1] })));

            // Deleting the shipped serial is expected to fail.
            var (ok, text) = await TryPost(host.Client, "InvSerialManagerService/Delete", new { guid = guids[2] });
            Assert.False(ok);
            // The refusal text names the serial that could not be deleted.
            Assert.Contains(serials[2].no, text);
            // The shipped row is still there, unchanged at 60.
            Assert.Equal(60, Convert.ToInt32(Scalar("SELECT SERIAL_STATUS FROM inv_serial WHERE SERIAL_GUID = @guid", new { guid = guids[2] })));
        }
        [Fact]
        public async Task D1_two_devices_stop_taking_orders_and_one_is_back_to_normal_the_state_the_device_tasks_take()
        {
            var devices = new[] { Key("EQ"), Key("EQ") };
            foreach (var device in devices)
            {
                // Each device is saved at state 10 with code equal to its id; SaveEuqipment
                // returns true when the save succeeds.
                Assert.True((bool)await Post(host.Client, "EquipmentManagementService/SaveEuqipment", new { EQUIPMENT_ID = device, EQUIPMENT_CODE = device, EQUIPMENT_STATE = "10" }));
                // Stop-taking-orders is addressed by equipment code, which here is the same value
                // as the id.
                await Post(host.Client, "EquipmentManagementService/StopTakingOrder", new { equipmentCode = device });
            }
            // Only the second device is returned to normal; the first stays stopped.
            await Post(host.Client, "EquipmentManagementService/Normal", new { equipmentCode = devices[1] });

            // Normal is "10", the only state the device tasks and the equipment cache take.
            Assert.NotEqual("10", Scalar("SELECT EQUIPMENT_STATE FROM equipment_management WHERE EQUIPMENT_ID = @id", new { id = devices[0] }));
            // The device set back to normal reads 10 again.
            Assert.Equal("10", Scalar("SELECT EQUIPMENT_STATE FROM equipment_management WHERE EQUIPMENT_ID = @id", new { id = devices[1] }));
        }
    }
}
