/*
 * Maps an LPN to the receipts that still have putaway work on it, inheriting Init and receipt
 * cache registration from the receipt provider. LoadOrder first confirms the LPN exists, then
 * gathers distinct receipt ids from putaway details on that LPN in New or Processing status.
 * GetOrderIdInfo reports the found LPN id and those receipt ids, so it reflects the most recent
 * LoadOrder call.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System.Linq;

namespace SCM.WMS7.Service.Inbound.Putaway
{
    public class LpnLoadDataProvide : ReceiptLoadDataProvide
    {
        private CrudRepositoryBase repo;
        string lpnId;
        System.Collections.Generic.List<string> orderIds;

        public LpnLoadDataProvide(CrudRepositoryBase repo, CacheReceiptRelatedData receiptRelatedData) : base(receiptRelatedData)
        {
            this.repo = repo;
        }

        /// <summary>
        /// lpnId and orderIds stay null until LoadOrder runs; OrderId comes from the info given to
        /// Init.
        /// </summary>
        public override PutawayOrderIdInfo GetOrderIdInfo()
        {
            return new PutawayOrderIdInfo
            {
                Type = PutawayOrderIdType.Lpn,
                LpnId = lpnId,
                OrderId = orderIdInfo.OrderId,
                OrderIds = orderIds
            };
        }

        public override bool LoadOrder(string orderId)
        {
            //先查LPN
            lpnId = repo.GetQueryableByQuery<lpn>(a => a.LPN_ID == orderId).Select(s => s.LPN_ID).FirstOrDefault();
            // An unknown LPN returns here before orderIds is touched, so orderIds keeps whatever
            // an earlier call left in it.
            if (string.IsNullOrEmpty(lpnId))
            {
                return false;
            }
            //查单据
            int[] canStatus = new int[] {
                          PutawayStatus.New,
                          PutawayStatus.Processing };
            // Putaway details in any other status are excluded, and Distinct collapses several
            // detail rows of one receipt into a single id.
            orderIds = repo.GetQueryableByQuery<putaway_detail>(p => p.LPN_ID == orderId && canStatus.Contains(p.PT_STATUS_SC)).Select(s => s.RECEIPT_ID).Distinct().ToList();
            return !StringHelper.IsEmpty(orderIds);
        }
    }
}
