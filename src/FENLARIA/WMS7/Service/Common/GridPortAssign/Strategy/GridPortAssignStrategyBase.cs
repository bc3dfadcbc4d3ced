/*
 * Holds what every port assignment strategy shares: the repository, the rule line set by Init,
 * optional extra query conditions, and the assignment type set by the factory. GetPorts builds the
 * candidate port query from the rule, Sort gives a stable order for picking, and
 * CheckRuleAssignPortResult lets a strategy reject the insufficient result setting. Subclasses
 * implement Calculator, which writes GridPortId onto the results.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.GridPortAssign;
using SCM.WMS7.Service.Common.GridPortAssign.Strategy;
using Quantum.FrameWork.WebUI;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using FENLARIA.WMS7.DTO.Enum;
using AssignPortResult = FENLARIA.WMS7.DTO.Enum.AssignPortResult;
using FENLARIA.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace FENLARIA.WMS7.Service.Common.GridPortAssign.Strategy
{
    /// <summary>
    /// 规则指派格口策略基类
    /// </summary>
    public abstract class GridPortAssignStrategyBase : IGridPortAssignStrategy
    {
        private CrudRepositoryBase repo;
        private grid_port_rule_detail rule;
        /// <summary>
        /// Extra conditions from SetAdditionConditions; null means none, and once set they apply to
        /// every later GetPorts call.
        /// </summary>
        private QueryModel querModel;
        protected GridPortAssignStrategyBase(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        protected CrudRepositoryBase Repo => repo;

        protected grid_port_rule_detail Rule => rule;

        public AssignGridPortType AssignType { get; set; }

        /// <summary>
        /// 初始赋值
        /// </summary>
        /// <param name="rule"></param>
        public void Init(grid_port_rule_detail rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// 获取指派格口
        /// </summary>
        /// <param name="filter">额外的过滤条件</param>
        /// <returns></returns>
        protected List<grid_port> GetPorts(Expression<Func<grid_port, bool>> filter = null)
        {
            // Only active ports ("Y") whose status and type equal the rule's are candidates; the
            // optional filter and the extra conditions narrow the set further.
            var query = repo.GetQueryableByQuery<grid_port>(n => n.IS_ACTIVE == "Y"
                        && n.STATUS == Rule.GRID_PORT_STATUS
                        && n.GRID_PORT_TYPE == rule.GRID_PORT_TYPE
                        , false);
            if (filter != null)
            {
                query = query.Where(filter);
            }
            if (querModel != null)
            {
                query = query.Where(querModel);//额外过滤条件
            }
            return query.ToList();
        }
		protected List<grid_port> Sort(List<grid_port> ports)
		{
			// Lists of zero or one port are returned as given, without building a new list.
			if (ports.Count <= 1)
			{
				return ports;
			}
			// A missing sort value counts as -1, so such ports come before sorted ones: sorts 3,
			// none and 1 on ports A, B and C give B, C, A; equal sort values fall back to port id.
			return ports.OrderBy(n => n.GRID_PORT_SORT.HasValue ? n.GRID_PORT_SORT.Value : -1)
				.ThenBy(n => n.GRID_PORT_ID).ToList();
		}
		public void SetAdditionConditions(QueryModel querModel)
        {
           this.querModel = querModel;
        }

        /// <summary>
        /// 检查让规则单指派格口结果
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        public void CheckRuleAssignPortResult()
        {
            // Strategies that call this, such as the customer match, cannot run for a rule whose
            // port result is insufficient.
            if (Rule.ASSIGN_PORT_RESULT == AssignPortResult.INSUFFICIENT.OrdinalCode())
            {
                throw new BusinessException("{0}[{1}]行号[{2}]不支持{3}".R(
                    "GRID_PORT_RULE_ID".R(), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID, 
                    AssignPortResult.INSUFFICIENT.GetDescription().R()));
            }
        }

        public abstract void Calculator(List<AssignGridPortResult> data);

    }
}
