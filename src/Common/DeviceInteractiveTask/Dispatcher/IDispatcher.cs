/*
 * SetTaskFilter takes a list of ConditionItem filters, and GetPushTaskIds returns a list of task
 * id strings.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher
{
    public interface IDispatcher
    {
        void SetTaskFilter(List<ConditionItem> filter);
        List<string> GetPushTaskIds();
    }
}
