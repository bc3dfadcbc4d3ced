/*
 * Deletes contract rates, rate levels and billing entities, and saves payment modes, first in the
 * current warehouse and then again in other warehouses. Each public entry point does the local
 * work, then may start one ScopedTask per warehouse from GetWhList. The deletes replicate when
 * isGlobalWh is set or GetSyncSysSet allows it; payment-mode saves and billing-entity deletes
 * replicate only when GetSyncSysSet allows it. Each task calls a private overload that restores
 * the captured user and session, opens a child container for that warehouse and repeats the work
 * with its own unit of work and commit. In a global-warehouse run, a warehouse whose SYS-10083
 * setting is "N" skips the deletes.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using AutoMapper;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using SCM.Configration.DTO.Query;
using SCM.Contract.Common;
using SCM.Contract.Cloud;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.TMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Report.Argument;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.Model;
using SCM.WMS7.Model.FixedValue;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Configuration;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Core;
using Quantum.FrameWorkCore.Core.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Message;
using Quantum.FrameWorkCore.Setting;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        #region Contract 一级合同

        #region 添加BillingService中汉字的国际化支持

        /// <summary>
        /// 删除分租信编号
        /// </summary>
        /// <param name="Ids">分租信编号</param>
        /// <returns></returns>
        private void DeleteContractRate(List<String> Ids, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            // Restores the captured user and session before anything is resolved, because the
            // warehouse work does not run with the caller's request context.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // The child container is scoped to the warehouse in whModel and disposed at the end of
            // the using block, so every service resolved from it works on that warehouse.
            using (var childContainer = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity = childContainer.GetWorkContext<IWmsWorkContext>();
                if (isGlobalWh)
                {
                    // The setting is read in this warehouse's own context; a trimmed value of "N"
                    // opts the warehouse out, while a missing or empty value lets the delete go
                    // ahead.
                    var setting = CacheMethod.GetSetting("SYS-10083", null, unity);
                    //是否同步
                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                    {
                        return;
                    }
                }
                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                //业务要求,只有状态=new的分租信可以删除
                var dataList = unity.Resolve<CrudRepositoryBase>().GetByQuery<v_contract_rate_list>(ro => Ids.Contains(ro.RATE_ID));
                foreach (v_contract_rate_list item in dataList)
                {
                    // A single rate that is not in New status throws before uow.Commit is reached,
                    // so this warehouse's delete is not committed.
                    if (item.STATUS.Value != (decimal)ProcessStatus.New)
                    {
                        throw new Exception(item.CONTRACT_ID + C.R("BaseInfoService_000303") + C.R("BillingService_000006"));
                    }
                    //当合同范式为主合同时候,删除的时候要删除BILLING_CONTRACT_DETAIL表数据
                    if (item.CONTRACT_CLAUSSE_SC == "20")
                    {
                        CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_CONTRACT_DETAIL", "RATE_ID", item.RATE_ID);
                    }
                    // Child rows keyed by RATE_ID are deleted first and the BILLING_RATE parent
                    // row last.
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_RATE_FILTER", "RATE_ID", item.RATE_ID);
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_RATE_CONSTRAINT", "RATE_ID", item.RATE_ID);
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_RATE_DETAIL", "RATE_ID", item.RATE_ID);
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_RATE", "RATE_ID", item.RATE_ID);
                }
                // One commit covers every rate in the list for this warehouse.
                uow.Commit();
            }
        }

        /// <summary>
        /// Deletes the rates Ids (all must still be New) with their filters, constraints and
        /// levels, and for main-contract rates their contract lines, in the work context unity2
        /// (the service's own when null). The caller commits, together with its own deletes.
        /// </summary>
        public void DeleteContractRate(List<string> Ids, IWmsWorkContext unity2, DTO_WMS_WAREHOUSE_INFO wh = null, bool isGlobalWh = false)
        {
            var unity = unity2 ?? _unity;
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var dataList = unity.Resolve<CrudRepositoryBase>().GetByQuery<v_contract_rate_list>(ro => Ids.Contains(ro.RATE_ID));
            // The same New-status rule applies, but no Commit is made here.
            foreach (v_contract_rate_list item in dataList)
            {
                if (item.STATUS.Value != (decimal)ProcessStatus.New)
                {
                    throw new Exception(item.CONTRACT_ID + C.R("BaseInfoService_000303") + C.R("BillingService_000006"));
                }
                if (item.CONTRACT_CLAUSSE_SC == "20")
                {
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_CONTRACT_DETAIL", "RATE_ID", item.RATE_ID);
                }
                CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_RATE_FILTER", "RATE_ID", item.RATE_ID);
                CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_RATE_CONSTRAINT", "RATE_ID", item.RATE_ID);
                CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_RATE_DETAIL", "RATE_ID", item.RATE_ID);
                CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_RATE", "RATE_ID", item.RATE_ID);
            }
        }

        /// <summary>
        /// Each entry of Ids is a pair of RATE_ID and LINE_ID, both passed through ToString. For
        /// example, {"R1", 3} deletes the BILLING_RATE_DETAIL row with RATE_ID "R1" and LINE_ID "3"
        /// and logs it as DeleteDetail. The local delete runs first, then replication.
        /// </summary>
        public void DeleteRateLevel(List<object[]> Ids, IWmsWorkContext unity2, DTO_WMS_WAREHOUSE_INFO wh = null, bool isGlobalWh = false)
        {
            var unity = unity2 ?? _unity;
            // A flag is used instead of an early return, so the replication step below still runs
            // after the local delete is skipped.
            bool isSyncOff = false;
            if (isGlobalWh)
            {
                var setting = CacheMethod.GetSetting("SYS-10083", null, unity);
                //是否同步
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                {
                    isSyncOff = true;
                }
            }
            if (!isSyncOff)
            {
                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                foreach (object[] item in Ids)
                {
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_RATE_DETAIL", new List<string> { "RATE_ID", "LINE_ID" }, new List<string> { item[0].ToString(), item[1].ToString() });
                    _operationLogProcessor.Log(new OperationInfo() { BussnessId = item[0].ToString(), BussnessLineIds = item[1].ToString(), OperationModule = OperationModule.RATE, Operation = OperationLog.Operation.DeleteDetail });
                }
                uow.Commit();
            }
            // Replication runs for every global-warehouse call, even when SYS-10083 skipped the
            // local delete, and otherwise only when GetSyncSysSet allows it. Each target warehouse
            // re-checks SYS-10083 on its own.
            if (isGlobalWh || GetSyncSysSet(""))
            {
                // The user and session id are read here, on the calling thread, and handed to each
                // task.
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                string userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList(isGlobalWh))
                {
                    // The task is started and not awaited, so this method can return before the
                    // other warehouses finish.
                    new ScopedTask(() => // 这里通过闭包引入了item
                    {
                        DeleteRateLevel(Ids, item, user, userssid, isGlobalWh);
                    }).Start();
                }
            }
        }

        /// <summary>
        /// Runs once per target warehouse and commits its own deletes of detail lines.
        /// </summary>
        void DeleteRateLevel(List<object[]> Ids, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (var childContainer = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity = childContainer.GetWorkContext<IWmsWorkContext>();
                if (isGlobalWh)
                {
                    var setting = CacheMethod.GetSetting("SYS-10083", null, unity);
                    //是否同步
                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                    {
                        return;
                    }
                }
                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // The log processor comes from the warehouse's child container rather than
                // _operationLogProcessor, so entries are written in that warehouse's context.
                var operationLogService = unity.Resolve<IOperationLogProcessor>();
                foreach (object[] item in Ids)
                {
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_RATE_DETAIL", new List<string> { "RATE_ID", "LINE_ID" }, new List<string> { item[0].ToString(), item[1].ToString() });
                    operationLogService.Log(new OperationInfo() { BussnessId = item[0].ToString(), BussnessLineIds = item[1].ToString(), OperationModule = OperationModule.RATE, Operation = OperationLog.Operation.DeleteDetail });
                }
                uow.Commit();
            }
        }

        #endregion
        #endregion

        #region 支付方式相关

        /// <summary>
        /// 保存支付信息
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SavePaymentModeInfo(List<object> objectList)
        {
            // The repository and unit of work both come from the same container, so Commit saves
            // what the repository inserted or changed.
            var unity = UnityTool.GetUnityContainer();
            CrudRepository<payment_mode> repository = unity.Resolve<CrudRepository<payment_mode>>();
            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            #region 对象定义
            List<object> exsitList = new List<object>();
            #endregion

            #region 赋值部分
            PaymentModeEditDTO newData;
            for (int i = 0; i < objectList.Count; i++)
            {
                newData = (objectList[i] as PaymentModeEditDTO).ToConvertValue<PaymentModeEditDTO>();
                // Each row is saved and committed on its own, so one failing row is recorded and
                // the loop moves on to the next.
                try
                {
                    // Upsert keyed on PAYMENT_MODE_ID. A missing row is mapped to a new entity and
                    // inserted; an existing row has the DTO mapped onto the loaded entity.
                    payment_mode m = repository.GetByID(newData.PAYMENT_MODE_ID);
                    if (m == null)
                    {
                        payment_mode m2 = WmsAutoMapper.Mapper.Map<PaymentModeEditDTO, payment_mode>(newData);
                        AutoFillModelData(m2);
                        CommonMethod.ConvertNULL(m2);
                        repository.Insert(m2);
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(newData, m);
                        AutoFillModelData(m);
                        CommonMethod.ConvertNULL(m);
                    }
                    uow.Commit();
                }
                catch (Exception ex)
                {
                    // Only failures are collected, each as a two-item list of the DTO and the
                    // error message, so an empty result means every row was saved.
                    exsitList.Add(new List<object> { newData, ex.Message });
                }
            }
            #endregion

            #region 业务数据同步
            if (GetSyncSysSet(""))
            {
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                string userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList(false))
                {
                    // The list returned by each warehouse's save is not used here; the caller
                    // receives only local failures.
                    ScopedTask.Run<List<object>>(taskUnity =>
                    {
                        var result = SavePaymentModeInfo(objectList, item, user, userssid);// 这里通过闭包引入了item
                        return result;
                    });
                }
            }
            #endregion
            return exsitList;
        }

        List<object> SavePaymentModeInfo(List<object> objectList, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            #region 对象定义
            List<object> exsitList = new List<object>();
            #endregion
            // The same user and session restore as in the other overloads, before the warehouse
            // container is built.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (var childContainer = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity = childContainer.GetWorkContext<IWmsWorkContext>();
                {
                    var repository = unity.Resolve<CrudRepository<payment_mode>>();
                    var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                    #region 赋值部分
                    PaymentModeEditDTO newData;
                    for (int i = 0; i < objectList.Count; i++)
                    {
                        newData = (objectList[i] as PaymentModeEditDTO).ToConvertValue<PaymentModeEditDTO>();
                        try
                        {
                            payment_mode exsitPM = repository.GetByID(newData.PAYMENT_MODE_ID);
                            if (exsitPM == null)
                            {
                                payment_mode m2 = WmsAutoMapper.Mapper.Map<PaymentModeEditDTO, payment_mode>(newData);
                                AutoFillModelData(m2);
                                CommonMethod.ConvertNULL(m2);
                                // WH_ID is set to the target warehouse's WH_GID after mapping, so
                                // a copied row belongs to that warehouse. The same assignment is
                                // made on update at the line that sets exsitPM.WH_ID.
                                m2.WH_ID = whModel.WH_GID;
                                repository.Insert(m2);
                            }
                            else
                            {
                                WmsAutoMapper.Mapper.Map(newData, exsitPM);
                                AutoFillModelData(exsitPM);
                                CommonMethod.ConvertNULL(exsitPM);
                                exsitPM.WH_ID = whModel.WH_GID;
                            }
                            uow.Commit();
                        }
                        catch (Exception ex)
                        {
                            exsitList.Add(new List<object> { newData, ex.Message });
                        }
                    }
                    #endregion
                }
            }
            return exsitList;
        }
        #endregion


        #region 合同实体相关

        /// <summary>
        /// 简单删除记录
        /// </summary>
        /// <param name="ids"></param>
        public List<SyncResult> DeleteBillingEntity(List<string> ids, bool isCheckDataSource = true, List<string> whids = null)
        {
            var cache = CacheManager.GetCache();
            UnityTool.GetUnityContainer();
            var billingEntityService = _unity.Resolve<IBillingEntityService>();

            var syncList = new List<SyncResult>();

            // SetContract receives the full id list once, before any single delete runs.
            billingEntityService.SetContract(ids);

            foreach (var id in ids)
            {
                // Each id gets its own SyncResult, in input order. For example, ids ["A","B"]
                // where B throws yields [{A,"Y"},{B,"N",message}].
                try
                {
                    billingEntityService.Delete(id, isCheckDataSource);
                    syncList.Add(new SyncResult { DATA_ID = id, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    syncList.Add(new SyncResult { DATA_ID = id, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            DTO_WMS_WAREHOUSE_INFO whInfo = CommonHelper.GetWarehouseFromSession();

            // Removes the cached billing_service entry for this tenant and warehouse, with the key
            // TTID + "_WMS_" + WH_GID + "billing_service". This happens even when some deletes
            // failed.
            cache.Remove(string.Concat(user.TTID, "_WMS_", whInfo.WH_GID, typeof(billing_service).Name));
            if (GetSyncSysSet(""))
            {
                #region 业务数据同步
                DTO_LOGIN_USER_INFO user1 = user;
                var userssid1 = UserContext.GetUserSessionID();

                var wh = GetWhList(false);
                // A non-empty whids limits replication to warehouses whose WH_ID or WH_GID is
                // listed; null or empty keeps every warehouse from GetWhList.
                if (whids != null && whids.Count > 0)
                    //数据同步(仓库限定)
                    wh = wh.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));

                foreach (var item in wh)
                {
                    new ScopedTask(() => // 这里通过闭包引入了item
                    {
                        DeleteBillingEntity(ids, item, user1, userssid1);
                    }).Start();
                }
                #endregion
            }
            return syncList;
        }

        /// <summary>
        /// Deletes BILLING_ENTITY rows by id directly, without IBillingEntityService, so
        /// isCheckDataSource and SetContract do not apply in target warehouses.
        /// </summary>
        void DeleteBillingEntity(List<string> Ids, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var cache = CacheManager.GetCache();
            using (var childContainer = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity = childContainer.GetWorkContext<IWmsWorkContext>();
                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                foreach (string itId in Ids)
                {
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_ENTITY", "BILLING_ENTITY_ID", itId);
                }
                uow.Commit();

                // The key's leading part is the text of WH_GID before the first dot, not TTID. For
                // example, WH_GID "T1.W9" gives "T1_WMS_T1.W9billing_service".
                cache.Remove(string.Concat(whModel.WH_GID.Split('.').FirstOrDefault(), "_WMS_", whModel.WH_GID, typeof(billing_service).Name));
            }
        }

        #endregion
        #region 分租信
                        #region 修改Update时状态为New
                        #endregion
                #region 业务数据同步
                #endregion
        #endregion
    }
}
