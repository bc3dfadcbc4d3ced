/*
 * Supplies the order-level parts of grid port assignment: rows are grouped by SHIPPING_ORDER_ID,
 * filtered by the rule line's order constraints, and tagged with wave, customer and order id.
 * Results are dropped when their order already has an assignment. Rule and GetAssigned come from
 * GridPortAssignDimensionBase, and Rule.LINE_ID selects which constraints apply.
 */
using FENLARIA.WMS7.Service.Common.GridPortAssign.Dimension;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.GridPortAssign.Dimension
{
    /// <summary>
    /// 订单维度播种墙&笼车指派
    /// </summary>
    public class OrderGridPortAssignDimension : GridPortAssignDimensionBase
    {
        private Cache.IGridPortRuleData ruleData;

        public OrderGridPortAssignDimension(Cache.IGridPortRuleData ruleData, CrudRepositoryBase repo) : base(repo)
        {
            this.ruleData = ruleData; 
        }

        protected override SCM.WMS7.DTO.Enum.GridPortAssignDimension Dimension => SCM.WMS7.DTO.Enum.GridPortAssignDimension.ORDER;

        protected override Func<v_shipping_list, string> GroupKey => n => n.SHIPPING_ORDER_ID; 

        protected override List<v_shipping_list> Filters(List<v_shipping_list> vorders)
        {
            vorders = FilterByConstraint(vorders);
            return vorders;
        }

        private List<v_shipping_list> FilterByConstraint(List<v_shipping_list> vorders)
        {
            // An empty list skips the constraint lookup, and a line with no constraints leaves the
            // orders unfiltered.
            if (vorders.Count > 0)
            {
                var constraints = ruleData.GetOrderConstraints(Rule.LINE_ID);
                if (constraints.Count > 0)
                {
                    // The constraints become a dynamic search query applied in memory through
                    // AsQueryable, keeping only orders that meet the line's conditions.
                    var searchQuery = constraints.ToRuleSetValue(false).ToSearchQuery();
                    vorders = vorders.AsQueryable().Where(searchQuery, "").ToList();
                }
            }
            return vorders;
        }


        /// <summary>
        /// ShippingOrderId is set here so that RemoveAssinged can match earlier assignments on it.
        /// </summary>
        protected override AssignGridPortResult FillGroupField(v_shipping_list order, AssignGridPortResult data)
        {
            data.WaveId = order.WAVE_ID;
            data.CustomerId = order.CUSTOMER_ID;
            data.ShippingOrderId = order.SHIPPING_ORDER_ID;
            return data;
        }
          
        /// <summary>
        /// 取得并已分配过订单信息
        /// </summary>
        /// <param name="results"></param>
        /// <param name="type">AssignGridPortType 如果波次级别，使用双匹配，否则单匹配</param>
        /// <returns></returns>
        public override List<AssignGridPortResult> RemoveAssinged(List<AssignGridPortResult> results, AssignGridPortType type)
        { 
            HashSet<string> assignedOrderIds = null;
            List<string> orderIds = results.Select(n => n.ShippingOrderId).ToList();
            // For a wave task an earlier assignment must match both the first result's wave and
            // the order; otherwise the order alone decides. For example, order S1 assigned under
            // wave W1 is removed for a W1 wave task, kept for a W2 wave task, and removed in any
            // non-wave-task call.
            if (type == AssignGridPortType.WaveTask)
            {
                // First() throws on an empty list. Only the first result's wave is used, so the
                // results are expected to share one wave.
                var waveId = results.First().WaveId;
                assignedOrderIds = GetAssigned(n => n.WAVE_ID == waveId && orderIds.Contains(n.SHIPPING_ORDER_ID)).Select(n => n.SHIPPING_ORDER_ID).ToHashSet();
            }
            else
            {
                assignedOrderIds = GetAssigned(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).Select(n => n.SHIPPING_ORDER_ID).ToHashSet();
            } 
            if (assignedOrderIds.Count > 0)
            {
                results = results.Where(n => !assignedOrderIds.Contains(n.ShippingOrderId)).ToList();
            }
            return results;
        }

    }
}
