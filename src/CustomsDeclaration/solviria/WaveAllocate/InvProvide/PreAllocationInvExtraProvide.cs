/*
 * Supports allocation against a manually specified lot. Init stores the group's lot attributes,
 * which GetLotCondition needs before it builds an extra inventory query. FilterGroupSkuInvs
 * narrows each SKU's inventory to QYFH locations where that is possible. Because the location
 * cache is shared, each row's location is registered before it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.InvProvide
{
    public class PreAllocationInvExtraProvide
    {
        private CacheLocationData locationData;
        private LotAttributeDTO groupLot;

        public PreAllocationInvExtraProvide(CacheLocationData locationData)
        {
            this.locationData = locationData;
        }

        /// <summary>
        /// 初始化当前的组批次
        /// </summary>
        /// <param name="groupLot"></param>
        public void Init(LotAttributeDTO groupLot)
        {
            this.groupLot = groupLot;
        }

        /// <summary>
        /// 获取人工指定批次的条件
        /// </summary>
        /// <returns></returns>
        public QueryModel GetLotCondition()
        {
            QueryModel qm = new QueryModel();

            //填写了过期日期，不追加条件
            if (!string.IsNullOrWhiteSpace(groupLot.LOT_ATTR04))
            {
                // When LOT_ATTR04 holds an expiry value, the returned query has no conditions at
                // all.
                return qm;
            }

            // Otherwise only inventory produced today or earlier qualifies.
            qm.Items.Add(new ConditionItem { 
                Field= nameof(vinventory.PRODUCE_DATE),
                Method = QueryMethod.LessThanOrEqual,
                Value = DateTime.Now.Date,
            });

            //没有填写批次生产日期和保质期，不使用过期日期
            if (string.IsNullOrWhiteSpace(groupLot.LOT_ATTR02) && string.IsNullOrWhiteSpace(groupLot.LOT_ATTR03))
            {
                // Both LOT_ATTR04 items share one OrGroup, so a row matches if either one holds.
                // The first requires an empty string and the second requires the condition's unset
                // Value.
                qm.Items.Add(new ConditionItem
                {
                    Field = nameof(vinventory.LOT_ATTR04),
                    Method = QueryMethod.Equal,
                    Value = string.Empty,
                    OrGroup = nameof(vinventory.LOT_ATTR04),
                });
                qm.Items.Add(new ConditionItem
                {
                    Field = nameof(vinventory.LOT_ATTR04),
                    Method = QueryMethod.Equal,
                    OrGroup = nameof(vinventory.LOT_ATTR04),
                });
            }
            return qm;
        }

        /// <summary>
        /// 过滤库位使用类型为全程复核的库存数据
        /// </summary>
        /// <param name="skuInvs"></param>
        public void FilterGroupSkuInvs(Dictionary<string, List<vinventory>> skuInvs)
        {
            //指定批次需求：筛选全程复核类型库位的库存，如果能筛选出来，则不使用原来的库存
            FilterQYFHSkuInvs(skuInvs);
        }

        /// <summary>
        /// 过滤全程复核的库位库存
        /// </summary>
        private void FilterQYFHSkuInvs(Dictionary<string, List<vinventory>> skuInvs)
        {
            //判断哪些SKU需要过滤库位
            string[] skuIds = skuInvs.Keys.ToArray();
            // Looping over a copy of the keys lets the loop replace entries in skuInvs.
            foreach (string skuId in skuIds)
            {
                Dictionary<bool, IGrouping<bool, vinventory>> groupSkuInvs = skuInvs[skuId].GroupBy(n => {
                    locationData.Register(n.LOC);
                    return locationData.GetLocation()?.LOC_USAGE_SC == "QYFH"; 
                }).ToDictionary(n => n.Key, n => n);
                // A SKU is narrowed only when it has both QYFH and other rows. Lists that are all
                // QYFH, have no QYFH rows, or are empty stay as they are.
                if (groupSkuInvs.ContainsKey(true) && groupSkuInvs.ContainsKey(false))
                {
                    //都存在则进行过滤
                    skuInvs[skuId] = groupSkuInvs[true].ToList();
                }
            }
        }
    }
}
