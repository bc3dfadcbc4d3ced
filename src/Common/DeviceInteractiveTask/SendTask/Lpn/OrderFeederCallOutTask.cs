/*
 * Declares a send task whose validation and detail mapping all come from BaseTask.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class OrderFeederCallOutTask : BaseTask
    {
        public OrderFeederCallOutTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
