/*
 * Lets detail lines through in their given order. It passes either the first eligible line alone
 * or every eligible line, and received lines count as eligible only when IsIncludeReceived is set.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.DistributeOnlyFilterDetail
{
    /// <summary>
    /// 逐条匹配
    /// </summary>
    public class OneByOneMatchFilterDetail : IDistributeOnlyFilterDetail
    {
        public OneByOneMatchFilterDetail()
        {
            // Single-line mode is the default until a caller sets IsOnlyMatchOne to false.
            IsOnlyMatchOne = true;
        }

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
                    ReceiptDetailQueryDTO tempDetail = IsIncludeReceived ? details.FirstOrDefault() :
                                                           details.FirstOrDefault(n => n.RECEIPT_STATUS_SC != ReceiptStatus.Received.ToString());
                    
                    // The caller's list is cleared and refilled in place, so it ends with one
                    // line, or none if every line was received.
                    details.Clear();
                    if (tempDetail != null)
                    {
                        details.Add(tempDetail);
                    }
                }
                else
                {
                    //是否包含已收货状态的
                    if (!IsIncludeReceived)
                        details = details.Where(n => n.RECEIPT_STATUS_SC != ReceiptStatus.Received.ToString()).ToList();
                }
            }           
            return details;
        }
    }
}
