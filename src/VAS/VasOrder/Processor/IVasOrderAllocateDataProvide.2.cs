/*
 * Receives the pick detail rows that a vas order allocation works on, passed in through
 * SetProcessData.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderAllocateDataProvide
    {
        /// <summary>
        /// 设置处理数据
        /// </summary>
        /// <param name="picks"></param>
        void SetProcessData(List<ShippingPickDetailQueryDTO> picks);
    }
}
