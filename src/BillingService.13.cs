/*
 * Saves a billing rate with its constraint row and its two filter lists, all keyed by RATE_ID, and
 * can copy the same save into other warehouses. The public SaveContractRate validates the request
 * and creates or updates billing_rate and billing_rate_constraint. When isUpdate is set, it
 * deletes and rebuilds both filter tables from JSON, then commits in one unit of work. After the
 * commit, its local SyncToOtherWarehouses starts one background task per target warehouse, and
 * each task runs the private overload in that warehouse's own child container and login context.
 * ConvertTableByTableDto turns DTO names in data filters into view names, and
 * CheckDataIsCanDeleteServiceType rejects service types whose data source is OMS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Linq.Expressions;
using SCM.WMS7.Model.ExpressionAppenders;
using SCM.WMS7.Model.Orders;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.zutils;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.JsonEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Model.Mvc.Constrain;
using Quantum.FrameWorkCore.Mvc.Router;
using Quantum.FrameWorkCore.Const.Models;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        #region 服务类型
        /// <summary>
        /// Rejects the whole batch if any listed billing service ID has DATA_SOURCE_SC "OMS", so
        /// callers must run it before editing or deleting any of them.
        /// </summary>
        private void CheckDataIsCanDeleteServiceType(List<string> Ids)
        {
            List<billing_service> olist = _repo.GetByQuery<billing_service>(d => Ids.Contains(d.BILLING_SERVICE_ID) && d.DATA_SOURCE_SC == "OMS");
            if (olist != null && olist.Count > 0)
            {
                // The message names every offending ID joined by commas, so for IDs A and B the
                // text starts with "IDA,B" before the fixed suffix.
                throw new BusinessException(C.R("ID" + string.Join(",", olist.Select(d => d.BILLING_SERVICE_ID))+"数据来源为OMS,不允许编辑删除!"));
            }
        }
        #endregion
        #region 计价方式
        #endregion
        #region 付款方式
        #endregion
        #region 升级 3.0
        #region 计价设置
        /// <summary>
        /// Checks what the rate saves rely on: a rate DTO with its RATE_ID, the key the stored rate,
        /// its details, filters and constraint are read and replaced by.
        /// </summary>
        private void CheckContractRateParam(BillingRateEditDTO rateDTO, IWmsWorkContext unity)
        {
            // Both a null DTO and a null or empty RATE_ID raise the same "cannot be empty"
            // message.
            if (rateDTO == null || string.IsNullOrEmpty(rateDTO.RATE_ID))
            {
                throw new BusinessException(C.R("RATE_ID") + C.R("不能为空"));
            }
        }
        public void SaveContractRate(BillingRateEditDTO rateDTO, IWmsWorkContext unity2,
            DTO_WMS_WAREHOUSE_INFO wh, bool isGlobalWh = false,
            string filterJsonVal = "", string datafilterJsonVal = "",
            bool isUpdate = true, bool? isNew = null, bool isCheckDataSource = true,List<string> whids = null)
        {
            // 检查参数
            this.CheckContractRateParam(rateDTO, unity2);

            var cache = CacheManager.GetCache();

            var WHModel = wh ?? CommonHelper.GetWarehouseFromSession();
            // Falls back to the service's own work context when the caller passes none, so uow and
            // repo below resolve from it.
            if (unity2 == null)
            {
                unity2 = this._unity;
            }
            // For a global warehouse, setting SYS-10083 with value "N" (trimmed) skips the local
            // save entirely and only starts the sync to other warehouses.
            if (isGlobalWh)
            {
                var writeMultiSetting = CacheMethod.GetSetting("SYS-10083", null, unity2);

                if (writeMultiSetting != null && !string.IsNullOrEmpty(writeMultiSetting.VALUE) && writeMultiSetting.VALUE.Trim() == "N")
                {
                    SyncToOtherWarehouses();
                    return;
                }
            }

            // The unit of work and repository come from the chosen context, so every insert,
            // delete and AddRange below is committed together at the end.
            var uow = unity2.Resolve<UnitOfWork<scmwmsContext>>();
            var repo = unity2.Resolve<CrudRepositoryBase>();
            var billintRateModel = repo.GetByID<billing_rate>(rateDTO.RATE_ID);

            // 2.0检查合同相关

            #region 检查合同相关
            if (billintRateModel != null && !string.IsNullOrEmpty(billintRateModel.TIME_FRAME_ID))
            {
                // A stored rate that already has a time frame is checked before its TIME_FRAME_ID
                // may change, by querying its details that carry a TIME_PERIOD.
                if (rateDTO.TIME_FRAME_ID != billintRateModel.TIME_FRAME_ID)
                {
                    var timelist = repo.Get<billing_rate_detail>(n => n.RATE_ID == billintRateModel.RATE_ID && !string.IsNullOrEmpty(n.TIME_PERIOD));
                    if (timelist != null)
                    {
                        throw new BusinessException(C.R("BillingService_000032"));
                    }
                }
            }
            // When isNew is null, the existence, date and contract checks are skipped and WH_ID is
            // left as the DTO supplied it.
            if (isNew != null)
            {
                // isNew true requires that no rate with this RATE_ID exists yet, and false
                // requires that one does.
                if (isNew == true)
                {
                    if (billintRateModel != null)
                    {
                        throw new BusinessException(string.Format(C.R("BaseInfoService_000305"),
                            C.R("RATE_ID"), rateDTO.RATE_ID));
                    }
                }
                else
                {
                    if (billintRateModel == null)
                    {
                        throw new BusinessException(string.Format(C.R("VAS_000045"),
                            C.R("RATE_ID"), rateDTO.RATE_ID));
                    }
                }
                // The effective date must be strictly before the expiration date; equal values are
                // rejected too, while a missing date on either side skips the check.
                if (rateDTO.EFFECTIVE_DATE != null && rateDTO.EXPIRATION_DATE != null)
                {
                    if (DateTime.Compare(rateDTO.EFFECTIVE_DATE.Value, rateDTO.EXPIRATION_DATE.Value) >= 0)
                    {
                        throw new BusinessException(C.R("BillingService_000033"));
                    }
                }
                // The rate's contract must exist and have STATUS 10; only then is WH_ID taken from
                // the current context's warehouse GID, before the DTO is mapped onto the entity.
                var contarctModel = repo.GetByID<billing_contract>(rateDTO.CONTRACT_ID);
                if (contarctModel == null)
                {
                    throw new BusinessException(string.Format(C.R("VAS_000045"), C.R("CONTRACT_ID"),
                        rateDTO.CONTRACT_ID));
                }
                else if (contarctModel.STATUS != 10)
                {
                    throw new BusinessException(string.Format(C.R("BillingService_000034"), C.R("CONTRACT_ID"), 
                        rateDTO.CONTRACT_ID));
                }
                else
                    rateDTO.WH_ID = CommonMethod.GetWhGid(unity2);
            }

            #endregion

            #region 计价设置 新增修改
            // No stored rate means an insert: the DTO is mapped, AutoFillModelData fills the
            // remaining fields, and a New entry is written to the operation log.
            if (billintRateModel == null)
            {
                billintRateModel = new billing_rate();
                WmsAutoMapper.Mapper.Map(rateDTO, billintRateModel);
                AutoFillModelData(billintRateModel);
               
                repo.Insert(billintRateModel);
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = billintRateModel.RATE_ID,
                    OperationModule = OperationModule.RATE,
                    Operation = Operation.New
                });
                // On insert only, filter rows sent inside the DTO are added with the new rate's
                // WH_ID.
                if (rateDTO.BillRateFilterList != null &&
                rateDTO.BillRateFilterList.Any())
                {
                    var list = new List<billing_rate_filter>();
                    WmsAutoMapper.Mapper.Map(rateDTO.BillRateFilterList, list);
                    list.ForEach(d =>
                    {
                        d.WH_ID = billintRateModel.WH_ID;
                    });
                    uow.DataContext.billing_rate_filter.AddRange(list);
                }
                #region 数据过滤
                if (rateDTO.BillRateDataFilterList != null &&
                    rateDTO.BillRateDataFilterList.Any())
                {
                    var list = new List<billing_rate_data_filter>();
                    WmsAutoMapper.Mapper.Map(rateDTO.BillRateDataFilterList, list);
                    list.ForEach(d =>
                    {
                        d.WH_ID = billintRateModel.WH_ID;
                    });
                    uow.DataContext.billing_rate_data_filter.AddRange(list);
                }

                #endregion

            }
            else
            {

                // On update the OMS data-source check runs unless the caller turns it off with
                // isCheckDataSource.
                if (isCheckDataSource) CheckIsOms(billintRateModel.DATA_SOURCE_SC);
                // Moving a rate to another contract is refused while a contract detail of the old
                // contract still references this RATE_ID.
                if (billintRateModel.CONTRACT_ID != rateDTO.CONTRACT_ID)
                {
                    if (repo.GetByQuery<billing_contract_detail>(q => q.CONTRACT_ID == billintRateModel.CONTRACT_ID && q.RATE_ID == rateDTO.RATE_ID, true).Any())
                        throw new BusinessException($"{C.R("RATE_ID")},{rateDTO.RATE_ID},在合同明细中存在,不能修改合同ID");
                }


                // Mapping onto the tracked entity updates it in place, so no explicit update call
                // is made before the commit.
                WmsAutoMapper.Mapper.Map(rateDTO, billintRateModel);
                AutoFillModelData(billintRateModel);
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = billintRateModel.RATE_ID,
                    OperationModule = OperationModule.RATE,
                    Operation = Operation.Edit
                });

            }

            // The constraint row uses RATE_ID as its key and is created or overwritten from the
            // same DTO as the rate.
            var constraint = repo.GetByID<billing_rate_constraint>(rateDTO.RATE_ID);
            if (constraint == null)
            {
                constraint = new billing_rate_constraint();
                WmsAutoMapper.Mapper.Map(rateDTO, constraint);
                AutoFillModelData(constraint);
                repo.Insert(constraint);
            }
            else
            {
                WmsAutoMapper.Mapper.Map(rateDTO, constraint);
                AutoFillModelData(constraint);
            }
            #endregion

            // With isUpdate false, the stored filter rows are left untouched and only the rate and
            // constraint change.
            if (isUpdate)
            {
                #region 设置规则

                // All existing rate filters for this RATE_ID are deleted first, so a JSON value
                // that yields no entries leaves the rate with no filters.
                repo.Delete<billing_rate_filter>(q => q.RATE_ID == rateDTO.RATE_ID);
                // 策略规则解析
                List<ConstraintSetValue> filterSetList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(filterJsonVal);
                if (filterSetList != null && filterSetList.Count > 0)
                {
                    List<billing_rate_filter> billinTariffFilterList = new List<billing_rate_filter>();
                    billing_rate_filter billinTariffFilter = null;
                    var filterSortNo = 0;
                    foreach (var filterSet in filterSetList)
                    {
                        billinTariffFilter = new billing_rate_filter();
                        billinTariffFilter.WH_ID = billintRateModel.WH_ID;
                        billinTariffFilter.RATE_ID = rateDTO.RATE_ID;
                        // LINE_ID numbers rows from 1 in JSON order; three entries get 1, 2 and 3.
                        billinTariffFilter.LINE_ID = ++filterSortNo;
                        // Rate filters keep the table value as sent, unlike data filters, which
                        // pass it through ConvertTableByTableDto.
                        billinTariffFilter.FILTER_TABLE = filterSet.tableValueSC;
                        billinTariffFilter.FILTER_FIELD = filterSet.filedValue;
                        billinTariffFilter.OPERATOR = filterSet.op;
                        billinTariffFilter.FILTER_VALUE = filterSet.val;
                        billinTariffFilter.LOGIC = filterSet.logic;
                        billinTariffFilter.GROUP = filterSet.group;

                        billinTariffFilterList.Add(billinTariffFilter);
                    }
                    if (billinTariffFilterList.Count > 0)
                    {
                        uow.DataContext.billing_rate_filter.AddRange(billinTariffFilterList);
                    }

                }
                #endregion

                #region 数据过滤

                // Data filters follow the same delete-then-rebuild pattern, with their own line
                // numbering starting again at 1.
                repo.Delete<billing_rate_data_filter>(q => q.RATE_ID == rateDTO.RATE_ID);
                List<ConstraintSetValue> dataFilterList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(datafilterJsonVal);
                if (dataFilterList != null && dataFilterList.Count > 0)
                {
                    List<billing_rate_data_filter> billinTariffFilterList = new List<billing_rate_data_filter>();
                    billing_rate_data_filter billinTariffFilter = null;
                    var filterSortNo = 0;
                    foreach (var dataFilter in dataFilterList)
                    {
                        billinTariffFilter = new billing_rate_data_filter();
                        billinTariffFilter.WH_ID = billintRateModel.WH_ID;
                        billinTariffFilter.RATE_ID = rateDTO.RATE_ID;
                        billinTariffFilter.LINE_ID = ++filterSortNo;
                        // A DTO table name without a configured view throws here, so the whole
                        // save fails before the commit.
                        billinTariffFilter.FILTER_TABLE = ConvertTableByTableDto(dataFilter.tableValueSC);
                        billinTariffFilter.FILTER_FIELD = dataFilter.filedValue;
                        billinTariffFilter.OPERATOR = dataFilter.op;
                        billinTariffFilter.FILTER_VALUE = dataFilter.val;
                        billinTariffFilter.LOGIC = dataFilter.logic;
                        billinTariffFilter.GROUP = dataFilter.group;

                        billinTariffFilterList.Add(billinTariffFilter);
                    }
                    if (billinTariffFilterList.Count > 0)
                    {
                        uow.DataContext.billing_rate_data_filter.AddRange(billinTariffFilterList);
                    }

                }
                #endregion
            }
            // Notify is given the rate entity before the commit, and the sync runs only after the
            // commit succeeds.
            uow.Notify(_unity, new List<object> { billintRateModel });
            uow.Commit(true);
            SyncToOtherWarehouses();

            // The local function captures this call's parameters, so each warehouse copy uses the
            // same DTO, JSON values and flags.
            void SyncToOtherWarehouses()
            {
                // Syncing happens for a global warehouse or when GetSyncSysSet("") returns true;
                // otherwise the save stays local.
                if (isGlobalWh || GetSyncSysSet(""))
                {
                    // The login user and session ID are read on the calling thread, because the
                    // tasks run elsewhere and the overload sets them again.
                    DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                    string userssid = UserContext.GetUserSessionID();
                    List<WHConfigQueryDTO> whList = GetWhList(isGlobalWh);
                    // A non-empty whids list narrows the targets, and an entry may match either a
                    // warehouse's WH_ID or its WH_GID.
                    if (whids != null && whids.Count > 0)
                    {
                        whList = whList.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                    }
                    foreach (var item in whList)
                    {
                        // Each warehouse gets its own started ScopedTask, so the call returns
                        // without waiting for the copies to finish.
                        new ScopedTask(() =>
                        {
                            SaveContractRate(rateDTO, filterJsonVal, datafilterJsonVal, item, user, userssid, isUpdate, isGlobalWh);
                        }).Start();
                    }
                }
            }
        }

        /// <summary>
        /// Names without "DTO" pass through unchanged; for example "ShippingOrderEditDTO" becomes
        /// "v_shipping_list", and an unlisted DTO name throws a missing-configuration error.
        /// </summary>
        public string ConvertTableByTableDto(string tableDto)
        {
            if (!tableDto.Contains("DTO")) return tableDto;
            switch (tableDto)
            {
                case  "ReceiptEditDTO":
                    return "v_receipt_list";
                case  "ReceiptDetailEditDTO":
                    return "v_receipt_detail_list";
                case  "ReceiptDetailHistoryQueryDTO":
                    return "v_receipt_detail_history";
                case "ShippingOrderEditDTO":
                    return "v_shipping_list";
                case "ShippingOrderDetailEditDTO":
                    return "v_shipping_detail_list";
                case "ShippingPickDetailQueryDTO":
                    return "v_shipping_pick_list";
                case "ShippingDetailHistoryQueryDTO":
                    return "v_shipping_detail_history";
                default:
                    throw new BusinessException(C.R($"缺少{tableDto}的配置"));
            }
        }

        /// <summary>
        /// Applies one warehouse's copy of a rate save inside a child container, without the isNew,
        /// date, contract-status or OMS checks of the public overload.
        /// </summary>
        private void SaveContractRate(BillingRateEditDTO rateDTO,
            string filterJsonVal, string datafilterJsonVal,
            WHConfigQueryDTO whModel,
            DTO_LOGIN_USER_INFO loginUser,
            string userssid,
            bool isUpdate = true, bool isGlobalWh = false
            )
        {
            // Sets the captured user and session again so that context-dependent code in this task
            // sees the original caller.
            CommonMethod.SetLogicalLoginUser(loginUser,userssid);
            // The child container is built for the target warehouse and disposed at the end of the
            // using block, together with the work context resolved from it.
            using (var childContainer = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity2 = childContainer.GetWorkContext<IWmsWorkContext>();
                // The target warehouse's own SYS-10083 value "N" makes a global copy skip this
                // warehouse.
                if (isGlobalWh)
                {
                    var writeMultiSetting = CacheMethod.GetSetting("SYS-10083", null, unity2);
                    if (writeMultiSetting != null && !string.IsNullOrEmpty(writeMultiSetting.VALUE) && writeMultiSetting.VALUE.Trim() == "N")
                    {
                        return;
                    }
                }

                var uow = unity2.Resolve<UnitOfWork<scmwmsContext>>();
                var repo = unity2.Resolve<CrudRepositoryBase>();
                // The log processor is resolved from the child context, so log entries belong to
                // the target warehouse.
                var logProcessor = unity2.Resolve<IOperationLogProcessor>();

                var cache = CacheManager.GetCache();

                // The rate is looked up by the same RATE_ID in the target warehouse's store and
                // inserted there if absent.
                var billintRateModel = repo.GetByID<billing_rate>(rateDTO.RATE_ID);
                #region 计价设置 新增修改
                if (billintRateModel == null)
                {
                    billintRateModel = new billing_rate();
                    WmsAutoMapper.Mapper.Map(rateDTO, billintRateModel);
                    AutoFillModelData(billintRateModel);
                    // WH_ID is set after mapping, because mapping copies the source warehouse's
                    // WH_ID from the DTO.
                    billintRateModel.WH_ID = whModel.WH_GID;

                    repo.Insert(billintRateModel);
                    logProcessor.Log(new OperationInfo
                    {
                        BussnessId = billintRateModel.RATE_ID,
                        OperationModule = OperationModule.RATE,
                        Operation = Operation.New
                    });
                }
                else
                {
                    // The contract-change guard runs here as well, against the target warehouse's
                    // contract details.
                    if (billintRateModel.CONTRACT_ID != rateDTO.CONTRACT_ID)
                    {
                        if (repo.GetByQuery<billing_contract_detail>(q => q.CONTRACT_ID == billintRateModel.CONTRACT_ID && q.RATE_ID == rateDTO.RATE_ID, true).Any())
                            throw new BusinessException($"{C.R("RATE_ID")},{rateDTO.RATE_ID},在合同明细中存在,不能修改合同ID");
                    }


                    WmsAutoMapper.Mapper.Map(rateDTO, billintRateModel);
                    AutoFillModelData(billintRateModel);
                    billintRateModel.WH_ID = whModel.WH_GID;
                    logProcessor.Log(new OperationInfo
                    {
                        BussnessId = billintRateModel.RATE_ID,
                        OperationModule = OperationModule.RATE,
                        Operation = Operation.Edit
                    });

                }

                // The constraint is written with the target warehouse's GID; on update the ID is
                // set before AutoFillModelData runs.
                var constraint = repo.GetByID<billing_rate_constraint>(rateDTO.RATE_ID);
                if (constraint == null)
                {
                    constraint = new billing_rate_constraint();
                    WmsAutoMapper.Mapper.Map(rateDTO, constraint);
                    AutoFillModelData(constraint);
                    constraint.WH_ID = whModel.WH_GID;
                    repo.Insert(constraint);
                }
                else
                {
                    WmsAutoMapper.Mapper.Map(rateDTO, constraint);
                    constraint.WH_ID = whModel.WH_GID;
                    AutoFillModelData(constraint);
                }
                #endregion

                #region 设置规则

                // This overload deletes and rebuilds the rate filters from the JSON passed by the
                // caller, stamping each row with the target warehouse's GID.
                repo.Delete<billing_rate_filter>(q => q.RATE_ID == rateDTO.RATE_ID);

                // 策略规则解析
                List<ConstraintSetValue> filterSetList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(filterJsonVal);
                if (filterSetList != null && filterSetList.Count > 0)
                {
                    List<billing_rate_filter> billinTariffFilterList = new List<billing_rate_filter>();
                    billing_rate_filter billinTariffFilter = null;
                    var filterSortNo = 0;
                    foreach (var filterSet in filterSetList)
                    {
                        billinTariffFilter = new billing_rate_filter();
                        billinTariffFilter.WH_ID = whModel.WH_GID;
                        billinTariffFilter.RATE_ID = rateDTO.RATE_ID;
                        billinTariffFilter.LINE_ID = ++filterSortNo;
                        billinTariffFilter.FILTER_TABLE = filterSet.tableValueSC;
                        billinTariffFilter.FILTER_FIELD = filterSet.filedValue;
                        billinTariffFilter.OPERATOR = filterSet.op;
                        billinTariffFilter.FILTER_VALUE = filterSet.val;
                        billinTariffFilter.LOGIC = filterSet.logic;
                        billinTariffFilter.GROUP = filterSet.group;

                        billinTariffFilterList.Add(billinTariffFilter);
                    }
                    if (billinTariffFilterList.Count > 0)
                    {
                        uow.DataContext.billing_rate_filter.AddRange(billinTariffFilterList);
                    }

                }
                #endregion

                #region 数据过滤

                // Data filters are likewise cleared and rebuilt, using the same table-name
                // conversion as the local save.
                repo.Delete<billing_rate_data_filter>(q => q.RATE_ID == rateDTO.RATE_ID);

                List<ConstraintSetValue> dataFilterList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(datafilterJsonVal);
                if (dataFilterList != null && dataFilterList.Count > 0)
                {
                    List<billing_rate_data_filter> billinTariffFilterList = new List<billing_rate_data_filter>();
                    billing_rate_data_filter billinTariffFilter = null;
                    var filterSortNo = 0;
                    foreach (var dataFilter in dataFilterList)
                    {
                        billinTariffFilter = new billing_rate_data_filter();
                        billinTariffFilter.WH_ID = whModel.WH_GID;
                        billinTariffFilter.RATE_ID = rateDTO.RATE_ID;
                        billinTariffFilter.LINE_ID = ++filterSortNo;
                        billinTariffFilter.FILTER_TABLE = ConvertTableByTableDto(dataFilter.tableValueSC);
                        billinTariffFilter.FILTER_FIELD = dataFilter.filedValue;
                        billinTariffFilter.OPERATOR = dataFilter.op;
                        billinTariffFilter.FILTER_VALUE = dataFilter.val;
                        billinTariffFilter.LOGIC = dataFilter.logic;
                        billinTariffFilter.GROUP = dataFilter.group;

                        billinTariffFilterList.Add(billinTariffFilter);
                    }
                    if (billinTariffFilterList.Count > 0)
                    {
                        uow.DataContext.billing_rate_data_filter.AddRange(billinTariffFilterList);
                    }

                }
                #endregion


                // Each warehouse commits separately, so a failure in one copy does not roll back
                // the others or the original save.
                uow.Commit(true);

            }
        }
        #endregion
        #endregion
    }
}
