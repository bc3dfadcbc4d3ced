/*
 * A task type that reuses every BaseTask override unchanged.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class MoveTask : BaseTask
    {
        public MoveTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
