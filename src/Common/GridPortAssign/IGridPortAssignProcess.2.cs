/*
 * Init takes a grid port rule id; Assign runs for one wave or for a list of shipping order ids.
 * Assigned and unassigned results are exposed as lists, and extra QueryModel conditions can be
 * added.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.GridPortAssign
{
    public interface IGridPortAssignProcess
    {
        List<AssignGridPortResult> AssingedResult { get; }

        List<AssignGridPortResult> UnAssingeds { get; }

        void Init(string gridPortRuleId);
        void Assign(string waveId);

        void Assign(List<string> shippingOrdeIds);

        void SetAdditionConditions(QueryModel queryModel);
    }
}
