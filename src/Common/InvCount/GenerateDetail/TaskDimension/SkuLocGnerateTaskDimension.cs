/*
 * Groups count details by location so that each task holds locations whose distinct SKU counts add
 * up to the rule's TASK_DIMENSION_CAPACITY. Locations are taken in PK_LOGICAL_LOC order, then by
 * LOC. A location that reaches capacity on its own forms its own group. Otherwise locations are
 * packed into a running group, which is closed, including the current location, once its total
 * reaches capacity, so a packed group can go over capacity. Keys are returned in the order of each
 * group's first location. Grouping refuses to run when the SYS-10189 switch is on or the capacity
 * is not positive.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.InvCount.GenerateDetail.TaskDimension;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.InvCount.GenerateDetail.TaskDimension
{
    /// <summary>
    /// 货品+货位维度盘点明细生成
    /// </summary>
    public class SkuLocGnerateTaskDimension : BaseGnerateTaskDimension
    {
        public SkuLocGnerateTaskDimension(IWmsWorkContext unity) : base(unity) { }
        public override List<string> Group(List<inv_count_detail> details)
        {
            CheckUnGrayBoxMode();
            CheckRuleCapacity();

            Dictionary<string, int> groupKeyIndex = new Dictionary<string, int>(); //键顺序:分组key
            //货位明细
            var locDetail = details.GroupBy(n => n.LOC).ToDictionary(n => n.Key, n => new
            {
                SKU_COUNT = n.Select(m => m.SKU_ID).Distinct().Count(),
                DETAILS = n.ToList()
            });
            var locIds = locDetail.Keys.ToList();

            locData.RegisterIds(locIds);
            var locs = locData.GetLocations(locIds);
            // Unknown locations stop grouping here with an error, before any group is built.
            CheckLocExist(locIds, locs);
            // Turns PK_LOGICAL_LOC into a sort number. A missing or non-numeric value such as
            // "A12" becomes int.MaxValue, so those locations sort last, while "7" becomes 7.
            Dictionary<string, int> locIndex = locIds.ToDictionary(n => n, n =>
             {
                 locData.Register(n);
                 // A location the cache cannot return also yields null here and sorts last.
                 var val = locData.GetLocation()?.PK_LOGICAL_LOC;
                 int result = 0;
                 if (string.IsNullOrEmpty(val) || !int.TryParse(val, out result))
                 {
                     return int.MaxValue;
                 }
                 return result;
             });

            // The capacity was already checked to be above 0, so the >= tests below always have a
            // positive limit.
            int capacity = Convert.ToInt32(Rule.TASK_DIMENSION_CAPACITY.GetValueOrDefault());
            int thisSkuCount = 0;
            int thisSkuIndex = -1;
            List<inv_count_detail> thisSkuDetails = new List<inv_count_detail>();
            // Locations are ordered by their locIndex value, and ties are broken by LOC.
            locs = locs.Sort("LOC", locIndex).ThenBy(n => n.LOC).ToList();
            for (int i = 0; i < locs.Count; i++)
            {
                var thisLoc = locs[i];
                var thisLocSkuCount = locDetail[thisLoc.LOC].SKU_COUNT;
                // Worked example with capacity 5 and SKU counts 6, 2, 2, 1, 3 in order. The 6
                // forms its own group at index 0. The 2 and 2 run to 4, then adding the 1 reaches
                // 5, which closes a group at index 1. The 3 is left running at index 4.
                if (thisLocSkuCount >= capacity)
                {
                    //新占用一组
                    string gruopKey = GenerateId();
                    groupKeyIndex.Add(gruopKey, i);
                    AddGroup(gruopKey, locDetail[thisLoc.LOC].DETAILS);
                }
                else if (thisSkuCount + thisLocSkuCount >= capacity)
                {
                    //同一组客满出货
                    string gruopKey = GenerateId();
                    groupKeyIndex.Add(gruopKey, thisSkuIndex);
                    // The running list is copied before the current location is added, because it
                    // is cleared just below for the next group.
                    var groupDetails = new List<inv_count_detail>(thisSkuDetails);
                    groupDetails.AddRange(locDetail[thisLoc.LOC].DETAILS);
                    AddGroup(gruopKey, groupDetails);

                    //初始化下组
                    thisSkuCount = 0;
                    thisSkuIndex = -1;
                    thisSkuDetails.Clear();
                }
                else
                {
                    //继续向同一组里装
                    if (thisSkuIndex == -1)
                    {
                        thisSkuIndex = i;
                    }
                    thisSkuCount += thisLocSkuCount;
                    thisSkuDetails.AddRange(locDetail[thisLoc.LOC].DETAILS);
                }
            }
            // A running group that never reached capacity becomes the last group.
            if (thisSkuDetails.Count > 0)
            {
                string gruopKey = GenerateId();
                groupKeyIndex.Add(gruopKey, thisSkuIndex);
                AddGroup(gruopKey, thisSkuDetails);
            }
            // Sorting by each group's first location index restores location order. groupKeyIndex
            // holds only keys from this call, so Init must precede every Group call, or older keys
            // would make this lookup throw.
            return GroupKeys.OrderBy(n => groupKeyIndex[n]).ToList();
        }
        private void CheckUnGrayBoxMode()
        {
            // This dimension refuses to run while the SYS-10189 setting switch is on.
            if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10189"))
            {
                throw new BusinessException(C.R("货品+货位维度不支持灰盒模式"));
            }
        }
        private void CheckRuleCapacity()
        {
            // A null capacity counts as 0 and is rejected along with negative values.
            if (Rule.TASK_DIMENSION_CAPACITY.GetValueOrDefault() <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]必须大于0"), C.R("TASK_DIMENSION_CAPACITY"), Rule.TASK_DIMENSION_CAPACITY));
            }
        }
    }
}
