/*
 * Declares one member that takes a list of vinventory rows and an allocateStrategyId and returns a
 * vinventory list. Its AllocateInvOptions argument defaults to null, so every implementation must
 * accept a call that omits it.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ICustomizedAllocateStrategy
    {
        /// <summary>
        /// 自定义分配库存
        /// </summary>
        /// <param name="dataList">待分配库存列表</param>
        /// <param name="allocateStrategyId">分配规则Id</param>
        /// <param name="options">其他选项</param>
        /// <returns></returns>
        List<vinventory> AllocateStrategyExcute(List<vinventory> dataList, string allocateStrategyId, AllocateInvOptions options = null);
    }
}
