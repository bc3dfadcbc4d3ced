/*
 * Reorders receipt detail lines so that lines from higher-priority receipts come first, without
 * cutting the list down to one line. Receipts are loaded from v_receipt_list, and their R_UDF1
 * value is compared with the three strings from priorityRule. Matching receipts are taken in key
 * order 0, 1, 2, then the remaining receipts follow, and each group is sorted by CREATED_DATE. A
 * new list is returned rather than changing the caller's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DistributeOnlyFilterDetail.Garbetro
{
    /// <summary>
    /// 匹配优先级
    /// </summary>
    public class OrderPriorityMatchFilterDetail : IDistributeOnlyFilterDetail
    {

        public bool IsValid
        {
            get { return true; }
        }

        /// <summary>
        /// 是否包含已收货状态的
        /// </summary>
        public bool IsIncludeReceived { get; set; }

        /// <summary>
        /// 不需要
        /// </summary>
        public bool IsOnlyMatchOne
        { get { return false; } }

        

        public List<ReceiptDetailQueryDTO> Filter(CrudRepositoryBase crud, List<ReceiptDetailQueryDTO> details, LotAttributeDTO lotInfo)
        {
            if (details.Count > 0)
            {
                var receiptIds = details.Select(n => n.RECEIPT_ID).Distinct();
                // With only one receipt there is nothing to rank, so the lines keep their given
                // order.
                if (receiptIds.Count() == 1) return details;

                List<ReceiptDetailQueryDTO> newDetails = new List<ReceiptDetailQueryDTO>();
                var receipts = crud.GetByQuery<v_receipt_list>(n => receiptIds.Contains(n.RECEIPT_ID));
                var priority = priorityRule();
                var findReceipts = receipts.Where(n => priority.Values.Contains(n.R_UDF1));

                // Keys run from 0 to Count-1, so priority[i] looks up the dictionary by key and
                // walks the priorities in order.
                for (int i = 0; i < priority.Count; i++)
                {
                    foreach (var tempReceipt in findReceipts.Where(n => n.R_UDF1 == priority[i])
                                                     .OrderBy(n => n.CREATED_DATE))
                    {
                        newDetails.AddRange(details.Where(n => n.RECEIPT_ID == tempReceipt.RECEIPT_ID));
                    }
                }

                // Receipts whose R_UDF1 matches none of the priorities follow, oldest first. A
                // line is kept only if its receipt was returned by the query.
                foreach (var tempReceipt in receipts.Where(n => !priority.Values.Contains(n.R_UDF1))
                                                 .OrderBy(n => n.CREATED_DATE))
                {
                    newDetails.AddRange(details.Where(n => n.RECEIPT_ID == tempReceipt.RECEIPT_ID));
                }
                details = newDetails;
            }
            return details;
        }


        /// <summary>
        /// 优先级规则
        /// </summary>
        /// <returns></returns>
        private Dictionary<int, string> priorityRule()
        {
            var priorityRule = new Dictionary<int, string>();
            priorityRule.Add(0,C.R("DistributeOnlyFilterDetail_Garbetro_000001"));
            priorityRule.Add(1, C.R("DistributeOnlyFilterDetail_Garbetro_000002"));
            priorityRule.Add(2, C.R("DistributeOnlyFilterDetail_Garbetro_000003"));
            return priorityRule;
        }
    }
}
