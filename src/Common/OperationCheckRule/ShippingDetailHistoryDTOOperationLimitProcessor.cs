/*
 * Builds one ShippingDetailHistoryOperationDTO per shipping history id. Each one pairs the history
 * rows read from v_shipping_detail_history with their parent order, taken from the shared
 * shipping-order cache. Limit checks on SHIPPING_ORDER run per order and are then widened to every
 * history id under a failing order. Checks on SHIPPING_DETAIL_HISTORY run on the history rows
 * directly.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Util;
using Quantum.Framework;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{

    public class ShippingDetailHistoryDTOOperationLimitProcessor : OperationLimitAbstratorProcessor<ShippingDetailHistoryOperationDTO>
    {
        public ShippingDetailHistoryDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            this.shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }


        //出货单历史明细会根据出货单来访问
        private CacheShippingOrderRelatedData shippingRelatedData;
        protected override string IdField => "SHIPPING_HISTORY_ID";

        protected override List<ShippingDetailHistoryOperationDTO> GetData(List<string> ids)
        {
            // Rows are read untracked in one query. An id with no row yields no DTO, and the cache
            // is filled only with the orders these rows point to.
            var query = repo.GetQueryableByQuery<v_shipping_detail_history>(x => ids.Contains(x.SHIPPING_HISTORY_ID), false).AsNoTracking().ToList();
            var OrderIds = query.Select(x => x.SHIPPING_ORDER_ID).ToList();
            shippingRelatedData.Fill(OrderIds, new List<shipping_order>(), null, null, null, new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>());
            // Grouping by order id and history id together gives one DTO per history record, in
            // the order each key first appears. Register must run before BuildOrderDTO so the
            // order matches this group.
            return query.GroupBy(x => new { x.SHIPPING_ORDER_ID, x.SHIPPING_HISTORY_ID }).Select(x =>
            {
                shippingRelatedData.Register(x.Key.SHIPPING_ORDER_ID);
                var result = new ShippingDetailHistoryOperationDTO();
                result.SHIPPING_ORDER_ID = x.Key.SHIPPING_ORDER_ID;
                result.SHIPPING_HISTORY_ID = x.Key.SHIPPING_HISTORY_ID;
                result.OWNER_ID = shippingRelatedData.BuildOrderDTO().OWNER_ID;
                result.SHIPPING_ORDER = shippingRelatedData.BuildOrderDTO();
                result.SHIPPING_DETAIL_HISTORY = x.ToList().Map<List<v_shipping_detail_history>, List<ShippingDetailHistoryQueryDTO>>();
                return result;
            }).ToList();
        }

        protected override List<string> GetUnPassCalibrationIds(IEnumerable<ShippingDetailHistoryOperationDTO> datas, string tableName, QueryModel conditions)
        {
            var result = new List<string>();
            if (typeof(ShippingDetailHistoryOperationDTO).GetProperty(tableName) is null)
            {
                return result;
            }
            if (tableName == "SHIPPING_ORDER")
            {
                // Order ids come back from the check on the SHIPPING_ORDER_ID field and are
                // expanded to every history id of those orders, without duplicates. For example,
                // if order A fails and holds H1 and H2, both are returned.
                var OrderIds = GetFilterIds<ShippingOrderEditDTO>(datas, tableName, conditions, checkList: false, field: "SHIPPING_ORDER_ID");
                if (!StringHelper.IsEmpty(OrderIds))
                {
                    result = datas.Where(x => OrderIds.Contains(x.SHIPPING_ORDER_ID)).Select(x => x.SHIPPING_HISTORY_ID).Distinct().ToList();
                }
            }
            else if (tableName == "SHIPPING_DETAIL_HISTORY")
            {
                // Only these two tables are handled, and any other property name returns an empty
                // list.
                result = GetFilterIds<ShippingDetailHistoryQueryDTO>(datas, tableName, conditions, checkList: true);
            }
            return result;
        }
    }
}
