/*
 * Splits ERP materials off one marketing receipt line. SetData supplies the ERP rows, each with a
 * converted quantity. GetProcessData first takes the combined quantity, weight, volume and amount
 * off the original line and its order. It then returns one new line per ERP row, numbered from
 * _maxLineId onward. _detail, _order, _vDetail and _maxLineId hold the state that both steps
 * share.
 */
using Dapper;
using Quantum.Framework.Utility;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.Beldebex;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;

namespace SCM.WMS7.Service.CustomsDeclaration.Beldebex.Inbound.BigBossOrderReceiving
{
    public class GenerateReceiptDetailProcess : IGenerateReceiptDetailProcess
    {
        /// <summary>
        /// The original line being split: its LINE_ID is stamped on each new line, and its quantity
        /// and per-unit weights drive the reductions.
        /// </summary>
        private receipt_detail _detail;
        private receipt _order;
        private v_receipt_detail_list _vDetail;
        private List<ErpSkuQueryDTO> _erpSkuinfos;
        /// <summary>
        /// Highest line number used so far; each generated line pre-increments it, so the field
        /// ends at the last number issued.
        /// </summary>
        private decimal _maxLineId;

        public void SetData(List<ErpSkuQueryDTO> erpSkuinfos)
        {
            _erpSkuinfos = erpSkuinfos;
        }

        /// <summary>
        /// One new receipt line per ERP material: a copy of the marketing line (_vDetail) carrying the ERP material, its converted
        /// quantity, production date and SKU property, numbered after _maxLineId and pointing back at the original line; the original
        /// line and order are reduced by the split quantity (ProcessOriginalOrder).
        /// </summary>
        public List<ReceiptDetailEditDTO> GetProcessData()
        {
            ProcessOriginalOrder();
            return _erpSkuinfos.Select(x =>
            {
                var newDetail = WmsAutoMapper.Mapper.Map<v_receipt_detail_list, ReceiptDetailEditDTO>(_vDetail);
                // Pre-increment means that with _maxLineId at 10 and two ERP rows the new lines
                // get 11 and 12, and the field is left at 12.
                newDetail.LINE_ID = ++_maxLineId;
                newDetail.ORIGINAL_LINE_ID = _detail.LINE_ID;
                newDetail.SKU_ID = x.ERP_SKU_ID;
                newDetail.SKU_NAME = x.ERP_SKU_NAME;
                newDetail.EXPECTED_QTY = x.CONVERT_QTY;
                newDetail.ORIGINAL_QTY = x.CONVERT_QTY;
                newDetail.PRODUCE_DATE = x.PRODUCE_DATE;
                newDetail.SKU_PROPERTY = x.SKU_PROPERTY;
                return newDetail;
            }).ToList();
        }

        #region 原始订单处理

        /// <summary>
        /// 原始订单
        /// </summary>
        private void ProcessOriginalOrder()
        {
            // Per-unit values of the original line times the total split quantity; null gross or
            // net weights count as 0. Example: GROSS_WGT 2.5 and CONVERT_QTY values 3 and 1 give
            // 10 to subtract.
            var totalQty = _erpSkuinfos.Sum(x => x.CONVERT_QTY);
            var totalGrossWgt = CommonMethod.GetDecMultiply(_detail.GROSS_WGT.GetValueOrDefault(), totalQty);
            var totalNetWgt = CommonMethod.GetDecMultiply(_detail.NET_WGT.GetValueOrDefault(), totalQty);
            var totalVolume = CommonMethod.GetDecMultiply(_detail.VOLUME, totalQty);
            var totalAmount = CommonMethod.GetDecMultiply(_detail.UNIT_PRICE, totalQty);

            //修改入库明细
            _detail.EXPECTED_QTY -= totalQty;
            _detail.TOTAL_GROSS_WGT -= totalGrossWgt;
            _detail.TOTAL_NET_WGT -= totalNetWgt;
            _detail.TOTAL_VOLUME -= totalVolume;
            _detail.TOTAL_AMOUNT -= totalAmount;
            // When the split uses up the line (expected 5, split 5), EXPECTED_QTY is put back to
            // ORIGINAL_QTY and the line is closed; the weight, volume and amount totals stay
            // reduced.
            if (_detail.EXPECTED_QTY <= 0)
            {
                _detail.EXPECTED_QTY = _detail.ORIGINAL_QTY;
                _detail.RECEIPT_STATUS_SC = ReceiptStatus.Closed;
            }

            //修改入库指令
            _order.TOTAL_EXPECTED_QTY -= totalQty;
            _order.TOTAL_GROSS_WGT -= totalGrossWgt;
            _order.TOTAL_NET_WGT -= totalNetWgt;
            _order.TOTAL_VOLUME -= totalVolume;
            _order.TOTAL_AMOUNT -= totalAmount;
        }

        #endregion
    }
}
