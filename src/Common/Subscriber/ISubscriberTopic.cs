/*
 * Topic router: IsTopic and Topic inspect a Type, while Notify and the two Notifies overloads
 * accept a typed model, a typed list or an untyped IList.
 */
using System.Collections;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Subscriber
{
    public interface ISubscriberTopic
    {
        bool IsTopic(System.Type t);

        string Topic(System.Type t);

        #region 根据Topic传入对应的T类型Model通知
        void Notify<T>(T obj) where T : class, new();

        void Notifies<T>(List<T> objs) where T : class, new();

        void Notifies(IList objs);
        #endregion
    }
}
