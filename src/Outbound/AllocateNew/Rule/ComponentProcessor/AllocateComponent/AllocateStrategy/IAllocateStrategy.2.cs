/*
 * Declares an allocation strategy that is given an allocation control and turns an inventory list
 * into allocation result data. IsComplete reports whether the strategy has finished, so callers
 * can stop passing further inventory.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateStrategy
{
    public interface IAllocateStrategy
    {
        /// <summary>
        /// 设置分配控制
        /// </summary>
        /// <param name="control"></param>
        void SetControl(IAllocateControl control);

        /// <summary>
        /// 是否已完成
        /// </summary>
        /// <returns></returns>
        bool IsComplete { get; }

        List<AllocateResultData> Allocate(List<vinventory> invs);
    }
}
