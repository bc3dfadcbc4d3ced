/*
 * Base of a decorator chain over pick-task calculators: every inventory-group and port member is
 * forwarded to the wrapped calculator, and Calculator runs the wrapped one first, stores the SKU
 * order details, then calls the subclass's Decorator hook. SetDecorated must be called before
 * Calculator or any forwarded member. Helpers built on the stored details group assigned task
 * details by customer and sum customer volumes, either from each unit's pack volume or per
 * pick-mode group by case, piece or container rules. Other helpers pick relay grid ports by
 * storage zone and rank waiting lists by shared SKUs. The customer grouping and volume caches are
 * filled on first use and never rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Contract.WMS7.IService.Allocation;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.Contract.MutiTenant.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    public abstract partial class CalculatorPickTaskInfoDecorator : CalculatorPickTaskInfoAbstrator
    {
        /// <summary>
        /// Target of every forwarded member; set through SetDecorated.
        /// </summary>
        protected CalculatorPickTaskInfoAbstrator decorated;
        /// <summary>
        /// Assigned in Calculator; GetDetailGroupCustomer reads it, so the volume helpers only work
        /// after Calculator has run.
        /// </summary>
        protected Dictionary<string, List<WavePickTaskWaitingList>> skuOrderDetails;
        private Dictionary<string, List<WavePickTaskInfo>> detailGroupCustomer;
        Dictionary<string, decimal> customerVolumes;

        private CacheLocationData locData;

        protected CalculatorPickTaskInfoDecorator(IWmsWorkContext unity) : base(unity)
        {
            // Resolved once at construction from the work context and exposed through LocData.
            this.locData = unity.Resolve<CacheLocationData>();
        }

        /// <summary>
        /// 装饰器入口
        /// </summary>
        protected abstract void Decorator();

        /// <summary>
        /// 获取某个商品对应的所有库存组
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="groupKey"></param>
        /// <returns></returns>
        public override Dictionary<string, List<vinventory>> GetAllRepInvs(string skuId, string groupKey)
        {
            return decorated.GetAllRepInvs(skuId, groupKey);
        }

        /// <summary>
        /// 库存汇总到库存组
        /// 注:该接口只有存在使用时，才返回数据
        /// </summary>
        public override Dictionary<vinventory, Tuple<List<vinventory>, decimal>> InvGroups
        {
            get { return decorated.InvGroups; }
        }

        /// <summary>
        /// 返回每个商品相关联的补货策略
        /// </summary>
        public override Dictionary<sku_replenishment, string> SkuRepRotationRuleIdGroup
        {
            get { return decorated.SkuRepRotationRuleIdGroup; }
        }

        /// <summary>
        /// 联合拣选信息
        /// </summary>
        public override List<wave_pick_task_customer_loc_cg> CustomerLocConverges
        {
            get { return decorated.CustomerLocConverges; }
        }

        /// <summary>
        /// 客户分拨拆分口
        /// </summary>
        public override List<wave_pick_task_customer_split> CustomerSplitPickedPorts
        {
            get { return decorated.CustomerSplitPickedPorts; }
        }

        /// <summary>
        /// 客户分拨分播口
        /// </summary>
        public override List<wave_pick_task_customer_split> CustomerDistributionPorts
        {
            get { return decorated.CustomerDistributionPorts; }
        }

        public override void Calculator(Dictionary<string, List<WavePickTaskWaitingList>> skuOrderDetails, Dictionary<string, List<vinventory>> skuInvs)
        {
            // The wrapped calculator runs first so its results, such as InvGroups, already exist
            // when this layer's Decorator runs; nested decorators therefore execute innermost
            // first.
            decorated.Calculator(skuOrderDetails, skuInvs);
            this.skuOrderDetails = skuOrderDetails;
            Decorator();
        }

        public void SetDecorated(CalculatorPickTaskInfoAbstrator decorated)
        {
            this.decorated = decorated;
        }

        /// <summary>
        /// 获取客户体积信息
        /// </summary>
        /// <returns></returns>
        protected Dictionary<string, decimal> GetPickTaskCustomerVolume()
        {
            // Computed once; later calls return the same dictionary even if the details have
            // changed since.
            if (customerVolumes == null)
            {
                var customerDetails = GetDetailGroupCustomer();
                customerVolumes = GetPickTaskCustomerVolume(customerDetails);
            }
            return customerVolumes;
        }

        /// <summary>
        /// 获取按拣选明细上的客户分组实体
        /// </summary>
        /// <returns></returns>
        protected Dictionary<string, List<WavePickTaskInfo>> GetDetailGroupCustomer()
        {
            if (detailGroupCustomer == null)
            {
                // Flattens every waiting list of every SKU into their ASSIGN_INFO_LIST task
                // details.
                var details = skuOrderDetails.SelectMany(n => n.Value).SelectMany(n => n.ASSIGN_INFO_LIST).ToList();
                detailGroupCustomer = details.GroupBy(n => n.CustomerId).ToDictionary(n => n.Key, n => n.ToList());
            }
            return detailGroupCustomer;
        }

        /// <summary>
        /// 按拣选模式分组获取体积
        /// </summary>
        /// <param name="groupTaskTypes">拣选模式分组</param>
        /// <returns></returns>
        protected List<Dictionary<string, decimal>> GetPickTaskCustomerVolumeGroupType(List<WavePickTaskMode[]> groupTaskTypes)
        {
            // With no mode groups, one dictionary is returned, holding per-customer unit-pack
            // volume over all details.
            if (groupTaskTypes.Count == 0)
            {
                return new List<Dictionary<string, decimal>> { GetPickTaskCustomerVolume() };
            }

            //获取客户明细
            Dictionary<string, List<WavePickTaskInfo>> customerDetails = GetDetailGroupCustomer();

            //模式分组键值对
            Dictionary<WavePickTaskMode[], int> dicTaskTypeGroupIndex = new Dictionary<WavePickTaskMode[], int>();
            // Kept parallel to groupTaskTypes: index i holds the per-customer details for
            // groupTaskTypes[i]; the index dictionary is keyed by array reference, so passing the
            // same array instance twice makes Add throw.
            List<Dictionary<string, List<WavePickTaskInfo>>> dicTaskTypeCustomerDetails = new List<Dictionary<string, List<WavePickTaskInfo>>>();
            for (int i = 0; i < groupTaskTypes.Count; i++)
            {
                dicTaskTypeGroupIndex.Add(groupTaskTypes[i], i);
                dicTaskTypeCustomerDetails.Add(new Dictionary<string, List<WavePickTaskInfo>>());
            }

            //对客户维度的明细做拆分	
            foreach (var customerDetail in customerDetails)
            {
                foreach (var taskDetail in customerDetail.Value)
                {
                    // The first group containing the detail's mode wins; details whose mode is in
                    // no group count toward no group's volume.
                    var groupTypes = groupTaskTypes.FirstOrDefault(n => n.Contains(taskDetail.Mode));
                    if (groupTypes != null)
                    {
                        var dicCustomerDetails = dicTaskTypeCustomerDetails[dicTaskTypeGroupIndex[groupTypes]];
                        if (!dicCustomerDetails.ContainsKey(customerDetail.Key))
                        {
                            dicCustomerDetails.Add(customerDetail.Key, new List<WavePickTaskInfo>());
                        }
                        dicCustomerDetails[customerDetail.Key].Add(taskDetail);
                    }
                }
            }

            //计算分组体积
            List<Dictionary<string, decimal>> groupVolumeList = new List<Dictionary<string, decimal>>();
            for (int i = 0; i < dicTaskTypeCustomerDetails.Count; i++)
            {
                //该分组计算方式类型
                string countTypeeBindKind = null;
                // Reverse lookup from position back to the mode array for that group.
                var type = dicTaskTypeGroupIndex.First(n => n.Value == i).Key;
                // CASE wins when a group holds both case and piece modes; otherwise PIECE_PICK
                // selects PIECE, and any other group uses PIECE2.
                if (type.Contains(WavePickTaskMode.CASE_PICK))
                {
                    countTypeeBindKind = "CASE";
                }
                else
                {
                    countTypeeBindKind = type.Contains(WavePickTaskMode.PIECE_PICK) ? "PIECE" : "PIECE2";//第二种按件计算方式，按件接拣可以根据料箱本身体积算
                }

                //计算
                groupVolumeList.Add(GetPickTaskCustomerContainerVolume(dicTaskTypeCustomerDetails[i], countTypeeBindKind));
            }

            return groupVolumeList;
        }

        /// <summary>
        /// 计算体积时以容器为准
        /// </summary>
        /// <param name="detailGroupCustomer"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private Dictionary<string, decimal> GetPickTaskCustomerContainerVolume(Dictionary<string, List<WavePickTaskInfo>> detailGroupCustomer, string type)
        {
            var customerVolumess = detailGroupCustomer.ToDictionary(n => n.Key,
                n =>
                {
                    decimal customerVolume = 0;
                    if (type == "CASE")
                    {
                        // Per pack, volume is case volume times cases rounded up, using the first
                        // detail's PackQty: case volume 0.05, total qty 25, PackQty 12 gives
                        // ceil(2.08) = 3, so 0.15; packs without a positive case volume or PackQty
                        // add 0.
                        foreach (var details in n.Value.GroupBy(m => m.PackId))
                        {
                            // Init sets the service's current pack, so CasePack must be read right
                            // after it for this pack id.
                            skuPackService.Init(details.Key);
                            var pack = skuPackService.CasePack;
                            if (pack != null && pack.VOLUME > 0 && details.First().PackQty > 0)
                            {
                                customerVolume += pack.VOLUME.GetValueOrDefault() * Math.Ceiling(details.Sum(m => m.TaskQty) / details.First().PackQty);
                            }
                        }
                        return customerVolume;
                    }
                    else if (type == "PIECE2") //容器明细按照最大组合来算
                    {
                        // PIECE2: unit-pack volume times total task quantity per pack, ignoring
                        // containers.
                        foreach (var details in n.Value.GroupBy(m => m.PackId))
                        {
                            skuPackService.Init(details.Key);
                            var pack = skuPackService.EAPack;
                            if (pack != null && pack.VOLUME > 0)
                            {
                                customerVolume += pack.VOLUME.GetValueOrDefault() * details.Sum(m => m.TaskQty);
                            }
                        }
                        return customerVolume;
                    }
                    else
                    {
                        // PIECE: each distinct TaskId adds its first detail's container volume
                        // once, e.g. two tasks of three details each with container volume 0.2
                        // give 0.4.
                        foreach (var details in n.Value.GroupBy(m => m.TaskId))
                        {
                            customerVolume += details.First().ContainerVolumn;
                        }
                        return customerVolume;
                    }
                });
            return customerVolumess;
        }

        /// <summary>
        /// 计算体积时以明细为准
        /// </summary>
        /// <param name="detailGroupCustomer"></param>
        /// <returns></returns>
        private Dictionary<string, decimal> GetPickTaskCustomerVolume(Dictionary<string, List<WavePickTaskInfo>> detailGroupCustomer)
        {
            var customerVolumess = detailGroupCustomer.ToDictionary(n => n.Key,
                n =>
                {
                    decimal customerVolume = 0;
                    // Groups by inventory SKU and looks the SKU up under the owner of the group's
                    // first detail to get its pack.
                    foreach (var details in n.Value.GroupBy(m => m.Inv.SKU_ID))
                    {
                        var sku = ownerData.GetSku(details.First().Inv.OWNER_ID, details.Key, false);
                        skuPackService.Init(sku.PACK_ID);
                        var pack = skuPackService.EAPack;
                        if (pack != null && pack.VOLUME > 0)
                        {
                            // E.g. unit volume 0.001 times quantity 40 adds 0.04; SKUs whose unit
                            // pack has no positive volume add 0.
                            customerVolume += pack.VOLUME.GetValueOrDefault() * details.Sum(m => m.TaskQty);
                        }
                    }

                    return customerVolume;
                });
            return customerVolumess;
        }

        protected LocationRelatedData LocData => locData;

        /// <summary>
        /// 分配接力弹出口，由先分配库存元素变更为先根据明细的储区分配弹出口
        /// </summary>
        /// <returns></returns>
        protected List<grid_port> GetReplayPorts(List<string> zoneIds)
        {
            // Candidate ports must match type "20", be in New status and carry a zone list, then
            // share at least one zone with zoneIds.
            var ports = Repo.GetByQuery<grid_port>(n => n.GRID_PORT_TYPE == "20"
                                                  && n.STATUS == GridPortStatus.New &&
                                      !string.IsNullOrEmpty(n.GRID_PORT_ZONE_ID), true, true)
                            .Where(p => IsValidGort(p, zoneIds)).ToList();
            return ports;
        }

        /// <summary>
        /// 分配【接力】弹出口
        /// </summary>
        /// <param name="taskItem"></param>
        /// <param name="gridPortDic"></param>
        protected void AssignReplayGridPort(WavePickTaskInfo taskItem, Dictionary<string, List<string>> gridPortDic)
        {
            //分配接力拣选弹出口
            if (taskItem.Mode != WavePickTaskMode.REPLAY_PICK)
            {
                return;
            }

            if (gridPortDic == null || gridPortDic.Count <= 0)
            {
                throw new BusinessException(C.R($"接力拣选没有符合条件的接力拣选弹出口，请检查！"));
            }

            // Exactly one port may list the task's zone; none or several both raise a business
            // error naming the zone.
            var ps = gridPortDic.Where(p => p.Value.Contains(taskItem.Loc.ZONE_ID)).ToList();
            if (ps == null || ps.Count <= 0)
            {
                throw new BusinessException(C.R($"储区[{taskItem.Loc.ZONE_ID}]没有符合条件的接力拣选弹出口，请检查！"));
            }
            if (ps.Count > 1)
            {
                throw new BusinessException(C.R($"储区[{taskItem.Loc.ZONE_ID}]有多个接力拣选弹出口[{string.Join(",", ps.Select(p => p.Key).ToList())}]，请检查！"));
            }

            // The chosen port key is stored in Udf.UDF2, creating Udf when absent so existing UDF
            // values are kept.
            if (taskItem.Udf == null)
            {
                taskItem.Udf = new UDFSettingDTO()
                {
                    UDF2 = ps.First().Key
                };
            }
            else
            {
                taskItem.Udf.UDF2 = ps.First().Key;
            }
        }

        private bool IsValidGort(grid_port p, List<string> zoneIds)
        {
            // GRID_PORT_ZONE_ID is a comma-separated zone list with empty entries dropped, e.g.
            // "Z1,,Z2" against zoneIds [Z2] is valid.
            List<string> commonItems = p.GRID_PORT_ZONE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Intersect(zoneIds).ToList();
            return commonItems != null && commonItems.Count > 0 ? true : false;
        }

        protected void CalcCustomerSkuSimilar(List<WavePickTaskWaitingList> customerSkuIdList)
        {
            if (customerSkuIdList == null || !customerSkuIdList.Any())
                return;
            // The waiting list with the most SKUs becomes the reference others are compared to.
            customerSkuIdList = customerSkuIdList.OrderByDescending(p => p.SKU_ID_LIST.Count).ToList();
            var order = customerSkuIdList[0];
            // The reference gets the largest possible rate so it ranks above every compared list.
            order.SAME_SKU_RATE = decimal.MaxValue;
            for (var i = 1; i < customerSkuIdList.Count; i++)
            {
                var other = customerSkuIdList[i];
                var count = order.SKU_ID_LIST.Intersect(other.SKU_ID_LIST).Count();
                // Rate is shared SKUs over the sum of both counts, e.g. 4 and 6 SKUs sharing 3
                // give 3 / 10 = 0.3; identical lists reach 0.5.
                other.SAME_SKU_RATE = count / Convert.ToDecimal(order.SKU_ID_LIST.Count() + other.SKU_ID_LIST.Count());
            }
            customerSkuIdList = customerSkuIdList.OrderByDescending(p => p.SAME_SKU_RATE).ThenBy(o => o.SKU_ID_LIST.Count).ToList();
        }
    }
}
