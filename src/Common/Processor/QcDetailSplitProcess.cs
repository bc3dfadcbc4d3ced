/*
 * Handles sample outbound on quality-check lines. Init loads the selected lines of one qc and
 * stores the sample quantity and its unit, and it must run before Exceute. Exceute validates the
 * lines, converts the quantity to base units and then handles each line. A line holding more than
 * the sample is split: a new line carrying the sampled quantity is inserted through the unit of
 * work and the original keeps the rest. A line holding exactly the sample is used as it is. The
 * sampled line is closed, and a copy of it in the requested unit is collected in SplitQcDetails.
 */
using AutoMapper;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.Processor
{
    public class QcDetailSplitProcess : ICommandProcessor
    {
        private ISkuPackService skuPackService;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private List<qc_detail> qcDetails;
        /// <summary>
        /// Entered in uomId units and overwritten with the base-unit quantity during Split. Running
        /// Exceute twice after one Init would multiply it again.
        /// </summary>
        private decimal orderQty;
        private string qcId;
        private List<decimal> lineIds;
        private string uomId;

        public QcDetailSplitProcess(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, ISkuPackService skuPackService)
        {
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.skuPackService = skuPackService;
        }

        /// <summary>
        /// Null until Exceute has run.
        /// </summary>
        public List<qc_detail> SplitQcDetails => splitQcDetails;

        public void Init(string qcId, List<decimal> lineIds, decimal orderQty, string uomId)
        {
            this.orderQty = orderQty;
            this.lineIds = lineIds;
            qcDetails = GetDetails(qcId, lineIds);
            this.qcId = qcId;
            this.uomId = uomId;
        }

        public void Exceute()
        {
            Split();
        }

        private void Split()
        {
            // Order matters here. CheckExist comes first so that First() has a line to read. The
            // decimal check sees the quantity as entered. CheckBom rejects a zero pack before it
            // is used as a multiplier. The whole-order check then compares quantities in base
            // units.
            CheckExist();
            CheckProcessQtyIsDegits();
            CheckBom();
            ProcessQtyConvertEaQty();
            CheckSampleQty();
            splitQcDetails = new List<qc_detail>();
            // New line ids continue from the highest LINE_ID in the whole qc, so a maximum of 30
            // gives 31, then 32.
            decimal lineId = GetMaxLineId(qcId);
            foreach (qc_detail qcDetail in qcDetails)
            {
                CheckStatus(qcDetail);
                CheckSampleQty(qcDetail);
                // For example, with QC_QTY 10 and a sample of 4, the surplus is 6: the original
                // line keeps 6 and a new line gets 4. With a surplus of 0 or a null QC_QTY, no
                // split happens and the original line itself is closed.
                decimal? surplusQty = qcDetail.QC_QTY - orderQty;
                var splitDetail = qcDetail;
                var pack = skuPackService.GetPackByUom(uomId);

                if (surplusQty > 0)
                {
                    splitDetail = new qc_detail();
                    splitDetail.Extend(qcDetail);
                    qcDetail.QC_QTY = surplusQty;
                    qcDetail.EXPECTED_QTY = surplusQty;
                    splitDetail.LINE_ID = ++lineId;
                    splitDetail.QC_QTY = orderQty;
                    splitDetail.EXPECTED_QTY = orderQty;
                    splitDetail.QC_SKIP_QTY = decimal.Zero;
                    splitDetail.UOM_ID = pack.UOM_ID;
                    splitDetail.PACK_QTY = pack.PACK_QTY;
                    unitOfWorkWrap.Insert(splitDetail);
                }
                splitDetail.QC_STATUS_SC = OrderStatus.Closed;
                splitDetail.QCD_REMARK = "取样出库";
                // The mapped copy is a separate object, so setting UOM_ID to the requested unit
                // does not change the stored line.
                qc_detail item = WmsAutoMapper.Mapper.Map(splitDetail, new qc_detail());
                item.UOM_ID = uomId;
                item.PACK_QTY = pack.PACK_QTY;
                splitQcDetails.Add(item);
            }
        }

        private void CheckBom()
        {
            var pack = skuPackService.GetPackByUom(uomId);
            if (pack == null)
            {
                throw new BusinessException($"包装单位:[{uomId}]不存在!");
            }
            // PACK_QTY must be set and nonzero, because it scales the sample quantity.
            if (pack.PACK_QTY==null||pack.PACK_QTY.Value == decimal.Zero)
            {
                throw new BusinessException($"包装单位:[{uomId}]数量不能为0!");
            }
        }

        private void ProcessQtyConvertEaQty()
        {
            var pack = skuPackService.GetPackByUom(uomId);
            // For example, a sample of 2 in a unit with PACK_QTY 12 becomes 24.
            orderQty = orderQty * (pack.PACK_QTY ?? 0);
        }

        /// <summary>
        /// Decimals are allowed only when no unit is given or the unit is the base pack's unit. The
        /// regex checks the decimal's text, so 2.0m, which prints as "2.0", is rejected as well.
        /// </summary>
        private void CheckProcessQtyIsDegits()
        {
            string packId = qcDetails.First().PACK_ID;
            skuPackService.Init(packId);
            if (string.IsNullOrEmpty(uomId))
            {
                return;
            }
            if (skuPackService.EAPack.UOM_ID == uomId)
            {
                return;
            }
            if (Regex.IsMatch(orderQty.ToString(), @"^\d+\.\d+$"))
            {
                throw new BusinessException("单位不为基本单位时,取样数量不允许输入小数!");
            }
        }

        /// <summary>
        /// Taking all of every selected line is refused unless the qc still has another non-closed
        /// line outside the selection. If any selected line holds more than the sample, the check
        /// passes.
        /// </summary>
        private void CheckSampleQty()
        {
            if (qcDetails.Any(a => a.QC_QTY > orderQty))
            {
                return;
            }
            if (!repo.GetQueryableByQuery<qc_detail>(s => !lineIds.Contains(s.LINE_ID) &&
                s.QC_ID == qcId &&
                s.QC_STATUS_SC != OrderStatus.Closed).Any())
            {
                throw new BusinessException("取样出库不允许整单取样");
            }
        }

        /// <summary>
        /// Marks the qc header closed only when every selected line is closed and no other open
        /// line remains.
        /// </summary>
        private void Close()
        {
            if (qcDetails.Any(a => a.QC_STATUS_SC != OrderStatus.Closed))
            {
                return;
            }
            if (repo.GetQueryableByQuery<qc_detail>(s => s.QC_ID == qcId
                && !lineIds.Contains(s.LINE_ID)
                && s.QC_STATUS_SC != OrderStatus.Closed).Any())
            {
                return;
            }
            qc qc = Get(qcId);
            qc.QC_STATUS_SC = OrderStatus.Closed;
        }

        private void CheckExist()
        {
            if (qcDetails.IsEmpty())
            {
                throw new BusinessException(C.R("质检明细不存在或已删除") + "!");
            }
        }

        private void CheckStatus(qc_detail detail)
        {
            // Only lines in QcStatus.New can be sampled.
            if (detail.QC_STATUS_SC != QcStatus.New)
                throw new BusinessException(string.Format("明细行[{0}]非开放状态不允许进行此操作!", detail.LINE_ID));
        }

        private void CheckSampleQty(qc_detail detail)
        {
            // Compared in base units; a line holding less than the sample is rejected.
            if (detail.QC_QTY < orderQty)
            {
                throw new BusinessException(string.Format("明细行[{0}]质检数量小于取样数量不允许进行此操作!", detail.LINE_ID));
            }
        }


        private qc Get(string qcId)
        {
            return repo.GetByID<qc>(qcId);
        }

        private List<qc_detail> GetDetails(string qcId, List<decimal> lineIds)
        {
            return repo.GetByQuery<qc_detail>(s => s.QC_ID == qcId && lineIds.Contains(s.LINE_ID));
        }

        private decimal GetMaxLineId(string qcId)
        {
            return repo.GetQueryableByQuery<qc_detail>(a => a.QC_ID == qcId).Max(x => x.LINE_ID);
        }

        public string GetShippingOrderId()
        {
            // Returns the first shipping order, excluding cancelled and closed ones, whose
            // EXTERNAL_ORDER_ID equals the qc id, or null if there is none.
            int[] complateStatus = new int[] { OrderStatus.Cancelled, OrderStatus.Closed };
            string orderId = repo.GetQueryableByQuery<shipping_order>(s => !complateStatus.Contains(s.ORDER_STATUS_SC) &&
                s.EXTERNAL_ORDER_ID == qcId).Select(s => s.SHIPPING_ORDER_ID).FirstOrDefault();
            return orderId;
        }

        private List<qc_detail> splitQcDetails;
    }
}
