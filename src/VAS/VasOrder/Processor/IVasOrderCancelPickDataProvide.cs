/*
 * Hands VAS cancel-pick processing its pick details, each paired with a decimal amount, through
 * one setter.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// VAS-取消拣货-数据提供者
    /// </summary>
    public interface IVasOrderCancelPickDataProvide
    {
        void SetProcessData(Dictionary<vas_pick_detail, decimal> processData);
    }
}
