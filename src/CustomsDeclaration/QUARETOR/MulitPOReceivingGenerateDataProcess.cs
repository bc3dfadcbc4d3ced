/*
 * Narrows the receipt lines used for a SKU in multi-PO receiving by an optional dynamic query.
 * Init keeps the filter and passes everything else to the base Init. When SetDetailFilter gets a
 * filter with conditions, it applies it to the v_receipt_detail_list rows of the cached receipt
 * and SKU. It then registers the SKU in relatedData, limited to the matching line ids. With no
 * filter, the base behaviour is kept.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public class MulitPOReceivingGenerateDataProcess : DefaultMulitPOReceivingGenerateDataProcess
    {
        private QueryModel detailFilter;
        private CrudRepositoryBase repo;

        public MulitPOReceivingGenerateDataProcess(IWmsWorkContext unity, SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor processor, SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData) : base(unity, processor, relatedData)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        public void Init(List<ReceivingMulitPORequestDTO> mulitPOReceiptInfos, string skuId, ReceivingSkuDTO receivingSkuInfo = null, InvKeyDTO receivingInvInfo = null, QueryModel detailFilter = null)
        {
            this.detailFilter = detailFilter;
            base.Init(mulitPOReceiptInfos, skuId, receivingSkuInfo, receivingInvInfo);
        }

        protected override void SetDetailFilter()
        {
            if (detailFilter == null || detailFilter.Items.Count == 0)
            {
                base.SetDetailFilter();
                return;
            }
            var _detailFilterExpression = this.repo.GetQueryableByQuery<v_receipt_detail_list>(n => n.RECEIPT_ID == this.relatedData.OrderId && n.SKU_ID == skuId).Where(detailFilter);

            var _lineIds = _detailFilterExpression.Select(n => n.LINE_ID).ToList();

            int[] invaildStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            this.relatedData.RegisterSku(skuId, d => _lineIds.Contains(d.LINE_ID) && !invaildStatus.Contains(d.RECEIPT_STATUS_SC));
        }
    }
}
