using System.Threading.Tasks;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Pushing device tasks to the device control system (JOBS.md D4) over HTTP, against the host's DEC stand-in:
    /// the effect is read back from the task's row.
    /// </summary>
    [Collection("host")]
    public class DeviceControlJobTests
    {
        private readonly HostFixture host;

        public DeviceControlJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task D4_an_open_batch_task_pushed_to_the_device_control_system_is_left_sending()
        {
            var client = host.Client;
            InboundData.NumberRule("DEVICE_INTERACTIVE_TASK", "DT");
            var equipment = Key("EQ");
            Assert.True((bool)await client.Post("EquipmentManagementService/SaveEuqipment", new { EQUIPMENT_ID = equipment, EQUIPMENT_CODE = equipment }));
            // Pushed by the server (TaskPushMode 0), issued in batches (TaskIssuedMode 3), to that equipment.
            var id = (string)await client.Post("DeviceTaskAppService/CreateUdfDeviceTask", new
            {
                task = new { TASK_TYPE = "Carry", ORDER_ID = Key("UD"), DEVICE_TYPE = equipment, TASK_PUSH_MODE = "0", TASK_ISSUED_MODE = "3" },
                taskDetails = new[] { new { LOC = "L1", TO_LOC = "L2", LPN_ID = Key("LP"), QTY = 1m } }
            });

            await client.Post("WESAppService/PushDeviceTasks", new[] { new { Field = "DEVICE_INTERACTIVE_TASK_ID", Value = id } });
            // SendToDeviceing (15); a refused push would have reopened it (Open, 10).
            Assert.Equal(15, await Scalar("SELECT EXECUTE_STATUS FROM device_interactive_task WHERE DEVICE_INTERACTIVE_TASK_ID = @id", ("@id", id)));
        }
    }
}
