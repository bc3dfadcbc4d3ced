/*
 * Declares a send task using BaseTask's behaviour without any override.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class WholeLpnBackLocTask: BaseTask
    {
        public WholeLpnBackLocTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
