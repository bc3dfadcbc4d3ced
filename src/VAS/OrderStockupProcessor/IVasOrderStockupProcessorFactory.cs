/*
 * VAS stockup factory that takes an inventory assignment method, a stockup quantity or the
 * all-quantity option, a lot condition and the lot fields that must match.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    /// <summary>
    /// VAS单备货工厂
    /// </summary>
    public interface IVasOrderStockupProcessorFactory : IOrderStockupProcessorFactory
    {
        void SetAssignInv(IAssignInv assignInv);
        void SetStockupQty(decimal stockupQty);
        void StockupAllQty();
        /// <summary>
        /// Works per VAS order detail line, not per whole order.
        /// </summary>
        WaveOrderDistributeInfo Generate(vas_order_detail detail);
        void SetLotCondition(LotAttributeDTO lotAttributeDTO);
        void SetForceLotFields(List<string> forceLotFields);
    }
}
