/*
 * Runs batch billing work on receivable and payable records: recalculating, confirming, cancelling
 * chargebacks, deleting by order and business type, and writing billing operation log rows. The
 * recalculate and cancel methods resolve a fresh container and unit of work, load rows by id, and
 * drive one reused refresh helper through Init and then an action for each row, collecting a
 * SyncResult per row. The confirm methods load one page of records from search parameters, fetch
 * invoice-status rows for the whole page in one query, and run the batch inside a single database
 * transaction. DeleteBillingInvoice stores the order id, business type and resolved services in
 * instance fields, and SendDeleteReceivableMessage reads those same fields.
 */
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WebWork;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.BillingVoucher;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
    using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// Ids with no matching row produce no result entry. A failure on one row is caught and
        /// reported as IS_OK "N" with its message, and the loop continues. Example: ids [A, B, X]
        /// where X has no row and B throws gives [A:"Y", B:"N"].
        /// </summary>
        public List<SyncResult> RecalculateReceivable(List<string> receivableIds)
        {
            var unity = UnityTool.GetUnityContainer();
            var result = new List<SyncResult>();
            var uow = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            // One helper serves every row, so Init must run before Recalculate2 to point it at the
            // current row.
            var detail = new BillingReceivableDetailRefresh(unity);
            // Rows are loaded without change tracking. Unlike CancelChargeback, no transaction is
            // opened here.
            var data = uow.DataContext.billing_receivable.AsNoTracking().Where(w => receivableIds.Contains(w.RECEIVABLE_ID)).ToList();
            foreach (var row in data)
            {
                try
                {
                    detail.Init(row);
                    detail.Recalculate2();
                    result.Add(new SyncResult { IS_OK = "Y", DATA_ID = row.RECEIVABLE_ID });
                }
                catch (Exception e)
                {
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = row.RECEIVABLE_ID, ERROR_MSG = e.Message});
                }
            }

            return result;
        }

        /// <summary>
        /// Works like RecalculateReceivable, but over billing_payable rows using the payable
        /// refresh helper.
        /// </summary>
        public List<SyncResult> RecalculatePayable(List<string> payableIds)
        {
            var unity = UnityTool.GetUnityContainer();
            var result = new List<SyncResult>();
            var uow = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var detail = new BillingPayableDetailRefresh(unity);
            var data = uow.DataContext.billing_payable.AsNoTracking().Where(w => payableIds.Contains(w.PAYABLE_ID)).ToList();
            foreach (var row in data)
            {
                try
                {
                    detail.Init(row);
                    detail.Recalculate2();
                    result.Add(new SyncResult { IS_OK = "Y", DATA_ID = row.PAYABLE_ID });
                }
                catch (Exception e)
                {
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = row.PAYABLE_ID, ERROR_MSG = e.Message });
                }
            }

            return result;
        }



        /// <summary>
        /// Returns the active contracts of the given type for the charge object whose validity
        /// window contains the current local time, with both dates inclusive.
        /// </summary>
        private List<billing_contract> GetVaildContract(string type, string objectId, IWmsWorkContext unity)
        {

            var crudRepo = unity.Resolve<CrudRepositoryBase>();
            return crudRepo.GetByQuery<billing_contract>(n => n.CONTRACT_TYPE_SC == type
                                                              && n.CHARGE_OBJECT_ID == objectId
                                                              && n.STATUS == ContractStatus.Active
                                                              && n.EFFECTIVE_DATE <= DateTime.Now
                                                              && n.EXPIRATION_DATE >= DateTime.Now, true);
        }

        /// <summary>
        /// Only the page of receivables selected by searchParameters is confirmed. Example: 10
        /// items where Confirm throws for 2 gives SUCCEED_COUNT 8 with those 2 in FAILED_LIST. If
        /// the commit itself throws, all 10 are reported failed and SUCCEED_COUNT is 0.
        /// </summary>
        public BatchSyncResult ConfirmReceivable(SearchParameters searchParameters)
        {

            var crudRepo = _unity.Resolve<CrudRepositoryBase>();
            var uow = _unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
          var items = crudRepo.GetByPage<billing_receivable>(searchParameters, "", false).ToList();


            var result = new List<SyncResult>();
            if (items.Count > 0)
            {
                var receivableIds = items.Select(n => n.RECEIVABLE_ID).ToArray();
                // Invoice statuses for every receivable in the page are read in one query and then
                // split per receivable in memory. INVOICE_TYPE limits them to receivable invoices.
                var invoiceStatusList = crudRepo.GetByQuery<billing_invoice_status>(n => receivableIds.Contains(n.INVOICE_ID) && n.INVOICE_TYPE==InvoiceType.Receivable, true);
                var service = _unity.Resolve<IReceivableService>();
                // One transaction covers the whole page, so a failure here rolls back the work of
                // items that had already succeeded.
                using (var transaction = uow.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        foreach (var receivable in items)
                        {
                            service.Init(receivable);
                            service.SetRelatedData(invoiceStatusList.Where(n => n.INVOICE_ID==receivable.RECEIVABLE_ID).ToList());
                            // A Confirm failure is recorded and logged as a failed Examine
                            // operation, but it does not stop the loop. The other items are still
                            // committed.
                            try
                            {
                                service.Confirm();
                                _operationLogProcessor.Log(new OperationInfo()
                                {
                                    BussnessId = receivable.RECEIVABLE_ID,
                                    OperationModule = OperationModule.RECEIVABLE,
                                    Operation = Operation.Examine
                                });
                            }
                            catch (Exception ex)
                            {
                                result.Add(new SyncResult { DATA_ID = receivable.RECEIVABLE_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                                _operationLogProcessor.Log(new OperationInfo()
                                {
                                    BussnessId = receivable.RECEIVABLE_ID,
                                    Status = OperationStatus.Failure,
                                    OperationModule = OperationModule.RECEIVABLE,
                                    Operation = Operation.Examine
                                });
                            }
                        }
                        // Pending unit-of-work changes are saved before the database transaction
                        // commits, so they belong to that transaction.
                        uow.Commit(true);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // Any exception that escapes the loop or the commits rolls everything
                        // back. The per-item entries collected so far are discarded, and every
                        // item is reported failed with the outer message.
                        transaction.Rollback();
                        result.Clear();
                        foreach (var receivable in items)
                        {
                            result.Add(new SyncResult { DATA_ID = receivable.RECEIVABLE_ID, IS_OK = "N", ERROR_MSG = e.Message });
                        }
                    }
                }

            }

            // An empty page skips all work and returns SUCCEED_COUNT 0 with an empty list.
            return new BatchSyncResult { SUCCEED_COUNT = items.Count - result.Count, FAILED_LIST = result };
        }
        /// <summary>
        /// Mirrors ConfirmReceivable for payables, using payable invoice statuses and the PAYABLE
        /// operation module.
        /// </summary>
        public BatchSyncResult ConfirmPayable(SearchParameters searchParameters)
        {
          
            var crudRepo = _unity.Resolve<CrudRepositoryBase>();
            var uow = _unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
          var items = crudRepo.GetByPage<billing_payable>(searchParameters, "", false).ToList();
            var result = new List<SyncResult>();
            if (items.Count > 0)
            {
                var payableIds = items.Select(n => n.PAYABLE_ID).ToArray();
                var invoiceStatusList = crudRepo.GetByQuery<billing_invoice_status>(n => payableIds.Contains(n.INVOICE_ID) && n.INVOICE_TYPE == InvoiceType.Payable, true);
                var service = _unity.Resolve<IPayableService>();
                using (var transaction = uow.DataContext.Database.BeginTransaction())
                {
                    try
                    {

                        foreach (var payable in items)
                        {
                            service.Init(payable);
                            service.SetRelatedData(invoiceStatusList.Where(n => n.INVOICE_ID == payable.PAYABLE_ID).ToList());
                            try
                            {
                                service.Confirm();
                                _operationLogProcessor.Log(new OperationInfo()
                                {
                                    BussnessId = payable.PAYABLE_ID,
                                    OperationModule = OperationModule.PAYABLE,
                                    Operation = Operation.Examine
                                });
                            }
                            catch (Exception ex)
                            {
                                result.Add(new SyncResult { DATA_ID = payable.PAYABLE_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                                _operationLogProcessor.Log(new OperationInfo()
                                {
                                    BussnessId = payable.PAYABLE_ID,
                                    Status = OperationStatus.Failure,
                                    OperationModule = OperationModule.PAYABLE,
                                    Operation = Operation.Examine
                                });
                            }
                        }
                        uow.Commit(true);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback();
                        result.Clear();
                        foreach (var payable in items)
                        {
                            result.Add(new SyncResult { DATA_ID = payable.PAYABLE_ID, IS_OK = "N", ERROR_MSG = e.Message });
                        }
                    }
                }

            }

            return new BatchSyncResult { SUCCEED_COUNT = items.Count - result.Count, FAILED_LIST = result };
        }

        /// <summary>
        /// Writes one billing_operation row for the current login user. The container is resolved
        /// from wh only when no unity is passed. Because wh is passed by ref, it may be filled in
        /// there, and that value then supplies WH_ID.
        /// </summary>
        public void BillingOperation(string billingid, string operationtype, string operationstatus, string operationname, string operationlog, bool isCommit = false, IWmsWorkContext unity = null, WHConfigQueryDTO wh = null, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap = null, bool isWrapCommit = false)
        {
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }


            var dao = unity.Resolve<CrudRepository<billing_operation>>();

            var uow = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();



            DTO_LOGIN_USER_INFO info = UserContext.GetLoginUser();

            var item = new billing_operation();
            item.BILLING_ID = billingid;
            // The "N" format gives 32 hex digits with no hyphens.
            item.OPERATION_ID = Guid.NewGuid().ToString("N");
            item.OPERATION_USER = info.UserID;
            item.OPERATION_USER_NAME = info.UserName;
            item.OPERATION_TYPE = operationtype;
            item.OPERATION_DATE = DateTime.Now;
            // An empty or null status falls back to the localized resource text.
            item.OPERATION_STATUS = string.IsNullOrEmpty(operationstatus) ? C.R("VAS_000002") : operationstatus;
            item.OPERATION_NAME = operationname;
            // The operation name is prefixed in 【】 brackets before the length check. Example: a
            // 10-character name and a 195-character log make 207 characters, which are cut to 200,
            // so the end of operationlog is lost.
            item.OPERATION_LOG = $"【{operationname}】{operationlog}";
            item.WH_ID = wh == null ? string.Empty : wh.WH_GID;
            if (item.OPERATION_LOG.Length > 200)
            {
                item.OPERATION_LOG = item.OPERATION_LOG.Substring(0, 200);
            }

            // The wrap receives the row only when it is supplied and isWrapCommit is true.
            // Otherwise the repository inserts it, even when a wrap was passed.
            if (unitOfWorkWrap != null && isWrapCommit)
            {
                unitOfWorkWrap.Insert(item);
            }
            else
            {
                dao.Insert(item);
            }

            // Without isCommit, this method never commits, so saving the row is left to the caller
            // or the wrap.
            if (isCommit)
            {
                uow.Commit(true);
            }




        }



        /// <summary>
        /// Deletes every payable, then every receivable, that matches the order and business type.
        /// Each record is passed to Init before Delete. This method opens no transaction and does
        /// not commit.
        /// </summary>
        public void DeleteBillingInvoice(string orderId, string businessType)
        {
            _orderId = orderId;
            _businessTypeCode = businessType;
            _ipayableService = _unity.Resolve<IPayableService>();
            _ireceivableService = _unity.Resolve<IReceivableService>();
            // The business type lookup is stored in a field so later code, such as the log message
            // in SendDeleteReceivableMessage, can turn the code into a display name.
            _businessType = new SysCodeSetting(SysCodeSetting.BUSINESS_TYPE, _unity);
            _payables = _ipayableService.SearchByOrderIdAndBusinessType(orderId, _businessTypeCode);
            if (_payables.Count > 0)
            {
                foreach (var item in _payables)
                {
                    _ipayableService.Init(item);
                    _ipayableService.Delete(item.PAYABLE_ID);
                }
            }

            _receivables = _ireceivableService.SearchByOrderIdAndBusinessType(orderId, _businessTypeCode);

            if (_receivables.Count > 0)
            {
                foreach (var item in _receivables)
                {
                    _ireceivableService.Init(item);
                    _ireceivableService.Delete(item.RECEIVABLE_ID);
                }
            }
        }




        /// <summary>
        /// Sends a message only for receivables flagged IS_EDI_SYNC_OMS "Y". Any failure is logged
        /// with the business type name, order id and error message, and it is not rethrown.
        /// </summary>
        private void SendDeleteReceivableMessage()
        {
            try
            {
                // This is a deferred query, so it is evaluated once by Any and again by Select.
                var receivableIds = BillingReceivables.Where(n => "Y" == n.IS_EDI_SYNC_OMS);
                if (receivableIds.Any())
                {
                    _ireceivableService.SendMessage(receivableIds.Select(n => n.RECEIVABLE_ID).ToList());
                }
            }
            catch (Exception e)
            {

                LogEx.LogInfo(string.Format(C.R("BillingService_000187"), _businessType.GetDetailName(_businessTypeCode), _orderId, e.Message));

            }
        }

        /// <summary>
        /// Each receivable runs in its own transaction, so one row's failure does not undo rows
        /// already committed. Rows are loaded with change tracking, unlike the recalculate methods.
        /// </summary>
        public List<SyncResult> CancelChargeback(List<string> receivableIds)
        {
            var unity = UnityTool.GetUnityContainer();
            var result = new List<SyncResult>();
            var uow = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var detail = new BillingReceivableDetailRefresh(unity);
            var data = uow.DataContext.billing_receivable.Where(w => receivableIds.Contains(w.RECEIVABLE_ID)).ToList();
            foreach (var row in data)
            {
                // The transaction is opened per row and is always disposed in the finally block,
                // whether the row succeeds or fails.
                var trans = uow.DataContext.Database.BeginTransaction();
                try
                {
                    detail.Init(row);
                    detail.CancelChargeback();
                    trans.Commit();
                    result.Add(new SyncResult { IS_OK = "Y", DATA_ID = row.RECEIVABLE_ID });
                }
                catch (Exception e)
                {
                    try
                    {
                        // The unit of work is reset before rollback, presumably so changes left by
                        // the failed row are not saved along with a later row. Errors during this
                        // cleanup are logged at debug level only, so the row is still reported
                        // with its original error.
                        uow.Reset();
                        trans.Rollback();
                    }
                    catch (Exception err)
                    {
                        LogEx.LogDebug(err.Message);
                    }
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = row.RECEIVABLE_ID, ERROR_MSG = e.Message });
                }
                finally
                {
                    trans.Dispose();
                }
            }
            
            return result;
        }
    }
}
