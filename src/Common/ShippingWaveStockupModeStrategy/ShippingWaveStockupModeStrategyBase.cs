/*
 * Serves as the shared base for shipping wave stockup strategies. The constructor binds one
 * interception manager to the Shipping module and to the data provider it keeps. InterceptOrder
 * splits detail rows by shipping order ID, loads each group into that shared provider, and then
 * asks the manager to intercept that order. RenRepSearchWhere builds an "AND TABLE.COLUMN IN
 * (...)" filter from a property of T and a comma-separated value list.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public abstract class ShippingWaveStockupModeStrategyBase
    {
        private IOrderInterceptionManager orderInterceptionManager;
        private IOutboundProcessDataProvide dataProvide;
        /// <summary>
        /// With the interception manager and data provider of the current work context.
        /// </summary>
        protected ShippingWaveStockupModeStrategyBase()
            : this(Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<Quantum.Framework.IWmsWorkContext>().Resolve<IOrderInterceptionManager>(),
                  Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<Quantum.Framework.IWmsWorkContext>().Resolve<IOutboundProcessDataProvide>())
        {
        }

        public ShippingWaveStockupModeStrategyBase(IOrderInterceptionManager orderInterceptionManager, IOutboundProcessDataProvide dataProvide)
        {
            this.orderInterceptionManager = orderInterceptionManager;
            this.dataProvide = dataProvide;
            // The manager is initialised for Shipping and given the same provider instance that
            // InterceptOrder later fills, so both objects share the per-order data.
            orderInterceptionManager.Init(Module.Shipping);
            orderInterceptionManager.SetProvide(dataProvide);
        }

        /// <summary>
        /// 订单截流
        /// </summary>
        protected void InterceptOrder(List<Model.Models.shipping_order_detail> details)
        {
            // An empty list returns at once, so the provider is neither touched nor replaced.
            if (details.Count == 0) return;
            foreach (var item in details.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                // The shared provider has to hold this order's rows before Intercept runs, and
                // each loop pass overwrites them with the next order's rows.
                dataProvide.SetProcessData(item.ToList());
                orderInterceptionManager.Intercept(item.Key);
            }
        }

        /// <summary>
        /// 订单截流
        /// </summary>
        protected void InterceptOrder(List<Model.Models.v_shipping_detail_list> details)
        {
            if (details.Count == 0) return;
            // View rows are mapped to order detail models, so both overloads go through the same
            // grouping path.
            var orderDetails = AutoMapperTool.Map<List<Model.Models.v_shipping_detail_list>, List<Model.Models.shipping_order_detail>>(details);
            InterceptOrder(orderDetails);
        }

        /// <summary>
        /// 查询规则
        /// </summary>
        protected string RenRepSearchWhere<T>(string field, string values, string upserchwhere="")
        {
            // A null or empty field, or null or blank values, gives an empty string, so callers
            // can append the result unconditionally.
            if ((string.IsNullOrEmpty(field) || values == null || string.IsNullOrWhiteSpace(values.ToString())))
            {
                return "";
            }
      
            var sql =string.Empty;

            var pi = typeof(T).GetProperty(field);
            // Returns empty when T has no public property with that exact name, or when the
            // existing filter already has ".Name IN", which prevents a duplicate clause.
            if (pi == null||upserchwhere.Contains($".{pi.Name} IN")) return "";
            var tableName = typeof(T).Name.ToUpper();
            // Empty entries are dropped, and backslashes and single quotes are doubled; "A,B's,,C"
            // becomes A, B''s, C.
            var strs = values.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Replace("\\", "\\\\").Replace("'", "''")).ToArray();

            // For a type named shipping_order and field SKU, this yields " AND SHIPPING_ORDER.SKU
            // IN ('A','B''s','C')", with a leading space.
            sql+= $" AND {tableName}.{pi.Name} IN ('{string.Join("','",strs)}')";
            
            
            return sql;
        }
    }
}
