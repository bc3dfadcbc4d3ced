using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Billing jobs (JOBS.md B1-B4) over HTTP, on the shared setup of OutboundData.
    /// </summary>
    [Collection("host")]
    public class BillingJobTests
    {
        private readonly HostFixture host;

        public BillingJobTests(HostFixture host)
        {
            this.host = host;
        }

        private static object Search(string field, string value)
        {
            return new
            {
                QueryModel = new { Items = new[] { new { Field = field, Method = "Equal", Value = value } } },
                PageInfo = new { CurrentPage = 1, PageSize = 10, SortField = field, SortDirection = "ASC" }
            };
        }

        [Fact]
        public async Task B1_two_contracts_keep_their_names_dates_and_currency_and_a_billing_entity_is_created_once()
        {
            var data = await OutboundData.Create(host);
            foreach (var (id, name, from, currency) in new[] { ("CA" + data.Run, "Storage", "2027-01-01", "CNY"), ("CB" + data.Run, "Handling", "2027-02-01", "USD") })
            {
                await data.Post("BillingService/SaveContract", new { contractDTO = new { CONTRACT_ID = id, CONTRACT_NAME = name, CHARGE_OBJECT_ID = data.Owner, EFFECTIVE_DATE = from, EXPIRATION_DATE = "2027-12-31", CURRENCY_SC = currency } });
                Assert.Equal(name, await data.Scalar("SELECT CONTRACT_NAME FROM billing_contract WHERE CONTRACT_ID = @c", ("@c", id)));
                Assert.Equal(DateTime.Parse(from), await data.Scalar("SELECT EFFECTIVE_DATE FROM billing_contract WHERE CONTRACT_ID = @c", ("@c", id)));
                Assert.Equal(currency, await data.Scalar("SELECT CURRENCY_SC FROM billing_contract WHERE CONTRACT_ID = @c", ("@c", id)));
            }

            var entity = "BE" + data.Run;
            Assert.Equal(entity, (string)await data.Post("BillingEntityService/Create", new { BILLING_ENTITY_ID = entity, BILLING_ENTITY_NAME = "first" }));
            var (ok, error) = await data.Try("BillingEntityService/Create", new { BILLING_ENTITY_ID = entity, BILLING_ENTITY_NAME = "again" });
            Assert.False(ok);
            Assert.Contains("Billing_000002", (string)error["error"]);
            await data.Post("BillingEntityService/Edit", new { BILLING_ENTITY_ID = entity, BILLING_ENTITY_NAME = "renamed" });
            Assert.Equal("renamed", (string)Assert.Single((JArray)await data.Post("BillingEntityService/Search", Search("BILLING_ENTITY_ID", entity)))["BILLING_ENTITY_NAME"]);
        }

        [Fact]
        public async Task B2_vas_charge_lines_are_numbered_after_the_existing_ones_and_refused_once_the_charge_left_new()
        {
            var data = await OutboundData.Create(host);
            var charge = "VC" + data.Run;
            await data.Exec("INSERT INTO vas_charge (VAS_CHARGE_ID, VAS_CHARGE_STATUS, CHARGE_OBJECT_ID) VALUES (@c, 10, @o);" +
                            "INSERT INTO vas_charge_detail (VAS_CHARGE_ID, LINE_ID, CHARGE_TYPE_SC, TOTAL_AMOUNT) VALUES (@c, 1, 'Pack', 6)", ("@c", charge), ("@o", data.Owner));
            object Lines(string type) => new { operation = "", importsetting = (object)null, vasChargeDetailList = new[] { new { VAS_CHARGE_ID = charge, CHARGE_TYPE_SC = type, UNIT_PRICE = 2m, CHARGE_QTY = 3m, TOTAL_AMOUNT = 6m } } };

            Assert.Equal("Y", (string)Assert.Single((JArray)await data.Post("BillingService/SaveVasChargeInfo", Lines("Label")))["IS_OK"]);
            Assert.Equal("Label", await data.Scalar("SELECT CHARGE_TYPE_SC FROM vas_charge_detail WHERE VAS_CHARGE_ID = @c AND LINE_ID = 2", ("@c", charge)));

            await data.Exec("UPDATE vas_charge SET VAS_CHARGE_STATUS = 20 WHERE VAS_CHARGE_ID = @c", ("@c", charge));
            var refused = Assert.Single((JArray)await data.Post("BillingService/SaveVasChargeInfo", Lines("Sort")));
            Assert.Equal("N", (string)refused["IS_OK"]);
            Assert.Contains("BillingService_000041", (string)refused["ERROR_MSG"]);
            Assert.Equal(2L, Convert.ToInt64(await data.Scalar("SELECT COUNT(*) FROM vas_charge_detail WHERE VAS_CHARGE_ID = @c", ("@c", charge))));
        }

        [Fact]
        public async Task B3_two_receivables_keep_their_charge_object_and_amount_and_are_confirmed_one_step_at_a_time()
        {
            var data = await OutboundData.Create(host);
            var ids = new System.Collections.Generic.List<string>();
            foreach (var amount in new[] { 120.5m, 80m })
            {
                var id = (string)await data.Post("BillingService/SaveReceivableAjust", new { adjustDTO = new { CHARGE_OBJECT_ID = data.Owner, RECEIVABLE_CHARGE = amount }, operation = "new" });
                Assert.Equal(10m, await data.Scalar("SELECT STATUS FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", id)));
                Assert.Equal(data.Owner, await data.Scalar("SELECT CHARGE_OBJECT_ID FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", id)));
                Assert.Equal(amount, await data.Scalar("SELECT RECEIVABLE_CHARGE FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", id)));
                ids.Add(id);
            }

            var (ok, error) = await data.Try("BillingService/UpdateReceivableStatus", new { Ids = new[] { ids[0] }, status = 30, forward = true });
            Assert.False(ok);
            Assert.Contains("BillingService_000010", (string)error["error"]);

            await data.Post("BillingService/UpdateReceivableStatus", new { Ids = new[] { ids[0] }, status = 20, forward = true });
            Assert.Equal(20m, await data.Scalar("SELECT STATUS FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", ids[0])));
            Assert.Equal("admin", await data.Scalar("SELECT EXECUTE_BY FROM billing_invoice_status WHERE INVOICE_ID = @id AND STATUS = 20", ("@id", ids[0])));
        }

        [Fact]
        public async Task B4_a_receivable_statement_needs_its_billing_object_and_takes_two_confirmed_receivables()
        {
            var data = await OutboundData.Create(host);
            var (ok, error) = await data.Try("ReceiveStatementService/Create", new { BILLING_OBJECT_NAME = "" });
            Assert.False(ok);
            Assert.Contains("Billing_000017", (string)error["error"]);

            var id = (string)await data.Post("ReceiveStatementService/Create", new { BILLING_OBJECT_NAME = data.Owner });
            Assert.Equal(10, Convert.ToInt32(await data.Scalar("SELECT STATEMENT_STATUS FROM billing_rec_statement WHERE STATEMENT_ID = @id", ("@id", id))));
            await data.Post("ReceiveStatementService/Edit", new { STATEMENT_ID = id, BILLING_OBJECT_NAME = "renamed" });
            Assert.Equal("renamed", await data.Scalar("SELECT BILLING_OBJECT_NAME FROM billing_rec_statement WHERE STATEMENT_ID = @id", ("@id", id)));

            // Two receivables of the owner, confirmed (20), go onto one statement, which marks them stated (40).
            var amounts = new[] { 120.5m, 80m };
            var receivables = new System.Collections.Generic.List<string>();
            foreach (var amount in amounts)
                receivables.Add((string)await data.Post("BillingService/SaveReceivableAjust", new { adjustDTO = new { CHARGE_OBJECT_ID = data.Owner, RECEIVABLE_CHARGE = amount }, operation = "new" }));
            await data.Post("BillingService/UpdateReceivableStatus", new { Ids = receivables, status = 20, forward = true });
            var statement = (string)await data.Post("ReceiveStatementService/Create", new
            {
                dto = new { BILLING_OBJECT_ID = data.Owner, BILLING_OBJECT_NAME = data.Owner },
                detailDtos = new[] { new { RECEIVABLE_ID = receivables[0], RECEIVABLE_AMOUNT = amounts[0] }, new { RECEIVABLE_ID = receivables[1], RECEIVABLE_AMOUNT = amounts[1] } }
            });

            Assert.Equal(200.5m, await data.Scalar("SELECT RECEIVABLE_AMOUNT FROM billing_rec_statement WHERE STATEMENT_ID = @id", ("@id", statement)));
            foreach (var receivable in receivables)
            {
                Assert.Equal(40m, await data.Scalar("SELECT STATUS FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", receivable)));
                Assert.Equal(statement, await data.Scalar("SELECT STATEMENT_ID FROM billing_receivable WHERE RECEIVABLE_ID = @id", ("@id", receivable)));
            }
        }
    }
}
