/*
 * Runs billing actions for receivables, statements, receipts and contracts on the WMS data
 * context, and copies contract and rate changes to the other warehouses. Most public methods get
 * the Unity container and a UnitOfWork for the shared scmwmsContext, then either check rows and
 * throw a BusinessException or change rows inside a database transaction. Batch methods give back
 * one SyncResult per row so the caller can see which rows passed. After a contract copy, GetWhList
 * picks the warehouses to sync, and InWarehouse repeats the work on a BillingService built for
 * each one. That service is flagged as a copy, so its own GetWhList returns no warehouses and the
 * change goes no further.
 */
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.BillingVoucher;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.OperationLog;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 确认撤销
        /// </summary>
        /// <param name="receivableIds"></param>
        /// <returns></returns>
        public List<SyncResult> ConfirmChargeback(List<string> receivableIds)
        {
            // The container and the unit of work are shared by every receivable in the loop, so
            // all transactions below run on the same DbContext one after another.
            var unityContainer = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            List<SyncResult>? ret = new List<SyncResult>();
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWork = unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            // One refresh object serves the whole batch; Init must be called with each receivable
            // before ConfirmChargeback so that it works on that row.
            BillingReceivableDetailRefresh refresh = new BillingReceivableDetailRefresh(unityContainer);
            // The query and ToList finish before any transaction starts. Ids with no matching row
            // get no SyncResult, and a duplicate id still gives one row, so the result can be
            // shorter than receivableIds.
            foreach (var receivable in _unitOfWork.DataContext.billing_receivable
                .Where(w => receivableIds.Contains(w.RECEIVABLE_ID))
                .ToList())
            {
                // Each receivable gets its own transaction, so a failure undoes only that
                // receivable and the loop goes on with the next one.
                IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction();

                try
                {
                    refresh.Init(receivable);
                    refresh.ConfirmChargeback();

                    transaction.Commit();
                    // A success result carries IS_OK "Y" and the receivable id only, with no
                    // message.
                    ret.Add(new SyncResult() { IS_OK = "Y", DATA_ID = receivable.RECEIVABLE_ID });
                    continue;
                }
                catch (Exception ex)
                {
                    try
                    {
                        // The unit of work is reset as well as the transaction rolled back. A
                        // failure in this cleanup is only written to the debug log, so the
                        // receivable still gets its "N" result with the first error's message.
                        _unitOfWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception e11)
                    {
                        LogEx.LogDebug(e11.Message);
                    }
                    ret.Add(new SyncResult() { IS_OK = "N", DATA_ID = receivable.RECEIVABLE_ID, ERROR_MSG = ex.Message });
                    continue;
                }
                finally { transaction.Dispose(); }
            }
            return ret;
        }


        /// <summary>
        /// 检查开票信息是否可以支付
        /// </summary>
        /// <param name="statementIds"></param>
        public void CheckReceiveStatementPay(List<string> statementIds)
        {
            var unityContainer = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWork = unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();

            // Ids that match no row simply drop out; the check below sees only the statements
            // found.
            var listModel = _unitOfWork.DataContext.billing_rec_statement
                .Where(w => statementIds.Contains(w.STATEMENT_ID)).ToList();
            List<int> canPayStatus = new List<int>() { 25, 20 };

            // The check passes if at least one statement has status 20 or 25, not all of them. For
            // ids A (status 10) and B (status 25), Any finds B and nothing is thrown. An empty
            // result, or one where no status matches, throws message 000188.
            if (!listModel.Any(n => canPayStatus.Contains((int)n.STATEMENT_STATUS)))
            {
                throw new BusinessException(C.R("BillingService_000188"));
            }
        }

        public void SaveStatementRefundInfo()
        {
            var unityContainer = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            var srSvc = unityContainer.Resolve<SCM.WMS7.Service.IService.IReceiveStatementService>();
        }

        /// <summary>
        /// 检查开票信息是否可以支付,写入UDF
        /// </summary>
        /// <param name="statementIds"></param>
        public void CheckReceiveStatementPayAndUpdateUdfField(List<string> statementIds)
        {
            var unityContainer = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWork = unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();

            var listModel = _unitOfWork.DataContext.billing_rec_statement
                .Where(w => statementIds.Contains(w.STATEMENT_ID)).ToList();
            List<int> canPayStatus = new List<int>() { 25, 20 };

            // This is the same status check as CheckReceiveStatementPay, so one payable statement
            // is enough for the whole list to pass.
            if (!listModel.Any(n => canPayStatus.Contains((int)n.STATEMENT_STATUS)))
            {
                throw new BusinessException(C.R("BillingService_000188"));
            }

            // Any statement whose O_BRS_UDF1 is already "Y" stops the call. The message lists
            // every such id, joined with ", ", for example "S1, S3".
            if ( listModel.Any(n=>n.O_BRS_UDF1=="Y"))
            {
                List<string> stidList = listModel.Where(n => n.O_BRS_UDF1 == "Y").Select(n => n.STATEMENT_ID).ToList();
                throw new BusinessException(String.Format(C.R("BillingService_000189"), String.Join(", ",stidList)));
            }
            // The flag is set on all the ids passed in, including found statements whose status is
            // not 20 or 25. After this call, a second call for the same ids fails the check above.
            UpdateReceiveStatementUdfField(statementIds, new SCM.WMS7.DTO.Api.UDFSettingDTO() { UDF1 = "Y" });
           
        }

        /// <summary>
        /// 检查开票信息是否可以退款
        /// </summary>
        /// <param name="guids"></param>
        public void CheckReceiveStatementRefund(List<string> guids)
        {
            var unityContainer = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWork = unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            // GUID picks receipt rows. The error messages below list the STATEMENT_ID of those
            // rows, not their GUIDs.
            var listModel = _unitOfWork.DataContext.billing_statement_receipt
                .Where(w => guids.Contains(w.GUID)).ToList();
            // ToList never returns null, so in practice this branch throws 000190 when no GUID
            // matched.
            if (listModel == null || listModel.Count== 0)
            {
                throw new BusinessException(C.R("BillingService_000190"));
            }

            // The receipts pass if at least one has a RECEIPT_CHARGE above zero. Receipts with
            // zero or negative amounts do not stop the call by themselves.
            if (!listModel.Any(n => n.RECEIPT_CHARGE > 0))
            {
                throw new BusinessException(C.R("BillingService_000191"));
            }
            // A receipt with BSR_UDF2 "Y" blocks the whole list, and the message names its
            // statement id.
            if (listModel.Any(n => n.BSR_UDF2 == "Y"))
            {
                List<string> stidList = listModel.Where(n => n.BSR_UDF2 == "Y").Select(n => n.STATEMENT_ID).ToList();
                throw new BusinessException(String.Format(C.R("BillingService_000192"), String.Join(", ", stidList)));
            }

        }


        /// <summary>
        /// 修改结算单UdfField
        /// </summary>
        /// <param name="statementIds"></param>
        public void UpdateReceiveStatementUdfField(List<string> statementIds, SCM.WMS7.DTO.Api.UDFSettingDTO udfDto)
        {
            var unityContainer = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWork = unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            var srSvc = unityContainer.Resolve<SCM.WMS7.Service.IService.IReceiveStatementService>();
            // The statements are loaded before the transaction starts. Ids with no row are
            // skipped, and an empty list commits an empty transaction.
            var listModel = _unitOfWork.DataContext.billing_rec_statement
                .Where(w => statementIds.Contains(w.STATEMENT_ID)).ToList();

            IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
               
                foreach (var receiveStatement in listModel)
                {
                    // InitParam must come before UpdateUdfFields for each statement, because the
                    // resolved service is reused across the loop.
                    srSvc.InitParam(receiveStatement);
                    srSvc.UpdateUdfFields(udfDto);
                }
                transaction.Commit();
            }
            catch (Exception)
            {
                // On any failure, the unit of work is reset and the transaction rolled back. The
                // first exception is not thrown again, so the caller returns normally, whether or
                // not the flags were written.
                try
                {
                    _unitOfWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception e11)
                {
                    LogEx.LogDebug(e11.Message);
                }
            }
            finally { transaction.Dispose(); }
        }
      

        public void ReceiveStatementPayCallback(List<BillingStatementReceiptEditDTO> statementReceiptList)
        {
            var unityContainer = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWork = unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            // The distinct statement ids and the receivable service resolved below are not used
            // later in this method.
            var statementIds = statementReceiptList.Select(n => n.STATEMENT_ID).Distinct().ToList();
            var listModel = unityContainer.Resolve<IReceivableService>();
            var srSvc = unityContainer.Resolve<IStatementReceiptService>();
            // All receipts share one transaction, so the callback records all of them or none.
            IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction();

            try
            {
                foreach (BillingStatementReceiptEditDTO editDTO in statementReceiptList)
                {
                    // The receipts are recorded one by one, in the order the caller listed them.
                    srSvc.Recipient(editDTO);
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // The rollback undoes every receipt already recorded in this call. The error is
                // thrown again as a BusinessException that carries only the first message.
                throw new BusinessException(ex.Message);
            }
            finally { transaction.Dispose(); }
        }

       
        #region 同步到各仓
        /// <summary>
        /// Set on a BillingService that repeats a change in one more warehouse, so that it does not
        /// pass the change on again (GetWhList gives it no warehouses).
        /// </summary>
        private bool _isWarehouseCopy;

        /// <summary>
        /// Repeats a save or delete of this service in the warehouse of whModel, as the given user,
        /// on a BillingService of that warehouse's work context.
        /// </summary>
        private void InWarehouse(WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, Action<BillingService> action)
        {
            // The logical login user and session id are set before the child container is built,
            // so work done in the warehouse runs as the caller's user.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // The child container is built for the target warehouse and disposed when the action
            // ends, together with what it resolved.
            using (var workScope = SCM.WMS7.Service.Tools.UnityTool.GetCreateChildContainer(whModel))
            {
                var service = workScope.Resolve<BillingService>();
                // The flag is set before the action runs, so any GetWhList call inside the action
                // returns an empty list.
                service._isWarehouseCopy = true;
                action(service);
            }
        }

        private void SaveRateLevel(BillingRateDetailEditDTO rateDetailDTO, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh, List<ConstraintsDetailEditDTO> constraintDetails)
        {
            // Each wrapper below forwards to the overload of the same name on the warehouse's
            // service, passing that service's own _unity as its work context.
            InWarehouse(whModel, loginUser, userssid, s => s.SaveRateLevel(rateDetailDTO, s._unity, null, isGlobalWh, null, constraintDetails));
        }

        private void DeleteContract(List<string> Ids, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            InWarehouse(whModel, loginUser, userssid, s => s.DeleteContract(Ids, s._unity, null, isGlobalWh));
        }

        private void DeleteContractNew(List<string> Ids, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            InWarehouse(whModel, loginUser, userssid, s => s.DeleteContractNew(Ids, s._unity, null, isGlobalWh));
        }

        private void DeleteContractDetail(string id, List<decimal> lineIds, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            // The line ids are sent as one comma-joined string, so [3, 5] becomes "3,5".
            InWarehouse(whModel, loginUser, userssid, s => s.DeleteContractDetail(id, string.Join(",", lineIds), s._unity, null, isGlobalWh));
        }

        private void SaveRentContract(BillingRentEditDTO rentDTO, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            InWarehouse(whModel, loginUser, userssid, s => s.SaveRentContract(rentDTO));
        }
        #endregion

        public List<WHConfigQueryDTO> GetWhList(bool isGlobalWh = false)
        {
            // A warehouse copy passes nothing on.
            if (_isWarehouseCopy)
            {
                // Because this returns early, a warehouse copy neither reads the cache nor touches
                // the session.
                return new List<WHConfigQueryDTO>();
            }
            CacheManager cache = CacheManager.GetCache();
            var userinfo = UserContext.GetLoginUser();
            DTO_WMS_WAREHOUSE_INFO TempwhModel = null;
            bool isResetUserSes = false;

            if (!isGlobalWh)
            {
                // For a request that is not global, the current warehouse comes from the session
                // first. If the session has none, it comes from the user's warehouse rights.
                TempwhModel = SCM.Contract.Common.CommonHelper.GetWarehouseFromSession();
                if (TempwhModel == null)
                {
                    var whlist = userinfo.GetListWHRight();
                    if (whlist != null && whlist.Count > 0)
                    {
                        // The right marked IS_DEFAULT "Y" wins, and otherwise the first right is
                        // used. Its WH_GID is then looked up in the user's WMS warehouse list,
                        // which can still give null.
                        var rightModel = whlist.Where(w => w.IS_DEFAULT == "Y").FirstOrDefault();
                        if (rightModel == null)
                        {
                            rightModel = whlist.FirstOrDefault();
                        }
                        if (rightModel != null)
                        {
                            TempwhModel = userinfo.GetListWmsWareHouses().FirstOrDefault(f => f.WH_GID == rightModel.WH_GID);
                        }
                    }
                    else
                    {
                        // A user with no warehouse rights falls back to the first WMS warehouse in
                        // their list.
                        TempwhModel = userinfo.GetListWmsWareHouses().FirstOrDefault();

                    }
                    // The session lacked a warehouse, so the one found here may be written back to
                    // the session below.
                    isResetUserSes = true;
                }
            }
            // The warehouse configs come from the cache first. The query below runs only when the
            // cache returns null.
            var whlistsWhconfig = SCM.WMS7.Service.Common.CommonMethod.GetWhconfigsByCache();

            if (whlistsWhconfig == null)
            {
                // The query asks for active configs of the login user's tenant (TTID), sorted by
                // WH_GID, in one page of up to 9999 rows.
                SearchParameters searchParameters = new SearchParameters();
                searchParameters.PageInfo.PageSize = 9999;
                searchParameters.PageInfo.SortField = "WH_GID";
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "IS_ACTIVE",
                    Method = QueryMethod.EqualTo,
                    Value = "Y"
                });
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "TTID",
                    Method = QueryMethod.EqualTo,
                    Value = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().TTID
                });
                whlistsWhconfig = SCMRoleManageClinet.GetInstance().GetWHConfigData(searchParameters);
                SCM.WMS7.Service.Common.CommonMethod.SetWhconfigsCache(whlistsWhconfig);
                var model = whlistsWhconfig.FirstOrDefault();
                // For a global request, the global warehouse becomes the one left out of the
                // result, as on a cache hit.
                if (isGlobalWh && TempwhModel == null)
                {
                    TempwhModel = SCM.WMS7.Service.Common.CommonMethod.GetGlobalWhInfo();
                }
                // When nothing else gave a current warehouse, the first config found is turned
                // into the user's default warehouse, with the user's info id, user id and TTID
                // filled in.
                if (model != null && TempwhModel == null && !isGlobalWh)
                {
                    TempwhModel = SCM.WMS7.Service.Common.CommonMethod.MapData<WHConfigQueryDTO, DTO_WMS_WAREHOUSE_INFO>(model, new DTO_WMS_WAREHOUSE_INFO());
                    TempwhModel.IS_DEFAULT = "Y";
                    TempwhModel.USERINFOID = userinfo.UserInfoId.ToString();
                    TempwhModel.USER_ID = userinfo.UserID;
                    TempwhModel.TTID = userinfo.TTID;
                }
                // The session is written only on a cache miss and only when the session lacked a
                // warehouse. On a cache hit, the warehouse found above is used for this call
                // alone.
                if (TempwhModel != null && isResetUserSes)
                {
                    

                    SessionEx.NewInstanceEachCall.SetSession("WmsWareHouses", TempwhModel);
                }
            }
            else if (isGlobalWh && TempwhModel == null)
            {
                // For a global request the current warehouse always starts null, so in both
                // branches the global warehouse is the one left out.
                TempwhModel = SCM.WMS7.Service.Common.CommonMethod.GetGlobalWhInfo();
            }

            // The result is every configured warehouse except the current one, or all of them
            // when there is none.
            return whlistsWhconfig.Where(w => TempwhModel == null || w.WH_GID != TempwhModel.WH_GID).ToList();
        }

        /// <summary>
        /// 获取是否根据结算日期同步计费同步费用设置
        /// </summary>
        /// <param name="ownerid">货主ID</param>
        /// <returns></returns>
        public bool GetSyncSysSet(string ownerid = "")
        {
            // The public overload passes no work context, so the setting is read in the default
            // context.
            return GetSyncSysSet(null, ownerid);
        }

        private bool GetSyncSysSet(IWmsWorkContext unity,string ownerid="")
        {
            // Only an explicit "N" for SYS-10026 turns syncing off. A missing setting, or any
            // other value, gives true.
            var setModel = CacheMethod.GetSetting("SYS-10026", ownerid, unity);
            if (setModel != null && setModel.VALUE == "N")
            {
                return false;
            }
            return true;
        }

        public List<BillingContractQueryDTO> GetContractList(SearchParameters? searchParameters, WHConfigQueryDTO wh ,IWmsWorkContext unity = null)
        {
            if (unity == null) { 
                // GetUnityContainer takes wh by ref, so the caller's wh variable can be changed by
                // this call.
                unity =SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
             }
        
            // The query runs with the paging and conditions in searchParameters, and the rows are
            // mapped to query DTOs.
            var list= unity.Resolve<CrudRepositoryBase>().GetByPage<WMS7.Model.Models.billing_contract>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<WMS7.Model.Models.billing_contract>, List<BillingContractQueryDTO>>(list);
        }

        /// <summary>
        /// 合同设置成无效
        /// </summary>
        /// <param name="contractid">合同id，如果是批量操作合同id字符串使用逗号分隔</param>
        /// <param name="wh"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public SyncResult UpdateContractInvalid(string contractid, WHConfigQueryDTO wh, IWmsWorkContext unity = null)
        {
            // The contract is set to status 40, and the billing_contract_status row of status 40
            // for this contract, if one exists, gets its execute date and user.
            var status = 40;
            if (unity == null) { 
                unity =SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
             }
            try
            {
                var userinfo = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                var repo = unity.Resolve<CrudRepositoryBase>();
                var unitOfWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                // When no contract matches, nothing is written or logged, but the method still
                // reports IS_OK "Y".
                var model = repo.GetByID<WMS7.Model.Models.billing_contract>(contractid);
                var contract_status = repo.GetByQuery<WMS7.Model.Models.billing_contract_status>(q => q.CONTRACT_ID == contractid&&q.STATUS==40).FirstOrDefault();


                if (model != null)
                {
                    model.STATUS = status;
                    this.AutoFillModelData(model);
                    repo.Update(model);
                    if (contract_status != null)
                    {
                        contract_status.EXECUTE_DATE = DateTime.Now;
                        contract_status.EXECUTE_BY = userinfo.UserID;
                        this.AutoFillModelData(contract_status);
                        repo.Update(contract_status);
                    }
                
                    // The log entry is written before the commit, and Commit(true) then saves the
                    // contract, the status row and the log together.
                    this._operationLogProcessor.Log(new SCM.WMS7.Service.OperationLog.OperationInfo { BussnessId = model.CONTRACT_ID, OperationModule = WMS7.Service.OperationLog.OperationModule.CONTRACT, Operation = WMS7.Service.OperationLog.Operation.InvalidContract });
                    unitOfWork.Commit(true);
                }

                // The success result has no DATA_ID, while a failure result carries the contract
                // id and the exception message.
                return new SyncResult() { IS_OK="Y"};
            }
            catch (Exception ex)
            {
                return new SyncResult() { IS_OK = "N", DATA_ID = contractid, ERROR_MSG= ex.Message };
            }
        }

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
            if (wh != null)
            {
                warehouse = wh;
            }
            else
            {
                // The warehouse from the argument wins, and otherwise the session's warehouse is
                // used. It fills WH_ID on each new contract line, or an empty string if none is
                // found.
                warehouse = CommonHelper.GetWarehouseFromSession();
            }
            if (unity2 == null)
            {
                unity2 = _unity;
            }
            //以全局计费方式保存
            bool isSkipSave = false;
            // In global mode, SYS-10083 set to "N" (after trimming) skips the local copy. The
            // warehouse sync at the end still runs.
            if (isGlobalWh)
            {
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
                uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false; //关闭自动检查

                // Empty entries are dropped, so "R1,,R2," gives ["R1", "R2"]. Duplicates are not
                // removed, but the Contains queries below still return each rate once.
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
                var whModel = unity2.Resolve<WHConfigQueryDTO>();
                // Each source rate gets a new RATE_ID from the BILLING_RATE sequence for this
                // warehouse. The old id moves into RATE_NAME and ST_RATE_ID. For example, R1
                // becomes RATE_NAME "R1", ST_RATE_ID "R1", with a new id.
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
                            // The loaded row is pointed at the new rate, its user info is cleared,
                            // and MapData copies it into a fresh entity. That fresh entity is the
                            // one saved. The same pattern is repeated for constraints, filters and
                            // data filters below.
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
                    // The copied rate is tied to the target contract and is auto-filled like the
                    // child rows.
                    RateModel.CONTRACT_ID = id;
                    AutoFillModelData(RateModel);
                    saveratedatas.Add(RateModel);
                });
                //生成的规则保存
                if (saveratedatas.Count > 0)
                {
                    // The new rows are added in bulk while change detection is off. They are saved
                    // only by the Commit at the end.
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
                    // A single CopyDetail log entry is written for the contract, however many
                    // lines were added, and only when at least one was.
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
                // The user and session id are read once, here, and captured by every task, so each
                // warehouse copy runs as the caller.
                var userssid = UserContext.GetUserSessionID();
                // In a warehouse copy, GetWhList is empty, so the copy is not passed on again.
                foreach (var item in GetWhList(isGlobalWh))
                {
                    var task = new ScopedTask(() =>
                    {
                        // Each other warehouse gets its own ScopedTask. The tasks are started and
                        // not waited on, so this method can return before the copies finish.
                        SaveContractCopyDetail(id, rateids, item, user, userssid, isGlobalWh);
                    });
                    task.Start();
                }
            }
        }
    }
}
