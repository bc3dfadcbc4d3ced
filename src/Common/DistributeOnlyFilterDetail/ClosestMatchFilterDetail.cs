/*
 * Narrows receipt detail lines to the one line whose stored lot production date lies nearest to
 * the incoming lot's date. Filter validates the incoming lot through FilterValid, which sets
 * IsValid, and optionally drops received lines. It then loads the receipt_detail_lot rows for the
 * kept lines, picks one row and maps it back to its line. The caller's list is cleared and
 * refilled in place, so it ends with one line or none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DistributeOnlyFilterDetail
{
    /// <summary>
    /// 按最接近生産日期匹配
    /// </summary>
    public class ClosestMatchFilterDetail : IDistributeOnlyFilterDetail
    {
        /// <summary>
        /// Set only by FilterValid, so an empty input list leaves the value from an earlier call
        /// unchanged.
        /// </summary>
        public bool IsValid
        { get; private set; }

        /// <summary>
        /// 是否包含已收货状态的
        /// </summary>
        public bool IsIncludeReceived { get; set; }


        /// <summary>
        /// 只取最近的一个
        /// </summary>
        public bool IsOnlyMatchOne { get { return true; } }

        private bool FilterValid(LotAttributeDTO lotInfo)
        {
            IsValid = lotInfo.PRODUCE_DATE != null;
            return IsValid;
        }

        public List<ReceiptDetailQueryDTO> Filter(CrudRepositoryBase crud, List<ReceiptDetailQueryDTO> details, LotAttributeDTO lotInfo)
        {
            if (details.Count > 0)
            {
                // Without an incoming production date there is nothing to measure against, so the
                // lines come back untouched.
                if (!FilterValid(lotInfo)) return details;
                ReceiptDetailQueryDTO matchDetail = null;

                //是否过滤收货的单据
                var validDetails = IsIncludeReceived ? details :
                                    details.Where(n => n.RECEIPT_STATUS_SC != ReceiptStatus.Received.ToString());

                if (validDetails.Count() > 0)
                {
                    receipt_detail_lot closestLineId = null;
                    // The lot rows are looked up only from the lines kept above, so when
                    // received lines are excluded, the line picked is never a received one.
                    var search = CommonMethod.BuildKeyOrGroupSearchParameters(validDetails.ToList(),
                        (field, d) =>
                           {
                               if (field == "RECEIPT_ID") return d.RECEIPT_ID;
                               return d.LINE_ID;
                           },
                        true, "RECEIPT_ID", "LINE_ID");
                    var detailLotList = crud.GetByPage<receipt_detail_lot>(search).ToList();

                    var detailLots = detailLotList.Where(n => n.PRODUCE_DATE == null);

                    List<receipt_detail_lot> tempDetailLots = detailLotList.Where(n => n.PRODUCE_DATE != null)
                                                                        .OrderBy(n => n.PRODUCE_DATE).ToList();
                    if (tempDetailLots.Count > 0)
                    {
                        // FindIndex gives the first row dated strictly later than the incoming
                        // date. Example: incoming 10th with rows on the 5th and 12th gives index
                        // 1, beforeDays 5 and nextDays 2, so the 12th is chosen. A row on the same
                        // date counts as before, with 0 days.
                        var findIndex = tempDetailLots.FindIndex(n => n.PRODUCE_DATE > lotInfo.PRODUCE_DATE);
                        if (findIndex == 0)//全部比收货批次日期大，取第一个
                        {
                            closestLineId = tempDetailLots.First();
                        }
                        else if (findIndex == -1) //全部不大于收货批次日期，取最后一个
                        {
                            closestLineId = tempDetailLots.Last();
                        }
                        else
                        {
                            var before = tempDetailLots[findIndex - 1];
                            var after = tempDetailLots[findIndex];

                            int beforeDays = (lotInfo.PRODUCE_DATE.Value - before.PRODUCE_DATE.Value).Days;
                            int nextDays = (after.PRODUCE_DATE.Value - lotInfo.PRODUCE_DATE.Value).Days;

                            // Ties go to the earlier row, and TimeSpan.Days keeps only whole days.
                            closestLineId = beforeDays <= nextDays ? before : after;
                        }
                    }
                    else if (detailLots.Count() > 0) //未设置生成日期批次去第一个
                    {
                        closestLineId = detailLots.First();
                    }

                    if (closestLineId != null)
                    {
                        matchDetail = details.First(n => n.RECEIPT_ID == closestLineId.RECEIPT_ID && n.LINE_ID == closestLineId.LINE_ID);
                    }
                }

                // validDetails is a lazy view over details, so the list is cleared only after the
                // match has been read from it.
                details.Clear();
                if (matchDetail != null)
                {
                    details.Add(matchDetail);
                }
            }
            return details;
        }
    }
}
