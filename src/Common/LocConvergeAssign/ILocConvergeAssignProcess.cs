/*
 * Init takes a location converge rule id; Assign runs for one wave or a list of shipping order
 * ids, with data collection inherited.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.LocConvergeAssign
{
    public interface ILocConvergeAssignProcess : SCM.WMS7.Service.Common.BusinessFunctionData.Collect.IHasDataCollect
    {
        void Init(string locConvergeRuleId);
        void Assign(string waveId);
        void Assign(List<string> shippingOrdeIds);
    }
}
