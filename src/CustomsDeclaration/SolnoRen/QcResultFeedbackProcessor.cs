/*
 * Feeds final QC results back by moving received stock into qualified or unqualified SKU property
 * through one inventory transfer. ValidateData rejects an order that has received nothing.
 * BeforeProcess loads the order's inventory at the locations of its receipt history rows. Process
 * builds a single transfer header, then for each result line it picks matching stock, checks
 * availability and appends transfer lines tagged with the QC line id. AfterProcess requires at
 * least one transfer line, creates and confirms the transfer with status checks off, then copies
 * source and target lots back into the QC detail history through that tag.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Params;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class QcResultFeedbackProcessor : BaseResultFeedbackProcessor
    {
        /// <summary>
        /// Inventory snapshot loaded in BeforeProcess. It is used both for choosing stock per line
        /// and as the input given to the transfer service, so BeforeProcess must run before Process
        /// and AfterProcess.
        /// </summary>
        private List<vinventory> _inventorys;
        private InvTransferServiceNew _invTransferService;
        private InvTransferEditDTO _invTransfer;
        public QcResultFeedbackProcessor(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _invTransferService = unity.Resolve<InvTransferServiceNew>();
        }

        protected override string QcType => QcFlow.Qc;

        /// <summary>
        /// An empty QCD_UDF6 marks a first pass, which draws from Common stock; otherwise stock is
        /// picked by the QC detail's lot.
        /// </summary>
        private bool IsFirst => _qcDetail.QCD_UDF6.IsNullOrEmpty();

        protected override void ValidateData()
        {
            base.ValidateData();
            if(_receiptRelatedData.GetOrder().TOTAL_RECEIVED_QTY <= 0){
                throw new BusinessException("入库单" + _receiptRelatedData.OrderId + "未收货");
            }
        }

        protected override void BeforeProcess()
        {
            var locs = _receiptRelatedData.GetRDHs().Select(x => x.LOC).Distinct().ToList();
            _inventorys = _repo.GetByQuery<vinventory>(x => locs.Contains(x.LOC) && x.RECEIPT_ID == _receiptRelatedData.OrderId , true, true);
        }

        protected override void Process()
        {
            _invTransfer = GenInvTransferEditDTO();
            foreach (var detail in Details)
            {
                _qcDetail = QcDetails.FirstOrDefault(x => x.LINE_ID == detail.LineId);
                var receiptLineId = _qcDetail.RECEIPT_LINE_ID.Value;
                // Registered before GetInvWithQcDetail, which reads _receiptRelatedData.LineId.
                _receiptRelatedData.RegisterDetail(receiptLineId);

                var receiptLineInvs = GetInvWithQcDetail();
                // The combined qualified and unqualified quantity must fit within the total
                // available stock of the chosen rows.
                CheckInvQty(receiptLineInvs, CommonMethod.GetDecPlus(detail.Qty, detail.UnQty));

                QcDetailprocess(detail);
                // Unqualified is added after qualified, and its call subtracts the quantity the
                // qualified lines already took. Example: rows with 6 and 4 available, Qty 7 and
                // UnQty 3: qualified takes 6 and 1, and unqualified then takes the 3 left on the
                // second row.
                AddInvTransferDetailEditDTO(receiptLineInvs, SkuPropertyType.Qualified.ToString(), detail.Qty);
                AddInvTransferDetailEditDTO(receiptLineInvs, SkuPropertyType.Unqualified.ToString(), detail.UnQty);
            }
        }

        protected override void AfterProcess()
        {
            // Throws if every result line had zero quantities; this happens before anything is
            // created.
            CheckInvTransferDetailIsEmpty();
            InvTransferCreateAndOneClickConfirm();
            InvTransferConfirmAfter();
        }

        private void CheckInvTransferDetailIsEmpty()
        {
            if (_invTransfer.InvTransferDetails.IsEmpty())
            {
                throw new BusinessException("质检单" + _qcDetail.QC_ID + "未生成转移明细");
            }
        }

        private void InvTransferCreateAndOneClickConfirm()
        {
            _invTransferService.SetInvs(_inventorys);
            // Status checks are turned off for this transfer.
            _invTransferService.SetOptions(new InvTransferServiceOptions() { IsIgnoreStatusCheck = true });

            _invTransferService.CreateAndOneClickConfirm(_invTransfer);
        }

        private void InvTransferConfirmAfter()
        {
            // Details and ProcessData are read from the service after confirmation to link each
            // source line to its resulting lot.
            var tds = _invTransferService.Details;
            var tpds = _invTransferService.ProcessData;
            var processLineIds = Details.Select(x=>x.LineId).ToList();
            var qcDetails = QcDetails.Where(x => processLineIds.Contains(x.LINE_ID)).ToList();
            var qdhs = UnitOfWorkWrap.GetByQuery<qc_detail_history>(x => processLineIds.Contains(x.QC_LINE_ID));
            foreach (var qd in qcDetails)
            {
                var qdHistory = qdhs.Where(x=>x.QC_LINE_ID == qd.LINE_ID).ToList();
                // TRD_UDF1 holds the QC line id set in AddInvTransferDetailEditDTO, which ties
                // transfer lines back to their QC line.
                var tdFrom = tds.Where(x=>x.TRD_UDF1 == qd.LINE_ID.ToString()).ToList();
                var tdLineIds = tdFrom.Select(x => x.LINE_ID).ToList();
                var tdToDetail = tpds.Where(x=> tdLineIds.Contains(x.LINE_ID)).ToList();

                // QC lines without history, transfer lines or processed data are skipped rather
                // than failing.
                if (qdHistory.IsEmpty() || tdFrom.IsEmpty() || tdToDetail.IsEmpty())
                {
                    continue;
                }

                foreach (var qhDetail in qdHistory)
                {
                    // Each history row maps to the first transfer line with the same target SKU
                    // property; if none matches, an exception is thrown.
                    var td = tdFrom.FirstOrDefault(x => x.TO_SKU_PROPERTY  == qhDetail.SKU_PROPERTY);
                    if(td == null)
                    {
                        throw new BusinessException("质检确认明细未查找到对应的转移明细");
                    }

                    // An existing LOT is kept, but TO_LOT is always overwritten from the processed
                    // line with the same LINE_ID.
                    if(qhDetail.LOT.IsNullOrEmpty())
                    {
                        qhDetail.LOT = td.FROM_LOT;
                    }
                    qhDetail.TO_LOT = tdToDetail.FirstOrDefault(x => x.LINE_ID == td.LINE_ID).TO_LOT;
                }
            }
        }



        private void CheckInvQty(List<vinventory> invs, decimal qty)
        {
            if (invs.IsEmpty())
            {
                throw new BusinessException($"质检单{_qcDetail.QC_ID}行号{_qcDetail.LINE_ID}对应的入库明细未查询到库存");
            }
            if(invs.Sum(x=>x.AVAILABLE_QTY) < qty)
            {
                throw new BusinessException($"质检单{_qcDetail.QC_ID}行号{_qcDetail.LINE_ID}对应的入库明细查询到库存可用量小于质检回传量");
            }
        }

        /// <summary>
        /// One header serves every result line in the run; it is tied to the order id and QcId.
        /// </summary>
        private InvTransferEditDTO GenInvTransferEditDTO()
        {
            return new InvTransferEditDTO()
            {
                OWNER_ID = _receiptRelatedData.GetOrder().OWNER_ID,
                TRANSFER_TYPE_SC = "QC",
                EXTERNAL_TRANSFER_ID = _receiptRelatedData.OrderId,
                EXTERNAL_TRANSFER_ID2 = QcId,
                InvTransferDetails = new List<InvTransferDetailEditDTO>()
            };
        }

        private void AddInvTransferDetailEditDTO(List<vinventory> invs, string toSkuproperty, decimal transferQty)
        {
            if (transferQty <= 0)
            {
                return;
            }

            // The quantity is spread over the matching inventory rows in order, each row giving
            // at most what it has left after earlier transfer lines.
            var remaining = transferQty;
            foreach (var inv in invs)
            {
                if (remaining <= 0)
                {
                    break;
                }
                // Quantity already queued from this exact inventory row, matched on SKU, lot,
                // location, LPN, case and SKU property.
                var used = Convert.ToDecimal(_invTransfer.InvTransferDetails.Where(x => x.SKU_ID == inv.SKU_ID && x.FROM_LOT == inv.LOT && x.FROM_LOC == inv.LOC && x.FROM_LPN_ID == inv.LPN_ID && x.FROM_CASE_ID == inv.CASE_ID && x.FROM_SKU_PROPERTY == inv.SKU_PROPERTY).Sum(x => x.TRANSFER_QTY));
                // Example: 5 available, 3 already used and 4 remaining gives min(2, 4) = 2.
                var qty = Math.Min(Convert.ToDecimal(inv.AVAILABLE_QTY) - used, remaining);
                if (qty <= 0)
                {
                    continue;
                }
                var td = new InvTransferDetailEditDTO()
                {
                    OWNER_ID = inv.OWNER_ID,
                    SKU_ID = inv.SKU_ID,
                    FROM_LOT = inv.LOT,
                    FROM_LOC = inv.LOC,
                    FROM_LPN_ID = inv.LPN_ID,
                    FROM_CASE_ID = inv.CASE_ID,
                    FROM_SKU_PROPERTY = inv.SKU_PROPERTY,
                    TO_SKU_PROPERTY = toSkuproperty,
                    TRANSFER_QTY = qty,
                    TRD_UDF1 = _qcDetail.LINE_ID.ToString(),
                };

                _invTransfer.InvTransferDetails.Add(td);
                remaining -= qty;
            }
        }
        
        /// <summary>
        /// Filters the preloaded snapshot in memory, without a new query.
        /// </summary>
        private List<vinventory> GetInvWithQcDetail()
        {
            var receiptLineId = _receiptRelatedData.LineId;
            if(IsFirst)
            {
                return _inventorys.Where(x => x.RECEIPT_LINE_ID == receiptLineId && x.SKU_PROPERTY == SkuPropertyType.Common.ToString()).ToList();
            }
            else
            {
                return _inventorys.Where(x => x.RECEIPT_LINE_ID == receiptLineId && x.LOT == _qcDetail.LOT).ToList();
            }
        }
    }
}
