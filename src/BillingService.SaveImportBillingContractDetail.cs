/*
 * Imports uploaded billing contract detail rows and returns a list of failed rows, each paired
 * with its error message. It first resolves the warehouse scope: when no warehouse config is
 * passed, it uses the global warehouse or the session's warehouse. When a config is passed, it
 * uses that config instead. Rows are grouped by contract, then by rate, and each valid rate is
 * checked and inserted with the next LINE_ID, one commit per row. When syncing applies, the method
 * then starts one background task per target warehouse, each calling itself with that warehouse's
 * config.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Common.DAO;
using SCM.WMS7.Service.OperationLog;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Service.Tools;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 計費處理服務，費率服務
    /// </summary>
    public partial class BillingService : BaseService, Common.ApplicationService.IAppService
    {

        #region SaveImportBillingContractDetail 費率單明細上傳，上傳多函數形式展開
        /// <summary>
        /// 費率單明細上傳
        /// </summary>


        public List<Object> SaveImportBillingContractDetail(List<BillingContractDetailEditDTO> formatList, WHConfigQueryDTO whModel = null, bool isGlobalWh = false, List<string> whids = null)
        {
            // Only contracts whose STATUS equals this value accept new detail rows; any other
            // status rejects every row of that contract.
            int billingContractStatusEdit = 10;
            // Step added to the highest existing LINE_ID to number a new detail row.
            decimal num = 1;
            var login_user = UserContext.GetLoginUser();
            CacheManager.GetCache();
            // The session warehouse GID decides below whether the caller is working in the global
            // warehouse.
            var currentwhid = SessionEx.NewInstanceEachCall.GetSession<string>(Utility.SESSION_ID_WHGID);


            //跨倉
            bool issyndata = false;
            IWorkContextScope currentScope = null;
            // A null whModel marks the top-level call; the per-warehouse calls made further down
            // always pass a config, so they never reach the sync decision again.
            if (whModel == null)
            {
                DTO_WMS_WAREHOUSE_INFO currentWHInfo = null;
                isGlobalWh = isGlobalWh = CommonMethod.IsGlobalWh(currentwhid);

                if (isGlobalWh)
                {
                    currentWHInfo = CommonMethod.MapData(CommonMethod.GetGlobalWhInfo(), new DTO_WMS_WAREHOUSE_INFO());
                    currentWHInfo.IS_DEFAULT = "Y";
                    currentWHInfo.USERINFOID = login_user.UserInfoId.ToString();
                    currentWHInfo.USER_ID = login_user.UserID;
                    currentWHInfo.TTID = login_user.TTID;
                }
                else
                {
                    currentWHInfo = CommonHelper.GetWarehouseFromSession();
                }

                // With no warehouse info, an empty GID is passed to build the child container.
                currentScope = UnityTool.GetCreateChildContainer(currentWHInfo != null ? currentWHInfo.WH_GID : String.Empty);
                // Syncing to other warehouses happens for the global warehouse, or when the system
                // sync setting returned by GetSyncSysSet is on.
                issyndata = isGlobalWh || GetSyncSysSet();
            }
            else
            {
                currentScope = UnityTool.GetCreateChildContainer(ref whModel);
            }
            

            List<Object> resultList = new List<object>();
            using (var scope = currentScope)
            {
                var wmsWorkContext = scope.GetWorkContext<IWmsWorkContext>();

                var setting = isGlobalWh ? CacheMethod.GetSetting("SYS-10083", null, wmsWorkContext) : null;
                // In the global warehouse, a setting value of "N" (after trimming) skips the local
                // import; the cross-warehouse sync below still runs.
                if (isGlobalWh && (setting != null && !String.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N"))
                { }
                else
                {
                    var cr = wmsWorkContext.Resolve<CrudRepositoryBase>();
                    var uow = wmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                    var operationLogProcessor = wmsWorkContext.Resolve<IOperationLogProcessor>();


                    // Rows sharing a CONTRACT_ID become one group, so each contract is validated
                    // and logged once.
                    var billingContractDetaillist = formatList.GroupBy(c => c.CONTRACT_ID).ToDictionary(n => n.Key, n => n.ToList());
                    var contractids = billingContractDetaillist.Keys.ToList();
                    // Loaded once for the whole batch: only rate IDs found in this list, with
                    // clause "10", may be imported.
                    var contractclaussesclist = cr.GetByQuery<v_contract_rate_list>(n => n.CONTRACT_CLAUSSE_SC.Equals("10"));
                    var contractlist = cr.GetByQuery<billing_contract>(n => contractids.Contains(n.CONTRACT_ID));

                    foreach (var contractid in contractids)
                    {
                        // Checks run in order, and the first failure wins: contract missing, then
                        // status not editable, then contract clause "10".
                        var contractinfo = contractlist.FirstOrDefault(n => n.CONTRACT_ID == contractid);
                        string resultmsg = string.Empty;
                        if (contractinfo == null)
                        {
                            resultmsg = string.Format("{0},{1}", R("TradePartner_000002"), R("BillingService_000020"));
                        }
                        else if (contractinfo.STATUS != billingContractStatusEdit)
                        {
                            resultmsg = string.Format("{0},{1}", R("BillingService_000006"), R("BillingService_000020"));
                        }
                        else if (contractinfo.CONTRACT_CLAUSSE_SC == "10")
                        {
                            resultmsg = string.Format("{0},{1}", R("BillingService_000021"), R("BillingService_000020"));
                        }
                        var details = billingContractDetaillist[contractid];
                        // A contract-level error is copied to every row of that contract, and none
                        // of its rows is inserted.
                        if (!string.IsNullOrEmpty(resultmsg))
                        {
                            foreach (var detail in details)
                            {
                                resultList.Add(new List<object> { detail, string.Format("{0},{1}!", detail.CONTRACT_ID, resultmsg) });
                            }

                            continue;
                        }


                        //判斷費率細項是否有重復如果存在重復的費率代碼費率設置返回
                        foreach (var group in details.GroupBy(n => n.RATE_ID))
                        {
                            // A RATE_ID repeated within one contract reports every copy, and none
                            // of them is inserted.
                            if (group.Count() > 1)
                            {
                                foreach (var detail in group)
                                {
                                    resultList.Add(new List<object> { detail, String.Format("{0}:[{1}]", R("BillingService_000022"), detail.RATE_ID) });
                                }

                                continue;
                            }

                            var detail1 = group.First();

                            // Read again for each rate group, so LINE_IDs committed for earlier
                            // groups of this contract are counted.
                            var billingContractDetailInfo = cr.GetByQuery<billing_contract_detail>(c => c.CONTRACT_ID.Equals(contractid));

                            //費率表ID不存在
                            if (!contractclaussesclist.Any(n => n.RATE_ID == detail1.RATE_ID))
                            {
                                resultList.Add(new List<object> { detail1, String.Format("{0},{1}，{2}!", detail1.RATE_ID, R("BillingService_000023"), R("BillingService_000020")) });
                            }
                            else if (billingContractDetailInfo.Where(c => c.RATE_ID.Equals(detail1.RATE_ID)).Count() > 0)
                            {
                                resultList.Add(new List<object> { detail1, String.Format("{0},{1}，{2}!", detail1.RATE_ID, R("BillingService_000024"), R("BillingService_000020")) });
                            }
                            else
                            {
                                try
                                {
                                    // Example: if the existing rows' highest LINE_ID is 3, the new
                                    // row gets 4; a contract with no rows starts at 1.
                                    decimal? LineID = billingContractDetailInfo != null && billingContractDetailInfo.Count > 0
                                        ? billingContractDetailInfo.Max(c => c.LINE_ID) + num
                                        : 1;
                                    billing_contract_detail billingContract = new billing_contract_detail();
                                    var cd = WmsAutoMapper.Mapper.Map(detail1, billingContract);
                                    cd.LINE_ID = LineID;
                                    cr.Insert<billing_contract_detail>(cd);


                                    // Committed for each row on its own, so rows saved before a
                                    // later failure stay saved, and the next group's query sees
                                    // this row.
                                    uow.Commit(true);
                                }
                                catch (Exception e)
                                {
                                    // An insert or commit exception is reported against this row
                                    // only, and the loop goes on with the next rate.
                                    resultList.Add(new List<object> { detail1, e.Message });
                                }
                            }
                        }
                        // One NewDetail log entry is written for each contract that passed the
                        // contract-level checks, whatever the outcome of its rows.
                        operationLogProcessor.Log(new OperationInfo
                        {
                            BussnessId = contractinfo.CONTRACT_ID,
                            OperationModule = OperationModule.CONTRACT,
                            Operation = OperationLog.Operation.NewDetail
                        });
                    }
                }


                //跨倉
                if (issyndata)
                {
                    UserContext.GetLoginUser();
                    var userssid = UserContext.GetUserSessionID();
                    // GetWhList receives the same isGlobalWh flag; a non-empty whids list then
                    // keeps only warehouses whose WH_ID or WH_GID it contains.
                    var whConfigs = GetWhList(isGlobalWh);
                    if (whids != null && whids.Count > 0)
                    {
                        whConfigs = whConfigs.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                    }
                    foreach (var item in whConfigs)
                    {
                        // The login user and session ID are set inside the task, so the recursive
                        // call runs under the caller's identity.
                        var task = new ScopedTask(() => {
                            CommonMethod.SetLogicalLoginUser(login_user, userssid);
                            // Passing the warehouse config takes the whModel branch, so no further
                            // fan-out happens; whids is not passed on.
                            SaveImportBillingContractDetail(formatList, item, isGlobalWh);
                        });
                        // Tasks are started without being awaited, so their errors never reach
                        // resultList.
                        task.Start();
                    }
                }
            }

            // The list holds only rejected or failed rows from this warehouse's import; an empty
            // list means every row was inserted or the local import was skipped.
            return resultList;
        }
        #endregion
    }
}
