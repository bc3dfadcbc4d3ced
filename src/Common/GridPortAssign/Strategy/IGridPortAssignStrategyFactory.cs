/*
 * Creates a grid port assignment strategy from a rule detail and an assignment type.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.GridPortAssign.Strategy
{
    public interface IGridPortAssignStrategyFactory
    {
        IGridPortAssignStrategy Create(grid_port_rule_detail rule, AssignGridPortType type);
    }
}
