using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Settings and rules jobs (JOBS.md part 10, S1-S6) over HTTP: each rule is saved through the job's
    /// entry point and read back through the service's own query; the checks the saves rest on refuse.
    /// </summary>
    [Collection("host")]
    public class SettingsJobTests
    {
        private readonly HostFixture host;

        public SettingsJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>Saves a rule {idField: id} through save, then reads it through get ({getArg: id}) and checks its id.</summary>
        private async Task SavedAndFound(string save, string get, string getArg, string idField)
        {
            var id = Key("R");
            var body = new JObject { [idField] = id };
            Assert.True((bool)await host.Client.Post(save, body));
            var found = await host.Client.Post(get, new JObject { [getArg] = id });
            Assert.Equal(id, (string)found[idField]);
        }

        [Fact]
        public async Task S1_putaway_qc_and_palletizing_rules_are_saved_and_found()
        {
            await SavedAndFound("PutawayRuleService/SavePutawayRule", "PutawayRuleService/GetPutawayRuleEditDTOById", "PutawayRuleId", "PUTAWAY_RULE_ID");
            await SavedAndFound("QcRuleService/SaveQcRule", "QcRuleService/GetQcRuleEditDTOById", "QcRuleId", "QC_RULE_ID");
            await SavedAndFound("PalletizedRuleService/SavePalletizedRule", "PalletizedRuleService/GetPalletizedRuleEditDTOById", "PalletizedRuleId", "PALLETIZED_RULE_ID");
        }

        [Fact]
        public async Task S1_putaway_strategy_sort_lines_are_numbered_in_order()
        {
            var client = host.Client;
            var strategy = Key("PS");
            await client.Post("PutawayStrategySortService/Create", new { PUTAWAY_STRATEGY_ID = strategy });
            await client.Post("PutawayStrategySortService/Create", new { PUTAWAY_STRATEGY_ID = strategy });
            var lines = (JArray)await client.Post("PutawayStrategySortService/Search", Search("PUTAWAY_STRATEGY_ID", strategy, "LINE_ID"));
            Assert.Equal(new[] { 1m, 2m }, new[] { (decimal)lines[0]["LINE_ID"], (decimal)lines[1]["LINE_ID"] });
        }

        [Fact]
        public async Task S2_allocation_preallocation_and_merge_rules_are_saved_and_found()
        {
            await SavedAndFound("AllocateRuleService/SaveAllocateRule", "AllocateRuleService/GetAllocateRuleEditDTOById", "AllocateRuleId", "ALLOCATE_RULE_ID");
            await SavedAndFound("PreallocateRuleService/SavePreallocateRule", "PreallocateRuleService/GetPreallocateRuleEditDTOById", "PreallocateRuleId", "PREALLOCATE_RULE_ID");
            await SavedAndFound("MergeRuleService/SaveMergeRule", "MergeRuleService/GetMergeRuleEditDTOById", "MergeRuleId", "MERGE_RULE_ID");
        }

        [Fact]
        public async Task S3_count_rule_is_saved_and_refused_without_the_capacity_its_dimension_needs()
        {
            var client = host.Client;
            var rule = Key("IC");
            Assert.True((bool)await client.Post("InvCountRuleService/SaveInvCountRule", new { INVCOUNT_RULE_ID = rule, WH_ID = "W1", InvCountRuleDetailQueryList = new object[0] }));
            Assert.Equal(rule, (string)(await client.Post("InvCountRuleService/GetInvCountRuleEditDTOById", new { InvCountRuleId = rule }))["INVCOUNT_RULE_ID"]);

            var refused = Key("IC");
            var (ok, text) = await client.TryPost("InvCountRuleService/SaveInvCountRule", new { INVCOUNT_RULE_ID = refused, TASK_GENERATION_DIMENSION = "ITEM_BIN", TASK_DIMENSION_CAPACITY = 0 });
            Assert.False(ok);
            Assert.Contains("TASK_DIMENSION_CAPACITY", text);
            Assert.Null(await Scalar("SELECT INVCOUNT_RULE_ID FROM inv_count_rule WHERE INVCOUNT_RULE_ID = @id", ("@id", refused)));
        }

        [Fact]
        public async Task S3_period_setting_is_created_and_refused_without_an_execution_time()
        {
            var client = host.Client;
            var period = Key("PD");
            await client.Post("PeriodSettingService/Create", new { PERIOD_SETTING_ID = period, EXEC_PERIOD = "DAY", EXEC_TIME = "08:00" });
            Assert.Equal("08:00", (string)(await client.Post("PeriodSettingService/Get", new { periodSettingId = period }))["EXEC_TIME"]);

            var (ok, text) = await client.TryPost("PeriodSettingService/Create", new { PERIOD_SETTING_ID = Key("PD"), EXEC_PERIOD = "DAY" });
            Assert.False(ok);
            Assert.Contains("EXEC_TIME", text);
        }

        [Fact]
        public async Task S4_barcode_and_serial_rules_are_saved_and_found()
        {
            await SavedAndFound("BarcodeRuleService/SaveBarcodeRule", "BarcodeRuleService/GetBarcodeRuleEditDTOById", "BarcodeRuleId", "BARCODE_RULE_ID");
            await SavedAndFound("SerialRuleService/SaveSerialRule", "SerialRuleService/GetSerialRuleEditDTOById", "SerialRuleId", "SERIAL_RULE_ID");
        }

        [Fact]
        public async Task S5_operation_check_rule_is_saved_and_found_and_refused_without_a_name()
        {
            var client = host.Client;
            var rule = Key("OC");
            Assert.True((bool)await client.Post("OperationCheckRuleService/Save", new { OPERATION_RULE_ID = rule, OPERATION_RULE_NAME = "check " + rule }));
            Assert.Equal("check " + rule, (string)(await client.Post("OperationCheckRuleService/Get", new { ruleId = rule }))["OPERATION_RULE_NAME"]);

            var (ok, text) = await client.TryPost("OperationCheckRuleService/Save", new { OPERATION_RULE_ID = Key("OC") });
            Assert.False(ok);
            Assert.Contains("OPERATION_RULE_NAME", text);
        }

        [Fact]
        public async Task S5_data_default_rule_is_saved_and_found()
        {
            await SavedAndFound("DataDefaultRuleService/SaveDataDefaultRule", "DataDefaultRuleService/GetDataDefaultRuleEditDTOById", "DataDefaultRuleId", "DATA_DEFAULT_RULE_ID");
        }

        [Fact]
        public async Task S6_batch_edit_rule_is_saved_and_found()
        {
            var rule = Key("BE");
            Assert.True((bool)await host.Client.Post("BatchEditRuleService/SaveBatchEditRule", new { RULE_ID = rule, MODEL_ID = "RECEIPT", BUTTON_NAME = "edit " + rule }));
            var found = await host.Client.Post("BatchEditRuleService/GetBatchEditRuleEditDTOById", new { ruleid = rule });
            Assert.Equal("RECEIPT", (string)found["MODEL_ID"]);
            Assert.Equal("edit " + rule, (string)found["BUTTON_NAME"]);
        }

        [Fact]
        public async Task S6_batch_edit_changes_the_field_of_each_receipt_and_refuses_an_unknown_receipt()
        {
            var client = host.Client;
            var receipt = Key("RC");
            await Execute("INSERT INTO receipt (RECEIPT_ID, OWNER_ID, PO_ID, CREATED_BY, CREATED_DATE) VALUES (@id, 'OW', 'PO-OLD', 'admin', NOW())", ("@id", receipt));
            await client.Post("ReceiptService/BatchEditReceiptFields", new { receiptList = new[] { new { RECEIPT_ID = receipt, PO_ID = "PO-NEW" } }, fieldList = new[] { "PO_ID" } });
            Assert.Equal("PO-NEW", await Scalar("SELECT PO_ID FROM receipt WHERE RECEIPT_ID = @id", ("@id", receipt)));

            var (ok, text) = await client.TryPost("ReceiptService/BatchEditReceiptFields", new { receiptList = new[] { new { RECEIPT_ID = Key("RC"), PO_ID = "PO-NEW" } }, fieldList = new[] { "PO_ID" } });
            Assert.False(ok);
            Assert.Contains("Inbound_000227", text);
        }
    }
}
