/*
 * Declares a send task whose behaviour is entirely that of BaseTask.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class MergeLpnTask : BaseTask
    {
        public MergeLpnTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
