/*
 * Handles three contract and rate maintenance operations: deleting contract detail lines, moving
 * contracts between statuses, and copying a billing rate together with its detail, constraint and
 * filter rows. Each public method follows the same path. It defaults the work context to _unity
 * and, when isGlobalWh is set, reads setting SYS-10083; a trimmed value of "N" skips the local
 * write. Otherwise it changes rows through the resolved repository, writes an operation log and
 * commits the unit of work. When isGlobalWh or GetSyncSysSet("") is true, it starts one ScopedTask
 * per warehouse from GetWhList, calling an overload that receives the captured login user and
 * session ID.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ShareModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.QueryConditionService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 删除合同明细
        /// </summary>
        /// <param name="id"></param>
        /// <param name="wh"></param>
        public void DeleteContractDetail(string id, string lineids, IWmsWorkContext unity2, DTO_WMS_WAREHOUSE_INFO wh = null, bool isGlobalWh = false)
        {
            // Returns quietly when either argument is null or empty, so nothing is deleted, logged
            // or synced to other warehouses.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(lineids))
            {
                return;
            }
            // A null context falls back to the service's own _unity, so the local delete runs
            // against the current warehouse.
            if (unity2 == null) { unity2 = _unity; }
            var repository = unity2.Resolve<CrudRepositoryBase>();
            var uok = unity2.Resolve<UnitOfWork<scmwmsContext>>();
            // lineids is a comma-separated list with empty entries dropped, e.g. "1,,3" gives [1,
            // 3]. decimal.Parse throws on a non-numeric item, and that happens before any row is
            // touched.
            var lineidlist = lineids.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
            var contractdetail = repository.GetByQuery<billing_contract_detail>(c => c.CONTRACT_ID == id && lineidlist.Contains((decimal)c.LINE_ID), true);

            //分段规则设为仓库全局的，合同分段明细头档删除时，若费率当前被工作仓合同引用，则删除时，需要同步更新到所有仓。
            var rateids = contractdetail.Select(c => c.RATE_ID).Distinct();
            // Of the rates used by the selected lines, only those whose contract rate view row has
            // CONTRACT_CLAUSSE_SC "20" are picked up. Those rates are removed through
            // DeleteContractRate, and their lines are excluded from the direct delete further
            // down.
            var rateList = repository.GetByQuery<v_contract_rate_list>(
             c => c.CONTRACT_ID == id && rateids.Contains(c.RATE_ID) && c.CONTRACT_CLAUSSE_SC == "20", true);

            //获取可以删除的合同规则行
            var temprateids = rateList.Select(s => s.RATE_ID).Distinct().ToList();

            // In global-warehouse mode a SYS-10083 value of "N" (after Trim, compared
            // case-sensitively) skips the local delete, but the fan-out below still runs. A
            // missing setting or an empty value keeps the local delete.
            var skipLocal = false;
            if (isGlobalWh)
            {
                owner_work_setting owner_work_setting_11 = CacheMethod.GetSetting("SYS-10083", null, unity2);
                if (owner_work_setting_11 != null && !string.IsNullOrEmpty(owner_work_setting_11.VALUE) && owner_work_setting_11.VALUE.Trim() == "N")
                {
                    skipLocal = true;
                }
            }
            if (!skipLocal)
            {
                //删除费率
                if (rateList != null && rateList.Count > 0)
                {
                    var lstRateId = rateList.Select(c => c.RATE_ID);
                    // Rate deletion gets the same context, warehouse and global flag, and runs
                    // before the detail delete and before the commit below.
                    DeleteContractRate(lstRateId.ToList(), unity2, wh, isGlobalWh);
                }

                var templineids = contractdetail.Where(ss => temprateids.Contains(ss.RATE_ID)).Select(s => s.LINE_ID).Distinct().ToList();
                if (templineids.Any())
                {
                    // This changes lineidlist in place. The same list is captured by the sync
                    // tasks below, so other warehouses receive only the remaining ids when the
                    // local branch ran, and the full list when it was skipped.
                    lineidlist.RemoveAll(d => templineids.Contains((decimal?)d));
                }
                if (lineidlist.Any())
                {
                    repository.Delete<billing_contract_detail>(d => d.CONTRACT_ID == id && lineidlist.Contains((decimal)d.LINE_ID));
                }

                // One log entry is written per call, keyed by the contract id, however many lines
                // were removed.
                _operationLogProcessor.Log(new OperationInfo()
                {
                    BussnessId = id,
                    OperationModule = OperationModule.CONTRACT,
                    Operation = Operation.DeleteDetail
                });

                // The commit is inside the local branch, so nothing is committed here when
                // skipLocal is true.
                uok.Commit(true);
            }

            // Sync also happens outside global mode when GetSyncSysSet("") returns true.
            if (isGlobalWh || GetSyncSysSet(""))
            {
                // User and session ID are read on the calling thread and handed to each task
                // explicitly, because the task calls them into the overload that restores them.
                var user = UserContext.GetLoginUser();//当前用户信息
                var userssid = UserContext.GetUserSessionID();//当前用户session ID
                foreach (var item in GetWhList(isGlobalWh))
                {
                    // Each warehouse gets its own started task, and the method does not wait for
                    // them, so it can return before other warehouses are updated.
                    new ScopedTask(() =>
                    {
                        DeleteContractDetail(id, lineidlist, item, user, userssid, isGlobalWh);
                    }).Start();
                }
            }
        }


        /// <summary>
        /// 合同状态变更
        /// </summary>
        /// <param name="Ids"></param>
        /// <param name="status"></param>
        /// <param name="forward"></param>
        /// <param name="unity2"></param>
        /// <param name="wh"></param>
        /// <param name="isGlobalWh"></param>
        public void UpdateContractStatus(List<string> Ids, int status, bool forward, IWmsWorkContext unity2, DTO_WMS_WAREHOUSE_INFO wh = null, bool isGlobalWh = false)
        {
            // Read once up front: it fills UPDATED_BY on every contract and is passed to the sync
            // tasks.
            var user = UserContext.GetLoginUser();
            if (unity2 == null) { unity2 = _unity; }
            var skipLocal = false;
            if (isGlobalWh)
            {
                owner_work_setting setting = CacheMethod.GetSetting("SYS-10083", null, unity2);
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                {
                    skipLocal = true;
                }
            }
            if (!skipLocal)
            {
                var repository = unity2.Resolve<CrudRepositoryBase>();
                var uok = unity2.Resolve<UnitOfWork<scmwmsContext>>();
                // Ids with no matching contract are ignored without error.
                var models = repository.GetByQuery<billing_contract>(ro => Ids.Contains(ro.CONTRACT_ID), true);
                foreach (var contract in models)
                {
                    // The status history row with CONTRACT_TYPE "10" for the target status; it is
                    // used as is on the forward path and replaced on the backward path.
                    var row = repository.GetByQuery<billing_contract_status>(q => q.CONTRACT_ID == contract.CONTRACT_ID && q.STATUS == status && q.CONTRACT_TYPE == "10").FirstOrDefault();
                    // Forward rules: Processing requires the contract to be New, and Complete
                    // requires Processing. Any other target status is accepted unchecked. A throw
                    // leaves the loop before the commit, so changes already made to earlier
                    // contracts in this call are not committed by it.
                    if (forward)
                    {
                        if (status == ProcessStatus.Processing)
                        {
                            if (contract.STATUS != (decimal)ProcessStatus.New)
                            {
                                throw new Exception(contract.CONTRACT_ID + "," + C.R("BillingService_000006"));
                            }
                        }
                        if (status == ProcessStatus.Complete)
                        {
                            if (contract.STATUS != (decimal)ProcessStatus.Processing)
                            {
                                throw new Exception(contract.CONTRACT_ID + "," + C.R("BillingService_000010"));
                            }
                        }
                        // Stamps the execution time on the target status row only if that row
                        // exists.
                        if (row != null)
                        {
                            row.EXECUTE_DATE = DateTime.Now;
                        }
                    }
                    else
                    {
                        // Backward rules: New requires Processing, and Processing requires
                        // Complete.
                        if (status == ProcessStatus.New)
                        {
                            if (contract.STATUS != (decimal)ProcessStatus.Processing)
                            {
                                throw new Exception(contract.CONTRACT_ID + "," + C.R("BillingService_000010"));
                            }
                        }
                        if (status == ProcessStatus.Processing)
                        {
                            if (contract.STATUS != (decimal)ProcessStatus.Complete)
                            {
                                throw new Exception(contract.CONTRACT_ID + "," + C.R("BillingService_000011"));
                            }
                        }
                        // When moving back, the row looked up is the one at status + 10, and its
                        // EXECUTE_DATE is cleared. For example, a status value of 20 reads the row
                        // with STATUS 30.
                        row = repository.GetByQuery<billing_contract_status>(q => q.CONTRACT_ID == contract.CONTRACT_ID && q.STATUS == status + 10 && q.CONTRACT_TYPE == "10").FirstOrDefault();
                        if (row != null)
                        {
                            row.EXECUTE_DATE = null;
                        }
                    }
                    // Logged before the assignment below, so {0} holds the old status and {1} the
                    // new one.
                    _operationLogProcessor.UdfLog(new UdfOperationInfo()
                    {
                        BussnessId = contract.CONTRACT_ID,
                        OperationModule = OperationModule.CONTRACT,
                        OperationLog = string.Format("#合同##状态变更##原状态#:{0}#变更后状态#:{1}", contract.STATUS, status)
                    });
                    contract.STATUS = (decimal)status;
                    contract.UPDATED_BY = user.UserID;
                    contract.UPDATED_DATE = DateTime.Now;
                    _unity.CR(_billingContractCrud).Update(contract);
                    if (row != null)
                    {
                        // Refreshes the status row's audit fields after its EXECUTE_DATE was
                        // changed.
                        AutoFillModelData(row);
                    }
                }
                // One commit covers all contracts and status rows in the batch.
                uok.Commit(true);
            }

            if (isGlobalWh || GetSyncSysSet(""))
            {
                LogEx.LogInfo("同步更新其他仓合同状态");
                var userssid = UserContext.GetUserSessionID();//当前用户session ID
                foreach (var item in GetWhList(isGlobalWh))
                {
                    new ScopedTask(() =>
                    {
                        UpdateContractStatus(Ids, status, forward, item, user, userssid, isGlobalWh);
                    }).Start();
                }
            }
        }
        /// <summary>
        /// Runs inside a task for one warehouse. It repeats the public overload's checks and
        /// updates against that warehouse's own container and context.
        /// </summary>
        private void UpdateContractStatus(List<string> Ids, int status, bool forward, RoleManage.DTO.WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            // Must run first so that UserContext.GetLoginUser below returns the user captured on
            // the request thread.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // The child container is built from whModel, which is passed by ref, and disposed when
            // the block ends, along with the context resolved from it.
            using (var childScope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity2 = childScope.GetWorkContext<IWmsWorkContext>();
                // Here an "N" setting, read from the target warehouse's context, ends the call for
                // that warehouse entirely.
                if (isGlobalWh)
                {
                    owner_work_setting setting = CacheMethod.GetSetting("SYS-10083", null, unity2);
                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                    {
                        return;
                    }
                }
                var uok = unity2.Resolve<UnitOfWork<scmwmsContext>>();
                var repository = unity2.Resolve<CrudRepositoryBase>();
                var user = UserContext.GetLoginUser();
                var models = repository.GetByQuery<billing_contract>(ro => Ids.Contains(ro.CONTRACT_ID), true);
                // Resolved from the child context, so log entries are written through the target
                // warehouse's context rather than the service field.
                var _operationLogProcessor = unity2.Resolve<IOperationLogProcessor>();
                foreach (var contract in models)
                {
                    var row = repository.GetByQuery<billing_contract_status>(q => q.CONTRACT_ID == contract.CONTRACT_ID && q.STATUS == status && q.CONTRACT_TYPE == "10").FirstOrDefault();
                    if (forward)
                    {
                        // Same transition rules as the public overload. A throw ends only this
                        // warehouse's task, before its commit.
                        if (status == ProcessStatus.Processing)
                        {
                            if (contract.STATUS != (decimal)ProcessStatus.New)
                            {
                                throw new Exception(contract.CONTRACT_ID + "," + C.R("BillingService_000006"));
                            }
                        }
                        if (status == ProcessStatus.Complete)
                        {
                            if (contract.STATUS != (decimal)ProcessStatus.Processing)
                            {
                                throw new Exception(contract.CONTRACT_ID + "," + C.R("BillingService_000010"));
                            }
                        }
                        if (row != null)
                        {
                            row.EXECUTE_DATE = DateTime.Now;
                        }
                    }
                    else
                    {
                        if (status == ProcessStatus.New)
                        {
                            if (contract.STATUS != (decimal)ProcessStatus.Processing)
                            {
                                throw new Exception(contract.CONTRACT_ID + "," + C.R("BillingService_000010"));
                            }
                        }
                        if (status == ProcessStatus.Processing)
                        {
                            if (contract.STATUS != (decimal)ProcessStatus.Complete)
                            {
                                throw new Exception(contract.CONTRACT_ID + "," + C.R("BillingService_000011"));
                            }
                        }
                        row = repository.GetByQuery<billing_contract_status>(q => q.CONTRACT_ID == contract.CONTRACT_ID && q.STATUS == status + 10 && q.CONTRACT_TYPE == "10").FirstOrDefault();
                        if (row != null)
                        {
                            row.EXECUTE_DATE = null;
                        }
                    }
                    _operationLogProcessor.UdfLog(new UdfOperationInfo()
                    {
                        BussnessId = contract.CONTRACT_ID,
                        OperationModule = OperationModule.CONTRACT,
                        OperationLog = string.Format("#合同##状态变更##原状态#:{0}#变更后状态#:{1}", contract.STATUS, status)
                    });
                    contract.STATUS = (decimal)status;
                    contract.UPDATED_BY = user.UserID;
                    contract.UPDATED_DATE = DateTime.Now;
                    // Updates through the child repository, so the change joins the commit at the
                    // end of this block.
                    repository.Update(contract);
                    if (row != null)
                    {
                        AutoFillModelData(row);
                        // WH_ID is set after AutoFillModelData, so the status row ends up carrying
                        // the target warehouse's WH_GID.
                        row.WH_ID = whModel.WH_GID;
                    }
                }
                // Commits this warehouse's changes as one unit.
                uok.Commit(true);
            }
        }
        /// <summary>
        /// 复制费率
        /// </summary>
        /// <param name="id"></param>
        /// <param name="priceMethodId"></param>
        /// <param name="wh"></param>
        public void CopyBillingRate(string id, string newid, string priceMethodId, IWmsWorkContext unity2, DTO_WMS_WAREHOUSE_INFO wh = null, bool isGlobalWh = false)
        {
            var cache = CacheManager.GetCache();
            // With no warehouse passed, the one in the current session is used.
            if (wh == null) { wh = SCM.Contract.Common.CommonHelper.GetWarehouseFromSession(); }
            if (unity2 == null) { unity2 = _unity; }
            var uok = unity2.Resolve<UnitOfWork<scmwmsContext>>();
            var repository = unity2.Resolve<CrudRepositoryBase>();
            var user = UserContext.GetLoginUser();
            // Looked up by primary key. When no rate matches, nothing is copied, logged or synced.
            var billRateModel = repository.GetByID<billing_rate>(new object[] { id });
            if (billRateModel != null)
            {
                var skipLocal = false;
                if (isGlobalWh)
                {
                    owner_work_setting setting = CacheMethod.GetSetting("SYS-10083", null, unity2);
                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                    {
                        skipLocal = true;
                    }
                }
                // The SYS-10083 check applies only in global mode. An "N" value skips the local
                // copy but still allows the sync below.
                if (!skipLocal)
                {
                    var billRateEDTO = new BillingRateEditDTO();
                    // A round-trip through BillingRateEditDTO gives a new billing_rate entity
                    // carrying the mapped fields. Its id and price method are then replaced with
                    // the new values.
                    WmsAutoMapper.Mapper.Map<billing_rate, BillingRateEditDTO>(billRateModel, billRateEDTO);
                    var newBillingRate = WmsAutoMapper.Mapper.Map<BillingRateEditDTO, billing_rate>(billRateEDTO);
                    newBillingRate.RATE_ID = newid;
                    newBillingRate.PRICE_METHOD_ID = priceMethodId;
                    AutoFillModelData(newBillingRate);
                    repository.Insert(newBillingRate);
                    var billingRateDetails =
                         repository.GetByQuery<billing_rate_detail>(
                             m => m.RATE_ID == billRateModel.RATE_ID, true);
                    int i = 0;

                    if (billingRateDetails != null && billingRateDetails.Any())
                    {
                        foreach (var billingRateDetail in billingRateDetails)
                        {
                            var newbillingRateDetail = new billing_rate_detail();
                            newbillingRateDetail.RATE_ID = newBillingRate.RATE_ID;
                            newbillingRateDetail.LINE_ID = ++i;
                            newbillingRateDetail.BREAK = billingRateDetail.BREAK;
                            newbillingRateDetail.PRICE = billingRateDetail.PRICE;
                            newbillingRateDetail.STEP = billingRateDetail.STEP;
                            newbillingRateDetail.RL_DESC = billingRateDetail.RL_DESC;
                            newbillingRateDetail.DEFAULT_CHARGE = billingRateDetail.DEFAULT_CHARGE;
                            AutoFillModelData(newbillingRateDetail);
                            repository.Insert(newbillingRateDetail);
                        }
                    }
                    // Constraint copies take WH_ID from the new rate rather than from the source
                    // constraint, and they receive no line number.
                    var billingRateConstraints =
                        repository.GetByQuery<billing_rate_constraint>(
                            m => m.RATE_ID == billRateModel.RATE_ID, true);

                    foreach (var billingRateConstraint in billingRateConstraints)
                    {
                        var newbillingRateConstraint = new billing_rate_constraint();
                        newbillingRateConstraint.WH_ID = newBillingRate.WH_ID;
                        newbillingRateConstraint.RATE_ID = newBillingRate.RATE_ID;
                        newbillingRateConstraint.TRANSPORT_MODE_ID = billingRateConstraint.TRANSPORT_MODE_ID;
                        AutoFillModelData(newbillingRateConstraint);
                        repository.Insert(newbillingRateConstraint);
                    }
                    var billingRateFilters =
                       repository.GetByQuery<billing_rate_filter>(
                           m => m.RATE_ID == billRateModel.RATE_ID, true);
                    // Resets the counter so filter lines are also numbered from 1, independently
                    // of the detail lines.
                    i = 0;
                    foreach (var billingRateFilter in billingRateFilters)
                    {
                        var newBillingRateFilter = new billing_rate_filter();
                        newBillingRateFilter.WH_ID = newBillingRate.WH_ID;
                        newBillingRateFilter.RATE_ID = newBillingRate.RATE_ID;
                        newBillingRateFilter.LINE_ID = ++i;
                        newBillingRateFilter.FILTER_TABLE = billingRateFilter.FILTER_TABLE;
                        newBillingRateFilter.FILTER_FIELD = billingRateFilter.FILTER_FIELD;
                        newBillingRateFilter.FILTER_VALUE = billingRateFilter.FILTER_VALUE;
                        newBillingRateFilter.OPERATOR = billingRateFilter.OPERATOR;
                        newBillingRateFilter.GROUP = billingRateFilter.GROUP;
                        newBillingRateFilter.LOGIC = billingRateFilter.LOGIC;
                        AutoFillModelData(newBillingRateFilter);
                        repository.Insert(newBillingRateFilter);
                    }
                    // Two entries with the same text are written, one keyed by the source rate and
                    // one by the new rate, so the copy shows in both histories.
                    _operationLogProcessor.UdfLog(new OperationLog.UdfOperationInfo()
                    {
                        BussnessId = id,
                        OperationModule = OperationModule.RATE,
                        OperationLog = "#复制##原合同费率#:" + id + "#复制新合同费率#:" + newid
                    });
                    _operationLogProcessor.UdfLog(new OperationLog.UdfOperationInfo()
                    {
                        BussnessId = newid,
                        OperationModule = OperationModule.RATE,
                        OperationLog = "#复制##原合同费率#:" + id + "#复制新合同费率#:" + newid
                    });
                    // All inserts for the rate and its child rows are committed together.
                    uok.Commit(true);
                }
                // Sync runs only when the source rate was found locally, even if the local copy
                // itself was skipped.
                if (isGlobalWh || GetSyncSysSet(""))
                {
                    var userssid = UserContext.GetUserSessionID();//当前用户session ID
                    foreach (var item in GetWhList(isGlobalWh))
                    {
                        new ScopedTask(() =>
                        {
                            CopyBillingRate(id, newid, priceMethodId, item, user, userssid, isGlobalWh);
                        }).Start();
                    }
                }
            }
        }
    }
}
