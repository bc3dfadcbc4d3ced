/*
 * Wraps one other dispatcher: filters pass straight through to it, and its push task IDs go to the
 * subclass's Decorator step to be reshaped before they are returned. SetDecorated must be called
 * before either method, because both of them use the wrapped dispatcher.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher
{
    public abstract class DecoratorDispatcher: IDispatcher
    {
        private IDispatcher decoratedDispatcher;

        protected abstract List<string> Decorator(List<string> taskIds);

        public void SetTaskFilter(List<ConditionItem> filter)
        {
            decoratedDispatcher.SetTaskFilter(filter);
        }

        public List<string> GetPushTaskIds()
        {
            //下游代理没有返回数据则不再处理继续向上返回空集合
            List<string> pushTaskIdList = decoratedDispatcher.GetPushTaskIds();
            // An empty list is returned as is, so Decorator is never called with no IDs.
            if (pushTaskIdList.Count == 0)
                return pushTaskIdList;

            return Decorator(pushTaskIdList);
        }

        public void SetDecorated(IDispatcher decoratedDispatcher)
        {
            this.decoratedDispatcher = decoratedDispatcher;
        }
    }
}
