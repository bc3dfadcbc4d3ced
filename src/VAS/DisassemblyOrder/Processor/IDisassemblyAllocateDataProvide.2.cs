/*
 * Receives the pick detail rows that a disassembly allocation works on, passed in through
 * SetProcessData.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyAllocateDataProvide
    {
        /// <summary>
        /// 设置处理数据
        /// </summary>
        /// <param name="picks"></param>
        void SetProcessData(List<ShippingPickDetailQueryDTO> picks);
    }
}
