using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.DataBuilder
{
    /// <summary>
    /// Turns sorted inventory into allocate-and-pick rows for a disassembly order.
    /// </summary>
    public interface IDisassemblyAllocateDataBuilder
    {
        /// <summary>
        /// 返回加工单的分配拣货数据，考虑库位混放情况
        /// </summary>
        /// <param name="order"></param>
        /// <param name="invs">排序
        /// 排序顺序
        /// <para />1.库存优先级
        /// <para />2.序列号
        /// <para />3.保质期
        /// <para />4.生产日期
        /// <para />5.入库日期
        /// <para />6.sku/批次号/序列号-->库存明细unq
        /// <para />7.表上条件
        /// <para />
        /// </param>
        /// <param name="pack">包装明细key</param>
        /// <returns></returns>
        List<ShippingPickDetailQueryDTO> Builder(disassembly_order order, List<vinventory> invs, PackDetailKey pack = null, production_stockup_detail stockup = null);
        /// <summary>
        /// In this overload each inventory row is paired with the quantity to take from it, instead
        /// of the order driving the amount.
        /// </summary>
        List<ShippingPickDetailQueryDTO> Builder(disassembly_order order, Dictionary<vinventory, decimal> invs, PackDetailKey pack = null, production_stockup_detail stockup = null);
    }
}
