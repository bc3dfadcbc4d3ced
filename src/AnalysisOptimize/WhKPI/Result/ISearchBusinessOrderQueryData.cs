/*
 * GetOrderData returns an untyped IList for a result guid; DTOType exposes a Type that callers can
 * use to read that list.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Result
{
    /// <summary>
    /// 查询明细数据
    /// </summary>
    public interface ISearchBusinessOrderQueryData
    {
        void Init(string guid);
        IList GetOrderData(string guid, SearchParameters search);
        Type DTOType { get; }
    }
    
}
