/*
 * Inherits IHasDataCollect. Init takes a converge rule id, and Assign accepts either a wave id or
 * a list of shipping order ids.
 */
using System.Collections.Generic;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;

namespace SCM.WMS7.Service.Common.LocConvergeAssign
{
    public interface ILocConvergeAssignProcess : IHasDataCollect
    {
        void Init(string locConvergeRuleId);
        void Assign(string waveId);
        void Assign(List<string> shippingOrdeIds);
    }
}
