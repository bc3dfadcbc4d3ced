/*
 * Typed subscriber extending ISubscriber with Notify and NotifyArray overloads for T.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Subscriber
{
    /// <summary>
    /// 观察者类型
    /// </summary>
    public interface ISubscriber<T> : ISubscriber
    {
        void Notify(T data);

        void NotifyArray(List<T> objs);
    }
}
