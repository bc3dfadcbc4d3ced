using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Device, automation and integration jobs (JOBS.md D1-D6, X1-X6, C1-C3) over HTTP: each saves through
    /// the job's entry point and reads the effect back through the service's own queries.
    /// </summary>
    [Collection("host")]
    public class DeviceIntegrationJobTests
    {
        private readonly HostFixture host;

        public DeviceIntegrationJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task D1_equipment_is_saved_and_read_back_by_its_id()
        {
            var client = host.Client;
            var id = Key("EQ");
            var code = Key("EC");
            Assert.True((bool)await client.Post("EquipmentManagementService/SaveEuqipment", new { EQUIPMENT_ID = id, EQUIPMENT_CODE = code }));
            Assert.Equal(code, (string)(await client.Post("EquipmentManagementService/GetEquipmentManagementEditDTOById", new { gid = id }))["EQUIPMENT_CODE"]);
        }

        [Fact]
        public async Task D6_device_task_rule_is_created_and_refused_twice_or_without_a_name()
        {
            var client = host.Client;
            var id = Key("DTR");
            await client.Post("DeviceTaskRuleService/Create", new { DEVICE_TASK_RULE_ID = id, DEVICE_TASK_RULE_NAME = "rule " + id });
            Assert.Equal(id, (string)(await client.Post("DeviceTaskRuleService/Get", new { id }))["DEVICE_TASK_RULE_ID"]);

            var (ok, text) = await client.TryPost("DeviceTaskRuleService/Create", new { DEVICE_TASK_RULE_ID = id, DEVICE_TASK_RULE_NAME = "again" });
            Assert.False(ok);
            Assert.Contains(id, text);

            (ok, _) = await client.TryPost("DeviceTaskRuleService/Create", new { DEVICE_TASK_RULE_ID = Key("DTR"), DEVICE_TASK_RULE_NAME = " " });
            Assert.False(ok);
        }

        [Fact]
        public async Task D6_generate_task_rule_is_created_and_read_back()
        {
            var client = host.Client;
            var id = Key("GTR");
            await client.Post("GenerateTaskRuleService/Create", new { GENERATE_TASK_RULE_ID = id, GENERATE_TASK_RULE_NAME = "rule " + id });
            Assert.Equal(id, (string)(await client.Post("GenerateTaskRuleService/Get", new { id }))["GENERATE_TASK_RULE_ID"]);
        }

        [Fact]
        public async Task C3_carrier_interface_is_saved_then_updated_in_place()
        {
            var client = host.Client;
            var id = Key("CI");
            Assert.True((bool)await client.Post("CarrierInterfaceService/SaveCarrierInterface", new { CARRIER_INTERFACE_ID = id, CARRIER_INTERFACE_NAME = "first" }));
            Assert.True((bool)await client.Post("CarrierInterfaceService/SaveCarrierInterface", new { CARRIER_INTERFACE_ID = id, CARRIER_INTERFACE_NAME = "second" }));
            Assert.Equal("second", (string)(await client.Post("CarrierInterfaceService/GetCarrierInterfaceEditDTOById", new { id }))["CARRIER_INTERFACE_NAME"]);
        }

        [Fact]
        public async Task X2_failed_interface_line_is_reset_for_resending_and_a_synced_one_is_refused()
        {
            var client = host.Client;
            var receipt = Key("RX");
            var guid = Key("G");
            await Execute("INSERT INTO receipt_detail_history (GUID, RECEIPT_ID, RECEIPT_LINE_ID, IS_EDI_SYNC_FLG, EXPECTED_QTY, COMPLETE_QTY, LENGTH, WIDTH, HEIGHT, NEW_LINE_FLAG, PROCESS_STATUS) VALUES (@g, @r, 1, 'E', 0, 0, 0, 0, 0, 0, 0)",
                ("@g", guid), ("@r", receipt));
            var result = (JArray)await client.Post("InboundInfoService/InterfaceErrorReset", new { id = receipt, lineids = guid });
            Assert.Equal("Y", (string)Assert.Single(result)["IS_OK"]);
            Assert.Equal("N", await Scalar("SELECT IS_EDI_SYNC_FLG FROM receipt_detail_history WHERE GUID = @g", ("@g", guid)));

            await Execute("UPDATE receipt_detail_history SET IS_EDI_SYNC_FLG = 'Y' WHERE GUID = @g", ("@g", guid));
            result = (JArray)await client.Post("InboundInfoService/InterfaceErrorReset", new { id = receipt, lineids = guid });
            Assert.Equal("N", (string)Assert.Single(result)["IS_OK"]);
            Assert.Equal("Y", await Scalar("SELECT IS_EDI_SYNC_FLG FROM receipt_detail_history WHERE GUID = @g", ("@g", guid)));
        }
    }
}
