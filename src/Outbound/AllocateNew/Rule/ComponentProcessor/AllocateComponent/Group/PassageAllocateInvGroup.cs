/*
 * Splits stock into groups by the aisle (PASSAGE) of each location, looked up through the location
 * cache. It then moves the group of the aisle holding the latest allocated location to the end of
 * the list. Stock whose location has no aisle ends up in no group. The other groups keep the order
 * in which GroupBy first meets each aisle in the input.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Group
{
    /// <summary>
    /// 巷道分配器分组算法
    /// 按巷道分组，列表最后一组为上一次分配分组，因为上一次分配结束位置已经留在那个巷道上,排在最后一组也可以减少选择器移动
    /// </summary>
    public class PassageAllocateInvGroup : IAllocateInvGroup
    {
        /// <summary>
        /// 库位数据缓存
        /// </summary>
        private CacheLocationData locationData;

        /// <summary>
        /// 预算分配结果与实际分配结果接口操作
        /// </summary>
        private ILocLatestRelatedData locLatestData;

        public PassageAllocateInvGroup(
            CacheLocationData locationData,
            ILocLatestRelatedData locLatestData)
        {
            this.locationData = locationData;
            this.locLatestData = locLatestData;
        }

        /// <summary>
        /// 返回排序后的组
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        public List<GroupInv> Groups(List<vinventory> invs)
        {
            List<GroupInv> groups = PassageGroup(invs);
            return Sequence(groups);
        }

        /// <summary>
        /// 按巷道分组
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        private List<GroupInv> PassageGroup(List<vinventory> invs)
        {
            return invs.Where(n =>
            {
                // The cache works as register-then-read: Register selects a location and
                // GetLocation returns it. Each lookup therefore registers just before reading.
                locationData.Register(n.LOC);
                // Rows whose location has no aisle are removed here, so the key selector below
                // only sees locations whose PASSAGE has a value.
                return locationData.GetLocation().PASSAGE.HasValue;
            }).GroupBy(n =>
            {
                locationData.Register(n.LOC);
                return locationData.GetLocation().PASSAGE.Value;
            }).Select(n => new GroupInv()
            {
                GroupKey = n.Key.ToString(),
                Items = n.ToList()
            }).ToList();
        }

        /// <summary>
        /// 将最后分配end_location的分组置于最后
        /// </summary>
        /// <param name="groups"></param>
        /// <returns></returns>
        private List<GroupInv> Sequence(List<GroupInv> groups)
        {
            // If no latest location is known, it has no aisle, or no group has that aisle, the
            // groups keep the order PassageGroup gave them.
            string endLocation = locLatestData.GetLatestAllocateLoc();
            if (!string.IsNullOrEmpty(endLocation))
            {
                locationData.Register(endLocation);
                decimal? lastPassageId = locationData.GetLocation()?.PASSAGE;
                //将上次分配的最后一个库位移到末尾，减少选择器移动
                if (lastPassageId != null)
                {
                    // Both keys come from the decimal aisle's ToString, so aisle 3 gives "3" on
                    // both sides.
                    GroupInv lastGroup = groups.FirstOrDefault(n => n.GroupKey == lastPassageId.ToString());
                    if (lastGroup != null)
                    {
                        groups.Remove(lastGroup);
                        groups.Add(lastGroup);
                    }
                }
            }
            return groups;
        }
    }
}
