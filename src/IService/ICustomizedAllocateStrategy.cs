/*
 * Declares one allocation step that receives allocatable vinventory rows and a strategy id, and
 * returns the vinventory rows produced under that strategy.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Setting.AllocateRule;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// The options argument defaults to null, so callers can run a strategy without allocation
    /// options.
    /// </summary>
    public interface ICustomizedAllocateStrategy
    {
        /// <summary>
        /// 定制分配库存策略执行
        /// </summary>
        /// <param name="dataList">可分配库存数据</param>
        /// <param name="allocateStrategyId">分配库存策略标识</param>
        /// <param name="options">分配选项</param>
        /// <returns></returns>
        List<vinventory> AllocateStrategyExcute(List<vinventory> dataList, string allocateStrategyId, AllocateInvOptions options = null);

    }

}
