/*
 * Assigns each grouped result the grid port configured for its customer on the rule line.
 * Calculator validates first: the rule's port result may not be insufficient, the dimension must
 * be by customer, every result's customer must have a setting, and every configured port must
 * exist and have the rule's port status. It then picks, for each customer, the first of that
 * customer's configured ports after Sort and writes it to every result of that customer.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.GridPortAssign;
using Quantum.FrameWorkCore.EFEx;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWork.WebUI;

namespace FENLARIA.WMS7.Service.Common.GridPortAssign.Strategy
{
    /// <summary>
    /// 按客户安指派
    /// </summary>
    public class GridPortAssignMatchCustomerStrategy : GridPortAssignStrategyBase
    {
        private IGridPortRuleData ruleData;
        public GridPortAssignMatchCustomerStrategy(IGridPortRuleData ruleData, CrudRepositoryBase repo)
            : base(repo)
		{
            this.ruleData = ruleData;
        }
        public override void Calculator(List<AssignGridPortResult> data)
        {
            CheckRuleAssignPortResult();
            CheckCusomerDimension();

            // Settings are the rule line's customer-to-port rows, and one customer may have
            // several.
            var settings = ruleData.GetCustomerSettingDetails(Rule.LINE_ID);
            CheckCustomerNotSetPort(data, settings);
            var portIds = settings.Select(n => n.GRID_PORT_ID).Distinct().ToList();
            // Chutes are fetched by id, so missing rows are absent and the existence check below
            // reports them.
            var portDicts = Repo.GetByQuery<grid_port>(n => portIds.Contains(n.GRID_PORT_ID))
            .ToDictionary(n => n.GRID_PORT_ID, n => n);

            // Because portIds are distinct and the dictionary is keyed by id, fewer ports than ids
            // means some configured id was not found.
            var ports = portDicts.Values.ToList();
            CheckCustomerPortExist(portIds, ports);
            CheckCustomerPortStatusMatch(ports);
            // Example: customer C1 set to ports P2 (sort 5) and P1 (sort 2) gets P1, since Sort
            // orders by sort value and then by id.
            var customerSettings = settings.GroupBy(n => n.CUSTOMER_ID)
                .ToDictionary(n => n.Key, n =>
                {
                    var _ports = n.Select(b => portDicts[b.GRID_PORT_ID]).ToList();
                    _ports = Sort(_ports);
                    return _ports.First();
                });

            foreach (var item in data)
            {
                // The indexer cannot miss here, because CheckCustomerNotSetPort has already thrown
                // for any customer without a setting.
                item.GridPortId = customerSettings[item.CustomerId].GRID_PORT_ID;
            }
        }

        private void CheckCusomerDimension()
        {
            if (Rule.ASSIGN_DIMENSION != GridPortAssignDimension.BY_CUSTOMER.OrdinalCode())
            {
                throw new BusinessException("{0}[{1}]行号[{2}]按规则设置指派必须设置指派维度为按客户"
                    .R("GRID_PORT_RULE_ID".R(), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID));
            }
        }

        protected void CheckCustomerNotSetPort(List<AssignGridPortResult> data, List<grid_port_rule_setting_detail> settings)
        {
            var settingCustomerIds = settings.Select(n => n.CUSTOMER_ID).Distinct().ToHashSet();
            // All customers without a setting are collected and reported together instead of
            // failing on the first one.
            var customerIds = data.Where(n => !settingCustomerIds.Contains(n.CustomerId)).Select(n => n.CustomerId).ToList();
            if (customerIds.Count > 0)
            {
                throw new BusinessException("{0}[{1}]行号[{2}]客户[{3}]未设置格口"
                    .R("GRID_PORT_RULE_ID".R(), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID, customerIds.Plain()));
            }
        }

        private void CheckCustomerPortExist(List<string> portIds, List<grid_port> ports)
        {
            if (portIds.Count > ports.Count)
            {
                var diff = portIds.Except(ports.Select(n => n.GRID_PORT_ID));
                throw new BusinessException("{0}[{1}]行号[{2}]设置格口[{3}]不存在或已删除"
                   .R("GRID_PORT_RULE_ID".R(), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID, diff.Plain()));
            }
        }

        private void CheckCustomerPortStatusMatch(List<grid_port> ports)
        {
            // These ports were fetched by id only, with no status condition, so this check is
            // where the rule's GRID_PORT_STATUS is enforced.
            var diff = ports.Where(n => n.STATUS != Rule.GRID_PORT_STATUS).Select(n => n.GRID_PORT_ID).ToList();
            if (diff.Count > 0)
            {
                throw new BusinessException("{0}[{1}]行号[{2}]设置格口[{3}]状态不符合规则"
                  .R("GRID_PORT_RULE_ID".R(), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID, diff.Plain()));
            }
        }
    }
}
