/*
 * A post mode whose Process throws NotSupportedException on every call.
 */
using System;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Mode
{
    public class CustomizedProcPostMode : PostModeBase
    {
        public override void Process()
        {
            throw new NotSupportedException();
        }
    }
}
