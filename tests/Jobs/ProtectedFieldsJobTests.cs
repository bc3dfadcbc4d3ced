using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static SCM.WMS7.Tests.Jobs.InboundData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Jobs that stopped on a protected or public field nothing set (issue 33), over HTTP on data the
    /// program made; each test reads the job's stored result back.
    /// </summary>
    [Collection("host")]
    public class ProtectedFieldsJobTests
    {
        private readonly HostFixture host;

        public ProtectedFieldsJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task N7_an_enabled_count_plan_due_today_creates_a_count_of_its_owners_stock_and_counts_its_run()
        {
            var goods = NewGoodsOfTwo();
            await ReceiveOnPallets(host.Client, goods);
            NumberRule("INV_COUNT", "CT");
            await SysCodes(host.Client, "InvCountStatus", 10, 15, 20, 30, 55, 60, 150);
            await SysCodes(host.Client, "InvCountPlanStatus", 10, 20, 150);
            var (plan, rule) = (Key("CP"), Key("CR"));
            Exec("INSERT INTO inv_count_rule (INVCOUNT_RULE_ID, INV_COUNT_MODE_SC, IS_ACTIVE, WH_ID) VALUES (@rule, 'Blind', 'Y', @wh)", new { rule, wh = Warehouse });
            Exec("INSERT INTO inv_count_rule_detail (INVCOUNT_RULE_ID, SEQ_NO, FIELD_ID, IS_FST_COUNT_TRACKING, IS_REC_COUNT_TRACKING, WH_ID) VALUES (@rule, 1, 'LPN_ID', 'Y', 'Y', @wh)", new { rule, wh = Warehouse });
            await Post(host.Client, "InvCountPlanAppService/Create", new
            {
                entity = new
                {
                    INV_COUNT_PLAN_ID = plan, INV_COUNT_PLAN_NAME = "dock daily", IS_ACTIVE = "Y", TIME_REQUIREMENT_DAYS = 2,
                    OWNER_ID = goods.Owner, INVCOUNT_RULE_ID = rule, INVCOUNT_TYPE_SC = "PhysicalCount",
                    OrderConstraintDetails = new[] { new { TABLE_FIELD = "LOC", OPERATOR = "=", VALUE = goods.Dock } },
                    PeriodSettingEditDTO = new { EXEC_PERIOD = "IntervalDays", DAYS = 1, EXEC_TIME = "00:00:00" }
                }
            });
            await Post(host.Client, "InvCountPlanAppService/UpdateStatus", new { info = new { Ids = new[] { plan }, Status = 20, Forward = true } });

            await Post(host.Client, "InvCountPlanAppService/ExecInvCountPlan", new { planId = plan });

            var count = Assert.Single(Rows("SELECT INVCOUNT_ID, OWNER_ID, INVCOUNT_MODE_SC, INV_COUNT_PLAN_NAME, INVCOUNT_REQUEST_DATE FROM inv_count WHERE INV_COUNT_PLAN_ID = @plan", new { plan }));
            Assert.Equal((goods.Owner, "Blind", "dock daily"), ((string)count["OWNER_ID"], (string)count["INVCOUNT_MODE_SC"], (string)count["INV_COUNT_PLAN_NAME"]));
            Assert.Equal(DateTime.Today.AddDays(3).AddSeconds(-1), (DateTime)count["INVCOUNT_REQUEST_DATE"]);
            var lines = Rows("SELECT SKU_ID, LOC, INV_QTY FROM inv_count_detail WHERE INVCOUNT_ID = @id ORDER BY SKU_ID, INV_QTY", new { id = count["INVCOUNT_ID"] });
            Assert.Equal(new[] { (goods.Sku, 2m), (goods.Sku, 2m), (goods.Sku2, 1m), (goods.Sku2, 2m) }, lines.Select(l => ((string)l["SKU_ID"], Convert.ToDecimal(l["INV_QTY"]))));
            Assert.All(lines, l => Assert.Equal(goods.Dock, l["LOC"]));
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT ALREADY_EXEC_COUNT FROM inv_count_plan WHERE INV_COUNT_PLAN_ID = @plan", new { plan })));

            // Run again the same day: the period has run, so no second count is made.
            await Post(host.Client, "InvCountPlanAppService/ExecInvCountPlan", new { planId = plan });
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM inv_count WHERE INV_COUNT_PLAN_ID = @plan", new { plan }));
        }
    }
}
