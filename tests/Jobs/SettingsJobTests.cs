/*
 * Saves settings and rule records through the services' HTTP entry points, then checks them by
 * reading back through the service or through direct SQL. SavedAndFound drives the simple header
 * rules: it fills in a fresh id, saves, reads back by id, and compares each stored row with the
 * fields sent. The other tests add detail lines, bulk edits, imports and refusals, and each
 * refusal is checked both for an error in the response text and, where a row could leak, for its
 * absence in the table. Every test makes its own ids with Key, so runs against one shared database
 * do not collide.
 */
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// The shared HostFixture of the "host" xUnit collection; its client and database serve
        /// every test here in turn.
        /// </summary>
        private readonly HostFixture host;

        public SettingsJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Saves each rule (its fields, with {idField: a new id}) through save, reads it back through get ({getArg: id}),
        /// and checks that table stores each rule's fields.
        /// </summary>
        private async Task<List<string>> SavedAndFound(string save, string get, string getArg, string idField, string table, params object[] rules)
        {
            var ids = new List<string>();
            var expected = new List<string>();
            // Column names are taken from the first rule only, so every rule passed must have the
            // same property names; each name serves both as a JSON field and as an SQL column.
            var columns = JObject.FromObject(rules[0]).Properties().Select(p => p.Name).ToList();
            foreach (var rule in rules)
            {
                // A fresh id for every rule, so repeated runs add new rows instead of overwriting
                // old ones.
                var id = Key("R");
                var body = JObject.FromObject(rule);
                // The id overwrites any field of that name in the rule, so the save, the read-back
                // and the SQL lookup all use one key.
                body[idField] = id;
                // The save answers a JSON boolean; anything other than true fails here before the
                // read-back.
                Assert.True((bool)await host.Client.Post(save, body));
                var found = await host.Client.Post(get, new JObject { [getArg] = id });
                Assert.Equal(id, (string)found[idField]);
                ids.Add(id);
                // The expected row is the sent values joined with "|", e.g. { IS_ACTIVE = "Y",
                // IS_DEFAULT = "N" } gives "Y|N", the same shape that Rows returns.
                expected.Add(string.Join("|", columns.Select(c => (string)body[c])));
            }
            var stored = new List<string>();
            // Rows are read only after every rule is saved, so a later save that overwrote an
            // earlier rule's row shows up as a mismatch.
            foreach (var id in ids)
                stored.AddRange(await Rows($"SELECT {string.Join(", ", columns)} FROM {table} WHERE {idField} = @id", ("@id", id)));
            Assert.Equal(expected, stored);
            // The ids come back in save order, so callers attach detail lines to the first rule
            // with index 0.
            return ids;
        }

        [Fact]
        public async Task S1_putaway_qc_and_palletizing_rules_are_saved_and_found()
        {
            await SavedAndFound("PutawayRuleService/SavePutawayRule", "PutawayRuleService/GetPutawayRuleEditDTOById", "PutawayRuleId", "PUTAWAY_RULE_ID", "putaway_rule",
                new { IS_ACTIVE = "Y" }, new { IS_ACTIVE = "N" });
            var qc = await SavedAndFound("QcRuleService/SaveQcRule", "QcRuleService/GetQcRuleEditDTOById", "QcRuleId", "QC_RULE_ID", "qc_rule",
                new { IS_ACTIVE = "Y", IS_DEFAULT = "N" }, new { IS_ACTIVE = "N", IS_DEFAULT = "N" });
            await SavedAndFound("PalletizedRuleService/SavePalletizedRule", "PalletizedRuleService/GetPalletizedRuleEditDTOById", "PalletizedRuleId", "PALLETIZED_RULE_ID", "palletized_rule",
                new { PALLETIZED_MODE_SC = "10", PALLETIZED_FIELD_SC = "SKU_ID", IS_HANDLE_MANTISSA = "Y" },
                new { PALLETIZED_MODE_SC = "20", PALLETIZED_FIELD_SC = "LOT_ATTR01", IS_HANDLE_MANTISSA = "N" });

            var client = host.Client;
            // The caller chooses each detail's LINE_ID, and both details hang on the first QC
            // rule.
            Assert.True((bool)await client.Post("QcRuleService/SaveQcRuleDetail", new { QC_RULE_ID = qc[0], LINE_ID = 1m, RECEIPT_TYPE_SC = "PO", IS_QC = "Y", QC_PERCENTAGE = 10m, MIN_QC_QTY = 1m }));
            Assert.True((bool)await client.Post("QcRuleService/SaveQcRuleDetail", new { QC_RULE_ID = qc[0], LINE_ID = 2m, RECEIPT_TYPE_SC = "RT", IS_QC = "N", QC_PERCENTAGE = 50m, MIN_QC_QTY = 2m }));
            // The stored quantities are expected as 10, 50, 1 and 2, so this check also rests on
            // how Rows renders decimal columns.
            Assert.Equal(new[] { "1|PO|Y|10|1", "2|RT|N|50|2" },
                await Rows("SELECT LINE_ID, RECEIPT_TYPE_SC, IS_QC, QC_PERCENTAGE, MIN_QC_QTY FROM qc_rule_detail WHERE QC_RULE_ID = @id ORDER BY LINE_ID", ("@id", qc[0])));
        }

        [Fact]
        public async Task S1_imported_tally_rule_lines_are_stored_when_their_type_is_allowed_and_a_refused_line_is_not()
        {
            var client = host.Client;
            // A root tally rule (its class is the first TallyClass code) allows areas, zones and locations.
            Assert.True((bool)await client.Post("SysCodeService/SaveSysCodeDetail", new { SYS_CODE_TYPE = "TallyClass", SYS_CODE = "ROOT", IS_ACTIVE = "Y" }));
            var rule = Key("TR");
            // The Create result is not checked here; the stored detail lines below show that the
            // rule exists.
            await client.Post("TallyRuleService/Create", new { edit = new { TALLY_RULES_ID = rule, TALLY_RULE_ID = rule, IS_ACTIVE = "Y", TALLY_CLASS = "ROOT" } });

            // Each line is a dictionary tagged with $type so that it deserializes as a
            // TallyRuleDetailEditDTO; the reply groups the refused lines in inner arrays.
            var failed = (JArray)await client.Post("BaseInfoService/ThreadImport", new
            {
                id = rule,
                operation = "TallyRuleDetailEditDTO",
                objectList = new[] { (1, "区域", "A1"), (2, "储区", "Z1"), (3, "Bogus", "X1") }
                    .Select(l => new Dictionary<string, object> { ["$type"] = "TallyRuleDetailEditDTO", ["GROUP_NUMBER"] = l.Item1, ["CLASSIFICATION_TYPE"] = l.Item2, ["TYPE_VALUE"] = l.Item3 })
            });

            // Only the line of a type no rule allows is reported, and only the two others are stored.
            Assert.Equal("Bogus", (string)((JArray)Assert.Single(failed))[0]["CLASSIFICATION_TYPE"]);
            // Group 3 is missing from the table, and ORDER BY GROUP_NUMBER fixes the order of the
            // two stored lines.
            Assert.Equal(new[] { "1|区域|A1", "2|储区|Z1" },
                await Rows("SELECT GROUP_NUMBER, CLASSIFICATION_TYPE, TYPE_VALUE FROM tally_rule_detail WHERE TALLY_RULES_ID = @id ORDER BY GROUP_NUMBER", ("@id", rule)));
        }

        [Fact]
        public async Task S1_putaway_strategy_sort_lines_are_numbered_in_order_and_keep_their_fields()
        {
            var client = host.Client;
            var strategy = Key("PS");
            // No LINE_ID is sent, so the 1 and 2 checked below are numbers the service gives in
            // the order the lines are created.
            await client.Post("PutawayStrategySortService/Create", new { PUTAWAY_STRATEGY_ID = strategy, IS_ACTIVE = "Y", FIELD_NAME = "LOC", PUTAWAY_STRATEGY_SORT_MODE = "ASC", SORT_WEIGHT = 10m });
            await client.Post("PutawayStrategySortService/Create", new { PUTAWAY_STRATEGY_ID = strategy, IS_ACTIVE = "N", FIELD_NAME = "LOC_LEVEL", PUTAWAY_STRATEGY_SORT_MODE = "DESC", SORT_WEIGHT = 5m });
            var lines = (JArray)await client.Post("PutawayStrategySortService/Search", Search("PUTAWAY_STRATEGY_ID", strategy, "LINE_ID"));
            // Only the first two lines are read; a third line would pass unnoticed here but fail
            // the SQL check below.
            Assert.Equal(new[] { 1m, 2m }, new[] { (decimal)lines[0]["LINE_ID"], (decimal)lines[1]["LINE_ID"] });
            Assert.Equal(new[] { "1|Y|LOC|ASC|10", "2|N|LOC_LEVEL|DESC|5" },
                await Rows("SELECT LINE_ID, IS_ACTIVE, FIELD_NAME, PUTAWAY_STRATEGY_SORT_MODE, SORT_WEIGHT FROM putaway_strategy_sort WHERE PUTAWAY_STRATEGY_ID = @id ORDER BY LINE_ID", ("@id", strategy)));
        }

        [Fact]
        public async Task S2_allocation_preallocation_and_merge_rules_are_saved_with_their_fields()
        {
            await SavedAndFound("AllocateRuleService/SaveAllocateRule", "AllocateRuleService/GetAllocateRuleEditDTOById", "AllocateRuleId", "ALLOCATE_RULE_ID", "allocate_rule",
                new { IS_ACTIVE = "Y", IS_DEFAULT = "N" }, new { IS_ACTIVE = "N", IS_DEFAULT = "N" });
            // The preallocation ids are kept so that the detail lines below can attach to the
            // first rule.
            var preallocate = await SavedAndFound("PreallocateRuleService/SavePreallocateRule", "PreallocateRuleService/GetPreallocateRuleEditDTOById", "PreallocateRuleId", "PREALLOCATE_RULE_ID", "preallocate_rule",
                new { PREALLOCATE_LEVEL_SC = "SKU", PROCESS_LOGIC_SC = "FIFO", IS_PACK_PRIOR = "Y", IS_ACTIVE = "Y" },
                new { PREALLOCATE_LEVEL_SC = "LOT", PROCESS_LOGIC_SC = "FEFO", IS_PACK_PRIOR = "N", IS_ACTIVE = "Y" });
            var client = host.Client;
            // Both details go to the first rule, with EXECUTE_SEQ_NO following LINE_ID.
            Assert.True((bool)await client.Post("PreallocateRuleService/SavePreallocateRuleDetail", new { PREALLOCATE_RULE_ID = preallocate[0], LINE_ID = 1m, PACKAGE_LEVEL_SC = "CS", EXECUTE_SEQ_NO = 1m }));
            Assert.True((bool)await client.Post("PreallocateRuleService/SavePreallocateRuleDetail", new { PREALLOCATE_RULE_ID = preallocate[0], LINE_ID = 2m, PACKAGE_LEVEL_SC = "EA", EXECUTE_SEQ_NO = 2m }));
            Assert.Equal(new[] { "1|CS|1", "2|EA|2" },
                await Rows("SELECT LINE_ID, PACKAGE_LEVEL_SC, EXECUTE_SEQ_NO FROM preallocate_rule_detail WHERE PREALLOCATE_RULE_ID = @id ORDER BY LINE_ID", ("@id", preallocate[0])));
            await SavedAndFound("MergeRuleService/SaveMergeRule", "MergeRuleService/GetMergeRuleEditDTOById", "MergeRuleId", "MERGE_RULE_ID", "merge_rule",
                new { IS_DEFAULT = "Y" }, new { IS_DEFAULT = "N" });
        }

        [Fact]
        public async Task S3_count_rule_is_saved_and_refused_without_the_capacity_its_dimension_needs()
        {
            var client = host.Client;
            var (rule, other) = (Key("IC"), Key("IC"));
            // Both rules are saved with an empty detail list and differ only in count mode and
            // hold flag.
            Assert.True((bool)await client.Post("InvCountRuleService/SaveInvCountRule", new { INVCOUNT_RULE_ID = rule, WH_ID = "W1", INV_COUNT_MODE_SC = "BLIND", IS_INV_HOLD = "Y", InvCountRuleDetailQueryList = new object[0] }));
            Assert.True((bool)await client.Post("InvCountRuleService/SaveInvCountRule", new { INVCOUNT_RULE_ID = other, WH_ID = "W1", INV_COUNT_MODE_SC = "OPEN", IS_INV_HOLD = "N", InvCountRuleDetailQueryList = new object[0] }));
            var found = await client.Post("InvCountRuleService/GetInvCountRuleEditDTOById", new { InvCountRuleId = rule });
            Assert.Equal("BLIND|Y", (string)found["INV_COUNT_MODE_SC"] + "|" + (string)found["IS_INV_HOLD"]);
            // ORDER BY INVCOUNT_RULE_ID = @b sorts on a boolean: the row that is not @b (0) comes
            // before @b (1), so the first rule's row leads whichever id sorts lower.
            Assert.Equal(new[] { "BLIND|Y", "OPEN|N" },
                await Rows("SELECT INV_COUNT_MODE_SC, IS_INV_HOLD FROM inv_count_rule WHERE INVCOUNT_RULE_ID IN (@a, @b) ORDER BY INVCOUNT_RULE_ID = @b", ("@a", rule), ("@b", other)));

            var refused = Key("IC");
            // TryPost reports failure and the response text instead of throwing; an ITEM_BIN
            // dimension with capacity 0 must be refused with the field named.
            var (ok, text) = await client.TryPost("InvCountRuleService/SaveInvCountRule", new { INVCOUNT_RULE_ID = refused, TASK_GENERATION_DIMENSION = "ITEM_BIN", TASK_DIMENSION_CAPACITY = 0 });
            Assert.False(ok);
            Assert.Contains("TASK_DIMENSION_CAPACITY", text);
            // Scalar gives null when no row matches, so this proves the refused rule was not
            // written.
            Assert.Null(await Scalar("SELECT INVCOUNT_RULE_ID FROM inv_count_rule WHERE INVCOUNT_RULE_ID = @id", ("@id", refused)));
        }

        [Fact]
        public async Task S2_carton_and_grid_port_rules_keep_their_names()
        {
            var client = host.Client;
            var (small, large) = (Key("CR"), Key("CR"));
            // Carton rules are posted inside a "rule" wrapper; the two differ in every stored
            // column.
            await client.Post("CartonRuleService/Create", new { rule = new { CARTON_RULE_ID = small, CARTON_RULE_NAME = "small parcels", SIZE_CONSTRAINT = "VOLUME", SERVICE_PROVIDER_FIRST = "Y", IS_ACTIVE = "Y" } });
            await client.Post("CartonRuleService/Create", new { rule = new { CARTON_RULE_ID = large, CARTON_RULE_NAME = "large parcels", SIZE_CONSTRAINT = "WEIGHT", SERVICE_PROVIDER_FIRST = "N", IS_ACTIVE = "N" } });
            // The same boolean ORDER BY keeps small before large.
            Assert.Equal(new[] { "small parcels|VOLUME|Y|Y", "large parcels|WEIGHT|N|N" },
                await Rows("SELECT CARTON_RULE_NAME, SIZE_CONSTRAINT, SERVICE_PROVIDER_FIRST, IS_ACTIVE FROM carton_rule WHERE CARTON_RULE_ID IN (@a, @b) ORDER BY CARTON_RULE_ID = @b", ("@a", small), ("@b", large)));

            var (wall, belt) = (Key("GR"), Key("GR"));
            // Grid port rules go inside an "editDto" wrapper, and only the name is checked.
            await client.Post("GridPortRuleService/InsertGridPortRule", new { editDto = new { GRID_PORT_RULE_ID = wall, GRID_PORT_RULE_NAME = "put wall" } });
            await client.Post("GridPortRuleService/InsertGridPortRule", new { editDto = new { GRID_PORT_RULE_ID = belt, GRID_PORT_RULE_NAME = "sorter belt" } });
            Assert.Equal(new[] { "put wall", "sorter belt" },
                await Rows("SELECT GRID_PORT_RULE_NAME FROM grid_port_rule WHERE GRID_PORT_RULE_ID IN (@a, @b) ORDER BY GRID_PORT_RULE_ID = @b", ("@a", wall), ("@b", belt)));
        }

        [Fact]
        public async Task S2_a_grid_port_detail_whose_customer_filter_is_cleared_loses_its_constraint_and_a_changed_one_keeps_the_new_one()
        {
            var client = host.Client;
            var rule = Key("GR");
            // Builds a filter list with one condition, CUSTOMER_ID equal to the given customer, in
            // the JSON shape the detail endpoints read.
            string Filter(string customer) => "[{\"filedName\":\"CUSTOMER_ID\",\"filedValue\":\"CUSTOMER_ID\",\"op\":\"=\",\"val\":\"" + customer + "\",\"sortId\":1,\"logic\":\"and\",\"group\":\"\"}]";
            await client.Post("GridPortRuleService/InsertGridPortRule", new { editDto = new { GRID_PORT_RULE_ID = rule, GRID_PORT_RULE_NAME = "put wall" } });
            foreach (var type in new[] { "A", "B" })
                await client.Post("GridPortRuleAppService/CreateDetail", new { data = new { GRID_PORT_RULE_ID = rule, GRID_PORT_TYPE = type, CustomerContraintValue = Filter("C1") } });
            // Reads a line's current constraint id so that the edit can send it back with the new
            // filter.
            async Task<object> Constraint(decimal line) => await Scalar("SELECT CUSTOMER_CONSTRAINT_ID FROM grid_port_rule_detail WHERE GRID_PORT_RULE_ID = @r AND LINE_ID = @l", ("@r", rule), ("@l", line));

            await client.Post("GridPortRuleAppService/EditDetail", new { data = new { GRID_PORT_RULE_ID = rule, LINE_ID = 1m, GRID_PORT_TYPE = "A", CUSTOMER_CONSTRAINT_ID = await Constraint(1m), CustomerContraintValue = "[]" } });
            await client.Post("GridPortRuleAppService/EditDetail", new { data = new { GRID_PORT_RULE_ID = rule, LINE_ID = 2m, GRID_PORT_TYPE = "B", CUSTOMER_CONSTRAINT_ID = await Constraint(2m), CustomerContraintValue = Filter("C2") } });

            // IS NULL reads as 1 or 0, and the LEFT JOIN leaves VALUE empty when there is no
            // constraint row, giving "A|1|" for the cleared line and "B|0|C2" for the changed one.
            Assert.Equal(new[] { "A|1|", "B|0|C2" }, await Rows("SELECT d.GRID_PORT_TYPE, d.CUSTOMER_CONSTRAINT_ID IS NULL, c.VALUE FROM grid_port_rule_detail d LEFT JOIN constraints_detail c ON c.CONSTRAINT_ID = d.CUSTOMER_CONSTRAINT_ID WHERE d.GRID_PORT_RULE_ID = @r ORDER BY d.LINE_ID", ("@r", rule)));
        }

        [Fact]
        public async Task S3_consolidation_location_rules_keep_their_names()
        {
            var client = host.Client;
            var (first, second) = (Key("LR"), Key("LR"));
            await client.Post("LocationConvergeRuleService/Create", new { rule = new { LOC_CONVERGE_RULE_ID = first, LOC_CONVERGE_RULE_NAME = "by carrier", IS_ACTIVE = "Y" } });
            await client.Post("LocationConvergeRuleService/Create", new { rule = new { LOC_CONVERGE_RULE_ID = second, LOC_CONVERGE_RULE_NAME = "by route", IS_ACTIVE = "N" } });
            // The boolean ORDER BY puts the first rule ahead of the second.
            Assert.Equal(new[] { "by carrier|Y", "by route|N" },
                await Rows("SELECT LOC_CONVERGE_RULE_NAME, IS_ACTIVE FROM location_converge_rule WHERE LOC_CONVERGE_RULE_ID IN (@a, @b) ORDER BY LOC_CONVERGE_RULE_ID = @b", ("@a", first), ("@b", second)));
        }

        [Fact]
        public async Task S3_count_difference_rules_keep_their_matching_flags()
        {
            // The two rules swap their overage and shortage flags and their match dimension, so a
            // column mix-up would show.
            await SavedAndFound("InvCountDiffRuleService/SaveInvCountDiffRule", "InvCountDiffRuleService/GetInvCountDiffRuleEditDTOById", "InvCountDiffRuleId", "INVCOUNT_DIFF_RULE_ID", "inv_count_difference_rule",
                new { IS_ACTIVE = "Y", IS_OVERAGE_EARLIEST = "Y", IS_SHORTAGE_LATELY = "N", OVERAGE_LOT_MATCH_DIMENSION = "LOT" },
                new { IS_ACTIVE = "Y", IS_OVERAGE_EARLIEST = "N", IS_SHORTAGE_LATELY = "Y", OVERAGE_LOT_MATCH_DIMENSION = "SKU" });
        }

        [Fact]
        public async Task S3_period_setting_is_created_and_refused_without_an_execution_time()
        {
            var client = host.Client;
            var period = Key("PD");
            await client.Post("PeriodSettingService/Create", new { PERIOD_SETTING_ID = period, EXEC_PERIOD = "DAY", EXEC_TIME = "08:00" });
            // Get reads the setting back by id, and EXEC_TIME must come back unchanged as "08:00".
            Assert.Equal("08:00", (string)(await client.Post("PeriodSettingService/Get", new { periodSettingId = period }))["EXEC_TIME"]);

            // Same period, no EXEC_TIME: the refusal text must name that field.
            var (ok, text) = await client.TryPost("PeriodSettingService/Create", new { PERIOD_SETTING_ID = Key("PD"), EXEC_PERIOD = "DAY" });
            Assert.False(ok);
            Assert.Contains("EXEC_TIME", text);
        }

        [Fact]
        public async Task S4_barcode_and_serial_rules_are_saved_with_their_fields()
        {
            await SavedAndFound("BarcodeRuleService/SaveBarcodeRule", "BarcodeRuleService/GetBarcodeRuleEditDTOById", "BarcodeRuleId", "BARCODE_RULE_ID", "barcode_rule",
                new { IS_ACTIVE = "Y", IS_DEFAULT = "N" }, new { IS_ACTIVE = "N", IS_DEFAULT = "N" });
            // SERIAL_LENGTH is sent as a string because SavedAndFound compares string renderings
            // of each column.
            await SavedAndFound("SerialRuleService/SaveSerialRule", "SerialRuleService/GetSerialRuleEditDTOById", "SerialRuleId", "SERIAL_RULE_ID", "serial_rule",
                new { SERIAL_RULE_NAME = "ten digits", SERIAL_LENGTH = "10", SERIAL_PREFIX = "SN", IS_CHECK = "Y" },
                new { SERIAL_RULE_NAME = "twelve digits", SERIAL_LENGTH = "12", SERIAL_PREFIX = "XS", IS_CHECK = "N" });
        }

        [Fact]
        public async Task S4_label_generate_rules_are_created_once_per_label_type()
        {
            var client = host.Client;
            var (first, second) = (Key("LG"), Key("LG"));
            // Each rule gets its own fresh label type, because a second rule for a type already in
            // use is refused.
            var (type, otherType) = (Key("T"), Key("T"));
            await client.Post("LabelGenerateRuleService/Create", new { LABEL_RULE_ID = first, LABEL_RULE_NAME = "pallet labels", LABEL_RULE_TYPE = type, LABEL_ALPHA_PREFIX = "PL", LEADING_ZEROS = "Y", TOTAL_LENGTH = 10m });
            await client.Post("LabelGenerateRuleService/Create", new { LABEL_RULE_ID = second, LABEL_RULE_NAME = "case labels", LABEL_RULE_TYPE = otherType, LABEL_ALPHA_PREFIX = "CL", LEADING_ZEROS = "N", TOTAL_LENGTH = 8m });
            Assert.Equal(new[] { $"pallet labels|{type}|PL|10", $"case labels|{otherType}|CL|8" },
                await Rows("SELECT LABEL_RULE_NAME, LABEL_RULE_TYPE, LABEL_ALPHA_PREFIX, TOTAL_LENGTH FROM label_generate_rule WHERE LABEL_RULE_ID IN (@a, @b) ORDER BY LABEL_RULE_ID = @b", ("@a", first), ("@b", second)));

            // Reusing the first rule's type must fail with the code Setting_000654 in the response
            // text.
            var (ok, text) = await client.TryPost("LabelGenerateRuleService/Create", new { LABEL_RULE_ID = Key("LG"), LABEL_RULE_NAME = "again", LABEL_RULE_TYPE = type });
            Assert.False(ok);
            Assert.Contains("Setting_000654", text);
        }

        [Fact]
        public async Task S5_operation_check_rule_is_saved_and_found_and_refused_without_a_name()
        {
            var client = host.Client;
            var rule = Key("OC");
            Assert.True((bool)await client.Post("OperationCheckRuleService/Save", new { OPERATION_RULE_ID = rule, OPERATION_RULE_NAME = "check " + rule }));
            // The name is read back through Get, keyed by ruleId.
            Assert.Equal("check " + rule, (string)(await client.Post("OperationCheckRuleService/Get", new { ruleId = rule }))["OPERATION_RULE_NAME"]);

            // A save without OPERATION_RULE_NAME must fail with that field named in the text.
            var (ok, text) = await client.TryPost("OperationCheckRuleService/Save", new { OPERATION_RULE_ID = Key("OC") });
            Assert.False(ok);
            Assert.Contains("OPERATION_RULE_NAME", text);
        }

        [Fact]
        public async Task S5_custom_data_sources_keep_their_container_and_positions_and_are_audited()
        {
            var client = host.Client;
            // The CUSTOM_DATA_SOURCE number sequence is created only when missing; Create answers
            // with a generated id, and on later runs the existing row is left as it is.
            if (await Scalar("SELECT KEY_NAME FROM next_number_gen WHERE KEY_NAME = 'CUSTOM_DATA_SOURCE'") == null)
                await client.Post("NextNumberGenService/SaveNextNumberGen", new { KEY_NAME = "CUSTOM_DATA_SOURCE", ALPHA_PREFIX = "CD", LEADING_ZEROS = "Y", TOTAL_LENGTH = 10 });
            var (first, second) = (Key("LPN"), Key("LPN"));
            var firstId = (string)await client.Post("CustomDataSourceAppService/Create", new { order = new { LPN_CONTAINER_ID = first, FROM_POSITION = "A-01", TO_POSITION = "B-01" } });
            var secondId = (string)await client.Post("CustomDataSourceAppService/Create", new { order = new { LPN_CONTAINER_ID = second, FROM_POSITION = "A-02", TO_POSITION = "B-02" } });
            // Only the first source is audited; the reply holds one entry for it, which must say
            // IS_OK "Y".
            var audited = (JArray)await client.Post("CustomDataSourceAppService/AuditAsPossible", new { orderIds = new[] { firstId } });
            Assert.Equal("Y", (string)Assert.Single(audited)["IS_OK"]);
            // STATUS is 1 for the audited source and 0 for the other, and DATA_SOURCE is 0 for
            // both.
            Assert.Equal(new[] { $"{first}|A-01|B-01|0|1", $"{second}|A-02|B-02|0|0" },
                await Rows("SELECT LPN_CONTAINER_ID, FROM_POSITION, TO_POSITION, DATA_SOURCE, STATUS FROM custom_data_source WHERE CUSTOM_DATA_SOURCE_ID IN (@a, @b) ORDER BY CUSTOM_DATA_SOURCE_ID = @b", ("@a", firstId), ("@b", secondId)));

            // A source without TO_POSITION must be refused with that field named.
            var (ok, text) = await client.TryPost("CustomDataSourceAppService/Create", new { order = new { LPN_CONTAINER_ID = Key("LPN"), FROM_POSITION = "A-03" } });
            Assert.False(ok);
            Assert.Contains("TO_POSITION", text);
        }

        [Fact]
        public async Task S5_sku_mutex_rule_and_its_numbered_lines_are_saved_and_a_line_without_condition_refused()
        {
            var client = host.Client;
            var rule = Key("MX");
            await client.Post("SkuMutexRuleService/Create", new { rule = new { SKU_MUTEX_RULE_ID = rule, SKU_MUTEX_RULE_NAME = "food apart from chemicals", IS_ACTIVE = "Y" } });
            // Lines are created without LINE_ID; the check below expects them numbered 1 and 2 in
            // creation order.
            await client.Post("SkuMutexRuleService/CreateDetail", new { ruleDetail = new { SKU_MUTEX_RULE_ID = rule, SKU_MUTEX_TYPE = "CLASS", SKU_CLASS_ID = "FOOD", SKU_CLASS_ID2 = "CHEM" } });
            await client.Post("SkuMutexRuleService/CreateDetail", new { ruleDetail = new { SKU_MUTEX_RULE_ID = rule, SKU_MUTEX_TYPE = "TEMPERATURE", TEMPERATURE_PSC = "COLD" } });
            Assert.Equal("food apart from chemicals|Y", Assert.Single(await Rows("SELECT SKU_MUTEX_RULE_NAME, IS_ACTIVE FROM sku_mutex_rule WHERE SKU_MUTEX_RULE_ID = @id", ("@id", rule))));
            // Columns a line did not send come back empty, which is why the expected rows have
            // adjacent pipes.
            Assert.Equal(new[] { "1|CLASS|FOOD|CHEM|", "2|TEMPERATURE|||COLD" },
                await Rows("SELECT LINE_ID, SKU_MUTEX_TYPE, SKU_CLASS_ID, SKU_CLASS_ID2, TEMPERATURE_PSC FROM sku_mutex_rule_detail WHERE SKU_MUTEX_RULE_ID = @id ORDER BY LINE_ID", ("@id", rule)));

            // A CLASS line without either class id must be refused.
            var (ok, _) = await client.TryPost("SkuMutexRuleService/CreateDetail", new { ruleDetail = new { SKU_MUTEX_RULE_ID = rule, SKU_MUTEX_TYPE = "CLASS" } });
            Assert.False(ok);
            // COUNT(*) comes back as a long, so the expected value is 2L; the refused line left
            // the count at 2.
            Assert.Equal(2L, await Scalar("SELECT COUNT(*) FROM sku_mutex_rule_detail WHERE SKU_MUTEX_RULE_ID = @id", ("@id", rule)));
        }

        [Fact]
        public async Task S5_bom_validation_rule_and_its_lines_keep_their_modules_steps_and_methods()
        {
            var client = host.Client;
            var rule = Key("BV");
            // Create answers with the id of the rule it stored.
            Assert.Equal(rule, (string)await client.Post("BomValidationRuleAppService/Create", new { rule = new { BOM_VALIDATION_RULE_ID = rule, BOM_VALIDATION_RULE_NAME = "kits", IS_ACTIVE = "Y" } }));
            // Details are posted inside a "rule" wrapper, without LINE_ID.
            await client.Post("BomValidationRuleAppService/CreateDetail", new { rule = new { BOM_VALIDATION_RULE_ID = rule, ORDER_TYPE = "SO", BOM_VALIDATION_MODULE = "OUT", BOM_VALIDATION_STEP = "PICK", BOM_VALIDATION_METHOD = "FULLSET", IS_ACTIVE = "Y" } });
            await client.Post("BomValidationRuleAppService/CreateDetail", new { rule = new { BOM_VALIDATION_RULE_ID = rule, ORDER_TYPE = "RT", BOM_VALIDATION_MODULE = "IN", BOM_VALIDATION_STEP = "RECEIVE", BOM_VALIDATION_METHOD = "PART", IS_ACTIVE = "N" } });
            Assert.Equal("kits|Y", Assert.Single(await Rows("SELECT BOM_VALIDATION_RULE_NAME, IS_ACTIVE FROM bom_validation_rule WHERE BOM_VALIDATION_RULE_ID = @id", ("@id", rule))));
            Assert.Equal(new[] { "1|SO|OUT|PICK|FULLSET|Y", "2|RT|IN|RECEIVE|PART|N" },
                await Rows("SELECT LINE_ID, ORDER_TYPE, BOM_VALIDATION_MODULE, BOM_VALIDATION_STEP, BOM_VALIDATION_METHOD, IS_ACTIVE FROM bom_validation_rule_detail WHERE BOM_VALIDATION_RULE_ID = @id ORDER BY LINE_ID", ("@id", rule)));
        }

        [Fact]
        public async Task S5_data_default_rule_and_its_lines_are_saved_with_their_fields()
        {
            var rules = await SavedAndFound("DataDefaultRuleService/SaveDataDefaultRule", "DataDefaultRuleService/GetDataDefaultRuleEditDTOById", "DataDefaultRuleId", "DATA_DEFAULT_RULE_ID", "data_default_rule",
                new { IS_ACTIVE = "Y" }, new { IS_ACTIVE = "N" });
            var client = host.Client;
            // Details name their LINE_ID, and both belong to the first data-default rule.
            Assert.True((bool)await client.Post("DataDefaultRuleService/SaveDataDefaultRuleDetail", new { DATA_DEFAULT_RULE_ID = rules[0], LINE_ID = 1m, ORDER_TYPE_SC = "PO", IS_ACTIVE = "Y" }));
            Assert.True((bool)await client.Post("DataDefaultRuleService/SaveDataDefaultRuleDetail", new { DATA_DEFAULT_RULE_ID = rules[0], LINE_ID = 2m, ORDER_TYPE_SC = "SO", IS_ACTIVE = "N" }));
            Assert.Equal(new[] { "1|PO|Y", "2|SO|N" },
                await Rows("SELECT LINE_ID, ORDER_TYPE_SC, IS_ACTIVE FROM data_default_rule_detail WHERE DATA_DEFAULT_RULE_ID = @id ORDER BY LINE_ID", ("@id", rules[0])));
        }

        [Fact]
        public async Task S6_batch_edit_rule_and_its_field_lines_are_saved_and_found()
        {
            var rule = Key("BE");
            Assert.True((bool)await host.Client.Post("BatchEditRuleService/SaveBatchEditRule", new { RULE_ID = rule, MODEL_ID = "RECEIPT", BUTTON_NAME = "edit " + rule }));
            // The lookup parameter is named ruleid; the model and button name must come back as
            // saved.
            var found = await host.Client.Post("BatchEditRuleService/GetBatchEditRuleEditDTOById", new { ruleid = rule });
            Assert.Equal("RECEIPT", (string)found["MODEL_ID"]);
            Assert.Equal("edit " + rule, (string)found["BUTTON_NAME"]);

            // Each field line gets its own RULE_LINE_ID, and both set their value by text default.
            Assert.True((bool)await host.Client.Post("BatchEditRuleService/SaveBatchEditRuleDetail", new { RULE_ID = rule, RULE_LINE_ID = 1m, FIELD_ID = "PO_ID", FIELD_NAME = "order number", SET_VALUE_WAY = "TEXT", TEXT_DEFAULT = "PO-" }));
            Assert.True((bool)await host.Client.Post("BatchEditRuleService/SaveBatchEditRuleDetail", new { RULE_ID = rule, RULE_LINE_ID = 2m, FIELD_ID = "CARRIER_ID", FIELD_NAME = "carrier", SET_VALUE_WAY = "TEXT", TEXT_DEFAULT = "SF" }));
            // The search is ordered by RULE_LINE_ID, so PO_ID comes before CARRIER_ID.
            var lines = (JArray)await host.Client.Post("BatchEditRuleService/GetBatchEditRuleDetailQueryDTOParam", new { seachParameters = Search("RULE_ID", rule, "RULE_LINE_ID"), displayReferenceText = false });
            Assert.Equal(new[] { "PO_ID|order number|PO-", "CARRIER_ID|carrier|SF" }, lines.Select(l => $"{l["FIELD_ID"]}|{l["FIELD_NAME"]}|{l["TEXT_DEFAULT"]}"));
        }

        [Fact]
        public async Task S6_batch_edit_changes_the_field_of_each_receipt_and_refuses_an_unknown_receipt()
        {
            var client = host.Client;
            var goods = InboundData.NewGoodsOfTwo();
            var receipt = await InboundData.CreateReceipt(client, goods);
            // Only fields named in fieldList are written; PO_ID changes while the other receipt
            // columns stay.
            await client.Post("ReceiptService/BatchEditReceiptFields", new { receiptList = new[] { new { RECEIPT_ID = receipt, PO_ID = "PO-NEW" } }, fieldList = new[] { "PO_ID" } });
            // The owner and the receipt type PO must be unchanged after the edit.
            Assert.Equal(new[] { $"PO-NEW|{goods.Owner}|PO" }, await Rows("SELECT PO_ID, OWNER_ID, RECEIPT_TYPE_SC FROM receipt WHERE RECEIPT_ID = @id", ("@id", receipt)));

            // A receipt id that does not exist must be refused with Inbound_000227 in the response
            // text.
            var (ok, text) = await client.TryPost("ReceiptService/BatchEditReceiptFields", new { receiptList = new[] { new { RECEIPT_ID = Key("RC"), PO_ID = "PO-NEW" } }, fieldList = new[] { "PO_ID" } });
            Assert.False(ok);
            Assert.Contains("Inbound_000227", text);
        }

        /// <summary>
        /// ShippingService.BatchEditShippingOrderFields writes the fields it is given on each order and keeps the others
        /// (owner, order type, the transport's carton count); an edit sent without its rules' field list works as one with no rules;
        /// a zero given is stored on the order and on its transport as it is logged.
        /// </summary>
        [Fact]
        public async Task S6_batch_edit_changes_the_given_fields_of_two_shipping_orders_keeps_the_others_and_stores_a_zero()
        {
            var data = await OutboundData.Create(host);
            var orders = new[] { Key("SO"), Key("SO") };
            // Each order starts with CONTAINER_QTY 4 and gross weight 12.5 and has two detail
            // lines, one per SKU.
            foreach (var order in orders)
                await data.Post("ShippingOrderService/CreateOrder", new { SHIPPING_ORDER_ID = order, OWNER_ID = data.Owner, ORDER_TYPE_SC = OutboundData.OrderType, CONTAINER_QTY = 4m, TOTAL_GROSS_WGT = 12.5m,
                    ShippingOrderDetailList = new[] { new { SKU_ID = data.Sku, ORDER_QTY = 2m }, new { SKU_ID = data.Sku2, ORDER_QTY = 3m } } });
            // Reused for the read after both edits; it covers only this owner's orders.
            const string read = "SELECT SHIPPING_ORDER_ID, OWNER_ID, ORDER_TYPE_SC, PRIORITY, CUSTOMER_ID FROM shipping_order WHERE OWNER_ID = @o ORDER BY SHIPPING_ORDER_ID";

            // The first edit sets PRIORITY 7 and CUSTOMER_ID C1 on both orders and sends an empty
            // fieldInfoList.
            await host.Client.Post("ShippingService/BatchEditShippingOrderFields", new { shippingOrderList = orders.Select(o => new { SHIPPING_ORDER_ID = o, PRIORITY = "7", CUSTOMER_ID = "C1" }), fieldList = new[] { "PRIORITY", "CUSTOMER_ID" }, fieldInfoList = new object[0] });
            // The second edit sends no fieldInfoList and sets only the first order's priority to
            // 9.
            await host.Client.Post("ShippingService/BatchEditShippingOrderFields", new { shippingOrderList = new[] { new { SHIPPING_ORDER_ID = orders[0], PRIORITY = "9" } }, fieldList = new[] { "PRIORITY" } });

            // Expected: the first order has priority 9 and the second 7, and both keep the owner,
            // the order type and C1.
            Assert.Equal(orders.OrderBy(o => o).Select(o => $"{o}|{data.Owner}|{OutboundData.OrderType}|{(o == orders[0] ? 9 : 7)}|C1"), await Rows(read, ("@o", data.Owner)));
            // The transports keep the carton count 4 through both edits; each order has one
            // transport row.
            Assert.Equal(new[] { "4", "4" }, await Rows("SELECT CONTAINER_QTY FROM shipping_transport WHERE SHIPPING_ORDER_ID IN (@a, @b)", ("@a", orders[0]), ("@b", orders[1])));

            // A zero is stored as it is logged: on the order (its weight) and on its transport (the carton count).
            await host.Client.Post("ShippingService/BatchEditShippingOrderFields", new { shippingOrderList = orders.Select(o => new { SHIPPING_ORDER_ID = o, TOTAL_GROSS_WGT = 0m, CONTAINER_QTY = 0m }), fieldList = new[] { "TOTAL_GROSS_WGT", "CONTAINER_QTY" } });
            // The join pairs each order with its transport, and both the weight and the carton
            // count must read 0.
            Assert.Equal(orders.OrderBy(o => o).Select(o => $"{o}|0|0"), await Rows("SELECT o.SHIPPING_ORDER_ID, o.TOTAL_GROSS_WGT, t.CONTAINER_QTY FROM shipping_order o JOIN shipping_transport t ON t.SHIPPING_ORDER_ID = o.SHIPPING_ORDER_ID WHERE o.OWNER_ID = @o ORDER BY o.SHIPPING_ORDER_ID", ("@o", data.Owner)));
            // In MySQL LIKE, [ and ] are plain characters, so the pattern matches the logged
            // "CONTAINER_QTY[4.000000->0]"; the count of 2 expects one such log row per order.
            Assert.Equal(2, (await Rows("SELECT OPERATION_LOG FROM shipping_operation WHERE SHIPPING_ORDER_ID IN (@a, @b) AND OPERATION_LOG LIKE '%CONTAINER_QTY[4.000000->0]%'", ("@a", orders[0]), ("@b", orders[1]))).Count);
        }

        [Fact]
        public async Task S3_the_sku_filters_of_a_sku_container_rule_line_are_listed_with_their_owner_skus()
        {
            var client = host.Client;
            var owner = await Owner(client);
            // The SKUs are sorted so that they match the listing, which is ordered by SKU_ID.
            var skus = new[] { await Sku(client, owner), await Sku(client, owner) }.OrderBy(s => s).ToArray();
            var rule = Key("SC");
            await client.Post("SkuContainerRuleService/Create", new { SKU_CONTAINER_RULE_ID = rule, SKU_CONTAINER_RULE_NAME = "by box", IS_ACTIVE = "Y" });
            // CreateDetail answers with the new line id as a string, which is parsed so it can be
            // compared with the integer LINE_ID in the listing.
            var line = int.Parse((string)await client.Post("SkuContainerRuleService/CreateDetail", new { SKU_CONTAINER_RULE_ID = rule, CONTAINER_ID = "BOX", CONTAINER_TYPE = "BOX" }));

            // Both filters are sent in one call; the reply carries one IS_OK per filter.
            var created = (JArray)await client.Post("SkuContainerRuleService/CreateSkuFilter", new { skuFilterList = skus.Select(sku => new { SKU_CONTAINER_RULE_ID = rule, LINE_ID = line, OWNER_ID = owner, SKU_ID = sku }) });

            Assert.Equal(new[] { "Y", "Y" }, created.Select(r => (string)r["IS_OK"]));
            var listed = (JArray)await client.Post("SkuContainerRuleService/SearchSkuFilter", Search("SKU_CONTAINER_RULE_ID", rule, "SKU_ID"));
            Assert.Equal(skus, listed.Select(l => (string)l["SKU_ID"]));
            // Every listed filter must keep the owner and the line it was created under.
            Assert.All(listed, l => Assert.Equal((owner, line), ((string)l["OWNER_ID"], (int)l["LINE_ID"])));
        }

        /// <summary>
        /// ConsumablesMatchRuleService.DeleteDetail deletes the detail of the rule it is given and refuses the detail of
        /// another rule, which keeps it.
        /// </summary>
        [Fact]
        public async Task S5_a_consumables_rule_deletes_its_own_detail_and_refuses_the_detail_of_another_rule()
        {
            var client = host.Client;
            var (rule, other) = (Key("CM"), Key("CM"));
            var details = new List<string>();
            foreach (var id in new[] { rule, other })
            {
                await client.Post("ConsumablesMatchRuleService/Create", new { entity = new { CONSUMABLES_MATCH_RULE_ID = id, CONSUMABLES_MATCH_RULE_NAME = "cartons " + id } });
                // CreateDetail answers with the new detail's GUID; index 0 belongs to the first
                // rule, index 1 to the other.
                details.Add((string)await client.Post("ConsumablesMatchRuleService/CreateDetail", new { entity = new { CONSUMABLES_MATCH_RULE_ID = id, CONSUMABLES_REGIRST_PROCESS = "PACK", CONSUMABLES_REGIRST_TYPE = "BOX" } }));
            }

            // Deleting the other rule's detail while naming the first rule must fail and leave
            // that detail in place.
            var (ok, _) = await client.TryPost("ConsumablesMatchRuleService/DeleteDetail", new { id = rule, guid = details[1] });
            Assert.False(ok);
            await client.Post("ConsumablesMatchRuleService/DeleteDetail", new { id = rule, guid = details[0] });

            // Only the other rule's detail survives, with its GUID, process and type unchanged.
            Assert.Equal(new[] { $"{other}|{details[1]}|PACK|BOX" },
                await Rows("SELECT CONSUMABLES_MATCH_RULE_ID, GUID, CONSUMABLES_REGIRST_PROCESS, CONSUMABLES_REGIRST_TYPE FROM consumables_match_rule_detail WHERE CONSUMABLES_MATCH_RULE_ID IN (@a, @b)", ("@a", rule), ("@b", other)));
        }

        /// <summary>
        /// BarcodeRuleService.GetBarcodeCheckAnalysis with the owner's barcode rule whose line parses through the stored
        /// Cat#/Lot# parser (TordatixBarcodeAnalysis): each of two scans gives the owner and SKU of its factory code and its lot.
        /// </summary>
        [Fact]
        public async Task S4_cat_lot_barcodes_scanned_under_the_owners_customized_rule_give_the_sku_of_their_factory_code()
        {
            var client = host.Client;
            var owner = await Owner(client);
            var skus = new[] { await Sku(client, owner), await Sku(client, owner) };
            var (rule, function) = (Key("BR"), Key("CF"));
            Assert.True((bool)await client.Post("BarcodeRuleService/SaveBarcodeRule", new { BarcodeRuleDto = new { BARCODE_RULE_ID = rule, IS_ACTIVE = "Y", IS_DEFAULT = "N" } }));
            // The SKU_ID line uses CustomizedFunction process logic and names its parser by the
            // fresh function code.
            Assert.True((bool)await client.Post("BarcodeRuleService/SaveBarcodeRuleDetail", new { DetailDto = new { BARCODE_RULE_ID = rule, BARCODE_FIELD = "SKU_ID", IS_ACTIVE = "Y", PROCESS_LOGIC_SC = "CustomizedFunction", RULE_CALL_NAME = function } }));
            // Maps that code to the TordatixBarcodeAnalysis call name, so the detail resolves to
            // that parser.
            await Execute("INSERT INTO customized_function (FUNCTION_CODE, CALL_NAME, CALL_TABLE, FUNCTION_TYPE, IS_ACTIVE) VALUES (@f, 'TordatixBarcodeAnalysis', 'BARCODE_RULE_DETAIL', 'CustomizedFunction', 'Y')", ("@f", function));
            // The owner is given the rule, and each of the owner's SKUs gets FACTORY_ID "F" plus
            // its SKU_ID, e.g. SKU S1 gets FS1.
            await Execute("UPDATE owner SET BARCODE_RULE_ID = @r WHERE OWNER_ID = @o; UPDATE sku SET FACTORY_ID = CONCAT('F', SKU_ID) WHERE OWNER_ID = @o", ("@r", rule), ("@o", owner));

            foreach (var (sku, lot) in new[] { (skus[0], "L1"), (skus[1], "L2") })
            {
                // For SKU S1 and lot L1 the scan is "Cat#FS1Lot#L1Exp2030", which must give owner,
                // S1 and L1; the text after the lot is not part of LOT.
                var parsed = await client.Post("BarcodeRuleService/GetBarcodeCheckAnalysis", new { ownerid = owner, barcodetype = "SKU_ID", businesstype = "", barcode = $"Cat#F{sku}Lot#{lot}Exp2030" });
                Assert.Equal((owner, sku, lot), ((string)parsed["OWNER_ID"], (string)parsed["SKU_ID"], (string)parsed["LOT"]));
            }
        }
    }
}
