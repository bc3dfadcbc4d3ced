/*
 * Turns a serial-number receiving request into receipt detail history records for the given lines
 * of one SKU on one receipt. Init stores the request and inventory key, registers the matching
 * open receipt details in the shared relatedData cache, and then runs three steps in order. First
 * the requested serial numbers are checked against the stored receipt serial rows. Next the
 * remaining unreceived quantity must cover the quantity being received. Last that quantity is
 * spread over the cached details to build the records. GetProcessData hands back the records built
 * by the last Init and returns null before any Init.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.Altetix;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Adjustment;
using SCM.WMS7.Service.Api.Logic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.CommandProcess;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.ValidationProcessor;
using SCM.WMS7.Service.Common.RuleEngineService;
using SCM.WMS7.Service.Common.RuleEngineService.Adjust;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.PriorityRule;
using SCM.WMS7.Service.CrossDock;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.Altetix.Inbound
{
    public partial class SerialNoReceivingGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {
        private IWmsWorkContext unity;
        private ReceivingProcessor processor;
        /// <summary>
        /// Shared cache of receipt data. The filter passed in Register decides which details
        /// GetDetails returns, both here and for the processor.
        /// </summary>
        protected CacheReceiptRelatedData relatedData;

        private CrudRepositoryBase repo;
        private string _receiptId;
        private List<decimal> _lineIds;
        private string _skuId;
        /// <summary>
        /// GetReceiptProcessData counts this down as it hands quantity to each detail, so after a
        /// successful Init it holds what is left, normally 0.
        /// </summary>
        private decimal _receivedQty;
        private List<string> _serialGuids;
        private List<string> _serialNos;
        private InvKeyDTO _invKey;
        private List<ReceiptDetailHistoryEditDTO> rdhs;

        public SerialNoReceivingGenerateDataProcess(IWmsWorkContext unity, CrudRepositoryBase repo, ReceivingProcessor processor, CacheReceiptRelatedData relatedData)
        {
            this.unity = unity;
            this.repo = repo;
            this.processor = processor;
            this.relatedData = relatedData;
        }

        private List<receipt_serial_detail> _serialDetails;
        /// <summary>
        /// Loaded on first read and then kept for the life of the instance. It depends on the
        /// receipt id, GUIDs and line ids, so it must only be read after Init. A null query result
        /// becomes an empty list, so the emptiness check in CheckSerialData still fires.
        /// </summary>
        public List<receipt_serial_detail> SerialDetails
        {
            get
            {
                if (_serialDetails == null)
                {
                    _serialDetails = repo.GetByQuery<receipt_serial_detail>(x => x.RECEIPT_ID == _receiptId && _serialGuids.Contains(x.SERIAL_GUID) && _lineIds.Contains(x.RECEIPT_LINE_ID.Value), true, false) ?? new List<receipt_serial_detail>();
                }
                return _serialDetails;
            }
        }

        /// <summary>
        /// Does all the work: any failed check throws a BusinessException out of Init, and no
        /// records are produced.
        /// </summary>
        public void Init(SerialNoReceivingDataDTO serialNoReceivingData, InvKeyDTO invKey)
        {
            this._receiptId = serialNoReceivingData.RECEIPT_ID;
            this._lineIds = serialNoReceivingData.LINE_IDS;
            this._skuId = serialNoReceivingData.SKU_ID;
            this._receivedQty = serialNoReceivingData.RECEIVED_QTY;
            this._serialGuids = serialNoReceivingData.SERIAL_GUIDS;
            this._serialNos = serialNoReceivingData.SERIAL_NOS;
            this._invKey = invKey;

            Register();
            Execute();
        }

        /// <summary>
        /// Makes the receipt current with only the requested lines of the SKU that are not yet fully
        /// received, the lines CheckReceivingQty and GetReceiptProcessData work on.
        /// </summary>
        private void Register()
        {
            // The filter lambda captures these locals rather than the fields.
            var lineIds = _lineIds;
            var skuId = _skuId;
            // A detail with expected 10 and received 10 is left out. A null received quantity
            // counts as 0, so a line with expected 5 and received null stays in.
            relatedData.Register(_receiptId, d => lineIds.Contains(d.LINE_ID) && d.SKU_ID == skuId && (d.RECEIVED_QTY ?? 0) < (d.EXPECTED_QTY ?? 0));
        }

        private void Execute()
        {
            this.rdhs = new List<ReceiptDetailHistoryEditDTO>();

            // Serial checks run before the quantity check, and both must pass before any record is
            // generated.
            CheckSerialData();

            CheckReceivingQty();

            GetReceiptProcessData();
        }
        private void CheckSerialData()
        {
            // Duplicates in the request are rejected. For example, ["A","A","B"] gives 3 against 2
            // distinct and throws.
            if (_serialNos.Count != _serialNos.Distinct().Count())
            {
                throw new BusinessException(C.R("存在重复序列号"));
            }
            if (StringHelper.IsEmpty(SerialDetails))
            {
                throw new BusinessException(C.R("未查询到入库序列号"));
            }
            // The counts must match and every stored SERIAL_NO must appear in the request. If
            // [A,B] is requested and rows [A,C] are found, C is not in the request, so this
            // throws.
            if (_serialNos.Count != SerialDetails.Count() || SerialDetails.Select(x => x.SERIAL_NO).Except(_serialNos).Any())
            {
                throw new BusinessException(C.R("序列号不全在入库序列号中"));
            }
        }
        private void CheckReceivingQty()
        {
            List<receipt_detail> details = relatedData.GetDetails();
            if (StringHelper.IsEmpty(details))
            {
                throw new BusinessException(C.R("入库单" + _skuId + "行号" + _lineIds.Plain(",") + "未查找到未收货完成的入库明细"));
            }
            // Sum over nullable decimals skips details whose expected or received quantity is
            // null. With remaining 10-4 and 5-5 the total is 6, so receiving 7 throws.
            decimal? toReceiveQty = details.Sum(x => x.EXPECTED_QTY - x.RECEIVED_QTY);
            if (toReceiveQty < _receivedQty)
            {
                throw new BusinessException(C.R("入库单" + _skuId + "行号" + _lineIds.Plain(",") + "对应的入库明细的剩余未收货量小于待收货量"));
            }
        }

        /// <summary>
        /// Walks the details in GetDetails order and fills each one up to its remaining quantity
        /// until the received quantity runs out. With remaining 6 and 3 and received 7, the first
        /// gets 6 (1 left), the second gets 1 (0 left), and any later detail is skipped by the
        /// break.
        /// </summary>
        public void GetReceiptProcessData()
        {
            rdhs = new List<ReceiptDetailHistoryEditDTO>();
            Dictionary<receipt_detail, decimal> dicDetailToReceiveQty = CalcReceivedQty();
            // The processor must get the cache before Init(detail) is called for each detail.
            processor.SetRelatedData(relatedData);
            foreach (var detail in relatedData.GetDetails())
            {
                if (_receivedQty <= 0)
                {
                    break;
                }
                processor.Init(detail);
                // The lookup is keyed by the detail object, so GetDetails must return the same
                // instances it returned to CalcReceivedQty.
                decimal detailToReceiveQty = dicDetailToReceiveQty[detail];
                decimal qty = Math.Min(detailToReceiveQty, _receivedQty);
                if (detailToReceiveQty > _receivedQty)
                {
                    _receivedQty = 0;
                }
                else
                {
                    _receivedQty -= detailToReceiveQty;
                }
                // A fresh attribute set is filled from the inventory key for each detail.
                LotAttribute attr = new LotAttribute();
                attr.Extend(_invKey);
                rdhs.Add(processor.GenerateRDH(attr, qty, null));
            }
        }
        private Dictionary<receipt_detail, decimal> CalcReceivedQty()
        {
            // The ?? applies to the whole difference, so a null expected or received quantity
            // yields 0. Expected 10 and received 4 gives 6.
            return relatedData.GetDetails().ToDictionary(x => x, n => n.EXPECTED_QTY - n.RECEIVED_QTY ?? 0);
        }

        public List<ReceiptDetailHistoryEditDTO> GetProcessData() {
            return rdhs;
        }
    }
}
