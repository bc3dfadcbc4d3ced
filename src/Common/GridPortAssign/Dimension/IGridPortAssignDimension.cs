/*
 * Init takes a rule detail, and SetAssingType takes a nullable AssignGridPortType. Group turns
 * v_shipping_list rows into AssignGridPortResult items, and RemoveAssinged takes such results plus
 * a type. The factory creates one dimension from a rule detail.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.GridPortAssign.Dimension
{
    public interface IGridPortAssignDimension
    {
        void Init(grid_port_rule_detail rule);

        void SetAssingType(AssignGridPortType? assignType);
        List<AssignGridPortResult> Group(List<v_shipping_list> vorders);

		/// <summary>
		/// 移除已经分配的结果,可能在新规则中已经分配，但是由于info的结果保留下来，所以需要重新筛选
		/// </summary>
		List<AssignGridPortResult> RemoveAssinged(List<AssignGridPortResult> results, AssignGridPortType type);
	}

    public interface IGridPortAssignDimensionFactory
    {
        IGridPortAssignDimension Create(grid_port_rule_detail rule);
    }
}
