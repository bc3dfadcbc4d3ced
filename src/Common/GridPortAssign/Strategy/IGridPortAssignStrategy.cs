/*
 * Init takes a rule detail. Calculator takes a list of AssignGridPortResult, the item type that
 * IGridPortAssignDimension.Group returns, and AssignType can be set. The factory builds a strategy
 * from a rule detail and an AssignGridPortType.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.GridPortAssign.Strategy
{
    public interface IGridPortAssignStrategy
    {
        AssignGridPortType AssignType { get; set; }
        void Init(grid_port_rule_detail rule);
        void Calculator(List<AssignGridPortResult> data);

        void SetAdditionConditions(QueryModel queryModel);
    }

    public interface IGridPortAssignStrategyFactory
    {
        IGridPortAssignStrategy Create(grid_port_rule_detail rule, AssignGridPortType type);
    }
}
