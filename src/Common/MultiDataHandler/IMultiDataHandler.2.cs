/*
 * Generic item handler: Handler applies an Action<T> to each item and returns a list of
 * SyncResult, while thread count, group count and the shared-state hook are exposed through the
 * members below.
 */
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.MultiDataHandler
{
    public interface IMultiDataHandler
    {
        /// <summary>
        /// initContent is optional and null by default, and it takes the items as a List&lt;T&gt;,
        /// unlike action, which takes a single item.
        /// </summary>
        List<SyncResult> Handler<T>(IEnumerable<T> data, Action<T> action, Action<List<T>> initContent = null);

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
    }
}
