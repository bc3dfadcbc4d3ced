/*
 * Builds one ShippingPickDetailOperationDTO per pick id. Each one pairs the pick rows read from
 * v_shipping_pick_list with their parent order from the shared shipping-order cache. Limit checks
 * on SHIPPING_ORDER run per order and are widened to every pick of a failing order. Checks on
 * SHIPPING_PICK_DETAIL run on the pick rows directly.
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
using Quantum.Framework;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class ShippingPickDetailDTOOperationLimitProcessor : OperationLimitAbstratorProcessor<ShippingPickDetailOperationDTO>
    {
        public ShippingPickDetailDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            this.shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        //出货指令会根据出货单来访问
        private CacheShippingOrderRelatedData shippingRelatedData;
        protected override string IdField => "PICK_ID";

        protected override List<ShippingPickDetailOperationDTO> GetData(List<string> ids)
        {
            // Pick rows are read untracked in one query. A pick id with no row yields no DTO, and
            // only the orders these rows reference are filled into the cache.
            var query = repo.GetQueryableByQuery<v_shipping_pick_list>(x => ids.Contains(x.PICK_ID),false).AsNoTracking().ToList();
            var OrderIds = query.Select(x => x.SHIPPING_ORDER_ID).ToList();
            shippingRelatedData.Fill(OrderIds, new List<shipping_order>(), null, null, null, new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>());
            
            // Grouping by order id and pick id gives one DTO per pick holding all its rows, in
            // first-seen key order. Register selects the group's order before BuildOrderDTO reads
            // it.
            return query.GroupBy(x => new { x.SHIPPING_ORDER_ID, x.PICK_ID }).Select(x =>
            {
                shippingRelatedData.Register(x.Key.SHIPPING_ORDER_ID);
                var result = new ShippingPickDetailOperationDTO();
                result.SHIPPING_ORDER_ID = x.Key.SHIPPING_ORDER_ID;
                result.PICK_ID = x.Key.PICK_ID;
                result.OWNER_ID = shippingRelatedData.BuildOrderDTO().OWNER_ID;
                result.SHIPPING_ORDER = shippingRelatedData.BuildOrderDTO();

                result.SHIPPING_PICK_DETAIL = x.ToList().Map<List<v_shipping_pick_list>, List<ShippingPickDetailQueryDTO>>();

                return result;
            }).ToList();
        }

        protected override List<string> GetUnPassCalibrationIds(IEnumerable<ShippingPickDetailOperationDTO> datas, string tableName, QueryModel conditions)
        {
            var result = new List<string>();
            if (typeof(ShippingPickDetailOperationDTO).GetProperty(tableName) is null)
            {
                return result;
            }
            if (tableName == "SHIPPING_ORDER")
            {
                // The order check returns failing order ids, which become the distinct pick ids
                // under those orders, so one failing order rejects every pick it holds.
                var OrderIds = GetFilterIds<ShippingOrderEditDTO>(datas, tableName, conditions, checkList: false, field: "SHIPPING_ORDER_ID");
                if (!StringHelper.IsEmpty(OrderIds))
                {
                    result = datas.Where(x => OrderIds.Contains(x.SHIPPING_ORDER_ID)).Select(x => x.PICK_ID).Distinct().ToList();
                }
            }
            else if (tableName == "SHIPPING_PICK_DETAIL")
            {
                // Any other property name falls through and returns an empty list.
                result = GetFilterIds<ShippingPickDetailQueryDTO>(datas, tableName, conditions, checkList: true);
            }
            return result;
        }
    }
}
