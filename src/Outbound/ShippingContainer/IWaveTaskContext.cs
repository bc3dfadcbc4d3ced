/*
 * Declares a holder of wave pick task details with quantities, and a setter through which another
 * type receives that holder.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.ShippingContainer
{
    /// <summary>
    /// 波次捡货作业容器内容
    /// </summary>
    public interface IWaveTaskProcessDataProvider
    {
        /// <summary>
        /// Maps each wave_pick_task_detail to a decimal quantity.
        /// </summary>
        Dictionary<wave_pick_task_detail,decimal> Data { get; }
    }

    /// <summary>
    /// 波次捡货作业容器内容
    /// </summary>
    public interface IHasWaveTaskProcessDataProvider
    {
        void SetProcessDataProvider(IWaveTaskProcessDataProvider provider);
    }
}
