/*
 * Exact control: allocation is complete once the remaining quantity reaches zero or goes below it.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl
{
    public class NormalAllocateControl : AllocateControlBase
    {
        public override bool IsCompleted(decimal surplusQty)
        {            
            return surplusQty <= 0;
        }
    }
}
