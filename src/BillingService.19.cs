/*
 * Produces daily storage charges from unbilled inventory history and returns a text summary of the
 * outcome for each billed object and day. CreateInventoryInvoice loads the unbilled history rows
 * of a configurable look-back window, optionally narrowed by the caller's search, and loads the
 * storage rates in effect now. For each inventory day it runs four passes, keyed by owner, billing
 * entity, customer and vendor. Each pass builds per-rate row conditions in two forms: SQL for
 * BuildInventoryCharge and Dynamic LINQ for in-memory checks and for marking. It drops rates that
 * match no row, charges the rest, marks the billed rows through SetInventoryHistory and queues
 * invoice messages. Each day then ends with SyncBillingMark, SaveMessage and a commit, in that
 * order, before the next day starts.
 */
using AutoMapper;
using Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.PagerEx;
using Quantum.FrameWorkCore.ReflectionEx;
using Quantum.FrameWorkCore.StringEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Common;
using SCM.Contract.WebWork.DTO;
using SCM.Message.DTO.WMSDTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Out;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryParameter.Ex;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Tools;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WmsAutoMapper;
namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// hissearchParameters and its QueryModel must be non-null, because QueryModel.Items is
        /// read before any other check. errMessage is assigned in just one place, when the
        /// look-back window holds no unbilled rows, and the returned summary is then empty.
        /// Exceptions raised while charging a group are not rethrown; they are appended to the
        /// summary together with their message, and processing moves on to the next group.
        /// </summary>
        public string CreateInventoryInvoice(SearchParameters hissearchParameters, ref string errMessage)
        {
            // Collects the returned summary: a header with counts first, then one entry per group
            // per day from each of the four passes, in processing order.
            var sb = new System.Text.StringBuilder();
            var cacheManager = CacheManager.GetCache();
            var whInfo = CommonHelper.GetWarehouseFromSession();
            var userContext = UserContext.GetLoginUser();
            // The warehouse taken from the session selects the work context. Without a warehouse
            // an empty id is passed, and every repository and tool below is resolved from that
            // same context.
            var workContext = UnityTool.GetUnityContainer(whInfo != null ? whInfo.WH_GID : string.Empty);
            var inventoryHistoryRepository = workContext.Resolve<CrudRepository<inventory_history>>();
            var chargeRepository = workContext.Resolve<CrudRepository<v_contract_rate_charge>>();
            var chargeRepository2 = workContext.Resolve<CrudRepository<v_contract_rate_charge2>>();
            // crudRepository runs the raw history SQL and reads the rate filter tables.
            // workContext itself is handed on to every helper, so they all work against this
            // warehouse's data.
            var crudRepository = workContext.Resolve<CrudRepositoryBase>();
            // unitOfWork is committed once per inventory day, at the end of the day loop, after
            // that day's marking and messages.
            var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
            var messageTool = workContext.Resolve<MessageTool>();
            var whSetting = workContext.Resolve<WHConfigQueryDTO>();
            // Starts at -1 so that a missing setting falls through to the default applied below.
            var reverseDays = -1;
            //日结模式下计算倒入数据的最大天数
            var billingReverseDaysSetting = CacheMethod.GetSetting("SYS-10206", string.Empty, workContext);
            if (billingReverseDaysSetting != null && !String.IsNullOrEmpty(billingReverseDaysSetting.VALUE))
            {
                // When parsing fails, TryParse sets reverseDays to 0 rather than leaving -1, and
                // the check below turns that 0 into 7.
                int.TryParse(billingReverseDaysSetting.VALUE, out reverseDays);
            }

            // Any value of zero or less, whether from a missing, unparsable or non-positive
            // setting, becomes 7. For example "abc" parses to 0 and becomes 7, "-3" becomes 7, and
            // "30" stays 30.
            if (reverseDays <= 0) 
            {
                reverseDays = 7;
            }

            //是否检查供应商与客户是否匹配
            var checkSearchCustomerVendorSetting = CacheMethod.GetSetting("SYS-10080", string.Empty, workContext);
            // When this setting's VALUE is "Y", the owner pass narrows each rate to rows whose
            // INV_UDF6 equals the BILLING_CONTRACT_UDF2 of the owner's contract. The other passes
            // do not read it.
            var ownerContractFilterSetting = CacheMethod.GetSetting("SYS-ZC-00007", string.Empty, workContext);

            // The SQL template is chosen by database provider, with Oracle getting its own text.
            // The look-back day count fills the template's {0} placeholder.
            var dbFunction =
                unitOfWork.DataContext.Database.IsOracle() ? DBSql.inv_InvHistoryIsBillingNOracle : DBSql.inv_InvHistoryIsBillingN;

            // The caller's search is appended after a leading AND, so the template has to end in a
            // condition that can be extended. An empty QueryModel leaves the loaded query
            // unfiltered.
            var inventorySql = string.Format(dbFunction, reverseDays);
            var attachSearchSql = string.Empty;
            if (hissearchParameters.QueryModel.Items.Any())
            {
                attachSearchSql = hissearchParameters.GetSqlWhereEnhanceGroup();
                inventorySql = $"{inventorySql} AND {attachSearchSql}";
            }
            var attachSearch = hissearchParameters;
            // When the flag is off, the caller's search still narrows which rows are loaded above.
            // However, it is dropped from the per-rate SQL conditions and from the rows
            // SetInventoryHistory marks. The SearchParameters and its SQL text are cleared
            // together so the charge conditions and the marking agree.
            if (!isGenerateStorageChargeByFilterCondition)
            {
                attachSearch = null;
                attachSearchSql = string.Empty;
            }
            var inventoryHistories = new List<InventoryHistoryQueryDTO>();
            // On MySQL the rows are read through GetInventoryHistorieDatas. Other providers run
            // the same SQL straight into InventoryHistoryQueryDTO.
            if (unitOfWork.DataContext.Database.IsMySql())
            {
                inventoryHistories = GetInventoryHistorieDatas(crudRepository, inventorySql);
            }
            else
            {
                inventoryHistories = crudRepository.SqlQuery<InventoryHistoryQueryDTO>(inventorySql).ToList();
            }
            // A separate list of the loaded rows; the per-day groups below are taken from it and
            // are not refreshed while rows get marked.
            var inventoryHistoryEntity = new List<InventoryHistoryQueryDTO>(inventoryHistories);
            // With no rows, nothing is charged, marked or committed; the else branch at the end
            // sets errMessage.
            if (inventoryHistoryEntity.Count > 0)
            {
                //获取计费方案，用于过滤重复
                var rates = chargeRepository
                        .GetByQuery(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage
                                         && q.EFFECTIVE_DATE <= DateTime.Now
                                         && q.EXPIRATION_DATE >= DateTime.Now
                                         && (q.RATE_EFFECTIVE_DATE <= DateTime.Now ||
                                             q.RATE_EFFECTIVE_DATE == null)
                                         && (q.RATE_EXPIRATION_DATE >= DateTime.Now ||
                                             q.RATE_EXPIRATION_DATE == null)
                                         && q.STATUS == ContractStatus.Active, true, false);

                // The second rate view is queried with the same filter as the first: storage
                // business type, status Active, and contract dates and rate dates that include
                // now. A rate date left null counts as open-ended.
                var rates2 = chargeRepository2
                        .GetByQuery(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage
                                         && q.EFFECTIVE_DATE <= DateTime.Now
                                         && q.EXPIRATION_DATE >= DateTime.Now
                                         && (q.RATE_EFFECTIVE_DATE <= DateTime.Now ||
                                             q.RATE_EFFECTIVE_DATE == null)
                                         && (q.RATE_EXPIRATION_DATE >= DateTime.Now ||
                                             q.RATE_EXPIRATION_DATE == null)
                                         && q.STATUS == ContractStatus.Active, true, false);
                // The rows of the second view are mapped to v_contract_rate_charge through
                // WmsAutoMapper. Both sets then sit in one list before UnionRate runs over it.
                rates.AddRange(WmsAutoMapper.Mapper.Map<List<v_contract_rate_charge2>, List<v_contract_rate_charge>>(rates2));
                //对计费方案进行过滤
                rates = CommonMethod.UnionRate(rates);

                var rateIds = rates.Select(x => x.RATE_ID).Distinct().ToList();
                // Order filters and data filters for every collected RATE_ID are loaded once here.
                // They are then split by RATE_ID inside the loops, instead of being queried per
                // rate and per day.
                var rateFilter = crudRepository.GetByQuery<billing_rate_filter>(q => rateIds.Contains(q.RATE_ID)).ToList();
                var rateDataFilter = crudRepository.GetByQuery<billing_rate_data_filter>(q => rateIds.Contains(q.RATE_ID)).ToList();
                var allRateFilterRateIds = new List<string>();
                if (rateFilter.Any())
                {
                    allRateFilterRateIds.AddRange(rateFilter.Select(x => x.RATE_ID).Distinct().ToList());
                }
                if (rateDataFilter.Any())
                {
                    allRateFilterRateIds.AddRange(rateDataFilter.Select(x => x.RATE_ID).Distinct().ToList());
                }
                allRateFilterRateIds = allRateFilterRateIds.Distinct().ToList();

                // INV_DAY is the grouping key and is written into every per-rate condition.
                // Because of this, each day is charged, marked and committed on its own.
                var invHistorysGroupByInvDays =
                    inventoryHistoryEntity.GroupBy(x => x.INV_DAY);//库存历史数据按照日期分组
                // The summary header is formatted with the total row count and the number of days;
                // for example, 5 rows spread over 2 days passes 5 and 2.
                sb.Append(string.Format(C.R("BaseInfoService_000277"), inventoryHistoryEntity.Count, invHistorysGroupByInvDays.Count()));
                foreach (var invDayGroup in invHistorysGroupByInvDays)
                {
                    // Passed to every SetInventoryHistory call of the day across all four passes,
                    // then handed to SyncBillingMark once the passes are done.
                    var messageSubscribeSettingList = new List<string>();
                    // Filled by SendInvHistoryToInvoiceMessage in each pass, and saved once by
                    // SaveMessage at the end of the day.
                    var processedIvntryDays = new List<InventoryHistoryToInvoiceMessageDTO>();
                    // The same storage rate list is selected again at the start of each pass. The
                    // match to a particular owner, entity, customer or vendor happens later,
                    // against the rate's OWNER_ID.
                    var billingRatesByDay = rates.Where(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage).ToList();
                    //#region 处理货主计费
                    if (billingRatesByDay.Count > 0)
                    {
                        // Loads the contracts whose CONTRACT_ID equals one of the rates'
                        // OWNER_IDs. They are used only for the INV_UDF6 narrowing in this pass.
                        var ownerIds = billingRatesByDay.Select(x => x.OWNER_ID).Distinct().ToList();
                        var billingContracts =
                            crudRepository.GetByQuery<billing_contract>(q => ownerIds.Contains(q.CONTRACT_ID));
                        LogEx.LogInfo($"{C.R("BaseInfoService_000240:")}{string.Join(",", (billingRatesByDay.Select(x => x.OWNER_ID).Distinct()).ToArray())}");

                        // Groups the day's rows by OWNER_ID. Unlike the later passes, no row is
                        // filtered out here for an empty id.
                        var advOwnerGroups =
                                invDayGroup.GroupBy(x => x.OWNER_ID).ToDictionary(x => x.Key,
                                    x => x.ToList());


                        // Each owner is handled on its own, with its own rate list, conditions and
                        // try block. A failure for one owner therefore becomes a summary entry,
                        // and the loop carries on with the next owner.
                        foreach (var ownerData in advOwnerGroups)
                        {
                            // result only totals this owner's charge, which decides the wording of
                            // the summary entry.
                            var result = new BillingCharge();
                            // Collects the RATE_IDs whose condition matched none of the owner's
                            // rows, so they can be logged if every rate drops out.
                            var billingRateIdsException = new List<string>();

                            //存储方案与筛选SQL组成的键值对与
                            var rateContainers = new Dictionary<v_contract_rate_charge, string>();
                            //存储方案与不包含单日筛选信息的筛选SQL组成的键值对
                            var rateFilterContainers = new Dictionary<v_contract_rate_charge, string>();

                            //获取货主计费方案
                            var ownerBillingRatesByDay =
                                billingRatesByDay.Where(q =>
                                    q.OWNER_ID == ownerData.Key).ToList();

                            // An owner whose rows have no matching rate gets a summary entry and
                            // is skipped, and its rows stay unmarked.
                            if (!ownerBillingRatesByDay.Any())
                            {
                                sb.Append($"{string.Format(C.R("BillingService_000075,"), ownerData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000268;")}");
                                continue;
                            }
                            else
                            {//处理计费方案
                                foreach (var rateitem in ownerBillingRatesByDay)
                                {
                                    // The SQL form of the condition is passed to the charge
                                    // builder, with table-qualified columns and single-quoted
                                    // literals. For day D1 and owner O1 it reads " AND
                                    // INVENTORY_HISTORY.INV_DAY = 'D1' AND
                                    // INVENTORY_HISTORY.OWNER_ID = 'O1'".
                                    var rateFilterContainerItem = string.Format(" AND INVENTORY_HISTORY.INV_DAY = '{0}' AND INVENTORY_HISTORY.OWNER_ID = '{1}'", invDayGroup.Key, ownerData.Key);
                                    // The Dynamic LINQ form uses bare property names and
                                    // double-quoted literals, and serves both the in-memory test
                                    // and SetInventoryHistory. For D1 and O1 it reads ' INV_DAY =
                                    // "D1" AND OWNER_ID = "O1" '.
                                    var rateFilterContainerItem1 = string.Format(" INV_DAY = \"{0}\" AND OWNER_ID = \"{1}\" ", invDayGroup.Key, ownerData.Key);
                                    // The caller's search text goes into the SQL form only. The
                                    // marking step receives the same search separately, as
                                    // attachSearch.
                                    if (!string.IsNullOrWhiteSpace(attachSearchSql))
                                    {
                                        rateFilterContainerItem += $" AND {attachSearchSql}";
                                    }
                                    if (ownerContractFilterSetting != null && ownerContractFilterSetting.VALUE == "Y")
                                    {
                                        // The contract is looked up by the rate's OWNER_ID, which
                                        // equals ownerData.Key at this point.
                                        var ownerFilter = billingContracts.FirstOrDefault(x =>
                                            x.CONTRACT_ID == rateitem.OWNER_ID);
                                        // With no contract, or an empty BILLING_CONTRACT_UDF2, the
                                        // rate applies to all of the owner's rows for the day.
                                        if (ownerFilter != null && !string.IsNullOrEmpty(ownerFilter.BILLING_CONTRACT_UDF2))
                                        {
                                            // The INV_UDF6 condition is added to both forms, so
                                            // the in-memory test and the marking cover the same
                                            // rows as the charge.
                                            rateFilterContainerItem += $" AND INVENTORY_HISTORY.INV_UDF6 = '{ownerFilter.BILLING_CONTRACT_UDF2}'";
                                            rateFilterContainerItem1 += $" AND INV_UDF6 = \"{ownerFilter.BILLING_CONTRACT_UDF2}\" ";
                                        }
                                    }

                                    //过滤出单当前方案的筛选信息
                                    var rateFilterItem =
                                        rateFilter.Where(q => q.RATE_ID == rateitem.RATE_ID).ToList();
                                    var rateDataFilterItem =
                                        rateDataFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    // GetOrderFilterSql is called twice. With true and a map from
                                    // InventoryHistoryQueryDTO to INVENTORY_HISTORY it builds the
                                    // SQL form; with false and no map it builds the Dynamic LINQ
                                    // form. The parentheses keep any OR inside the rate filter
                                    // from escaping the AND conditions before it.
                                    if (rateFilterItem.Any())
                                    {//把计费筛选的SQL语句拼接到过滤SQL中
                                        rateFilterContainerItem = $" {rateFilterContainerItem} AND ({GetOrderFilterSql(rateFilterItem, true, new Dictionary<string, string>()
                                        {
                                            {"InventoryHistoryQueryDTO","INVENTORY_HISTORY" }
                                        })}) ";
                                        rateFilterContainerItem1 = $" {rateFilterContainerItem1} AND ({GetOrderFilterSql(rateFilterItem, false, null)}) ";
                                    }
                                    // Data filters are appended after order filters, again in both
                                    // forms, so a rate that has both kinds must satisfy both of
                                    // them.
                                    if (rateDataFilterItem.Any())
                                    {//把计费筛选的SQL语句拼接到过滤SQL中
                                        rateFilterContainerItem =
                                            $" {rateFilterContainerItem} AND ({GetDataFilterSql(rateDataFilterItem, true)}) ";
                                        rateFilterContainerItem1 =
                                            $" {rateFilterContainerItem1} AND ({GetDataFilterSql(rateDataFilterItem, false)}) ";
                                    }

                                    //经过过滤后不存在数据则无需计费
                                    if (!string.IsNullOrEmpty(rateFilterContainerItem1))
                                    {
                                        // The string overload of Where tests the Dynamic LINQ
                                        // condition against this owner's rows in memory. A rate
                                        // that matches none of them is recorded and left out of
                                        // both dictionaries.
                                        var tempdata = ownerData.Value.Where(rateFilterContainerItem1);
                                        if (!tempdata.Any())
                                        {
                                            billingRateIdsException.Add(rateitem.RATE_ID);
                                            continue;
                                        }
                                    }


                                    // Both dictionaries are keyed by the same rate object.
                                    // rateContainers carries the SQL conditions to the charge
                                    // builder, and rateFilterContainers carries the Dynamic LINQ
                                    // conditions used for marking.
                                    rateContainers.Add(rateitem, rateFilterContainerItem);
                                    rateFilterContainers.Add(rateitem, rateFilterContainerItem1);
                                }
                                // When every rate has dropped out, the owner gets log lines and
                                // nothing else: no summary entry, no charge and no marking.
                                if (!rateContainers.Any())
                                {
                                    LogEx.LogInfo(
                                            $"{C.R("BaseInfoService_000010")}[{ownerData.Key}{C.R("BillingService_000076.")}");
                                    if (billingRateIdsException.Any())
                                        LogEx.LogInfo(
                                            $"{C.R("BaseInfoService_000010")}[{ownerData.Key}{C.R("BillingService_000077:")}{JsonConvert.JsonSerializer(billingRateIdsException)}");

                                    continue;
                                }
                            }
                            // Exceptions from charging, marking or messaging for this owner are
                            // caught here. They are appended to the summary with ex.Message, and
                            // the loop continues with the next owner.
                            try
                            {
                                var parameters = new BillingChargeParameters();
                                parameters.attachSearch = rateContainers;
                                // The first row of the group is passed as the representative row,
                                // together with the owner object type, the warehouse settings and
                                // the map from rate to SQL condition. A null result leaves the
                                // owner with no marking, no messages and no summary entry.
                                var chargeResult =
                                    BuildInventoryCharge(workContext, ownerData.Value.FirstOrDefault(),
                                        false, BillObjectType.Owner, whSetting, parameters,
                                        rateContainers.Keys.ToList());
                                if (chargeResult != null)
                                {//保存历史记录
                                    result.TOTAL_CHARGE += chargeResult.TOTAL_CHARGE;
                                    if (true || checkSearchCustomerVendorSetting == null ||
                                        checkSearchCustomerVendorSetting.VALUE == "Y")
                                    {
                                        LogEx.LogInfo(string.Format(C.R("BillingService_000078"), ownerData.Key, invDayGroup.Key));
                                        // Marking runs once per distinct Dynamic LINQ condition,
                                        // so two rates with identical conditions lead to a single
                                        // SetInventoryHistory call.
                                        foreach (var i in rateFilterContainers
                                           .Where(x => x.Value != inventorySql)
                                           .Select(x => x.Value).Distinct().ToList())
                                        {
                                            // The key filter repeats the owner id as a column
                                            // match. attachSearch is null here when the
                                            // filter-condition flag is off.
                                            SetInventoryHistory(workContext, invDayGroup.Key,
                                                new Dictionary<string, string>() { { "OWNER_ID", ownerData.Key } }, attachSearch, i, messageSubscribeSettingList);
                                        }
                                        LogEx.LogInfo(string.Format(C.R("BillingService_000079"), ownerData.Key, invDayGroup.Key));
                                    }

                                    //生成下发消息
                                    SendInvHistoryToInvoiceMessage(messageTool, chargeResult, ownerData.Value.Select(x => x.IVNTRY_HIS_ID).ToList(), whSetting, processedIvntryDays);


                                    // A positive total and a zero or negative total produce
                                    // different summary entries.
                                    if (result.TOTAL_CHARGE > 0)
                                    {
                                        sb.Append($"{string.Format(C.R("BillingService_000075,"), ownerData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000263;")}");
                                    }
                                    else
                                    {
                                        sb.Append($"{string.Format(C.R("BillingService_000075,"), ownerData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000264;")}");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                sb.Append($"{string.Format(C.R("BillingService_000075,"), ownerData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000265:")}{ex.Message}");
                            }

                        }

                    }

                    //#endregion
                    //#region 处理业主计费
                    var billingRatesByDayEntity = rates.Where(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage).ToList();
                    // The billing entity pass uses the same storage rates, with the day's rows
                    // grouped this time by BILLING_ENTITY_ID.
                    if (billingRatesByDayEntity.Count > 0)
                    {
                        LogEx.LogInfo($"{C.R("BaseInfoService_000250:")}{string.Join(",", (billingRatesByDayEntity.Select(x => x.OWNER_ID).Distinct()).ToArray())}");

                        // Rows with an empty BILLING_ENTITY_ID are left out of this pass. A row
                        // with an entity id can be charged both in the owner pass and again here
                        // under its entity.
                        var advEntityGroups =
                                invDayGroup.Where(q => !string.IsNullOrEmpty(q.BILLING_ENTITY_ID))
                                       .GroupBy(x => x.BILLING_ENTITY_ID)
                                       .ToDictionary(x => x.Key, x => x.ToList());


                        foreach (var entityData in advEntityGroups)
                        {
                            var result = new BillingCharge();
                            var billingRateIdsException = new List<string>();

                            //存储方案与筛选SQL组成的键值对与
                            var rateContainers = new Dictionary<v_contract_rate_charge, string>();
                            //存储方案与不包含单日筛选信息的筛选SQL组成的键值对
                            var rateFilterContainers = new Dictionary<v_contract_rate_charge, string>();

                            //获取货主计费方案
                            var entityBillingRatesByDay =
                                billingRatesByDayEntity.Where(q =>
                                    q.OWNER_ID == entityData.Key).ToList();

                            // As in every pass, rates are matched by comparing their OWNER_ID with
                            // the group key, which here is the entity id.
                            if (!entityBillingRatesByDay.Any())
                            {
                                sb.Append($"{string.Format(C.R("BillingService_000080,"), entityData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000268;")}");
                                continue;
                            }
                            else
                            {
                                //处理货主计费方案
                                foreach (var rateitem in entityBillingRatesByDay)
                                {
                                    // For day D1 and entity E1 the SQL form reads " AND
                                    // INVENTORY_HISTORY.INV_DAY = 'D1' AND
                                    // INVENTORY_HISTORY.BILLING_ENTITY_ID = 'E1'"; there is no
                                    // INV_UDF6 narrowing in this pass.
                                    var rateFilterContainerItem =
                                        string.Format(" AND INVENTORY_HISTORY.INV_DAY = '{0}' AND INVENTORY_HISTORY.BILLING_ENTITY_ID = '{1}'", invDayGroup.Key, entityData.Key);

                                    var rateFilterContainerItem1 =
                                        string.Format(" INV_DAY = \"{0}\" AND BILLING_ENTITY_ID = \"{1}\" ", invDayGroup.Key, entityData.Key);

                                    //如果过滤条件是单日免仓租则附加此条件到sql
                                    if (isGenerateStorageChargeByFilterCondition)
                                    {
                                        // Checking the flag gives the same outcome as testing
                                        // attachSearchSql alone, because that text was already
                                        // cleared when the flag is off.
                                        if (!string.IsNullOrWhiteSpace(attachSearchSql))
                                            rateFilterContainerItem += $" AND {attachSearchSql}";
                                    }

                                    //过滤出单当前方案的筛选信息
                                    var rateFilterItem =
                                        rateFilter.Where(q => q.RATE_ID == rateitem.RATE_ID).ToList();
                                    var rateDataFilterItem =
                                        rateDataFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    if (rateFilterItem.Any())
                                    {//把计费筛选的SQL语句拼接到过滤SQL中
                                        rateFilterContainerItem = $" {rateFilterContainerItem} AND ({GetOrderFilterSql(rateFilterItem, true, new Dictionary<string, string>()
                                        {
                                            {"InventoryHistoryQueryDTO","INVENTORY_HISTORY" }
                                        })}) ";
                                        rateFilterContainerItem1 = $" {rateFilterContainerItem1} AND ({GetOrderFilterSql(rateFilterItem, false, null)}) ";
                                    }
                                    if (rateDataFilterItem.Any())
                                    {//把计费筛选的SQL语句拼接到过滤SQL中
                                        rateFilterContainerItem =
                                            $" {rateFilterContainerItem} AND ({GetDataFilterSql(rateDataFilterItem, true)}) ";
                                        rateFilterContainerItem1 =
                                            $" {rateFilterContainerItem1} AND ({GetDataFilterSql(rateDataFilterItem, false)}) ";
                                    }

                                    //经过过滤后不存在数据则无需计费
                                    if (!string.IsNullOrEmpty(rateFilterContainerItem1))
                                    {
                                        // The same in-memory test as in the owner pass, run
                                        // against this entity's rows.
                                        var tempdata = entityData.Value.Where(rateFilterContainerItem1);
                                        if (!tempdata.Any())
                                        {
                                            billingRateIdsException.Add(rateitem.RATE_ID);
                                            continue;
                                        }
                                    }

                                    rateContainers.Add(rateitem, rateFilterContainerItem);
                                    rateFilterContainers.Add(rateitem, rateFilterContainerItem1);
                                }
                                if (!rateContainers.Any())
                                {
                                    LogEx.LogInfo(
                                            $"{C.R("BillingService_000080")}[{entityData.Key}{C.R("BaseInfoService_000243.")}");

                                    if (billingRateIdsException.Any())
                                        LogEx.LogInfo(
                                            $"{C.R("BillingService_000080")}[{entityData.Key}{C.R("BaseInfoService_000244:")}{JsonConvert.JsonSerializer(billingRateIdsException)}");
                                    continue;
                                }
                            }
                            try
                            {
                                var parameters = new BillingChargeParameters();
                                parameters.attachSearch = rateContainers;
                                // BillObjectType.Entity tells the charge builder which kind of
                                // object the rates are charged to; the other arguments follow the
                                // owner pass.
                                var chargeResult =
                                    BuildInventoryCharge(workContext, entityData.Value.FirstOrDefault(),
                                        false, BillObjectType.Entity,
                                        whSetting, parameters, rateContainers.Keys.ToList());
                                if (chargeResult != null)
                                {
                                    //保存历史记录
                                    result.TOTAL_CHARGE += chargeResult.TOTAL_CHARGE;
                                    if (true || checkSearchCustomerVendorSetting == null ||
                                        checkSearchCustomerVendorSetting.VALUE == "Y")
                                    {
                                        LogEx.LogInfo(string.Format(C.R("BaseInfoService_000253"), entityData.Key, invDayGroup.Key));
                                        // SetInventoryHistory reaches only rows not yet at "Y".
                                        // Rows the owner pass already marked for this day are
                                        // therefore not found again, even though the in-memory
                                        // group above still includes them in the charge.
                                        foreach (var i in rateFilterContainers
                                        .Where(x => x.Value != inventorySql)
                                        .Select(x => x.Value).Distinct().ToList())
                                        {
                                            SetInventoryHistory(workContext, invDayGroup.Key,
                                              new Dictionary<string, string>()
                                              { { "BILLING_ENTITY_ID", entityData.Key } }, attachSearch, i, messageSubscribeSettingList);
                                        }
                                        LogEx.LogInfo(string.Format(C.R("BaseInfoService_000254"), entityData.Key, invDayGroup.Key));
                                    }

                                    //生成下发消息
                                    SendInvHistoryToInvoiceMessage(messageTool, chargeResult, entityData.Value.Select(x => x.IVNTRY_HIS_ID).ToList(), whSetting, processedIvntryDays);



                                    if (result.TOTAL_CHARGE > 0)
                                    {
                                        sb.Append($"{string.Format(C.R("BillingService_000080,"), entityData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000263;")}");
                                    }
                                    else
                                    {
                                        sb.Append($"{string.Format(C.R("BillingService_000080,"), entityData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000264;")}");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                sb.Append($"{string.Format(C.R("BillingService_000080,"), entityData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000265:")}{ex.Message}");
                            }
                        }

                    }
                    //#endregion
                    //#region 处理客户计费
                    var billingRatesByDayCustomer = rates.Where(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage).ToList();
                    // The customer pass groups by CUSTOMER_ID and skips rows with an empty
                    // customer id.
                    if (billingRatesByDayCustomer.Count > 0)
                    {
                        LogEx.LogInfo($"{C.R("BaseInfoService_000258:")}{string.Join(",", (billingRatesByDayCustomer.Select(x => x.OWNER_ID).Distinct()).ToArray())}");

                        var advCustomerGroups =
                                invDayGroup.Where(q => !string.IsNullOrEmpty(q.CUSTOMER_ID))
                                           .GroupBy(x => x.CUSTOMER_ID)
                                           .ToDictionary(x => x.Key, x => x.ToList());


                        foreach (var customerData in advCustomerGroups)
                        {
                            var result = new BillingCharge();
                            var billingRateIdsException = new List<string>();

                            //存储方案与筛选SQL组成的键值对
                            var rateContainers = new Dictionary<v_contract_rate_charge, string>();
                            //存储方案与不包含单日筛选信息的筛选SQL组成的键值对
                            var rateFilterContainers = new Dictionary<v_contract_rate_charge, string>();

                            //获取货主计费方案
                            var customerBillingRatesByDay =
                                billingRatesByDayCustomer.Where(q =>
                                    q.OWNER_ID == customerData.Key).ToList();

                            if (!customerBillingRatesByDay.Any())
                            {
                                sb.Append($"{string.Format(C.R("BaseInfoService_000262,"), customerData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000268;")}");
                                continue;
                            }
                            else
                            {
                                //处理计费方案
                                foreach (var rateitem in customerBillingRatesByDay)
                                {
                                    // For day D1 and customer C1 the SQL form reads " AND
                                    // INVENTORY_HISTORY.INV_DAY = 'D1' AND
                                    // INVENTORY_HISTORY.CUSTOMER_ID = 'C1'".
                                    var rateFilterContainerItem =
                                        string.Format(" AND INVENTORY_HISTORY.INV_DAY = '{0}' AND INVENTORY_HISTORY.CUSTOMER_ID = '{1}'", invDayGroup.Key, customerData.Key);

                                    var rateFilterContainerItem1 =
                                        string.Format(" INV_DAY = \"{0}\" AND CUSTOMER_ID = \"{1}\" ", invDayGroup.Key, customerData.Key);

                                    //如果过滤条件是单日免仓租则附加此条件到sql
                                    if (!string.IsNullOrWhiteSpace(attachSearchSql))
                                    {
                                        // attachSearchSql is already empty when the
                                        // filter-condition flag is off, so this matches the entity
                                        // pass's explicit flag check.
                                        rateFilterContainerItem += $" AND {attachSearchSql}";
                                    }

                                    //过滤出单当前方案的筛选信息
                                    var rateFilterItem =
                                        rateFilter.Where(q => q.RATE_ID == rateitem.RATE_ID).ToList();
                                    var rateDataFilterItem =
                                        rateDataFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    if (rateFilterItem.Any())
                                    {//把计费筛选的SQL语句拼接到过滤SQL中
                                        rateFilterContainerItem = $" {rateFilterContainerItem} AND ({GetOrderFilterSql(rateFilterItem, true, new Dictionary<string, string>()
                                        {
                                            {"InventoryHistoryQueryDTO","INVENTORY_HISTORY" }
                                        })}) ";
                                        rateFilterContainerItem1 = $" {rateFilterContainerItem1} AND ({GetOrderFilterSql(rateFilterItem, false, null)}) ";
                                    }
                                    if (rateDataFilterItem.Any())
                                    {//把计费筛选的SQL语句拼接到过滤SQL中
                                        rateFilterContainerItem =
                                            $" {rateFilterContainerItem} AND ({GetDataFilterSql(rateDataFilterItem, true)}) ";
                                        rateFilterContainerItem1 =
                                            $" {rateFilterContainerItem1} AND ({GetDataFilterSql(rateDataFilterItem, false)}) ";
                                    }

                                    if (!string.IsNullOrEmpty(rateFilterContainerItem1))
                                    {
                                        // A customer's rate drops out when none of that customer's
                                        // rows satisfy its Dynamic LINQ condition.
                                        var tempdata = customerData.Value.Where(rateFilterContainerItem1);
                                        if (!tempdata.Any())
                                        {
                                            billingRateIdsException.Add(rateitem.RATE_ID);
                                            continue;
                                        }
                                    }

                                    rateContainers.Add(rateitem, rateFilterContainerItem);
                                    rateFilterContainers.Add(rateitem, rateFilterContainerItem1);
                                }
                                if (!rateContainers.Any())
                                {
                                    LogEx.LogInfo(
                                            $"{C.R("BaseInfoService_000262")}[{customerData.Key}{C.R("BillingService_000076.")}");

                                    if (billingRateIdsException.Any())
                                        LogEx.LogInfo(
                                            $"{C.R("BaseInfoService_000262")}[{customerData.Key}{C.R("BillingService_000077:")}{JsonConvert.JsonSerializer(billingRateIdsException)}");
                                    continue;
                                }
                            }
                            try
                            {
                                var parameters = new BillingChargeParameters();
                                parameters.attachSearch = rateContainers;
                                // BillObjectType.Customer is passed along with the customer's
                                // first row, the settings and the map from rate to SQL condition.
                                var chargeResult = BuildInventoryCharge(workContext, customerData.Value.FirstOrDefault(),
                                    false, BillObjectType.Customer,
                                    whSetting, parameters, rateContainers.Keys.ToList());
                                if (chargeResult != null)
                                {
                                    //保存历史记录
                                    result.TOTAL_CHARGE += chargeResult.TOTAL_CHARGE;
                                    if (true || checkSearchCustomerVendorSetting == null ||
                                        checkSearchCustomerVendorSetting.VALUE == "Y")
                                    {
                                        LogEx.LogInfo(string.Format(C.R("BillingService_000081"), customerData.Key, invDayGroup.Key));
                                        foreach (var i in rateFilterContainers
                                        .Where(x => x.Value != inventorySql)
                                        .Select(x => x.Value).Distinct().ToList())
                                        {
                                            // Rows are matched on CUSTOMER_ID plus each distinct
                                            // rate condition; rows already marked earlier in the
                                            // day are skipped by the unbilled filter.
                                            SetInventoryHistory(workContext, invDayGroup.Key,
                                            new Dictionary<string, string>() { { "CUSTOMER_ID", customerData.Key } }, attachSearch, i, messageSubscribeSettingList);
                                        }
                                        LogEx.LogInfo(string.Format(C.R("BillingService_000082"), customerData.Key, invDayGroup.Key));
                                    }

                                    //生成下发消息
                                    SendInvHistoryToInvoiceMessage(messageTool, chargeResult, customerData.Value.Select(x => x.IVNTRY_HIS_ID).ToList(), whSetting, processedIvntryDays);


                                    if (result.TOTAL_CHARGE > 0)
                                    {
                                        sb.Append($"{string.Format(C.R("BaseInfoService_000262,"), customerData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000263;")}");
                                    }
                                    else
                                    {
                                        sb.Append($"{string.Format(C.R("BaseInfoService_000262,"), customerData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000264;")}");
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                sb.Append($"{string.Format(C.R("BaseInfoService_000309,"), customerData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000265:")}{ex.Message}");
                            }
                        }

                    }
                    //#endregion
                    //#region 供应商计费
                    var billingRatesByDayVendor = rates.Where(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage).ToList();
                    // The vendor pass groups by VENDOR_ID, skips rows with an empty vendor id, and
                    // is otherwise built like the customer pass.
                    if (billingRatesByDayVendor.Count > 0)
                    {
                        LogEx.LogInfo($"{C.R("BaseInfoService_000266:")}{string.Join(",", (billingRatesByDayVendor.Select(x => x.OWNER_ID).Distinct()).ToArray())}");

                        var advVendorGroups =
                                invDayGroup.Where(q => !string.IsNullOrEmpty(q.VENDOR_ID))
                                           .GroupBy(x => x.VENDOR_ID)
                                           .ToDictionary(x => x.Key, x => x.ToList());


                        foreach (var vendorData in advVendorGroups)
                        {
                            var result = new BillingCharge();
                            var billingRateIdsException = new List<string>();

                            //存储方案与筛选SQL组成的键值对
                            var rateContainers = new Dictionary<v_contract_rate_charge, string>();
                            //存储方案与不包含单日筛选信息的筛选SQL组成的键值对
                            var rateFilterContainers = new Dictionary<v_contract_rate_charge, string>();

                            //获取货供应商计费方案
                            var vendorBillingRatesByDay =
                                billingRatesByDayVendor.Where(q =>
                                    q.OWNER_ID == vendorData.Key).ToList();

                            // A vendor with no rate whose OWNER_ID equals its id gets a summary
                            // entry and is skipped without marking.
                            if (!vendorBillingRatesByDay.Any())
                            {
                                sb.Append($"{string.Format(C.R("BaseInfoService_000267,"), vendorData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000268;")}");
                                continue;
                            }
                            else
                            {
                                foreach (var rateitem in vendorBillingRatesByDay)
                                {
                                    // For day D1 and vendor V1 the SQL form reads " AND
                                    // INVENTORY_HISTORY.INV_DAY = 'D1' AND
                                    // INVENTORY_HISTORY.VENDOR_ID = 'V1'".
                                    var rateFilterContainerItem =
                                        string.Format(" AND INVENTORY_HISTORY.INV_DAY = '{0}' AND INVENTORY_HISTORY.VENDOR_ID = '{1}'", invDayGroup.Key,
                                            vendorData.Key);

                                    var rateFilterContainerItem1 =
                                       string.Format(" INV_DAY = \"{0}\" AND VENDOR_ID = \"{1}\" ", invDayGroup.Key,
                                           vendorData.Key);

                                    //如果过滤条件是单日免仓租则附加此条件到sql
                                    if (!string.IsNullOrWhiteSpace(attachSearchSql))
                                    {
                                        rateFilterContainerItem += $" AND {attachSearchSql}";
                                    }

                                    //过滤出单当前方案的筛选信息
                                    var rateFilterItem =
                                        rateFilter.Where(q => q.RATE_ID == rateitem.RATE_ID).ToList();
                                    var rateDataFilterItem =
                                        rateDataFilter.Where(x => x.RATE_ID == rateitem.RATE_ID).ToList();
                                    if (rateFilterItem.Any())
                                    {//把计费筛选的SQL语句拼接到过滤SQL中
                                        rateFilterContainerItem = $" {rateFilterContainerItem} AND ({GetOrderFilterSql(rateFilterItem, true, new Dictionary<string, string>()
                                        {
                                            {"InventoryHistoryQueryDTO","INVENTORY_HISTORY" }
                                        })}) ";
                                        rateFilterContainerItem1 = $" {rateFilterContainerItem1} AND ({GetOrderFilterSql(rateFilterItem, false, null)}) ";
                                    }
                                    if (rateDataFilterItem.Any())
                                    {//把计费筛选的SQL语句拼接到过滤SQL中
                                        rateFilterContainerItem =
                                            $" {rateFilterContainerItem} AND ({GetDataFilterSql(rateDataFilterItem, true)}) ";
                                        rateFilterContainerItem1 =
                                            $" {rateFilterContainerItem1} AND ({GetDataFilterSql(rateDataFilterItem, false)}) ";
                                    }

                                    if (!string.IsNullOrEmpty(rateFilterContainerItem1))
                                    {
                                        var tempdata = vendorData.Value.Where(rateFilterContainerItem1);
                                        if (!tempdata.Any())
                                        {
                                            billingRateIdsException.Add(rateitem.RATE_ID);
                                            continue;
                                        }
                                    }
                                    // Only rates that matched at least one of the vendor's rows
                                    // reach these dictionaries, and through them the charge and
                                    // the marking.
                                    rateContainers.Add(rateitem, rateFilterContainerItem);
                                    rateFilterContainers.Add(rateitem, rateFilterContainerItem1);
                                }


                                if (!rateContainers.Any())
                                {
                                    LogEx.LogInfo(
                                            $"{C.R("BaseInfoService_000269")}[{vendorData.Key}{C.R("BillingService_000076.")}");

                                    if (billingRateIdsException.Any())
                                        LogEx.LogInfo(
                                            $"{C.R("BaseInfoService_000269")}[{vendorData.Key}{C.R("BillingService_000077:")}{JsonConvert.JsonSerializer(billingRateIdsException)}");
                                    continue;
                                }

                            }
                            try
                            {
                                var parameters = new BillingChargeParameters();
                                parameters.attachSearch = rateContainers;
                                // BillObjectType.Vendor is passed with the vendor's first row; a
                                // null result leaves the vendor with no marking, messages or
                                // summary entry.
                                var chargeResult =
                                    BuildInventoryCharge(workContext, vendorData.Value.FirstOrDefault(),
                                        false, BillObjectType.Vendor,
                                        whSetting, parameters, rateContainers.Keys.ToList());

                                if (chargeResult != null)
                                {
                                    //保存历史记录
                                    result.TOTAL_CHARGE += chargeResult.TOTAL_CHARGE;
                                    if (true || checkSearchCustomerVendorSetting == null ||
                                        checkSearchCustomerVendorSetting.VALUE == "Y")
                                    {
                                        LogEx.LogInfo(string.Format(C.R("BaseInfoService_000270"), vendorData.Key, invDayGroup.Key));
                                        foreach (var i in rateFilterContainers
                                        .Where(x => x.Value != inventorySql)
                                        .Select(x => x.Value).Distinct().ToList())
                                        {
                                            // The VENDOR_ID key filter and each distinct Dynamic
                                            // LINQ condition select the rows to mark.
                                            SetInventoryHistory(workContext, invDayGroup.Key,
                                                    new Dictionary<string, string>()
                                                    { { "VENDOR_ID", vendorData.Key } }, attachSearch,
                                                    i, messageSubscribeSettingList);
                                        }
                                        LogEx.LogInfo(string.Format(C.R("BaseInfoService_000271"), vendorData.Key, invDayGroup.Key));
                                    }
                                    //生成下发消息
                                    SendInvHistoryToInvoiceMessage(messageTool, chargeResult, vendorData.Value.Select(x => x.IVNTRY_HIS_ID).ToList(), whSetting, processedIvntryDays);

                                    // A positive total and a zero or negative total give different
                                    // entries, as in the other passes.
                                    if (result.TOTAL_CHARGE > 0)
                                    {
                                        sb.Append($"{string.Format(C.R("BaseInfoService_000267,"), vendorData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000263;")}");
                                    }
                                    else
                                    {
                                        sb.Append($"{string.Format(C.R("BaseInfoService_000267,"), vendorData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000264;")}");
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                sb.Append($"{string.Format(C.R("BaseInfoService_000267,"), vendorData.Key)}{invDayGroup.Key}{C.R(": BaseInfoService_000265:")}{ex.Message}");
                            }
                        }

                    }
                    //#endregion

                    SyncBillingMark(workContext, messageSubscribeSettingList);
                    // Runs after SyncBillingMark and after all four passes, so one day's messages
                    // are saved together.
                    SaveMessage(messageTool, processedIvntryDays);
                    // Commits the day before the next day's passes start. Days already finished
                    // stay committed even if a later day raises an exception outside the per-group
                    // try blocks.
                    unitOfWork.Commit(true);
                }
            }
            else
            {
                // No unbilled row was found in the window, so errMessage is set and the empty
                // summary is returned.
                errMessage = C.R("BaseInfoService_000280");
            }
            TaskContextWithWh taskContextWh = new TaskContextWithWh(workContext);
            taskContextWh.RunAsync((wc => { }));
            // The summary entries appear in the order in which days and groups were processed.
            return sb.ToString();
        }

        /// <summary>
        /// Marks as billed (IS_BILLING "Y") the unbilled inventory history rows of the day invDay
        /// that match keyFilter (column name and value, e.g. OWNER_ID), the conditions of
        /// attachSearch and the row condition condStr of the billed rate (the condition the caller
        /// tested the day's rows with). The rows are saved here, so nothing is left for
        /// updateSqls (the statements SyncBillingMark runs afterwards).
        /// </summary>
        public void SetInventoryHistory(IWmsWorkContext unity, string invDay, Dictionary<string, string> keyFilter, SearchParameters attachSearch, string condStr, List<string> updateSqls = null)
        {
            // The unit of work is resolved from the context the caller passes in;
            // CreateInventoryInvoice passes the same warehouse context it uses itself.
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The day and the unbilled state are filtered in the database. Because rows already at
            // "Y" are excluded, a row marked by an earlier call is not touched again.
            IQueryable<inventory_history> query = unitOfWork.DataContext.inventory_history.Where(h => h.INV_DAY == invDay && h.IS_BILLING != "Y");
            if (attachSearch != null)
            {
                // The caller's search is applied through the framework's dynamic search extension
                // and stays part of the database query. The qualified static call picks that
                // extension explicitly.
                query = global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(query, attachSearch);
            }
            // Loads the candidate rows; the key filters and the rate condition below run on them
            // in memory.
            IEnumerable<inventory_history> rows = query.ToList();
            // Each key must be the name of a property on inventory_history. The value is compared
            // as a string, so a property holding null matches only a null key value.
            foreach (var key in keyFilter ?? new Dictionary<string, string>())
            {
                var property = typeof(inventory_history).GetProperty(key.Key);
                // The filter is deferred, but each lambda keeps its own key and property, because
                // foreach variables are created anew for each iteration.
                rows = rows.Where(h => Equals(property.GetValue(h)?.ToString(), key.Value));
            }
            if (!string.IsNullOrWhiteSpace(condStr))
            {
                // Evaluates the Dynamic LINQ condition with double-quoted literals, such as '
                // INV_DAY = "D1" AND OWNER_ID = "O1" ', against the loaded entities. Every name in
                // the condition must exist as a property on inventory_history.
                rows = global::System.Linq.Dynamic.Core.DynamicQueryableExtensions.Where(rows.AsQueryable(), condStr);
            }
            // ToList evaluates the deferred filter chain once, so setting IS_BILLING inside the
            // loop cannot change which rows are included.
            foreach (var row in rows.ToList())
            {
                // The rows were loaded through the context and are tracked by default, so the flag
                // change is picked up by SaveChanges.
                row.IS_BILLING = "Y";
            }
            // Writes the marks immediately, ahead of the commit CreateInventoryInvoice makes at
            // the end of the day.
            unitOfWork.DataContext.SaveChanges();
        }
    }
}
