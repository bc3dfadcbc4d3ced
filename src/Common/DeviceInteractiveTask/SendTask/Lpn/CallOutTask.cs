/*
 * Declares a send task whose validation, order lookup and detail mapping all come from BaseTask.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class CallOutTask : BaseTask
    {
        public CallOutTask(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
