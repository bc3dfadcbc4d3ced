/*
 * Keeps only detail lines whose status is Received, either the first such line or all of them,
 * depending on IsOnlyMatchOne, which the constructor sets to true.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.DistributeOnlyFilterDetail
{
    /// <summary>
    /// 收货完成匹配
    /// </summary>
    public class ReceivedCompletedMatchFilterDetail : IDistributeOnlyFilterDetail
    {
        public ReceivedCompletedMatchFilterDetail()
        {
            IsOnlyMatchOne = true;
        }

        /// <summary>
        /// Always true, because this filter does not read lotInfo.
        /// </summary>
        public bool IsValid
        {
            get { return true; }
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

        public List<ReceiptDetailQueryDTO> Filter(CrudRepositoryBase crud, List<ReceiptDetailQueryDTO> details, LotAttributeDTO lotInfo)
        {
            if (details.Count > 0)
            {
                if (IsOnlyMatchOne)
                {
                    ReceiptDetailQueryDTO tempDetail = details.FirstOrDefault(n => n.RECEIPT_STATUS_SC == ReceiptStatus.Received.ToString());

                    // The list is cleared in place, so if no line was received the caller gets
                    // back an empty list.
                    details.Clear();
                    if (tempDetail != null)
                    {
                        details.Add(tempDetail);
                    }
                }
                else
                {
                  // Here a new filtered list is returned, and the caller's list is left unchanged.
                  details =details.Where(n => n.RECEIPT_STATUS_SC == ReceiptStatus.Received.ToString()).ToList();
                }
            }
            return details;
        }
    }
}
