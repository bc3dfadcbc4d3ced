using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.UnityExtend;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BrirarioService : IBrirarioService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private OutboundInfoService _outboundInfoService;
        private InvInfoService _InvInfoService;
        private receipt_detail_history _receipt_Detail_History;
        private vinv_lot_loc_lpn_case _inv_lot;
        private string _receiptid;

        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private List<ReceiptDetailHistoryEditDTO> _rdhs;
        private ReceiptDetailHistoryEditDTO _rdh;
        private InboundFunction _inboundfunction;

        /// <summary>
        /// Takes the work context and the services the fields hold from it (nothing set them); receiving by SKU
        /// skips the lines that the receipt processor does not receive either (received, cancelled, closed).
        /// </summary>
        public BrirarioService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _inboundfunction = unity.Resolve<InboundFunction>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _receiptProcessor = unity.Resolve<ReceiptService>();
            _noReceivingStatus = new List<int> { ReceiptStatus.Received, CommonStatus.Cancelled, CommonStatus.Closed };
        }

        private class DifferentOrderSameLocAndSku
        {
            public string shippingorderid;
            public string loc;
            public string lotattr01;
            public v_shipping_pick_list_by_menu fromShippingPickDetail;
            public shipping_pick_detail toShippingPickIdList;
            public shipping_order_detail shippingDetailQuery;
        }

        /// <summary>
        /// Allocates the given pick lines to the order and picks them at once: the order allocation processor makes the
        /// picks, the pick processor picks what it made (as the one-step picks in GarbetroService do).
        /// </summary>
        private void AllocateAndPick(List<ShippingPickDetailQueryDTO> picks, shipping_order order, shipping_order_detail detail)
        {
            var allocationProcessor = _unity.Resolve<global::SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor>();
            var pickProcessor = _unity.Resolve<global::SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor>();
            allocationProcessor.SetProcessData(picks);
            allocationProcessor.Exceute(order.SHIPPING_ORDER_ID);
            pickProcessor.SetProcessData(allocationProcessor.PickDetails);
            pickProcessor.Exceute(order.SHIPPING_ORDER_ID);
        }

        public v_shipping_pick_list_by_menu GetShippingPickDetailByQuery(string shippingorderid, string lotattr01, string loc, string skuid, WHConfigQueryDTO wh)
        {
            var differentOrderSameLocAndSku = new DifferentOrderSameLocAndSku
            {
                shippingorderid = shippingorderid,
                loc = loc,
                lotattr01 = lotattr01
            };
            _unity.Resolve<BaseInfoService>();
            // Same order already holds a status-10 pick at this location and lot: return it as is
            // and change nothing. The SKU_ID term limits each of these queries to the requested
            // skuid.
            v_shipping_pick_list_by_menu same_locDTO = _repo.GetByQuery<v_shipping_pick_list_by_menu>(s => s.SHIPPING_ORDER_ID.Equals(differentOrderSameLocAndSku.shippingorderid) && s.LOC.Equals(differentOrderSameLocAndSku.loc) && s.SKU_ID.Equals(skuid) && s.ORDER_STATUS_SC == 10 && s.LOT_ATTR01.Equals(lotattr01)).FirstOrDefault();
            if (same_locDTO != null)
            {
                return same_locDTO;
            }
            // Candidate donor: a status-10 pick on a different order at the same location and lot.
            // When one exists the two picks trade LOC, LOT, LPN_ID and CASE_ID instead of going
            // through reallocation.
            differentOrderSameLocAndSku.fromShippingPickDetail = _repo.GetByQuery<v_shipping_pick_list_by_menu>(s => s.ORDER_STATUS_SC == 10 && !s.SHIPPING_ORDER_ID.Equals(differentOrderSameLocAndSku.shippingorderid) && s.LOC.Equals(differentOrderSameLocAndSku.loc) && s.SKU_ID.Equals(skuid) && s.LOT_ATTR01.Equals(lotattr01)).FirstOrDefault();
            // The target pick belongs to the requesting order at this location, with no lot
            // filter. Without one there is nothing to reassign, so the method fails before any
            // transaction is opened.
            differentOrderSameLocAndSku.toShippingPickIdList = _repo.GetByQuery<shipping_pick_detail>(s => s.LOC.Equals(loc) && s.SKU_ID.Equals(skuid) && s.ORDER_STATUS_SC == 10 && s.SHIPPING_ORDER_ID.Equals(shippingorderid)).FirstOrDefault();
            if (differentOrderSameLocAndSku.toShippingPickIdList == null)
            {
                throw new Exception("订单无库存");
            }
            using (IDbContextTransaction t = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    if (differentOrderSameLocAndSku.fromShippingPickDetail != null)
                    {
                        //直接替换
                        var Update_fromShippingPickDetail = _repo.GetByQuery<shipping_pick_detail>(s => s.SHIPPING_ORDER_ID.Equals(differentOrderSameLocAndSku.fromShippingPickDetail.SHIPPING_ORDER_ID) && s.ORDER_LINE_ID.ToString().Equals(differentOrderSameLocAndSku.fromShippingPickDetail.ORDER_LINE_ID.ToString()) && s.LOT.Equals(differentOrderSameLocAndSku.fromShippingPickDetail.LOT)).FirstOrDefault();
                        Update_fromShippingPickDetail.LOC = differentOrderSameLocAndSku.toShippingPickIdList.LOC;
                        Update_fromShippingPickDetail.LOT = differentOrderSameLocAndSku.toShippingPickIdList.LOT;
                        Update_fromShippingPickDetail.LPN_ID = differentOrderSameLocAndSku.toShippingPickIdList.LPN_ID;
                        Update_fromShippingPickDetail.CASE_ID = differentOrderSameLocAndSku.toShippingPickIdList.CASE_ID;
                        // fromShippingPickDetail is the view row read before the update, so the
                        // target takes the donor's original location, lot, LPN and case. It does
                        // not pick up the values just written onto the donor entity.
                        differentOrderSameLocAndSku.toShippingPickIdList.LOC = differentOrderSameLocAndSku.fromShippingPickDetail.LOC;
                        differentOrderSameLocAndSku.toShippingPickIdList.LOT = differentOrderSameLocAndSku.fromShippingPickDetail.LOT;
                        differentOrderSameLocAndSku.toShippingPickIdList.LPN_ID = differentOrderSameLocAndSku.fromShippingPickDetail.LPN_ID;
                        differentOrderSameLocAndSku.toShippingPickIdList.CASE_ID = differentOrderSameLocAndSku.fromShippingPickDetail.CASE_ID;
                        _repo.Update(Update_fromShippingPickDetail);
                        _repo.Update(differentOrderSameLocAndSku.toShippingPickIdList);
                        _unitofWork.Commit();
                    }
                    else
                    {
                        // Reallocation path: no other order has a pick here, so the target's
                        // allocation is cancelled and the line is allocated again against
                        // inventory at this location and lot.
                        var shippingDetailQuery = new ShippingPickDetailQueryDTO();

                        var shippingOrder = _repo.GetByID<shipping_order>(differentOrderSameLocAndSku.shippingorderid);
                        differentOrderSameLocAndSku.shippingDetailQuery = _repo.GetByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID.Equals(differentOrderSameLocAndSku.toShippingPickIdList.SHIPPING_ORDER_ID) && s.LINE_ID == differentOrderSameLocAndSku.toShippingPickIdList.ORDER_LINE_ID).FirstOrDefault();
                        if (differentOrderSameLocAndSku.shippingDetailQuery != null)
                        {
                            var invdetail = _repo.GetByQuery<vinventory>(s => s.LOT_ATTR01.Equals(differentOrderSameLocAndSku.lotattr01) && s.SKU_ID.Equals(differentOrderSameLocAndSku.shippingDetailQuery.SKU_ID) && s.OWNER_ID.Equals(differentOrderSameLocAndSku.shippingDetailQuery.OWNER_ID) && s.LOC.Equals(differentOrderSameLocAndSku.loc)).FirstOrDefault();
                            if (invdetail == null)
                            {
                                throw new Exception("订单无库存");
                            }
                            OutboundFunction outboundFunction = _unity.Resolve<OutboundFunction>();
                            var shippingpick = _repo.GetByID<shipping_pick_detail>(differentOrderSameLocAndSku.toShippingPickIdList.PICK_ID);

                            // The cancellation is committed to the unit of work before IS_OK is
                            // checked. An "N" result throws, and the outer catch rolls back the
                            // open transaction.
                            var ret = outboundFunction.ExecuteCancelAllocate(_unity, _unitofWork, shippingpick, UserContext.GetLoginUser().UserID);
                            _unitofWork.Commit();
                            if (ret.IS_OK == "N")
                            {
                                throw new Exception(ret.ERROR_MSG);
                            }

                            shippingDetailQuery = AutoMapperTool.Map<vinventory, ShippingPickDetailQueryDTO>(invdetail);
                            shippingDetailQuery.WH_ID = differentOrderSameLocAndSku.shippingDetailQuery.WH_ID;
                            shippingDetailQuery.SHIPPING_ORDER_ID = differentOrderSameLocAndSku.shippingDetailQuery.SHIPPING_ORDER_ID;
                            shippingDetailQuery.ORDER_LINE_ID = differentOrderSameLocAndSku.shippingDetailQuery.LINE_ID;
                            shippingDetailQuery.OWNER_ID = differentOrderSameLocAndSku.shippingDetailQuery.OWNER_ID;
                            // Reuses the quantity that was allocated on the cancelled pick, so the
                            // new allocation covers the same amount. The cast fails if
                            // ALLOCATED_QTY is null.
                            shippingDetailQuery.ALLOCATED_QTY = (decimal)differentOrderSameLocAndSku.toShippingPickIdList.ALLOCATED_QTY;
                            shippingDetailQuery.SKU_ID = differentOrderSameLocAndSku.shippingDetailQuery.SKU_ID;
                            shippingDetailQuery.SKU_NAME = differentOrderSameLocAndSku.shippingDetailQuery.SKU_NAME;
                            shippingDetailQuery.TO_LOC = differentOrderSameLocAndSku.shippingDetailQuery.LOC;
                            shippingDetailQuery.TO_CASE_ID = differentOrderSameLocAndSku.shippingDetailQuery.CASE_ID;
                            shippingDetailQuery.TO_LPN_ID = differentOrderSameLocAndSku.shippingDetailQuery.LPN_ID;
                        }


                        // When the order line is not found, this still runs with an empty
                        // ShippingPickDetailQueryDTO and a null detail.
                        AllocateAndPick(new List<ShippingPickDetailQueryDTO>() { shippingDetailQuery }, shippingOrder, differentOrderSameLocAndSku.shippingDetailQuery);
                        _unitofWork.Commit();
                    }

                    // Both paths commit the unit of work before this point. The database
                    // transaction decides whether those writes persist.
                    t.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        t.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        throw ex2;
                    }
                    throw ex;
                }
                finally
                {
                    if (t != null)
                    {
                        t.Dispose();
                    }
                }
            }
            // Reread through a fresh child scope for the warehouse, so the result comes from the
            // committed data and not from this context's tracked entities. No status-10 row for
            // the line and lot means reallocation did not produce a pick, and that is reported as
            // failure.
            using (IWorkContextScope scope = Service.Tools.UnityTool.GetCreateChildContainer(wh))
            {
                var same_locDTO1 = scope.Resolve<CrudRepositoryBase>().GetByQuery<v_shipping_pick_list_by_menu>(s => s.ORDER_LINE_ID.ToString().Equals(differentOrderSameLocAndSku.toShippingPickIdList.ORDER_LINE_ID.ToString()) && s.ORDER_STATUS_SC == 10 && s.SHIPPING_ORDER_ID.Equals(differentOrderSameLocAndSku.toShippingPickIdList.SHIPPING_ORDER_ID) && s.LOT_ATTR01.Equals(differentOrderSameLocAndSku.lotattr01)).FirstOrDefault();
                if (same_locDTO1 == null)
                {
                    throw new Exception($"订单{differentOrderSameLocAndSku.toShippingPickIdList.SHIPPING_ORDER_ID}重新分配失败");
                }
                return same_locDTO1;
            }
        }

        private DTO_LOGIN_USER_INFO LoginUser => Utility.GetLoginUser();
        private string _receiptId;
        private string _skuId;
        private bool _isReturnSkuReceivingInfo;
        private bool _isReceivingPrintByPack;
        public void SetParam(string receiptId, string skuId, bool isReturnSkuReceivingInfo, bool isReceivingPrintByPack)
        {
            _receiptId = receiptId;
            _skuId = skuId;
            _isReturnSkuReceivingInfo = isReturnSkuReceivingInfo;
            _isReceivingPrintByPack = isReceivingPrintByPack;
            // Changing receipt or SKU drops the cached receipt, details and lots. The lazy
            // properties below then reload for the new keys.
            Reset();
        }

        private void Reset()
        {
            _receipt = null;
            _details = null;
            _detailLots = null;
        }
        private receipt? _receipt;
        private List<receipt_detail>? _details;
        private List<receipt_detail_lot>? _detailLots;
        private receipt Receipt
        {
            get
            {
                if (_receipt is null)
                {
                    _receipt = _repo.GetByID<receipt>(_receiptId);
                }
                return _receipt;
            }
        }
        private List<receipt_detail> ReceiptDetail
        {
            get
            {
                if (_details is null)
                {
                    // Read without tracking, so these rows are snapshots. Any changes must be
                    // persisted by the receipt processor and not through this context.
                    _details = _unitofWork.DataContext.receipt_detail.AsNoTracking().Where(n => n.RECEIPT_ID == _receiptId && n.SKU_ID == _skuId).ToList();
                    // Prefers lines not yet fully received. If every line is Received or later,
                    // the whole set is kept, and CheckReceiptDetailStatus decides what can still
                    // be received.
                    var details = _details.Where(n => n.RECEIPT_STATUS_SC < ReceiptStatus.Received).ToList();
                    if (details.Any()) _details = details;
                }
                return _details;
            }
        }
        private List<receipt_detail_lot> ReceiptDetailLot
        {
            get
            {
                if (_detailLots is null)
                {
                    // Depends on _details having been loaded, so ReceiptDetail must be read first.
                    // The lots cover only the lines in the current, possibly filtered, detail set.
                    var lineIds = _details!.Select(n => n.LINE_ID).ToList();
                    _detailLots = _repo.GetByQuery<receipt_detail_lot>(n => n.RECEIPT_ID == _receiptId && lineIds.Contains(n.LINE_ID), true, false);
                }
                return _detailLots;
            }
        }
        private void CheckReceipt()
        {
            if (Receipt == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在"), C.R("RECEIPT_ID"), _receiptId));
            }
        }
        private void CheckReceiptDetail()
        {
            if (!ReceiptDetail.Any())
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在"), C.R("RECEIPT_ID"), _receiptId, C.R("SKU_ID"), _skuId));
            }
        }
        private void CheckReceiptDetailStatus()
        {
            // Narrows the cached details in place to lines whose status is not in
            // _noReceivingStatus. Receiving() then passes this narrowed list on.
            _details = _details.Where(n => !_noReceivingStatus.Contains(n.RECEIPT_STATUS_SC)).ToList();
            if (!_details.Any())
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]没有可以收货的数据"), C.R("RECEIPT_ID"), _receiptId, C.R("SKU_ID"), _skuId));
            }
        }

        private List<int> _noReceivingStatus;

        private NextNumGenService _nextNumberGenService;
        private WHConfigQueryDTO _whModel;

        /// <summary>
        /// The LPN number is generated before the transaction, so a failed receipt still consumes a
        /// number from the sequence. An LpnId the caller supplies is never replaced.
        /// </summary>
        public void ReceivingBySku(LotAttributeDTO skulot, decimal qty, ReceivingSkuDTO receivingInfo, string tolocid, string tolpnid)
        {
            //使用配置的自动生成LPN规则
            if (receivingInfo.AutoGenLpn && string.IsNullOrEmpty(receivingInfo.LpnId))
            {
                receivingInfo.LpnId = _nextNumberGenService.GenNextNumStr("LPN_ID", _whModel);
            }
            // Order matters: the checks load and filter the cached receipt and details, the
            // history DTO captures the quantity and pack info, and Receiving uses both inside this
            // transaction.
            using var t = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                CheckReceipt();
                CheckReceiptDetail();
                CheckReceiptDetailStatus();
                _rdhs = new List<ReceiptDetailHistoryEditDTO>();
                _receivingInfo = receivingInfo;
                _receiptQty = qty;
                BuildHistoryEditDto(skulot);
                Receiving();
                t.Commit();
            }
            catch (Exception ex)
            {
                // A rollback failure is only logged, so the original exception is the one that
                // reaches the caller.
                try
                {
                    t.Rollback();
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
                throw ex;
            }
        }

        private ReceivingSkuDTO _receivingInfo;
        private void BuildHistoryEditDto(LotAttributeDTO skulot)
        {
            _rdh = new ReceiptDetailHistoryEditDTO();
            DTO.AutoMapper.Extend(_rdh, skulot);
            _rdh.RECEIPT_ID = _receiptId;
            _rdh.RECEIVED_QTY = _receiptQty;
            _rdh.PACK_ID = _receivingInfo.PackId;
            _rdh.PACK_QTY = _receivingInfo.PackQty;
            _rdh.LPN_ID = _receivingInfo.LpnId;
        }

        private decimal _receiptQty;
        private ReceiptService _receiptProcessor;

        private void Receiving()
        {
            // The lock key is receipt plus SKU, scoped to the warehouse, with up to three retries.
            // It is released when the method returns, which is before the outer transaction
            // commits.
            using var receivingLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", _receiptId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, _skuId);
            receivingLock.SetWhId(_unity.GetWhGid());
            receivingLock.Lock();
            // Uses _receipt directly, so it relies on CheckReceipt having already loaded it.
            _receiptProcessor.Init(_receipt.RECEIPT_ID);
            _receiptProcessor.DetailReceiving(_details, _rdh);
        }


        public void AutoAddQcOrPutaway()
        {
            // Only lines actually recorded by the last DetailReceiving call are handed on. When
            // nothing was received, no QC or putaway task is created.
            if (_receiptProcessor.receivingInfo.Count > 0)
            {

                _inboundfunction.AutoAddQcOrPutaway(_receiptId, "",
                    "", _receiptProcessor.receivingInfo, null,
                    "RECEIVING", _whModel, _unity, _unitofWork);
            }
        }
