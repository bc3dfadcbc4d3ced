/*
 * Caches one grid-port rule and its detail lines for the RuleId given to Register, along with an
 * optional details filter fixed at registration. GetDetails loads the matching lines once, ordered
 * by EXECUTE_SEQ_NO and then LINE_ID. The two constraint lookups find a line by LINE_ID in that
 * cached list and pass its constraint id to the constraint service. Customer setting details are
 * queried afresh on each call, and getters called while unregistered return null or a new empty
 * list.
 */
using Quantum.Framework.ORM;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public class GridPortRuleData : IGridPortRuleData
    {
        protected CrudRepositoryBase repo;

        private grid_port_rule rule;

        private IConstraintService constraintService;

        /// <summary>
        /// 当前任务项的当前限制条件明细
        /// </summary>
        private List<grid_port_rule_detail> taskRuleDetails;

        /// <summary>
        /// 限制条件明细过滤规则
        /// </summary>
        private Expression<Func<grid_port_rule_detail, bool>> detailsFilter;

        public string RuleId { get; private set; }

        public GridPortRuleData(CrudRepositoryBase repo, IConstraintService constraintService)
        {
            this.repo = repo;
            this.constraintService = constraintService;
        }

        /// <summary>
        /// 是否已经注册缓存
        /// </summary>
        private bool IsRegistered => !string.IsNullOrEmpty(RuleId);

        /// <summary>
        /// 注册缓存
        /// </summary>
        /// <param name="ruleId">限制条件ID</param>
        /// <param name="detailsFilter">限制条件明细过滤规则</param>
        public void Register(string ruleId, Expression<Func<grid_port_rule_detail, bool>> detailsFilter = null)
        {
            // Registering the same non-empty id again keeps the cached data and the earlier
            // filter, so a new filter passed with it is ignored.
            if (!string.IsNullOrEmpty(ruleId) && ruleId == RuleId)
            {
                return;
            }

            this.Reset();
            this.RuleId = ruleId;
            // The filter is stored here but applied only when GetDetails next loads.
            this.detailsFilter = detailsFilter;
        }

        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            this.rule = null;
            this.taskRuleDetails = null;
        }

        /// <summary>
        /// 获取限制条件主表信息
        /// </summary>
        /// <returns></returns>
        public grid_port_rule GetRule()
        {
            if (this.rule != null)
            {
                return this.rule;
            }

            if (this.IsRegistered)
            {
                this.rule = this.repo.GetByID<grid_port_rule>(this.RuleId);
            }
            // If GetByID finds nothing, rule stays null and each later call queries again.
            return this.rule;
        }

        /// <summary>
        /// 获取当前任务项的当前限制条件明细
        /// </summary>
        /// <returns></returns>
        public List<grid_port_rule_detail> GetDetails()
        {
            if (this.taskRuleDetails != null)
            {
                return this.taskRuleDetails;
            }

            if (this.IsRegistered)
            {
                var details = this.repo.GetQueryableByQuery<grid_port_rule_detail>(n => n.GRID_PORT_RULE_ID == this.RuleId, false);

                if (detailsFilter != null)
                {
                    details = details.Where(detailsFilter);
                }
                // Lines are sorted by EXECUTE_SEQ_NO, with LINE_ID breaking ties, so callers walk
                // them in execution order.
                taskRuleDetails = details.OrderBy(n => n.EXECUTE_SEQ_NO).ThenBy(n => n.LINE_ID).ToList();
            }

            return taskRuleDetails ?? new List<grid_port_rule_detail>();
        }


        public List<constraints_detail> GetOrderConstraints(decimal lineId)
        {
            // The line is searched in the filtered, cached list. A line the filter left out, or
            // one without an order constraint id, gives a new empty list.
            var detail = this.GetDetails().FirstOrDefault(n => n.LINE_ID == lineId);
            if (detail != null && !string.IsNullOrEmpty(detail.SHIPPING_ORDER_CONSTRAINT_ID))
            {
                return this.constraintService.GetDetailsById(detail.SHIPPING_ORDER_CONSTRAINT_ID);
            }

            return new List<constraints_detail>();
        }

        /// <summary>
        /// The customer settings (customer to grid port) of the rule's line.
        /// </summary>
        public List<grid_port_rule_setting_detail> GetCustomerSettingDetails(decimal lineId)
        {
            if (!this.IsRegistered)
            {
                return new List<grid_port_rule_setting_detail>();
            }
            // Not cached: each call queries the repository again.
            return this.repo.GetByQuery<grid_port_rule_setting_detail>(n => n.GRID_PORT_RULE_ID == this.RuleId && n.LINE_ID == lineId);
        }

        public List<constraints_detail> GetCustomerConstraints(decimal lineId)
        {
            // Same lookup as GetOrderConstraints, but keyed on the line's CUSTOMER_CONSTRAINT_ID.
            var detail = this.GetDetails().FirstOrDefault(n => n.LINE_ID == lineId);
            if (detail != null && !string.IsNullOrEmpty(detail.CUSTOMER_CONSTRAINT_ID))
            {
                return this.constraintService.GetDetailsById(detail.CUSTOMER_CONSTRAINT_ID);
            }

            return new List<constraints_detail>();
        }
    }
}
