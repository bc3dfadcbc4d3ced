/*
 * A task type inheriting all validation and detail mapping from BaseTask.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class ReturnLocTask : BaseTask
    {
        public ReturnLocTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
