/*
 * Runs storage billing over inventory history snapshots for one search. Exceute first loads the
 * shared state: snapshot rows that match the search and the extra SQL condition, the storage rates
 * active right now, and the filters attached to those rates. Process then groups the rows by
 * inventory day and, for each day, charges owners, billing entities, customers and vendors that
 * have a rate contract. For every matching rate it builds an SQL fragment and a matching in-memory
 * condition string, and BillingService uses these to compute charges, mark history rows and send
 * invoice messages. Each day is committed before the next, and a work-order notification runs at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Infrastructure.EF;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration.Bratevio
{
    /// <summary>
    /// The fields carry state from the loading steps into the processing steps, so an instance
    /// serves one Init-then-Exceute run at a time.
    /// </summary>
    public class HistoryInvoiceProcess {
        /// <summary>
        /// Used for the raw snapshot SQL and for the rate, filter and contract lookups.
        /// </summary>
        CrudRepositoryBase repo = null;
        private IWmsWorkContext unity = null;
        /// <summary>
        /// Only used to commit once per inventory day at the end of each loop pass in Process.
        /// </summary>
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork = null;
        BillingService service = null;
        private SearchParameters search = null;
        DTO_LOGIN_USER_INFO loginUser = null;
        /// <summary>
        /// Filled by SetInventoryHistory; it stays null until Exceute runs, and Process reads it
        /// without a null check.
        /// </summary>
        List<InventoryHistoryQueryDTO> inventoryHistoryList = null;
        /// <summary>
        /// Holds the rates from both rate views after CommonMethod.UnionRate; every ProcessBy
        /// method selects its contract type from this one list.
        /// </summary>
        List<v_contract_rate_charge> rateList = null;
        /// <summary>
        /// Only a source for rows that are mapped into rateList.
        /// </summary>
        List<v_contract_rate_charge2> rateList2 = null;
        /// <summary>
        /// Loaded once for every rate id in rateList; the per-party loops then pick out the rows
        /// whose RATE_ID matches the current rate.
        /// </summary>
        List<billing_rate_filter> ratefilter = null;
        List<billing_rate_data_filter> ratedatafilter = null;
        /// <summary>
        /// Set to the combined search and sqlWhere condition, or left null when both are empty; it
        /// is appended to each rate's SQL fragment so that charge queries see the same rows the
        /// snapshot query returned.
        /// </summary>
        string filterSearchConditionSql = null;
        /// <summary>
        /// When this is null or its VALUE is "Y", charged history rows get marked through
        /// SetInventoryHistory.
        /// </summary>
        owner_work_setting settingModel = null;
        WHConfigQueryDTO whModel = null;
        Tools.MessageTool messageTool = null;
        /// <summary>
        /// Raw SQL condition from Init; it is ANDed after the search condition, or used alone when
        /// the search has no items.
        /// </summary>
        string sqlWhere;

        /// <summary>Takes the work context and the services the fields hold from it (nothing set them).</summary>
        public HistoryInvoiceProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            // Resolved here and used only for the per-day Commit in Process.
            unitofWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            service = unity.Resolve<BillingService>();
            // Resolved from the context and passed unchanged to BuildInventoryCharge and
            // SendInvHistoryToInvoiceMessage.
            whModel = unity.Resolve<WHConfigQueryDTO>();
            messageTool = unity.Resolve<Tools.MessageTool>();
        }

        /// <summary>
        /// Must run before Exceute, because SetInventoryHistory reads search.QueryModel.Items
        /// directly; a null search throws there.
        /// </summary>
        public void Init(SearchParameters search,string sqlWhere)
        {
            this.search = search;
            this.sqlWhere = sqlWhere;
        }
        /// <summary>
        /// Loading has to finish before Process, because the ProcessBy methods read rateList,
        /// ratefilter, ratedatafilter and filterSearchConditionSql, which only SetRalationData
        /// fills.
        /// </summary>
        public void Exceute()
        {
           
            SetRalationData();
            Process();
        }

        /// <summary>
        /// Order matters: SetRateFilter and SetRateDataFilter take their rate ids from rateList, so
        /// SetRateList must run before them.
        /// </summary>
        void SetRalationData()
        {
            SetInventoryHistory();
            SetRateList();
            SetRateFilter();
            SetRateDataFilter();
        }

        void SetInventoryHistory()
        {
            // The base query is extended with " AND " plus a condition, so its text has to end
            // inside a WHERE clause.
            var snapshotSql = SqlHelper.inv_InvHistoryIsBillingN;
            // There are three cases. With search items, the search condition is used, plus
            // sqlWhere if one is set. With only sqlWhere, it is used alone. With neither, the base
            // query runs unchanged and filterSearchConditionSql stays null. For example, a search
            // condition "A=1" and sqlWhere "B=2" give the condition "A=1 AND B=2".
            if (search.QueryModel.Items.Any())
            {
                filterSearchConditionSql = search.GetSqlWhereEnhanceGroup();
                if (!string.IsNullOrEmpty(sqlWhere)) {
                    filterSearchConditionSql += " AND " + sqlWhere;
                }
                snapshotSql = snapshotSql + " AND " + filterSearchConditionSql;
            }
            else if (!string.IsNullOrEmpty(sqlWhere))
            {
                filterSearchConditionSql = sqlWhere;
                snapshotSql = snapshotSql + " AND " + filterSearchConditionSql;
            }
            // The full SQL text is logged, including every appended condition.
            LogEx.LogInfo("快照查询sql:" + snapshotSql);
            var invdayData =  repo.SqlQuery<inventory_history>(snapshotSql).ToList();
           // Rows are mapped to DTOs because the ProcessBy methods filter them in memory with
           // condition strings written against the DTO property names.
           inventoryHistoryList = WmsAutoMapper.Mapper.Map<List<inventory_history>, List<InventoryHistoryQueryDTO>>(invdayData);
        }
        void SetRateList()
        {
            // Both rate views use the same filter: storage business type, a contract window
            // containing now, a rate effective date on or before now, a rate expiration that is
            // null or on or after now, and active contract status.
            rateList = repo.GetByQuery<v_contract_rate_charge>(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage && q.EFFECTIVE_DATE <= DateTime.Now 
            && q.EXPIRATION_DATE >= DateTime.Now && (q.RATE_EFFECTIVE_DATE <= DateTime.Now)
            && (q.RATE_EXPIRATION_DATE ==null || q.RATE_EXPIRATION_DATE >= DateTime.Now)
           && q.STATUS== (decimal)ContractStatus.Active);

            rateList2 = repo.GetByQuery<v_contract_rate_charge2>(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage && q.EFFECTIVE_DATE <= DateTime.Now 
            && q.EXPIRATION_DATE >= DateTime.Now && (q.RATE_EFFECTIVE_DATE <= DateTime.Now)
            && (q.RATE_EXPIRATION_DATE == null || q.RATE_EXPIRATION_DATE >= DateTime.Now)
            && q.STATUS == (decimal)ContractStatus.Active);
            // Rows from the second view are mapped into the first view's type so that both can go
            // through UnionRate as one list.
            rateList.AddRange(WmsAutoMapper.Mapper.Map<List<v_contract_rate_charge2>, List<v_contract_rate_charge>>(rateList2));
            //比较生效时间，取时间最新的条目
            rateList = CommonMethod.UnionRate(rateList);
        }

        void SetRateFilter()
        {
            // An empty rateList gives no ids, so Contains matches nothing and ratefilter ends up
            // empty.
            var rateids = rateList.Select(s=>s.RATE_ID).Distinct().ToList();
            ratefilter = repo.GetByQuery<billing_rate_filter>(q => rateids.Contains(q.RATE_ID)).ToList();
        }
        void SetRateDataFilter()
        {
            // Uses the same distinct rate ids as SetRateFilter, so both filter lists cover exactly
            // the rates in rateList.
            var rateids = rateList.Select(s => s.RATE_ID).Distinct().ToList();
            ratedatafilter=repo.GetByQuery<billing_rate_data_filter>(q => rateids.Contains(q.RATE_ID)).ToList();
        }

        /// <summary>
        /// Returns only contracts whose CONTRACT_ID is in the list; an empty list yields no rows.
        /// </summary>
        List<billing_contract> GetContracts(List<string> contractIds) {
            return repo.GetByQuery<billing_contract>(q => contractIds.Contains(q.CONTRACT_ID)).ToList();
        }

        /// <summary>
        /// For one inventory-day group, splits the rows by OWNER_ID and, for each owner, keeps the
        /// owner-type rates whose CHARGE_OBJECT_ID equals that owner. It then charges the rates
        /// whose filters match at least one of the owner's rows. It returns one message segment per
        /// owner.
        /// </summary>
        StringBuilder ProcessByOwner(IGrouping<string, InventoryHistoryQueryDTO> invdayData)
        {
            StringBuilder message = new StringBuilder();
            // Process already checks this list before calling, so the empty case here only returns
            // an empty message.
            var calitems = rateList.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Owner).ToList();
            if (!calitems.Any())
            {
                return message;
            }
            var contractIds = calitems.Select(s => s.CONTRACT_ID).Distinct().ToList();
            var contracts = GetContracts(contractIds);
            LogEx.LogInfo(C.R("BaseInfoService_000240:") + string.Join(",",calitems.Select(s => s.RATE_ID).Distinct().ToArray()));
            // Unlike the entity, customer and vendor variants, rows are grouped without first
            // dropping empty keys.
            var ownerDatas = invdayData.GroupBy(g => g.OWNER_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var ownerData in ownerDatas)
            {
                BillingCharge totcharge = new BillingCharge();
                List<string> oconlyhvcode = new List<string>();
                Dictionary<v_contract_rate_charge, string> attachSearch = new Dictionary<v_contract_rate_charge, string>();
                Dictionary<v_contract_rate_charge, string> attachSearchStr = new Dictionary<v_contract_rate_charge, string>();
                Dictionary<v_contract_rate_charge, UDFSettingDTO> udfs = new Dictionary<v_contract_rate_charge, UDFSettingDTO>();
                // An owner with snapshot rows but no rate of its own gets a message and is skipped
                // without any charge.
                var oconitems = calitems.Where(w => w.CHARGE_OBJECT_ID == ownerData.Key).ToList();

                if (!oconitems.Any())
                {
                    message.Append(string.Format(C.R("BillingService_000075,"), ownerData.Key) + invdayData.Key + C.R(": BaseInfoService_000268;"));
                    continue;
                }

                foreach (var rateitem in oconitems)
                {
                    // The SQL fragment uses INVENTORY_HISTORY-qualified columns in single quotes,
                    // and the in-memory condition uses DTO property names in double quotes. For
                    // day D and owner O1, _f is " AND INVENTORY_HISTORY.INV_DAY = 'D' AND
                    // INVENTORY_HISTORY.OWNER_ID = 'O1'".
                    var _f = $" AND INVENTORY_HISTORY.INV_DAY = '{invdayData.Key}' AND INVENTORY_HISTORY.OWNER_ID = '{ownerData.Key}'";
                    string _fCondStr = $" INV_DAY = \"{invdayData.Key}\" AND OWNER_ID = \"{ownerData.Key}\" ";
                    // Only the SQL fragment gets the search condition, because the in-memory rows
                    // were already loaded through that same condition.
                    if (!string.IsNullOrWhiteSpace(filterSearchConditionSql))
                    {
                        _f += " AND " + filterSearchConditionSql;
                    }
                    var _rateiFilter = ratefilter.Where(w => w.RATE_ID == rateitem.RATE_ID).ToList();
                    var _rateiDataFilter = ratedatafilter.Where(w => w.RATE_ID == rateitem.RATE_ID).ToList();
                    if (_rateiFilter.Any())
                    {
                        // The true call, given the map from the DTO type name to
                        // INVENTORY_HISTORY, feeds the SQL fragment, while the false call feeds
                        // the in-memory string. Each is wrapped in parentheses and ANDed on.
                        _f = $" {_f} AND ({service.GetOrderFilterSql(_rateiFilter, true, new Dictionary<string, string> { { nameof(InventoryHistoryQueryDTO), "INVENTORY_HISTORY" } })}) ";
                        _fCondStr = $" {_fCondStr} AND ({service.GetOrderFilterSql(_rateiFilter, false)}) ";
                    }
                    if (_rateiDataFilter.Any())
                    {
                        _f = $" {_f} AND ({service.GetDataFilterSql(_rateiDataFilter, true)}) ";
                        _fCondStr = $" {_fCondStr} AND ({service.GetDataFilterSql(_rateiDataFilter, false)}) ";
                    }

                    List<InventoryHistoryQueryDTO> ohvExists = null;
                    // _fCondStr always starts with the INV_DAY text, so this branch always runs
                    // and ohvExists is always set.
                    if (!string.IsNullOrEmpty(_fCondStr))
                    {
                        ohvExists = ownerData.Value.Where(_fCondStr).ToList();
                        if (!ohvExists.Any())
                        {
                            // A rate whose filters match none of this owner's rows is only
                            // recorded for the log and gets no charge.
                            oconlyhvcode.Add(rateitem.RATE_ID);
                            continue;
                        }
                    }
                    // The three dictionaries share the same rate object as key, so each rate
                    // carries its SQL fragment, its in-memory condition and its UDF values
                    // together.
                    attachSearch.Add(rateitem, _f);
                    attachSearchStr.Add(rateitem, _fCondStr);
                    // The UDF values come from the first matching row only.
                    udfs.Add(rateitem, BuildUdf(ohvExists?.FirstOrDefault()));
                }

                // When no rate matched any row, nothing is charged for this owner; the log lists
                // the rate ids that their filters excluded.
                if (!attachSearch.Any())
                {
                    LogEx.LogInfo(C.R("BaseInfoService_000010") + "[" + ownerData.Key + C.R("BillingService_000076."));
                    if (oconlyhvcode.Any())
                    {
                        LogEx.LogInfo(C.R("BaseInfoService_000010") + "[" + ownerData.Key + C.R("BillingService_000077:") + oconlyhvcode.JsonSerializer());
                    }
                    continue;
                }
                else
                {
                    try
                    {
                        // The owner's first row is passed as the representative record, and only
                        // the rates that matched rows are passed as the rate list. An exception
                        // here is caught per owner, so the remaining owners are still processed.
                        var result = service.BuildInventoryCharge(unity, ownerData.Value.FirstOrDefault(), false, BillObjectType.Owner, whModel, new BillingChargeParameters { attachSearch = attachSearch, Udfs = udfs }, attachSearch.Keys.ToList());
                        if (result != null)
                        {
                            // totcharge is created fresh for each owner, so this holds only this
                            // result's total, and it chooses between the two messages below.
                            totcharge.TOTAL_CHARGE += result.TOTAL_CHARGE;
                            if (settingModel == null || settingModel.VALUE == "Y")
                            {
                                LogEx.LogInfo(string.Format($"{C.R("BillingService_000078")}", ownerData.Key, invdayData.Key));
                                //计费后记录计费的id
                                foreach (var item in attachSearchStr.Where(w => result.BillingRates.Contains(w.Key)).Select(s => s.Value).Distinct().ToList())
                                {
                                    // Only conditions belonging to rates listed in
                                    // result.BillingRates are used, deduplicated by text, so rates
                                    // with identical condition strings mark rows once.
                                    service.SetInventoryHistory(unity, invdayData.Key, new Dictionary<string, string> { { "OWNER_ID", ownerData.Key } }, search, item, null);
                                }
                                LogEx.LogInfo(string.Format($"{C.R("BillingService_000079")}", ownerData.Key, invdayData.Key));
                            }
                            // Every GUID of this owner's rows for the day is sent, not only the
                            // rows that matched a rate. A null result skips both the marking and
                            // this message.
                            service.SendInvHistoryToInvoiceMessage(messageTool, result, ownerData.Value.Select(s => s.GUID).ToList(), whModel);
                            // A total above zero gets one message; zero or below gets the other.
                            if (totcharge.TOTAL_CHARGE > 0)
                            {
                                message.Append(string.Format(C.R("BillingService_000075,"), ownerData.Key) + invdayData.Key + C.R(": BaseInfoService_000263;"));
                            }
                            else
                            {
                                message.Append(string.Format(C.R("BillingService_000075,"), ownerData.Key) + invdayData.Key + C.R(": BaseInfoService_000264;"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is not rethrown, so Process still commits the day after
                        // this owner fails.
                        message.Append(string.Format(C.R("BillingService_000075,"), ownerData.Key) + invdayData.Key + C.R(": BaseInfoService_000265:") + ex.Message);
                    }
                }
            }
            return message;
        }

        /// <summary>
        /// Same steps as ProcessByOwner, but the rows are keyed by BILLING_ENTITY_ID and the
        /// entity-type rates are used.
        /// </summary>
        StringBuilder ProcessByEntity(IGrouping<string, InventoryHistoryQueryDTO> invdayData)
        {
            StringBuilder message = new StringBuilder();
            var calitems = rateList.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Entity).ToList();
            if (!calitems.Any())
            {
                return message;
            }
            LogEx.LogInfo(C.R("BaseInfoService_000250:") + string.Join(",", calitems.Select(s => s.RATE_ID).Distinct().ToArray()));
            // Rows with a null or empty BILLING_ENTITY_ID are dropped before grouping, so they are
            // never charged as an entity.
            var entityDatas = invdayData.Where(w => !string.IsNullOrEmpty(w.BILLING_ENTITY_ID)).GroupBy(g => g.BILLING_ENTITY_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var entityData in entityDatas)
            {
                BillingCharge totcharge = new BillingCharge();
                List<string> oconlyhvcode = new List<string>();
                Dictionary<v_contract_rate_charge, string> attachSearch = new Dictionary<v_contract_rate_charge, string>();
                Dictionary<v_contract_rate_charge, string> attachSearchStr = new Dictionary<v_contract_rate_charge, string>();
                Dictionary<v_contract_rate_charge, UDFSettingDTO> udfs = new Dictionary<v_contract_rate_charge, UDFSettingDTO>();
                var oconitems = calitems.Where(w => w.CHARGE_OBJECT_ID == entityData.Key).ToList();
                if (!oconitems.Any())
                {
                    message.Append(string.Format(C.R("BillingService_000080,"), entityData.Key) + invdayData.Key + C.R(": BaseInfoService_000268;"));
                    continue;
                }

                foreach (var rateitem in oconitems)
                {
                    // Same fragment shape as for owners, but the party column is
                    // BILLING_ENTITY_ID; for entity E1 it ends with "BILLING_ENTITY_ID = 'E1'".
                    var _f = $" AND INVENTORY_HISTORY.INV_DAY = '{invdayData.Key}' AND INVENTORY_HISTORY.BILLING_ENTITY_ID = '{entityData.Key}'";
                    string _fCondStr = $" INV_DAY = \"{invdayData.Key}\" AND BILLING_ENTITY_ID = \"{entityData.Key}\" ";
                    if (!string.IsNullOrWhiteSpace(filterSearchConditionSql))
                    {
                        _f += " AND " + filterSearchConditionSql;
                    }
                    var _rateiFilter = ratefilter.Where(w => w.RATE_ID == rateitem.RATE_ID).ToList();
                    var _rateiDataFilter = ratedatafilter.Where(w => w.RATE_ID == rateitem.RATE_ID).ToList();
                    if (_rateiFilter.Any())
                    {
                        _f = $" {_f} AND ({service.GetOrderFilterSql(_rateiFilter, true, new Dictionary<string, string> { { nameof(InventoryHistoryQueryDTO), "INVENTORY_HISTORY" } })}) ";
                        _fCondStr = $" {_fCondStr} AND ({service.GetOrderFilterSql(_rateiFilter, false)}) ";
                    }
                    if (_rateiDataFilter.Any())
                    {
                        _f = $" {_f} AND ({service.GetDataFilterSql(_rateiDataFilter, true)}) ";
                        _fCondStr = $" {_fCondStr} AND ({service.GetDataFilterSql(_rateiDataFilter, false)}) ";
                    }
                    List<InventoryHistoryQueryDTO> ohvExists = null;
                    if (!string.IsNullOrEmpty(_fCondStr))
                    {
                        // Keeps only this entity's rows that satisfy the rate's filter string; an
                        // empty result sends the rate id to the log list.
                        ohvExists = entityData.Value.Where(_fCondStr).ToList();
                        if (!ohvExists.Any())
                        {
                            oconlyhvcode.Add(rateitem.RATE_ID);
                            continue;
                        }
                    }
                    attachSearch.Add(rateitem, _f);
                    attachSearchStr.Add(rateitem, _fCondStr);
                    udfs.Add(rateitem, BuildUdf(ohvExists?.FirstOrDefault()));
                }

                if (!attachSearch.Any())
                {
                    LogEx.LogInfo(C.R("BillingService_000080") + "[" + entityData.Key + C.R("BaseInfoService_000243."));
                    if (oconlyhvcode.Any())
                    {
                        LogEx.LogInfo(C.R("BillingService_000080") + "[" + entityData.Key + C.R("BaseInfoService_000244:") + oconlyhvcode.JsonSerializer());
                    }
                    continue;
                }
                else
                {
                    try
                    {
                        // Same call as for owners, with BillObjectType.Entity and the entity's
                        // first row as the representative record.
                        var result = service.BuildInventoryCharge(unity, entityData.Value.FirstOrDefault(), false, BillObjectType.Entity, whModel, new BillingChargeParameters { attachSearch = attachSearch, Udfs = udfs }, attachSearch.Keys.ToList());
                        if (result != null)
                        {
                            totcharge.TOTAL_CHARGE += result.TOTAL_CHARGE;
                            if (settingModel == null || settingModel.VALUE == "Y")
                            {
                                LogEx.LogInfo(string.Format($"{C.R("BaseInfoService_000253")}", entityData.Key, invdayData.Key));
                                //计费后记录计费的id
                                foreach (var item in attachSearchStr.Where(w => result.BillingRates.Contains(w.Key)).Select(s => s.Value).Distinct().ToList())
                                {
                                    // Marking is scoped by the BILLING_ENTITY_ID key so that it
                                    // applies only to this entity's rows for the day.
                                    service.SetInventoryHistory(unity, invdayData.Key, new Dictionary<string, string> { { "BILLING_ENTITY_ID", entityData.Key } }, search, item, null);
                                }
                                LogEx.LogInfo(string.Format($"{C.R("BaseInfoService_000254")}", entityData.Key, invdayData.Key));
                            }
                            service.SendInvHistoryToInvoiceMessage(messageTool, result, entityData.Value.Select(s => s.GUID).ToList(), whModel);
                            if (totcharge.TOTAL_CHARGE > 0)
                            {
                                message.Append(string.Format(C.R("BillingService_000080,"), entityData.Key) + invdayData.Key + C.R(": BaseInfoService_000263;"));
                            }
                            else
                            {
                                message.Append(string.Format(C.R("BillingService_000080,"), entityData.Key) + invdayData.Key + C.R(": BaseInfoService_000264;"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // As with owners, the failure is only recorded in the message, and the
                        // other entities continue.
                        message.Append(string.Format(C.R("BillingService_000080,"), entityData.Key) + invdayData.Key + C.R(": BaseInfoService_000265:") + ex.Message);
                    }
                }
            }
            return message;
        }
        /// <summary>
        /// Same steps as ProcessByOwner for customer-type rates, keyed by CUSTOMER_ID.
        /// </summary>
        StringBuilder ProcessByCustomer(IGrouping<string, InventoryHistoryQueryDTO> invdayData)
        {
            StringBuilder message = new StringBuilder();
            var calitems = rateList.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Customer).ToList();
            if (!calitems.Any())
            {
                return message;
            }
            LogEx.LogInfo(C.R("BaseInfoService_000258:") + string.Join(",", calitems.Select(s => s.RATE_ID).Distinct().ToArray()));
            // Rows with a null or empty CUSTOMER_ID are dropped before grouping and are never
            // charged as a customer.
            var customerDatas = invdayData.Where(w=>!string.IsNullOrEmpty(w.CUSTOMER_ID)).GroupBy(g => g.CUSTOMER_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var customerData in customerDatas)
            {
                BillingCharge totcharge = new BillingCharge();
                List<string> oconlyhvcode = new List<string>();
                Dictionary<v_contract_rate_charge, string> attachSearch = new Dictionary<v_contract_rate_charge, string>();
                Dictionary<v_contract_rate_charge, string> attachSearchStr = new Dictionary<v_contract_rate_charge, string>();
                Dictionary<v_contract_rate_charge, UDFSettingDTO> udfs = new Dictionary<v_contract_rate_charge, UDFSettingDTO>();
                var oconitems = calitems.Where(w => w.CHARGE_OBJECT_ID == customerData.Key).ToList();
                if (!oconitems.Any())
                {
                    message.Append(string.Format(C.R("BaseInfoService_000262,"), customerData.Key) + invdayData.Key + C.R(": BaseInfoService_000268;"));
                    continue;
                }

                foreach (var rateitem in oconitems)
                {
                    // For customer C1 the fragment ends with "INVENTORY_HISTORY.CUSTOMER_ID =
                    // 'C1'", and the in-memory string ends with CUSTOMER_ID = "C1".
                    var _f = $" AND INVENTORY_HISTORY.INV_DAY = '{invdayData.Key}' AND INVENTORY_HISTORY.CUSTOMER_ID = '{customerData.Key}'";
                    string _fCondStr = $" INV_DAY = \"{invdayData.Key}\" AND CUSTOMER_ID = \"{customerData.Key}\" ";
                    if (!string.IsNullOrWhiteSpace(filterSearchConditionSql))
                    {
                        _f += " AND " + filterSearchConditionSql;
                    }
                    var _rateiFilter = ratefilter.Where(w => w.RATE_ID == rateitem.RATE_ID).ToList();
                    var _rateiDataFilter = ratedatafilter.Where(w => w.RATE_ID == rateitem.RATE_ID).ToList();
                    if (_rateiFilter.Any())
                    {
                        _f = $" {_f} AND ({service.GetOrderFilterSql(_rateiFilter, true, new Dictionary<string, string> { { nameof(InventoryHistoryQueryDTO), "INVENTORY_HISTORY" } })}) ";
                        _fCondStr = $" {_fCondStr} AND ({service.GetOrderFilterSql(_rateiFilter, false)}) ";
                    }
                    if (_rateiDataFilter.Any())
                    {
                        _f = $" {_f} AND ({service.GetDataFilterSql(_rateiDataFilter, true)}) ";
                        _fCondStr = $" {_fCondStr} AND ({service.GetDataFilterSql(_rateiDataFilter, false)}) ";
                    }
                    List<InventoryHistoryQueryDTO> ohvExists = null;
                    if (!string.IsNullOrEmpty(_fCondStr))
                    {
                        // Keeps only this customer's rows that satisfy the rate's filter string;
                        // an empty result sends the rate id to the log list.
                        ohvExists = customerData.Value.Where(_fCondStr).ToList();
                        if (!ohvExists.Any())
                        {
                            oconlyhvcode.Add(rateitem.RATE_ID);
                            continue;
                        }
                    }
                    attachSearch.Add(rateitem, _f);
                    attachSearchStr.Add(rateitem, _fCondStr);
                    udfs.Add(rateitem, BuildUdf(ohvExists?.FirstOrDefault()));
                }

                if (!attachSearch.Any())
                {
                    LogEx.LogInfo(C.R("BaseInfoService_000262") + "[" + customerData.Key + C.R("BillingService_000076."));
                    if (oconlyhvcode.Any())
                    {
                        LogEx.LogInfo(C.R("BaseInfoService_000262") + "[" + customerData.Key + C.R("BillingService_000077:") + oconlyhvcode.JsonSerializer());
                    }
                    continue;
                }
                else
                {
                    try
                    {
                        // Uses BillObjectType.Customer and the customer's first row as the
                        // representative record.
                        var result = service.BuildInventoryCharge(unity, customerData.Value.FirstOrDefault(), false, BillObjectType.Customer, whModel, new BillingChargeParameters { attachSearch = attachSearch, Udfs = udfs }, attachSearch.Keys.ToList());
                        if (result != null)
                        {
                            totcharge.TOTAL_CHARGE += result.TOTAL_CHARGE;
                            if (settingModel == null || settingModel.VALUE == "Y")
                            {
                                LogEx.LogInfo(string.Format($"{C.R("BillingService_000081")}", customerData.Key, invdayData.Key));
                                //计费后记录计费的id
                                foreach (var item in attachSearchStr.Where(w => result.BillingRates.Contains(w.Key)).Select(s => s.Value).Distinct().ToList())
                                {
                                    // Marking is scoped by the CUSTOMER_ID key for this customer
                                    // and day.
                                    service.SetInventoryHistory(unity, invdayData.Key, new Dictionary<string, string> { { "CUSTOMER_ID", customerData.Key } }, search, item, null);
                                }
                                LogEx.LogInfo(string.Format($"{C.R("BillingService_000082")}", customerData.Key, invdayData.Key));
                            }
                            service.SendInvHistoryToInvoiceMessage(messageTool, result, customerData.Value.Select(s => s.GUID).ToList(), whModel);
                            if (totcharge.TOTAL_CHARGE > 0)
                            {
                                message.Append(string.Format(C.R("BaseInfoService_000262,"), customerData.Key) + invdayData.Key + C.R(": BaseInfoService_000263;"));
                            }
                            else
                            {
                                message.Append(string.Format(C.R("BaseInfoService_000262,"), customerData.Key) + invdayData.Key + C.R(": BaseInfoService_000264;"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is recorded in the message and is not rethrown, so the
                        // remaining customers continue.
                        message.Append(string.Format(C.R("BaseInfoService_000309,"), customerData.Key) + invdayData.Key + C.R(": BaseInfoService_000265:") + ex.Message);
                    }
                }
            }
            return message;
        }
        /// <summary>
        /// Same steps as ProcessByOwner for vendor-type rates, keyed by VENDOR_ID.
        /// </summary>
        StringBuilder ProcessByVendor(IGrouping<string, InventoryHistoryQueryDTO> invdayData)
        {
            StringBuilder message = new StringBuilder();
            var calitems = rateList.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Vendor).ToList();
            if (!calitems.Any())
            {
                return message;
            }
            LogEx.LogInfo(C.R("BaseInfoService_000266:") + string.Join(",", calitems.Select(s => s.RATE_ID).Distinct().ToArray()));
            // Rows with a null or empty VENDOR_ID are dropped before grouping and are never
            // charged as a vendor.
            var vendorDatas = invdayData.Where(w => !string.IsNullOrEmpty(w.VENDOR_ID)).GroupBy(g => g.VENDOR_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var vendorData in vendorDatas)
            {
                BillingCharge totcharge = new BillingCharge();
                List<string> oconlyhvcode = new List<string>();
                Dictionary<v_contract_rate_charge, string> attachSearch = new Dictionary<v_contract_rate_charge, string>();
                Dictionary<v_contract_rate_charge, string> attachSearchStr = new Dictionary<v_contract_rate_charge, string>();
                Dictionary<v_contract_rate_charge, UDFSettingDTO> udfs = new Dictionary<v_contract_rate_charge, UDFSettingDTO>();
                var oconitems = calitems.Where(w => w.CHARGE_OBJECT_ID == vendorData.Key).ToList();
                if (!oconitems.Any())
                {
                    message.Append(string.Format(C.R("BaseInfoService_000267,"), vendorData.Key) + invdayData.Key + C.R(": BaseInfoService_000268;"));
                    continue;
                }

                foreach (var rateitem in oconitems)
                {
                    // For vendor V1 the fragment ends with "INVENTORY_HISTORY.VENDOR_ID = 'V1'",
                    // and the in-memory string ends with VENDOR_ID = "V1".
                    var _f = $" AND INVENTORY_HISTORY.INV_DAY = '{invdayData.Key}' AND INVENTORY_HISTORY.VENDOR_ID = '{vendorData.Key}'";
                    string _fCondStr = $" INV_DAY = \"{invdayData.Key}\" AND VENDOR_ID = \"{vendorData.Key}\" ";
                    if (!string.IsNullOrWhiteSpace(filterSearchConditionSql))
                    {
                        _f += " AND " + filterSearchConditionSql;
                    }
                    var _rateiFilter = ratefilter.Where(w => w.RATE_ID == rateitem.RATE_ID).ToList();
                    var _rateiDataFilter = ratedatafilter.Where(w => w.RATE_ID == rateitem.RATE_ID).ToList();
                    if (_rateiFilter.Any())
                    {
                        _f = $" {_f} AND ({service.GetOrderFilterSql(_rateiFilter, true, new Dictionary<string, string> { { nameof(InventoryHistoryQueryDTO), "INVENTORY_HISTORY" } })}) ";
                        _fCondStr = $" {_fCondStr} AND ({service.GetOrderFilterSql(_rateiFilter, false)}) ";
                    }
                    if (_rateiDataFilter.Any())
                    {
                        _f = $" {_f} AND ({service.GetDataFilterSql(_rateiDataFilter, true)}) ";
                        _fCondStr = $" {_fCondStr} AND ({service.GetDataFilterSql(_rateiDataFilter, false)}) ";
                    }
                    List<InventoryHistoryQueryDTO> ohvExists = null;
                    if (!string.IsNullOrEmpty(_fCondStr))
                    {
                        // Keeps only this vendor's rows that satisfy the rate's filter string; an
                        // empty result sends the rate id to the log list.
                        ohvExists = vendorData.Value.Where(_fCondStr).ToList();
                        if (!ohvExists.Any())
                        {
                            oconlyhvcode.Add(rateitem.RATE_ID);
                            continue;
                        }
                    }
                    attachSearch.Add(rateitem, _f);
                    attachSearchStr.Add(rateitem, _fCondStr);
                    udfs.Add(rateitem, BuildUdf(ohvExists?.FirstOrDefault()));
                }

                if (!attachSearch.Any())
                {
                    LogEx.LogInfo(C.R("BaseInfoService_000269") + "[" + vendorData.Key + C.R("BillingService_000076."));
                    if (oconlyhvcode.Any())
                    {
                        LogEx.LogInfo(C.R("BaseInfoService_000269") + "[" + vendorData.Key + C.R("BillingService_000077:") + oconlyhvcode.JsonSerializer());
                    }
                    continue;
                }
                else
                {
                    try
                    {
                        // Uses BillObjectType.Vendor and the vendor's first row as the
                        // representative record.
                        var result = service.BuildInventoryCharge(unity, vendorData.Value.FirstOrDefault(), false, BillObjectType.Vendor, whModel, new BillingChargeParameters { attachSearch = attachSearch, Udfs = udfs }, attachSearch.Keys.ToList());
                        if (result != null)
                        {
                            totcharge.TOTAL_CHARGE += result.TOTAL_CHARGE;
                            if (settingModel == null || settingModel.VALUE == "Y")
                            {
                                LogEx.LogInfo(string.Format($"{C.R("BaseInfoService_000270")}", vendorData.Key, invdayData.Key));
                                //计费后记录计费的id
                                foreach (var item in attachSearchStr.Where(w => result.BillingRates.Contains(w.Key)).Select(s => s.Value).Distinct().ToList())
                                {
                                    // Marking is scoped by the VENDOR_ID key for this vendor and
                                    // day.
                                    service.SetInventoryHistory(unity, invdayData.Key, new Dictionary<string, string> { { "VENDOR_ID", vendorData.Key } }, search, item, null);
                                }
                                LogEx.LogInfo(string.Format($"{C.R("BaseInfoService_000271")}", vendorData.Key, invdayData.Key));
                            }
                            service.SendInvHistoryToInvoiceMessage(messageTool, result, vendorData.Value.Select(s => s.GUID).ToList(), whModel);
                            if (totcharge.TOTAL_CHARGE > 0)
                            {
                                message.Append(string.Format(C.R("BaseInfoService_000267,"), vendorData.Key) + invdayData.Key + C.R(": BaseInfoService_000263;"));
                            }
                            else
                            {
                                message.Append(string.Format(C.R("BaseInfoService_000267,"), vendorData.Key) + invdayData.Key + C.R(": BaseInfoService_000264;"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is recorded in the message and is not rethrown, so the
                        // remaining vendors continue.
                        message.Append(string.Format(C.R("BaseInfoService_000267,"), vendorData.Key) + invdayData.Key + C.R(": BaseInfoService_000265:") + ex.Message);
                    }
                }
            }
            return message;
        }

        /// <summary>
        /// Only UDF1 is set, taken from LOT_ATTR02; a null row gives an object whose UDF1 is null.
        /// </summary>
        UDFSettingDTO BuildUdf(InventoryHistoryQueryDTO editDTO)
        {
            return new UDFSettingDTO
            {
                UDF1 = editDTO?.LOT_ATTR02,
            };
        }

        //计算混合储存的每笔库存
        public void Process()
        {
            // Process relies on the state Exceute loads, because inventoryHistoryList is null
            // until SetInventoryHistory runs.
            StringBuilder _message = new StringBuilder();
            //库存快照为空
            if (!inventoryHistoryList.Any())
            {
                LogEx.LogInfo("没有符合条件的库存快照");
                return;
            }

            ////inventory day
            var snapDataGroups = inventoryHistoryList.GroupBy(q => q.INV_DAY);
            // The format receives the total snapshot row count and the number of distinct
            // inventory days.
            _message.Append(string.Format($"{C.R("BaseInfoService_000277")}",this.inventoryHistoryList.Count,snapDataGroups.Count()));
            foreach (var snapDataGroup in snapDataGroups)
            {

                // A party type is processed only when rateList has rates of that type. All four
                // types run in sequence on the same day group.
                var ownerratelist = rateList.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Owner).ToList();
                if (ownerratelist.Count > 0)
                {
                    var ownermessage = ProcessByOwner(snapDataGroup);
                    _message.Append(ownermessage);
                }
                var entityratelist = rateList.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Entity).ToList();
                if (entityratelist.Count > 0)
                {
                    var entitymessage = ProcessByEntity(snapDataGroup);
                    _message.Append(entitymessage);
                }
                var customerratelist = rateList.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Customer).ToList();
                if (customerratelist.Count > 0)
                {
                    var customermessage = ProcessByCustomer(snapDataGroup);
                    _message.Append(customermessage);
                }
                var vendorratelist = rateList.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Vendor).ToList();
                if (vendorratelist.Count > 0)
                {
                    var vendormessage = ProcessByVendor(snapDataGroup);
                    _message.Append(vendormessage);
                }
                // One commit per inventory day covers everything all four party types did for that
                // day. Failures inside them are caught, so this commit still runs.
                unitofWork.Commit(true);
            }
            // Runs after every day has been committed, in a new context built from the same work
            // context, and calls the work-order notification with "MDS".
            TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), (uof) => {
                //工单上传
                new SCM.WMS7.Service.WorkOrder.NotifyProcessService().Run(uof, "MDS");
            });
            // A single log entry holds the row and day counts followed by every party's message
            // for every day.
            LogEx.LogInfo(_message.ToString());
        }
    }
}
