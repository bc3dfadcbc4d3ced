/*
 * Creates QC orders and their detail lines for a receipt in three flows, pre-QC, receiving QC and
 * putaway QC, by resolving the IQcProcessService registered under the flow key. Each public entry
 * point first hands the flow's source rows to the resolved service through its provider interface.
 * CreateQcDetails then takes a per-receipt lock, prohibits commits on the wrapper, runs the shared
 * NoCommit routine and commits once. The NoCommit and auto variants run inside the caller's unit
 * of work, and the auto variants are gated on receipt process flags or a system setting.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ReceiptQcAppService : IAppService
    {
        /// <summary>
        /// The work context serves as a locator: QC process services and the repository are
        /// resolved from it by key or type.
        /// </summary>
        private readonly IWmsWorkContext unity;
        private readonly UnitOfWork<scmwmsContext> unitOfWork;
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public ReceiptQcAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        public IWmsWorkContext Unity => unity;

        /// <summary>
        /// 自动创建上架质检
        /// 
        /// </summary>
        public void AutoCreatePutawayQcDetails(string receiptId, List<putaway_task_detail> tasks)
        {
            // When the receipt process does not enable both putaway and putaway QC, the call
            // returns without doing anything.
            if (IsAutoCreatePutawayQcDetails(receiptId))
            {
                CreatePutawayQcDetails(receiptId, tasks);
            }
        }

        /// <summary>
        /// 根据收货单号创建预检明细
        /// </summary>
        public void CreatePreQcDetails(string receiptId, List<receipt_detail> details = null)
        {
            (Unity.Resolve<IQcProcessService>(QcFlow.PreQc) as IPreQcProcessProvider).SetProcessData(details);
            // The cast uses as without a null check, so a service for PreQc that is not an
            // IPreQcProcessProvider makes the call throw; a null details list is passed on
            // unchanged.
            CreateQcDetails(receiptId, QcFlow.PreQc);
        }

        /// <summary>
        /// 根据上架单号创建上架质检
        /// </summary>
        public void CreatePutawayQcDetails(string receiptId, List<putaway_task_detail> tasks = null)
        {
            (Unity.Resolve<IQcProcessService>(QcFlow.PtQc) as IPutawayQcProcessProvider).SetProcessData(tasks);
            // Tasks default to null and are forwarded unchanged; locking and committing happen
            // inside CreateQcDetails.
            CreateQcDetails(receiptId, QcFlow.PtQc);
        }

        /// <summary>
        /// 根据收货质检记录表创建收货质检
        /// </summary>
        public void CreateRecivedQcDetails(string receiptId, List<receipt_detail_history> rdhs = null)
        {
            (Unity.Resolve<IQcProcessService>(QcFlow.Qc) as IReceivingQcProcessProvider).SetProcessData(rdhs);
            CreateQcDetails(receiptId, QcFlow.Qc);
        }


        /// <summary>
        /// 统一入口
        /// </summary>
        private void CreateQcDetails(string receiptId, string qcFlow, bool isAutoCreateOrder = true)
        {
            // Locks on the name CreateQc together with the receipt id under the RetryOneTimes
            // condition; the using block disposes the locker when the method ends, including when
            // it throws.
            using (
                var asyncLocker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                    "CreateQc", receiptId, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, null))
            {
                // The warehouse id is set on the locker before Lock is called.
                asyncLocker.SetWhId(CommonMethod.GetWhGid(unity));
                asyncLocker.Lock();
                // Commits are prohibited on the wrapper while the QC rows are built, and the
                // single Commit afterwards writes the order and details together.
                UnitOfWorkWrap.ProhibitCommit();
                // No task list is passed here, so the routine works from the data the public entry
                // point already set on the resolved service.
                AutoCreateReceivingQcDetailsNoCommit(receiptId, qcFlow, isAutoCreateOrder);
                this.Commit();
            }
        }

        /// <summary>
        /// 自动创建上架质检
        /// </summary>
        public void AutoCreatePutawayQcDetailsNoCommit(string receiptId, string qcFlow, bool isAutoCreateOrder = true, List<putaway_task_detail> putawayTaskDetails = null, bool setNoCheckDetailIsExist = false)
        {
            // Same gate as AutoCreatePutawayQcDetails, but nothing is locked or committed here;
            // the caller's unit of work carries the result.
            if (IsAutoCreatePutawayQcDetails(receiptId))
            {
                AutoCreateReceivingQcDetailsNoCommit(receiptId, qcFlow, isAutoCreateOrder, putawayTaskDetails,
                    setNoCheckDetailIsExist);
            }
        }

        /// <summary>
        /// 自动创建确收质检
        /// </summary>
        public void AutoCreateReceivingQcDetailsNoCommit(string receiptId, string qcFlow, bool isAutoCreateOrder = true, List<putaway_task_detail> tasks = null, bool setNoCheckDetailIsExist = false)
        {
            // Only putaway providers accept task rows: the null-conditional call skips this step
            // when the flow's service is not an IPutawayQcProcessProvider, and a null task list
            // keeps whatever data was set earlier.
            if (tasks != null)
            {
                (Unity.Resolve<IQcProcessService>(qcFlow) as IPutawayQcProcessProvider)?.SetProcessData(tasks);
            }
            var qcProcessService = Unity.Resolve<IQcProcessService>(qcFlow);
            // Init takes the receipt id and is called before Order is read and before Create or
            // CreateDetails.
            qcProcessService.Init(receiptId);

            if (setNoCheckDetailIsExist)
            {
                qcProcessService.SetNoCheckDetailIsExist();
            }
            // A QC order is created only when auto-creation is allowed and the service holds no
            // order yet, so a receipt that already has one does not get a second from this call.
            if (isAutoCreateOrder && qcProcessService.Order == null)
            {
                qcProcessService.Create();
            }
            qcProcessService.CreateDetails();
            // ResetOrderStatus runs last, after the detail lines have been created.
            qcProcessService.ResetOrderStatus();
        }

        /// <summary>
        /// 自动创建收货质检
        /// </summary>
        public void AutoCreateReceivingQcDetails(CacheReceiptRelatedData relatedData, List<receipt_detail_history> datas)
        {
            // Runs only when setting SYS-10004 is on for the receipt's owner and the cached order
            // process has receiving QC enabled; unlike the NoCommit routine it always creates a
            // missing order, and it neither locks nor commits.
            if (IsAutoCreateReceivingQcDetails(relatedData))
            {
                (Unity.Resolve<IQcProcessService>(QcFlow.Qc) as IReceivingQcProcessProvider).SetProcessData(datas);
                var qcProcessService = Unity.Resolve<IQcProcessService>(QcFlow.Qc);
                qcProcessService.Init(relatedData.OrderId);
                if (qcProcessService.Order == null)
                {
                    qcProcessService.Create();
                }
                qcProcessService.CreateDetails();
                qcProcessService.ResetOrderStatus();
            }
        }

        private bool IsAutoCreatePutawayQcDetails(string receiptId)
        {
            // Only when the receipt's process has both putaway and putaway QC on (as PutawayService checks).
            var rp = Unity.Resolve<CrudRepositoryBase>().GetByID<receipt_process>(receiptId);
            // A receipt with no receipt_process row gives false rather than an error, and both
            // flags must equal the exact string "Y".
            return rp != null && rp.IS_RECEIPT_PUTAWAY == "Y" && rp.IS_RECEIPT_PTQC == "Y";
        }

        private bool IsAutoCreateReceivingQcDetails(CacheReceiptRelatedData relatedData)
        {
            // The setting is checked first, and && stops before the order-process flag is read
            // when the setting is off.
            return CacheSysSetting.IsSettingSwitchOn(Unity, "SYS-10004", relatedData.GetOrder().OWNER_ID, false) && relatedData.GetOrderProcess().IS_RECEIPT_QC == "Y";
        }
    }
}
