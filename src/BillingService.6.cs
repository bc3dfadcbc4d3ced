/*
 * Copies billing rate changes into one warehouse's database and deletes billing contracts, with
 * cross-warehouse runs able to stop on the SYS-10083 setting. SaveBillingRateDetail works inside a
 * child container built for one warehouse. It matches existing billing_rate rows by rate name,
 * charge type and contract, copies dates onto them, then rewrites unit prices on matching
 * billing_rate_detail lines and commits. DeleteContract removes contracts after status and rate
 * checks, first handing clause-20 rates to DeleteContractRate, then starts one ScopedTask per
 * selected warehouse to repeat the delete there.
 */
using SCM.WMS7.DTO;
using AutoMapper;
using Dapper;
using Newtonsoft.Json;
using Panda.DynamicWebApi;
using Quantum.Framework;
using Quantum.Framework.Core.Extensions;
using Quantum.Framework.Core.Helpers;
using Quantum.Framework.Double.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Http.TransferModel;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.ConfigDTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api.IService;
using SCM.WMS7.Service.BasicData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Models;
using SCM.WMS7.Service.LanguageTemplate;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Otms7Integration;
using SCM.WMS7.Service.Otms7Integration.Models;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using static SCM.WMS7.Service.Common.ClearCacheHelpers;
using static SCM.WMS7.Service.Common.UnitWorkService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 计费服务
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 保存费率详情
        /// </summary>
        /// <param name="contractid"></param>
        /// <param name="rateList"></param>
        /// <param name="SaveDtoList"></param>
        private void SaveBillingRateDetail(string contractid, List<BillingRateEditDTO> rateList, List<BillingRateDetailListQueryDTO> SaveDtoList, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            // The given user and session are set as the logical login user before the warehouse
            // container is built, so work done through it runs under that user.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
                using (var childe = UnityTool.GetCreateChildContainer(ref whModel))
                {
                    IWmsWorkContext unity2 = childe.GetWorkContext<IWmsWorkContext>();
                    // Only a global run consults SYS-10083. A trimmed value of exactly "N" ends
                    // the method before anything is read or written. Any other value, or a missing
                    // setting, lets it continue.
                    if (isGlobalWh)
                    {
                        var setting = CacheMethod.GetSetting("SYS-10083", null, unity2);
                        if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                        {
                            // 不允许同步
                            return;
                        }
                    }

                    var unitofWork2 = unity2.Resolve<UnitOfWork<scmwmsContext>>();
                    var crud2 = unity2.Resolve<CrudRepositoryBase>();
                    var operLogPro = unity2.Resolve<IOperationLogProcessor>();

                    // Candidate rates must match a saved rate name, a charge type from rateList
                    // and this contract all at once. The per-name charge-type filter below narrows
                    // them further.
                    var ratenames = SaveDtoList.Select(s => s.RATE_NAME).Distinct().ToList();
                    var rateChargeTypeScs = rateList.Select(s => s.CHARGE_TYPE_SC).Distinct().ToList();
                    var dborateList = crud2.GetByQuery<billing_rate>(q => ratenames.Contains(q.RATE_NAME) && rateChargeTypeScs.Contains(q.CHARGE_TYPE_SC) && q.CONTRACT_ID == contractid);
                    var rateids = dborateList.Select(s => s.RATE_ID).Distinct().ToList();
                    // Maps each rate row that was kept to all saved lines with its name. The price
                    // loop later walks only these pairs, so a rate dropped here never gets its
                    // prices changed.
                    var updateratedict = new Dictionary<billing_rate, List<BillingRateDetailListQueryDTO>>();
                    if (dborateList.Count > 0)
                    {
                        foreach (var item in ratenames)
                        {
                            var targetlist = SaveDtoList.Where(w => w.RATE_NAME == item).ToList();
                            var dto = targetlist.OrderBy(o => o.LINE_ID).FirstOrDefault();
                            if (dto != null)
                            {
                                var dbrate = dborateList.Where(f => f.RATE_NAME == item).ToList();
                                // The first rateList entry with this name decides the charge type.
                                // With no such entry, every same-name row from the query is kept.
                                var dtorate = rateList.FirstOrDefault(f => f.RATE_NAME == item);
                                if (dbrate.Any() && dtorate != null)
                                {
                                    dbrate = dbrate.Where(w => w.CHARGE_TYPE_SC == dtorate.CHARGE_TYPE_SC).ToList();
                                }
                                if (dbrate.Any())
                                {
                                    foreach (var itemRate in dbrate)
                                    {
                                        bool needUpdate = false;
                                        // A null or DateTime.MinValue date counts as not supplied
                                        // and leaves the stored date alone. The expiration date
                                        // below follows the same rule.
                                        if (dto.EFFECTIVE_DATE != null && dto.EFFECTIVE_DATE != DateTime.MinValue)
                                        {
                                            if (itemRate.EFFECTIVE_DATE != dto.EFFECTIVE_DATE)
                                            {
                                                itemRate.EFFECTIVE_DATE = dto.EFFECTIVE_DATE;
                                                needUpdate = true;
                                            }
                                        }
                                        if (dto.EXPIRATION_DATE != null && dto.EXPIRATION_DATE != DateTime.MinValue)
                                        {
                                            if (itemRate.EXPIRATION_DATE != dto.EXPIRATION_DATE)
                                            {
                                                itemRate.EXPIRATION_DATE = dto.EXPIRATION_DATE;
                                                needUpdate = true;
                                            }
                                        }
                                        // A log entry and an update are queued only when at least
                                        // one date really changed. The row is still added to the
                                        // map so its prices get processed.
                                        if (needUpdate)
                                        {
                                            operLogPro.UdfLog(new UdfOperationInfo() { BussnessId = itemRate.RATE_ID, OperationLog = @"#BillingService_000004#", OperationModule = OperationModule.RATE });
                                            crud2.Update(itemRate);
                                        }
                                        updateratedict.Add(itemRate, targetlist);
                                    }
                                }

                            }
                        }
                    }
                    var ratelineids = SaveDtoList.Select(s => s.LINE_ID).Distinct().ToList();
                    // Details are loaded in one query for all candidate rate IDs and saved line
                    // IDs. Each map entry then picks out only its own rate and lines in memory.
                    var dbdetailList = crud2.GetByQuery<billing_rate_detail>(q => rateids.Contains(q.RATE_ID) && ratelineids.Contains(q.LINE_ID));
                    // Commit sits inside this block. If no detail row matches, Commit is never
                    // called, and the date updates queued above are not committed in this method.
                    if (dbdetailList.Count > 0)
                    {
                        foreach (var item in updateratedict)
                        {
                            var lineids = item.Value.Select(s => s.LINE_ID).ToList();
                            var dbdetaillist = dbdetailList.Where(f => f.RATE_ID == item.Key.RATE_ID && lineids.Contains(f.LINE_ID)).ToList();
                            if (dbdetaillist.Any())
                            {
                                foreach (var modelItem in dbdetaillist)
                                {
                                    // The saved line is found by LINE_ID. The price change is
                                    // logged with the old and the new value before the stored
                                    // price is overwritten.
                                    var dto = item.Value.FirstOrDefault(f => f.LINE_ID == modelItem.LINE_ID);
                                    operLogPro.UdfLog(new UdfOperationInfo() { BussnessId = modelItem.RATE_ID, OperationLog = $"#费率明细##修改单价##原单价#{modelItem.PRICE}#修改后单价#{dto.PRICE}" ,OperationModule = OperationModule.RATE });
                                    modelItem.PRICE = dto.PRICE;
                                    crud2.Update(modelItem);
                                }
                            }
                        }

                        // The date updates and the price updates are committed together in this
                        // single call.
                        unitofWork2.Commit(true);

                    }
                }
        }
        /// <summary>
        /// Rejects the whole batch if any contract's DATA_SOURCE_SC is "OMS". The message lists the
        /// IDs of all such contracts, joined by commas.
        /// </summary>
        private static void CheckDataIsCanDeleteBillingContract(List<billing_contract> rents)
        {
            var omsRents = rents.FindAll(d => d.DATA_SOURCE_SC == "OMS");
            if (omsRents != null && omsRents.Count > 0)
            {
                throw new BusinessException(C.R("ID" + string.Join(",", omsRents.Select(d => d.CONTRACT_ID)) + "数据来源为OMS,不允许编辑删除!"));
            }
        }
        /// <summary>
        /// 删除计费单并删除费率
        /// </summary>
        /// <param name="Ids">计费单Ids</param>
        /// <param name="isGlobalWh">是否同步所有仓 false：只同步本仓</param>
        public void DeleteContract(List<string> Ids, IWmsWorkContext unity2, DTO_WMS_WAREHOUSE_INFO wh = null, bool isGlobalWh = false, bool isCheckDataSource = true, List<string> whids = null)
        {
            // With no work context passed in, the service's own _unity is used, so a call without
            // one acts on the current warehouse.
            if (unity2 == null)
            {
                unity2 = _unity;
            }
            // Unlike SaveBillingRateDetail, an "N" here skips only the local delete. The fan-out
            // to other warehouses further down is still decided on its own.
            bool isAllowSync = true;
            if (isGlobalWh)
            {
                var setting = CacheMethod.GetSetting("SYS-10083", null, unity2);
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                {
                    // 不允许同步
                    isAllowSync = false;
                }
            }
            if (isAllowSync)
            {
                var uow = unity2.Resolve<CrudRepositoryBase>();
                var crudw = unity2.Resolve<UnitOfWork<scmwmsContext>>();
                var dborateList = uow.GetByQuery<billing_contract>(ro => Ids.Contains(ro.CONTRACT_ID));
                // Deleting is allowed only while every contract is still in New status. The first
                // contract that is not causes an exception, and nothing is deleted.
                var checkresult = dborateList.FirstOrDefault(f => f.STATUS != (int)CommonStatus.New);
                if (checkresult != null)
                {
                    throw new Exception(checkresult.CONTRACT_ID + "," + C.R(@"BillingService_000006"));
                }
                // A contract that still has any billing_rate row pointing at it blocks the whole
                // batch. The exception names the first such contract.
                var checklist = uow.GetByQuery<billing_rate>(rr => Ids.Contains(rr.CONTRACT_ID));
                if (checklist != null && checklist.Any())
                {
                    throw new Exception(checklist.First().CONTRACT_ID + "," + C.R(@"BillingService_000007"));
                }
                if (isCheckDataSource)
                {
                    //校验数据是否可编辑
                    CheckDataIsCanDeleteBillingContract(dborateList);
                }
                foreach (var contract in dborateList)
                {
                    // Rates linked through each contract's detail rows are looked up in
                    // v_contract_rate_list. Only those whose CONTRACT_CLAUSSE_SC is "20" are
                    // passed on to DeleteContractRate.
                    var rateids = uow.GetByQuery<billing_contract_detail>(c => c.CONTRACT_ID == contract.CONTRACT_ID).Select(c => c.RATE_ID);
                    var clauseslist = uow.GetByQuery<v_contract_rate_list>(c => rateids.Contains(c.RATE_ID) && c.CONTRACT_CLAUSSE_SC == "20");
                    if (clauseslist != null && clauseslist.Count > 0)
                    {
                        var clausesRateids = clauseslist.Select(c => c.RATE_ID);
                        // This happens before any contract row is deleted. It uses the same work
                        // context, warehouse and global flag as this call.
                        DeleteContractRate(clausesRateids.ToList(), unity2, wh, isGlobalWh);
                    }
                }
                foreach (var contract in dborateList)
                {
                    // Child rows are removed before the contract itself. For status rows, only
                    // those with CONTRACT_TYPE "10" are removed.
                    uow.Delete<billing_contract_detail>(c => c.CONTRACT_ID == contract.CONTRACT_ID);
                    uow.Delete<billing_contract_status>(ms => ms.CONTRACT_ID == contract.CONTRACT_ID && ms.CONTRACT_TYPE == "10");
                    uow.Delete<billing_contract_payment_mode>(ms => ms.CONTRACT_ID == contract.CONTRACT_ID);

                    uow.Delete<billing_contract>(contract.CONTRACT_ID);
                }
                // All deletes for the batch are committed together in this single call.
                crudw.Commit(true);
            }
            // The fan-out runs for a global delete, or when GetSyncSysSet returns true. It runs
            // even if SYS-10083 blocked the local delete above.
            if (isGlobalWh || GetSyncSysSet())
            {
                // The user and session are read once on this thread and passed to every task, so
                // each warehouse delete runs under the same login.
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                var whlist = GetWhList(isGlobalWh);
                if (whids != null && whids.Count > 0)
                {
                    // When whids is given, a warehouse is kept if its WH_ID or its WH_GID is in
                    // the list. A null or empty whids keeps the whole list from GetWhList.
                    whlist = whlist.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                }
                foreach (var item in whlist)
                {
                    // Each warehouse gets its own task calling the warehouse-level overload.
                    // Nothing in this method waits for these tasks or inspects their results.
                    var task = new ScopedTask(() => { DeleteContract(Ids, item, user, userssid, isGlobalWh); });
                    task.Start();
                }
            }
        }
    }

}
