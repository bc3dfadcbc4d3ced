/*
 * Drives the warehouse's analysis and labour services end to end over HTTP. Each test seeds its
 * own rows with SQL through Execute, calls a service entry point with an anonymous JSON body, and
 * checks the outcome with Scalar, Rows or the records SuiteStore holds for the job manager, event
 * log and attachments. The database and SuiteStore are shared by every test, so each test builds
 * its ids with Key and filters its checks by them; counts are always scoped to the test's own
 * rule, owner, area or order. The first class calls the analyses directly. The second runs against
 * the program host, where jobs fire on the EVERY2S timer, so it creates the rule first, then its
 * data, and polls for the result.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Quantum.FrameWorkCore.FileEx;
using Quantum.FrameWorkCore.FileEx.QuantumFile;
using SCM.Configration.DTO.Edit;
using SCM.StandIns;
using SCM.WebWork.DTO.Edit;
using Newtonsoft.Json.Linq;
using Xunit;
using static SCM.WMS7.Tests.Jobs.MasterData;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// Analysis and labour jobs (JOBS.md A1-A5, L1-L4) over HTTP: each rule or setting is saved through the
    /// job's entry point and read back through the service's own query or the database.
    /// </summary>
    [Collection("host")]
    public class AnalysisLabourJobTests
    {
        /// <summary>
        /// One instance for the whole "host" collection, as xUnit injects collection fixtures;
        /// every request in this class goes through its Client.
        /// </summary>
        private readonly HostFixture host;

        public AnalysisLabourJobTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>The job and trigger the job manager's stand-in keeps for a rule (JOB_NAME ends in the rule id).</summary>
        private static (QrtzJobDetailsEditDTO job, QrtzTriggersEditDTO trigger, string status) KeptJob(string ruleId)
        {
            // The "-" before the rule id stops a rule id from matching the tail of a longer id:
            // "-EW1" does not end "X-XEW1". SingleOrDefault throws if two kept jobs end the same
            // way, and gives null when none does (after Delete).
            var job = SuiteStore.All<QrtzJobDetailsEditDTO>().SingleOrDefault(j => j.JOB_NAME.EndsWith("-" + ruleId));
            // The trigger is found through the job's name, so a missing job gives no trigger to
            // compare against.
            var trigger = SuiteStore.All<QrtzTriggersEditDTO>().SingleOrDefault(t => t.JOB_NAME == job?.JOB_NAME);
            // Status is the ScheduleJobStatus of the same job name, or null if none is kept; P3
            // reads it as "N" after a pause and "Y" after a restart.
            return (job, trigger, SuiteStore.All<ScheduleJobStatus>().SingleOrDefault(s => s.JobName == job?.JOB_NAME)?.Status);
        }

        /// <summary>
        /// Module and type are fixed at Inv and Expire. Only the id, timer and active flag vary,
        /// with active defaulting to "Y", so P3 can pause the rule by passing "N".
        /// </summary>
        private static object WarningRule(string id, string timer, string active = "Y") =>
            new { EARLY_WARNING_RULE_ID = id, EARLY_WARNING_MODULE = "Inv", EARLY_WARNING_TYPE = "Expire", TIMER_ID = timer, IS_ACTIVE = active };

        [Fact]
        public async Task A1_an_early_warning_rule_gets_a_scheduled_job_on_its_configured_timer_and_an_unknown_timer_is_refused()
        {
            var id = Key("EW");
            await host.Client.Post("EarlyWarningRuleAppService/Create", WarningRule(id, "DAILY"));
            // The rule row keeps the timer id as given; the trigger is read separately below.
            Assert.Equal("DAILY", await Scalar("SELECT TIMER_ID FROM early_warning_rule WHERE EARLY_WARNING_RULE_ID = @id", ("@id", id)));
            // The trigger comes from the configuration service's timer (host settings Suite:TriggerSettings).
            var (job, trigger, _) = KeptJob(id);
            // The job is tied back to its rule only through the RULE_ID job parameter.
            Assert.Equal(id, job.JobParameters["RULE_ID"]);
            Assert.Equal("CRON", trigger.TRIGGER_TYPE);
            // A Quartz cron expression with a leading seconds field: second 0, minute 0, hour 2,
            // any day of month, any month, no day of week. That is once a day at 02:00.
            Assert.Equal("0 0 2 * * ?", trigger.CRON_EXPRESSION);

            var other = Key("EW");
            // TryPost returns whether the call succeeded plus the response text, so a refusal can
            // be asserted instead of thrown.
            var (ok, text) = await host.Client.TryPost("EarlyWarningRuleAppService/Create", WarningRule(other, "NOTIMER"));
            Assert.False(ok);
            Assert.Contains("NOTIMER", text);
            // Scalar gives null when no row matches, which proves the refused rule was not stored
            // at all.
            Assert.Null(await Scalar("SELECT TIMER_ID FROM early_warning_rule WHERE EARLY_WARNING_RULE_ID = @id", ("@id", other)));
        }

        [Fact]
        public async Task A1_the_analysis_stores_the_stock_of_a_traded_sku_below_its_safety_threshold_and_not_the_other()
        {
            var owner = Key("O");
            // The stock quantities 3 and 20 sit on either side of the threshold 10 set below, so
            // exactly one SKU should be reported.
            var skus = new[] { (Key("S"), 3m), (Key("S"), 20m) };
            var id = Key("EW");
            // OWNER_ID limits the SkuSafeInv analysis to this test's owner, keeping other tests'
            // stock out of the count checked at the end.
            await host.Client.Post("EarlyWarningRuleAppService/Create", new { EARLY_WARNING_RULE_ID = id, EARLY_WARNING_MODULE = "Inv", EARLY_WARNING_TYPE = "SkuSafeInv", TIMER_ID = "DAILY", IS_ACTIVE = "Y", OWNER_ID = owner });
            // The line reads as "report INV_QTY when it is less than 10, summed per SKU". The
            // threshold travels as the string "10", and the check queries it as text.
            await host.Client.Post("EarlyWarningRuleAppService/CreateDetail", new { EARLY_WARNING_RULE_ID = id, COMPARE_FIELD = "INV_QTY", THRESHOLD_OPERATION = "Less", THRESHOLD_BEGIN_VALUE = "10", SUMMARY_DIMENSION = "Sku" });
            Assert.Equal("INV_QTY", await Scalar("SELECT COMPARE_FIELD FROM early_warning_rule_detail WHERE EARLY_WARNING_RULE_ID = @id AND THRESHOLD_BEGIN_VALUE = '10' AND SUMMARY_DIMENSION = 'Sku'", ("@id", id)));

            // The analysis looks at the SKUs whose stock moved since the rule's job last ran (a new job runs at once).
            await Task.Delay(1500);
            // The owner row, with SKU_OWNER_ID equal to itself, is inserted before its SKUs and
            // stock for warehouse T1.W1.
            await Execute("INSERT INTO owner (OWNER_ID, OWNER_NAME, SKU_OWNER_ID, WH_ID, IS_ACTIVE) VALUES (@o, @o, @o, 'T1.W1', 'Y')", ("@o", owner));
            foreach (var (sku, qty) in skus)
            {
                // Only the columns needed for an insert are filled; the numeric SKU fields are all
                // 0 because the analysis reads just the stock below.
                await Execute("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, WH_ID, IS_ACTIVE, GROSS_WEIGHT, NET_WEIGHT, SKU_UDF3, SKU_UDF9, STD_GROSS_WGT, STD_NET_WGT, TARE_WGT, TARE_WGT_UOM) VALUES (@o, @s, @s, 'P', 'T1.W1', 'Y', 0, 0, 0, 0, 0, 0, 0, 0)", ("@o", owner), ("@s", sku));
                // One lot/location row per SKU carries the whole quantity in INV_QTY, with every
                // other quantity at 0 and status 'OK'.
                await Execute("INSERT INTO inv_lot_loc_lpn_case (LOT, KEY_LOT, LOC, LPN_ID, CASE_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, PUTAWAY_QTY, STOCKUP_QTY, TAKEUP_QTY, BATCH, STATUS, LOT_ATTR28, LOT_ATTR29, LOT_ATTR30, WH_ID, CREATED_DATE)"
                    + " VALUES (@l, @l, 'L1', '*', '*', @o, @o, @s, @q, 0, 0, 0, 0, 0, 0, 0, 'OK', 0, 0, 0, 'T1.W1', NOW())", ("@l", Key("LOT")), ("@o", owner), ("@s", sku), ("@q", qty));
                // An inv_trans row stamped NOW() marks the SKU's stock as moved, which is how the
                // analysis picks its candidates; without it neither SKU would be looked at.
                await Execute("INSERT INTO inv_trans (TRANS_ID, OWNER_ID, SKU_ID, TRANS_DATE) VALUES (@t, @o, @s, NOW())", ("@t", Key("T")), ("@o", owner), ("@s", sku));
            }

            // The analysis is called directly rather than waiting for the DAILY trigger.
            await host.Client.Post("EarlyWarningRuleAppService/Analysis", new { ruleId = id });
            // 3 is less than 10, so the first SKU's row carries INV_QTY 3.
            Assert.Equal(3m, await Scalar("SELECT INV_QTY FROM early_warning_result_inv WHERE EARLY_WARNING_RULE_ID = @id AND OWNER_ID = @o AND SKU_ID = @s", ("@id", id), ("@o", owner), ("@s", skus[0].Item1)));
            // One row for the whole rule shows that the SKU holding 20 was left out.
            Assert.Equal(1L, await Scalar("SELECT COUNT(*) FROM early_warning_result_inv WHERE EARLY_WARNING_RULE_ID = @id", ("@id", id)));
        }

        [Fact]
        public async Task A1_a_rules_notice_mails_its_results_as_an_excel_file_put_on_the_ftp_server_and_logs_the_event()
        {
            // The analysis's output (results of two owners, as A1's analysis test stores them)
            // and a notice line by e-mail with the results as a file (CreateNotice).
            var id = Key("EW");
            // The template's module and type (Inv, Expire) match the rule built by WarningRule, so
            // the notice can use it.
            var template = Key("NT");
            // The address is built from the rule id, so the e-mail process found below can only
            // belong to this test.
            var email = id + "@example.com";
            var owners = new[] { Key("O"), Key("O") };
            await host.Client.Post("EarlyWarningRuleAppService/Create", WarningRule(id, "DAILY"));
            await host.Client.Post("EarlyWarningRuleAppService/CreateNoticeTemplate", new
            {
                NOTICE_TEMPLATE_ID = template, NOTICE_TEMPLATE_NAME = "template " + template, EARLY_WARNING_MODULE = "Inv", EARLY_WARNING_TYPE = "Expire", EMAIL_TITLE = "expiring", NOTICE_CONTENT = "see file"
            });
            // The template id is stored in the column NOTICE_TEMPLATE, not NOTICE_TEMPLATE_ID as
            // in the request body.
            Assert.Equal("template " + template, await Scalar("SELECT NOTICE_TEMPLATE_NAME FROM early_warning_notice_template WHERE NOTICE_TEMPLATE = @t AND EMAIL_TITLE = 'expiring'", ("@t", template)));
            // NOTICE_FORM "File" sends the results as an attachment, which is what
            // IS_SEND_ATTACHMENT "SendByFile" checks further down.
            await host.Client.Post("EarlyWarningRuleAppService/CreateNotice", new { EARLY_WARNING_RULE_ID = id, NOTICE_EMAIL = email, NOTICE_FORM = "File", NOTICE_MODE = "Email", NOTICE_TEMPLATE = template });
            // Results for two owners are written straight into early_warning_result_inv, so the
            // notice is tested apart from the analysis.
            foreach (var owner in owners)
                await Execute("INSERT INTO early_warning_result_inv (GUID, EARLY_WARNING_RULE_ID, EARLY_WARNING_RULE_LINE_ID, OWNER_ID, AVAILABLE_QTY) VALUES (@g, @id, 1, @o, 3)",
                    ("@g", Key("RG")), ("@id", id), ("@o", owner));

            // The notice reads this rule's stored results, writes the file, uploads it and logs
            // the event.
            await host.Client.Post("EarlyWarningRuleAppService/Notice", new { ruleId = id });

            // The event log of the notice names the uploaded attachment; the e-mail process goes to the notice's address.
            var log = SuiteStore.All<SuiteEventLog>().Select(l => l.Log).Single(l => l.EVENT_CODE == "库存预警通知" && l.SERIALIZESTRING.Contains(id));
            // The log's MERCY_GID holds the GUID of the uploaded attachment record.
            var attachment = SuiteStore.All<AttachmentInfoEditDTO>().Single(a => a.GUID == log.MERCY_GID);
            Assert.Equal("EarlyWarning", attachment.MODULE_NAME);
            // The e-mail process is keyed by the event code plus "-PUBLIC".
            var process = SuiteStore.All<SuiteEventProcess>().Single(p => p.EsGuid == "库存预警通知-PUBLIC").Process;
            Assert.Equal(email, process.EMAIL_SENDEE);
            Assert.Equal("SendByFile", process.IS_SEND_ATTACHMENT);
            // The file on the FTP server holds every result of the rule.
            using var ftp = new QuantumFtp(await FtpInfo());
            // The download is decoded as UTF-8 and searched as text, so the check needs only each
            // owner id to appear somewhere in the file's bytes.
            var sheet = Encoding.UTF8.GetString(ftp.DownLoadBytes(attachment.FILE_PATH));
            Assert.All(owners, owner => Assert.Contains(owner, sheet));
        }

        /// <summary>The file server the configuration centre names (BaseInfo/GetFtpInfo), as FtpJobTests reads it.</summary>
        private async Task<FtpInfo> FtpInfo()
        {
            // The body {"v":""} is posted under the ConfigrationStandIn.Path prefix.
            var response = await host.Client.PostAsync(ConfigrationStandIn.Path + "BaseInfo/GetFtpInfo", new StringContent("{\"v\":\"\"}", Encoding.UTF8, "application/json"));
            // The settings are read from the response's "v" property and bound to FtpInfo with
            // Json.NET.
            return JObject.Parse(await response.Content.ReadAsStringAsync())["v"].ToObject<FtpInfo>();
        }

        [Fact]
        public async Task P3_a_rule_job_is_paused_started_and_deleted_with_its_rule()
        {
            var id = Key("EW");
            await host.Client.Post("EarlyWarningRuleAppService/Create", WarningRule(id, "DAILY"));
            // Editing the same rule with IS_ACTIVE "N" pauses its job and keeps it; KeptJob reads
            // the store afresh on every call.
            await host.Client.Post("EarlyWarningRuleAppService/Edit", WarningRule(id, "DAILY", "N"));
            Assert.Equal("N", KeptJob(id).status);
            await host.Client.Post("EarlyWarningRuleAppService/Edit", WarningRule(id, "DAILY", "Y"));
            Assert.Equal("Y", KeptJob(id).status);

            // Delete takes a list of rule ids; both the job and its trigger must then be gone from
            // the store.
            await host.Client.Post("EarlyWarningRuleAppService/Delete", new { ruleIds = new[] { id } });
            Assert.Null(KeptJob(id).job);
            Assert.Null(KeptJob(id).trigger);
        }

        [Fact]
        public async Task A2_a_kpi_rule_is_created_once_and_takes_numbered_deduct_point_lines()
        {
            var id = Key("KP");
            var rule = new
            {
                KPI_RULE_ID = id, KPI_RULE_NAME = "kpi " + id, BUSINESS_TYPE = "Receipt", QUERY_TIME_FIELD = "CREATED_DATE", QUERY_CYCLE = "Day",
                ASSESSMENT_WAY = "Score", CALCULATION_WAY = "Sum", DEDUCTION_WAY = "Point"
            };
            // On success the call returns the new rule's id.
            Assert.Equal(id, (string)await host.Client.Post("WhKPIRuleAppService/OnKeyCreateAllWhKPIInfo", rule));
            Assert.Equal("kpi " + id, await Scalar("SELECT KPI_RULE_NAME FROM wh_kpi_rule WHERE KPI_RULE_ID = @id", ("@id", id)));
            // The same body a second time is refused, and the message names the duplicate id.
            var (ok, text) = await host.Client.TryPost("WhKPIRuleAppService/OnKeyCreateAllWhKPIInfo", rule);
            Assert.False(ok);
            Assert.Contains(id, text);

            foreach (var value in new[] { 5m, 3m })
                await host.Client.Post("WhKPIRuleAppService/CreateDeductPoint", new { KPI_RULE_ID = id, DEDUCTION_VALUE = value });
            Assert.Equal(3m, await Scalar("SELECT DEDUCTION_VALUE FROM wh_kpi_rule_deduct_point WHERE KPI_RULE_ID = @id AND LINE_ID = 2", ("@id", id)));
            (ok, _) = await host.Client.TryPost("WhKPIRuleAppService/CreateDeductPoint", new { KPI_RULE_ID = Key("KP"), DEDUCTION_VALUE = 1m });
            Assert.False(ok);
        }

        [Fact]
        public async Task A3_a_sku_outbound_analysis_is_executed_only_after_its_review_and_stores_each_skus_picks()
        {
            // Create takes its id from a number rule, so one for SKU_OUTBOUND_ANALYSIS with prefix
            // "SA" is registered first.
            InboundData.NumberRule("SKU_OUTBOUND_ANALYSIS", "SA");
            // Two SKUs, each with a pick location of the analysed zone and shipped picks of the last days.
            var zone = Key("Z");
            var owner = Key("O");
            // S1 ships 4 three days ago, inside both the 7- and 30-day windows. S2 ships 6 twenty
            // days ago, inside the 30-day window only.
            foreach (var (sku, qty, days) in new[] { ("S1", 4m, 3), ("S2", 6m, 20) })
            {
                var loc = Key("L");
                // The location's usage 'PICK' and zone must match LOC_USAGE_SC and ZONE_ID of the
                // analysis for the SKU to be included.
                await Execute("INSERT INTO location (LOC, ZONE_ID, LOC_USAGE_SC) VALUES (@l, @z, 'PICK')", ("@l", loc), ("@z", zone));
                // sku_replenishment ties each SKU to its pick location in the analysed zone.
                await Execute("INSERT INTO sku_replenishment (OWNER_ID, SKU_ID, LINE_ID, LOC) VALUES (@o, @s, 1, @l)", ("@o", owner), ("@s", sku), ("@l", loc));
                // Picked and shipped quantities are equal, so a window's figure is twice the
                // quantity once both are added.
                await Execute("INSERT INTO shipping_pick_detail (PICK_ID, OWNER_ID, SKU_ID, SHIPPING_ORDER_ID, PICKED_QTY, SHIPPED_QTY, PICKED_DATE) VALUES (@p, @o, @s, @so, @q, @q, NOW() - INTERVAL @d DAY)",
                    ("@p", Key("PK")), ("@o", owner), ("@s", sku), ("@so", Key("SO")), ("@q", qty), ("@d", days));
            }
            var id = (string)await host.Client.Post("SkuOutboundAnalysisAppService/Create", new { INBOUND_TIME_RANGE = "30", PICK_TIME_RANGE = "7,30", LOC_USAGE_SC = "PICK", ZONE_ID = zone });
            // A new analysis starts at STATUS 10.
            Assert.Equal(10, await Scalar("SELECT STATUS FROM sku_outbound_analysis WHERE SKU_OUTBOUND_ANALYSIS_ID = @id", ("@id", id)));

            // Execute on an unreviewed analysis (status 10) is refused, and the message names the
            // analysis id.
            var (ok, text) = await host.Client.TryPost("SkuOutboundAnalysisAppService/Execute", new { id });
            Assert.False(ok);
            Assert.Contains(id, text);

            // ReviewAsPossible returns one result per id; the single result's IS_OK "Y" shows the
            // review went through.
            Assert.Equal("Y", (string)Assert.Single((JArray)await host.Client.Post("SkuOutboundAnalysisAppService/ReviewAsPossible", new { ids = new[] { id } }))["IS_OK"]);
            Assert.Equal("admin", await Scalar("SELECT REVIEWED_BY FROM sku_outbound_analysis WHERE SKU_OUTBOUND_ANALYSIS_ID = @id", ("@id", id)));
            // The review is also written to the status history as a STATUS 20 row.
            Assert.Equal("admin", await Scalar("SELECT EXECUTE_BY FROM sku_outbound_analysis_status WHERE SKU_OUTBOUND_ANALYSIS_ID = @id AND STATUS = 20", ("@id", id)));
            await host.Client.Post("SkuOutboundAnalysisAppService/Execute", new { id });
            // After Execute the analysis is at STATUS 30 with its execution time set.
            Assert.NotNull(await Scalar("SELECT EXECUTE_TIME FROM sku_outbound_analysis WHERE SKU_OUTBOUND_ANALYSIS_ID = @id AND STATUS = 30", ("@id", id)));

            // The analysis itself runs in the background: picked plus shipped quantities per window, one order each.
            const string picks = "SELECT PAST_DAY{0}_PICKED_QTY FROM sku_outbound_analysis_detail WHERE SKU_OUTBOUND_ANALYSIS_ID = @id AND OWNER_ID = @o AND SKU_ID = @s";
            // Polls up to 100 times at 200 ms, about 20 seconds, until S2's 30-day figure appears,
            // since the detail rows are written in the background.
            for (var i = 0; i < 100 && await Scalar(string.Format(picks, 30), ("@id", id), ("@o", owner), ("@s", "S2")) == null; i++)
                await Task.Delay(200);
            // S1 within 7 days: picked 4 plus shipped 4 gives 8.
            Assert.Equal(8m, await Scalar(string.Format(picks, 7), ("@id", id), ("@o", owner), ("@s", "S1")));
            // S2's only pick is 20 days old, so its 7-day column stays null.
            Assert.Null(await Scalar(string.Format(picks, 7), ("@id", id), ("@o", owner), ("@s", "S2")));
            // S2 within 30 days: picked 6 plus shipped 6 gives 12.
            Assert.Equal(12m, await Scalar(string.Format(picks, 30), ("@id", id), ("@o", owner), ("@s", "S2")));
            // S1 has one shipping order within 30 days, so its count is 1.
            Assert.Equal(1m, await Scalar("SELECT PAST_DAY30_IK FROM sku_outbound_analysis_detail WHERE SKU_OUTBOUND_ANALYSIS_ID = @id AND SKU_ID = 'S1'", ("@id", id)));
        }

        /// <summary>A slotting order of an area and zone is created new with the steps of the SlottingAdjStatus codes the schema ships.</summary>
        [Fact]
        public async Task A3_slotting_orders_are_created_new_with_their_steps_from_the_shipped_status_codes()
        {
            // Slotting order ids also come from a number rule, here with prefix "SJ".
            InboundData.NumberRule("SLOTTING_ADJ", "SJ");
            // Two orders in two zones show that each order gets its own zone and its own set of
            // steps.
            foreach (var zone in new[] { Key("Z"), Key("Z") })
            {
                var id = (string)await host.Client.Post("SlottingAdjAppService/CreatOrder", new { order = new { SLOTTING_ADJ_REASON = "R", AREA_ID = Key("AR"), ZONE_ID = zone, SLOTTING_EXTERNAL_ID = Key("EX") } });
                // Rows joins each row's columns with "|"; a new order is in zone and status 0.
                Assert.Equal(new[] { zone + "|0" }, await Rows("SELECT ZONE_ID, SLOTTING_ADJ_STATUS FROM slotting_adj WHERE SLOTTING_ADJ_ID = @id", ("@id", id)));
                // Each order gets five status steps 0 to 4 in SEQ_NO order, New through
                // PutawayComplete.
                Assert.Equal(new[] { "0|New", "1|Started", "2|Done", "3|Close", "4|PutawayComplete" }, await Rows("SELECT STATUS, STATUS_NAME FROM slotting_adj_status WHERE SLOTTING_ADJ_ID = @id ORDER BY SEQ_NO", ("@id", id)));
            }
        }

        [Fact]
        public async Task A4_an_abc_analysis_totals_the_shipped_picks_of_the_owners_two_skus_of_a_class_and_ranks_them()
        {
            var id = Key("AB");
            // ABC_PICK_FREQUENCY_WEIGHT 100 ranks on pick frequency. The empty receipt and
            // shipping constraint lists still have to be sent.
            await host.Client.Post("ABCRuleService/Create", new
            {
                ABC_RULE_ID = id, ABC_RULE_NAME = "abc " + id, IS_ACTIVE = "Y", ABC_PICK_FREQUENCY_WEIGHT = 100,
                ReceiptOrderConstraintDetails = new object[0], ShippingOrderConstraintDetails = new object[0]
            });
            Assert.Equal("abc " + id, (string)(await host.Client.Post("ABCRuleService/Get", new { ruleId = id }))["ABC_RULE_NAME"]);
            // Two cumulative levels: level 1 up to 80 percent, level 2 up to 100 percent.
            foreach (var (level, percent) in new[] { (1m, 80m), (2m, 100m) })
                await host.Client.Post("ABCRuleService/CreateDetail", new { ABC_RULE_ID = id, ABC_LEVEL = level, ABC_ACCUMULATIVE_TOTAL_PERCENT = percent });

            // The owner's two SKUs of one class, shipped in the last days (a third SKU of another class is left out).
            var owner = Key("O");
            var skuClass = Key("K");
            // Each array holds one SKU's picks: S1 has 5 and 3, S2 has 7, and S3 has 9 but falls
            // in another class, so SKU_CLASS_INCLUDES leaves it out.
            foreach (var (sku, cls, picks) in new[] { ("S1", skuClass, new[] { 5m, 3m }), ("S2", skuClass, new[] { 7m }), ("S3", "OTHER", new[] { 9m }) })
            {
                await Execute("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, WH_ID, IS_ACTIVE, GROSS_WEIGHT, NET_WEIGHT, SKU_UDF3, SKU_UDF9, STD_GROSS_WGT, STD_NET_WGT, TARE_WGT, TARE_WGT_UOM, SKU_CLASS_ID) VALUES (@o, @s, @s, 'P', 'T1.W1', 'Y', 0, 0, 0, 0, 0, 0, 0, 0, @c);"
                    + "INSERT INTO sku_rule (OWNER_ID, SKU_ID, ABC) VALUES (@o, @s, IF(@s = 'S1', '3', NULL))", ("@o", owner), ("@s", sku), ("@c", cls));
                // Each pick is its own row two days back, inside the seven-day range of the
                // analysis.
                foreach (var qty in picks)
                    await Execute("INSERT INTO shipping_pick_detail (PICK_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, SHIPPING_ORDER_ID, PICKED_QTY, SHIPPED_QTY, PICKED_DATE) VALUES (@p, @o, @o, @s, @so, @q, @q, NOW() - INTERVAL 2 DAY)",
                        ("@p", Key("PK")), ("@o", owner), ("@s", sku), ("@so", Key("SO")), ("@q", qty));
            }
            var analysis = (string)await host.Client.Post("ABCAnalysisAppService/Create", new
            {
                ABC_RULE_ID = id, OWNER_ID = owner, SKU_CLASS_INCLUDES = skuClass,
                ABC_ANALYSIS_START_DATE = System.DateTime.Today.AddDays(-7), ABC_ANALYSIS_END_DATE = System.DateTime.Today
            });
            await host.Client.Post("ABCAnalysisAppService/Analysis", new { id = analysis });

            const string detail = "SELECT {0} FROM abc_analysis_detail WHERE ABC_ANALYSIS_ID = @a AND OWNER_ID = @o AND SKU_ID = @s";
            // S1's picks add up to 5 + 3 = 8 shipped.
            Assert.Equal(8m, await Scalar(string.Format(detail, "SHIPPED_QTY"), ("@a", analysis), ("@o", owner), ("@s", "S1")));
            // S1's two pick rows count as a pick frequency of 2.
            Assert.Equal(2m, await Scalar(string.Format(detail, "PICK_FREQUENCY"), ("@a", analysis), ("@o", owner), ("@s", "S1")));
            Assert.Equal(7m, await Scalar(string.Format(detail, "SHIPPED_QTY"), ("@a", analysis), ("@o", owner), ("@s", "S2")));
            // S1 ranks first, ahead of S2 on both counts (2 picks against 1, 8 shipped against 7).
            Assert.Equal(1m, await Scalar(string.Format(detail, "SEQ_NO"), ("@a", analysis), ("@o", owner), ("@s", "S1")));
            // The SKU of the other class gets no line at all.
            Assert.Null(await Scalar(string.Format(detail, "SHIPPED_QTY"), ("@a", analysis), ("@o", owner), ("@s", "S3")));

            // The result becomes each SKU's class (over its earlier class, '3' or none); a new analysis replaces this one's lines.
            await host.Client.Post("ABCAnalysisAppService/ExecuteAnalysisResult", new { id = analysis });
            foreach (var sku in new[] { "S1", "S2" })
                Assert.Equal(1m, System.Convert.ToDecimal(await Scalar("SELECT ABC FROM sku_rule WHERE OWNER_ID = @o AND SKU_ID = @s", ("@o", owner), ("@s", sku))));
            // The second Create's result is not used; the next step analyses the first id again.
            await host.Client.Post("ABCAnalysisAppService/Create", new { ABC_RULE_ID = id, OWNER_ID = owner, SKU_CLASS_INCLUDES = skuClass, ABC_ANALYSIS_START_DATE = System.DateTime.Today.AddDays(-7), ABC_ANALYSIS_END_DATE = System.DateTime.Today });
            await host.Client.Post("ABCAnalysisAppService/Analysis", new { id = analysis });
            // Two lines for the owner (S1 and S2), not four, show that analysing again replaced
            // the earlier lines instead of adding to them.
            Assert.Equal(2L, await Scalar("SELECT COUNT(*) FROM abc_analysis_detail WHERE OWNER_ID = @o", ("@o", owner)));
        }

        [Fact]
        public async Task A4_a_refused_abc_analysis_leaves_the_stored_ones_lines_of_two_shipped_skus()
        {
            var data = await OutboundData.Create(host);
            await data.Received("A", 5, 3);
            var (orderId, _) = await data.PickedOrder(5, 3);
            // The picked order is shipped, so the owner has shipped quantities for the analysis to
            // total.
            await data.Post("ShippingAppService/BatchShipping", new { ids = new[] { orderId } });
            var id = Key("AB");
            await host.Client.Post("ABCRuleService/Create", new { ABC_RULE_ID = id, ABC_RULE_NAME = id, IS_ACTIVE = "Y", ABC_PICK_FREQUENCY_WEIGHT = 100, ReceiptOrderConstraintDetails = new object[0], ShippingOrderConstraintDetails = new object[0] });
            foreach (var (level, percent) in new[] { (1m, 80m), (2m, 100m) })
                await host.Client.Post("ABCRuleService/CreateDetail", new { ABC_RULE_ID = id, ABC_LEVEL = level, ABC_ACCUMULATIVE_TOTAL_PERCENT = percent });
            var request = new { ABC_RULE_ID = id, OWNER_ID = data.Owner, ABC_ANALYSIS_START_DATE = System.DateTime.Today.AddDays(-7), ABC_ANALYSIS_END_DATE = System.DateTime.Today };
            // The same request body is used for both Create calls below, so the second one asks
            // for exactly the same analysis.
            var analysis = (string)await host.Client.Post("ABCAnalysisAppService/Create", request);

            // A new analysis while this one is still new is refused, and this one keeps its lines.
            var refused = await host.Client.TryPost("ABCAnalysisAppService/Create", request);
            // The refusal is recognised by its message code in the response text.
            Assert.Contains("ABCAnalysisService_00001", refused.text);
            // The lines exist straight after Create, with 5 and 3 shipped. ORDER BY SKU_ID means
            // the expected order assumes data.Sku sorts before data.Sku2.
            Assert.Equal(new[] { data.Sku + "|5", data.Sku2 + "|3" }, await Rows("SELECT SKU_ID, SHIPPED_QTY FROM abc_analysis_detail WHERE ABC_ANALYSIS_ID = @a AND OWNER_ID = @o ORDER BY SKU_ID", ("@a", analysis), ("@o", data.Owner)));
            await host.Client.Post("ABCAnalysisAppService/Analysis", new { id = analysis });
        }

        [Fact]
        public async Task A5_terminal_operation_statistics_are_saved_and_their_scan_records_marked_counted()
        {
            var record = Key("TR");
            var order = Key("ON");
            // One start scan not yet counted (IS_STATISTICS 'N'); its GUID is passed below as a
            // record to mark.
            await Execute("INSERT INTO terminal_operate_record (GUID, START_SIGN, SCAN_TIME, ORDER_NUMBER, IS_STATISTICS) VALUES (@g, 'Y', NOW(), @o, 'N')", ("@g", record), ("@o", order));

            // The body wraps the statistics row as editDto and the records to mark as recordGuids;
            // the call returns the new row's GUID.
            var id = (string)await host.Client.Post("TerminalOperateAPPService/CreateTerminalOperateStatistics",
                new { editDto = new { ORDER_NUMBER = order, FUNCTION_NAME = "receiving", OPERATE_SECOND = 12m }, recordGuids = new[] { record } });
            Assert.Equal(order, await Scalar("SELECT ORDER_NUMBER FROM terminal_operate_statistics WHERE GUID = @id", ("@id", id)));
            Assert.Equal(12m, await Scalar("SELECT OPERATE_SECOND FROM terminal_operate_statistics WHERE GUID = @id", ("@id", id)));
            // Only OPERATE_SECOND is given, and the effective seconds stay at 0.
            Assert.Equal(0m, await Scalar("SELECT EFFECTIVE_OPERATE_SECOND FROM terminal_operate_statistics WHERE GUID = @id", ("@id", id)));
            // Saving the statistics marks the listed scan record as counted.
            Assert.Equal("Y", await Scalar("SELECT IS_STATISTICS FROM terminal_operate_record WHERE GUID = @g", ("@g", record)));
        }

        [Fact]
        public async Task L1_task_assign_rule_setting_is_created_and_found_with_its_two_lines()
        {
            var id = Key("TA");
            await host.Client.Post("TaskAssignRuleSettingService/Create", new { TASK_ASSIGN_RULE_ID = id, TASK_ASSIGN_RULE_NAME = "assign " + id, TASK_ASSIGN_TYPE = "PK" });
            var rule = await host.Client.Post("TaskAssignRuleSettingService/Get", new { ruleId = id });
            // Get returns the stored rule as JSON, and the type sent comes back as given.
            Assert.Equal("PK", (string)rule["TASK_ASSIGN_TYPE"]);
            // IS_ACTIVE was not sent, and the rule is stored inactive.
            Assert.Equal("N", (string)rule["IS_ACTIVE"]);

            // Two lines: the assignment mode and order type that the automatic assignment reads back (UserLisenseService).
            foreach (var (mode, orderType) in new[] { ("3", "PO"), ("4", "SO") })
                await host.Client.Post("TaskAssignRuleSettingService/CreateDetail", new { TASK_ASSIGN_RULE_ID = id, TASK_ASSIGN_MODE = mode, ORDER_TYPE_SC = orderType, EXECUTE_ZONE = "Z1" });
            Assert.Equal("4", await Scalar("SELECT TASK_ASSIGN_MODE FROM task_assign_rule_set_detail WHERE TASK_ASSIGN_RULE_ID = @id AND LINE_ID = 2 AND ORDER_TYPE_SC = 'SO' AND EXECUTE_ZONE = 'Z1'", ("@id", id)));
            Assert.Equal("3", await Scalar("SELECT TASK_ASSIGN_MODE FROM task_assign_rule_set_detail WHERE TASK_ASSIGN_RULE_ID = @id AND LINE_ID = 1", ("@id", id)));
        }

        /// <summary>Licenses the user for the rule, as the licence entries save it (UserLisenseService.SaveUserLisense, SaveUserLisenseDetail).</summary>
        private async Task License(string user, string rule, int sequence)
        {
            // First the user's licence header, active, then a detail line tying the user to the
            // rule at the given sequence; the detail GUID comes from Key.
            await host.Client.Post("UserLisenseService/SaveUserLisense", new { model = new { USER_ID = user, IS_ACTIVE = "Y" } });
            await host.Client.Post("UserLisenseService/SaveUserLisenseDetail", new { model = new { GUID = Key("G"), USER_ID = user, TASK_ASSIGN_RULE_ID = rule, TASK_ASSIGN_SEQUENCE = sequence } });
        }

        /// <summary>
        /// UserLisenseService.UserLisenseSetAuthorization licenses a user of the warehouse (as the role management lists its
        /// users) for a rule at the sequence given; one the warehouse does not know is refused.
        /// </summary>
        [Fact]
        public async Task L1_a_warehouse_user_is_licensed_for_a_rule_at_its_sequence_and_an_unknown_user_is_refused()
        {
            var rule = Key("TR");
            // The body nests the user's detail lines in each saveList entry; TASK_ASSIGN_SEQUENCE
            // 3 is what the stored row shows.
            await host.Client.Post("UserLisenseService/UserLisenseSetAuthorization", new { saveList = new[] { new { USER_ID = "admin", userlisensedetail = new[] { new { TASK_ASSIGN_RULE_ID = rule, TASK_ASSIGN_SEQUENCE = 3m } } } }, ruleid = rule });
            Assert.Equal(new[] { "admin|3" }, await Rows("SELECT USER_ID, TASK_ASSIGN_SEQUENCE FROM user_lisense_detail WHERE TASK_ASSIGN_RULE_ID = @r", ("@r", rule)));
            var unknown = Key("U");
            var (ok, text) = await host.Client.TryPost("UserLisenseService/UserLisenseSetAuthorization", new { saveList = new[] { new { USER_ID = unknown } }, ruleid = rule });
            Assert.False(ok);
            // The refusal joins "INVALID_DATA" and the user id with no separator, and the check
            // relies on that.
            Assert.Contains("INVALID_DATA" + unknown, text);
        }

        [Fact]
        public async Task L1_the_automatic_assignment_hands_two_orders_stock_up_lines_to_two_licensed_users_one_order_each()
        {
            // Two users licensed for picking, each by an automatic rule over one zone: orders as groups, tasks evenly,
            // one open order at a time; the first user comes first, for sales orders only.
            var (zone, loc) = (Key("Z"), Key("L"));
            await Execute("INSERT INTO zone (ZONE_ID, AREA_ID) VALUES (@z, @a)", ("@z", zone), ("@a", Key("AR")));
            await Execute("INSERT INTO location (LOC, ZONE_ID, IS_ACTIVE, LOC_USAGE_SC) VALUES (@l, @z, 'Y', 'PICK')", ("@l", loc), ("@z", zone));
            var users = new[] { Key("U"), Key("U") };
            // User i is licensed at sequence i + 1, so users[0] comes first. Only its rule has
            // ORDER_TYPE_SC "SO"; the other's is null, which leaves it open to any order type.
            for (var i = 0; i < users.Length; i++)
            {
                var rule = Key("TR");
                // TASK_ASSIGN_NUMBER 1 allows one open order per user, and EXECUTE_ZONE limits the
                // rule to the test's zone.
                await host.Client.Post("TaskAssignRuleService/SaveTaskAssignRule", new { TASK_ASSIGN_RULE_ID = rule, IS_ACTIVE = "Y", TASK_ASSIGN_TYPE = "PK", TASK_GET_MODE = "10", IS_AUTO_ASSIGN_TASK = "Y",
                    TASK_ASSIGN_MODE = "4", TASK_ASSIGN_STRATEGY = "1", TASK_ASSIGN_NUMBER = 1m, EXECUTE_ZONE = zone, ORDER_TYPE_SC = i == 0 ? "SO" : null });
                await License(users[i], rule, i + 1);
            }
            // Two orders (a sales and a return order) with open stock-up lines (two owners' SKUs) on the zone's location.
            var orders = new[] { (order: Key("SO"), owner: Key("O"), sku: "S1", type: "SO"), (order: Key("SO"), owner: Key("O"), sku: "S2", type: "RT") };
            // The shipping_order rows carry the order types that the first rule filters on; the
            // stock-up lines alone do not.
            foreach (var line in orders)
                await Execute("INSERT INTO shipping_order (SHIPPING_ORDER_ID, OWNER_ID, ORDER_TYPE_SC) VALUES (@o, @w, @t)", ("@o", line.order), ("@w", line.owner), ("@t", line.type));
            // Both lines are open (STOCKUP_STATUS_SC 10) on the same location of the zone.
            foreach (var line in orders)
                await Execute("INSERT INTO shipping_stockup_detail (SHIPPING_ORDER_ID, LINE_ID, OWNER_ID, SKU_ID, LOC, STOCKUP_STATUS_SC) VALUES (@o, 1, @w, @s, @l, 10)",
                    ("@o", line.order), ("@w", line.owner), ("@s", line.sku), ("@l", loc));

            // The body repeats the inserted lines field for field, with LINE_ID sent as a decimal.
            await host.Client.Post("ShippingStockupService/AutoAssignOrderStockupTask", new
            {
                stockupDetails = orders.Select(line => new { SHIPPING_ORDER_ID = line.order, LINE_ID = 1m, OWNER_ID = line.owner, SKU_ID = line.sku, LOC = loc, STOCKUP_STATUS_SC = 10 })
            });
            // A line counts as given to a user only when IS_DESIGNATE is 'Y' and DESIGNATE_BY
            // names that user.
            for (var i = 0; i < orders.Length; i++)
                Assert.Equal(users[i], await Scalar("SELECT DESIGNATE_BY FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @o AND LINE_ID = 1 AND IS_DESIGNATE = 'Y' AND SKU_ID = @s",
                    ("@o", orders[i].order), ("@s", orders[i].sku)));
        }

        /// <summary>
        /// Two users licensed by automatic rules over no zone, each holding one area (UserLisenseService.AreaSetAuthorization)
        /// that a zone saved by ZoneService.SaveZone belongs to: the automatic assignment gives each the stock-up line on
        /// the location of their area's zone.
        /// </summary>
        [Fact]
        public async Task L1_the_automatic_assignment_gives_each_of_two_users_the_stock_up_line_of_the_area_they_hold()
        {
            var users = new[] { Key("U"), Key("U") };
            // Each user gets their own zone, area, location, order and owner, so a line can reach
            // a user only through the area they hold.
            var lines = users.Select(_ => (zone: Key("Z"), area: Key("AR"), loc: Key("L"), order: Key("SO"), owner: Key("O"))).ToArray();
            for (var i = 0; i < users.Length; i++)
            {
                // The zone is saved through ZoneService so that it belongs to the area; the
                // location is then inserted into it.
                await host.Client.Post("ZoneService/SaveZone", new { model = new { ZONE_ID = lines[i].zone, AREA_ID = lines[i].area } });
                await Execute("INSERT INTO location (LOC, ZONE_ID, IS_ACTIVE, LOC_USAGE_SC) VALUES (@l, @z, 'Y', 'PICK')", ("@l", lines[i].loc), ("@z", lines[i].zone));
                var rule = Key("TR");
                // This rule has no EXECUTE_ZONE, so the zone each user works in can come only from
                // the area granted to them.
                await host.Client.Post("TaskAssignRuleService/SaveTaskAssignRule", new { TASK_ASSIGN_RULE_ID = rule, IS_ACTIVE = "Y", TASK_ASSIGN_TYPE = "PK", TASK_GET_MODE = "10", IS_AUTO_ASSIGN_TASK = "Y",
                    TASK_ASSIGN_MODE = "4", TASK_ASSIGN_STRATEGY = "1", TASK_ASSIGN_NUMBER = 1m });
                await License(users[i], rule, i + 1);
                // userid names the user whose areas are saved: here one area each.
                await host.Client.Post("UserLisenseService/AreaSetAuthorization", new { saveList = new[] { new { USER_ID = users[i], AREA_ID = lines[i].area } }, userid = users[i] });
                await Execute("INSERT INTO shipping_order (SHIPPING_ORDER_ID, OWNER_ID, ORDER_TYPE_SC) VALUES (@o, @w, 'SO')", ("@o", lines[i].order), ("@w", lines[i].owner));
                await Execute("INSERT INTO shipping_stockup_detail (SHIPPING_ORDER_ID, LINE_ID, OWNER_ID, SKU_ID, LOC, STOCKUP_STATUS_SC) VALUES (@o, 1, @w, 'S1', @l, 10)",
                    ("@o", lines[i].order), ("@w", lines[i].owner), ("@l", lines[i].loc));
            }

            await host.Client.Post("ShippingStockupService/AutoAssignOrderStockupTask", new
            {
                stockupDetails = lines.Select(line => new { SHIPPING_ORDER_ID = line.order, LINE_ID = 1m, OWNER_ID = line.owner, SKU_ID = "S1", LOC = line.loc, STOCKUP_STATUS_SC = 10 })
            });
            // Each order's only line must go to the user whose area holds its location.
            for (var i = 0; i < lines.Length; i++)
                Assert.Equal(users[i], await Scalar("SELECT DESIGNATE_BY FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @o AND LINE_ID = 1 AND IS_DESIGNATE = 'Y'", ("@o", lines[i].order)));
        }

        [Fact]
        public async Task L1_two_users_licensed_by_one_rule_get_one_open_order_each_when_tasks_are_assigned_by_the_rule()
        {
            // A rule for picking in one zone, stock-up tasks by order, one open order per user; two users licensed by it.
            var (zone, loc, rule) = (Key("Z"), Key("L"), Key("TR"));
            await Execute("INSERT INTO zone (ZONE_ID, AREA_ID) VALUES (@z, @a)", ("@z", zone), ("@a", Key("AR")));
            await Execute("INSERT INTO location (LOC, ZONE_ID, IS_ACTIVE, LOC_USAGE_SC) VALUES (@l, @z, 'Y', 'PICK')", ("@l", loc), ("@z", zone));
            // One rule for both users: TASK_GET_MODE "20", TASK_ASSIGN_MODE "1" and at most one
            // open order each.
            await host.Client.Post("TaskAssignRuleService/SaveTaskAssignRule", new { TASK_ASSIGN_RULE_ID = rule, IS_ACTIVE = "Y", TASK_ASSIGN_TYPE = "PK", TASK_GET_MODE = "20", TASK_ASSIGN_MODE = "1", TASK_ASSIGN_NUMBER = 1m, EXECUTE_ZONE = zone });
            var users = new[] { Key("U"), Key("U") };
            for (var i = 0; i < users.Length; i++)
            {
                // Both users share the rule, at sequences 1 and 2.
                await License(users[i], rule, i + 1);
            }
            var orders = new[] { (order: Key("SO"), sku: "S1"), (order: Key("SO"), sku: "S2") };
            // No shipping_order rows are inserted here, unlike the automatic case; each line gets
            // its own owner from Key.
            foreach (var line in orders)
                await Execute("INSERT INTO shipping_stockup_detail (SHIPPING_ORDER_ID, LINE_ID, OWNER_ID, SKU_ID, LOC, STOCKUP_STATUS_SC) VALUES (@o, 1, @w, @s, @l, 10)",
                    ("@o", line.order), ("@w", Key("O")), ("@s", line.sku), ("@l", loc));

            // Search builds the search parameters that select the rule to assign by.
            await host.Client.Post("UserLisenseService/AssignTask", new { searchParameters = Search("TASK_ASSIGN_RULE_ID", rule) });
            // Each user has one of the orders (which one is the order in which the tasks are found).
            var designated = await Task.WhenAll(orders.Select(line => Scalar("SELECT DESIGNATE_BY FROM shipping_stockup_detail WHERE SHIPPING_ORDER_ID = @o AND IS_DESIGNATE = 'Y' AND SKU_ID = @s",
                ("@o", line.order), ("@s", line.sku))));
            // Both lists are sorted before comparing, so the check needs only each user to hold
            // exactly one order, whichever it is.
            Assert.Equal(users.OrderBy(n => n), designated.Select(n => (string)n).OrderBy(n => n));
        }

        [Fact]
        public async Task L2_a_labour_task_starts_at_once_keeps_its_worker_from_a_second_one_and_is_ended()
        {
            var user = Key("LU");
            var task = new { LABOUR_USER_ID = user, LABOUR_USER_NAME = "worker " + user, LABOUR_TYPE_SC = "PK" };
            // Creates the task and starts it in one call.
            await host.Client.Post("LabourTaskService/CreateTaskAndStart", task);
            // Scalar returns an object; it is passed back unchanged as the parameter of the next
            // query.
            var taskNo = await Scalar("SELECT LABOUR_TASK_NO FROM labour_task_detail WHERE LABOUR_USER_ID = @u", ("@u", user));
            // A started task has LABOUR_STATUS_SC 20.
            Assert.Equal(20, await Scalar("SELECT LABOUR_STATUS_SC FROM labour_task_detail WHERE LABOUR_TASK_NO = @n", ("@n", taskNo)));

            // The same worker cannot start a second task while the first is still running; the
            // refusal carries the code below.
            var (ok, text) = await host.Client.TryPost("LabourTaskService/CreateTaskAndStart", task);
            Assert.False(ok);
            Assert.Contains("TaskPerformance_000820", text);

            // The task number is sent as a string; the call returns one result per task number.
            var ended = (JArray)await host.Client.Post("LabourTaskService/LabourTaskEndTask", new { taskNoList = new[] { taskNo.ToString() } });
            Assert.Equal("Y", (string)Assert.Single(ended)["IS_OK"]);
            // An ended task has LABOUR_STATUS_SC 150.
            Assert.Equal(150, await Scalar("SELECT LABOUR_STATUS_SC FROM labour_task_detail WHERE LABOUR_TASK_NO = @n", ("@n", taskNo)));
        }

        [Fact]
        public async Task L3_work_shift_is_created_found_and_refused_with_a_bad_time()
        {
            var id = Key("WS");
            // Created returns the id of the new shift.
            Assert.Equal(id, (string)await host.Client.Post("WorkShiftService/Created",
                new { WORK_SHIFT_ID = id, WORK_SHIFT_NAME = "shift " + id, WORK_SHIFT_START_TIME = "08:00", WORK_SHIFT_END_TIME = "17:00" }));
            Assert.Equal("shift " + id, (string)(await host.Client.Post("WorkShiftService/GetEditDTO", new { id }))["WORK_SHIFT_NAME"]);

            // A start time of "xx" is not a time, and the refusal names the WORK_SHIFT_START_TIME
            // field.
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
            // IS_ACTIVE was not sent, and the group is stored inactive.
            Assert.Equal("N", (string)group["IS_ACTIVE"]);
        }

        [Fact]
        public async Task L4_a_road_order_keeps_its_flag_and_its_two_customers_take_the_dragged_sequence()
        {
            var id = Key("RO");
            // The save returns a boolean rather than an id.
            Assert.True((bool)await host.Client.Post("RoadOrderManageService/SaveRoadOrderEditDTO", new { ROAD_ORDER_ID = id, IS_ACTIVE = "Y", ROAD_UDF1 = "north" }));
            var order = await host.Client.Post("RoadOrderManageService/GetRoadOrderById", new { id });
            Assert.Equal("Y", (string)order["IS_ACTIVE"]);
            Assert.Equal("north", await Scalar("SELECT ROAD_UDF1 FROM road_order WHERE ROAD_ORDER_ID = @id", ("@id", id)));

            // Both customers are saved with SORT_ID 1 and get line ids 1 (CA) and 2 (CB) in the
            // order they are saved, as the drag below assumes.
            foreach (var customer in new[] { "CA", "CB" })
                await host.Client.Post("RoadOrderManageService/SaveRoadOrderDetail", new { ROAD_ORDER_ID = id, CUSTOMER_ID = customer, SORT_ID = 1m });
            await host.Client.Post("RoadOrderManageService/DragSortSave", new[] { new { ROAD_ORDER_ID = id, LINE_ID = 1m, SORT_ID = 2m }, new { ROAD_ORDER_ID = id, LINE_ID = 2m, SORT_ID = 1m } });
            Assert.Equal(2m, await Scalar("SELECT SORT_ID FROM road_order_detail WHERE ROAD_ORDER_ID = @id AND CUSTOMER_ID = 'CA'", ("@id", id)));
            Assert.Equal(1m, await Scalar("SELECT SORT_ID FROM road_order_detail WHERE ROAD_ORDER_ID = @id AND CUSTOMER_ID = 'CB'", ("@id", id)));
        }

        [Fact]
        public async Task L1_two_users_are_authorized_on_the_same_two_areas()
        {
            var areas = new[] { Key("AR"), Key("AR") };
            var users = new[] { Key("U"), Key("U") };
            // Each user's saveList covers both areas, so every area ends with two user rows.
            foreach (var user in users)
                await host.Client.Post("UserLisenseService/AreaSetAuthorization",
                    new { saveList = areas.Select(area => new { AREA_ID = area, USER_ID = user, USER_NAME = "user " + user }), userid = user });
            foreach (var area in areas)
                Assert.Equal(2L, await Scalar("SELECT COUNT(*) FROM user_area WHERE AREA_ID = @a", ("@a", area)));
            // The USER_NAME sent in the body is stored on the user-area row.
            Assert.Equal("user " + users[1], await Scalar("SELECT USER_NAME FROM user_area WHERE AREA_ID = @a AND USER_ID = @u", ("@a", areas[0]), ("@u", users[1])));
        }

        [Fact]
        public async Task L2_standard_operating_times_are_created_with_their_working_hours_and_a_repeated_step_is_refused()
        {
            var type = Key("T");
            foreach (var (step, hours) in new[] { ("PK", 3m), ("RP", 5m) })
            {
                // Create returns the id of the new standard time for each step of the same type.
                var id = (string)await host.Client.Post("StandardOperatingTimeAppService/Create", new { WSWH_STEP = step, WSWH_TYPE = type });
                Assert.Equal(step, await Scalar("SELECT WSWH_STEP FROM standard_working_hours WHERE WSWH_ID = @id AND WSWH_TYPE = @t", ("@id", id), ("@t", type)));
                // The first detail line of each standard time gets LINE_ID 1; its working hours
                // are 3 for PK and 5 for RP.
                await host.Client.Post("StandardOperatingTimeAppService/CreateDetail", new { WSWH_ID = id, WORKING_HOURS = hours, IS_ACTIVE = "Y" });
                Assert.Equal(hours, await Scalar("SELECT WORKING_HOURS FROM standard_working_hours_detail WHERE WSWH_ID = @id AND LINE_ID = 1 AND IS_ACTIVE = 'Y'", ("@id", id)));
            }
            // A second PK for the same type is refused, and the message names the type.
            var (ok, text) = await host.Client.TryPost("StandardOperatingTimeAppService/Create", new { WSWH_STEP = "PK", WSWH_TYPE = type });
            Assert.False(ok);
            Assert.Contains(type, text);
        }

        [Fact]
        public async Task L2_user_performance_lines_are_imported_with_their_order_sku_and_quantities()
        {
            var receipt = Key("R");
            // History rows of the receipt supply the SKU names that the import fills in.
            foreach (var sku in new[] { "S1", "S2" })
                await Execute("INSERT INTO receipt_detail_history (GUID, RECEIPT_ID, SKU_ID, SKU_NAME) VALUES (@g, @r, @s, @n)", ("@g", Key("RD")), ("@r", receipt), ("@s", sku), ("@n", "name " + sku));
            // The import returns the lines that failed, so an empty array means both were stored.
            var failed = (JArray)await host.Client.Post("UserPerformanceDataService/ImportUserPerformanceData", new[]
            {
                new { USER_ID = "admin", WORK_TYPE_SC = "IN", WORK_ORDER_ID = receipt, SKU_ID = "S1", ORIGINAL_QTY = 5m, WORK_QTY = 5m },
                new { USER_ID = "admin", WORK_TYPE_SC = "IN", WORK_ORDER_ID = receipt, SKU_ID = "S2", ORIGINAL_QTY = 7m, WORK_QTY = 6m }
            });
            Assert.Empty(failed);
            // For S2 the original 7 and the work quantity 6 are stored separately.
            Assert.Equal(6m, await Scalar("SELECT WORK_QTY FROM user_performance_data WHERE WORK_ORDER_ID = @r AND SKU_ID = 'S2' AND ORIGINAL_QTY = 7", ("@r", receipt)));
            // SKU_NAME was not sent; it comes from receipt_detail_history by receipt and SKU.
            Assert.Equal("name S2", await Scalar("SELECT SKU_NAME FROM user_performance_data WHERE WORK_ORDER_ID = @r AND SKU_ID = 'S2' AND WORK_TYPE_SC = 'IN'", ("@r", receipt)));
            Assert.Equal("name S1", await Scalar("SELECT SKU_NAME FROM user_performance_data WHERE WORK_ORDER_ID = @r AND SKU_ID = 'S1' AND WORK_QTY = 5", ("@r", receipt)));
        }

        [Fact]
        public async Task L3_personnel_are_saved_in_the_warehouse_with_their_work_group_and_position()
        {
            var group = Key("WG");
            await host.Client.Post("WorkGroupService/Created", new { WORK_GROUP_ID = group, WORK_GROUP_NAME = "group " + group });
            var people = new[] { (Key("P"), "picker"), (Key("P"), "driver") };
            // BatchSave returns one result per person, each with its own IS_OK.
            var results = (JArray)await host.Client.Post("PersonnelManageService/BatchSave",
                new { datas = people.Select(p => new { PERSONNEL_ID = p.Item1, WORK_GROUP_ID = group, POSITION = p.Item2 }) });
            Assert.All(results, r => Assert.Equal("Y", (string)r["IS_OK"]));
            foreach (var (id, position) in people)
            {
                Assert.Equal(position, await Scalar("SELECT POSITION FROM personnel_manage WHERE PERSONNEL_ID = @id", ("@id", id)));
                // The group's name is copied onto each person, and the row carries warehouse
                // T1.W1.
                Assert.Equal("group " + group, await Scalar("SELECT WORK_GROUP_NAME FROM personnel_manage WHERE PERSONNEL_ID = @id AND WH_ID = 'T1.W1'", ("@id", id)));
            }
        }

        [Fact]
        public async Task A5_the_scan_records_of_two_orders_are_counted_into_a_statistics_row_each()
        {
            var orders = new[] { Key("ON"), Key("ON") };
            // Each order gets a start scan seconds + 5 ago and an end scan 5 seconds ago: 55 − 5 =
            // 50 seconds for the first order and 35 − 5 = 30 for the second.
            foreach (var (order, seconds) in new[] { (orders[0], 50), (orders[1], 30) })
            {
                await Execute("INSERT INTO terminal_operate_record (GUID, START_SIGN, SCAN_ITEM, SCAN_TIME, ORDER_NUMBER, FUNCTION_NAME, OPERATED_BY, IS_STATISTICS) VALUES (@g, 'Y', 'order', NOW() - INTERVAL @s SECOND, @o, 'receiving', 'admin', 'N')",
                    ("@g", order + "S"), ("@s", seconds + 5), ("@o", order));
                await Execute("INSERT INTO terminal_operate_record (GUID, END_SIGN, SCAN_ITEM, SCAN_TIME, ORDER_NUMBER, FUNCTION_NAME, OPERATED_BY, IS_STATISTICS) VALUES (@g, 'Y', 'qty', NOW() - INTERVAL 5 SECOND, @o, 'receiving', 'admin', 'N')",
                    ("@g", order + "E"), ("@o", order));
            }
            // The query selects both orders with an In condition on ORDER_NUMBER, and paging is
            // off so every record is read.
            await host.Client.Post("TerminalOperateAPPService/SyncTerminalOperateStatistics", new
            {
                QueryModel = new { Items = new[] { new { Field = "ORDER_NUMBER", Method = "In", Value = orders } } },
                PageInfo = new { IsPaging = false }
            });
            foreach (var (order, seconds) in new[] { (orders[0], 50m), (orders[1], 30m) })
            {
                // The effective time is the gap between the start and end scans, 50 and 30
                // seconds.
                Assert.Equal(seconds, await Scalar("SELECT EFFECTIVE_OPERATE_SECOND FROM terminal_operate_statistics WHERE ORDER_NUMBER = @o AND FUNCTION_NAME = 'receiving'", ("@o", order)));
                // Both scans of each order, start and end, are marked counted.
                Assert.Equal(2L, await Scalar("SELECT COUNT(*) FROM terminal_operate_record WHERE ORDER_NUMBER = @o AND IS_STATISTICS = 'Y'", ("@o", order)));
            }
        }

        /// <summary>Cumulative levels 30, 60 and 100 over three ranked SKUs give each level one SKU.</summary>
        [Fact]
        public async Task A4_an_abc_analysis_gives_each_cumulative_level_only_its_own_share_of_the_ranked_skus()
        {
            var id = Key("AB");
            await host.Client.Post("ABCRuleService/Create", new
            {
                ABC_RULE_ID = id, ABC_RULE_NAME = "abc " + id, IS_ACTIVE = "Y", ABC_PICK_FREQUENCY_WEIGHT = 100,
                ReceiptOrderConstraintDetails = new object[0], ShippingOrderConstraintDetails = new object[0]
            });
            // Three cumulative levels: 30, 60 and 100 percent.
            foreach (var (level, percent) in new[] { (1m, 30m), (2m, 60m), (3m, 100m) })
                await host.Client.Post("ABCRuleService/CreateDetail", new { ABC_RULE_ID = id, ABC_LEVEL = level, ABC_ACCUMULATIVE_TOTAL_PERCENT = percent });
            var owner = Key("O");
            var skuClass = Key("K");
            // Pick counts 3, 2 and 1 of quantity 1 each give a total of 6 and shares of 50, 33 and
            // 17 percent, ranking S1, S2 and S3 in that order.
            foreach (var (sku, picks) in new[] { ("S1", 3), ("S2", 2), ("S3", 1) })
            {
                await Execute("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, WH_ID, IS_ACTIVE, GROSS_WEIGHT, NET_WEIGHT, SKU_UDF3, SKU_UDF9, STD_GROSS_WGT, STD_NET_WGT, TARE_WGT, TARE_WGT_UOM, SKU_CLASS_ID) VALUES (@o, @s, @s, 'P', 'T1.W1', 'Y', 0, 0, 0, 0, 0, 0, 0, 0, @c);"
                    + "INSERT INTO sku_rule (OWNER_ID, SKU_ID) VALUES (@o, @s)", ("@o", owner), ("@s", sku), ("@c", skuClass));
                // Each pick is a separate row, so a SKU's pick frequency equals its number of
                // rows.
                for (var i = 0; i < picks; i++)
                    await Execute("INSERT INTO shipping_pick_detail (PICK_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, SHIPPING_ORDER_ID, PICKED_QTY, SHIPPED_QTY, PICKED_DATE) VALUES (@p, @o, @o, @s, @so, 1, 1, NOW() - INTERVAL 2 DAY)",
                        ("@p", Key("PK")), ("@o", owner), ("@s", sku), ("@so", Key("SO")));
            }
            var analysis = (string)await host.Client.Post("ABCAnalysisAppService/Create", new
            {
                ABC_RULE_ID = id, OWNER_ID = owner, SKU_CLASS_INCLUDES = skuClass,
                ABC_ANALYSIS_START_DATE = System.DateTime.Today.AddDays(-7), ABC_ANALYSIS_END_DATE = System.DateTime.Today
            });
            await host.Client.Post("ABCAnalysisAppService/Analysis", new { id = analysis });

            const string levelOf = "SELECT ABC_ANALYSIS_LEVEL FROM abc_analysis_detail WHERE ABC_ANALYSIS_ID = @a AND OWNER_ID = @o AND SKU_ID = @s";
            // Each of the three ranked SKUs is expected at its own level, 1 to 3;
            // Convert.ToDecimal accepts the level whether it comes back as text or a number.
            foreach (var (sku, expected) in new[] { ("S1", 1m), ("S2", 2m), ("S3", 3m) })
                Assert.Equal(expected, System.Convert.ToDecimal(await Scalar(levelOf, ("@a", analysis), ("@o", owner), ("@s", sku))));
        }

        [Fact]
        public async Task L2_a_batch_of_two_tasks_for_one_worker_saves_the_first_and_returns_the_second_as_failed()
        {
            var user = Key("LU");
            var task = new { LABOUR_USER_ID = user, LABOUR_USER_NAME = "worker " + user, LABOUR_TYPE_SC = "PK" };
            // The same task twice for one worker in one batch; results come back in input order.
            var results = (JArray)await host.Client.Post("LabourTaskService/BatchSaveLabourTaskDetailList", new { labourTaskDetailList = new[] { task, task } });
            // Only one task row exists for the worker, so the second was not stored.
            Assert.Equal(1L, await Scalar("SELECT COUNT(*) FROM labour_task_detail WHERE LABOUR_USER_ID = @u", ("@u", user)));
            var taskNo = await Scalar("SELECT LABOUR_TASK_NO FROM labour_task_detail WHERE LABOUR_USER_ID = @u", ("@u", user));
            // The first result is OK, and its DATA_ID is the stored task number as a string.
            Assert.Equal(("Y", taskNo.ToString()), ((string)results[0]["IS_OK"], (string)results[0]["DATA_ID"]));
            Assert.Equal("N", (string)results[1]["IS_OK"]);
            // The second fails with the same code as a second CreateTaskAndStart, and its DATA
            // echoes the input line.
            Assert.Contains("TaskPerformance_000820", (string)results[1]["ERROR_MSG"]);
            Assert.Equal(user, (string)results[1]["DATA"]["LABOUR_USER_ID"]);
        }
    }

    /// <summary>A2's calculation as the program runs it: a KPI rule's job at its timer (ProgramHostFixture's EVERY2S).</summary>
    [Collection("program")]
    public class AnalysisScheduledJobTests
    {
        /// <summary>
        /// Runs against the program host, where jobs fire on their timers, so these tests wait for
        /// results instead of calling the analysis.
        /// </summary>
        private readonly ProgramHostFixture program;

        public AnalysisScheduledJobTests(ProgramHostFixture program)
        {
            this.program = program;
        }

        [Fact]
        public async Task A1_the_rules_job_stores_the_stock_of_a_traded_sku_below_its_safety_threshold_and_not_the_other()
        {
            var owner = Key("O");
            var skus = new[] { (Key("S"), 3m), (Key("S"), 20m) };
            var id = Key("EW");
            // EVERY2S makes the rule's job run every two seconds, and OWNER_ID scopes it to this
            // test's owner.
            await program.Client.Post("EarlyWarningRuleAppService/Create", new { EARLY_WARNING_RULE_ID = id, EARLY_WARNING_MODULE = "Inv", EARLY_WARNING_TYPE = "SkuSafeInv", TIMER_ID = "EVERY2S", IS_ACTIVE = "Y", OWNER_ID = owner });
            await program.Client.Post("EarlyWarningRuleAppService/CreateDetail", new { EARLY_WARNING_RULE_ID = id, COMPARE_FIELD = "INV_QTY", THRESHOLD_OPERATION = "Less", THRESHOLD_BEGIN_VALUE = "10", SUMMARY_DIMENSION = "Sku" });
            Assert.Equal("INV_QTY", await Scalar("SELECT COMPARE_FIELD FROM early_warning_rule_detail WHERE EARLY_WARNING_RULE_ID = @id AND THRESHOLD_BEGIN_VALUE = '10' AND SUMMARY_DIMENSION = 'Sku'", ("@id", id)));

            // The rule's job (every two seconds) looks at the SKUs whose stock moved since its last run: two SKUs' stock
            // comes after the rule.
            await Execute("INSERT INTO owner (OWNER_ID, OWNER_NAME, SKU_OWNER_ID, WH_ID, IS_ACTIVE) VALUES (@o, @o, @o, 'T1.W1', 'Y')", ("@o", owner));
            foreach (var (sku, qty) in skus)
            {
                await Execute("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, WH_ID, IS_ACTIVE, GROSS_WEIGHT, NET_WEIGHT, SKU_UDF3, SKU_UDF9, STD_GROSS_WGT, STD_NET_WGT, TARE_WGT, TARE_WGT_UOM) VALUES (@o, @s, @s, 'P', 'T1.W1', 'Y', 0, 0, 0, 0, 0, 0, 0, 0)", ("@o", owner), ("@s", sku));
                await Execute("INSERT INTO inv_lot_loc_lpn_case (LOT, KEY_LOT, LOC, LPN_ID, CASE_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, PUTAWAY_QTY, STOCKUP_QTY, TAKEUP_QTY, BATCH, STATUS, LOT_ATTR28, LOT_ATTR29, LOT_ATTR30, WH_ID, CREATED_DATE)"
                    + " VALUES (@l, @l, 'L1', '*', '*', @o, @o, @s, @q, 0, 0, 0, 0, 0, 0, 0, 'OK', 0, 0, 0, 'T1.W1', NOW())", ("@l", Key("LOT")), ("@o", owner), ("@s", sku), ("@q", qty));
            }
            // Both movements are inserted in one statement, after the rule, so the job finds them
            // on a run after its last one.
            await Execute("INSERT INTO inv_trans (TRANS_ID, OWNER_ID, SKU_ID, TRANS_DATE) VALUES (@t1, @o, @s1, NOW()), (@t2, @o, @s2, NOW())",
                ("@t1", Key("T")), ("@t2", Key("T")), ("@o", owner), ("@s1", skus[0].Item1), ("@s2", skus[1].Item1));

            const string below = "SELECT INV_QTY FROM early_warning_result_inv WHERE EARLY_WARNING_RULE_ID = @id AND OWNER_ID = @o AND SKU_ID = @s";
            // Polls up to 50 times at 200 ms, about 10 seconds (five job runs), until the low
            // SKU's row appears.
            for (var i = 0; i < 50 && await Scalar(below, ("@id", id), ("@o", owner), ("@s", skus[0].Item1)) == null; i++)
                await Task.Delay(200);
            Assert.Equal(3m, await Scalar(below, ("@id", id), ("@o", owner), ("@s", skus[0].Item1)));
            // The SKU holding 20 is not below 10 and gets no row.
            Assert.Equal(0L, await Scalar("SELECT COUNT(*) FROM early_warning_result_inv WHERE EARLY_WARNING_RULE_ID = @id AND SKU_ID = @s", ("@id", id), ("@s", skus[1].Item1)));
        }

        [Fact]
        public async Task A2_a_kpi_rules_job_assesses_the_sku_count_accuracy_of_the_last_days_counts()
        {
            // Two counts of the last week: three counted SKUs, one of them with a difference.
            var counts = new[] { Key("IC"), Key("IC") };
            // Both counts are inside the seven-day QUERY_DAYS window: two and three days old.
            foreach (var (count, days) in new[] { (counts[0], 2), (counts[1], 3) })
                await Execute("INSERT INTO inv_count (INVCOUNT_ID, CREATED_DATE, IS_REC_COUNT) VALUES (@c, NOW() - INTERVAL @d DAY, 'N')", ("@c", count), ("@d", days));
            // Count a has S1 with no difference and S2 with a difference of 2; count b has S1 with
            // none. That makes three counted SKU lines, all with status 30.
            await Execute("INSERT INTO inv_count_detail (INVCOUNT_ID, SKU_ID, DIFF_QTY, INVCOUNT_STATUS_SC, LINE_ID) VALUES (@a, 'S1', 0, 30, 1), (@a, 'S2', 2, 30, 2), (@b, 'S1', 0, 30, 1)",
                ("@a", counts[0]), ("@b", counts[1]));
            var id = Key("KP");
            // QUERY_CYCLE "0" with QUERY_DAYS 7 looks back seven days; the pass mark is at least
            // 50.
            await program.Client.Post("WhKPIRuleAppService/OnKeyCreateAllWhKPIInfo", new
            {
                KPI_RULE_ID = id, KPI_RULE_NAME = "kpi " + id, BUSINESS_TYPE = "InvCount", QUERY_TIME_FIELD = "CREATED_DATE", QUERY_CYCLE = "0", QUERY_DAYS = 7m,
                ASSESSMENT_WAY = "Accuracy", CALCULATION_WAY = "Sku", DEDUCTION_WAY = "Point", TIMER_ID = "EVERY2S", IS_ACTIVE = "Y",
                PASSING_BENCHMARK_VAL = 50m, PASSING_BENCHMARK_OPTIONS = "GreaterOrEqual"
            });
            const string result = "SELECT {0} FROM wh_kpi_assessment_result WHERE KPI_RULE_ID = @id LIMIT 1";
            // The job writes its result on a later run, so the test polls for up to about 10
            // seconds until a result row exists.
            for (var i = 0; i < 50 && await Scalar(string.Format(result, "GUID"), ("@id", id)) == null; i++)
                await Task.Delay(200);
            // Other counts of the week may be assessed too; these two are.
            Assert.True((decimal)await Scalar(string.Format(result, "TOTAL_ASSESSMENTS_COUNT"), ("@id", id)) >= 3m);
            // Count a has a difference, so it is listed as abnormal; this is a substring check on
            // the stored text.
            Assert.Contains(counts[0], (string)await Scalar(string.Format(result, "ABNORMAL_ORDER_ID"), ("@id", id)));
            // Count b has no difference, so it is not listed.
            Assert.DoesNotContain(counts[1], (string)await Scalar(string.Format(result, "ABNORMAL_ORDER_ID"), ("@id", id)));
            // The window begins seven days before today at midnight, as QUERY_DAYS 7 sets it.
            Assert.Equal(System.DateTime.Today.AddDays(-7), await Scalar(string.Format(result, "ASSESSMENT_START_TIME"), ("@id", id)));
        }

        [Fact]
        public async Task A2_a_timeliness_kpi_rules_job_finds_the_late_one_of_two_owners_receipts()
        {
            // Two owners' receipts of the last days, not yet fully received (no received totals): one received 48 hours
            // after it was created, one 5 hours after.
            var (late, early) = (Key("KR"), Key("KR"));
            // The late receipt was created 3 days ago and received 1 day ago, a gap of 48 hours.
            // The early one was received 5 hours after it was created.
            await Execute("INSERT INTO receipt (RECEIPT_ID, OWNER_ID, WH_ID, RECEIPT_TYPE_SC, CREATED_DATE, RECEIPT_DATE) VALUES"
                + " (@a, @oa, 'T1.W1', 'PO', NOW() - INTERVAL 3 DAY, NOW() - INTERVAL 1 DAY), (@b, @ob, 'T1.W1', 'PO', NOW() - INTERVAL 2 DAY, NOW() - INTERVAL 2 DAY + INTERVAL 5 HOUR)",
                ("@a", late), ("@oa", Key("O")), ("@b", early), ("@ob", Key("O")));
            // The rule and its timeliness line in one call (the line is added before the rule is committed).
            var id = Key("KP");
            await program.Client.Post("WhKPIRuleAppService/OnKeyCreateAllWhKPIInfo", new
            {
                KPI_RULE_ID = id, KPI_RULE_NAME = "kpi " + id, BUSINESS_TYPE = "Receipt", QUERY_TIME_FIELD = "CREATED_DATE", QUERY_CYCLE = "0", QUERY_DAYS = 7m,
                ASSESSMENT_WAY = "Timeliness", CALCULATION_WAY = "Order", TIMER_ID = "EVERY2S", IS_ACTIVE = "Y", PASSING_BENCHMARK_VAL = 50m, PASSING_BENCHMARK_OPTIONS = "GreaterOrEqual",
                TIME_EFFECTIVENESS_LIST = new[] { new { BENCHMARK_TYPE = "Hour", BENCHMARK_VALUE = 24, CALCULATION_START_FIELD = "CREATED_DATE", CALCULATION_END_FIELD = "RECEIPT_DATE" } }
            });
            Assert.Equal("Hour", await Scalar("SELECT BENCHMARK_TYPE FROM wh_kpi_rule_time_effectiveness WHERE KPI_RULE_ID = @id AND LINE_ID = 1 AND BENCHMARK_VALUE = 24", ("@id", id)));
            const string result = "SELECT {0} FROM wh_kpi_assessment_result WHERE KPI_RULE_ID = @id LIMIT 1";
            // The result is polled for, about 10 seconds at most, as in the count test.
            for (var i = 0; i < 50 && await Scalar(string.Format(result, "GUID"), ("@id", id)) == null; i++)
                await Task.Delay(200);
            // Other receipts of the week may be assessed too; of these two, the late one alone is abnormal.
            Assert.True((decimal)await Scalar(string.Format(result, "ASSESSMENTS_UNQUALIFIED_COUNT"), ("@id", id)) >= 1m);
            // The abnormal ids are stored comma-separated; splitting them compares whole ids
            // rather than substrings.
            var abnormal = ((string)await Scalar(string.Format(result, "ABNORMAL_ORDER_ID"), ("@id", id))).Split(',');
            Assert.Contains(late, abnormal);
            Assert.DoesNotContain(early, abnormal);
            Assert.Equal("Timeliness", await Scalar(string.Format(result, "ASSESSMENT_WAY"), ("@id", id)));
        }
    }
}
