/*
 * Swaps the SKU on one receipt detail line for the first SKU of its substitute group. Init
 * registers the order and line in the shared related-data cache. The expression-bodied properties
 * read the current order, detail, UDF and lot from that cache, so Init must run before Execute.
 * Execute checks that the order exists and is New, and that the line exists and its SKU has a
 * substitute group code. It then rewrites the SKU; any exception, failed checks included, is
 * logged and not rethrown.
 */
using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.List;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Constants;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Assemble;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ConvertService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.PalletizedRule;
using SCM.WMS7.Service.Common.Processor.ReceiptDetailMaintainProcessor;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex
{
    public class ReceiptSkuReplacePrcocess
    {
        CacheReceiptRelatedData _relatedData;
        CacheOwnerInfo _ownerInfo;
        CrudRepositoryBase _repo;
        public ReceiptSkuReplacePrcocess(CacheReceiptRelatedData relatedData, CacheOwnerInfo ownerInfo, CrudRepositoryBase repo)
        {
            _relatedData = relatedData;
            _ownerInfo = ownerInfo;
            _repo = repo;
        }

        /// <summary>
        /// These read the cache on every access and reflect whatever order and line were last
        /// registered.
        /// </summary>
        string OrderId => _relatedData.OrderId;
        receipt Order => _relatedData.GetOrder();
        receipt_detail Detail => _relatedData.GetDetail();
        receipt_detail_udf DetailUdf => _relatedData.GetDetailUdf();
        receipt_detail_lot DetailLot => _relatedData.GetDetailLot();

        public void Init(string OrderId, decimal lineId)
        {
            _relatedData.Register(OrderId);
            _relatedData.RegisterDetail(lineId);
        }

        /// <summary>
        /// Because the catch only logs, callers get no sign that a check failed or that the swap
        /// did not happen.
        /// </summary>
        public void Execute()
        {
            try
            {
                CheckOrder();
                CheckDetail();
                Process();
            }
            catch (Exception e)
            {
                LogEx.LogError(e.Message);
            }
        }

        private void CheckOrder()
        {
            if (Order == null) throw new BusinessException("订单【" + OrderId + "】,数据不存在或已删除");
            // Only orders still in New status may have their SKUs swapped.
            if (Order.RECEIPT_STATUS_SC != ReceiptStatus.New) throw new BusinessException("订单【" + OrderId + "】,非开放状态");
        }

        private void CheckDetail()
        {
            if (Detail == null) throw new BusinessException("订单【" + OrderId + "】明细,数据不存在或已删除");
            var skuRule = _ownerInfo.GetSkuRule(Detail.OWNER_ID, Detail.SKU_ID);
            if (skuRule == null) throw new BusinessException("SKU【" + Detail.SKU_ID + "】不存在");
            // Without a group code there is no key for the sku_replace lookup in Process.
            if (skuRule.SUBSTITUTE_CODE_GROUP.IsNullOrEmpty()) throw new BusinessException($"明细【{Detail.LINE_ID}】SKU【{Detail.SKU_ID}】未维护替代料分组代码");
        }

        private void Process()
        {
            var subGroup = _ownerInfo.GetSkuRule(Detail.OWNER_ID, Detail.SKU_ID).SUBSTITUTE_CODE_GROUP;
            // The sku_replace record is keyed by group code; SKU_ID1 holds the SKU that replaces
            // the others.
            var subRule = _repo.GetByID<sku_replace>(subGroup);
            // The line is rewritten only when its SKU equals one of the fields compared here,
            // SKU_ID2 through SKU_ID10. For example, a line carrying SKU_ID5's SKU becomes
            // SKU_ID1's.
            if (subRule.SKU_ID2 == Detail.SKU_ID || subRule.SKU_ID2 == Detail.SKU_ID || subRule.SKU_ID3 == Detail.SKU_ID ||
                subRule.SKU_ID4 == Detail.SKU_ID || subRule.SKU_ID5 == Detail.SKU_ID || subRule.SKU_ID6 == Detail.SKU_ID ||
                subRule.SKU_ID7 == Detail.SKU_ID || subRule.SKU_ID8 == Detail.SKU_ID || subRule.SKU_ID9 == Detail.SKU_ID ||
                subRule.SKU_ID10 == Detail.SKU_ID)
            {
                // The original SKU ID and name are kept in RD_UDF3 and RD_UDF4 before they are
                // overwritten.
                DetailUdf.RD_UDF3 = Detail.SKU_ID;
                DetailUdf.RD_UDF4 = Detail.SKU_NAME;
                Detail.SKU_ID = subRule.SKU_ID1;
                Detail.SKU_NAME = subRule.SKU_NAME1;

                // The lot record is updated too, so the detail and the lot carry the same SKU.
                DetailLot.SKU_ID = subRule.SKU_ID1;
                DetailLot.SKU_NAME = subRule.SKU_NAME1;
            }
        }
    }
}
