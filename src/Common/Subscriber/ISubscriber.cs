/*
 * Declares three subscriber contracts. ISubscriber takes single objects or object lists plus a
 * replacement unit of work, and ISubscriberTopic resolves a topic per entity type and notifies
 * single, typed-list or untyped-list data. ISubscriber<T> adds strongly typed overloads on top of
 * ISubscriber.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.Subscriber
{
    /// <summary>
    /// 订阅对象标准接口
    /// </summary>
    public interface ISubscriber
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        void ISubscriber(IWmsWorkContext unity);

        void Notify(object obj);

        /// <summary>
        /// 通知数据
        /// </summary>
        void NotifyArray(List<object> objs);

        /// <summary>
        /// 设置新的UnitOfWork
        /// </summary>
        void SetNewUnitOfWork(UnitOfWorkWrap<scmwmsContext> unitOfWork);
    }

    /// <summary>
    /// 订阅者，同来处理实体数据类型不同主题的接口
    /// </summary>
    public interface ISubscriberTopic
    {
        bool IsTopic(Type t);

        string Topic(Type t);

        void Notify<T>(T obj) where T : class, new();

        void Notifies<T>(List<T> objs) where T : class, new();

        void Notifies(IList objs);
    }

    /// <summary>
    /// Implementers must provide both the object-typed Notify and NotifyArray inherited from
    /// ISubscriber and these T overloads.
    /// </summary>
    public interface ISubscriber<T> : ISubscriber
    {
        void Notify(T data);

        void NotifyArray(List<T> objs);
    }
}
