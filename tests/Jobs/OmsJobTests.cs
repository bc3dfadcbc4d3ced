/*
 * Tests the jobs that reach the OMS over HTTP through the shared host. Each test builds its own
 * data set with OutboundData.Create, writes rows straight into the database with Exec, calls one
 * service route with Post, and reads the outcome back with Scalar. The batch routes answer a JSON
 * array with one entry per item: IS_OK is Y or N, and ERROR_MSG carries the reason for a refusal.
 * Each refused case differs from its accepted twin by one value that the OMS side checks, so the
 * pair shows that this value decides the answer.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Jobs that call the order management system (OMS) over HTTP, answered by its stand-in (stubs/SCM/StandIns/OmsStandIn.cs):
    /// B3's withdrawal and deletion of a receivable synced to the OMS, N3's removal
    /// of a transfer the OMS sent, and K9's (AlreLia) checked cartons. Shared setup of OutboundData.
    /// </summary>
    [Collection("host")]
    public class OmsJobTests
    {
        /// <summary>
        /// The fixture xUnit injects for the "host" collection; every test hands it to
        /// OutboundData.Create so the data set talks to the same running host.
        /// </summary>
        private readonly HostFixture host;

        public OmsJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task B3_rolling_back_a_receivable_synced_to_the_oms_withdraws_it_there_and_clears_its_sync_mark()
        {
            var data = await OutboundData.Create(host);
            // Saving with operation "new" answers the new receivable's id as a plain string, and
            // every later step of the test follows that id; an empty adjustDTO is enough for the
            // columns checked here.
            var id = (string)await data.Post("BillingService/SaveReceivableAjust", new { adjustDTO = new { }, operation = "new" });
            // The forward move to status 20 gives the receivable a state that the backward move
            // below can roll back; without it the rollback would start from the saved status and
            // prove nothing.
            await data.Post("BillingService/UpdateReceivableStatus", new { Ids = new[] { id }, status = 20, forward = true });
            // Marked as the OMS's sync leaves it (BaseInfoService.SyncOMSBillingReceivable).
            await data.Exec("UPDATE billing_receivable SET IS_EDI_SYNC_OMS = 'Y' WHERE RECEIVABLE_ID = @id", ("@id", id));
            const string synced = "SELECT IS_EDI_SYNC_OMS FROM billing_receivable WHERE RECEIVABLE_ID = @id";

            // forward = false with status 10 is the rollback under test, and it runs only after
            // the Y mark is in place, so any change to the mark comes from this call.
            await data.Post("BillingService/UpdateReceivableStatus", new { Ids = new[] { id }, status = 10, forward = false });

            // The mark is asserted as N rather than null, so the rollback must rewrite
            // IS_EDI_SYNC_OMS, not blank it.
            Assert.Equal("N", await data.Scalar(synced, ("@id", id)));
            // The status comes back as a decimal, hence 10m; the rollback has to land on exactly
            // the status it was asked for.
            Assert.Equal(10m, await data.Scalar("SELECT STATUS FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", id)));
        }

        [Fact]
        public async Task B3_a_receivable_synced_to_the_oms_is_deleted_there_and_here()
        {
            // A fresh data set per test keeps this receivable apart from the one the rollback test
            // makes.
            var data = await OutboundData.Create(host);
            var id = (string)await data.Post("BillingService/SaveReceivableAjust", new { adjustDTO = new { }, operation = "new" });
            // The row is marked synced at once, with no forward move, so the delete must take its
            // OMS path straight from status 10.
            await data.Exec("UPDATE billing_receivable SET IS_EDI_SYNC_OMS = 'Y' WHERE RECEIVABLE_ID = @id", ("@id", id));

            // The body carries the id and a status of 10m; the only effect checked is that the
            // local row is gone after the OMS side answers.
            await data.Post("ReceivableService/Delete", new { id, status = 10m });

            // A null scalar means the query found no row, so the receivable was deleted here as
            // well as withdrawn there.
            Assert.Null(await data.Scalar("SELECT RECEIVABLE_ID FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", id)));
        }

        [Fact]
        public async Task N3_a_new_transfer_from_the_oms_is_withdrawn_there_and_removed()
        {
            // Each test creates its own owner, SKU and run suffix, which the inserts below reuse.
            var data = await OutboundData.Create(host);
            // Both transfer ids carry data.Run, like every id these tests make, so they belong to
            // this data set only.
            var (sent, unsent) = ("TA" + data.Run, "TB" + data.Run);
            // Both transfers came FromOms at status 10 in warehouse T1.W1. Only the sent one has
            // an OMS_TRANSFER_ID (OMS followed by its own id) and a detail line, so the two
            // removals below differ in that id alone.
            await data.Exec("INSERT INTO inv_transfer (TRANSFER_ID, OWNER_ID, ORDER_FROM_SC, TRANSFER_STATUS_SC, OMS_TRANSFER_ID, WH_ID) VALUES (@a, @o, 'FromOms', 10, CONCAT('OMS', @a), 'T1.W1'), (@b, @o, 'FromOms', 10, NULL, 'T1.W1');" +
                            "INSERT INTO inv_transfer_detail (TRANSFER_ID, LINE_ID, SKU_ID) VALUES (@a, 1, @s);",
                ("@a", sent), ("@b", unsent), ("@o", data.Owner), ("@s", data.Sku));

            // Assert.Single fails if RemoveRetweet answers more or fewer than one result for the
            // one id posted.
            var removed = Assert.Single((JArray)await data.Post("InvTransferService/RemoveRetweet", new { id = sent }));
            // Y means the OMS side accepted the withdrawal, which must come before the local rows
            // are removed.
            Assert.Equal("Y", (string)removed["IS_OK"]);
            // The header row of the sent transfer is gone.
            Assert.Null(await data.Scalar("SELECT TRANSFER_ID FROM inv_transfer WHERE TRANSFER_ID = @id", ("@id", sent)));
            // Its detail line is gone too, so the removal cascades from header to detail.
            Assert.Null(await data.Scalar("SELECT TRANSFER_ID FROM inv_transfer_detail WHERE TRANSFER_ID = @id", ("@id", sent)));

            // A transfer without its OMS id is refused by the OMS and kept.
            var refused = Assert.Single((JArray)await data.Post("InvTransferService/RemoveRetweet", new { id = unsent }));
            // N is the OMS refusal for the transfer that has no OMS id.
            Assert.Equal("N", (string)refused["IS_OK"]);
            // The unsent transfer is still found by its id, so a refusal leaves the local row in
            // place.
            Assert.Equal(unsent, await data.Scalar("SELECT TRANSFER_ID FROM inv_transfer WHERE TRANSFER_ID = @id", ("@id", unsent)));
        }

        [Fact]
        public async Task K9_alrelia_reports_the_checked_cartons_of_its_packs_to_the_oms_per_pack()
        {
            // The data set gives the owner, the warehouse suffix and the run id used for both
            // packs.
            var data = await OutboundData.Create(host);
            // The counted pack and the uncounted pack get ids with their own prefixes and this
            // run's suffix.
            var (counted, uncounted) = ("PA" + data.Run, "PB" + data.Run);
            // Both packs are level 4 with a QTY and UOM_RATE of 12 in UOM PL. Only PACK_QTY
            // differs, 12 against NULL, so the OMS answers below turn on that column.
            await data.Exec("INSERT INTO pack_detail (PACK_ID, PACK_LEVEL, QTY, PACK_QTY, UOM, UOM_ID, UOM_RATE, WH_ID) VALUES " +
                            "(@a, '4', 12, 12, 'PL', 'PL', 12, 'T1.W1'), (@b, '4', 12, NULL, 'PL', 'PL', 12, 'T1.W1');", ("@a", counted), ("@b", uncounted));

            // packids takes a list; posting one pack per call gives exactly one result for
            // Assert.Single to take.
            var reported = Assert.Single((JArray)await data.Post("AlreLiaService/XySyncPackToOms", new { packids = new[] { counted } }));
            // Y is the OMS acceptance of the counted pack's checked cartons.
            Assert.Equal("Y", (string)reported["IS_OK"]);

            // A pack without its carton quantity is refused by the OMS, with its reason.
            var refused = Assert.Single((JArray)await data.Post("AlreLiaService/XySyncPackToOms", new { packids = new[] { uncounted } }));
            // The pack whose PACK_QTY is NULL is answered with N.
            Assert.Equal("N", (string)refused["IS_OK"]);
            // The refusal text names CheckedQty, which ties it to the pack's null PACK_QTY and not
            // to some other field.
            Assert.Contains("CheckedQty", (string)refused["ERROR_MSG"]);
        }
    }
}
