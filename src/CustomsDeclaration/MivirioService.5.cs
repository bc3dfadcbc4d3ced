/*
 * Handles two flows: building receipts from case LPN detail rows, and saving outbound shipping
 * orders that are then allocated and picked straight away. SaveReceipt locks each case id, loads
 * the matching lpn_detail rows into _lpnDetails, checks their owner, status and quantities, and
 * then passes the DTO to ReceiptAppService with UpdateLpnDetails registered as an extra step.
 * UpdateLpnDetails marks those same loaded rows as received, so SetLpnDetails must run before both
 * the checks and the creation. CreateShippingOrder and EditShippingOrder turn off auto-commit,
 * save the order, run AllocatedAndPicked on the service's cached related data, and commit once at
 * the end.
 */
using FunctionStatusProxyService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MivirioService : SCM.WMS7.Service.IService.CustomsDeclaration.IMivirioService
    {
        UnitOfWork<scmwmsContext> _unitOfWork;
        UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        List<string> _caseIds;
        /// <summary>
        /// Rows loaded by SetLpnDetails for the current SaveReceipt call; the checks read them and
        /// UpdateLpnDetails changes them in place.
        /// </summary>
        List<lpn_detail> _lpnDetails;
        /// <summary>
        /// Captured once when the service is built; its UserID is stamped on every LPN row that
        /// UpdateLpnDetails changes.
        /// </summary>
        DTO_LOGIN_USER_INFO _loginUser;
        public MivirioService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            _unity = unity;
            _unitOfWork = unitOfWork;
            _unitOfWorkWrap = unitOfWorkWrap;
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _loginUser = UserContext.GetLoginUser();
            // The same unit of work and wrapper are also stored under these second field names, so
            // both spellings point to the same instances.
            _unitofWork = unitOfWork;
            _unitofWorkWrap = unitOfWorkWrap;
            _whModel = _unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            cacheReceiptRelatedData = _unity.Resolve<CacheReceiptRelatedData>();
            cacheShippingOrderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
            cacheOwnerInfo = _unity.Resolve<Common.CacheOwnerInfo>();
            skuPackService = _unity.Resolve<ISkuPackService>();
        }
        #region 收货
        private void SetLpnDetails(List<string> caseIds)
        {
            // With an empty case list no rows load: the status and quantity checks then pass, but
            // the owner check fails unless the owner id is null.
            _lpnDetails = _repo.GetByQuery<lpn_detail>(n => caseIds.Contains(n.CASE_ID), true);
        }

        private void CheckLpnDetailStatus(int status)
        {
            // Every loaded row must have the given status; the message lists each failing case id
            // once, so rows A, A, B with B wrong report only "B".
            if (_lpnDetails.Any(n => n.STATUS != status))
            {
                var caseIdsHasError = string.Join(",", _lpnDetails.Where(n => n.STATUS != status).Select(n => n.CASE_ID).Distinct());
                throw new BusinessException(C.R("LPN_DETAIL") + "-" + C.R("CASE_ID") + "-" + caseIdsHasError + ",非开放状态");
            }
        }

        private void CheckLpnDetailOwner(string ownerId)
        {
            var ownerIds = _lpnDetails.Select(n => n.OWNER_ID).Distinct();
            // Passes only when exactly one distinct owner exists and it equals ownerId: owners {X,
            // Y} fail on the count, and {X} against Y fails on the comparison.
            if (ownerIds.Count() > 1 || ownerIds.FirstOrDefault() != ownerId)
            {
                throw new BusinessException(C.R("LPN_DETAIL") + "-" + C.R("CASE_ID") + "-" + C.R("OWNER_ID") + ",不一致");
            }
        }
        private void CheckLpnDetailQty(ReceiptEditDTO editDTO)
        {
            // The loop runs over LPN groups, so a receipt line whose case and SKU have no LPN rows
            // is not compared here.
            var lpnDetailGroup = _lpnDetails.GroupBy(n => new { n.CASE_ID, n.SKU_ID });

            foreach (var lpnDetail in lpnDetailGroup)
            {
                var qty = lpnDetail.Sum(n => n.QTY);
                var expectedQty = editDTO.ReceiptDetailList.Where(n => n.SKU_ID == lpnDetail.Key.SKU_ID && n.CASE_ID == lpnDetail.Key.CASE_ID).Sum(n => n.EXPECTED_QTY);

                // Example: case C1 with SKU S1 has LPN rows of 3 and 2, giving 5; if the matching
                // receipt lines expect only 4 in total, this throws.
                if (qty != expectedQty)
                {
                    throw new BusinessException(lpnDetail.Key.SKU_ID + "-" + lpnDetail.Key.CASE_ID + ",数据不匹配");
                }
            }
        }
        public string SaveReceipt(ReceiptEditDTO editDTO, bool isIgnoredCheckCaseStatus)
        {
            var caseIds = editDTO.ReceiptDetailList.Select(n => n.CASE_ID).Distinct().ToList();
            //加锁

            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("SaveReceipt");
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                foreach (var caseId in caseIds)
                {
                    // Cases are locked one after another in the order they first appear in the
                    // receipt lines; the finally block disposes the lock manager even when a check
                    // throws.
                    lockManager.Init(caseId);
                    lockManager.Lock();
                }

                // Rows must be loaded before the checks, and any failed check throws
                // BusinessException before the receipt is created.
                SetLpnDetails(caseIds);
                CheckLpnDetailOwner(editDTO.OWNER_ID);
                if (!isIgnoredCheckCaseStatus)
                {
                    CheckLpnDetailStatus(EnumExtensions.Ordinal(SCM.WMS7.DTO.Enum.LpnDetailStatus.ReceiptOnly));
                }
                CheckLpnDetailQty(editDTO);
                //执行创建
                var receiptService = _unity.Resolve<ReceiptAppService>();

                // Receipt creation calls UpdateLpnDetails, which works on the _lpnDetails loaded
                // above rather than on the cache it is passed.
                receiptService.SetAdditionalProcess(new List<Action<CacheReceiptRelatedData>> { UpdateLpnDetails });
                receiptService.CreateReceiptAsPossible(new List<ReceiptEditDTO> { editDTO }, "new");
            }
            finally
            {
                lockManager?.Dispose();
            }
            // The id is read back from editDTO, so it is whatever value the DTO holds after
            // CreateReceiptAsPossible.
            return editDTO.RECEIPT_ID;
        }

        public void UpdateLpnDetails(CacheReceiptRelatedData releatedData)
        {
            var newStatus = EnumExtensions.Ordinal(SCM.WMS7.DTO.Enum.LpnDetailStatus.Receipt);
            var currentTime = DateTime.Now;
            // All loaded rows get the Receipt status and share one timestamp.
            foreach (var lpnDetail in _lpnDetails)
            {
                lpnDetail.STATUS = newStatus;
                lpnDetail.UPDATED_BY = _loginUser.UserID;
                lpnDetail.UPDATED_DATE = currentTime;
            }
        }

        #endregion 收货
        #region 出库

        public string CreateShippingOrder(ShippingOrderEditDTO order)
        {
            var shippingOrderService = _unity.Resolve<IShippingOrderService>();
            // With auto-commit off, order creation, allocation and picking stay pending until the
            // single Commit at the end.
            shippingOrderService.SetIsAutoCommit(false);

            var shippingOrderId = shippingOrderService.CreateOrder(FullOrderInfo(order));
            var shippingRelatedData = shippingOrderService.GetShippingrRelatedData();
            AllocatedAndPicked(shippingOrderId, shippingRelatedData);
            shippingOrderService.SetIsAutoCommit(true);
            shippingOrderService.Commit();
            return shippingOrderId;
        }

        private void AllocatedAndPicked(string shippingOrderId, CacheShippingOrderRelatedData shippingRelatedData)
        {
            shippingRelatedData.Register(shippingOrderId);
            var details = shippingRelatedData.GetDetails();
            // An order with no detail lines is saved but skips allocation and picking.
            if (details.Count == 0)
            {
                return;
            }

            var orderLineIds = details.Select(n => n.LINE_ID).ToList();
            var skuIds = details.Select(n => n.SKU_ID).Distinct().ToArray();
            if (shippingRelatedData.GetOrder() != null)
            {
                var cacheOwner = _unity.Resolve<CacheOwnerInfo>();
                var cacheRule = _unity.Resolve<CacheRuleInfo>();
                // SKU and allocation-rule data are cached for SKU_OWNER_ID, or for OWNER_ID when
                // that is null.
                cacheOwner.CacheOutboundSkuInfos(shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, skuIds);
                cacheOwner.CacheAllocateRuleInfo(cacheRule, shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, skuIds);
                // Gives at most one entry, the order's highest pick SEQ_NO, with a null maximum
                // stored as 0.
                var pickDetailMaxSeqNo = _repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, false).GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => new { SHIPPING_ORDER_ID = n.Key, SEQ_NO = n.Max(m => m.SEQ_NO) }).ToList().ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());
                shippingRelatedData.InitData(null, null, null, null, null, null, null, null, null, _repo.GetByQuery<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(n.LINE_ID), true), null, pickDetailMaxSeqNo, null, null);
            }

            var allocationProcessor = _unity.Resolve<AllocationProcessor>();
            var pickProcessor = _unity.Resolve<PickProcessor>();
            allocationProcessor.DisabledAutoCommit();
            pickProcessor.DisabledAutoCommit();

            //设置订单行分配量
            Dictionary<decimal, decimal?> processorData = details.GroupBy(n => n.LINE_ID).ToDictionary(n => n.Key, n => n.Sum(a => a.ORDER_QTY - a.ALLOCATED_QTY - a.PICKED_QTY - a.SHIPPED_QTY));
            allocationProcessor.SetRelatedData(shippingRelatedData);
            allocationProcessor.SkipStep = DTO.Enum.OrderOptionStep.Pick;
            allocationProcessor.IsUsedNewUpdateOrder = true;
            ((OutboundFlowAbstratorProcessor)allocationProcessor).SetOptions(new ShippingOrderOptions { IsCheckOrderStatus = false });

            pickProcessor.SetRelatedData(shippingRelatedData);
            pickProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true, IsCheckOrderStatus = false });
            pickProcessor.SkipStep = DTO.Enum.OrderOptionStep.Pick;
            pickProcessor.SetIsProcessIgnoreStatus(true);
            pickProcessor.IsUsedNewUpdateOrder = true;
            // Allocation must run first, because its PickDetails become the pick processor's
            // input.
            allocationProcessor.SetProcessData(processorData);
            allocationProcessor.Exceute(shippingOrderId);
            pickProcessor.SetProcessData(allocationProcessor.PickDetails);
            pickProcessor.Exceute(shippingOrderId);
        }

        #endregion 出库

        public void EditShippingOrder(ShippingOrderEditDTO order)
        {
            var shippingOrderService = _unity.Resolve<IShippingOrderService>();
            // Unlike CreateShippingOrder, this also blocks commits on the wrapper before the edit
            // is saved.
            _unitOfWorkWrap.ProhibitCommit();
            shippingOrderService.SetIsAutoCommit(false);
            shippingOrderService.EditOrder(FullOrderInfo(order));
            var shippingRelatedData = shippingOrderService.GetShippingrRelatedData();
            AllocatedAndPicked(order.SHIPPING_ORDER_ID, shippingRelatedData);
            shippingOrderService.SetIsAutoCommit(true);
            shippingOrderService.Commit();
        }

        private ShippingOrderEditDTO FullOrderInfo(ShippingOrderEditDTO order)
        {
            // A null or empty source defaults to "FromEdi"; the same object is changed and
            // returned.
            if (string.IsNullOrEmpty(order.ORDER_FROM_SC))
                order.ORDER_FROM_SC = "FromEdi";
            return order;
        }
    }
}
