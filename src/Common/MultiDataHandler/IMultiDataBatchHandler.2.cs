using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.MultiDataHandler
{
    /// <summary>
    /// 多线程批量分组后处理数据
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IMultiDataBatchHandler<T>
    {
        /// <summary>
        /// The action receives a whole batch rather than single items, and returns that batch's
        /// results.
        /// </summary>
        List<SyncResult> Handler(IEnumerable<T> data, Func<IEnumerable<T>, List<SyncResult>> action);

        /// <summary>
        /// 是否存在多条线程同时调用
        /// </summary>
        bool IsMulitThread { get; }

        /// <summary>
        /// 记录线程共享数据的操作逻辑，内部多线程调用到引用类型的数据时被调用，将引用类型的数据赋予新引用确保每个线程执行安全
        /// </summary>
        Action SetContent { get; set; }

        /// <summary>
        /// 查看分组数量
        /// </summary>
        int GroupCount { get; }

        /// <summary>
        /// 设置线程数量
        /// </summary>
        /// <param name="count"></param>
        void SetThreadCount(int count);

        /// <summary>
        /// Batch counterpart of the initContent argument on IMultiDataHandler. It receives a List
        /// of items.
        /// </summary>
        Action<List<T>> InitAction { get; set; }
    }

}
