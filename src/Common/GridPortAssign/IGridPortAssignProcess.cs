/*
 * Init takes a grid port rule id. Assign accepts either a wave id or a list of shipping order ids,
 * and SetAdditionConditions takes a QueryModel. AssingedResult and UnAssingeds are read-only lists
 * of AssignGridPortResult.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.GridPortAssign
{
    public interface IGridPortAssignProcess
    {
        /// <summary>
        /// 已分配结果
        /// </summary>
        List<AssignGridPortResult> AssingedResult { get; }

        /// <summary>
        /// 未分配结果
        /// </summary>
        List<AssignGridPortResult> UnAssingeds { get; }

        void Init(string gridPortRuleId);
        void Assign(string waveId);
        void Assign(List<string> shippingOrdeIds);

        void SetAdditionConditions(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel queryModel);
    }
}
