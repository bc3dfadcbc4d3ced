/*
 * Builds rows of the v_shipping_stockup_assign_task view from stock-up lines. For each line it
 * resolves the location cache and a repository from the work context, looks up the location, its
 * zone and area, and reads the order and its customer without tracking. The list overload just
 * maps each line, so each line costs up to two repository reads.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ModuleServices.UserLicenseProduct.Views;
using SCM.WMS7.Service.ModuleServices.UserLicenseProduct.WMS;
using Quantum.Framework;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.ModuleServices.UserLicenseProduct.TMS;
using Quantum.Framework.Core.NetCore.Autofac;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 用户授权服务对应扩展类。
    /// </summary>
    public static partial class UserLisenseServiceExtensions
    {
        public static List<v_shipping_stockup_assign_task> ToAssignTaskRuleVO(this List<shipping_stockup_detail> stockups, IWmsWorkContext unity)
        {
            // Each element resolves its services and queries again; nothing is shared across the
            // list.
            return stockups.Select(n => n.ToAssignTaskRuleVO(unity)).ToList();
        }

        /// <summary>
        /// The stock-up line as a row of the v_shipping_stockup_assign_task view: its order, line,
        /// SKU, location and designation, with the zone and usage of the location, the area of that zone and the order's and its
        /// customer's types (the rules filter on them).
        /// </summary>
        public static v_shipping_stockup_assign_task ToAssignTaskRuleVO(this shipping_stockup_detail stockup, IWmsWorkContext unity)
        {
            var locationData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheLocationData>();
            // An empty LOC skips the cache lookup, leaving the zone, area and location usage null.
            var location = string.IsNullOrEmpty(stockup.LOC) ? null : locationData.GetLocation(stockup.LOC);
            var zoneId = location?.ZONE_ID;
            var repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            // Read untracked: the stock-up step may hold its own tracked copy of the order.
            var order = repo.Get<shipping_order>(n => n.SHIPPING_ORDER_ID == stockup.SHIPPING_ORDER_ID, true);
            // The customer is read only when the order was found and has a CUSTOMER_ID; otherwise
            // CUSTOMER_TYPE_PSC stays null.
            var customer = string.IsNullOrEmpty(order?.CUSTOMER_ID) ? null : repo.Get<customer>(n => n.CUSTOMER_ID == order.CUSTOMER_ID, true);
            return new v_shipping_stockup_assign_task
            {
                SHIPPING_ORDER_ID = stockup.SHIPPING_ORDER_ID,
                LINE_ID = stockup.LINE_ID,
                OWNER_ID = stockup.OWNER_ID,
                SKU_ID = stockup.SKU_ID,
                WAVE_ID = stockup.WAVE_ID,
                LOC = stockup.LOC,
                ZONE_ID = zoneId,
                AREA_ID = locationData.GetAreaIdByZoneId(zoneId),
                IS_DESIGNATE = stockup.IS_DESIGNATE,
                DESIGNATE_BY = stockup.DESIGNATE_BY,
                STOCKUP_STATUS_SC = stockup.STOCKUP_STATUS_SC,
                LOC_USAGE_SC = location?.LOC_USAGE_SC,
                ORDER_TYPE_SC = order?.ORDER_TYPE_SC,
                CUSTOMER_TYPE_PSC = customer?.CUSTOMER_TYPE_PSC
            };
        }
    }
}
