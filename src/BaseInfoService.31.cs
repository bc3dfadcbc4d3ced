/*
 * Runs a storage-charge pass over inventory history. CreateInventoryInvoiceTrackReceipt loads the
 * active storage rates from two contract-rate views, merges and de-duplicates them, and splits
 * them by level code into four sections: AL, EL, CL and VL. Each section builds a grouped
 * inventory-history query over the last invoicedays days and collapses the rows to one per
 * grouping key. For every day and charge object it keeps only the rates whose filters match some
 * row, then calls BillingService.BuildInventoryCharge and marks the history. All sections share
 * groupsFields, ignoreRateIds, the filter rows and one unit of work, which is committed once at
 * the end. A message is appended for each object and day, and the collected text is logged and
 * returned.
 */
using Autofac;
using AutoMapper;
using LinqToExcel.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.Configuration;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure.Internal;
using Quantum.ExtendConnect.MySql;
using Quantum.Framework;
using Quantum.Framework.Common.Helper;
using Quantum.Framework.Core.Helper;
using Quantum.Framework.Extensions.NetCore;
using Quantum.Framework.Infrastructure.Network;
using Quantum.Framework.Infrastructure.ORM;
using Quantum.Framework.Infrastructure.Tenant;
using Quantum.Framework.Infrastructure.Tool;
using Quantum.Framework.Infrastructure.Validata;
using Quantum.FrameWork.Extensions.Memcached.NetCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Entity;
using Quantum.FrameWorkCore.EFEx.Equal;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.EFEx.Extensions.Helper;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.EntityHelp;
using Quantum.FrameWorkCore.Utility.OtherHelp;
using Quantum.FrameWorkCore.WebUI;
using SCM.HWAPI.SDK.Common;
using SCM.OpenAPI.SDK.Common;
using SCM.PushAPI.SDK.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Print;
using SCM.WMS7.Service.Server;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using Z.EntityFramework.Plus;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 计费处理

        /// <summary>
        /// 创建入库单库存账单服务
        /// </summary>
        /// <param name="hissearchParameters">查询参数</param>
        /// <param name="unity">容器实例</param>
        /// <param name="isTrackReceipt">是否入库跟踪</param>
        /// <param name="whModel">仓库信息</param>
        /// <param name="days">天数，跑账单专用，用于限制读取数据范围</param>
        /// <returns></returns>
        #region 新版,MYSQL
        public string CreateInventoryInvoiceTrackReceipt(SearchParameters hissearchParameters, IWmsWorkContext unity, bool isTrackReceipt = false, WHConfigQueryDTO whModel = null, int days=0)
        {
            // Collects one message for each charge object and day. The same text is logged and
            // returned at the end. The early return for a missing receipt id returns a different
            // string instead.
            StringBuilder resultSb = new StringBuilder();

            // Every collaborator is resolved from the passed container, so the repositories, the
            // billing service and the unit of work are whatever that container supplies. The
            // method stores nothing in fields.
            var dbinventoryHistory = unity.Resolve<CrudRepository<inventory_history>>();
            var dbc = unity.Resolve<CrudRepository<v_contract_rate_charge>>();
            var dts = unity.Resolve<CrudRepository<v_contract_rate_charge2>>();
            // The billing service renders the rate filters into SQL and in-memory conditions,
            // builds the charges and marks the inventory history for each object and day.
            var billingService = unity.Resolve<BillingService>();
            // The base repository serves the filter, contract, receivable and payable lookups and
            // the raw history queries.
            var _crud = unity.Resolve<CrudRepositoryBase>();
            // This unit of work's DataContext is used to detect MySQL or Oracle, to switch off
            // change detection, and for the single Commit after all four sections.
            UnitOfWork<scmwmsContext> dc = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // The database type is checked once, and the local function below reuses the result
            // for every literal it escapes.
            bool backslashEscapes = Microsoft.EntityFrameworkCore.MySqlDatabaseFacadeExtensions.IsMySql(dc.DataContext.Database);
            // On MySQL a backslash inside a string literal is an escape by default, so backslashes
            // are doubled first and then quotes are doubled; elsewhere only quotes are doubled.
            // Example: a\'b becomes a\\''b on MySQL and a\''b on other databases. A null input
            // gives null.
            string EscapeSql(string value) => backslashEscapes
                ? value?.Replace("\\", "\\\\").Replace("'", "''")
                : value?.Replace("'", "''");

            // Empty strings mean no restriction. The owner and receipt clauses below are added
            // only when these are non-empty, and only receipt-tracking mode sets them.
            string receiptid = string.Empty;
            string ownerid = string.Empty;

            // In tracking mode the receipt id is required and the owner id is optional. Both come
            // from the first QueryModel item whose ColumnName matches, so later items with the
            // same column are not read.
            if (isTrackReceipt == true)
            {
                var receiptIdItem = hissearchParameters.QueryModel.Items.FirstOrDefault(x => x.ColumnName == "RECEIPT_ID");
                // 判断receiptid是否为null
                if (receiptIdItem == null || receiptIdItem.Value == null)
                {
                    // Returns before any setting or database read, so nothing is charged or marked
                    // when the RECEIPT_ID item is missing or its value is null.
                    return C.R("BaseInfoService_000237");
                }
                // The receipt value is logged before it is copied, so the log shows what the
                // caller supplied.
                LogEx.LogInfo(string.Format(C.R("BaseInfoService_000238..."), receiptIdItem.Value.ToString()));
                receiptid = receiptIdItem.Value.ToString();

                // A missing or null OWNER_ID item leaves ownerid empty. The contract query and the
                // owner-level history query then cover every owner.
                var ownerIdItem = hissearchParameters.QueryModel.Items.FirstOrDefault(x => x.ColumnName == "OWNER_ID");
                if (ownerIdItem != null && ownerIdItem.Value != null)
                {
                    ownerid = ownerIdItem.Value.ToString();
                }
                LogEx.LogInfo(string.Format(C.R("BaseInfoService_000239..."), ownerid));
                receiptid = receiptIdItem.Value.ToString();

            }

            // From here on EF Core does not run DetectChanges automatically on this context. The
            // flag is not restored before returning, so it stays off for any later use of the same
            // context instance.
            dc.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            // Day window for the history queries. A positive days argument wins; otherwise the
            // setting is parsed, and a missing, non-numeric, zero or negative value falls back to
            // 7. Example: days 0 with setting text abc parses to 0 and becomes 7; days 3 stays 3.
            int invoicedays = -1;
            if (days > 0)
            {
                invoicedays = days;//使用参数
            }
            else
            {
                // This setting is read only when no positive days argument is given, so an
                // explicit argument always overrides it.
                var daysSetting = CacheMethod.GetSetting("SYS-10206", string.Empty, unity);
                if (daysSetting != null && !string.IsNullOrEmpty(daysSetting.VALUE))
                {
                    // TryParse writes 0 when parsing fails, so the check below catches unparsable
                    // text and non-positive numbers alike.
                    int.TryParse(daysSetting.VALUE, out invoicedays);
                }

                if (invoicedays <= 0)
                {
                    invoicedays = 7;
                }
            }

            // Both settings are read once per run. orderReceiptSet feeds the history-marking
            // condition. When isMixStorage has the value Y, it adds the INV_UDF6 split in the
            // owner section.
            var orderReceiptSet = CacheMethod.GetSetting("SYS-10080", string.Empty, unity);
            var isMixStorage = CacheMethod.GetSetting("SYS-ZC-00007", string.Empty, unity);

            // Everything from the rate load to the commit is inside this try. A failure that
            // escapes the per-object try blocks skips the commit and leaves only the messages
            // gathered so far.
            try
            {
                // 获取符合计费条件的信息
                var contractDataSql = dbc.GetQueryableByQuery(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage
                  && q.EFFECTIVE_DATE <= DateTime.Now
                  && q.EXPIRATION_DATE >= DateTime.Now
                  && ((q.RATE_EFFECTIVE_DATE <= DateTime.Now || q.RATE_EFFECTIVE_DATE == null)
                  && (q.RATE_EXPIRATION_DATE >= DateTime.Now || q.RATE_EXPIRATION_DATE == null))
                  && q.STATUS == (ContractStatus.Active), false);

                // Same filter as the first view: storage business type, active status, and
                // contract dates spanning now. Rate dates must also span now, with a null rate
                // effective or expiration date treated as open-ended.
                var contractDataSql2 =  dts.GetQueryableByQuery(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage
                 && q.EFFECTIVE_DATE <= DateTime.Now
                 && q.EXPIRATION_DATE >= DateTime.Now
                 && ((q.RATE_EFFECTIVE_DATE <= DateTime.Now || q.RATE_EFFECTIVE_DATE == null)
                 && (q.RATE_EXPIRATION_DATE >= DateTime.Now || q.RATE_EXPIRATION_DATE == null))
                 && q.STATUS == (ContractStatus.Active), false);


                // When ownerid is set, only rates whose CHARGE_OBJECT_ID equals it are loaded from
                // both views. Otherwise every matching rate of every charge object is loaded.
                List<v_contract_rate_charge> v_contract_rate_charge000 = new List<v_contract_rate_charge>();
                List<v_contract_rate_charge2> v_contract_rate_charge2222 = new List<v_contract_rate_charge2>();//只有附加费用
                if (!string.IsNullOrEmpty(ownerid))
                {
                    // The owner restriction is added to the queryable before ToList, so it is
                    // applied in the query rather than after loading.
                    v_contract_rate_charge000 = contractDataSql.Where(w => w.CHARGE_OBJECT_ID == ownerid)
                        .ToList();
                    v_contract_rate_charge2222 = contractDataSql2.Where(w => w.CHARGE_OBJECT_ID == ownerid)
                      .ToList();
                }
                else
                {
                    v_contract_rate_charge000 = contractDataSql
                        .ToList();
                    v_contract_rate_charge2222 = contractDataSql2
                        .ToList();
                }

                // Rows of the second view are mapped into the first view's type and appended, so
                // the level splits and filters below treat both sources alike.
                v_contract_rate_charge000.AddRange(WmsAutoMapper.Mapper.Map<List<v_contract_rate_charge2>, List<v_contract_rate_charge>>(v_contract_rate_charge2222));

                // De-duplication runs after the merge, so it sees the rates from both views
                // together.
                v_contract_rate_charge000 = CommonMethod.UnionRate(v_contract_rate_charge000);//对重复费率进行去重

                // The order-filter and data-filter rows are loaded once for all merged rates. Each
                // section later picks one rate's rows by RATE_ID.
                var rateids = v_contract_rate_charge000.Select(x => x.RATE_ID).Distinct().ToList();
                var rateFilter = _crud.GetByQuery<billing_rate_filter>(q => rateids.Contains(q.RATE_ID), true).ToList();
                var rateDataFilter = _crud.GetByQuery<billing_rate_data_filter>(q => rateids.Contains(q.RATE_ID), true).ToList();
                // ignoreRateIds collects the FILTER_FIELD values of both filter tables. These
                // values are used below as column names: they are joined into the SQL select text
                // and used as property names for grouping.
                List<string> ignoreRateIds = new List<string>();
                if (rateFilter.Any()) {
                    ignoreRateIds.AddRange(rateFilter.Select(x => x.FILTER_FIELD).Distinct().ToList());
                }
                if (rateDataFilter.Any())
                {
                    ignoreRateIds.AddRange(rateDataFilter.Select(x => x.FILTER_FIELD).Distinct().ToList());
                }
                // Removes duplicates across the two filter tables, so a column filtered by both
                // appears once in the select text.
                ignoreRateIds = ignoreRateIds.Distinct().ToList();
                // The level comes from INV_LEVEL or RATE_APPLY_LEVEL, and a match on either
                // counts; null is compared as empty. A rate whose two columns hold different level
                // codes lands in two sections.
                var al_v_contract_rate_charge = v_contract_rate_charge000.Where(q => (q.INV_LEVEL ?? "") == "AL" || (q.RATE_APPLY_LEVEL ?? "") == "AL").ToList();


                // Base keys for the in-memory collapse of history rows. The list is shared: each
                // section inserts its own object column at the front and appends the filter
                // columns, and these additions remain for the sections after it.
                var groupsFields = new List<string>() {
                    "INV_DAY",
                    "STORAGE_GEN_MODE",
                    "RECEIPT_ID"
                };

                #region 客户处理
                // Without any AL rate the owner section, including its query, is skipped, and
                // OWNER_ID is never added to groupsFields.
                if (al_v_contract_rate_charge.Count > 0)
                {
                    groupsFields.Insert(0, "OWNER_ID");

                    // These contracts are loaded only to read BILLING_CONTRACT_UDF2 for the
                    // mixed-storage split below.
                    var contractIds = al_v_contract_rate_charge.Select(x => x.CONTRACT_ID).Distinct().ToList();

                    // 获取账单信息
                    var contractListAll = _crud.GetByQuery<billing_contract>(q =>
                          contractIds.Contains(q.CONTRACT_ID), true);

                    //OBJECT_ID 和 ACTION_SC 为客户维度自动分组字段，需要排除
                    ignoreRateIds = ignoreRateIds.Where(x => x != "OBJECT_ID" && x != "ACTION_SC").ToList();

                    // Adding INV_UDF6 makes the query return it and keeps rows apart by it during
                    // grouping. Because ignoreRateIds is shared, the entry stays for the entity,
                    // customer and vendor queries as well.
                    if (isMixStorage != null && isMixStorage.VALUE == "Y")
                    {
                        ignoreRateIds.Add("INV_UDF6");
                    }

                    // Placeholders in order: {0} is the extra columns with a leading comma, {1} is
                    // the day count and {2} is the extra WHERE text. Example: filter columns
                    // SKU_ID and LOT_NO with owner O1 and receipt R1 give ,SKU_ID,LOT_NO and AND
                    // OWNER_ID = 'O1' AND RECEIPT_ID = 'R1'. Oracle uses its own template.
                    string sql = string.Format(Microsoft.EntityFrameworkCore.OracleDatabaseFacadeExtensions.IsOracle(dc.DataContext.Database) ? DBSql.inv_GroupInvHistoryInvByOwnerOracle : DBSql.inv_GroupInvHistoryInvByOwner,
                        (ignoreRateIds.Any() ? $",{string.Join(",", ignoreRateIds.ToArray())}" : string.Empty),
                        invoicedays,
                        string.Concat(!string.IsNullOrEmpty(ownerid) ? $" AND OWNER_ID = '{EscapeSql(ownerid)}'" : string.Empty, (isTrackReceipt == true && !string.IsNullOrEmpty(receiptid) ? $" AND RECEIPT_ID = '{EscapeSql(receiptid)}'" : string.Empty)));

                    // The complete SQL text is logged before it runs, so a failing query can be
                    // reproduced from the log.
                    LogEx.LogInfo($"{C.R("BaseInfoService_000240:")}查询SQL:{sql}");
                    var ownerInventories = new List<InventoryHistoryQueryDTO>();
                    // On MySQL the rows are read through GetInventoryHistorieDatas with the same
                    // SQL text. Other databases map the rows directly with SqlQuery.
                    if (Microsoft.EntityFrameworkCore.MySqlDatabaseFacadeExtensions.IsMySql(dc.DataContext.Database))
                    {
                        ownerInventories = GetInventoryHistorieDatas(_crud, sql);
                    }
                    else
                    {
                        ownerInventories = _crud.SqlQuery<InventoryHistoryQueryDTO>(sql, null).ToList();
                    }

                    // An empty result skips all owner charging for this run. Unlike the no-rate
                    // case, it appends no message.
                    if (ownerInventories.Count > 0)
                    {
                        // The filter columns join the keys before grouping. Each row's key is
                        // built by reflection as FIELD = 'value' pairs joined by AND, and the
                        // first row of each key is kept. A field with no matching property yields
                        // an empty value and never splits rows. Example: two rows equal in
                        // OWNER_ID, INV_DAY, STORAGE_GEN_MODE and RECEIPT_ID but differing only in
                        // an unlisted column collapse to one.
                        groupsFields.AddRange(ignoreRateIds);

                        //按照分组字段进行分组
                        ownerInventories = ownerInventories.GroupBy(x => string.Join(" AND ", groupsFields.Select(field => $"{field} = '{typeof(InventoryHistoryQueryDTO).GetProperty(field)?.GetValue(x)}'")))
                            .Select(x => x.FirstOrDefault()).ToList();

                        // Logs the distinct RATE_GROUP_FIELDS of the owner-level rates, which
                        // later decide the SetInventoryHistory calls.
                        LogEx.LogInfo($"{C.R("BaseInfoService_000240:")}{string.Join(",", al_v_contract_rate_charge.Select(x => x.RATE_GROUP_FIELDS).Distinct().ToArray())}");

                        // The outer loop runs by day and the inner loop by owner. The day key is
                        // the string form of INV_DAY. That same text goes into the SQL condition,
                        // the in-memory condition and SetInventoryHistory, so all three use one
                        // day value.
                        foreach (var dayGroup in ownerInventories.GroupBy(x => Convert.ToString(x.INV_DAY)).ToDictionary(x => x.Key, x => x.ToList()))
                        {
                            foreach (var ownerData in dayGroup.Value.GroupBy(x => x.OWNER_ID).ToDictionary(x => x.Key, x => x.ToList()))
                            {
                                // State for each owner and day. charge starts empty, so its total
                                // reflects only this owner-day's BuildInventoryCharge call.
                                // attachSearch maps each kept rate to its SQL condition, and
                                // ignoreFilterAttachSearch maps it to its in-memory condition.
                                var charge = new BillingCharge();
                                var hasCharge = false;
                                var ignoreRates = new List<string>();
                                var attachSearch = new Dictionary<v_contract_rate_charge, string>();
                                var ignoreFilterAttachSearch = new Dictionary<v_contract_rate_charge, string>();

                                // Only rates whose CHARGE_OBJECT_ID equals this owner apply. An
                                // owner with history but no such rate gets a message and no
                                // charge.
                                var ownerRates = al_v_contract_rate_charge.Where(x => x.CHARGE_OBJECT_ID == ownerData.Key).ToList();
                                if (!ownerRates.Any())
                                {
                                    resultSb.Append(string.Format(C.R("BaseInfoService_000241;"), ownerData.Key, dayGroup.Key));
                                    continue;
                                }

                                // Both conditions are rebuilt from scratch for each rate, so one
                                // rate's filters and UDF2 narrowing never carry into the next
                                // rate.
                                foreach (var rateitem in ownerRates)
                                {
                                    // ownerWhere2 is SQL text with table-qualified columns and
                                    // escaped values, passed on to the charge builder. ownerWhere1
                                    // is a string predicate with double-quoted values, tested in
                                    // memory against the collapsed rows.
                                    string ownerWhere2 = $" AND INVENTORY_HISTORY.INV_DAY = '{EscapeSql(dayGroup.Key)}' AND INVENTORY_HISTORY.OWNER_ID = '{EscapeSql(ownerData.Key)}'";
                                    string ownerWhere1 = $" INV_DAY = \"{dayGroup.Key}\" AND OWNER_ID = \"{ownerData.Key}\" ";

                                    // In mixed storage, if the rate's contract has a non-empty
                                    // BILLING_CONTRACT_UDF2, both conditions are narrowed to rows
                                    // whose INV_UDF6 equals it. A missing contract or an empty
                                    // UDF2 leaves both conditions unchanged.
                                    if (isMixStorage != null && isMixStorage.VALUE == "Y")
                                    {
                                        var contract = contractListAll.FirstOrDefault(x => x.CONTRACT_ID == rateitem.CONTRACT_ID);
                                        if (contract != null && !string.IsNullOrEmpty(contract.BILLING_CONTRACT_UDF2))
                                        {
                                            ownerWhere2 += $" AND INVENTORY_HISTORY.INV_UDF6 = '{EscapeSql(contract.BILLING_CONTRACT_UDF2)}'";
                                            ownerWhere1 += $" AND INV_UDF6 = \"{contract.BILLING_CONTRACT_UDF2}\" ";
                                        }
                                    }

                                    // Selects this rate's rows from the filter lists loaded once
                                    // above. A rate without filter rows is limited only by day,
                                    // owner and the optional UDF6 value.
                                    var rateFilters = rateFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    var rateDataFilters = rateDataFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    // The same filter rows are rendered twice. With true and a map
                                    // from the DTO name to INVENTORY_HISTORY they form the SQL
                                    // condition; with false they form the in-memory one. Each
                                    // rendering is ANDed in parentheses.
                                    if (rateFilters.Any())
                                    {
                                        ownerWhere2 = $" {ownerWhere2} AND ({billingService.GetOrderFilterSql(rateFilters, true, new Dictionary<string, string>() { { "InventoryHistoryQueryDTO", "INVENTORY_HISTORY" } })}) ";
                                        ownerWhere1 = $" {ownerWhere1} AND ({billingService.GetOrderFilterSql(rateFilters, false, null)}) ";
                                    }
                                    // Data filters are appended after the order filters, in the
                                    // same two forms.
                                    if (rateDataFilters.Any())
                                    {
                                        ownerWhere2 = $" {ownerWhere2} AND ({billingService.GetDataFilterSql(rateDataFilters, true)}) ";
                                        ownerWhere1 = $" {ownerWhere1} AND ({billingService.GetDataFilterSql(rateDataFilters, false)}) ";
                                    }

                                    // Pre-check: a rate whose in-memory condition matches none of
                                    // this owner's collapsed rows is recorded in ignoreRates and
                                    // never reaches BuildInventoryCharge.
                                    if (!string.IsNullOrEmpty(ownerWhere1))
                                    {
                                        if (!ownerData.Value.Where(ownerWhere1).ToList().Any())
                                        {
                                            ignoreRates.Add(rateitem.RATE_ID);
                                            continue;
                                        }
                                    }
                                    // Only rates that passed the pre-check are added. Both
                                    // dictionaries are keyed by the rate object itself.
                                    attachSearch.Add(rateitem, ownerWhere2);
                                    ignoreFilterAttachSearch.Add(rateitem, ownerWhere1);
                                }

                                // No rate matched any row. The owner-day is logged, together with
                                // the skipped rate ids if there are any, and it is not charged,
                                // marked or reported in the returned text.
                                if (!attachSearch.Any())
                                {
                                    LogEx.LogInfo($"{C.R("BaseInfoService_000242")}[{ownerData.Key}{C.R("BaseInfoService_000243.")}");
                                    if (ignoreRates.Any())
                                    {
                                        LogEx.LogInfo($"{C.R("BaseInfoService_000242")}[{ownerData.Key}{C.R("BaseInfoService_000244:")}{JsonConvert.JsonSerializer(ignoreRates, false)}");
                                    }
                                    continue;
                                }

                                // Failures from here on are caught for each owner and day, so one
                                // failing owner does not stop the remaining owners or the final
                                // commit.
                                try
                                {
                                    // The first collapsed row stands for the owner-day, and the
                                    // object type is Owner. The kept rates go in both as the
                                    // attachSearch keys and as the rate list.
                                    var result = billingService.BuildInventoryCharge(unity, ownerData.Value.FirstOrDefault(), isTrackReceipt, BillObjectType.Owner, whModel, new BillingChargeParameters() { attachSearch = attachSearch }, attachSearch.Keys.ToList());
                                    // A null result produces no message and no marking for this
                                    // owner-day.
                                    if (result != null)
                                    {
                                        // Because charge was created for this owner-day, the total
                                        // equals this result's TOTAL_CHARGE.
                                        charge.TOTAL_CHARGE += result.TOTAL_CHARGE;

                                        hasCharge = true;
                                        // In tracking mode, each distinct receivable id returned
                                        // is reloaded and passed to the billing_receivable
                                        // overload of SyncOwnerNearEndSummary. Outside tracking
                                        // mode this block is skipped even when ids exist.
                                        if (result.RECEIVABLE_IDS.Count > 0 & isTrackReceipt)
                                        {
                                            var receivableIds = result.RECEIVABLE_IDS.Distinct().ToList();
                                            var recs = _crud.GetByQuery<billing_receivable>(q => receivableIds.Contains(q.RECEIVABLE_ID), true);
                                            if (recs.Count > 0)
                                            {
                                                //处理近端汇总明细关联关系
                                                recs.ForEach(SyncOwnerNearEndSummary);
                                            }
                                        }

                                        // Payables take the same path through the billing_payable
                                        // overload.
                                        if (result.PAYABLE_IDS.Count > 0 & isTrackReceipt)
                                        {
                                            var payableIds = result.PAYABLE_IDS.Distinct().ToList();
                                            var payables = _crud.GetByQuery<billing_payable>(q => payableIds.Contains(q.PAYABLE_ID), true);
                                            if (payables.Count > 0)
                                            {
                                                //处理近端汇总明细关联关系
                                                payables.ForEach(SyncOwnerNearEndSummary);
                                            }
                                        }

                                        //需要更新计费日标记
                                        if (hasCharge || orderReceiptSet == null || orderReceiptSet.VALUE == "Y")
                                        {
                                            LogEx.LogInfo(string.Format(C.R("BaseInfoService_000245"), ownerData.Key, dayGroup.Key));
                                            // Marks history only for rates the result lists in
                                            // rateitem, with one call per distinct
                                            // RATE_GROUP_FIELDS value, keyed by day and OWNER_ID.
                                            // Example: two charged rates sharing one group-fields
                                            // value cause a single SetInventoryHistory call.
                                            foreach (var groupFields in ignoreFilterAttachSearch.Where(x => result.rateitem.Contains(x.Key)).Select(x => x.Key.RATE_GROUP_FIELDS).Distinct().ToList())
                                            {
                                                billingService.SetInventoryHistory(unity, dayGroup.Key, new Dictionary<string, string>() {
                                                { "OWNER_ID", ownerData.Key }
                                                }, null, groupFields, null);
                                            }
                                            LogEx.LogInfo(string.Format(C.R("BaseInfoService_000246"), ownerData.Key, dayGroup.Key));
                                        }

                                        // A positive total appends one message and a zero or
                                        // negative total appends the other; both name the owner
                                        // and the day.
                                        if (charge.TOTAL_CHARGE > decimal.Zero)
                                        {
                                            resultSb.Append(string.Format(C.R("BaseInfoService_000247;"), ownerData.Key, dayGroup.Key));
                                        }
                                        else
                                        {
                                            resultSb.Append(string.Format(C.R("BaseInfoService_000248;"), ownerData.Key, dayGroup.Key));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The exception message is appended to the returned text and
                                    // the loop continues with the next owner.
                                    hasCharge = false;
                                    resultSb.Append(string.Format(C.R("BaseInfoService_000249"), ownerData.Key, dayGroup.Key, ex.Message));
                                }
                            }
                        }
                    }
                }
                #endregion

                #region 主体处理
                // EL rates go through the same steps, keyed by BILLING_ENTITY_ID. Only the
                // differences from the owner section are noted below.
                var entity_v_contract_rate_charge = v_contract_rate_charge000.Where(q => (q.INV_LEVEL ?? "") == "EL" || (q.RATE_APPLY_LEVEL ?? "") == "EL").ToList();
                if (entity_v_contract_rate_charge.Count > 0)
                {
                    // The column is inserted ahead of any OWNER_ID added earlier, so when both
                    // sections run the keys begin with BILLING_ENTITY_ID followed by OWNER_ID.
                    groupsFields.Insert(0, "BILLING_ENTITY_ID");

                    // Repeating the filter changes nothing after the owner section; entries added
                    // there, such as INV_UDF6, stay in the list.
                    ignoreRateIds = ignoreRateIds.Where(x => x != "OBJECT_ID" && x != "ACTION_SC").ToList();

                    // Only the receipt clause goes into {2}. ownerid is not applied to this query,
                    // even in tracking mode.
                    string sql = string.Format(Microsoft.EntityFrameworkCore.OracleDatabaseFacadeExtensions.IsOracle(dc.DataContext.Database) ? DBSql.inv_GroupInvHistoryInvByEntityOracle : DBSql.inv_GroupInvHistoryInvByEntity,
                        (ignoreRateIds.Any() ? $",{string.Join(",", ignoreRateIds.ToArray())}" : string.Empty),
                        invoicedays,
                        (isTrackReceipt == true && !string.IsNullOrEmpty(receiptid) ? $" AND RECEIPT_ID = '{EscapeSql(receiptid)}'" : string.Empty));

                    LogEx.LogInfo($"{C.R("BaseInfoService_000250:")}查询SQL:{sql}");
                    var entityInventories = new List<InventoryHistoryQueryDTO>();
                    // Same read split as the owner section: GetInventoryHistorieDatas on MySQL and
                    // SqlQuery elsewhere.
                    if (Microsoft.EntityFrameworkCore.MySqlDatabaseFacadeExtensions.IsMySql(dc.DataContext.Database))
                    {
                        entityInventories = GetInventoryHistorieDatas(_crud, sql);
                    }
                    else
                    {
                        entityInventories = _crud.SqlQuery<InventoryHistoryQueryDTO>(sql, null).ToList();
                    }

                    if (entityInventories.Count > 0)
                    {
                        // When the owner section has run, its filter columns are already in
                        // groupsFields, so they appear twice in the key. The pair text is then
                        // repeated but the grouping is unchanged.
                        groupsFields.AddRange(ignoreRateIds);

                        entityInventories = entityInventories.GroupBy(x => string.Join(" AND ", groupsFields.Select(field => $"{field} = '{typeof(InventoryHistoryQueryDTO).GetProperty(field)?.GetValue(x)}'")))
                            .Select(x => x.FirstOrDefault()).ToList();

                        LogEx.LogInfo($"{C.R("BaseInfoService_000250:")}{string.Join(",", entity_v_contract_rate_charge.Select(x => x.RATE_GROUP_FIELDS).Distinct().ToArray())}");

                        foreach (var dayGroup in entityInventories.GroupBy(x => Convert.ToString(x.INV_DAY)).ToDictionary(x => x.Key, x => x.ToList()))
                        {
                            // Rows with an empty BILLING_ENTITY_ID are dropped before grouping, so
                            // they are never charged at entity level.
                            foreach (var entityData in dayGroup.Value.Where(x => !string.IsNullOrEmpty(x.BILLING_ENTITY_ID)).GroupBy(x => x.BILLING_ENTITY_ID).ToDictionary(x => x.Key, x => x.ToList()))
                            {
                                var charge = new BillingCharge();
                                var hasCharge = false;
                                var ignoreRates = new List<string>();
                                var attachSearch = new Dictionary<v_contract_rate_charge, string>();
                                var ignoreFilterAttachSearch = new Dictionary<v_contract_rate_charge, string>();

                                // Entity rates match on CHARGE_OBJECT_ID equal to the billing
                                // entity id. An entity without rates gets a message and is
                                // skipped.
                                var entityRates = entity_v_contract_rate_charge.Where(x => x.CHARGE_OBJECT_ID == entityData.Key).ToList();
                                if (!entityRates.Any())
                                {
                                    resultSb.Append(string.Format(C.R("BaseInfoService_000251;"), entityData.Key, dayGroup.Key));
                                    continue;
                                }

                                foreach (var rateitem in entityRates)
                                {
                                    // There is no mixed-storage narrowing here. Conditions hold
                                    // only the day, the entity and the rate filters.
                                    string entityWhere2 = $" AND INVENTORY_HISTORY.INV_DAY = '{EscapeSql(dayGroup.Key)}' AND INVENTORY_HISTORY.BILLING_ENTITY_ID = '{EscapeSql(entityData.Key)}'";
                                    string entityWhere1 = $" INV_DAY = \"{dayGroup.Key}\" AND BILLING_ENTITY_ID = \"{entityData.Key}\" ";

                                    var rateFilters = rateFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    var rateDataFilters = rateDataFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    if (rateFilters.Any())
                                    {
                                        entityWhere2 = $" {entityWhere2} AND ({billingService.GetOrderFilterSql(rateFilters, true, new Dictionary<string, string>() { { "InventoryHistoryQueryDTO", "INVENTORY_HISTORY" } })}) ";
                                        entityWhere1 = $" {entityWhere1} AND ({billingService.GetOrderFilterSql(rateFilters, false, null)}) ";
                                    }
                                    if (rateDataFilters.Any())
                                    {
                                        entityWhere2 = $" {entityWhere2} AND ({billingService.GetDataFilterSql(rateDataFilters, true)}) ";
                                        entityWhere1 = $" {entityWhere1} AND ({billingService.GetDataFilterSql(rateDataFilters, false)}) ";
                                    }

                                    if (!string.IsNullOrEmpty(entityWhere1))
                                    {
                                        // Same pre-check as the owner section: a rate with no
                                        // in-memory match is skipped and listed in ignoreRates.
                                        if (!entityData.Value.Where(entityWhere1).ToList().Any())
                                        {
                                            ignoreRates.Add(rateitem.RATE_ID);
                                            continue;
                                        }
                                    }
                                    attachSearch.Add(rateitem, entityWhere2);
                                    ignoreFilterAttachSearch.Add(rateitem, entityWhere1);
                                }

                                // With no rate kept, the entity-day is only logged, not charged,
                                // marked or reported.
                                if (!attachSearch.Any())
                                {
                                    LogEx.LogInfo($"{C.R("BaseInfoService_000252")}[{entityData.Key}{C.R("BaseInfoService_000243.")}");
                                    if (ignoreRates.Any())
                                    {
                                        LogEx.LogInfo($"{C.R("BaseInfoService_000252")}[{entityData.Key}{C.R("BaseInfoService_000244:")}{JsonConvert.JsonSerializer(ignoreRates, false)}");
                                    }
                                    continue;
                                }

                                try
                                {
                                    // Same call as the owner section with BillObjectType.Entity
                                    // and the first row of this entity.
                                    var result = billingService.BuildInventoryCharge(unity, entityData.Value.FirstOrDefault(), isTrackReceipt, BillObjectType.Entity, whModel, new BillingChargeParameters() { attachSearch = attachSearch }, attachSearch.Keys.ToList());
                                    if (result != null)
                                    {
                                        charge.TOTAL_CHARGE += result.TOTAL_CHARGE;

                                        hasCharge = true;
                                        // Tracking-mode sync of receivables, then payables, as in
                                        // the owner section.
                                        if (result.RECEIVABLE_IDS.Count > 0 & isTrackReceipt)
                                        {
                                            var receivableIds = result.RECEIVABLE_IDS.Distinct().ToList();
                                            var recs = _crud.GetByQuery<billing_receivable>(q => receivableIds.Contains(q.RECEIVABLE_ID), true);
                                            if (recs.Count > 0)
                                            {
                                                //处理近端汇总明细关联关系
                                                recs.ForEach(SyncOwnerNearEndSummary);
                                            }
                                        }

                                        if (result.PAYABLE_IDS.Count > 0 & isTrackReceipt)
                                        {
                                            var payableIds = result.PAYABLE_IDS.Distinct().ToList();
                                            var payables = _crud.GetByQuery<billing_payable>(q => payableIds.Contains(q.PAYABLE_ID), true);
                                            if (payables.Count > 0)
                                            {
                                                //处理近端汇总明细关联关系
                                                payables.ForEach(SyncOwnerNearEndSummary);
                                            }
                                        }

                                        //需要更新计费日标记
                                        if (hasCharge || orderReceiptSet == null || orderReceiptSet.VALUE == "Y")
                                        {
                                            LogEx.LogInfo(string.Format(C.R("BaseInfoService_000253"), entityData.Key, dayGroup.Key));
                                            // Marks history by day and BILLING_ENTITY_ID, once for
                                            // each distinct group-fields value among the rates
                                            // charged.
                                            foreach (var groupFields in ignoreFilterAttachSearch.Where(x => result.rateitem.Contains(x.Key)).Select(x => x.Key.RATE_GROUP_FIELDS).Distinct().ToList())
                                            {
                                                billingService.SetInventoryHistory(unity, dayGroup.Key, new Dictionary<string, string>() {
                                                { "BILLING_ENTITY_ID", entityData.Key }
                                                }, null, groupFields, null);
                                            }
                                            LogEx.LogInfo(string.Format(C.R("BaseInfoService_000254"), entityData.Key, dayGroup.Key));
                                        }

                                        // The message choice again depends on whether the total is
                                        // above zero.
                                        if (charge.TOTAL_CHARGE > decimal.Zero)
                                        {
                                            resultSb.Append(string.Format(C.R("BaseInfoService_000255; "), entityData.Key, dayGroup.Key));
                                        }
                                        else
                                        {
                                            resultSb.Append(string.Format(C.R("BaseInfoService_000256;"), entityData.Key, dayGroup.Key));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The error is appended and the remaining entities and days
                                    // still run.
                                    hasCharge = false;
                                    resultSb.Append(string.Format(C.R("BaseInfoService_000257"), entityData.Key, dayGroup.Key, ex.Message));
                                }
                            }
                        }
                    }
                }
                #endregion

                #region 收货方处理
                // CL rates repeat the same steps keyed by CUSTOMER_ID.
                var customer_v_contract_rate_charge = v_contract_rate_charge000.Where(q => (q.INV_LEVEL ?? "") == "CL" || (q.RATE_APPLY_LEVEL ?? "") == "CL").ToList();
                if (customer_v_contract_rate_charge.Count > 0)
                {
                    // CUSTOMER_ID goes to the front of the shared key list, ahead of any keys the
                    // earlier sections inserted.
                    groupsFields.Insert(0, "CUSTOMER_ID");

                    // The filter again drops the two automatic customer-dimension fields, while
                    // earlier additions stay.
                    ignoreRateIds = ignoreRateIds.Where(x => x != "OBJECT_ID" && x != "ACTION_SC").ToList();

                    // As in the entity section, only the receipt clause is added, not the owner
                    // id.
                    string sql = string.Format(Microsoft.EntityFrameworkCore.OracleDatabaseFacadeExtensions.IsOracle(dc.DataContext.Database) ? DBSql.inv_GroupInvHistoryInvByCustomerOracle : DBSql.inv_GroupInvHistoryInvByCustomer,
                        (ignoreRateIds.Any() ? $",{string.Join(",", ignoreRateIds.ToArray())}" : string.Empty),
                        invoicedays,
                        (isTrackReceipt == true && !string.IsNullOrEmpty(receiptid) ? $" AND RECEIPT_ID = '{EscapeSql(receiptid)}'" : string.Empty));

                    LogEx.LogInfo($"{C.R("BaseInfoService_000258:")}查询SQL:{sql}");
                    var customerInventories = new List<InventoryHistoryQueryDTO>();
                    // Same database split for reading the rows.
                    if (Microsoft.EntityFrameworkCore.MySqlDatabaseFacadeExtensions.IsMySql(dc.DataContext.Database))
                    {
                        customerInventories = GetInventoryHistorieDatas(_crud, sql);
                    }
                    else
                    {
                        customerInventories = _crud.SqlQuery<InventoryHistoryQueryDTO>(sql, null).ToList();
                    }

                    if (customerInventories.Count > 0)
                    {
                        // Filter columns are appended once more to the shared keys before the
                        // collapse.
                        groupsFields.AddRange(ignoreRateIds);

                        customerInventories = customerInventories.GroupBy(x => string.Join(" AND ", groupsFields.Select(field => $"{field} = '{typeof(InventoryHistoryQueryDTO).GetProperty(field)?.GetValue(x)}'")))
                            .Select(x => x.FirstOrDefault()).ToList();

                        LogEx.LogInfo($"{C.R("BaseInfoService_000258:")}{string.Join(",", customer_v_contract_rate_charge.Select(x => x.RATE_GROUP_FIELDS).Distinct().ToArray())}");

                        foreach (var dayGroup in customerInventories.GroupBy(x => Convert.ToString(x.INV_DAY)).ToDictionary(x => x.Key, x => x.ToList()))
                        {
                            // Rows with an empty CUSTOMER_ID are dropped, then the remaining rows
                            // are grouped per customer within the day.
                            foreach (var customerData in dayGroup.Value.Where(x => !string.IsNullOrEmpty(x.CUSTOMER_ID)).GroupBy(x => x.CUSTOMER_ID).ToDictionary(x => x.Key, x => x.ToList()))
                            {
                                var charge = new BillingCharge();
                                var hasCharge = false;
                                var ignoreRates = new List<string>();
                                var attachSearch = new Dictionary<v_contract_rate_charge, string>();
                                var ignoreFilterAttachSearch = new Dictionary<v_contract_rate_charge, string>();

                                var customerRates = customer_v_contract_rate_charge.Where(x => x.CHARGE_OBJECT_ID == customerData.Key).ToList();
                                if (!customerRates.Any())
                                {
                                    // The message is assembled from the formatted customer id, the
                                    // day and a second text, with no charge attempted.
                                    resultSb.Append($"{string.Format(C.R("BaseInfoService_000309,"), customerData.Key)}{dayGroup.Key}{C.R(": BaseInfoService_000268;")}");
                                    continue;
                                }

                                foreach (var rateitem in customerRates)
                                {
                                    // Same SQL and in-memory condition pair, narrowed by day and
                                    // CUSTOMER_ID.
                                    string customerWhere2 = $" AND INVENTORY_HISTORY.INV_DAY = '{EscapeSql(dayGroup.Key)}' AND INVENTORY_HISTORY.CUSTOMER_ID = '{EscapeSql(customerData.Key)}'";
                                    string customerWhere1 = $" INV_DAY = \"{dayGroup.Key}\" AND CUSTOMER_ID = \"{customerData.Key}\" ";

                                    var rateFilters = rateFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    var rateDataFilters = rateDataFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    if (rateFilters.Any())
                                    {
                                        customerWhere2 = $" {customerWhere2} AND ({billingService.GetOrderFilterSql(rateFilters, true, new Dictionary<string, string>() { { "InventoryHistoryQueryDTO", "INVENTORY_HISTORY" } })}) ";
                                        customerWhere1 = $" {customerWhere1} AND ({billingService.GetOrderFilterSql(rateFilters, false, null)}) ";
                                    }
                                    if (rateDataFilters.Any())
                                    {
                                        customerWhere2 = $" {customerWhere2} AND ({billingService.GetDataFilterSql(rateDataFilters, true)}) ";
                                        customerWhere1 = $" {customerWhere1} AND ({billingService.GetDataFilterSql(rateDataFilters, false)}) ";
                                    }

                                    if (!string.IsNullOrEmpty(customerWhere1))
                                    {
                                        // A rate with no in-memory match for this customer's rows
                                        // is skipped.
                                        if (!customerData.Value.Where(customerWhere1).ToList().Any())
                                        {
                                            ignoreRates.Add(rateitem.RATE_ID);
                                            continue;
                                        }
                                    }
                                    attachSearch.Add(rateitem, customerWhere2);
                                    ignoreFilterAttachSearch.Add(rateitem, customerWhere1);
                                }

                                // When no rate is kept, the customer-day is logged only.
                                if (!attachSearch.Any())
                                {
                                    LogEx.LogInfo($"{C.R("BaseInfoService_000259")}[{customerData.Key}{C.R("BaseInfoService_000243.")}");
                                    if (ignoreRates.Any())
                                    {
                                        LogEx.LogInfo($"{C.R("BaseInfoService_000259")}[{customerData.Key}{C.R("BaseInfoService_000244:")}{JsonConvert.JsonSerializer(ignoreRates, false)}");
                                    }
                                    continue;
                                }

                                try
                                {
                                    // The charge is built as BillObjectType.Customer from the
                                    // first row of this customer.
                                    var result = billingService.BuildInventoryCharge(unity, customerData.Value.FirstOrDefault(), isTrackReceipt, BillObjectType.Customer, whModel, new BillingChargeParameters() { attachSearch = attachSearch }, attachSearch.Keys.ToList());
                                    if (result != null)
                                    {
                                        charge.TOTAL_CHARGE += result.TOTAL_CHARGE;

                                        hasCharge = true;
                                        if (result.RECEIVABLE_IDS.Count > 0 & isTrackReceipt)
                                        {
                                            var receivableIds = result.RECEIVABLE_IDS.Distinct().ToList();
                                            var recs = _crud.GetByQuery<billing_receivable>(q => receivableIds.Contains(q.RECEIVABLE_ID), true);
                                            if (recs.Count > 0)
                                            {
                                                //处理近端汇总明细关联关系
                                                recs.ForEach(SyncOwnerNearEndSummary);
                                            }
                                        }

                                        if (result.PAYABLE_IDS.Count > 0 & isTrackReceipt)
                                        {
                                            var payableIds = result.PAYABLE_IDS.Distinct().ToList();
                                            var payables = _crud.GetByQuery<billing_payable>(q => payableIds.Contains(q.PAYABLE_ID), true);
                                            if (payables.Count > 0)
                                            {
                                                //处理近端汇总明细关联关系
                                                payables.ForEach(SyncOwnerNearEndSummary);
                                            }
                                        }

                                        //需要更新计费日标记
                                        if (hasCharge || orderReceiptSet == null || orderReceiptSet.VALUE == "Y")
                                        {
                                            LogEx.LogInfo(string.Format(C.R("BaseInfoService_000260"), customerData.Key, dayGroup.Key));
                                            // Marks history by day and CUSTOMER_ID for the rates
                                            // the result reports.
                                            foreach (var groupFields in ignoreFilterAttachSearch.Where(x => result.rateitem.Contains(x.Key)).Select(x => x.Key.RATE_GROUP_FIELDS).Distinct().ToList())
                                            {
                                                billingService.SetInventoryHistory(unity, dayGroup.Key, new Dictionary<string, string>() {
                                                { "CUSTOMER_ID", customerData.Key }
                                                }, null, groupFields, null);
                                            }
                                            LogEx.LogInfo(string.Format(C.R("BaseInfoService_000261"), customerData.Key, dayGroup.Key));
                                        }

                                        if (charge.TOTAL_CHARGE > decimal.Zero)
                                        {
                                            // Success and zero-total messages share the prefix and
                                            // day and differ in the closing text.
                                            resultSb.Append($"{string.Format(C.R("BaseInfoService_000262,"), customerData.Key)}{dayGroup.Key}{C.R(": BaseInfoService_000263;")}");
                                        }
                                        else
                                        {
                                            resultSb.Append($"{string.Format(C.R("BaseInfoService_000262,"), customerData.Key)}{dayGroup.Key}{C.R(": BaseInfoService_000264;")}");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The error text is appended after the customer and day, and
                                    // the loop goes on.
                                    hasCharge = false;
                                    resultSb.Append($"{string.Format(C.R("BaseInfoService_000262,"), customerData.Key)}{dayGroup.Key}{C.R(": BaseInfoService_000265:")}{ex.Message}");
                                }
                            }
                        }
                    }
                }
                #endregion

                #region 供应商处理
                // VL rates repeat the same steps keyed by VENDOR_ID; this is the last section
                // before the commit.
                var vendor_v_contract_rate_charge = v_contract_rate_charge000.Where(q => (q.INV_LEVEL ?? "") == "VL" || (q.RATE_APPLY_LEVEL ?? "") == "VL").ToList();
                if (vendor_v_contract_rate_charge.Count > 0)
                {
                    // VENDOR_ID is inserted at the front of the shared keys, ahead of any keys
                    // inserted by earlier sections.
                    groupsFields.Insert(0, "VENDOR_ID");

                    ignoreRateIds = ignoreRateIds.Where(x => x != "OBJECT_ID" && x != "ACTION_SC").ToList();

                    // The vendor query also receives only the receipt clause.
                    string sql = string.Format(Microsoft.EntityFrameworkCore.OracleDatabaseFacadeExtensions.IsOracle(dc.DataContext.Database) ? DBSql.inv_GroupInvHistoryInvByVendorOracle : DBSql.inv_GroupInvHistoryInvByVendor,
                        (ignoreRateIds.Any() ? $",{string.Join(",", ignoreRateIds.ToArray())}" : string.Empty),
                        invoicedays,
                        (isTrackReceipt == true && !string.IsNullOrEmpty(receiptid) ? $" AND RECEIPT_ID = '{EscapeSql(receiptid)}'" : string.Empty));

                    LogEx.LogInfo($"{C.R("BaseInfoService_000266:")}查询SQL:{sql}");
                    var vendorInventories = new List<InventoryHistoryQueryDTO>();
                    if (Microsoft.EntityFrameworkCore.MySqlDatabaseFacadeExtensions.IsMySql(dc.DataContext.Database))
                    {
                        // Same MySQL and SqlQuery split for reading rows.
                        vendorInventories = GetInventoryHistorieDatas(_crud, sql);
                    }
                    else
                    {
                        vendorInventories = _crud.SqlQuery<InventoryHistoryQueryDTO>(sql, null).ToList();
                    }

                    if (vendorInventories.Count > 0)
                    {
                        // Filter columns are appended to the shared keys for the vendor collapse.
                        groupsFields.AddRange(ignoreRateIds);

                        vendorInventories = vendorInventories.GroupBy(x => string.Join(" AND ", groupsFields.Select(field => $"{field} = '{typeof(InventoryHistoryQueryDTO).GetProperty(field)?.GetValue(x)}'")))
                            .Select(x => x.FirstOrDefault()).ToList();

                        LogEx.LogInfo($"{C.R("BaseInfoService_000266:")}{string.Join(",", vendor_v_contract_rate_charge.Select(x => x.RATE_GROUP_FIELDS).Distinct().ToArray())}");

                        foreach (var dayGroup in vendorInventories.GroupBy(x => Convert.ToString(x.INV_DAY)).ToDictionary(x => x.Key, x => x.ToList()))
                        {
                            // Rows with an empty VENDOR_ID are dropped before grouping by vendor
                            // within each day.
                            foreach (var vendorData in dayGroup.Value.Where(x => !string.IsNullOrEmpty(x.VENDOR_ID)).GroupBy(x => x.VENDOR_ID).ToDictionary(x => x.Key, x => x.ToList()))
                            {
                                var charge = new BillingCharge();
                                var hasCharge = false;
                                var ignoreRates = new List<string>();
                                var attachSearch = new Dictionary<v_contract_rate_charge, string>();
                                var ignoreFilterAttachSearch = new Dictionary<v_contract_rate_charge, string>();

                                var vendorRates = vendor_v_contract_rate_charge.Where(x => x.CHARGE_OBJECT_ID == vendorData.Key).ToList();
                                if (!vendorRates.Any())
                                {
                                    // A vendor with history but no matching rate gets a message
                                    // and no charge.
                                    resultSb.Append($"{string.Format(C.R("BaseInfoService_000267,"), vendorData.Key)}{dayGroup.Key}{C.R(": BaseInfoService_000268;")}");
                                    continue;
                                }

                                foreach (var rateitem in vendorRates)
                                {
                                    // Conditions are narrowed by day and VENDOR_ID, with no
                                    // mixed-storage narrowing.
                                    string vendorWhere2 = $" AND INVENTORY_HISTORY.INV_DAY = '{EscapeSql(dayGroup.Key)}' AND INVENTORY_HISTORY.VENDOR_ID = '{EscapeSql(vendorData.Key)}'";
                                    string vendorWhere1 = $" INV_DAY = \"{dayGroup.Key}\" AND VENDOR_ID = \"{vendorData.Key}\" ";

                                    var rateFilters = rateFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    var rateDataFilters = rateDataFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    if (rateFilters.Any())
                                    {
                                        vendorWhere2 = $" {vendorWhere2} AND ({billingService.GetOrderFilterSql(rateFilters, true, new Dictionary<string, string>() { { "InventoryHistoryQueryDTO", "INVENTORY_HISTORY" } })}) ";
                                        vendorWhere1 = $" {vendorWhere1} AND ({billingService.GetOrderFilterSql(rateFilters, false, null)}) ";
                                    }
                                    if (rateDataFilters.Any())
                                    {
                                        vendorWhere2 = $" {vendorWhere2} AND ({billingService.GetDataFilterSql(rateDataFilters, true)}) ";
                                        vendorWhere1 = $" {vendorWhere1} AND ({billingService.GetDataFilterSql(rateDataFilters, false)}) ";
                                    }

                                    if (!string.IsNullOrEmpty(vendorWhere1))
                                    {
                                        // A rate with no in-memory match for this vendor's rows is
                                        // recorded and skipped.
                                        if (!vendorData.Value.Where(vendorWhere1).ToList().Any())
                                        {
                                            ignoreRates.Add(rateitem.RATE_ID);
                                            continue;
                                        }
                                    }
                                    attachSearch.Add(rateitem, vendorWhere2);
                                    ignoreFilterAttachSearch.Add(rateitem, vendorWhere1);
                                }

                                // When no rate is kept, the vendor-day is logged only.
                                if (!attachSearch.Any())
                                {
                                    LogEx.LogInfo($"{C.R("BaseInfoService_000269")}[{vendorData.Key}{C.R("BaseInfoService_000243.")}");
                                    if (ignoreRates.Any())
                                    {
                                        LogEx.LogInfo($"{C.R("BaseInfoService_000269")}[{vendorData.Key}{C.R("BaseInfoService_000244:")}{JsonConvert.JsonSerializer(ignoreRates, false)}");
                                    }
                                    continue;
                                }

                                try
                                {
                                    // The charge is built as BillObjectType.Vendor from the first
                                    // row of this vendor.
                                    var result = billingService.BuildInventoryCharge(unity, vendorData.Value.FirstOrDefault(), isTrackReceipt, BillObjectType.Vendor, whModel, new BillingChargeParameters() { attachSearch = attachSearch }, attachSearch.Keys.ToList());
                                    if (result != null)
                                    {
                                        charge.TOTAL_CHARGE += result.TOTAL_CHARGE;

                                        hasCharge = true;
                                        if (result.RECEIVABLE_IDS.Count > 0 & isTrackReceipt)
                                        {
                                            var receivableIds = result.RECEIVABLE_IDS.Distinct().ToList();
                                            var recs = _crud.GetByQuery<billing_receivable>(q => receivableIds.Contains(q.RECEIVABLE_ID), true);
                                            if (recs.Count > 0)
                                            {
                                                //处理近端汇总明细关联关系
                                                recs.ForEach(SyncOwnerNearEndSummary);
                                            }
                                        }

                                        if (result.PAYABLE_IDS.Count > 0 & isTrackReceipt)
                                        {
                                            var payableIds = result.PAYABLE_IDS.Distinct().ToList();
                                            var payables = _crud.GetByQuery<billing_payable>(q => payableIds.Contains(q.PAYABLE_ID), true);
                                            if (payables.Count > 0)
                                            {
                                                //处理近端汇总明细关联关系
                                                payables.ForEach(SyncOwnerNearEndSummary);
                                            }
                                        }

                                        //需要更新计费日标记
                                        if (hasCharge || orderReceiptSet == null || orderReceiptSet.VALUE == "Y")
                                        {
                                            LogEx.LogInfo(string.Format(C.R("BaseInfoService_000270"), vendorData.Key, dayGroup.Key));
                                            // Marks history by day and VENDOR_ID for the rates the
                                            // result reports.
                                            foreach (var groupFields in ignoreFilterAttachSearch.Where(x => result.rateitem.Contains(x.Key)).Select(x => x.Key.RATE_GROUP_FIELDS).Distinct().ToList())
                                            {
                                                billingService.SetInventoryHistory(unity, dayGroup.Key, new Dictionary<string, string>() {
                                                { "VENDOR_ID", vendorData.Key }
                                                }, null, groupFields, null);
                                            }
                                            LogEx.LogInfo(string.Format(C.R("BaseInfoService_000271"), vendorData.Key, dayGroup.Key));
                                        }

                                        if (charge.TOTAL_CHARGE > decimal.Zero)
                                        {
                                            // The closing text differs by whether the total is
                                            // above zero.
                                            resultSb.Append($"{string.Format(C.R("BaseInfoService_000267,"), vendorData.Key)}{dayGroup.Key}{C.R(": BaseInfoService_000263;")}");
                                        }
                                        else
                                        {
                                            resultSb.Append($"{string.Format(C.R("BaseInfoService_000267,"), vendorData.Key)}{dayGroup.Key}{C.R(": BaseInfoService_000264;")}");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The error is appended and the remaining vendors and days
                                    // still run.
                                    hasCharge = false;
                                    resultSb.Append($"{string.Format(C.R("BaseInfoService_000267,"), vendorData.Key)}{dayGroup.Key}{C.R(": BaseInfoService_000265:")}{ex.Message}");
                                }
                            }
                        }
                    }
                }
                #endregion

                // The single commit for all four sections. It runs only when no exception reached
                // the outer catch, so per-object failures caught above do not prevent it.
                dc.Commit(true);
            }
            catch (Exception ex)
            {
                // Message, stack trace and inner exception are logged separately, then execution
                // falls through without committing. No exception reaches the caller.
                LogEx.LogInfo(string.Format(C.R("BaseInfoService_000272"), ex.Message));
                LogEx.LogInfo(string.Format(C.R("BaseInfoService_000273"), ex.StackTrace));
                LogEx.LogInfo(string.Format(C.R("BaseInfoService_000274"), ex.InnerException));
            }
            // The same text is logged and returned. An empty string means no section produced a
            // message.
            LogEx.LogInfo(string.Format(C.R("BaseInfoService_000275..."), resultSb.ToString()));
            return resultSb.ToString();
        }
        #endregion
        #endregion

        /// <summary>
        /// Links a receivable of a receipt-tracking inventory charge to its near-end summary detail (近端汇总明细): no
        /// near-end summary table or link column is in this tree.
        /// </summary>
        private void SyncOwnerNearEndSummary(billing_receivable receivable)
        {
            throw new NotSupportedException("BaseInfoService.SyncOwnerNearEndSummary is not in this tree.");
        }

        /// <summary>
        /// Links a payable of a receipt-tracking inventory charge to its near-end summary detail (近端汇总明细): no
        /// near-end summary table or link column is in this tree.
        /// </summary>
        private void SyncOwnerNearEndSummary(billing_payable payable)
        {
            throw new NotSupportedException("BaseInfoService.SyncOwnerNearEndSummary is not in this tree.");
        }
    }
}
