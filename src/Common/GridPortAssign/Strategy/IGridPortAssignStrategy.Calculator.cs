/*
 * Strategy initialized from a rule detail. Calculator returns nothing and works over a list of
 * assignment results for the settable AssignType, with optional extra QueryModel conditions.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.GridPortAssign.Strategy
{
    public interface IGridPortAssignStrategy
    {
        void Init(grid_port_rule_detail rule);

        AssignGridPortType AssignType { get; set; }

        void Calculator(List<AssignGridPortResult> data);

        void SetAdditionConditions(QueryModel queryModel);
    }
}
