/*
 * Spreads a received quantity of one SKU over the receipt's lines that still have an open quantity
 * and builds one receipt history row per line it fills. SetReceivingData must run first. It loads
 * the matching lines into the cached receipt data and starts the remaining-quantity counter.
 * GetProcessData checks that the open total covers the received quantity and that the pallet
 * exists. It then fills lines in the order the cache returns them, using the receiving processor
 * to build each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.CustomsDeclaration.MIBENEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Repository.Imp;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.Receipt
{
    public class GenerateReceiptDetailHistoryProcess : IGenerateReceiptDetailHistoryProcess
    {
        private CacheReceiptRelatedData _relatedData;
        private LpnRepository _lpnRepository;
        private ReceivingProcessor _processor;
        private ReceivingDTO _receivingInfo;
        private LotAttribute _lotAttribute;

        /// <summary>
        /// Remaining quantity still to place; GetProcessData decrements it. It is only reset by
        /// SetReceivingData, so a second GetProcessData call without it starts from what is left.
        /// </summary>
        private decimal _receivedQty;

        public GenerateReceiptDetailHistoryProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            _relatedData = unity.Resolve<CacheReceiptRelatedData>();
            _lpnRepository = unity.Resolve<LpnRepository>();
            _processor = unity.Resolve<ReceivingProcessor>();
        }

        /// <summary>
        /// Takes the receipt, SKU, quantity and pallet to receive: loads the receipt's open lines of
        /// that SKU, and the pallet goes on every history row.
        /// </summary>
        public void SetReceivingData(ReceivingDTO receivingInfo)
        {
            _receivingInfo = receivingInfo;
            _receivedQty = receivingInfo.ReceivedQty;
            // Only lines of this SKU with EXPECTED_QTY greater than RECEIVED_QTY are registered,
            // so fully received lines are never filled again.
            _relatedData.Register(receivingInfo.ReceiptId, n => n.SKU_ID == receivingInfo.SkuId && n.EXPECTED_QTY > n.RECEIVED_QTY);
            _lotAttribute = new LotAttribute { LPN_ID = receivingInfo.LpnId };
        }

        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            CheckReceivingQty();
            CheckLpnExist();

            var result = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var model in _relatedData.GetDetails())
            {
                if (_receivedQty == decimal.Zero)
                    break;
                // Each line takes the lesser of what remains and its open quantity. Receiving 10
                // against open lines of 4 and 8 gives rows of 4 and 6.
                var receivingQuantity = Math.Min(_receivedQty, CommonMethod.GetDecReduce(model.EXPECTED_QTY, model.RECEIVED_QTY));
                _receivedQty -= receivingQuantity;
                _processor.Init(model);
                // The same lot attribute object is reused for every row. LOT_ATTR05 is overwritten
                // per line and becomes null when a line has no lot record.
                _lotAttribute.LOT_ATTR05 = _relatedData.GetDetailLot(model.LINE_ID)?.LOT_ATTR05;
                result.Add(_processor.GenerateRDH(_lotAttribute, receivingQuantity));
            }

            return result;
        }

        private void CheckReceivingQty()
        {
            // Each line's open quantity is taken the same way as in GetProcessData, and the sum is
            // converted to a decimal before comparing.
            if (Convert.ToDecimal(_relatedData.GetDetails().Sum(x => CommonMethod.GetDecReduce(x.EXPECTED_QTY, x.RECEIVED_QTY))) < _receivingInfo.ReceivedQty)
                throw new BusinessException("收货量大于剩余订单量");
        }

        private void CheckLpnExist()
        {
            // The pallet id must resolve to a stored pallet, otherwise the whole receipt is
            // refused.
            var lpn = _lpnRepository.GetByID(_receivingInfo.LpnId);
            if (lpn == null)
                throw new BusinessException(C.R($"托盘{_receivingInfo.LpnId}数据不存在或已删除"));
        }
    }
}
