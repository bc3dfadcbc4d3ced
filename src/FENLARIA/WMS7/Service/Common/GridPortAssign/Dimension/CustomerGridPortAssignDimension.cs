/*
 * Groups a wave's shipping-list orders into one grid-port assignment result per customer. The base
 * class's Group first calls Filters here. Filters drops orders with an empty customer id, throws
 * if any remaining customer is not found through parterData, and then keeps only orders that match
 * the rule line's customer constraints. Each group then copies its wave and customer from its
 * first order. RemoveAssinged later drops results whose wave and customer already have a stored
 * assignment.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.GridPortAssign;
using Quantum.FrameWorkCore.WebUI;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWork.WebUI;

namespace FENLARIA.WMS7.Service.Common.GridPortAssign.Dimension
{
    /// <summary>
    /// 客户格口指派维度
    /// </summary>
    public class CustomerGridPortAssignDimension : GridPortAssignDimensionBase
    {
        /// <summary>
        /// Source of the customer constraints for the rule line; it is read only in
        /// FilterByConstraint.
        /// </summary>
        private IGridPortRuleData ruleData;
        private CacheParterData parterData;

        public CustomerGridPortAssignDimension(IGridPortRuleData ruleData, CacheParterData parterData
            , CrudRepositoryBase repo)
            : base(repo)
        {
            this.ruleData = ruleData;
            this.parterData = parterData;
        }

        /// <summary>
        /// 设置指定维度
        /// </summary>
        protected override GridPortAssignDimension Dimension => GridPortAssignDimension.BY_CUSTOMER;

        /// <summary>
        /// Grouping by customer id puts all orders of one customer into a single result; orders
        /// with an empty id were already removed by Filters.
        /// </summary>
        protected override Func<v_shipping_list, string> GroupKey => n => n.CUSTOMER_ID;

        protected override List<v_shipping_list> Filters(List<v_shipping_list> vorders)
        {
            //过滤掉没有客户的订单
            vorders = FilterNoCusutomer(vorders);
            // This runs before the constraint filter, so a customer whose orders the constraints
            // would drop must still exist, or the whole call throws.
            CheckCustomerExists(vorders);//检查客户存在性
            vorders = FilterByConstraint(vorders);
            return vorders;
        }

        /// <summary>
        /// 过滤掉没有客户的订单
        /// </summary>
        /// <param name="vorders"></param>
        /// <returns></returns>
        private static List<v_shipping_list> FilterNoCusutomer(List<v_shipping_list> vorders)
        {
            vorders = vorders.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).ToList();
            return vorders;
        }

        /// <summary>
        /// 过滤约束条件
        /// </summary>
        /// <param name="vorders"></param>
        /// <returns></returns>
        private List<v_shipping_list> FilterByConstraint(List<v_shipping_list> vorders)
        {
            // With no orders left the constraint lookup is skipped, and with no constraints the
            // list passes through unchanged.
            if (vorders.Count > 0)
            {
                var constraints = ruleData.GetCustomerConstraints(Rule.LINE_ID);
                if (constraints.Count > 0)
                {
                    // The constraints become a dynamic search query that is applied to the
                    // in-memory list through AsQueryable.
                    var searchQuery = constraints.ToRuleSetValue(false).ToSearchQuery();
                    vorders = vorders.AsQueryable().Where(searchQuery).ToList();
                }
            }
            return vorders;
        }

        /// <summary>
        /// 检查客户存在性
        /// </summary>
        /// <param name="vorders"></param>
        private void CheckCustomerExists(List<v_shipping_list> vorders)
        {
            var customerIds = vorders.Select(n => n.CUSTOMER_ID).Distinct().ToArray();
            // The ids are registered with parterData before each one is looked up; every id whose
            // lookup returns null is reported together in a single exception.
            parterData.RegisterCustomer(customerIds);
            var notFounds = customerIds.Where(n => parterData.GetCustomer(n) == null).ToList();
            if (notFounds.Count > 0)
            {
                throw new BusinessException("客户[{0}]不存在".R(notFounds.Plain()));
            };
        }

        protected override AssignGridPortResult FillGroupField(v_shipping_list order, AssignGridPortResult data)
        {
            data.WaveId = order.WAVE_ID;
            data.CustomerId = order.CUSTOMER_ID;
            return data;
        }

        /// <summary>
        /// 移除排除已配置单据
        /// 1、按客户指派，如果存在未按客户指派的按线路指派冲突
        /// 2、需要考虑的配置维度：按客户和按客户 + 约束
        /// </summary>
        /// <param name="results"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public override List<AssignGridPortResult> RemoveAssinged(List<AssignGridPortResult> results, AssignGridPortType type)
        {
            // The wave comes from the first result, so all results are treated as one wave, and an
            // empty list makes First throw.
            var waveId = results.First().WaveId;
            var customerIds = results.Select(n => n.CustomerId).ToList();
            // Fetches stored assignments for that wave and these customers and removes the results
            // of any customer found there; e.g. results for C1, C2 and C3 with C2 stored leave C1
            // and C3.
            var assignedCustomerIds = GetAssigned(n => n.WAVE_ID == waveId && customerIds.Contains(n.CUSTOMER_ID))
                .Select(n => n.CUSTOMER_ID).ToHashSet();
            if (assignedCustomerIds.Count > 0)
            {
                results = results.Where(n => !assignedCustomerIds.Contains(n.CustomerId)).ToList();
            }
            return results;
        }
    }
}
