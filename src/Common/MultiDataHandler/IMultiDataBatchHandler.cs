/*
 * Handler takes the data and an action that maps an IEnumerable<T> to SyncResult entries, and it
 * returns a SyncResult list. InitAction and SetContent are settable delegates, and SetThreadCount
 * takes an int.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.MultiDataHandler
{
    public interface IMultiDataBatchHandler<T>
    {
        #region 默认/可修改属性

        bool IsMulitThread { get;  }
        Action SetContent { get;set; }
        int GroupCount { get; }
        void SetThreadCount(int count);
        Action<List<T>> InitAction { get; set; }

        #endregion 默认/可修改属性
        List<SyncResult> Handler(IEnumerable<T> data, Func<IEnumerable<T>, List<SyncResult>> action);
    }
}
