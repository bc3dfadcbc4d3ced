/*
 * Groups shipping orders by customer for converge-location assignment. Before grouping, orders
 * without a customer are dropped, and every remaining customer must exist in the partner cache or
 * a BusinessException listing the missing ids is thrown. When the rule line has customer
 * constraints, only the orders of customers that match them are kept.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Dimension
{
    public class CustomerLocConvergeAssignDimension : LocConvergeAssignDimensionBase
    {
        private ILocConvergeRuleData ruleData;
        private CacheParterData parterData;
        public CustomerLocConvergeAssignDimension(ILocConvergeRuleData ruleData, CacheParterData parterData, CacheShippingOrderRelatedData relatedData, CrudRepositoryBase repo) : base(relatedData, repo)
        {
            this.ruleData = ruleData;
            this.parterData = parterData;
        }


        protected override LocConvergeAssignDimension Dimension => LocConvergeAssignDimension.LOC_CONVERGE_ASSIGN_DIMENSION_CUSTOMER;

        protected override Func<v_shipping_list, string> GroupKey => n => n.CUSTOMER_ID;

        protected override List<v_shipping_list> Filters(List<v_shipping_list> vorders)
        {
            // The order of these steps matters. Blank ids are removed before the existence check,
            // and customers are registered with the cache before the constraint filter reads them
            // through GetCustomer.
            vorders = FilterNoCusutomer(vorders);
            CheckCustomerExists(vorders);
            vorders = FilterByConstraint(vorders);

            return vorders;
        }

        private static List<v_shipping_list> FilterNoCusutomer(List<v_shipping_list> vorders)
        {
            vorders = vorders.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).ToList();
            return vorders;
        }

        private List<v_shipping_list> FilterByConstraint(List<v_shipping_list> vorders)
        {
            // An empty list skips the constraint lookup. The constraints come from the rule line
            // set by Init, and when there are none every order passes.
            if(vorders.Count > 0)
            {
                var deatils = ruleData.GetDetaiCustomerConstraints(Rule);

                if(deatils.Count > 0)
                {
                    var querySearch = deatils.ToRuleSetValue().ToSearchQuery();
                    var customerGroup = vorders.GroupBy(n => n.CUSTOMER_ID).ToDictionary(n => n.Key, n => n.ToList());

                    // The constraint query runs over customer records, not over orders. The orders
                    // of each matching customer are then taken back from the map, so all orders of
                    // a customer that fails are dropped together.
                    vorders = (from customer in customerGroup.Keys.Select(n => { return parterData.GetCustomer(n); }).ToList().AsQueryable().Where(querySearch).ToList()
                               from order in customerGroup[customer.CUSTOMER_ID]
                               select order).ToList();
                }
            }
            return vorders;
        }

        private void CheckCustomerExists(List<v_shipping_list> vorders)
        {
            var customers = vorders.Select(n => n.CUSTOMER_ID).Distinct().ToArray();
            // The distinct ids are registered with the cache in one call before each one is looked
            // up below.
            parterData.RegisterCustomer(customers);

            var notExists = customers.Where(n => parterData.GetCustomer(n) == null).ToList();

            if(notExists.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("客户[{0}]不存在"), notExists.Plain()));
            }
        }

        protected override AssignLocConvergeResult FillGroupField(v_shipping_list order, AssignLocConvergeResult data)
        {
            // Both fields come from the group's first order, so WaveId is that order's wave even
            // when the customer's orders span several waves.
            data.WaveId = order.WAVE_ID;
            data.CustomerId = order.CUSTOMER_ID;

            return data;
        }
    }
}
