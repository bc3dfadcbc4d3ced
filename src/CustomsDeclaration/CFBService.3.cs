/*
 * Lookup and validation helpers for the bonded-warehouse service, sharing the instance's repo.
 * They sum picked quantities for a pick task, check that a label exists and, when asked, that it
 * is not already marked "复核", store a UDF setting DTO on the instance, and list distinct route or
 * SO_UDF5 values for shipping orders still being picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Autofac;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.DependencyInject;
using Quantum.FrameWorkCore.SharedKernel;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Context;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WaveManagement;
using SCM.WMS7.Service.WaveManagement;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 【保税仓库回传服务】
    /// </summary>
    public partial class CFBService : AppServiceBase
    {
        /// <summary>
        /// Returns an anonymous object, so callers can only read its members dynamically or by
        /// reflection.
        /// </summary>
        private object GetTaskSkuLocSummaryInfo(string taskId, string skuId, string loc)
        {
            // The database sums PICKED_QTY per SKU, location and UDF5 over the task's
            // non-cancelled rows. Everything after this runs in memory on that list.
            var d = this.repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS != CommonStatus.Cancelled).GroupBy(n => new { n.SKU_ID, n.PICK_LOC, n.WAVE_PICK_TASK_DETAIL_UDF5 })
                .Select(n => new { n.Key.SKU_ID, n.Key.PICK_LOC, n.Key.WAVE_PICK_TASK_DETAIL_UDF5, PICKED_QTY = n.Sum(m => m.PICKED_QTY) }).ToList();

            // Rows for the requested SKU and location. If none match, both of the first two sums
            // are 0.
            var t = d.Where(n => n.SKU_ID == skuId && n.PICK_LOC == loc).ToList();

            // Grouping by SKU makes TASK_SKU_COUNT the number of distinct SKUs. Example: rows
            // (A,L1,拣货,3), (A,L2,other,2), (B,L1,other,4) with A/L1 give PICKED_QTY 3, UDF5_1 3,
            // TASK_SKU_COUNT 2, UDF5_2 1, TaskPickedQty 9, and the two task splits 3 and 6.
            var taskInfo = d
                .GroupBy(n => n.SKU_ID).Select(n => new { n.Key, PICK = n.ToList() }).ToList();

            // The comparisons here run in memory, so rows whose UDF5 is null count toward the "!=
            // 拣货" total.
            return new
            {
                PICKED_QTY = t.Sum(n => n.PICKED_QTY),
                WAVE_PICK_TASK_DETAIL_UDF5_1 = t.Where(n => n.WAVE_PICK_TASK_DETAIL_UDF5 == "拣货").Sum(n => n.PICKED_QTY),

                TASK_SKU_COUNT = taskInfo.Count,
                WAVE_PICK_TASK_DETAIL_UDF5_2 = taskInfo.Where(n => n.PICK.Any(m => m.WAVE_PICK_TASK_DETAIL_UDF5 == "拣货")).Count(),

                TaskPickedQty = d.Sum(m => m.PICKED_QTY),
                TaskWAVE_PICK_TASK_DETAIL_UDF5 = d.Where(n => n.WAVE_PICK_TASK_DETAIL_UDF5 == "拣货").Sum(m => m.PICKED_QTY),
                TaskWAVE_PICK_TASK_DETAIL_UDF5_2 = d.Where(a => a.WAVE_PICK_TASK_DETAIL_UDF5 != "拣货").Sum(m => m.PICKED_QTY)
            };
        }

        public void CheckLabel(string labelId, string skuId, LotAttributeEditDTO lot, bool isCheckReview)
        {
            var ent = repo.Get<label>(n => n.LABEL_ID == labelId);
            // A missing label is rejected before any other check.
            if (ent == null)
            {
                throw new BusinessException("容器号不存在");
            }

            // The review marker is only checked when isCheckReview is true.
            if (isCheckReview)
            {
                if (ent.LABEL_UDF2 == "复核")
                {
                    throw new BusinessException("容器号已经复核");
                }
            }
        }

        public void SetUdfSetting(UDFSettingDTO udfSettingDto)
        {
            // Replaces the instance field, so the most recent call wins.
            this.udfSettingDto = udfSettingDto;
        }

        /// <summary>
        /// 获取路由信息
        /// </summary>
        /// <returns>The route info.</returns>
        /// <param name="route">Route.</param>
        /// <param name="brand">Brand.</param>
        /// <param name="type">Type.</param>
        public List<string> GetRouteInfo(string route, string brand, string type)
        {
            // Shipping order ids are loaded into memory first: orders in New or PartPicked status
            // whose TO_LPN_ID starts with "PICK".
            var shippingOrderIds = repo.GetQueryableByQuery<shipping_pick_detail>(n => new List<int> { OrderStatus.New, OrderStatus.PartPicked }.Contains(n.ORDER_STATUS_SC) && n.TO_LPN_ID.StartsWith("PICK"),false)
                .Select(n => n.SHIPPING_ORDER_ID)
                .ToList();

            var query = new QueryModel();
            query.Items.Add(new ConditionItem
            {
                Field = "SHIPPING_ORDER_ID",
                Method = QueryMethod.InEq,
                Value = shippingOrderIds
            });
            // Route and brand filters are added only when non-empty, so an empty value matches
            // every route or brand.
            if (!string.IsNullOrEmpty(route))
            {
                query.Items.Add(new ConditionItem
                {
                    Field = "ROUTE",
                    Method = QueryMethod.Eq,
                    Value = route
                });
            }
            if (!string.IsNullOrEmpty(brand))
            {
                query.Items.Add(new ConditionItem
                {
                    Field = "SO_UDF5",
                    Method = QueryMethod.Eq,
                    Value = brand
                });
            }
            // Any type other than "route" selects SO_UDF5. Null and empty values are removed after
            // Distinct.
            return repo
                .GetQueryableByQuery<v_shipping_list>()
                .Where(query)
                .Select(n => type == "route" ? n.ROUTE : n.SO_UDF5)
                .Distinct()
                .Where(s=>!string.IsNullOrEmpty(s)).ToList();
        }
    }
}
