/*
 * Imports rows of billing rates for the current warehouse, or for the global warehouse, and then
 * copies the same import to other warehouses in the background. Each row is saved in its own
 * commit: an optional contract check, then the rate header, then its details, filters and
 * data-range filters. A row that fails is rolled out of the change tracker and returned with its
 * message, so the other rows still save. All repositories come from one container chosen by the
 * warehouse, and they share one unit of work.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Config;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Logging;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.LocalNoSQL.CacheTable;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service.IService;
using SCM.Tools.External.Log.Contract;
using SCM.WMS7.Contract.DTO.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Method.OwnerControlDataRule;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWork.Cache_NET4_API.BasedNCacheObject;
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic;
using Quantum.FrameWorkCore.MessageService;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Query.Report;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Report.Contract;
using SCM.Contract.Common;
using SCM.WMS7.Contract.DTO;
using System.Threading.Tasks;
using Quantum.FrameWork.Cache_NET4_API.ManagementClient.MemoryCached;
using Waffle.Tasker;
using Quantum.FrameWorkCore.Cache.MemoryCached;
using Quantum.Framework;
using Quantum.Applications;
using Quantum.Framework.WorkContextManagement;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.SessionEx;
using SCM.WMS7.Entities.Configration;
using SessionManagement = Quantum.FrameWorkCore.Cache.SessionEx;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        //保存导入的计费收费标准
        public List<object> SaveImportBillingRate(List<object> objectList)
        {
            //返回的信息
            List<object> errorList = new List<object>();

            // The login user is read here so that, for the global warehouse, the copied warehouse
            // record below can carry the caller's user ID, user-info ID and TTID.
            var myUser = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();
            var currWh = SessionManagement.NewInstanceEachCall.GetSession<string>(Utility.SESSION_ID_WHGID);
            DTO_WMS_WAREHOUSE_INFO wh = null;
            var isGlobalWh = CommonMethod.IsGlobalWh(currWh);
            // The global warehouse has no session warehouse record, so a copy of the global
            // warehouse info is built and marked as the default for this user. Any other warehouse
            // is read from the session.
            if (isGlobalWh)
            {
                // A fresh DTO is the target, so the stamping on the next lines changes only this
                // copy and leaves the shared global info as it is.
                wh = CommonMethod.MapData<DTO_WMS_WAREHOUSE_INFO, DTO_WMS_WAREHOUSE_INFO>(CommonMethod.GetGlobalWhInfo(), new DTO_WMS_WAREHOUSE_INFO(), null);
                wh.IS_DEFAULT = "Y";
                wh.USERINFOID = myUser.UserInfoId.ToString();
                wh.USER_ID = myUser.UserID;
                wh.TTID = myUser.TTID;
            }
            else
            {
                wh = CommonHelper.GetWarehouseFromSession();
            }
            // When no warehouse is found, an empty WH_GID is passed, so the container lookup gets
            // an empty string rather than null.
            var unitOfWorkFreeContainer = UnityTool.GetUnityContainer(wh != null ? wh.WH_GID : string.Empty);

            // This flag starts true and can only turn off for the global warehouse, when setting
            // SYS-10083 has a trimmed VALUE of exactly "N". A missing setting or an empty value
            // leaves the import enabled.
            var isOpenGlobalCtns = true;
            if (isGlobalWh)
            {
                var globalSet =  CacheMethod.GetSetting("SYS-10083", null, unitOfWorkFreeContainer);
                if (globalSet != null && !string.IsNullOrEmpty(globalSet.VALUE) && globalSet.VALUE.Trim() == "N")
                {
                    isOpenGlobalCtns = false;
                }
            }

            // All these repositories and cUnitOfWork are resolved from one container, so the
            // deletes and inserts for a row are saved together by the single Commit at the end of
            // that row.
            var contractRep = unitOfWorkFreeContainer.Resolve<CrudRepository<billing_contract>>();
            var rateRep = unitOfWorkFreeContainer.Resolve<CrudRepository<billing_rate>>();
            var rateDetailRep = unitOfWorkFreeContainer.Resolve<CrudRepository<billing_rate_detail>>();
            var filterRep = unitOfWorkFreeContainer.Resolve<CrudRepository<billing_rate_filter>>();
            var crRep = unitOfWorkFreeContainer.Resolve<CrudRepositoryBase>();
            var cUnitOfWork = unitOfWorkFreeContainer.Resolve<UnitOfWork<scmwmsContext>>();

            // If the flag is off, the loop runs zero times and nothing is saved. Even so, the
            // warehouse sync after the loop still runs when its condition holds.
            for (int i = 0; isOpenGlobalCtns && i < objectList.Count; i++)
            {
                BillingRateEditDTO editDto = (objectList[i] as BillingRateEditDTO).ToConvertValue<BillingRateEditDTO>();

                try
                {
                    #region 有合同
                    // A row with a CONTRACT_ID that matches no contract is reported and skipped
                    // before any change is made. A row with no CONTRACT_ID skips this check.
                    if (!string.IsNullOrEmpty(editDto.CONTRACT_ID))
                    {
                        var conModel = contractRep.GetByID(editDto.CONTRACT_ID);
                        if (conModel == null)
                        {
                            List<object> list = new List<object>();
                            list.Add(editDto);
                            list.Add(string.Format("{0},{1}!", editDto.CONTRACT_ID, C.R("CONTRACT_ID") + C.R("TradePartner_000002")));
                            errorList.Add(list);
                            continue;
                        }
                    }
                    #endregion
                    #region 计费条款的校验
                    // Any BusinessException thrown by the validation drops to the catch block,
                    // which records this row as an error.
                    CheckContractRateParam(editDto, unitOfWorkFreeContainer);
                    #endregion
                    #region 保存计费条款Header
                    var rateModel = rateRep.GetByID(editDto.RATE_ID);
                    if (rateModel != null)
                    {
                        // Moving a rate to another contract is refused if the old contract's
                        // details still point to this RATE_ID.
                        if (rateModel.CONTRACT_ID != editDto.CONTRACT_ID)
                        {
                            //更新Rate的时候判断Rate_ID是否在合同中被使用
                            if (crRep.GetByQuery<billing_contract_detail>(q => q.CONTRACT_ID == rateModel.CONTRACT_ID && q.RATE_ID == editDto.RATE_ID).Any())
                            {
                                throw new BusinessException(string.Format("{0},{1},{2}", C.R("RATE_ID"), editDto.RATE_ID, C.R("BillingContractService_Check1")));
                            }
                        }
                        // An existing rate is changed in place through the tracked entity, so it
                        // needs no Update call. A new rate is mapped and then inserted.
                        WmsAutoMapper.Mapper.Map(editDto, rateModel);
                        AutoFillModelData(rateModel);
                        this._operationLogProcessor.Log(new OperationInfo() { BussnessId = rateModel.RATE_ID, OperationModule = OperationModule.RATE, Operation = SCM.WMS7.Service.OperationLog.Operation.Edit });
                    }
                    else
                    {
                        rateModel = new billing_rate();
                        WmsAutoMapper.Mapper.Map(editDto, rateModel);
                        AutoFillModelData(rateModel);
                        rateRep.Insert(rateModel);
                        this._operationLogProcessor.Log(new OperationInfo() { BussnessId = rateModel.RATE_ID, OperationModule = OperationModule.RATE, Operation = SCM.WMS7.Service.OperationLog.Operation.New });
                    }

                    #endregion
                    #region 保存计费条款Detail
                    // Details are replaced as a whole. Every old line for the RATE_ID is deleted
                    // and the imported lines are inserted again with LINE_ID 1, 2, 3 and so on. An
                    // empty list leaves the stored details as they are.
                    if (editDto.RateDetailList.Count > 0)
                    {
                        rateDetailRep.Delete(q => q.RATE_ID == editDto.RATE_ID);
                        var lineId = 0;
                        foreach (var item in editDto.RateDetailList)
                        {
                            var model = new billing_rate_detail();
                            WmsAutoMapper.Mapper.Map(item, model);
                            AutoFillModelData(model);
                            model.LINE_ID = ++lineId;
                            rateDetailRep.Insert(model);
                        }
                    }
                    #endregion

                    #region 保存计费条款Filter
                    if (editDto.BillRateFilterList.Count > 0)
                    {
                        // Filters are replaced the same way as details. An empty filter list keeps
                        // the existing filters.
                        filterRep.Delete(d => d.RATE_ID == editDto.RATE_ID);
                        //Save Rate_filter
                        var allTable = new Dictionary<string, string> { { "入库订单", "ReceiptEditDTO" }, { "出库订单", "ShippingOrderEditDTO" }, { "移动单", "InvMoveEditDTO" }, { "转移单", "InvTransferEditDTO" }, { "货权转移单", "InvOtransferEditDTO" }, { "包仓合同","BillingRentEditDTO"},{ "增值服务", "VasChargeEditDTO"},{ "库存快照", "InventoryHistoryQueryDTO"},{ "库存盘点", "InvCountEditDTO"} };
                        int line1Id = 0;
                        foreach (var item in editDto.BillRateFilterList)
                        {
                            var bilRateFilter = new billing_rate_filter();
                            WmsAutoMapper.Mapper.Map(item, bilRateFilter);
                            // The Chinese operator labels in the import are turned into the stored
                            // operator symbols. The six labels mean contains, does not contain,
                            // equals, does not equal, one of and none of. Any other label rejects
                            // the row.
                            switch (bilRateFilter.OPERATOR.Trim())
                            {
                                case "包含":
                                    bilRateFilter.OPERATOR = "⊂";
                                    break;
                                case "不包含":
                                    bilRateFilter.OPERATOR = "⊄";
                                    break;
                                case "等于":
                                    bilRateFilter.OPERATOR = "==";
                                    break;
                                case "不等于":
                                    bilRateFilter.OPERATOR = "<>";
                                    break;
                                case "其中之一":
                                    bilRateFilter.OPERATOR = "IN";
                                    break;
                                case "非其中之一":
                                    bilRateFilter.OPERATOR = "NOTIN";
                                    break;
                                default:
                                    throw new BusinessException(bilRateFilter.OPERATOR.Trim() + "," + C.R("BillingContractService_Check2"));
                            }
                            //表名为key的字典 根据key去查字典 如果未查到则根据value查
                            var keyInAll = allTable.Where(f => bilRateFilter.FILTER_TABLE.Contains(f.Key) || bilRateFilter.FILTER_TABLE.Contains(C.R(f.Value)) || bilRateFilter.FILTER_TABLE == f.Value).ToDictionary(k => k.Key, v => v.Value);
                            if (keyInAll.Count > 0)
                            {
                                //业务对象编码
                                bilRateFilter.FILTER_TABLE = keyInAll.OrderByDescending(f => f.Key.Length).First().Value;
                            }
                            else
                            {
                                throw new BusinessException(bilRateFilter.FILTER_TABLE + "," + C.R("BillingContractService_Check3"));
                            }
                            // Imported filters are always joined with "and"; the LOGIC value from
                            // the mapped item is overwritten.
                            bilRateFilter.LOGIC = "and";
                            // The column map comes from the chosen edit DTO, and WH_ID and
                            // FROM_WH_GID are passed in as exclusions. If no columns come back,
                            // FILTER_FIELD is stored exactly as imported.
                            Dictionary<string, string> columnsDic = DDLHelper.GetTableColumnByEditDTO(bilRateFilter.FILTER_TABLE, false, new[] { "WH_ID", "FROM_WH_GID" });
                            if (columnsDic != null && columnsDic.Count > 0)
                            {
                                // The first pass matches loosely on "contains". If more than one
                                // column matches, the second pass keeps only exact matches to the
                                // key, to the C.R result of the value, or to the value. The stored
                                // FILTER_FIELD is then the column key. No match in either pass
                                // rejects the row.
                                var keyColumn = columnsDic.Where(s => bilRateFilter.FILTER_FIELD.Contains(s.Key) || bilRateFilter.FILTER_FIELD.Contains(C.R(s.Value)) || bilRateFilter.FILTER_FIELD == s.Value).ToDictionary(k => k.Key, v => v.Value);
                                if (keyColumn.Count == 0)
                                {
                                    throw new BusinessException(string.Format(C.R("BillingService_000028"), bilRateFilter.FILTER_FIELD));
                                }
                                else if (keyColumn.Count > 1)
                                {
                                    var keyColumn1 = columnsDic.Where(s => bilRateFilter.FILTER_FIELD == s.Key || bilRateFilter.FILTER_FIELD == C.R(s.Value) || bilRateFilter.FILTER_FIELD == s.Value).ToDictionary(k => k.Key, v => v.Value);
                                    if (keyColumn1.Count == 0)
                                    {
                                        throw new BusinessException(string.Format(C.R("BillingService_000028"), bilRateFilter.FILTER_FIELD));
                                    }
                                    keyColumn = keyColumn1;
                                }
                                bilRateFilter.FILTER_FIELD = keyColumn.First().Key;
                            }

                            // Filter line numbers start again at 1 for each rate, in import order.
                            bilRateFilter.LINE_ID = ++line1Id;
                            AutoFillModelData(bilRateFilter);
                            filterRep.Insert(bilRateFilter);
                        }
                    }
                    #endregion
                    #region 保存计费条款 数仓数据范围过滤
                    if (editDto.BillRateDataFilterList.Count > 0)
                    {
                        crRep.Delete<billing_rate_data_filter>(d => d.RATE_ID == editDto.RATE_ID);
                        //Save Data_Rate_filter
                        var priceMethodID = rateModel.PRICE_METHOD_ID;
                        var priceMethod = crRep.GetByID<billing_price_method>(priceMethodID);
                        var billingRateDataFilters = new List<billing_rate_data_filter>();
                        int line1Id = 0;
                        foreach (var item in editDto.BillRateDataFilterList)
                        {
                            var bilRateDataFilter = new billing_rate_data_filter();
                            WmsAutoMapper.Mapper.Map(item, bilRateDataFilter);

                            // This switch uses the same label-to-symbol mapping as the rate
                            // filters. Here, however, an unknown label is kept as it is and the
                            // row is not rejected.
                            switch (bilRateDataFilter.OPERATOR.Trim())
                            {
                                case "包含":
                                    bilRateDataFilter.OPERATOR = "⊂";
                                    break;
                                case "不包含":
                                    bilRateDataFilter.OPERATOR = "⊄";
                                    break;
                                case "等于":
                                    bilRateDataFilter.OPERATOR = "==";
                                    break;
                                case "不等于":
                                    bilRateDataFilter.OPERATOR = "<>";
                                    break;
                                case "其中之一":
                                    bilRateDataFilter.OPERATOR = "IN";
                                    break;
                                case "非其中之一":
                                    bilRateDataFilter.OPERATOR = "NOTIN";
                                    break;
                            }
                            bilRateDataFilter.LOGIC = "and";
                            bilRateDataFilter.FILTER_TABLE = priceMethod.VALUE_TABLE;

                            Dictionary<string, string> columnsDic = DDLHelper.GetTableColumnByEditDTO(bilRateDataFilter.FILTER_TABLE, false, new[] { "WH_ID", "FROM_WH_GID" });
                            if (columnsDic != null && columnsDic.Count > 0)
                            {
                                // A data-range field must equal a column value exactly, with no
                                // "contains" matching. The column key is then stored in
                                // FILTER_FIELD.
                                var keyColumn = columnsDic.FirstOrDefault(s => s.Value == bilRateDataFilter.FILTER_FIELD).Key;
                                if (string.IsNullOrEmpty(keyColumn))
                                {
                                    throw new BusinessException(string.Format(C.R("BillingService_000028"), bilRateDataFilter.FILTER_FIELD));
                                }
                                bilRateDataFilter.FILTER_FIELD = keyColumn;
                            }

                            bilRateDataFilter.LOGIC = "and";
                            bilRateDataFilter.LINE_ID = ++line1Id;
                            AutoFillModelData(bilRateDataFilter);
                            billingRateDataFilters.Add(bilRateDataFilter);
                        }
                        // Data-range filters are gathered into a list and added in one batch to
                        // the context's set, so they are saved by the same Commit as the rest of
                        // the row.
                        if (billingRateDataFilters.Any())
                        {
                            cUnitOfWork.DataContext.billing_rate_data_filter.AddRange(billingRateDataFilters);
                        }
                    }
                    #endregion

                    // A commit for each row means rows that were saved earlier stay saved, even if
                    // a later row fails.
                    cUnitOfWork.Commit(true);
                }
                catch (Exception ex)
                {
                    // Detaching every tracked entry throws away this row's pending inserts,
                    // deletes and edits, so the next row's Commit does not save them. Each error
                    // entry is a two-item list: the row's DTO and the exception message.
                    foreach (var entry in cUnitOfWork.DataContext.ChangeTracker.Entries().ToList())
                    {
                        entry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                    }
                    List<object> list = new List<object>();
                    list.Add(editDto);
                    list.Add(ex.Message);
                    errorList.Add(list);
                }
            }

            // The sync runs for the global warehouse, or when GetSyncSysSet returns true. One
            // ScopedTask is started for each warehouse from GetWhList, and each task gets the full
            // objectList.
            if (isGlobalWh || GetSyncSysSet())
            {
                // The user and session ID are read now, on the request thread, and passed into
                // each task through its closure.
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var whInfo in GetWhList(isGlobalWh))
                {
                    Task execAssign = new ScopedTask(() =>
                    {
                        SaveImportBillingRate(objectList, whInfo, user, userssid, isGlobalWh);
                    });
                    // The tasks are started but not awaited, so errorList holds only the results
                    // for the current warehouse. It returns before the other warehouses finish,
                    // and errors from the background saves do not appear in it.
                    execAssign.Start();
                }
            };
            return errorList;
        }
    }
}
