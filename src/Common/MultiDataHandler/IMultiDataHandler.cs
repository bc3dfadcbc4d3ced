/*
 * Unlike the batch handler, Handler here takes an Action on a single T and returns SyncResult
 * entries. Its optional initContent takes a list and defaults to null.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.MultiDataHandler
{
    public interface IMultiDataHandler
    {
        #region 默认/可修改属性

        bool IsMulitThread { get; }
        Action SetContent { get; set; }
        int GroupCount { get; }
        void SetThreadCount(int count);
        #endregion 默认/可修改属性
        List<SyncResult> Handler<T>(IEnumerable<T> data, Action<T> action, Action<List<T>> initContent = null);
    }
}
