/*
 * Prevents over-receiving by weight. It works on the weight kept in LOT_ATTR03, and only for
 * receipts of type "NB" whose receipt UDF R_UDF6 is "Y". For each receipt line in Data, it adds
 * the weights already recorded in receipt history to the weights being received now. It then
 * compares that total with the ordered weight on the v_receipt_detail line. Data is assumed to
 * belong to a single receipt, because only the first row's RECEIPT_ID is used.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyWeightLotControl : ReceivingStrategyValidation
    {
        public ReceivingStrategyWeightLotControl(IWmsWorkContext unity) : base(unity)
        {
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.relatedInfo = unity.Resolve<CacheReceiptRelatedData>();
        }

        private CacheOwnerInfo ownerInfo;
        private CacheReceiptRelatedData relatedInfo;

        public override DTO.Enum.ReceivingStrategy Strategy
        {
            get
            {
                return DTO.Enum.ReceivingStrategy.WeightLotControll;
            }
        }

        public override void Check()
        {
            if (Data == null || Data.Count == 0)
            {
                return;
            }
            string id = Data.First().RECEIPT_ID;
            if (!IsCheckOrder(id))
            {
                return;
            }

            List<v_receipt_detail> vdetails = GetVDetails(id);
            List<receipt_detail_history> historys = GetHistorrys(id);



            // Incoming rows are grouped by receipt line, so several rows for one line are summed
            // together.
            foreach(var grp in Data.GroupBy(n=> n.RECEIPT_LINE_ID).ToDictionary(n => n.Key, n => n.ToList()))
            {
                List<receipt_detail_history> lst = new List<receipt_detail_history>();
                // Every receipt line in Data must exist in vdetails, because First throws
                // otherwise.
                var vdetail = vdetails.First(a => a.LINE_ID == grp.Key);
                List<receipt_detail_history> histroyLst = historys.Where(a => a.RECEIPT_LINE_ID == grp.Key).ToList();
                lst.AddRange(histroyLst);
                lst.AddRange(grp.Value);
                // Empty weights count as zero, and a non-numeric value makes Convert.ToDecimal
                // throw a FormatException. Example: ordered 100, history 60 and incoming 50 give
                // 110, which is over 100 and throws.
                decimal totalLot = lst.Sum(a => string.IsNullOrEmpty(a.LOT_ATTR03) ? 0 : Convert.ToDecimal(a.LOT_ATTR03));
                decimal orderedLot = string.IsNullOrEmpty(vdetail.LOT_ATTR03) ? 0 : Convert.ToDecimal(vdetail.LOT_ATTR03);
                if (totalLot > orderedLot)
                {
                    throw new BusinessException(string.Format("入库单{0}行号{1}收货公斤数{2}大于明细公斤数{3},公斤数不允许超收", id, vdetail.LINE_ID, totalLot, orderedLot));
                }
            }
        }

        private bool IsCheckOrder(string id)
        {
            // Register must run before GetOrder and GetUdf, so that the cache serves this
            // receipt's header and UDF row.
            relatedInfo.Register(id);
            var order = relatedInfo.GetOrder();
            var udf = relatedInfo.GetUdf();
            if (order.RECEIPT_TYPE_SC == "NB" && udf.R_UDF6 == "Y")
            {
                return true;
            }
            return false;
        }

        private List<v_receipt_detail> GetVDetails(string id)
        {
            return aiou.GetQueryableByQuery<v_receipt_detail>(n => n.RECEIPT_ID == id).ToList();
        }

        private List<receipt_detail_history> GetHistorrys(string id)
        {
            return aiou.GetByQuery<receipt_detail_history>(n => n.RECEIPT_ID == id);
        }
    }
}
