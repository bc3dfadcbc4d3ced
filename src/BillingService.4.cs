/*
 * Resolves the user's warehouse list, reads a sync setting, and copies billing rates into a
 * contract. GetWhList picks a current warehouse, loads active warehouse configs, and returns them
 * without the picked one. The current warehouse comes from session first, then the user's default
 * or first warehouse right, then any warehouse. Configs come from cache, or from the
 * role-management client filtered by the login user's TTID. SaveContractCopyDetail clones the
 * chosen rates with their child rows under new numbers, adds contract detail lines and commits one
 * unit of work. Then, when global or when GetSyncSysSet allows it, it starts one ScopedTask per
 * warehouse from GetWhList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 计费服务
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        #region 获取仓库列表
        /// <summary>
        /// 获取仓库列表
        /// </summary>
        /// <returns></returns>
        public List<WHConfigQueryDTO> GetWhList(bool isGlobalWh = false)
        {
            var cache = CacheManager.GetCache();
            var loginUser = UserContext.GetLoginUser();
            DTO_WMS_WAREHOUSE_INFO TempwhModel = null;
            // Becomes true only when not in global mode and the session held no warehouse; it
            // later gates the session write, so a warehouse already in session is never replaced
            // here.
            bool isSetSessionData = false;
            //默认仓库判断取值
            if (!isGlobalWh)
            {
                // The session warehouse wins; the fallback chain below runs only when session
                // holds none.
                TempwhModel = CommonHelper.GetWarehouseFromSession();
                if (TempwhModel == null)
                {
                    var warehouseRightList = loginUser.GetListWHRight();
                    //获取默认仓库或第一个仓库ID
                    if (warehouseRightList != null && warehouseRightList.Count > 0)
                    {
                        // Prefers the right flagged IS_DEFAULT "Y", else the first right: rights
                        // [A:N, B:Y] pick B, rights [A:N, C:N] pick A.
                        WAREHOUSE_RIGHT rightModel = warehouseRightList.Where(w => w.IS_DEFAULT == YESORNO.Y.ToString()).FirstOrDefault();
                        if (rightModel == null)
                        {
                            rightModel = warehouseRightList.FirstOrDefault();
                        }
                        if (rightModel != null)
                        {
                            // A right carries only WH_GID, so the full warehouse info is looked up
                            // in the user's warehouse list; with no match TempwhModel stays null.
                            TempwhModel = loginUser.GetListWmsWareHouses().FirstOrDefault(f => f.WH_GID == rightModel.WH_GID);
                        }
                    }
                    else
                    {
                        //取出任意一个仓库
                        TempwhModel = loginUser.GetListWmsWareHouses().FirstOrDefault();
                    }
                    //未存在session中的数据，此次取值会给系统默认仓库赋值
                    isSetSessionData = true;
                }
            }
            // On a cache hit the query, the first-row fallback and the session write below are all
            // skipped; only the global lookup in the else branch can still set TempwhModel.
            var whList = CommonMethod.GetWhconfigsByCache();
            if (whList == null)
            {
                SearchParameters parms = new SearchParameters();
                // A page size of 9999 fetches every matching row in one page, sorted by WH_GID.
                parms.PageInfo.PageSize = 9999;
                parms.PageInfo.SortField = "WH_GID";
                parms.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "IS_ACTIVE",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EQ,
                    Value = YESORNO.Y.ToString()
                });
                // Limits the configs to the login user's TTID together with IS_ACTIVE "Y".
                parms.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "TTID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EQ,
                    Value = UserContext.GetLoginUser().TTID
                });
                whList = Proxy.ThirdParty.SCMRoleManageClinet.GetInstance().GetWHConfigData(parms, "");
                // Storing the fetched list makes later calls take the cached branch.
                CommonMethod.SetWhconfigsCache(whList);
                //取值赋值
                var whModel = whList.FirstOrDefault();
                // In global mode the selected warehouse is the global warehouse info, used only to
                // exclude it from the returned list.
                if (isGlobalWh && TempwhModel == null)
                {
                    TempwhModel = CommonMethod.GetGlobalWhInfo();
                }
                // Last fallback when not global: the first config row (lowest WH_GID by the sort)
                // is mapped to warehouse info, marked default and stamped with the login user's
                // IDs.
                if (whModel != null && TempwhModel == null && !isGlobalWh)
                {
                    TempwhModel = CommonMethod.MapData<WHConfigQueryDTO, DTO_WMS_WAREHOUSE_INFO>(whModel, new DTO_WMS_WAREHOUSE_INFO());
                    TempwhModel.IS_DEFAULT = YESORNO.Y.ToString();
                    TempwhModel.USERINFOID = loginUser.UserInfoId.ToString();
                    TempwhModel.USER_ID = loginUser.UserID;
                    TempwhModel.TTID = loginUser.TTID;
                }
                //设置session
                if (TempwhModel != null && isSetSessionData)
                {
                    // Stored under "WmsWareHouses" so the next GetWarehouseFromSession call
                    // returns it and the fallback chain is not repeated.
                    SessionEx.NewInstanceEachCall.SetSession("WmsWareHouses", TempwhModel);
                }
            }
            else
            {
                //赋值该对象
                if (isGlobalWh && TempwhModel == null)
                {
                    // In both branches the final filter drops the selected warehouse. For example,
                    // configs W1, W2, W3 with W2 selected return W1 and W3, and with nothing
                    // selected all three.
                    TempwhModel = CommonMethod.GetGlobalWhInfo();
                }
            }
            //去掉选中的父级仓库
            return whList.Where(w => TempwhModel == null || w.WH_GID != TempwhModel.WH_GID).ToList();
        }
        #endregion

        #region 获取同步系统设置
        /// <summary>
        /// 获取同步系统设置
        /// </summary>
        /// <param name="ownerid"></param>
        /// <returns>是否可以同步</returns>
        public bool GetSyncSysSet(string ownerid = "")
        {
            // The public overload passes no work context, so the setting lookup gets null for it.
            return GetSyncSysSet(null, ownerid);
        }
        private bool GetSyncSysSet(IWmsWorkContext unity, string ownerid = "")
        {
            var reSyncSet = CacheMethod.GetSetting("SYS-10026", ownerid, unity);
            // Sync is on unless SYS-10026 exists with VALUE exactly "N". A missing setting, "Y",
            // "n" or an empty value all give true.
            return reSyncSet == null || reSyncSet.VALUE != YESORNO.N.ToString() ? true : false;
        }
        #endregion

        #region 拷贝计费合同明细
        /// <summary>
        /// 拷贝计费合同明细
        /// </summary>
        /// <param name="id"></param>
        /// <param name="rateids"></param>
        /// <param name="unity2"></param>
        /// <param name="wh"></param>
        public void SaveContractCopyDetail(string id, string rateids, IWmsWorkContext unity2, DTO_WMS_WAREHOUSE_INFO wh, bool isGlobalWh = false)
        {
            var cache = CacheManager.GetCache();
            var loginUser = UserContext.GetLoginUser();
            DTO_WMS_WAREHOUSE_INFO warehouse = null;
            // An explicit warehouse wins over the session one; it is used only for WH_ID on the
            // new contract lines, which becomes an empty string when none is found.
            if (wh != null)
            {
                warehouse = wh;
            }
            else
            {
                warehouse = CommonHelper.GetWarehouseFromSession();
            }
            if (unity2 == null)
            {
                // Without a caller's context the service's own _unity is used for settings,
                // repositories and numbering.
                unity2 = _unity;
            }
            //以全局计费方式保存
            bool isSkipSave = false;
            if (isGlobalWh)
            {
                // When global and SYS-10083 trims to "N", the local copy is skipped, yet the
                // per-warehouse fan-out below still runs because isGlobalWh is true.
                var gWhSet = CacheMethod.GetSetting("SYS-10083", null, unity2);
                if (gWhSet != null && !string.IsNullOrEmpty(gWhSet.VALUE) && gWhSet.VALUE.Trim() == YESORNO.N.ToString())
                {
                    isSkipSave = true;
                }
            }
            if (!isSkipSave)
            {
                var repository = unity2.Resolve<CrudRepositoryBase>();
                var uow = unity2.Resolve<UnitOfWork<scmwmsContext>>();
                // Every new entity is added through AddRange, which marks it Added directly, so
                // turning off change detection does not affect these inserts.
                uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false; //关闭自动检查

                // Empty entries are dropped but not trimmed: "R1,,R2," gives R1 and R2, while "R1,
                // R2" keeps " R2", which matches no rate.
                var rateidlist = rateids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                var currentContractDetails = repository.GetByQuery<billing_contract_detail>(q => q.CONTRACT_ID == id, true, false);
                //获取目前存在的规则最大值,如不存在，则为1
                decimal i = currentContractDetails == null ? 1 : Convert.ToDecimal(currentContractDetails.Max(m => m.LINE_ID)) + 1;
                //需要拷贝的规则
                var rates = repository.GetByQuery<billing_rate>(q => rateidlist.Contains(q.RATE_ID));
                //需要拷贝的计费规则明细
                var ratedetaildatas = repository.GetByQuery<billing_rate_detail>(q => rateidlist.Contains(q.RATE_ID));

                var rateConstraintdatas = repository.GetByQuery<billing_rate_constraint>(q => rateidlist.Contains(q.RATE_ID));

                var rateFilterdatas = repository.GetByQuery<billing_rate_filter>(q => rateidlist.Contains(q.RATE_ID));

                var rateDataFilterdatas = repository.GetByQuery<billing_rate_data_filter>(q => rateidlist.Contains(q.RATE_ID));

                List<billing_rate> saveratedatas = new List<billing_rate>();
                List<billing_rate_detail> saveratedetaildatas = new List<billing_rate_detail>();
                List<billing_rate_constraint> saverateconstraintdatas = new List<billing_rate_constraint>();
                List<billing_rate_filter> saverateFilterdatas = new List<billing_rate_filter>();
                List<billing_rate_data_filter> saverateDataFilterdatas = new List<billing_rate_data_filter>();
                //生成规则以及规则明细的单号
                var nextNumberGenService = unity2.Resolve<NextNumGenService>();
                // This resolved warehouse config is handed to the number generator for each new
                // rate ID.
                var whModel = unity2.Resolve<WHConfigQueryDTO>();
                // Each loaded rate is changed in place: RATE_NAME takes the old ID, RATE_ID takes
                // the next "BILLING_RATE" number, and ST_RATE_ID keeps the source link.
                rates.ForEach(f =>
                {
                    var rateid = f.RATE_ID;
                    f.RATE_NAME = f.RATE_ID;
                    f.RATE_ID = nextNumberGenService.GenNextNumStr("BILLING_RATE", whModel);
                    f.ST_RATE_ID = rateid;
                    //规则明细
                    var details = ratedetaildatas.Where(w => w.RATE_ID == rateid).ToList();
                    if (details.Count > 0)
                    {
                        details.ForEach(detail =>
                        {
                            // Each child is pointed at the new rate ID and has its user info
                            // cleared. It is then copied into a fresh instance, so a new row is
                            // added rather than the loaded one.
                            detail.RATE_ID = f.RATE_ID;
                            CommonMethod.ClearInDtoUserInfo(detail);
                            var detailModel = CommonMethod.MapData<billing_rate_detail, billing_rate_detail>(detail, new billing_rate_detail());
                            AutoFillModelData(detailModel);
                            saveratedetaildatas.Add(detailModel);
                        });
                    }
                    //合约规则
                    var constraints = rateConstraintdatas.Where(w => w.RATE_ID == rateid).ToList();
                    if (constraints.Count > 0)
                    {
                        // Constraints, filters and data filters below get the same re-pointing,
                        // clearing and copying as the details.
                        constraints.ForEach(constraint =>
                        {
                            constraint.RATE_ID = f.RATE_ID;
                            CommonMethod.ClearInDtoUserInfo(constraint);
                            var ContraintModel = CommonMethod.MapData<billing_rate_constraint, billing_rate_constraint>(constraint, new billing_rate_constraint());
                            AutoFillModelData(ContraintModel);
                            saverateconstraintdatas.Add(ContraintModel);
                        });
                    }
                    //合约规则-物料，渠道筛选条到
                    var filterDatas = rateFilterdatas.Where(w => w.RATE_ID == rateid).ToList();
                    if (filterDatas.Count > 0)
                    {
                        filterDatas.ForEach(filter =>
                        {
                            filter.RATE_ID = f.RATE_ID;
                            CommonMethod.ClearInDtoUserInfo(filter);
                            var FilterModel = CommonMethod.MapData<billing_rate_filter, billing_rate_filter>(filter, new billing_rate_filter());
                            AutoFillModelData(FilterModel);
                            saverateFilterdatas.Add(FilterModel);
                        });
                    }
                    //合约规则-物料，渠道具体那条数据
                    var rateDataFilterDatas = rateDataFilterdatas.Where(w => w.RATE_ID == rateid).ToList();
                    if (rateDataFilterDatas.Count > 0)
                    {
                        rateDataFilterDatas.ForEach(filter =>
                        {
                            filter.RATE_ID = f.RATE_ID;
                            CommonMethod.ClearInDtoUserInfo(filter);
                            var FilterModel = CommonMethod.MapData<billing_rate_data_filter, billing_rate_data_filter>(filter, new billing_rate_data_filter());
                            AutoFillModelData(FilterModel);
                            saverateDataFilterdatas.Add(FilterModel);
                        });
                    }
                    //计费规则
                    CommonMethod.ClearInDtoUserInfo(f);
                    var RateModel = CommonMethod.MapData<billing_rate, billing_rate>(f, new billing_rate());
                    // Only the rate copy is bound to the target contract; its child rows link to
                    // it through the new RATE_ID.
                    RateModel.CONTRACT_ID = id;
                    AutoFillModelData(RateModel);
                    saveratedatas.Add(RateModel);
                });
                //生成的规则保存
                if (saveratedatas.Count > 0)
                {
                    // The AddRange calls only stage rows; nothing is written until the single
                    // Commit, so rates, children and contract lines are saved together.
                    uow.DataContext.billing_rate.AddRange(saveratedatas);
                }
                //生成的规则约束记录保存
                if (saverateconstraintdatas.Count > 0)
                {
                    uow.DataContext.billing_rate_constraint.AddRange(saverateconstraintdatas);
                }
                //生成的规则明细保存
                if (saveratedetaildatas.Count > 0)
                {
                    uow.DataContext.billing_rate_detail.AddRange(saveratedetaildatas);
                }
                //生成的规则对应的筛选数据保存
                if (saverateFilterdatas.Count > 0)
                {
                    uow.DataContext.billing_rate_filter.AddRange(saverateFilterdatas);
                }
                //生成的规则对应的具体的筛选数据保存
                if (saverateDataFilterdatas.Count > 0)
                {
                    uow.DataContext.billing_rate_data_filter.AddRange(saverateDataFilterdatas);
                }
                //生成计费合同明细
                var contractdetaildatas = new List<billing_contract_detail>();
                foreach (var rateid in rates.Select(s => s.RATE_ID).Distinct().ToList())
                {
                    var detail = new billing_contract_detail();
                    detail.WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty;
                    detail.CONTRACT_ID = id;
                    detail.IS_ACTIVE = YESORNO.Y.ToString();
                    detail.RATE_ID = rateid;
                    detail.LINE_ID = i;
                    detail.IS_COPY = YESORNO.Y.ToString();
                    AutoFillModelData(detail);
                    contractdetaildatas.Add(detail);
                    i = i + 1;
                }
                //计费合同明细保存
                if (contractdetaildatas.Count > 0)
                {
                    uow.DataContext.billing_contract_detail.AddRange(contractdetaildatas);
                    // One operation log entry, keyed by the contract ID, is written only when at
                    // least one contract line was created.
                    _operationLogProcessor.Log(new OperationLog.OperationInfo()
                    {
                        BussnessId = contractdetaildatas.First().CONTRACT_ID,
                        OperationModule = OperationLog.OperationModule.CONTRACT,
                        Operation = OperationLog.Operation.CopyDetail
                    });
                }
                //提交
                uow.Commit(true);
            }

            //未勾选多仓库时按当前仓库同步
            if (isGlobalWh || GetSyncSysSet())
            {
                //遍历所有仓库,保存数据
                var user = UserContext.GetLoginUser();
                // The user and session ID are read here, before the tasks start, and passed into
                // each task.
                var userssid = UserContext.GetUserSessionID();
                // GetWhList excludes the current or global warehouse, so every other warehouse
                // gets its own task; nothing here waits for the tasks to finish.
                foreach (var item in GetWhList(isGlobalWh))
                {
                    var task = new ScopedTask(() =>
                    {
                        // Each task calls the overload that takes a warehouse config, the captured
                        // user and the session ID. Since C# 5 the foreach variable is fresh in
                        // each pass, so every task gets its own item.
                        SaveContractCopyDetail(id, rateids, item, user, userssid, isGlobalWh);
                    });
                    task.Start();
                }
            }
        }
        #endregion
    }
}
