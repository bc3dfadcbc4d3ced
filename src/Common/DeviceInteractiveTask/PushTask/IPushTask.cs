/*
 * Push takes a list of task ids, the same shape that IDispatcher.GetPushTaskIds returns.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.PushTask
{
    public interface IPushTask
    {
        void Push(List<string> taskIds);
    }
}
