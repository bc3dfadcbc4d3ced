/*
 * Declares a send task that keeps every override of BaseTask as it stands.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class DistributionLineNearbyTask : BaseTask
    {
        public DistributionLineNearbyTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
