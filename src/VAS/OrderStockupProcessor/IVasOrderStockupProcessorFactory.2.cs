using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    /// <summary>
    /// Vas order variant of the stock-up factory. Besides the assigner and quantity setters shared
    /// with assembly and disassembly, it takes lot attribute conditions and a list of lot field
    /// names to force-scan. It builds from one order detail.
    /// </summary>
    public interface IVasOrderStockupProcessorFactory:IOrderStockupProcessorFactory
    {
        /// <summary>
        /// 注册库存分配
        /// </summary>
        /// <param name="assignInv"></param>
        void SetAssignInv(SCM.WMS7.Service.Inv.IAssignInv assignInv);

        /// <summary>
        /// 设置领料数量
        /// </summary>
        /// <param name="stockupQty"></param>
        void SetStockupQty(decimal stockupQty);

        /// <summary>
        /// 全额领料
        /// </summary>
        void StockupAllQty();

        /// <summary>
        /// 生成领料数据
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        SCM.WMS7.Service.Outbound.Wave.WaveOrderDistributeInfo Generate(vas_order_detail detail);

        /// <summary>
        /// 切换生成批属性字段
        /// </summary>
        /// <param name="lotAttributeDTO"></param>
        void SetLotCondition(DTO.Query.LotAttributeDTO lotAttributeDTO);

        /// <summary>
        /// 强扫批属性字段
        /// </summary>
        /// <param name="forceLotFields"></param>
        void SetForceLotFields(List<string> forceLotFields);
    }
}
