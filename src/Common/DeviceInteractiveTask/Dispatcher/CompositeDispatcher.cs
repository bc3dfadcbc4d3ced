/*
 * Fans one dispatcher interface out over a list of child dispatchers: a filter set here is passed
 * to every child, and push task IDs are gathered from every child into one list, in the order the
 * children were added.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher
{
    /// <summary>
    /// 复合状态的派发器
    /// </summary>
    public class CompositeDispatcher: IDispatcher
    {
        private List<IDispatcher> dispatchers;
        public CompositeDispatcher()
        {
            this.dispatchers = new List<IDispatcher>();
        }

        public void AddDispatcher(IDispatcher dispatcher)
        {
            dispatchers.Add(dispatcher);
        }

        public void SetTaskFilter(List<ConditionItem> filter)
        {
            foreach (var dispatcher in dispatchers)
            {
                dispatcher.SetTaskFilter(filter);
            }
        }

        public List<string> GetPushTaskIds()
        {
            List<string> pushTasks = new List<string>();
            foreach (var dispatcher in dispatchers)
            {
                // IDs are appended child by child with no de-duplication, so an ID returned by two
                // children appears twice in the result.
                pushTasks.AddRange(dispatcher.GetPushTaskIds());
            }

            return pushTasks;
        }
    }
}
