/*
 * Queries assembly orders and their serial-scan progress, and receives assembly output into the
 * inbound receipt whose external receipt ID equals the assembly order's external assembly ID.
 * Receiving keeps per-run state in instance fields: SetParam stores the receipt and SKU IDs and
 * clears any cached receipt data, ReceivingBySku builds one receipt-history row and posts it
 * through the shared ReceiptService under a lock, and AutoAddQcOrPutaway then reads what that same
 * ReceiptService recorded. Because the steps communicate only through these fields, one instance
 * must run a receiving sequence at a time.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.Lite;
using SCM.WMS7.DTO.Customization.CylaTro;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.RoleManage;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.EnumType;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.QualityService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Holds per-run receiving state in fields, so an instance should not be shared across
    /// concurrent receiving calls.
    /// </summary>
    public class CylaTroService : ICylaTroService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWork<scmwmsContext> unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CylaTroService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWork = unitofWork;
            // The helper services are resolved once here, so every call on this instance reuses
            // the same ReceiptService and the receiving results it accumulates.
            this._nextNumberGenService = unity.Resolve<NextNumGenService>();
            this._whModel = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            this._receiptProcessor = unity.Resolve<ReceiptService>();
            this._inboundfunction = unity.Resolve<InboundFunction>();
        }

        private List<ReceiptDetailHistoryEditDTO> _rdhs;
        private DTO_LOGIN_USER_INFO LoginUser => Utility.GetLoginUser();
        public List<AssemblyOrderQueryDTO> GetAssemblyOrder(SearchParameters parameters)
        {
            // Reads one page of assembly orders as selected by the search parameters.
            List<assembly_order> datalist = repo.GetByPage<assembly_order>(parameters).ToList();
            var result = WmsAutoMapper.Mapper.Map<List<assembly_order>, List<AssemblyOrderQueryDTO>>(datalist);

            return result;
        }

        /// <summary>
        /// Reports total, scanned and remaining serial quantity for one assembly order; a null
        /// ASSEMBLY_QTY counts as 0, and an order with no serial rows gives SCAN_QTY 0 because Sum
        /// over nullable decimals skips nulls and returns 0 for an empty list.
        /// </summary>
        public CylaTroAssemblySerialQtyQuery GetAssemblySerialQty(string id)
        {
            var asm = repo.Get<assembly_order>(q => q.ASSEMBLY_ID == id, false);
            if (asm == null)
                throw new BusinessException(C.R("VAS_000007"));
            var li = repo.GetByQuery<assembly_serial_detail>(q => q.ASSEMBLY_ID == id, true, false);
            var cylaTroAssemblySerialQty = new CylaTroAssemblySerialQtyQuery()
            {
                TOTAL_QTY = asm.ASSEMBLY_QTY.GetValueOrDefault(), SCAN_QTY = li.Sum(s => s.PACK_QTY).GetValueOrDefault()
            };
            // The remaining quantity is derived from total and scanned by GetDecReduce, e.g. from
            // TOTAL_QTY 10 and SCAN_QTY 4.
            cylaTroAssemblySerialQty.NOT_SCAN_QTY = CommonMethod.GetDecReduce(cylaTroAssemblySerialQty.TOTAL_QTY,
                                                                              cylaTroAssemblySerialQty.SCAN_QTY);
            return cylaTroAssemblySerialQty;
        }


        private string _receiptId;
        private string _skuId;
        private bool _isReturnSkuReceivingInfo;
        private bool _isReceivingPrintByPack;
        private InboundFunction _inboundfunction;

        private receipt _receipt;
        private List<receipt_detail> _details;
        private List<receipt_detail_lot> _detailLots;
        private System.Collections.Generic.List<string> lpnNums;

        /// <summary>
        /// Reset clears the cached receipt, details and lots so that data from an earlier receipt
        /// is not reused for the new IDs.
        /// </summary>
        public void SetParam(string receiptId, string skuId, bool isReturnSkuReceivingInfo, bool isReceivingPrintByPack)
        {
            _receiptId = receiptId;
            _skuId = skuId;
            _isReturnSkuReceivingInfo = isReturnSkuReceivingInfo;
            _isReceivingPrintByPack = isReceivingPrintByPack;
            Reset();
        }

        /// <summary>
        /// Leaves _assemblyOrder untouched; only the receipt-side cache is cleared.
        /// </summary>
        private void Reset()
        {
            _receipt = null;
            _details = null;
            _detailLots = null;
        }

        private NextNumGenService _nextNumberGenService;
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        private decimal _receiptQty;
        private ReceivingSkuDTO _receivingInfo;
        private SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor _detailProcessor;
        private Dictionary<int, List<TempReceptInfo>> _dicReceiptDetail;
        private List<int> _noReceivingStatus;

        private void SetAssemblyOrder()
        {
            _assemblyOrder = repo.GetByID<assembly_order>(_assemblyId);
        }

        /// <summary>
        /// The external assembly ID must be present because SetReceipt finds the receipt by
        /// matching it.
        /// </summary>
        private void CheckAssemblyOrder()
        {
            if (_assemblyOrder == null)
            {
                throw new BusinessException(C.R("组装单" + _assemblyId + ",数据不存在或已删除"));
            }
            if (String.IsNullOrEmpty(_assemblyOrder.EXTERNAL_ASSEMBLY_ID))
            {
                throw new BusinessException(C.R("组装单" + _assemblyId + ",外部单号为空"));
            }
        }

        /// <summary>
        /// The receipt must be of type YNB-3, and its status must be one of _canProcessStatus; the
        /// status is only checked when the type matches.
        /// </summary>
        private void CheckReceipt()
        {
            if (_receipt == null)
            {
                throw new BusinessException(C.R("组装单" + _assemblyId + ",对应的入库单不存在"));
            }
            if (_receipt.RECEIPT_TYPE_SC != "YNB-3")
            {
                throw new BusinessException(C.R("组装单" + _assemblyId + ",对应的入库单" + _receipt.RECEIPT_ID + ",类型不对"));
            }
            else if (!_canProcessStatus.Contains(_receipt.RECEIPT_STATUS_SC))
            {
                throw new BusinessException(C.R("组装单" + _assemblyId + ",对应的入库单" + _receipt.RECEIPT_ID + ",状态不能收货"));
            }
        }

        /// <summary>
        /// Rejects only a null list; an empty detail list passes this check.
        /// </summary>
        private void CheckReceiptDetail()
        {
            if (_details == null)
            {
                throw new BusinessException(C.R("组装单" + _assemblyId + ",货品" + _assemblyOrder.SKU_ID + ",对应的入库明细不存在"));
            }
        }

        private void SetReceipt()
        {
            // Needs _assemblyOrder loaded first; returns null when no receipt carries that
            // external ID.
            _receipt = repo.Get<SCM.WMS7.Model.Models.receipt>(n => n.EXTERNAL_RECEIPT_ID == _assemblyOrder.EXTERNAL_ASSEMBLY_ID, false);
        }
        private void SetReceiptDetail()
        {
            // Keeps only lines of this receipt for the assembly SKU whose status is in
            // _canProcessStatus, so _receipt and _canProcessStatus must be set before this runs.
            _details = repo.GetByQuery<SCM.WMS7.Model.Models.receipt_detail>(n => n.RECEIPT_ID == _receipt.RECEIPT_ID && _canProcessStatus.Contains(n.RECEIPT_STATUS_SC) && n.SKU_ID == _assemblyOrder.SKU_ID, true, false);
        }
        private ReceiptService _receiptProcessor;
        private string _assemblyId;
        private List<AssemblyOrderReceivedReqeustDTO> _receiveds;
        private LotAttributeEditDTO _lotAttr;
        private ReceiptDetailHistoryEditDTO _rdh;
        private assembly_order _assemblyOrder;
        private List<int> _canProcessStatus;
        /// <summary>
        /// 組裝收貨
        /// </summary>
        /// <param name="qty">数量(展开码整数,散码小数)</param>
        public void ReceivingBySku(LotAttributeDTO skulot, decimal qty, ReceivingSkuDTO receivingInfo)
        {
            // Starts a fresh history list for each receiving call.
            _rdhs = new List<ReceiptDetailHistoryEditDTO>();
            _receivingInfo = receivingInfo;
            _receiptQty = qty;
            // A generated LPN is written back into receivingInfo, so the caller sees the same ID
            // used on the history row.
            if (receivingInfo.AutoGenLpn && String.IsNullOrEmpty(receivingInfo.LpnId))
            {
                receivingInfo.LpnId = _nextNumberGenService.GenNextNumStr("LPN_ID", _whModel);
            }
            // The history row must be built before Receiving, which passes _rdh to the receipt
            // service.
            BuildHistoryEditDto(skulot);
            Receiving();
        }

        private void BuildHistoryEditDto(LotAttributeDTO skulot)
        {
            _rdh = new ReceiptDetailHistoryEditDTO();
            // Lot attributes are copied first so the explicit assignments below take precedence
            // over any matching fields.
            SCM.WMS7.DTO.AutoMapper.Extend<ReceiptDetailHistoryEditDTO, LotAttributeDTO>(_rdh, skulot, "", false, null);
            _rdh.RECEIPT_ID = _receiptId;
            _rdh.RECEIVED_QTY = _receiptQty;
            _rdh.PACK_ID = _receivingInfo.PackId;
            _rdh.PACK_QTY = _receivingInfo.PackQty;
            _rdh.LPN_ID = _receivingInfo.LpnId;
            // Reads the location from _assemblyOrder, so the assembly order must already be
            // loaded.
            _rdh.LOC = _assemblyOrder.ASSEMBLY_LOC;
        }


        private void Receiving()
        {
            // Serialises receiving per receipt and SKU, retrying three times to acquire; the lock
            // is held for the whole using block.
            using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy
                .GetQuantumLockManager("Receiving", _receiptId, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, _skuId))
            {
                // The warehouse ID is set before Lock so the lock is scoped to the current
                // warehouse.
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();

                // Init binds the processor to the receipt before DetailReceiving posts the history
                // row against the loaded detail lines.
                _receiptProcessor.Init(_receipt.RECEIPT_ID);
                _receiptProcessor.DetailReceiving(_details, _rdh);

            }
        }

        public void AutoAddQcOrPutaway()
        {
            // Does nothing unless the preceding receiving on this instance left entries in the
            // processor's receivingInfo.
            if (_receiptProcessor.receivingInfo.Count > 0)
            {
                _inboundfunction.AutoAddQcOrPutaway(_receiptId, "", "",
                    _receiptProcessor.receivingInfo, null, "RECEIVING", _whModel, unity, unitofWork);
            }
        }

        /// <summary>
        /// Validates input for the serial-binding check: the DTO and its ASSEMBLY_ID must both be
        /// present.
        /// </summary>
        private void CheckSaveAssemblySerial(AssemblySerialDetailEditDTO data)
        {
            if (data == null)
            {
                throw new BusinessException(C.R("ASSEMBLY_SERIAL_DETAIL") + C.R("不能为空"));
            }
            if (String.IsNullOrEmpty(data.ASSEMBLY_ID))
            {
                throw new BusinessException(C.R("ASSEMBLY_ID") + C.R("不能为空"));
            }
        }

        /// <summary>
        /// 判断SN绑定是否完成
        /// </summary>
        public bool SerialIsBingdingComplete(AssemblySerialDetailEditDTO data)
        {
            CheckSaveAssemblySerial(data);
            var asm = repo.Get<assembly_order>(q => q.ASSEMBLY_ID == data.ASSEMBLY_ID, false);
            if (asm == null)
                throw new BusinessException(C.R("VAS_000007"));
            var li = repo.GetByQuery<assembly_serial_detail>(q => q.ASSEMBLY_ID == data.ASSEMBLY_ID, true, false);
            // True only when the summed PACK_QTY equals ASSEMBLY_QTY, e.g. ASSEMBLY_QTY 5 with
            // rows of 2 and 3 gives true; a null ASSEMBLY_QTY never matches because the sum is
            // never null.
            return asm.ASSEMBLY_QTY == li.Sum(s => s.PACK_QTY);
        }

    }
}
