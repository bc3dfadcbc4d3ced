/*
 * Init takes a converge rule detail, and IsWaveAssigned checks a wave id. GetLocConverges returns
 * location_converge rows, and GetAssignInfo takes one of them.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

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
