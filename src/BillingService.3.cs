/*
 * Runs billing bill work for payables and receivables: moving payables through their processing
 * statuses, recalculating bill totals from their detail lines, saving extra charges onto a
 * receivable, and sending change and delete messages. Status changes and extra charges write
 * through the shared unit of work or the UnitOfWorkWrap and are committed at the end of each call.
 * Total recalculation commits once per bill. Event-log records are queued in the same wrapper as
 * the data they describe, so they are saved in that commit. Carrier data refresh and OMS delete
 * notices run after the data work.
 */
using Quantum.Applications.PagingModel;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Repositorty;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other.BillingManagment;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.BillingManage;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 账单服务
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// Used only to send delete notices for payables already synced to OMS.
        /// </summary>
        private IPayableService _ipayableService;
        private IReceivableService _ireceivableService;
        /// <summary>
        /// Repository for the payable queries and updates in UpdatePayableStatus and for the paged
        /// billing_table query.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Stays null until SetOptions is called.
        /// </summary>
        private BillOptions options = null;

        /// <summary>
        ///  工作单元
        /// </summary>
        public UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWork
        {
            // Returns whatever _unitOfWork currently holds; SaveAttachCost replaces it with a
            // newly resolved instance, so reads after that call see the new one.
            get
            {
                return _unitOfWork;
            }
        }


        /// <summary>
        ///  账单管理费用商务状态变更
        /// </summary>
        /// <param name="Ids"></param>
        /// <param name="status"></param>
        /// <param name="forward"></param>
        public void UpdatePayableStatus(List<string> Ids, int status, bool forward)
        {
            // Ids that match no payable are skipped without error.
            var user = UserContext.GetLoginUser();
            var list = _repo.GetByQuery<billing_payable>(ro => Ids.Contains(ro.PAYABLE_ID), true, false);
            foreach (var payable in list)
            {
                SendPreStandardBeginEventLog(payable,status,forward);

                // Finds the status-history row for the target status; ToList()[0] throws when no
                // such row exists, so each payable must already have one.
                var invoicestatus = _repo.GetByQuery<billing_invoice_status>(q => q.INVOICE_ID == payable.PAYABLE_ID && q.STATUS == status).ToList()[0];

                if (forward)
                {
                    // Forward moves are only allowed from New to Processing and from Processing to
                    // Complete. A failure throws inside the loop, so the commit below is never
                    // reached.
                    if (status == ProcessStatus.Processing && payable.STATUS != ProcessStatus.New)
                    {
                        throw new Exception($"{payable.PAYABLE_ID + "," + C.R("BillingService_000006")}");
                    }
                    if (status == ProcessStatus.Complete && payable.STATUS != ProcessStatus.Processing)
                    {
                        throw new Exception($"{payable.PAYABLE_ID + "," + C.R("BillingService_000010")}");
                    }
                    // Stamps the forward step's history row with who ran it and when.
                    invoicestatus.EXECUTE_DATE = DateTime.Now;
                    invoicestatus.EXECUTE_BY = user.UserID;
                    AutoFillModelData(invoicestatus);
                }
                else
                {
                    // A backward move to New requires the payable to be in Processing now.
                    if (status == ProcessStatus.New && payable.STATUS != ProcessStatus.Processing)
                    {
                        throw new Exception($"{payable.PAYABLE_ID + "," + C.R("BillingService_000010")}");
                    }

                    // Going back uses the history row whose STATUS is ten above the target, not
                    // the row found above, and clears its execute stamp.
                    invoicestatus = _unity.CR(_billingInvoiceStatusCrud).GetByQuery(q => q.INVOICE_ID == payable.PAYABLE_ID && q.STATUS == status + 10, true, false).ToList()[0];
                    invoicestatus.EXECUTE_DATE = null;
                    invoicestatus.EXECUTE_BY = null;
                    this.AutoFillModelData(invoicestatus);
                }
                // Writes the old and new status to the log before STATUS is overwritten on the
                // next line.
                _operationLogProcessor.UdfLog(new UdfOperationInfo() { BussnessId = payable.PAYABLE_ID, OperationModule = OperationModule.PAYABLE, OperationLog = string.Format("#状态变更##原状态#:{0}#变更后状态#:{1}", payable.STATUS, status) });
                payable.STATUS = status;
                payable.UPDATED_BY = user.UserID;
                payable.UPDATED_DATE = DateTime.Now;
                _repo.Update(payable);
                this.AutoFillModelData(invoicestatus);

                // Queues the audit event in UnitOfWorkWrap so it is saved in the same commit as
                // the status change.
                SaveMessage(payable.PAYABLE_ID);
            }
            // Commits through the service's own unit of work when _isCommit is set; otherwise
            // commits the shared wrapper.
            if (_isCommit)
            {
                _unitOfWork.Commit(true);
            }
            else
            {
                UnitOfWorkWrap.Commit();
            }
            // Carrier data refresh starts only after the commit has succeeded.
            SendMessage(_unity);
        }

        public bool IsCarrierReview => CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10230", null, false);
        

        public static void SendMessage(IWmsWorkContext unity)
        {
            // Hands the carrier refresh to TaskContextWithWh.RunAsync with the warehouse context
            // taken from unity.
            new TaskContextWithWh(unity).RunAsync(context => {
                SysConfigService.UpdateCarrierHthybrid(context);
            });

        }

        private void SaveMessage(string payableId)
        {
            // The event payload carries the payable id and the current warehouse id; the payable
            // id is also passed as the record's business key.
            var message = mqTool.GenerateEventLog("WMS", C.R(StandardPostEventCode.BILLING_PAYABLE_AUDIT.GetDescription()),
     new { payableID = payableId, whGid = CommonMethod.GetWhGid(_unity) }, payableId, "");
            UnitOfWorkWrap.Insert(message);
        }

        /// <summary>
        ///  更新应收账单总计
        /// </summary>
        /// <param name="id"></param>
        public void UpdateReceivableTotal(string id)
        {
            // Sums every detail line of the receivable into its header. For example, lines charged
            // 10 and 15.5 give a TOTAL_RECEIVABLE_CHARGE of 25.5; null values are skipped by Sum.
            var receivable = _unity.CR(_billingReceivableCrud).GetByID(id);
            var receivableDetails = _unity.CR(_billingReceivableDetailCrud).GetByQuery(ro => ro.RECEIVABLE_ID == id, true, false);
            receivable.TOTAL_RECEIVABLE_CHARGE = receivableDetails.Select(scl => scl.RECEIVABLE_CHARGE).Sum();
            receivable.TOTAL_ORIGINAL_BILLING_QTY = receivableDetails.Select(n => n.ORIGINAL_BILLING_QTY).Sum();
            // A null quantity sum is stored as 0.
            receivable.TOTAL_BILLING_QTY = receivableDetails.Select(n => n.BILLING_QTY).Sum().GetValueOrDefault();
            receivable.TOTAL_TAX_CHARGE = receivableDetails.Select(n => n.TAX_CHARGE).Sum();

            _operationLogProcessor.UdfLog(new UdfOperationInfo() { BussnessId = receivable.RECEIVABLE_ID, OperationModule = OperationModule.RECEIVABLE, OperationLog = "#BillingService_000061#" });
            // Commits after each single bill, so RegetFeeAmt commits once for every id it
            // processes.
            _unity.CR(this._unitOfWork).Commit(true);
        }

        /// <summary>
        /// 更新应付账单总计
        /// </summary>
        /// <param name="id"></param>
        public void UpdatePayableTotal(string id)
        {
            // Same recalculation as UpdateReceivableTotal, but no tax total is kept for payables.
            var payable = _unity.CR(_billingPayableCrud).GetByID(id);
            var payableDetails = _unity.CR(_billingPayableDetailCrud).GetByQuery(ro => ro.PAYABLE_ID == id, true, false);
            payable.TOTAL_RPAYABLE_CHARGE = payableDetails.Select(scl => scl.PAYABLE_CHARGE).Sum();
            payable.TOTAL_ORIGINAL_BILLING_QTY = payableDetails.Select(n => n.ORIGINAL_BILLING_QTY).Sum();
            payable.TOTAL_BILLING_QTY = payableDetails.Select(n => n.BILLING_QTY).Sum().GetValueOrDefault();

            _operationLogProcessor.UdfLog(new UdfOperationInfo() { BussnessId = id, OperationModule = OperationModule.PAYABLE, OperationLog = "#BillingService_000062#" });
            _unity.CR(this._unitOfWork).Commit(true);
        }

        /// <summary>
        /// Gets the fee totals again from the detail lines (UpdateReceivableTotal /
        /// UpdatePayableTotal) for the bills of a billing order and business type whose STATUS is
        /// one of statuses: receivables when isReceivable, otherwise payables.
        /// </summary>
        public void RegetFeeAmt(List<decimal> statuses, string billingOrderId, string businessType, bool isReceivable)
        {
            if (isReceivable)
            {
                // The status filter uses decimal values because STATUS is compared directly with
                // the list. An empty list matches no bill.
                var ids = _unity.CR(_billingReceivableCrud).GetByQuery(q => q.BILLING_ORDER_ID == billingOrderId && q.BILLING_BUSINESS_TYPE_SC == businessType && statuses.Contains(q.STATUS), true, false).Select(q => q.RECEIVABLE_ID).ToList();
                ids.ForEach(UpdateReceivableTotal);
            }
            else
            {
                var ids = _unity.CR(_billingPayableCrud).GetByQuery(q => q.BILLING_ORDER_ID == billingOrderId && q.BILLING_BUSINESS_TYPE_SC == businessType && statuses.Contains(q.STATUS), true, false).Select(q => q.PAYABLE_ID).ToList();
                ids.ForEach(UpdatePayableTotal);
            }
        }

        /// <summary>
        ///  保存附加费用
        ///  返回 总金额,实际总金额
        /// </summary>
        /// <param name="id"></param>
        /// <param name="extraCosts"></param>
        public SyncResult SaveAttachCost(string id, string invoiceNo, List<CostInfoQueryDTO> extraCosts)
        {
            decimal amount = 0;
            decimal truePrice = 0;
            var crudRepository = _unity.Resolve<CrudRepositoryBase>();
            this._unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The delete and the insert below share one database transaction, so a failure rolls
            // back both.
            var dbtransaction = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                //加入优惠费用
                crudRepository.Delete<billing_receivable_detail>(d => d.RECEIVABLE_ID == id && d.IS_SYS == "N");
                // Flushes the delete first so the detail query below sees only the system lines
                // that remain.
                this._unitOfWork.Commit(true);

                var receivable = crudRepository.Get<billing_receivable>(q => q.RECEIVABLE_ID == id, false);
                // When no extra costs are given, the header totals are not recalculated here; only
                // the delete and the invoice number apply.
                if (extraCosts != null && extraCosts.Count > 0)
                {
                    var receivableFees = crudRepository.GetByQuery<billing_receivable_detail>(n => n.RECEIVABLE_ID == id, true, false);
                    // New lines continue after the highest remaining LINE_ID. For example, a
                    // maximum of 3 gives 4, 5 and so on; with no remaining lines they start at 1.
                    var lineid = receivableFees == null || !receivableFees.Any() ? 1 : receivableFees.Max(m => m.LINE_ID) + 1;
                    var details = WmsAutoMapper.Mapper.Map<List<CostInfoQueryDTO>, List<billing_receivable_detail>>(extraCosts);
                    foreach (var item in details)
                    {
                        item.RECEIVABLE_ID = receivable.RECEIVABLE_ID;
                        item.RECEIVABLE_STATUS_SC = ProcessStatus.New.ToString();
                        item.IS_SYS = "N";
                        item.LINE_ID = lineid++;
                        this.AutoFillModelData(item);
                    }
                    // The new header total is the remaining lines plus the new ones, added
                    // together in memory instead of read back from the database.
                    receivable.TOTAL_RECEIVABLE_CHARGE = receivableFees.Select(s => s.RECEIVABLE_CHARGE).Sum() + details.Select(s => s.RECEIVABLE_CHARGE).Sum();
                    receivable.TOTAL_TAX_CHARGE = receivableFees.Select(s => s.TAX_CHARGE).Sum() + details.Select(s => s.TAX_CHARGE).Sum();
                    //如果优惠费用列表有费用，则保存优惠费用，更新主数据
                    if (details.Any())
                    {
                        crudRepository.BatchInsert(details.ToArray());
                        crudRepository.Update(receivable);
                    }
                }

                // A null or empty invoiceNo leaves the existing invoice number unchanged.
                if (!string.IsNullOrEmpty(invoiceNo))
                {
                    receivable.INVOICE_NO = invoiceNo;
                }
                //提交事务
                this._unitOfWork.Commit(true);

                // 提交新的事务
                dbtransaction.Commit();

                //计算实际金额
                var rpid = receivable.RECEIVABLE_UDF6;
                // Receivables that share the same RECEIVABLE_UDF6 value are grouped. amount is the
                // sum of their header charges, with nulls treated as 0.
                var cal = crudRepository.GetByQuery<billing_receivable>(q => q.RECEIVABLE_UDF6 == rpid, true, false);
                amount = cal.Select(s => s.TOTAL_RECEIVABLE_CHARGE).Sum() ?? 0;

                var receivableIds = cal.Select(c => c.RECEIVABLE_ID).Distinct().ToList();
                // Takes the discount-type lines across that whole group and adds up price times
                // quantity. A line whose price or quantity is null is left out.
                truePrice = crudRepository.GetByQuery<billing_receivable_detail>(c => receivableIds.Contains(c.RECEIVABLE_ID) && c.CHARGE_TYPE_SC == "优惠费用", true, false)
                   .Select(s => s.BILLING_PRICE * s.BILLING_QTY)
                  .Sum() ?? 0;
            }
            catch (Exception ex)
            {
                try
                {
                    // A failed rollback is only logged at debug level, so the caller still gets
                    // the original error message.
                    dbtransaction.Rollback();
                }
                catch (Exception subEx)
                {
                    LogEx.LogDebug(subEx.Message);
                }
                return new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message };
            }
            // DATA is "amount,-discount", each with six decimals. For example, amount 120.5 and
            // discount 20 give "120.500000,-20.000000".
            return new SyncResult() { IS_OK = "Y", DATA = amount.ToString("#0.000000") + "," + ((-1) * truePrice).ToString("#0.000000") };
        }

        public List<billing_payable> BillingPayables { get => _payables; }

        public List<billing_receivable> BillingReceivables { get => _receivables; }
        /// <summary>
        /// 发送删除账单消息
        /// </summary>
        public void SendMessageForDeleteBillingInvoice()
        {
            // The payable notice runs first; its errors are only logged, so the receivable notice
            // is always attempted.
            SendDeletePayableMessage();
            SendDeleteReceivableMessage();
        }

        /// <summary>
        /// 发送删除应付账单消息
        /// </summary>
        private void SendDeletePayableMessage()
        {
            try
            {
                // Only payables whose IS_EDI_SYNC_OMS is "Y" are sent. If none match, no call is
                // made.
                var syncedPayables = BillingPayables.Where(n => "Y" == n.IS_EDI_SYNC_OMS);
                if (syncedPayables.Any())
                {
                    _ipayableService.SendMessage(syncedPayables.Select(n => n.PAYABLE_ID).ToList());
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at info level with the business type name, the order id and
                // the message, and are not rethrown.
                LogEx.LogInfo($"{string.Format(C.R("BillingService_000187"), _businessType.GetDetailName(_businessTypeCode), _orderId, ex.Message)}");
            }
        }

        public void SetOptions(BillOptions options)
        {
            this.options = options;
        }

        public List<billing_table> QueryBillingTables(SearchParameters searchParameters)
        {
            // Returns one page of billing_table rows chosen by searchParameters, copied into a
            // list.
            var billingTables = this._repo.GetByPage<billing_table>(searchParameters, "", false);
            return billingTables.ToList();
        }
    }
}
