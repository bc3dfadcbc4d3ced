/*
 * Builds a per-lot summary of the receipt lines that still await quantity on a receipt in New or
 * PartReceived status. The lines can be narrowed by SKU, case, inner case and lot attributes. The
 * query groups rows by SKU, lot attributes and case. If no SKU was given, only the first group's
 * SKU is kept. An inner case can supply the case filter, and it replaces every row's quantities
 * with its picked quantity. The list is paged only when paging info is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.SYDATEC;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration.SYDATEC;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SYDATECService
    {
        public List<ReceiptDetailSummaryOfReturnTypeDTO> SearchReceiptDetailSummaryOfReturnType(
            string receiptId,
            string skuId,
            LotAttributeEditDTO lot,
            string caseId,
            string innerCaseId = null,
            PageInfo pageInfo = null)
        {
            var db = unity.Resolve<CrudRepositoryBase>();
            var innerCaseProcess = unity.Resolve<InvCaseProcess>();
            var status = new int[] {
                ReceiptStatus.New,
                ReceiptStatus.PartReceived
            };

            // Only lines with outstanding quantity pass. For example, expected 10, received 6 and
            // rejected 4 is excluded, because 10 > 10 is false.
            var query = db.GetQueryableByQuery<v_receipt_detail>(n => n.RECEIPT_ID == receiptId && status.Contains(n.RECEIPT_STATUS_SC) && n.EXPECTED_QTY > n.REJECTED_QTY + n.RECEIVED_QTY, false);

            if (!string.IsNullOrEmpty(skuId))
            {
                query = query.Where(n => n.SKU_ID == skuId);
            }

            lpn_detail lpnDetail = null;
            if (!string.IsNullOrEmpty(innerCaseId))
            {
                lpnDetail = innerCaseProcess.Get(innerCaseId);
                if (lpnDetail == null)
                {
                    // An unknown inner case returns an empty list at once, so no case or lot
                    // filtering is tried.
                    return new List<ReceiptDetailSummaryOfReturnTypeDTO>();
                }
                if (string.IsNullOrEmpty(caseId))
                {
                    // A caseId passed by the caller wins; the inner case's own case is used only
                    // when none was given.
                    caseId = innerCaseProcess.GetCaseId(lpnDetail);
                }
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                query = query.Where(n => n.CASE_ID == caseId);
            }
            if (lot != null)
            {
                query = query.Where(CommonMethod.BuildConditionItems(lot, null, true));
            }

            // Pack and unit fields are not grouping keys, so each group reports the smallest value
            // found among its rows.
            var details = query.GroupBy(n => new
            {
                n.SKU_ID,
                n.EXTERNAL_LOT,
                n.LOT_ATTR01,
                n.LOT_ATTR02,
                n.PRODUCE_DATE,
                n.EXPIRE_DATE,
                n.CASE_ID
            }).Select(n => new
            {
                n.Key.SKU_ID,
                n.Key.CASE_ID,
                PACK_ID = n.Min(m => m.PACK_ID),
                UOM_ID = n.Min(m => m.UOM_ID),
                EA_UOM_ID = n.Min(m => m.EA_UOM_ID),
                EXTERNAL_LOT = n.Key.EXTERNAL_LOT,
                LOT_ATTR01 = n.Key.LOT_ATTR01,
                LOT_ATTR02 = n.Key.LOT_ATTR02,
                PRODUCE_DATE = n.Key.PRODUCE_DATE,
                EXPIRE_DATE = n.Key.EXPIRE_DATE,
                EXPECTED_QTY = n.Sum(m => m.EXPECTED_QTY),
                RECEIVED_QTY = n.Sum(m => m.RECEIVED_QTY),
                REJECTED_QTY = n.Sum(m => m.REJECTED_QTY)
            }).ToList();

            // With no SKU given, the result covers a single SKU, the one in whichever group comes
            // first. The grouping query applies no ordering.
            if (details.Count() > 0 && string.IsNullOrEmpty(skuId))
            {
                skuId = details.First().SKU_ID;
                details = details.Where(n => n.SKU_ID == skuId).ToList();
            }

            var result = details.Select(n => new ReceiptDetailSummaryOfReturnTypeDTO
            {
                CASE_ID = n.CASE_ID,
                PACK_ID = n.PACK_ID,
                UOM_ID = n.UOM_ID,
                EA_UOM_ID = n.EA_UOM_ID,
                LOT = new LotAttributeEditDTO
                {
                    EXTERNAL_LOT = n.EXTERNAL_LOT,
                    LOT_ATTR01 = n.LOT_ATTR01,
                    LOT_ATTR02 = n.LOT_ATTR02,
                    PRODUCE_DATE = n.PRODUCE_DATE,
                    EXPIRE_DATE = n.EXPIRE_DATE,
                },
                EXPECTED_QTY = n.EXPECTED_QTY,
                RECEIVED_QTY = n.RECEIVED_QTY,
                REJECTED_QTY = n.REJECTED_QTY,
                SKU_ID = n.SKU_ID,
            }).ToList();
            if (result.Count == 0)
            {
                return result;
            }
            foreach (var dto in result)
            {
                // Missing quantities count as zero. For example, expected 10, received 3 and
                // rejected null gives 7.
                dto.UNRECEIVED_QTY = dto.EXPECTED_QTY.GetValueOrDefault() - dto.RECEIVED_QTY.GetValueOrDefault() - dto.REJECTED_QTY.GetValueOrDefault();
            }
            if (!string.IsNullOrEmpty(innerCaseId))
            {
                decimal innerQty = innerCaseProcess.GetInnerPickedQty(innerCaseId);
                // The cap uses only the first row's unreceived quantity, and every row gets it.
                // For example, 12 picked and a first row with 8 unreceived sets each row's
                // expected quantity to 8.
                innerQty = Math.Min((decimal)result.First().UNRECEIVED_QTY, innerQty);
                foreach (var dto in result)
                {
                    dto.INNER_CASE_ID = innerCaseId;
                    dto.EXPECTED_QTY = innerQty;
                    // Received and rejected are reset, so each inner-case row shows its capped
                    // quantity as wholly unreceived.
                    dto.REJECTED_QTY = 0;
                    dto.RECEIVED_QTY = 0;
                    dto.UNRECEIVED_QTY = dto.EXPECTED_QTY.GetValueOrDefault();
                }
            }
            if (pageInfo != null)
            {
                // Paging happens in memory, after all filtering and inner-case adjustment.
                result = result.Pagination(pageInfo);
            }
            return result;
        }
    }
}
