/*
 * Saves billing contracts and their rate lines in the current warehouse, then repeats the same
 * change in other warehouses on background tasks. Each public entry point hands the local write to
 * a worker that only stages entity changes, and then commits once. When isGlobalWh is set or
 * GetSyncSysSet("") allows it, the entry point starts one ScopedTask per warehouse from GetWhList.
 * Each task restores the captured login user and session, opens a child container for its
 * warehouse, and skips itself when setting SYS-10083 is "N" for a global warehouse. Otherwise the
 * task reruns the worker and commits on its own. The workers call no Commit, so each caller
 * commits after them.
 */
using SCM.WMS7.DTO;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.DataAuthorization;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Verification;
using SCM.WMS7.ServiceInterface.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
		#region auto gen by preTools V3.1.0.0 on 2020/11/13 9:37:54

        /// <summary>
        /// isNew selects the existence check: null skips it, true requires that no contract with
        /// this id exists, and false requires an existing one in status 10.
        /// </summary>
        public void SaveContract(BillingContractEditDTO contractDTO, IWmsWorkContext unity2, DTO_WMS_WAREHOUSE_INFO wh, bool isGlobalWh = false, bool? isNew = null, bool isCheckDataSource = true)
        {
            // Status 10 is the only stored status that isNew == false accepts.
            int CANCEL = 10;
            var Cache = CacheManager.GetCache();
            var currentWh = wh == null ? CommonHelper.GetWarehouseFromSession() : wh;
            // With no context passed, one is built for wh, or for the session warehouse when wh is
            // null.
            if (unity2 == null)
            {
                unity2 = UnityTool.GetUnityContainer(currentWh);
            }
            //若不同步，只更新当前同步
            if (isGlobalWh && CacheMethod.GetSetting("SYS-10083", null, unity2)?.VALUE?.Trim() == "N")
            {
            }
            else
            {
                var crud = unity2.Resolve<CrudRepositoryBase>();
                var unitofwork = unity2.Resolve<UnitOfWork<scmwmsContext>>();
                // Null flags become "N" before mapping, so the entity never receives null for
                // these two columns on this path.
                contractDTO.IS_CONTAIN_BREAK = contractDTO.IS_CONTAIN_BREAK == null ? "N" : contractDTO.IS_CONTAIN_BREAK;
                contractDTO.IS_TAX_INCLUDED = contractDTO.IS_TAX_INCLUDED == null ? "N" : contractDTO.IS_TAX_INCLUDED;
                // Loaded here only to validate isNew; the worker below loads the contract again
                // through the same context.
                billing_contract billingContractModel = crud.GetByID<billing_contract>(contractDTO.CONTRACT_ID);
                if (isNew != null)
                {
                    if (isNew.Value)
                    {
                        if (billingContractModel != null)
                        {
                            throw new BusinessException(string.Format(C.R("BaseInfoService_000305"), C.R("CONTRACT_ID"), billingContractModel.CONTRACT_ID));
                        }
                    }
                    else
                    {
                        if (billingContractModel == null)
                        {
                            throw new BusinessException(string.Format(C.R("VAS_000045"), C.R("CONTRACT_ID"), contractDTO.CONTRACT_ID));
                        }
                        else
                        {
                            if (billingContractModel.STATUS != CANCEL)
                            {
                                throw new BusinessException(string.Format(C.R("BaseInfoService_000306"), C.R("CONTRACT_ID"), billingContractModel.CONTRACT_ID));
                            }
                        }
                    }
                    // The DTO's WH_ID is filled only when isNew is given; the worker still sets
                    // contract.WH_ID from whModel after mapping.
                    contractDTO.WH_ID = CommonMethod.GetWhGid(unity2);
                }
                // delPaymentMode is false, so the local warehouse's payment-mode rows are not
                // touched.
                billingContractModel = this.SaveContract(contractDTO, unity2, unity2.Resolve<WHConfigQueryDTO>(), false, isCheckDataSource);
                unitofwork.Notify(unity2, new List<object>() { billingContractModel });
                unitofwork.Commit(true);
            }

            // Read after the commit, and also when the local save was skipped. These rows are what
            // every target warehouse receives.
            var paymentmode = unity2.Resolve<CrudRepositoryBase>().GetByQuery<billing_contract_payment_mode>(c => c.CONTRACT_ID == contractDTO.CONTRACT_ID);
            if (isGlobalWh || GetSyncSysSet(""))
            {
                foreach (var item in GetWhList(isGlobalWh))
                {
                    // User and session are captured on the calling thread because the task body
                    // runs elsewhere; SyncContract puts them back.
                    var loginUser = UserContext.GetLoginUser();
                    var userssid = UserContext.GetUserSessionID();
                    // Tasks are started but not waited on, so this method returns before the other
                    // warehouses are updated.
                    var task = new ScopedTask(() => { SyncContract(contractDTO, paymentmode, item, loginUser, userssid, isGlobalWh); });
                    task.Start();
                }
            }
        }

        private void SyncContract(BillingContractEditDTO contractDTO, List<billing_contract_payment_mode> paymentmode, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            // Must come first because the worker reads UserContext.GetLoginUser when it creates a
            // contract.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // The child container is disposed when the using block ends, after the commit below.
            using (var disposableChildC = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var _child_unity2 = disposableChildC.GetWorkContext<IWmsWorkContext>();

                //若不同步，只更新当前同步
                if (isGlobalWh && CacheMethod.GetSetting("SYS-10083", null, _child_unity2)?.VALUE?.Trim() == "N")
                {
                    // A global sync with SYS-10083 set to "N" in the target warehouse leaves that
                    // warehouse unchanged.
                    return;
                }
                else
                {
                    var _crud = _child_unity2.Resolve<CrudRepositoryBase>();
                    // delPaymentMode is true. For a contract that already exists here, its payment
                    // modes are deleted so the inserts below replace them.
                    this.SaveContract(contractDTO, _child_unity2, whModel, delPaymentMode: true);
                    foreach (var item in paymentmode)
                    {
                        // Inserts the same entity objects that were read from the source context.
                        _crud.Insert<billing_contract_payment_mode>(item);
                    }
                    _child_unity2.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
                }
            }
        }
        /// <summary>
        /// Creates or updates the contract in the given context and returns the entity without
        /// committing.
        /// </summary>
        private billing_contract SaveContract(BillingContractEditDTO contractDTO, IWmsWorkContext unity, WHConfigQueryDTO whModel, bool delPaymentMode, bool isCheckDataSource = true)
        {
            // Here 40 marks the stored status whose stage row is reset when the contract is saved
            // again.
            int CANCEL = 40;
            var crud = unity.Resolve<CrudRepositoryBase>();
            var log = unity.Resolve<IOperationLogProcessor>();
            var contract = crud.GetByID<billing_contract>(contractDTO.CONTRACT_ID);
            if (contract == null)
            {
                contract = new billing_contract();
                var user = UserContext.GetLoginUser();
                // A new contract always starts as New, whatever status the caller sent.
                contractDTO.STATUS = (decimal)CommonStatus.New;
                contract = new billing_contract();
                WmsAutoMapper.Mapper.Map(contractDTO, contract);
                AutoFillModelData(contract);
                // Set after mapping, so the target warehouse id overrides any WH_ID from the DTO.
                contract.WH_ID = whModel.WH_GID;

                log.Log(new OperationInfo() { BussnessId = contract.CONTRACT_ID, OperationModule = OperationModule.CONTRACT, Operation = Operation.New });
                crud.Insert(contract);
                // Adds one status-stage row per dictionary entry. The key becomes both STATUS and
                // SEQ_NO, and int.Parse throws if a key is not numeric.
                foreach (var st in CommonMethod.GetSysCodeDictonary("BillingContractStatus", unity))
                {
                    var status = new billing_contract_status()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        WH_ID = whModel.WH_GID,
                        CONTRACT_ID = contractDTO.CONTRACT_ID,
                        STATUS = int.Parse(st.Key),
                        CONTRACT_TYPE = "10",
                        STATUS_NAME = st.Value,
                        SEQ_NO = int.Parse(st.Key)
                    };
                    // Only the New stage is stamped with the current user and time; the other
                    // stages start unexecuted.
                    if (status.STATUS == (int)BillingContractStatus.New)
                    {
                        status.EXECUTE_BY = user.UserID;
                        status.EXECUTE_DATE = DateTime.Now;
                    }
                    AutoFillModelData(status);
                    crud.Insert(status);
                }
            }
            else
            {
                if (isCheckDataSource)
                {
                    // Runs only on updates and can be turned off by the isCheckDataSource flag.
                    CheckDataIsCanDeleteBillingContract(new List<billing_contract>() { contract });
                }
                if (contract.STATUS == CANCEL)
                {
                    // Only the first stage row with status 40 is reset, clearing who executed it
                    // and when.
                    var status = crud.GetByQuery<billing_contract_status>(q => q.CONTRACT_ID == contractDTO.CONTRACT_ID && q.STATUS == CANCEL).FirstOrDefault();
                    if (status != null)
                    {
                        status.EXECUTE_DATE = null;
                        status.EXECUTE_BY = null;
                        AutoFillModelData(status);
                        crud.Update(status);
                    }
                }
                // A zero DTO status means "keep the stored status". For example, stored 40 and DTO
                // 0 map back to 40.
                if (CommonMethod.GetDecValue(contractDTO.STATUS) == 0)
                {
                    contractDTO.STATUS = contract.STATUS;
                }
                WmsAutoMapper.Mapper.Map(contractDTO, contract);
                AutoFillModelData(contract);
                log.Log(new OperationInfo() { BussnessId = contract.CONTRACT_ID, OperationModule = OperationModule.CONTRACT, Operation = Operation.Edit });
                contract.WH_ID = whModel.WH_GID;
                // Payment modes are deleted only for existing contracts; a new contract has none
                // to clear.
                if (delPaymentMode)
                {
                    crud.Delete<billing_contract_payment_mode>(q => q.CONTRACT_ID == contract.CONTRACT_ID);
                }
            }
            return contract;
        }

        /// <summary>
        /// Same flow as SaveContract: write locally unless a global sync is switched off by
        /// SYS-10083, then fan out to the other warehouses.
        /// </summary>
        public void SaveContractDetail(string id, string rateids, IWmsWorkContext unity2, DTO_WMS_WAREHOUSE_INFO wh, bool isGlobalWh = false)
        {
            var Cache = CacheManager.GetCache();
            var currentWh = wh == null ? CommonHelper.GetWarehouseFromSession() : wh;
            if (unity2 == null)
            {
                // Falls back to the service's own _unity context, not to a container built for
                // currentWh.
                unity2 = _unity;
            }
            if (isGlobalWh && CacheMethod.GetSetting("SYS-10083", null, unity2)?.VALUE?.Trim() == "N")
            {

            }
            else
            {
                var unitofwork = unity2.Resolve<UnitOfWork<scmwmsContext>>();
                var crud = unity2.Resolve<CrudRepositoryBase>();
                this.SaveContractDetail(id, rateids, unity2, unity2.Resolve<WHConfigQueryDTO>());
                unitofwork.Commit(true);
            }
            if (isGlobalWh || GetSyncSysSet(""))
            {
                // Captured once before the loop and shared by every task.
                var loginUser = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList(isGlobalWh))
                {
                    // Resolves to the private overload that takes WHConfigQueryDTO plus the user
                    // and session.
                    var task = new ScopedTask(() => { SaveContractDetail(id, rateids, item, loginUser, userssid, isGlobalWh); });
                    task.Start();
                }
            }
        }

        private void SaveContractDetail(string id, string rateids, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (var disposableChildC = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var _child_unity2 = disposableChildC.GetWorkContext<IWmsWorkContext>();

                //若不同步，只更新当前同步
                if (isGlobalWh && CacheMethod.GetSetting("SYS-10083", null, _child_unity2)?.VALUE?.Trim() == "N")
                {
                    return;
                }
                else
                {
                    // Rebuilds the detail rows in the child warehouse's context, then commits
                    // there.
                    this.SaveContractDetail(id, rateids, _child_unity2, whModel);
                    _child_unity2.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
                }
            }
        }
        /// <summary>
        /// Appends one detail line per rate id to contract id. It throws before staging anything if
        /// a rate belongs to a contract whose CONTRACT_CLAUSSE_SC is "20".
        /// </summary>
        public void SaveContractDetail(string id, string rateids, IWmsWorkContext unity, WHConfigQueryDTO whModel)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();
            var log = unity.Resolve<IOperationLogProcessor>();
            // rateids must not be null. Empty entries are dropped, so "R1,,R2" yields R1 and R2.
            List<string> rateidlist = rateids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<billing_rate> rateModels = crud.GetByQuery<billing_rate>(q => rateidlist.Contains(q.RATE_ID));
            List<string> nowcontractIds = rateModels.Select(s => s.CONTRACT_ID).Distinct().ToList();
            // Finds the contracts that own the requested rates and keeps those with
            // CONTRACT_CLAUSSE_SC "20", which block the whole call.
            var topContract = crud.GetByQuery<billing_contract>(q => nowcontractIds.Contains(q.CONTRACT_ID)).Where(a => a.CONTRACT_CLAUSSE_SC == "20").ToList();
            if (topContract.Any())
            {
                List<string> notAddContractIds = topContract.Select(s => s.CONTRACT_ID).Distinct().ToList();
                var rateModelssca = rateModels.Where(a => notAddContractIds.Contains(a.CONTRACT_ID)).ToList();
                // The message lists every requested rate id that belongs to a blocking contract.
                throw new BusinessException(string.Format("{0},{1},{2}", C.R("BILLING_RATE"), string.Join(",", rateModelssca.Select(s => s.RATE_ID).ToArray()), C.R("必须为标准合同")));
            }
            var contractDetails = crud.GetByQuery<billing_contract_detail>(q => q.CONTRACT_ID == id);
            decimal lineid = contractDetails == null ? 1 : contractDetails.Max(m => m.LINE_ID) + 1 ?? 1;

            var contractDetailsModels = new List<billing_contract_detail>();
            foreach (var rateid in rateidlist)
            {
                var detail = new billing_contract_detail();
                detail.WH_ID = whModel.WH_GID;
                detail.CONTRACT_ID = id;
                detail.IS_ACTIVE = "Y";
                detail.RATE_ID = rateid;
                detail.LINE_ID = lineid;
                detail.IS_COPY = "N";
                AutoFillModelData(detail);
                contractDetailsModels.Add(detail);
                lineid++;
            }
            if (contractDetailsModels.Count > 0)
            {
                // Added straight to the DbContext set, so the rows are written when the caller
                // commits.
                unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.billing_contract_detail.AddRange(contractDetailsModels);
                // One log entry per call, keyed by the contract id; an empty rateids list adds
                // nothing and logs nothing.
                log.Log(new OperationInfo() { BussnessId = contractDetailsModels.First().CONTRACT_ID, OperationModule = OperationModule.CONTRACT, Operation = Operation.NewDetail });
            }

        }
        #endregion
    }
}
