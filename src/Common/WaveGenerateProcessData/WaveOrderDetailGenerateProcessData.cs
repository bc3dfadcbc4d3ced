/*
 * Produces wave data without grouping. Each shipping detail line becomes its own
 * WaveOrderDistributeInfo carrying that line's order, customer, SKU and owner fields. Each entry
 * also gets a one-element assignment list that repeats the line's own quantities.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty;

namespace SCM.WMS7.Service.Common.WaveGenerateProcessData
{
    public class WaveOrderDetailGenerateProcessData : IWaveGenerateProcessData
    {
        public IOrderDetailCalcDistributedQty calcDistributedQty;

        public void SetCalcDistributedQty(IOrderDetailCalcDistributedQty calcDistributedQty)
        {
            this.calcDistributedQty = calcDistributedQty;
        }

        public List<WaveOrderDistributeInfo> Generate(List<v_shipping_detail_list> vdetails)
        {
            // calcDistributedQty must be set first. Unlike WaveGenerateProcessDataBase, there is
            // no check for a missing calculator, and Calc runs once per line here.
            List<WaveOrderDistributeInfo> list = vdetails.Select(
                n => new WaveOrderDistributeInfo()
                {
                    SHIPPING_ORDER_ID = n.SHIPPING_ORDER_ID,
                    CUSTOMER_ID = n.CUSTOMER_ID,
                    LINE_ID = n.LINE_ID,
                    ORDER_QTY = n.ORDER_QTY.GetValueOrDefault(),
                    DISTRIBUTED_QTY = calcDistributedQty.Calc(n),
                    OWNER_ID = n.OWNER_ID,
                    SKU_OWNER_ID = n.SKU_OWNER_ID,
                    SKU_ID = n.SKU_ID
                }
                ).ToList();

            // This loop runs after ToList, so each assignment copies the already computed
            // DISTRIBUTED_QTY instead of calling Calc again.
            foreach (var item in list)
            {
                item.ORDER_ASSIGN_INFO_LIST = new List<WaveOrderDistributeAssignInfo>() {
                    new WaveOrderDistributeAssignInfo()
                    {
                        SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                        LINE_ID = item.LINE_ID.Value,
                        ORDER_QTY = item.ORDER_QTY,
                        DISTRIBUTED_QTY = item.DISTRIBUTED_QTY
                    }
                };
            }
            return list;
        }
    }
}
