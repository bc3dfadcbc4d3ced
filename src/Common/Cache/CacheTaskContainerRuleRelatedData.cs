/*
 * Exposes two lists parsed from comma-separated fields of the record that the base class's
 * GetOrder returns: container categories and container task limits. Each list is parsed once and
 * cached until Reset, which this class extends so both lists are rebuilt for a new rule. When
 * GetOrder returns null, each list becomes empty and stays cached as empty.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 任务托盘化规则
    /// </summary>
    public class CacheTaskContainerRuleRelatedData : RuleRelatedDataBase<task_container_rule>, ITaskContainerRuleRelatedData
    {
        private List<ContainerRuleCategory> categories;
        private List<ContainerTaskLimit> containerLimits;

        /// <summary>
        /// 托盘分类
        /// </summary>
        public List<ContainerRuleCategory> Categories
        {
            get
            {
                if (categories == null)
                {
                    var order = GetOrder();
                    if (order != null)
                    {
                        // Each piece must be integer text, so "1,3" gives enum values 1 and 3. A
                        // non-numeric or empty piece makes Convert.ToInt32 throw, and an integer
                        // outside the enum is kept as a raw number.
                        categories = order.CONTAINER_CATEGORY.Split(',').Select(n => (ContainerRuleCategory)Convert.ToInt32(n)).ToList();

                    }
                    else
                    {
                        categories = new List<ContainerRuleCategory>();
                    }
                }
                return categories;
            }
        }

        /// <summary>
        /// 任务类型
        /// </summary>
        public List<ContainerTaskLimit> ContainerLimits
        {
            get
            {
                if (containerLimits == null)
                {
                    var order = GetOrder();
                    if (order != null)
                    {
                        // Parsed the same way as CONTAINER_CATEGORY, so the same integer-text rule
                        // applies.
                        containerLimits = order.CONTAINER_TASK_LIMIT.Split(',').Select(n => (ContainerTaskLimit)Convert.ToInt32(n)).ToList();

                    }
                    else
                    {
                        containerLimits = new List<ContainerTaskLimit>();
                    }
                }
                return containerLimits;

            }
        }

        protected override void Reset()
        {
            base.Reset();
            // Both cached lists are cleared here so they are parsed again for the current rule.
            categories =null;
            containerLimits = null;
        }

        public CacheTaskContainerRuleRelatedData(CrudRepositoryBase repo) : base(repo)
        {
        }

        /// <summary>
        /// Supplies the id column name that RuleRelatedDataBase asks for through this override.
        /// </summary>
        protected override string RuleIdField => "TASK_CONTAINER_RULE_ID";
    }
}
