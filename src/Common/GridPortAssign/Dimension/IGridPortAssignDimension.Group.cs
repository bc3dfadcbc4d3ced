/*
 * Init takes a grid port rule detail and SetAssingType an optional assignment type; Group turns
 * v_shipping_list rows into AssignGridPortResult entries, and RemoveAssinged filters a result list
 * by type.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.GridPortAssign.Dimension
{
    public interface IGridPortAssignDimension
    {
        void Init(grid_port_rule_detail rule);

        void SetAssingType(AssignGridPortType? assignType);

        List<AssignGridPortResult> Group(List<v_shipping_list> vorders);

        List<AssignGridPortResult> RemoveAssinged(List<AssignGridPortResult> results, AssignGridPortType type);
    }
}
