/*
 * Hands the VAS allocation step its pick rows as ShippingPickDetailQueryDTO entries through one
 * setter.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// VAS-分配-分配数据提供者
    /// </summary>
    public interface IVasOrderAllocateDataProvide
    {
        void SetProcessData(List<ShippingPickDetailQueryDTO> picks);
    }
}
