/*
 * Builds a warning for a receipt when any of its items lacks logistics measurements, but only
 * while a system setting switch is on. GetTip turns the comma-separated business line IDs into a
 * list and calls GetItems. GetItems reads the receipt's putaway details and collects their SKU and
 * owner IDs. It then fetches the matching items through BuildItemSearchParameters. Any item with a
 * zero length, width, height or gross weight is named in the returned text.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Configration.DTO.Query;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class QUARETORReceiveTip : SCM.WMS7.Service.ModuleTip.Tip
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        SCM.WMS7.Service.Common.Cache.CacheSysSetting sysSetting;

        public QUARETORReceiveTip(IWmsWorkContext unity, CrudRepositoryBase repo) : base(unity, repo)
        {
            this.unity = unity;
            this.repo = repo;
            // The setting cache is built on the same work context, and GetTip reads its switch
            // through it.
            sysSetting = new Common.Cache.CacheSysSetting(unity);
        }

        public override string GetTip(Service.ModuleTip.TipDataSource data)
        {
            var result = string.Empty;
            // An empty string means no tip; when the switch is off, no items are fetched.
            if (!sysSetting.IsSettingSwitchOn("SYS-QUARETOR-10004", null))
                return result;
            // For example, "3,5,3" gives [3, 5], while a null or empty value gives an empty list,
            // so every putaway detail is used.
            List<decimal> businessLineIds = string.IsNullOrEmpty(data.BussnessLineIds) ? new List<decimal>() : data.BussnessLineIds.Split(',').ToList().Select(a => Convert.ToDecimal(a)).Distinct().ToList();
            //查询是入库单sku是否都有需要采集的物流属性的信息
            //获取入库单中的sku
            List<ItemAllQueryDTO> items = GetItems(data.BussnessId, businessLineIds);
            // A single zero among the four measurements is enough to list the item.
            var lackItems = items.Where(a => a.LENGTH == 0 || a.Width == 0 || a.Height == 0||a.GrossWGT==0).ToList();
            if (lackItems.Any())
            {
                // Items A and B give "A,B" plus the fixed suffix, and Distinct keeps an ItemID
                // returned for several owners from repeating.
                result = String.Join(",", lackItems.Select(a => a.ItemID).Distinct().ToList()) + "为新品，需采集物流属性";
            }
            return result;
        }

        // The receipt's putaway details (all when lineIds is empty) give the SKUs and owners whose items are read.
        private List<ItemAllQueryDTO> GetItems(string receiptId, List<decimal> lineIds)
        {
            var receiptRelatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData>();
            receiptRelatedData.Register(receiptId);
            var putawayDetails = lineIds.Any() ? receiptRelatedData.GetPutawayDetails(lineIds) : receiptRelatedData.GetPutawayDetails();
            // The SKU and owner lists are built separately, so each detail's SKU–owner pairing is
            // not kept in the search.
            return SCM.WMS7.Proxy.ThirdParty.SCMConfigrationClinet.GetInstance().SearchItems(BuildItemSearchParameters(
                putawayDetails.Select(a => a.SKU_ID).Distinct().ToList(), putawayDetails.Select(a => a.OWNER_ID).Distinct().ToList()));
        }

        public SearchParameters BuildItemSearchParameters(List<string> skuIds, List<string> ownerIds)
        {
            return CommonMethod.BuildSearchParameters(
                1000,
                new ConditionItem()
                {
                    Field = "ItemID",
                    Method = QueryMethod.IN,
                    Value = skuIds
                },
                 new ConditionItem()
                 {
                     Field = "OwnerID",
                     Method = QueryMethod.IN,
                     Value = ownerIds
                 });
        }
    }
}
