using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Analysis and labour jobs (JOBS.md A4, L1, L3, L4) over HTTP: each rule or setting is saved through the
    /// job's entry point and read back through the service's own query or the database.
    /// </summary>
    [Collection("host")]
    public class AnalysisLabourJobTests
    {
        private readonly HostFixture host;

        public AnalysisLabourJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task A4_abc_rule_is_created_and_found()
        {
            var id = Key("AB");
            await host.Client.Post("ABCRuleService/Create", new
            {
                ABC_RULE_ID = id, ABC_RULE_NAME = "abc " + id, ABC_PICK_FREQUENCY_WEIGHT = 100,
                ReceiptOrderConstraintDetails = new object[0], ShippingOrderConstraintDetails = new object[0]
            });
            var rule = await host.Client.Post("ABCRuleService/Get", new { ruleId = id });
            Assert.Equal("abc " + id, (string)rule["ABC_RULE_NAME"]);
            Assert.Equal("N", (string)rule["IS_ACTIVE"]);
        }

        [Fact]
        public async Task L1_task_assign_rule_setting_is_created_and_found()
        {
            var id = Key("TA");
            await host.Client.Post("TaskAssignRuleSettingService/Create", new { TASK_ASSIGN_RULE_ID = id, TASK_ASSIGN_RULE_NAME = "assign " + id, TASK_ASSIGN_TYPE = "PK" });
            var rule = await host.Client.Post("TaskAssignRuleSettingService/Get", new { ruleId = id });
            Assert.Equal("PK", (string)rule["TASK_ASSIGN_TYPE"]);
            Assert.Equal("N", (string)rule["IS_ACTIVE"]);
        }

        [Fact]
        public async Task L3_work_shift_is_created_found_and_refused_with_a_bad_time()
        {
            var id = Key("WS");
            Assert.Equal(id, (string)await host.Client.Post("WorkShiftService/Created",
                new { WORK_SHIFT_ID = id, WORK_SHIFT_NAME = "shift " + id, WORK_SHIFT_START_TIME = "08:00", WORK_SHIFT_END_TIME = "17:00" }));
            Assert.Equal("shift " + id, (string)(await host.Client.Post("WorkShiftService/GetEditDTO", new { id }))["WORK_SHIFT_NAME"]);

            var (ok, text) = await host.Client.TryPost("WorkShiftService/Created",
                new { WORK_SHIFT_ID = Key("WS"), WORK_SHIFT_NAME = "bad", WORK_SHIFT_START_TIME = "xx", WORK_SHIFT_END_TIME = "17:00" });
            Assert.False(ok);
            Assert.Contains("WORK_SHIFT_START_TIME", text);
        }

        [Fact]
        public async Task L3_work_group_is_created_and_found()
        {
            var id = Key("WG");
            Assert.Equal(id, (string)await host.Client.Post("WorkGroupService/Created", new { WORK_GROUP_ID = id }));
            var group = await host.Client.Post("WorkGroupService/GetEditDTO", new { id });
            Assert.Equal(id, (string)group["WORK_GROUP_ID"]);
            Assert.Equal("N", (string)group["IS_ACTIVE"]);
        }

        [Fact]
        public async Task L4_road_order_is_saved_and_found()
        {
            var id = Key("RO");
            Assert.True((bool)await host.Client.Post("RoadOrderManageService/SaveRoadOrderEditDTO", new { ROAD_ORDER_ID = id }));
            Assert.Equal(id, (string)(await host.Client.Post("RoadOrderManageService/GetRoadOrderById", new { id }))["ROAD_ORDER_ID"]);
        }
    }
}
