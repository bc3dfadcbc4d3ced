/*
 * Hands out grid ports in sorted order, one per result. Calculator fetches the ports that match
 * the rule, checks that there are enough of them for the rule's port result setting, and then
 * assigns them to the results in list order.
 */
using SCM.WMS7.Service.Common.GridPortAssign;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWork.WebUI;
using FENLARIA.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using FENLARIA.WMS7.DTO.Enum;

namespace FENLARIA.WMS7.Service.Common.GridPortAssign.Strategy
{
    /// <summary>
    /// 顺序指派
    /// </summary>
    public class GridPortAssignSequenceStrategy : GridPortAssignStrategyBase
    {
        public GridPortAssignSequenceStrategy(CrudRepositoryBase repo)
            : base(repo)
		{
        }
        public override void Calculator(List<AssignGridPortResult> data)
        {
            var ports = GetPorts(data);
            CheckPortQtyEnough(data, ports);
            DoCalculator(data, ports);
        }

        protected virtual void DoCalculator(List<AssignGridPortResult> data, List<grid_port> ports)
        {
            var index = 0;
            foreach (var line in data)
            {
                // When results outnumber ports the loop stops; e.g. five results and three ports
                // give ports to the first three and leave the last two unchanged.
                if (index == ports.Count) {
                    return;//如果格口指派完成
                }
                line.GridPortId = ports[index].GRID_PORT_ID;
                index++;
            }
        }
        protected virtual List<grid_port> GetPorts(List<AssignGridPortResult> data)
        {
            // The data argument is not used here; ports come from the base query on active flag,
            // rule status and rule type, and are then ordered by Sort.
            return Sort(GetPorts());
        }

        /// <summary>
        /// 前提检查
        /// 1、检查规则单指派结果为''不足''，则符合条件的格口数据不能为0
        /// 2、检查规则单指派结果为''仅面单生成''，则符合条件的格口数量和订单都会面单数量需要一致
        /// </summary>
        /// <param name="ports"></param>
        protected void CheckPortQtyEnough(List<AssignGridPortResult> data, List<grid_port> ports)
        {
            // With the insufficient result, zero ports is an error, but fewer ports than results
            // is allowed and leaves the later results without a port.
            if (Rule.ASSIGN_PORT_RESULT == AssignPortResult.INSUFFICIENT.OrdinalCode()
                         && ports.Count == 0
                         ) {
                throw new BusinessException("{0}[{1}]行号[{2}]符合条件的格口数量为0"
                       .R("GRID_PORT_RULE_ID".R(), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID));
            }

            // With the waybill-only result, every result needs its own port: three results and two
            // ports throw, quoting 2 and 3.
            if (Rule.ASSIGN_PORT_RESULT == AssignPortResult.WAYBILL_ONLY.OrdinalCode()
                         && ports.Count < data.Count
                         )
            {
                throw new BusinessException("{0}[{1}]行号[{2}]符合条件的格口数量[{3}]不足[{4}]"
                       .R("GRID_PORT_RULE_ID".R(), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID, ports.Count, data.Count));
            }
        }
    }
}
