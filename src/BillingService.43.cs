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
            var unityContainer = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            List<SyncResult>? ret = new List<SyncResult>();
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWork = unityContainer.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            // A single refresh object serves the whole loop and is re-initialised with Init for
            // each receivable.
            BillingReceivableDetailRefresh refresh = new BillingReceivableDetailRefresh(unityContainer);
            foreach (var receivable in _unitOfWork.DataContext.billing_receivable
                .Where(w => receivableIds.Contains(w.RECEIVABLE_ID))
                .ToList())
            {
                // Each receivable gets its own transaction, so a failure rolls back only that
                // receivable and the ones already committed stay committed. The result has one
                // entry per receivable found, and ids that match no row get no entry.
                IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction();

                try
                {
                    refresh.Init(receivable);
                    refresh.ConfirmChargeback();

                    transaction.Commit();
                    ret.Add(new SyncResult() { IS_OK = "Y", DATA_ID = receivable.RECEIVABLE_ID });
                    continue;
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Reset runs before Rollback. A failure in either is only logged, so the
                        // receivable is still reported as "N" with the original error and the loop
                        // goes on.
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

            var listModel = _unitOfWork.DataContext.billing_rec_statement
                .Where(w => statementIds.Contains(w.STATEMENT_ID)).ToList();
            List<int> canPayStatus = new List<int>() { 25, 20 };

            // The check passes when at least one selected statement has status 20 or 25. An empty
            // id list, or ids that match nothing, throws.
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

            if (!listModel.Any(n => canPayStatus.Contains((int)n.STATEMENT_STATUS)))
            {
                throw new BusinessException(C.R("BillingService_000188"));
            }

            // A statement already flagged with O_BRS_UDF1 "Y" fails the whole call. Every flagged
            // id is joined into the message, for example "S1, S3".
            if ( listModel.Any(n=>n.O_BRS_UDF1=="Y"))
            {
                List<string> stidList = listModel.Where(n => n.O_BRS_UDF1 == "Y").Select(n => n.STATEMENT_ID).ToList();
                throw new BusinessException(String.Format(C.R("BillingService_000189"), String.Join(", ",stidList)));
            }
            // The flag is written only after both checks pass, and it is written for every
            // requested id.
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
            var listModel = _unitOfWork.DataContext.billing_statement_receipt
                .Where(w => guids.Contains(w.GUID)).ToList();
            // If no receipt matches the given GUIDs, this throws before the charge and flag checks
            // run.
            if (listModel == null || listModel.Count== 0)
            {
                throw new BusinessException(C.R("BillingService_000190"));
            }

            // At least one receipt must have a RECEIPT_CHARGE above zero.
            if (!listModel.Any(n => n.RECEIPT_CHARGE > 0))
            {
                throw new BusinessException(C.R("BillingService_000191"));
            }
            // Any receipt already flagged with BSR_UDF2 "Y" fails the whole call. The message
            // lists the STATEMENT_ID of those receipts, not their GUIDs.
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
            var listModel = _unitOfWork.DataContext.billing_rec_statement
                .Where(w => statementIds.Contains(w.STATEMENT_ID)).ToList();

            // One transaction covers every statement in the list.
            IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
               
                foreach (var receiveStatement in listModel)
                {
                    srSvc.InitParam(receiveStatement);
                    srSvc.UpdateUdfFields(udfDto);
                }
                transaction.Commit();
            }
            catch (Exception)
            {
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
            var statementIds = statementReceiptList.Select(n => n.STATEMENT_ID).Distinct().ToList();
            var listModel = unityContainer.Resolve<IReceivableService>();
            var srSvc = unityContainer.Resolve<IStatementReceiptService>();
            // One transaction covers the whole batch of receipts. If any receipt fails, every
            // receipt in the batch is rolled back and the error is rethrown as a BusinessException
            // carrying only the original message.
            IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction();

            try
            {
                foreach (BillingStatementReceiptEditDTO editDTO in statementReceiptList)
                {
                    srSvc.Recipient(editDTO);
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new BusinessException(ex.Message);
            }
            finally { transaction.Dispose(); }
        }

        /// <summary>
        /// Stores the options on the instance for later calls.
        /// </summary>
        public void SetOptions(BillOptions   options)
        {
            this.options = options;
        }
       
        public List<WMS7.Model.Models.billing_table> QueryBillingTables(    SearchParameters? searchParameters)
        {
            return _repo.GetByPage<WMS7.Model.Models.billing_table>(searchParameters).ToList();
        }

        public List<WHConfigQueryDTO> GetWhList(bool isGlobalWh = false)
        {
            CacheManager cache = CacheManager.GetCache();
            var userinfo = UserContext.GetLoginUser();
            DTO_WMS_WAREHOUSE_INFO TempwhModel = null;
            bool isResetUserSes = false;

            // When the request is not global, the current warehouse comes from the session. If the
            // session has none, the code takes the user's right marked IS_DEFAULT "Y", then the
            // first right, then the user's first warehouse. It then marks the session for
            // rewriting.
            if (!isGlobalWh)
            {
                TempwhModel = SCM.Contract.Common.CommonHelper.GetWarehouseFromSession();
                if (TempwhModel == null)
                {
                    var whlist = userinfo.GetListWHRight();
                    if (whlist != null && whlist.Count > 0)
                    {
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
                        TempwhModel = userinfo.GetListWmsWareHouses().FirstOrDefault();

                    }
                    isResetUserSes = true;
                }
            }
            var whlistsWhconfig = SCM.WMS7.Service.Common.CommonMethod.GetWhconfigsByCache();

            // On a cache miss, all active warehouse configs for the tenant are loaded and cached.
            // A page size of 9999 brings them back in one page.
            if (whlistsWhconfig == null)
            {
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
                // If no current warehouse is known by now, the first config is promoted to the
                // default and stamped with the user's identity.
                if (model != null && TempwhModel == null)
                {
                    TempwhModel = SCM.WMS7.Service.Common.CommonMethod.MapData<WHConfigQueryDTO, DTO_WMS_WAREHOUSE_INFO>(model, new DTO_WMS_WAREHOUSE_INFO());
                    TempwhModel.IS_DEFAULT = "Y";
                    TempwhModel.USERINFOID = userinfo.UserInfoId.ToString();
                    TempwhModel.USER_ID = userinfo.UserID;
                    TempwhModel.TTID = userinfo.TTID;
                }
                // The session is written only on this cache-miss path, and only when the session
                // lookup above found nothing.
                if (TempwhModel != null && isResetUserSes)
                {
                    

                    SessionEx.NewInstanceEachCall.SetSession("WmsWareHouses", TempwhModel);
                }
            }
            else if (isGlobalWh && TempwhModel == null)
            {
                // This runs only on a cache hit. For a global request, the global warehouse
                // becomes the one left out of the result.
                TempwhModel = SCM.WMS7.Service.Common.CommonMethod.GetGlobalWhInfo();
            }

            // The result is every configured warehouse except the current one.
            return whlistsWhconfig.Where(w => w.WH_GID != TempwhModel.WH_GID).ToList();
        }

        /// <summary>
        /// 获取是否根据结算日期同步计费同步费用设置
        /// </summary>
        /// <param name="ownerid">货主ID</param>
        /// <returns></returns>
        public bool GetSyncSysSet(string ownerid = "")
        {
            // Passes a null work context, leaving the setting lookup to resolve its own.
            return GetSyncSysSet(null, ownerid);
        }

        private bool GetSyncSysSet(IWmsWorkContext unity,string ownerid="")
        {
            // Only an explicit "N" for SYS-10026 turns the sync off. A missing setting yields
            // true.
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
                // When no work context is given, one is built from the warehouse. wh is passed by
                // ref.
                unity =SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
             }
        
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
            // Invalidating a contract sets its STATUS to 40.
            var status = 40;
            if (unity == null) { 
                unity =SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
             }
            try
            {
                var userinfo = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                var repo = unity.Resolve<CrudRepositoryBase>();
                var unitOfWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                var model = repo.GetByID<WMS7.Model.Models.billing_contract>(contractid);
                // If a status record with STATUS 40 already exists, it is stamped with the
                // executor and time as part of the same commit.
                var contract_status = repo.GetByQuery<WMS7.Model.Models.billing_contract_status>(q => q.CONTRACT_ID == contractid&&q.STATUS==40).FirstOrDefault();


                // An unknown contract id changes nothing and still returns IS_OK "Y".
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
                
                    // The operation log entry is written before the commit, in the same unit of
                    // work.
                    this._operationLogProcessor.Log(new SCM.WMS7.Service.OperationLog.OperationInfo { BussnessId = model.CONTRACT_ID, OperationModule = WMS7.Service.OperationLog.OperationModule.CONTRACT, Operation = WMS7.Service.OperationLog.Operation.InvalidContract });
                    unitOfWork.Commit(true);
                }

                return new SyncResult() { IS_OK="Y"};
            }
            catch (Exception ex)
            {
                // Errors are returned rather than thrown. DATA_ID is set only on failure.
                return new SyncResult() { IS_OK = "N", DATA_ID = contractid, ERROR_MSG= ex.Message };
            }
        }
    }
}
