/*
 * Another LPN task type whose every override comes from BaseTask unchanged.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class WholeLpnCallOutTask : BaseTask
    {
        public WholeLpnCallOutTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
