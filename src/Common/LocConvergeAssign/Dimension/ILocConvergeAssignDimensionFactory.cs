/*
 * Creates a location converge assignment dimension for a given rule detail.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Dimension
{
    public interface ILocConvergeAssignDimensionFactory
    {
        ILocConvergeAssignDimension Create(location_converge_rule_detail rule);
    }
}
