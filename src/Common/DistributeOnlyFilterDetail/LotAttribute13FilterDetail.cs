/*
 * Narrows receipt detail rows in place, first by the external receipt id set on the filter. Then,
 * when a lot to match is set, it queries the receipt detail lot rows for the remaining receipt and
 * line ids and keeps only details whose receipt and line pair has a lot row with the wanted
 * LOT_ATTR13. IsValid is fixed at true, so under the filter manager this filter ends the chain
 * with its result.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DistributeOnlyFilterDetail
{
    /// <summary>
    /// LA13匹配
    /// </summary>
    public class LotAttribute13FilterDetail : IDistributeOnlyFilterDetail
    {
        /// <summary>
        /// 是否为包含收货
        /// </summary>
        public bool IsIncludeReceived { get; set; }
        /// <summary>
        /// 是否检测到有效匹配
        /// </summary>
        public bool IsValid { get; } = true;

        /// <summary>
        /// 拆方的LOT信息
        /// </summary>
        public LotAttributeDTO MathDetailLot { get; set; }

        /// <summary>
        /// 匹配ASN号
        /// </summary>
        public string EXTERNAL_RECEIPT_ID { get; set; }

        /// <summary>
        /// 是否为优先满足一个（补货非整托问题）
        /// </summary>
        public bool IsOnlyMatchOne => false;

        /// <summary>
        /// LA13
        /// </summary>
        /// <param name="details">待筛选的明细</param>
        /// <param name="lotInfo">LOT属性</param>
        /// <returns></returns>
        public List<ReceiptDetailQueryDTO> Filter(CrudRepositoryBase crud, List<ReceiptDetailQueryDTO> details, LotAttributeDTO lotInfo)
        {
            if (details != null && details.Count > 0)
            {
                // An empty filter id keeps only details that have no external receipt id.
                // Otherwise only exact matches stay; for example, filter "A" drops rows holding
                // "B" or null.
                if (string.IsNullOrEmpty(EXTERNAL_RECEIPT_ID))
                {
                    details.RemoveAll(d => !string.IsNullOrEmpty(d.EXTERNAL_RECEIPT_ID));
                }
                else
                {
                    details.RemoveAll(d => d.EXTERNAL_RECEIPT_ID != EXTERNAL_RECEIPT_ID);
                }
                if (MathDetailLot != null)
                {
                    // Receipt ids and line ids are matched as two separate sets, so lot rows for a
                    // receipt and line pair that no detail has can come back too. The pairwise
                    // check further down keeps only true pairs.
                    string[] receiptIds = details.Select(d => d.RECEIPT_ID).ToArray();
                    decimal[] lineIds = details.Select(d => d.LINE_ID).ToArray();
                    var detailLotQuery = crud.GetQueryableByQuery<receipt_detail_lot>(dl => receiptIds.Contains(dl.RECEIPT_ID) && lineIds.Contains(dl.LINE_ID), false);
                    // An empty LOT_ATTR13 on the lot to match selects lot rows whose LOT_ATTR13 is
                    // null or empty, not every row.
                    if (string.IsNullOrEmpty(MathDetailLot.LOT_ATTR13))
                    {
                        detailLotQuery = detailLotQuery.Where(dl => string.IsNullOrEmpty(dl.LOT_ATTR13));
                    }
                    else
                    {
                        detailLotQuery = detailLotQuery.Where(dl => dl.LOT_ATTR13 == MathDetailLot.LOT_ATTR13);
                    }
                    var detailLot = detailLotQuery.Select(dl => new ReceiptDetailLotQueryDTO { RECEIPT_ID = dl.RECEIPT_ID, LINE_ID = dl.LINE_ID, LOT_ATTR13 = dl.LOT_ATTR13 }).ToList();
                    // When no lot row matches, no detail can pass, so the whole list is emptied.
                    if (detailLot == null || detailLot.Count == 0)
                    {
                        details.Clear();
                    }
                    else
                    {
                        // Rows to drop are collected first and removed afterwards, because
                        // changing a List while its ForEach runs throws InvalidOperationException.
                        List<ReceiptDetailQueryDTO> removeItems = new List<ReceiptDetailQueryDTO>();
                        details.ForEach(detail =>
                        {
                            if (!detailLot.Any(dl => detail.RECEIPT_ID == dl.RECEIPT_ID && detail.LINE_ID == dl.LINE_ID))
                            {
                                removeItems.Add(detail);
                            }
                        });
                        if (removeItems.Count > 0)
                        {
                            removeItems.ForEach(r =>
                            {
                                details.Remove(r);
                            });
                        }
                    }
                }
            }
            // Returns the same list it received, now possibly shorter or empty.
            return details;
        }
    }
}
