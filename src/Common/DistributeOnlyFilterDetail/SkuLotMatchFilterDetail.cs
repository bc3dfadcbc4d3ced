/*
 * Matches receipt detail lines to an incoming lot by comparing its attributes with the lot rows
 * stored for each line. FilterValid turns the lot into a QueryModel held in the query field,
 * skipping IgnoreFields, and Filter must call it before using query. GetDetailLots loads the lot
 * rows for the eligible lines, and those rows are filtered by that query and mapped back to their
 * lines. The caller's list is then cleared and refilled with the result.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.DistributeOnlyFilterDetail
{
    /// <summary>
    /// 按Sku和Lot匹配
    /// </summary>
    public class SkuLotMatchFilterDetail : IDistributeOnlyFilterDetail
    {
        public SkuLotMatchFilterDetail()
        {
            IsOnlyMatchOne = true;
        }
        /// <summary>
        /// False when the lot yields no conditions or when no stored lot row matches. In both cases
        /// Filter returns the lines unchanged.
        /// </summary>
        public bool IsValid
        {
            get;private set;
        }

        /// <summary>
        /// 是否包含已收货状态的
        /// </summary>
        public bool IsIncludeReceived { get; set; }

        /// <summary>
        /// 只取最近的一个
        /// </summary>
        public bool IsOnlyMatchOne
        { get; set; }

        /// <summary>
        /// 是否允许收没有指定的批次收货
        /// </summary>
        public bool IsAllowOtherLot { get; set; }

        /// <summary>
        /// 忽略的字段
        /// </summary>
        public List<string> IgnoreFields { get; set; }

      
        #region 构建查询条件

        /// <summary>
        /// 数据库的查询条件
        /// </summary>
        private QueryModel query;

        private bool FilterValid(LotAttributeDTO lotInfo)
        {
            query = CommonMethod.BuildConditionItems(lotInfo, IgnoreFields, true);
            // An empty condition list marks the filter as not applicable, and Filter then returns
            // the lines as given.
            IsValid = query.Items.Count > 0;
            return IsValid;
        }
        #endregion 构建查询条件

        #region 获取单据批次

        /// <summary>
        /// 取单据批次
        /// </summary>
        /// <param name="details"></param>
        /// <param name="crud"></param>
        /// <returns></returns>
        private List<receipt_detail_lot> GetDetailLots(List<ReceiptDetailQueryDTO> details, CrudRepositoryBase crud)
        {
            var search = CommonMethod.BuildKeyOrGroupSearchParameters(details,
                (field, d) =>
                {
                    if (field == "RECEIPT_ID") return d.RECEIPT_ID;
                    return d.LINE_ID;
                },
            true, "RECEIPT_ID", "LINE_ID");
            return crud.GetByPage<receipt_detail_lot>(search).ToList();
        }
        #endregion

        public List<ReceiptDetailQueryDTO> Filter(CrudRepositoryBase crud, List<ReceiptDetailQueryDTO> details, LotAttributeDTO lotInfo)
        {
            if (details.Count > 0)
            {
                if (!FilterValid(lotInfo)) return details;

                //包含收货完成的
                var validDetails = IsIncludeReceived ? details :
                                    details.Where(n => n.RECEIPT_STATUS_SC != ReceiptStatus.Received.ToString()).ToList();

                //取单据批次
                var detailLots = GetDetailLots(validDetails, crud);

                List<ReceiptDetailQueryDTO> tempDetails = new List<ReceiptDetailQueryDTO>();

                // The order of the matched rows decides which line is taken first in single-line
                // mode.
                var lots = detailLots.AsQueryable().Where(query).ToList();

                foreach (var lot in lots)
                {
                    tempDetails.Add(validDetails.First(n => n.RECEIPT_ID == lot.RECEIPT_ID && n.LINE_ID == lot.LINE_ID));
                    if (IsOnlyMatchOne)
                    {                       
                        // tempDetails is a separate list, so clearing details does not lose the
                        // match even when validDetails is the same list object.
                        details.Clear();
                        details.AddRange(tempDetails);
                        return details;
                    }
                }

                // When no row matched, IsValid is reset to false and the full input, received
                // lines included, is returned.
                if (lots.Count == 0)
                {
                    IsValid = false;
                    return details;
                }

                //取其他
                if (IsAllowOtherLot)
                {
                    // Unmatched eligible lines are appended after the matched ones, so matched
                    // lines stay first in the order.
                    tempDetails.AddRange(validDetails.Except(tempDetails));
                }

                details.Clear();
                details.AddRange(tempDetails);
            }
            return details;
        }
    }
}
