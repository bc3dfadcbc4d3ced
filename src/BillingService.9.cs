/*
 * Moves rental billing records through their status stages and imports billing contracts together
 * with their payment-mode links. The status method loads the selected rent rows inside a
 * warehouse-scoped container. It checks that each rent sits one stage before (forward) or after
 * (backward) the target, stamps or clears the matching status-flow row, and commits once. The
 * import method resolves a warehouse scope from the session or from a passed warehouse, validates
 * each row, replaces or inserts payment-mode links, updates or inserts the contract with its
 * status-flow rows, and collects failures as item/message pairs. When syncing applies, it re-runs
 * itself in background tasks for each target warehouse, passing that warehouse in so the nested
 * calls never sync again.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Configuration;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.DataBase;
using Quantum.FrameWorkCore.UtilityExtension;
using Quantum.FrameWorkCore.UtilityService.SearchModel;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.Common;
using SCM.WMS7.Model.WmsModel.PK;
using ClosedXML.Excel;
using SCM.Resource;
using SCM.WMS7.Service.HttpClientExtend;
using SCM.WMS7.Model.WmsModel;
using SCM.WMS7.Service.DocumentFormula;
using System.Xml.XPath;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CacheService;
using SCM.BaseInfo.Service.RegionInfo;
using SCM.WMS7.DTO.Common;
using DocumentFormat.OpenXml.Spreadsheet;
using Quantum.FrameWorkCore.Domain;
using Quantum.FrameWorkCore.WebUI.WMS;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.DataProcessor.Base;
using SCM.WMS7.Service.Common.ApplicationService.FileRelease;
using SCM.BASE.Service.Interface;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebWork.IService;
using SCM.Contract.Cloud.Service;
using SCM.WMS7.Model;
using SCM.WMS7.DTO.Generate;
using SCM.WMS7.Enums;
using SCM.WMS7.Model.WmsModel.DTOObject;
using Quantum.FrameWorkCore.Transaction;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {


        /// <summary>
        /// Sets every rent in Ids to status, checking a one-step transition per rent. forward
        /// advances (New to Processing, Processing to Complete); otherwise it steps back
        /// (Processing to New, Complete to Processing). The given user and session id are applied
        /// before anything reads UserContext, and whModel selects the warehouse container.
        /// </summary>
        private void UpdateRentContractStatus(List<string> Ids, int status, bool forward, SCM.RoleManage.DTO.WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (var scope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                // The unit of work and repository are both resolved from the same warehouse-scoped
                // container.
                UnitOfWork<scmwmsContext> unitofwork = scope.Resolve<UnitOfWork<scmwmsContext>>();
                CrudRepositoryBase repo = scope.Resolve<CrudRepositoryBase>();
                var user = UserContext.GetLoginUser();
                // Ids with no matching rent are not reported; they simply produce no iteration.
                var rentlist = repo.GetByQuery<billing_rent>(ro => Ids.Contains(ro.RENT_ID));
                foreach (billing_rent rent in rentlist)
                {
                    // The target stage's row with CONTRACT_TYPE "20" is looked up in both
                    // directions. Indexing [0] throws when no such row exists, which ends the
                    // whole batch before the commit.
                    var status_model = repo.GetByQuery<billing_contract_status>(q => q.CONTRACT_ID == rent.RENT_ID && q.STATUS == status && q.CONTRACT_TYPE == "20").ToList()[0];
                    // Going forward, only the Processing and Complete targets are guarded; any
                    // other status value is written without a precondition.
                    if (forward)
                    {
                        if (status == ProcessStatus.Processing)
                        {
                            if (rent.STATUS != ProcessStatus.New)
                            {
                                throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000006"));
                            }
                        }
                        if (status == ProcessStatus.Complete)
                        {
                            if (rent.STATUS != ProcessStatus.Processing)
                            {
                                throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000010"));
                            }
                        }
                        // Advancing stamps the execution time on the row for the stage being
                        // entered.
                        status_model.EXECUTE_DATE = DateTime.Now;
                    }
                    else
                    {
                        // Going back, target New requires the rent at Processing and target
                        // Processing requires it at Complete; other targets pass unchecked.
                        if (status == ProcessStatus.New)
                        {
                            if (rent.STATUS != ProcessStatus.Processing)
                            {
                                throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000010"));
                            }
                        }
                        if (status == ProcessStatus.Processing)
                        {
                            if (rent.STATUS != ProcessStatus.Complete)
                            {
                                throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000011"));
                            }
                        }
                        // The row for status + 10 is treated as the stage being left, and its
                        // execution date is cleared. For example, stepping back to 20 clears the
                        // date on the row with STATUS 30.
                        status_model = repo.GetByQuery<billing_contract_status>(q => q.CONTRACT_ID == rent.RENT_ID && q.STATUS == status + 10 && q.CONTRACT_TYPE == "20").ToList()[0];
                        status_model.EXECUTE_DATE = null;
                    }
                    // The rent takes the new status and audit fields; the status row is
                    // audit-filled and tagged with the warehouse GID.
                    rent.STATUS = status;
                    rent.UPDATED_BY = user.UserID;
                    rent.UPDATED_DATE = DateTime.Now;
                    repo.Update(rent);
                    AutoFillModelData(status_model);
                    status_model.WH_ID = whModel.WH_GID;

                }
                // One commit for the whole batch: an exception on any rent leaves the block before
                // this line, so the commit is skipped.
                unitofwork.Commit(true);
            }
        }
        /// <summary>
        /// Imports billing contracts and returns only failures, each a two-element
        /// List&lt;object&gt; of the item and its message. With whModel null the warehouse comes
        /// from the session. A non-null whModel is how the sync fan-out below calls back in, and on
        /// that path needSync stays false.
        /// </summary>
        public List<object> SaveImportBillingContract(string operation, List<BillingContractEditDTO> objectList, SCM.RoleManage.DTO.WHConfigQueryDTO whModel = null, bool isGlobalWh = false, List<string> whids = null)
        {
            var loginUser = UserContext.GetLoginUser();
            CacheManager.GetCache();
            // The session warehouse id is only used to decide global mode on the top-level path.
            string whId = SessionEx.NewInstanceEachCall.GetSession<string>(Utility.SESSION_ID_WHGID);

            bool needSync = false;
            IWorkContextScope scope = null;

            string whgid = string.Empty;
            if (whModel == null)
            {
                // On the top-level path the isGlobalWh argument is overwritten by this session
                // check.
                isGlobalWh = CommonMethod.IsGlobalWh(whId);

                DTO_WMS_WAREHOUSE_INFO curwh = null;

                if (isGlobalWh)
                {
                    // The global warehouse record is marked default and stamped with the current
                    // user's ids before a container is created for its GID.
                    curwh = CommonMethod.MapData(CommonMethod.GetGlobalWhInfo(), new DTO_WMS_WAREHOUSE_INFO(), null, "", false, false, true, false);
                    curwh.IS_DEFAULT = "Y";
                    curwh.USERINFOID = loginUser.UserInfoId.ToString();
                    curwh.USER_ID = loginUser.UserID;
                    curwh.TTID = loginUser.TTID;
                }
                else
                {
                    curwh = CommonHelper.GetWarehouseFromSession();
                }
                whgid = curwh != null ? curwh.WH_GID : string.Empty;
                scope = UnityTool.GetCreateChildContainer(whgid);

                // A global warehouse always syncs; any other warehouse syncs only when
                // GetSyncSysSet returns true.
                needSync = isGlobalWh || GetSyncSysSet("");
            }
            else
            {
                // Nested call: scope and GID come from the passed warehouse, and needSync keeps
                // its false value, which limits the fan-out to one level.
                scope = UnityTool.GetCreateChildContainer(ref whModel);
                whgid = whModel != null ? whModel.WH_GID : string.Empty;
            }

            List<object> resultList = new List<object>();
            using (scope)
            {
                IWmsWorkContext wmsWorkContext = scope.GetWorkContext<IWmsWorkContext>();
                bool skipSave = false;
                if (isGlobalWh)
                {
                    // In a global warehouse, setting SYS-10083 equal to "N" after trimming skips
                    // the local save but not the sync block below, so other warehouses still
                    // receive the import.
                    owner_work_setting globalCheck = CacheMethod.GetSetting("SYS-10083", null, wmsWorkContext);
                    if (globalCheck != null && !string.IsNullOrEmpty(globalCheck.VALUE) && globalCheck.VALUE.Trim() == "N")
                    {
                        skipSave = true;
                    }
                }

                if (!skipSave)
                {
                    CrudRepository<billing_contract> billingContractModel = wmsWorkContext.Resolve<CrudRepository<billing_contract>>();
                    CrudRepository<billing_contract_status> billingStatusModel = wmsWorkContext.Resolve<CrudRepository<billing_contract_status>>();
                    CrudRepository<payment_mode> paymentModeModel = wmsWorkContext.Resolve<CrudRepository<payment_mode>>();
                    CrudRepository<billing_contract_payment_mode> billingpaymentModel = wmsWorkContext.Resolve<CrudRepository<billing_contract_payment_mode>>();
                    UnitOfWork<scmwmsContext> unitOfWork = wmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                    IOperationLogProcessor operationLogProcessor = wmsWorkContext.Resolve<IOperationLogProcessor>();

                    // Rows are handled one at a time: a validation failure adds a result entry and
                    // moves on, and exceptions inside the try are caught per row.
                    for (int i = 0; i < objectList.Count; i++)
                    {
                        BillingContractEditDTO item = objectList[i].ToConvertValue<BillingContractEditDTO>(false);
                        string chargeObjectName = string.Empty;

                        // ExistChargeObject also returns the charge object's name through the ref
                        // argument, which later overwrites CHARGE_OBJECT_NAME.
                        if (!string.IsNullOrEmpty(item.CHARGE_OBJECT_ID) && !ExistChargeObject(item.CONTRACT_TYPE_SC, item.CHARGE_OBJECT_ID, ref chargeObjectName, wmsWorkContext))
                        {
                            resultList.Add(new List<object> { item, string.Format("{0},{1},{2}!", item.CONTRACT_TYPE_SC, item.CHARGE_OBJECT_ID, C.R("BillingService_000015")) });
                            continue;
                        }

                        // Clause "10" drops any charge object and clause "20" requires one. Any
                        // other clause value is replaced by "10" or "20" depending on whether a
                        // charge object id was given.
                        if (item.CONTRACT_CLAUSSE_SC == "10")
                        {
                            item.CHARGE_OBJECT_ID = "";
                            item.CHARGE_OBJECT_NAME = "";
                            chargeObjectName = string.Empty;
                        }
                        else if (item.CONTRACT_CLAUSSE_SC == "20")
                        {
                            if (string.IsNullOrEmpty(item.CHARGE_OBJECT_ID))
                            {
                                resultList.Add(new List<object> { item, string.Format("{0},{1}!", item.CONTRACT_ID, C.R("BillingService_000016")) });
                                continue;
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(item.CHARGE_OBJECT_ID)) { item.CONTRACT_CLAUSSE_SC = "10"; }
                            else { item.CONTRACT_CLAUSSE_SC = "20"; }
                        }

                        if (!string.IsNullOrEmpty(chargeObjectName))
                        {
                            item.CHARGE_OBJECT_NAME = chargeObjectName;
                        }

                        try
                        {
                            // model is null for an unknown contract id, which selects the insert
                            // branch below.
                            var model = billingContractModel.GetByID(item.CONTRACT_ID);

                            // Duplicates are found by comparing the distinct id count with the
                            // entry count: for ids A, A, B the distinct count 2 is below 3, so the
                            // row is rejected. Blank ids collapse the same way, so two empty
                            // entries are rejected too.
                            var modeIds = (from a in item.BillingContractPayment select a.PAYMENT_MODE_ID).Distinct().ToList();
                            if (modeIds.Count < item.BillingContractPayment.Count)
                            {
                                resultList.Add(new List<object> { item, string.Format("{0},{1}!", "", C.R("结算方式代码不能重复")) });
                                continue;
                            }
                            if (modeIds.Any())
                            {
                                // At most one payment mode per billing business type: the
                                // referenced modes are grouped by BILLING_BUSINESS_TYPE_SC, and
                                // any group with two or more members rejects the row.
                                if (paymentModeModel.GetByQuery(s => modeIds.Contains(s.PAYMENT_MODE_ID)).GroupBy(a => a.BILLING_BUSINESS_TYPE_SC).Any(a => a.Count() > 1))
                                {
                                    resultList.Add(new List<object> { item, string.Format("{0},{1}!", "", C.R("结算方式代码的计费业务不能重复")) });
                                    continue;
                                }
                            }
                            foreach (var BillingContract in item.BillingContractPayment)
                            {
                                // An unknown payment mode id is reported but the row is not
                                // skipped. The link steps below ignore modes that do not resolve,
                                // so the contract itself can still be saved alongside that
                                // message.
                                if (!string.IsNullOrEmpty(BillingContract.PAYMENT_MODE_ID))
                                {
                                    var _unit = paymentModeModel.Get(s => s.PAYMENT_MODE_ID == BillingContract.PAYMENT_MODE_ID);
                                    if (_unit == null)
                                    {
                                        resultList.Add(new List<object> { item, string.Format("{0},{1}!", BillingContract.PAYMENT_MODE_ID, C.R("结算方式代码不存在")) });
                                    }
                                }
                            }
                            if (model != null)
                            {
                                // A non-empty operation limits updates to contracts still in New
                                // status.
                                if (!string.IsNullOrEmpty(operation))
                                {
                                    if (model.STATUS != ProcessStatus.New)
                                    {
                                        resultList.Add(new List<object> { item, string.Format("{0},{1}，{2}!", item.CONTRACT_ID, C.R("BillingService_000006"), C.R("BillingService_000017")) });
                                        continue;
                                    }
                                }
                                //结算方式
                                foreach (var BillingContract in item.BillingContractPayment)
                                {
                                    if (!string.IsNullOrEmpty(BillingContract.PAYMENT_MODE_ID))
                                    {
                                        // Existing links are read by the payment entry's own
                                        // CONTRACT_ID, not by item.CONTRACT_ID.
                                        var _billingContractPaymentMode = billingpaymentModel.GetByQuery(x => x.CONTRACT_ID == BillingContract.CONTRACT_ID);
                                        var curPaymentMode = paymentModeModel.Get(s => s.PAYMENT_MODE_ID == BillingContract.PAYMENT_MODE_ID);
                                        foreach (var billingContractPaymentModel in _billingContractPaymentMode)
                                        {
                                            var dbpaymentMode = paymentModeModel.Get(s => s.PAYMENT_MODE_ID == billingContractPaymentModel.PAYMENT_MODE_ID);
                                            // Any existing link whose mode shares the incoming
                                            // mode's business type is deleted, so each type ends
                                            // with the imported mode. With mode X linked and
                                            // incoming mode Y of the same type, X's link is
                                            // removed and Y's inserted; re-importing X deletes and
                                            // re-inserts its own link.
                                            if (dbpaymentMode != null && curPaymentMode != null && dbpaymentMode.BILLING_BUSINESS_TYPE_SC == curPaymentMode.BILLING_BUSINESS_TYPE_SC)
                                            {
                                                billingpaymentModel.Delete(billingContractPaymentModel.GUID);
                                                // Link deletes and inserts are committed one by one,
                                                // before the contract itself, so they stay saved
                                                // even if a later step fails into the catch.
                                                unitOfWork.Commit(true);
                                            }
                                        }
                                        if (curPaymentMode != null)
                                        {
                                            var BillingContractModel = new billing_contract_payment_mode();
                                            BillingContractModel.GUID = CommonMethod.GenerateGUID();
                                            BillingContractModel.CONTRACT_ID = BillingContract.CONTRACT_ID;
                                            BillingContractModel.PAYMENT_MODE_ID = BillingContract.PAYMENT_MODE_ID;
                                            AutoFillModelData(BillingContractModel);
                                            billingpaymentModel.Insert(BillingContractModel);
                                            unitOfWork.Commit(true);
                                        }
                                    }
                                }
                                // The loaded contract takes the DTO's values and is reset to New
                                // ahead of the shared commit after the branches.
                                WmsAutoMapper.Mapper.Map(item, model);
                                model.STATUS = ProcessStatus.New;
                                AutoFillModelData(model);
                                operationLogProcessor.Log(new OperationInfo { BussnessId = model.CONTRACT_ID, OperationModule = OperationModule.CONTRACT, Operation = Operation.Edit });
                            }
                            else
                            {
                                // New contract: its resolvable payment links are inserted and
                                // committed before the contract row is inserted.
                                foreach (var BillingContract in item.BillingContractPayment)
                                {
                                    var curPaymentMode = paymentModeModel.Get(s => s.PAYMENT_MODE_ID == BillingContract.PAYMENT_MODE_ID);
                                    if (!string.IsNullOrEmpty(BillingContract.PAYMENT_MODE_ID) && curPaymentMode != null)
                                    {
                                        var BillingContractModel = new billing_contract_payment_mode();
                                        BillingContractModel.GUID = CommonMethod.GenerateGUID();
                                        BillingContractModel.CONTRACT_ID = BillingContract.CONTRACT_ID;
                                        BillingContractModel.PAYMENT_MODE_ID = BillingContract.PAYMENT_MODE_ID;
                                        AutoFillModelData(BillingContractModel);
                                        billingpaymentModel.Insert(BillingContractModel);
                                        unitOfWork.Commit(true);
                                    }
                                }

                                model = new billing_contract();
                                WmsAutoMapper.Mapper.Map(item, model);
                                AutoFillModelData(model);
                                model.STATUS = ProcessStatus.New;
                                billingContractModel.Insert(model);
                                operationLogProcessor.Log(new OperationInfo { BussnessId = model.CONTRACT_ID, OperationModule = OperationModule.CONTRACT, Operation = Operation.New });


                                // 初始化 合同状态流转
                                var loginUserEdit = UserContext.GetLoginUser();
                                // Adds one status-flow row per BillingContractStatus code, using
                                // the parsed key as both STATUS and SEQ_NO, with CONTRACT_TYPE
                                // "10" where rents use "20". A non-numeric key throws
                                // FormatException, which the catch reports, while the payment
                                // links already committed remain.
                                foreach (var statusKvp in CommonMethod.GetSysCodeDictonary("BillingContractStatus", wmsWorkContext, null))
                                {
                                    var contractStatus = new billing_contract_status
                                    {
                                        GUID = Guid.NewGuid().ToString("N"),
                                        WH_ID = whgid,
                                        CONTRACT_ID = model.CONTRACT_ID,
                                        STATUS = int.Parse(statusKvp.Key),
                                        CONTRACT_TYPE = "10",
                                        STATUS_NAME = statusKvp.Value,
                                        SEQ_NO = int.Parse(statusKvp.Key),
                                    };

                                    // Only the stage coded 10 starts as executed, by the importing
                                    // user at import time; the other stages start without an
                                    // execution date.
                                    if (contractStatus.STATUS == 10)
                                    {
                                        contractStatus.EXECUTE_BY = loginUserEdit.UserID;
                                        contractStatus.EXECUTE_DATE = DateTime.Now;
                                    }

                                    AutoFillModelData(contractStatus);
                                    billingStatusModel.Insert(contractStatus);
                                }
                            }
                            // Single commit for the contract and its status-flow rows.
                            unitOfWork.Commit(true);
                        }
                        catch (Exception ex)
                        {
                            // Any exception becomes this row's message, and the loop continues
                            // with the next row.
                            resultList.Add(new List<object> { item, ex.Message });
                        }
                    }
                }
                // 同步云仓与公有云
                if (needSync)
                {
                    UserContext.GetLoginUser();
                    // The session id is read here on the calling thread and captured for the
                    // background tasks.
                    string userssid = UserContext.GetUserSessionID();
                    // Target warehouses come from GetWhList and are narrowed to whids when given,
                    // matching either WH_ID or WH_GID.
                    var lstwh = GetWhList(isGlobalWh);
                    if (whids != null && whids.Count > 0)
                    {
                        lstwh = lstwh.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                    }
                    foreach (var item in lstwh)
                    {
                        // Tasks are started but not awaited, and their result lists are discarded.
                        // Each task reapplies the captured user and session before calling back in
                        // with the warehouse as whModel, so the nested run does not sync again.
                        new ScopedTask(() =>
                        {
                            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
                            this.SaveImportBillingContract(operation, objectList, item, isGlobalWh);
                        }).Start();
                    }
                }
            }

            // Holds only this warehouse's failures; it is empty when SYS-10083 skipped the save.
            return resultList;
        }

    }
}
