/*
 * Creates a grid port assignment dimension for a given rule detail.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.GridPortAssign.Dimension
{
    public interface IGridPortAssignDimensionFactory
    {
        IGridPortAssignDimension Create(grid_port_rule_detail rule);
    }
}
