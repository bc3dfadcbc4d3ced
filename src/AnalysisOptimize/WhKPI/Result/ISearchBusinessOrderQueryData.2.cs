using System;
using System.Collections;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Result
{
    /// <summary>
    /// 查询考核订单
    /// </summary>
    public interface ISearchBusinessOrderQueryData
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="guid"></param>
        void Init(string guid);
        
        /// <summary>
        /// 获取符合考核的订单
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        IList GetOrderData(string guid, SearchParameters search);
        
        /// <summary>
        /// 数据模型
        /// </summary>
        Type DTOType { get; }
    }
}