#if CANNOT_COMPILE // never called; it runs MoveListForRF (BrirarioService.3), left out
        /// <summary>
        /// 移库评审
        /// </summary>
        public SyncResult MoveListNewBySku(List<InvMoveDTO> invmoves, WHConfigQueryDTO wh, string IsOnlyCreateOrder = "N", string IsToCaseInv = "N")
        {
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            //校验数据
            if (invmoves == null || !invmoves.Any())
            {
                return new SyncResult { IS_OK = "N", ERROR_MSG = C.R("CustomsDeclaration_000161") };
            }
            // Validation stops at the first failing move. Within a move, the code-table errors are
            // concatenated so that all of them are reported together.
            foreach (var invmove in invmoves)
            {
                var resolve = unity.Resolve<CrudRepositoryBase>();
                var errormsg = ""; var codetype = "";
                if (invmove.invmovedetailList == null || invmove.invmovedetailList.Count == 0)
                {
                    return new SyncResult { IS_OK = "N", ERROR_MSG = C.R("WebApiService_000278") };
                }       //移库明细不能为空
                if (!string.IsNullOrEmpty(invmove.moveModeSc))
                {
                    codetype = "MoveMode";
                    var movemode = resolve.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals(codetype) && c.SYS_CODE == invmove.moveModeSc && c.IS_ACTIVE.Equals("Y"));


                    // GetByQuery is dereferenced before the null test, so that test never stops a
                    // null result.
                    if (movemode.Count == 0 || movemode == null)
                    {
                        errormsg += C.R("WebApiService_000279") + invmove.moveModeSc + C.R("WebApiService_000280");
                    }               //移库模式： + invmove.MOVE_MODE_SC + “不存在或不为有效状态”
                }
                if (!string.IsNullOrEmpty(invmove.moveTypeSc))
                {
                    codetype = "MoveType";
                    var movetype = resolve.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals(codetype) && c.SYS_CODE == invmove.moveTypeSc && c.IS_ACTIVE.Equals("Y"));


                    if (movetype.Count == 0 || movetype == null)
                    {
                        errormsg += C.R("WebApiService_000281") + invmove.moveTypeSc + C.R("WebApiService_000282");
                    }               //移库类型： + invmove.MOVE_TYPE_SC + “不存在或不为有效状态”
                }
                if (!string.IsNullOrEmpty(invmove.moveReasonSc))
                {
                    codetype = "MoveReason";

                    var movereason = resolve.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals(codetype) && c.SYS_CODE == invmove.moveReasonSc && c.IS_ACTIVE.Equals("Y"));
                    if (movereason.Count == 0 || movereason == null)
                    {
                        errormsg += C.R("WebApiService_000283") + invmove.moveReasonSc + C.R("WebApiService_000284");

                    }               //移库原因： + invmove.MOVE_REASON_SC + “不存在或不为有效状态”
                }

                List<string> servicetypes = new List<string>();

                if (!string.IsNullOrEmpty(invmove.serviceType))
                {
                    // Service IDs are split on commas with no trimming. A duplicated or
                    // space-padded ID leaves the counts unequal and is reported as not existing.
                    servicetypes = invmove.serviceType.Split(',').ToList();
                }
                var services = resolve.GetAll<billing_service>();
                services = services.Where(c => servicetypes.Contains(c.BILLING_SERVICE_ID)).ToList();
                
                // Every listed service ID must match a billing_service row. With no serviceType
                // both counts are zero and the move passes.
                if (
                    (servicetypes.Count != services.Count)
                )
                {
                    errormsg += C.R("WebApiService_000285") + invmove.serviceType + C.R("WebApiService_000280");
                }

                if (!string.IsNullOrEmpty(errormsg))
                {
                    return new SyncResult { IS_OK = "N", ERROR_MSG = errormsg };
                }
            }
            // Reached only after every move has passed validation. IsOnlyCreateOrder and
            // IsToCaseInv are passed through as "Y"/"N" flags.
            return MoveListForRF(invmoves, unity, wh, IsOnlyCreateOrder, IsToCaseInv);
        }
#endif
    }
}
