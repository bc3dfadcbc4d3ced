/*
 * Supplies location converge data for a rule detail: whether a wave is already assigned, the
 * converge records, and assignment info for one of them.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.DataProvide
{
    public interface IDataProvide
    {
        bool IsWaveAssigned(string waveId);

        void Init(location_converge_rule_detail rule);

        IEnumerable<location_converge> GetLocConverges();

        AssignLocConvergeInfo GetAssignInfo(location_converge converge);
    }
}
