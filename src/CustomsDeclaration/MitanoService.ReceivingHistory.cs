/*
 * Gathers receiving history for a license plate, and checks that receipt history rows exist before
 * receiving is cancelled. GetReceivingHistorys resolves an optional receipt reference and finds
 * New putaway lines on the LPN. It follows their FROM_GUID to receipt detail history rows,
 * batch-loads the related receipts, SKUs and lot template details, and joins them in memory into
 * DTOs. CancelReceivingCheck throws when none of the given history GUIDs belongs to the receipt.
 */
using Quantum.Framework.Common;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO.Add;
using SCM.WMS7.DTO.CustomsDeclaration.Mitano;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MitanoService : BaseService, IMitanoService
    {

        public List<MitanoReceiptDetailHistoryQueryDTO> GetReceivingHistorys(string exId, string lpnId)
        {
            List<MitanoReceiptDetailHistoryQueryDTO> mitanoReceiptDetailHistoryQueryDTOs = new List<MitanoReceiptDetailHistoryQueryDTO>();
            // Stays empty when exId is null or empty, so the putaway query below then matches any
            // receipt.
            string receiptId = string.Empty; //入库ID

            if (!string.IsNullOrEmpty(exId))
            {
                //查询出入库单号
                var receivessub = _repo.GetQueryableByQuery<receipt>(a => a.RECEIPT_ID == exId || a.EXTERNAL_RECEIPT_ID == exId, false).FirstOrDefault();
                // exId may be the internal or the external receipt number; an unknown value
                // returns an empty list instead of widening the search to all receipts.
                if (receivessub == null)
                    return mitanoReceiptDetailHistoryQueryDTOs;
                else
                    receiptId = receivessub.RECEIPT_ID;
            }


            // Only putaway lines on this LPN that are still in New status are used.
            var putawaydetails = _repo.GetQueryableByQuery<putaway_detail>(a => (string.IsNullOrEmpty(receiptId) == true || !string.IsNullOrEmpty(receiptId) && a.RECEIPT_ID == receiptId) && a.LPN_ID == lpnId && a.PT_STATUS_SC == PutawayStatus.New, false);

            if (!putawaydetails.Any())
                return mitanoReceiptDetailHistoryQueryDTOs;

            // FROM_GUID on a putaway line holds the GUID of the receipt detail history row it came
            // from.
            var fromGuids = putawaydetails.Select(a => a.FROM_GUID);

            var rdhs = _repo.GetByQuery<receipt_detail_history>(a => fromGuids.Contains(a.GUID));

            if (!rdhs.Any())
                return mitanoReceiptDetailHistoryQueryDTOs;

            var receiptIds = rdhs.Select(a => a.RECEIPT_ID).Distinct();

            var receipts = _repo.GetByQuery<receipt>(a => receiptIds.Contains(a.RECEIPT_ID));

            var skuIds = rdhs.Select(a => a.SKU_ID).Distinct();
            var skus = _repo.GetByQuery<sku>(a => skuIds.Contains(a.SKU_ID));

            var lottempIds = skus.Select(a => a.LOT_TEMPLATE_ID).Distinct();
            // Details for all templates are loaded in one query and filtered per history row in
            // the loop.
            var lottemps = _repo.GetByQuery<lot_template_detail>(a => lottempIds.Contains(a.LOT_TEMPLATE_ID));

            foreach (var rdh in rdhs)
            {
                string tmpId = skus.First(a => a.SKU_ID == rdh.SKU_ID).LOT_TEMPLATE_ID;

                //构建DTO数据
                ReceiptEditDTO receipt = receipts.FirstOrDefault(a => a.RECEIPT_ID == rdh.RECEIPT_ID).Map<ReceiptEditDTO>();

                MitanoReceiptDetailHistoryQueryDTO dto = rdh.Map<MitanoReceiptDetailHistoryQueryDTO>();

                dto.RECEIPT = receipt;
                dto.LotTemplateDetailList = lottemps.Where(a => a.LOT_TEMPLATE_ID == tmpId).ToList().Map<List<LotTemplateDetailQueryDTO>>();

                mitanoReceiptDetailHistoryQueryDTOs.Add(dto);
            }

            // Newest history rows come first.
            return mitanoReceiptDetailHistoryQueryDTOs.OrderByDescending(a => a.CREATED_DATE).ToList();
        }

        public void CancelReceivingCheck(string receiptId, List<string> receiptHistoryGuids)
        {
            // Passes if at least one given GUID is a history row of this receipt; an empty GUID
            // list matches nothing and throws.
            if (_repo.GetQueryableByQuery<receipt_detail_history>(x => x.RECEIPT_ID == receiptId && receiptHistoryGuids.Contains(x.GUID), false).Any() == false)
            {
                throw new BusinessException("没有符合条件的收货明细");
            }
        }

    }
}
