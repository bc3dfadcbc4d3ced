/*
 * Treats each shipping order as its own group for converge-location assignment. When the rule line
 * has order constraints, they are turned into a search query and applied straight to the order
 * view rows before grouping; otherwise every row passes. Each result records the wave, customer
 * and order id of its group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Dimension
{
    public class OrderLocConvergeAssignDimension : LocConvergeAssignDimensionBase
    {
        private ILocConvergeRuleData ruleData;
        public OrderLocConvergeAssignDimension(ILocConvergeRuleData ruleData, CacheShippingOrderRelatedData relatedData, CrudRepositoryBase repo) : base(relatedData, repo)
        {
            this.ruleData = ruleData;
        }


        protected override LocConvergeAssignDimension Dimension => LocConvergeAssignDimension.LOC_CONVERGE_ASSIGN_DIMENSION_ORDER;

        /// <summary>
        /// Rows that share an order id fall into one group, which gives one result per order.
        /// </summary>
        protected override Func<v_shipping_list, string> GroupKey => n => n.SHIPPING_ORDER_ID;

        protected override List<v_shipping_list> Filters(List<v_shipping_list> vorders)
        {
            vorders = FilterByConstraint(vorders);
            return vorders;
        }

        private List<v_shipping_list> FilterByConstraint(List<v_shipping_list> vorders)
        {
            if (vorders.Count > 0)
            {
                var deatils = ruleData.GetDetailOrderConstraints(Rule);

                if (deatils.Count > 0)
                {
                    var querySearch = deatils.ToRuleSetValue().ToSearchQuery();
                    // The query is applied in memory to the loaded rows rather than sent to the
                    // database.
                    vorders = vorders.AsQueryable().Where(querySearch).ToList();

                }
            }
            return vorders;
        }

        protected override AssignLocConvergeResult FillGroupField(v_shipping_list order, AssignLocConvergeResult data)
        {
            data.WaveId = order.WAVE_ID;
            data.CustomerId = order.CUSTOMER_ID;
            // Only this dimension also records the order id itself on the result.
            data.ShippingOrderId = order.SHIPPING_ORDER_ID;
            return data;
        }
    }
}
