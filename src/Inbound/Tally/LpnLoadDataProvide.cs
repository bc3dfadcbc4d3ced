/*
 * Finds the receipts tied to an LPN for tally, building on the receipt provider for Init and cache
 * registration. LoadOrder first takes distinct receipt ids from LPN rows on receipt details that
 * are not yet received. Only when that finds none does it fall back to putaway details with that
 * LPN in any status. GetOrderIdInfo reports the LPN as both LpnId and OrderId, together with the
 * ids from the last LoadOrder.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System.Linq;
namespace SCM.WMS7.Service.Inbound.Tally
{
    public class LpnLoadDataProvide : ReceiptLoadDataProvide
    {
        private CrudRepositoryBase repo;
        System.Collections.Generic.List<string> orderIds;

        public LpnLoadDataProvide(CrudRepositoryBase repo, CacheReceiptRelatedData receiptRelatedData) : base(receiptRelatedData, repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// orderIds stays null until LoadOrder runs.
        /// </summary>
        public override TallyOrderIdInfo GetOrderIdInfo()
        {
            return new TallyOrderIdInfo
            {
                Type = TallyOrderIdType.Lpn,
                LpnId = orderIdInfo.OrderId,
                OrderId = orderIdInfo.OrderId,
                OrderIds = orderIds
            };
        }

        /// <summary>
        /// Unlike the base LoadOrder, this override registers nothing further in the receipt cache;
        /// only the LPN id registered by Init is there.
        /// </summary>
        public override bool LoadOrder(string orderId)
        {
            //先查收货明细给过的LPN
            orderIds = repo.GetQueryableByQuery<receipt_detail_lpn>(a => a.IS_RECEIVED == "N" && a.LPN_ID == orderId).Select(s => s.RECEIPT_ID).Distinct().ToList();
            // The fallback replaces the empty list, so the result always comes from a single
            // source and is never a merge of both.
            if (StringHelper.IsEmpty(orderIds))//查上架给过的LPN,因为渠道化管理流程中是通过上架指令给lpn的
            {
                orderIds = repo.GetQueryableByQuery<putaway_detail>(a => a.LPN_ID == orderId).Select(s => s.RECEIPT_ID).Distinct().ToList();
            }
            return !StringHelper.IsEmpty(orderIds);
        }
    }
}
