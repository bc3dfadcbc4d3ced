/*
 * Pushes a list of task ids in a single call.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.PushTask
{
    public interface IPushTask
    {
        void Push(List<string> taskIds);
    }
}
