/*
 * Drives rent billing end to end through the shared host's HTTP client. Each test creates an owner
 * and seeds a receivable number rule and the BillingInvoiceStatus codes. It then saves a two-line
 * rent contract through BillingRentService and bills it with
 * BillingService/BuildRentStorageCharge. Results are read straight from billing_rent,
 * billing_rent_detail and billing_receivable by the rent's own key, so rows left by other tests in
 * the same database never match. The first test also checks that a charge object which is not an
 * owner is refused with nothing written. The second bills a half-year rent twice and checks that
 * the second run adds nothing.
 */
using System;
using System.Threading.Tasks;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Rent billing (JOBS.md B5) over HTTP: a rent contract saved by BillingRentService.SaveBillingRent, read
    /// back from the database by its own key; its receivable type is checked against the ReceivableType codes the schema ships.
    /// </summary>
    [Collection("host")]
    public class BillingRentJobTests
    {
        /// <summary>
        /// Shared by every class in the "host" collection, which xUnit runs one at a time against
        /// the same host and database.
        /// </summary>
        private readonly HostFixture host;

        public BillingRentJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task B5_a_rent_contract_is_saved_with_its_two_lines_and_billed_as_one_receivable_and_one_for_an_unknown_owner_is_refused()
        {
            var client = host.Client;
            var owner = await Owner(client);
            // Both seedings come before the save, because the save and the later billing call run
            // against the same database and look up what is seeded here.
            InboundData.NumberRule("BILLING_RECEIVABLE", "RV");
            await InboundData.SysCodes(client, "BillingInvoiceStatus", 10, 20, 30);
            // A fresh key for this run; every query below filters on it alone.
            var rent = Key("RENT");
            // The two lines carry their amounts explicitly, 2 × 50 = 100 and 1 × 30 = 30, which
            // makes the 130 expected from billing below.
            var answer = (string)await client.Post("BillingRentService/SaveBillingRent", new
            {
                RENT_ID = rent,
                CHARGE_OBJECT_ID = owner,
                RECEIVABLE_TYPE_SC = "Receivable",
                EFFECTIVE_DATE = DateTime.Today,
                EXPIRATION_DATE = DateTime.Today.AddYears(1),
                RentDetailList = new[]
                {
                    new { RENT_ID = rent, LINE_ID = 1, RENT_LOCATION = "A01", CHARGE_TYPE_SC = "RENT", RENT_QTY = 2, UNIT_PRICE = 50, RENT_AMOUNT = 100 },
                    new { RENT_ID = rent, LINE_ID = 2, RENT_LOCATION = "A02", CHARGE_TYPE_SC = "RENT", RENT_QTY = 1, UNIT_PRICE = 30, RENT_AMOUNT = 30 }
                }
            });
            // An empty answer is success; a refusal comes back as message text instead, as the
            // unknown-owner case below shows.
            Assert.Equal("", answer);

            Assert.Equal(owner, (string)await Scalar("SELECT CHARGE_OBJECT_ID FROM billing_rent WHERE RENT_ID = @id", ("@id", rent)));
            Assert.Equal("Receivable", (string)await Scalar("SELECT RECEIVABLE_TYPE_SC FROM billing_rent WHERE RENT_ID = @id", ("@id", rent)));
            // The saved rent reads back with status 30, the last of the three BillingInvoiceStatus
            // codes seeded above.
            Assert.Equal(30m, Convert.ToDecimal(await Scalar("SELECT STATUS FROM billing_rent WHERE RENT_ID = @id", ("@id", rent))));
            // Reads the second line by its location to confirm that the detail list was stored
            // along with the header.
            Assert.Equal(30m, Convert.ToDecimal(await Scalar("SELECT RENT_AMOUNT FROM billing_rent_detail WHERE RENT_ID = @id AND RENT_LOCATION = 'A02'", ("@id", rent))));

            // The rent is billed from its lines' amounts: one receivable of the owner for both.
            await client.Post("BillingService/BuildRentStorageCharge", new { editDTO = new { RENT_ID = rent, CHARGE_OBJECT_ID = owner, RECEIVABLE_TYPE_SC = "Receivable", BILLING_METHOD_SC = "Month", CURRENCY_SC = "CNY" } });
            // The receivable points back to the rent through BILLING_ORDER_ID, so the rent key
            // finds it.
            Assert.Equal(owner, (string)await Scalar("SELECT CHARGE_OBJECT_ID FROM billing_receivable WHERE BILLING_ORDER_ID = @id", ("@id", rent)));
            // Summed over all detail rows of that receivable: 100 + 30 = 130, meaning both lines
            // were billed into one receivable.
            Assert.Equal(130m, Convert.ToDecimal(await Scalar("SELECT SUM(d.RECEIVABLE_CHARGE) FROM billing_receivable_detail d JOIN billing_receivable r ON r.RECEIVABLE_ID = d.RECEIVABLE_ID WHERE r.BILLING_ORDER_ID = @id", ("@id", rent))));

            // A charge object that is no owner is refused with its message, and nothing is saved.
            var unknown = Key("RENT");
            // Prefixing "X" to a real owner id yields an id that matches no owner, and the refusal
            // must carry message code Billing_000050.
            Assert.Contains("Billing_000050", (string)await client.Post("BillingRentService/SaveBillingRent", new
            {
                RENT_ID = unknown,
                CHARGE_OBJECT_ID = "X" + owner,
                EFFECTIVE_DATE = DateTime.Today,
                EXPIRATION_DATE = DateTime.Today.AddYears(1),
                RentDetailList = new object[0]
            }));
            // No row under the second key shows that the refusal happened before anything was
            // inserted.
            Assert.Null(await Scalar("SELECT RENT_ID FROM billing_rent WHERE RENT_ID = @id", ("@id", unknown)));
        }

        /// <summary>
        /// A half-year rent (billed at the end of its half year, which starts in January) is billed once; billed again
        /// with its last billing date, within the same half year, it keeps its one receivable of the lines' amounts.
        /// </summary>
        [Fact]
        public async Task B5_a_half_year_rent_billed_again_within_its_half_year_keeps_its_one_receivable()
        {
            var client = host.Client;
            var owner = await Owner(client);
            InboundData.NumberRule("BILLING_RECEIVABLE", "RV");
            await InboundData.SysCodes(client, "BillingInvoiceStatus", 10, 20, 30);
            // The HalfYear billing method and the EndTime billing time are registered as active
            // system codes so that the rent below can use them.
            await client.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "BillingMethod", SYS_CODE = "HalfYear", IS_ACTIVE = "Y" });
            await client.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "BillingTime", SYS_CODE = "EndTime", IS_ACTIVE = "Y" });
            var rent = Key("RENT");
            Assert.Equal("", (string)await client.Post("BillingRentService/SaveBillingRent", new
            {
                RENT_ID = rent,
                CHARGE_OBJECT_ID = owner,
                RECEIVABLE_TYPE_SC = "Receivable",
                BILLING_METHOD_SC = "HalfYear",
                BILLING_TIME_SC = "EndTime",
                RENT_BEGIN_PERIOD = 1,
                EFFECTIVE_DATE = DateTime.Today,
                EXPIRATION_DATE = DateTime.Today.AddYears(1),
                RentDetailList = new[]
                {
                    new { RENT_ID = rent, LINE_ID = 1, RENT_LOCATION = "A01", CHARGE_TYPE_SC = "RENT", RENT_QTY = 2, UNIT_PRICE = 50, RENT_AMOUNT = 100 },
                    new { RENT_ID = rent, LINE_ID = 2, RENT_LOCATION = "A02", CHARGE_TYPE_SC = "RENT", RENT_QTY = 1, UNIT_PRICE = 30, RENT_AMOUNT = 30 }
                }
            }));
            // Builds the billing request; the two calls differ only in LAST_BILLING_DATE, which is
            // null on the first and the stored value on the second.
            object Rent(string lastBilled) => new { editDTO = new { RENT_ID = rent, CHARGE_OBJECT_ID = owner, RECEIVABLE_TYPE_SC = "Receivable", BILLING_METHOD_SC = "HalfYear", BILLING_TIME_SC = "EndTime", RENT_BEGIN_PERIOD = 1, CURRENCY_SC = "CNY", LAST_BILLING_DATE = lastBilled } };
            await client.Post("BillingService/BuildRentStorageCharge", Rent(null));
            // The first billing run must have written a last billing date back onto the rent; it
            // is reused as input to the second run.
            var lastBilled = (string)await Scalar("SELECT LAST_BILLING_DATE FROM billing_rent WHERE RENT_ID = @id", ("@id", rent));
            Assert.NotNull(lastBilled);

            await client.Post("BillingService/BuildRentStorageCharge", Rent(lastBilled));

            // Rows yields one "column|column" string per row, so a one-element array means exactly
            // one receivable for the owner, totalling 130.
            Assert.Equal(new[] { owner + "|130" }, await Rows("SELECT CHARGE_OBJECT_ID, TOTAL_RECEIVABLE_CHARGE FROM billing_receivable WHERE BILLING_ORDER_ID = @id", ("@id", rent)));
            // The second run leaves the stored last billing date as it was.
            Assert.Equal(lastBilled, (string)await Scalar("SELECT LAST_BILLING_DATE FROM billing_rent WHERE RENT_ID = @id", ("@id", rent)));
        }
    }
}
