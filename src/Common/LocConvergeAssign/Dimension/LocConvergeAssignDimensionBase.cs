/*
 * Holds the grouping step shared by the wave, customer and order dimensions. Group loads the
 * shipping-order view rows for the given ids, passes them through the subclass's Filters, and
 * builds one result per distinct GroupKey value. Init stores the rule line that subclasses read
 * through Rule, so it must run before Group; the factory makes this call.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Dimension
{
    public abstract class LocConvergeAssignDimensionBase : ILocConvergeAssignDimension
    {
        protected CacheShippingOrderRelatedData relatedData;
        private location_converge_rule_detail rule;
        private CrudRepositoryBase repo;

        protected abstract LocConvergeAssignDimension Dimension { get; }

        protected abstract Func<v_shipping_list, string> GroupKey { get; }

        protected location_converge_rule_detail Rule => rule;

        public LocConvergeAssignDimensionBase(CacheShippingOrderRelatedData relatedData, CrudRepositoryBase repo)
        {
            this.relatedData = relatedData;
            this.repo = repo;
        }

        public void Init(location_converge_rule_detail rule)
        {
            this.rule = rule;
        }


        public List<AssignLocConvergeResult> Group(List<string> orderIds)
        {
            var results = new List<AssignLocConvergeResult>();

            var vorders = new List<v_shipping_list>();
            // vorders goes to Fill as its last argument, and the rows grouped below are read from
            // that list. Every other slot is null.
            relatedData.Fill(orderIds, null, null, null, null, null, null,null,null,null,null,null,
                null, null, null, null, vorders);
            vorders = Filters(vorders);

            if (orderIds.Count == 0)
            {
                return new List<AssignLocConvergeResult>();//没有订单分派
            }

            // Groups follow the first appearance of each key in the filtered rows. Each result
            // lists its rows' order ids, gets the subclass's dimension, and starts with an empty
            // LocConverges list. FillGroupField then copies key fields from the group's first row.
            foreach (var group in vorders.GroupBy(GroupKey))
            {
                results.Add(FillGroupField(group.First(), new AssignLocConvergeResult()
                {
                    ShippingOrderIds = group.Select(n => n.SHIPPING_ORDER_ID).ToList(),
                    Dimension = this.Dimension,
                    LocConverges = new List<AssignLocConvergeInfo>()
                }));
            }

            return results;
        }

        protected abstract AssignLocConvergeResult FillGroupField(v_shipping_list order, AssignLocConvergeResult data);

        /// <summary>
        /// The default keeps every row, and subclasses override it to drop rows before grouping.
        /// </summary>
        protected virtual List<v_shipping_list> Filters(List<v_shipping_list> vorders)
        {
            return vorders;
        }
    }
}
