/*
 * Computes volume and gross weight totals for a pick task's detail rows, either per shipping order
 * or per SKU. Each method groups the rows in the database query and materializes them. It then
 * loads their SKUs into the resolved owner cache with AddSkus. Finally, in memory, it multiplies
 * each picked quantity by the cached SKU volume and gross weight.
 */
using MySqlConnector;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class QUARETORService : AppServiceBase
    {
        #region Methods
        /// <summary>
        /// 获取同轨货架拣货任务按出库单汇总的商品总容量总重量
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <returns></returns>
        public List<object> GetTaskOrderInfos(string taskId)
        {
            var query = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId);
            // Grouping by order and SKU merges duplicate detail lines, so two rows of 2 and 3 for
            // one SKU on one order become PickedQty 5; ToList runs the query before any cache
            // lookup.
            var skuInfos = query.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.SKU_ID }).Select(n => new
            {
                ShippingOrderId = n.Key.SHIPPING_ORDER_ID,
                OwnerId = n.Min(m => m.OWNER_ID),
                SkuId = n.Key.SKU_ID,
                PickedQty = n.Sum(m => m.PICKED_QTY)
            }).ToList();
            if (skuInfos.Count > 0)
            {
                // Only the first group's owner is used for every cache load and lookup below.
                string ownerId = skuInfos.First().OwnerId;
                string[] skuIds = skuInfos.Select(n => n.SkuId).Distinct().ToArray();
                var ownerInfo = unity.Resolve<CacheOwnerInfo>();
                // Loads every distinct SKU of the task before GetSku is called for each row.
                ownerInfo.AddSkus(ownerId, skuIds);
                // The nullable Sum skips SKUs with no cached record, so they add nothing; for
                // example, 5 picked at volume 0.2 gives 1.0.
                var retsult = skuInfos.GroupBy(n => n.ShippingOrderId).Select(n => new
                {
                    ShippingOrderId = n.Key,
                    TotalVolume = n.Sum(m => m.PickedQty * ownerInfo.GetSku(ownerId, m.SkuId)?.VOLUME).GetValueOrDefault(),
                    TotalGrossWgt = n.Sum(m => m.PickedQty * ownerInfo.GetSku(ownerId, m.SkuId)?.GROSS_WGT).GetValueOrDefault(),
                });
                return retsult.Cast<object>().ToList();
            }
            // A task with no detail rows yields an empty list.
            return new List<object>();
        }

        /// <summary>
        /// 获取同轨货架拣货任务按商品汇总的容量总重量
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <returns></returns>
        public List<object> GetTaskSkuInfos(string taskId)
        {
            var query = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId);
            var skuInfos = query.GroupBy(n => new { n.SKU_ID }).Select(n => new
            {
                OwnerId = n.Min(m => m.OWNER_ID),
                SkuId = n.Key.SKU_ID,
                PickedQty = n.Sum(m => m.PICKED_QTY)
            }).ToList();
            if (skuInfos.Count > 0)
            {
                string ownerId = skuInfos.First().OwnerId;
                string[] skuIds = skuInfos.Select(n => n.SkuId).Distinct().ToArray();
                var ownerInfo = unity.Resolve<CacheOwnerInfo>();
                ownerInfo.AddSkus(ownerId, skuIds);
                // Here a SKU with no cached record makes the product null, which GetValueOrDefault
                // turns into 0.
                var retsult = skuInfos.Select(n => new
                {
                    n.SkuId,
                    Volume = (n.PickedQty * ownerInfo.GetSku(ownerId, n.SkuId)?.VOLUME).GetValueOrDefault(),
                    GrossWgt = (n.PickedQty * ownerInfo.GetSku(ownerId, n.SkuId)?.GROSS_WGT).GetValueOrDefault(),
                });
                return retsult.Cast<object>().ToList();
            }
            return new List<object>();
        }
        #endregion
    }
}
