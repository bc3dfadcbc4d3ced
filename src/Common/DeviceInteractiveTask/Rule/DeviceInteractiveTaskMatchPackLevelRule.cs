/*
 * Abstract rule that groups task data by location, target location, owner, SKU and a pack level
 * chosen by the subclass. Each group's pack quantity at that level becomes its capacity. Before
 * grouping, it loads the SKUs of every owner into the shared owner cache and registers their pack
 * IDs with the pack service. The filter and the group builder then call Init on that pack service
 * for each item, so GetPack always answers for the most recent Init.
 */
using System.Linq;
using System.Collections.Generic;

using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Entities;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Services;
using SCM.WMS7.DTO.Api;

using Quantum.Framework.Core.StandardLib.Exceptions;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Rule
{
    public abstract class DeviceInteractiveTaskMatchPackLevelRule : DeviceInteractiveTaskMatchQtyRule
    {
        private CacheOwnerInfo ownerInfo;
        private ISkuPackService skuPackService;

        protected abstract string PackLevel { get; }

        public DeviceInteractiveTaskMatchPackLevelRule(CacheOwnerInfo ownerInfo, ISkuPackService skuPackService, IDeviceInteractiveTaskRepository repo, IDeviceTaskRuleRelatedData ruleData)
            : base(repo, ruleData)
        {
            this.ownerInfo = ownerInfo;
            this.skuPackService = skuPackService;
        }

        protected override List<GroupRuleWithQty> GroupByRule(List<ITaskData> waitPushData)
        {
            // This must run first, because GetSku and GetPack below read from the caches it fills.
            this.CachePack(waitPushData);
            return waitPushData.Where(n =>
            {
                // Items whose SKU has no pack at PackLevel are filtered out here, and SendTask
                // then marks them as unmatched.
                this.skuPackService.Init(this.ownerInfo.GetSku(n.GetOwnerId(), n.GetSkuId(), false).PACK_ID);
                return this.skuPackService.GetPack(this.PackLevel, false) != null;
            })
                 .GroupBy(n => new string[] { n.GetLoc(), n.GetToLoc(), n.GetOwnerId(), n.GetSkuId(), this.PackLevel }.GenerateUniqueKey())
                 .Select(n =>
                 {
                     var first = n.First();
                     // Init is called again for the group's first item, because the shared service
                     // was last set by whichever item the filter checked last. All items in a
                     // group share owner and SKU, so the first item stands for the whole group.
                     this.skuPackService.Init(this.ownerInfo.GetSku(first.GetOwnerId(), first.GetSkuId(), false).PACK_ID);
                     return new GroupRuleWithQty
                                 {
                                     RuleKey = n.Key,
                                     TaskDatas = n.ToList(),
                                     Qty = this.skuPackService.GetPack(this.PackLevel, false).PACK_QTY.Value
                                 };
                 })
                 .ToList();
        }

        private void CachePack(List<ITaskData> waitPushData)
        {
            List<sku> skus = new List<sku>();
            // SKU IDs are deduplicated per owner before being added to the cache, and pack IDs are
            // deduplicated across all owners before registration.
            foreach (var group in waitPushData.GroupBy(n => n.GetOwnerId()))
            {
                string ownerId  = group.Key;
                string[] skuIds = group.Select(n => n.GetSkuId()).Distinct().ToArray();
                this.ownerInfo.AddSkus(ownerId, skuIds);
                skus.AddRange(this.ownerInfo.GetSkus(ownerId));
            }

            skuPackService.Register(skus.Select(n => n.PACK_ID).Distinct().ToList());
        }
    }
}
