/*
 * Shared builder for wave data. Generate groups shipping detail lines by the subclass's GroupKey
 * and turns each group into one WaveOrderDistributeInfo. Its quantities are summed from the
 * group's lines, and it holds one assignment entry per line. FillGroupField then lets the subclass
 * copy its grouping field from the group's first line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.Common.WaveGenerateProcessData
{
    public abstract class WaveGenerateProcessDataBase : IWaveGenerateProcessData
    {
        public SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty.IOrderDetailCalcDistributedQty calcDistributedQty;
        protected abstract Func<v_shipping_detail_list, string> GroupKey { get; }

        public void SetCalcDistributedQty(SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty.IOrderDetailCalcDistributedQty calcDistributedQty)
        {
            this.calcDistributedQty = calcDistributedQty;
        }

        public List<WaveOrderDistributeInfo> Generate(List<v_shipping_detail_list> vdetails)
        {
            List<WaveOrderDistributeInfo> list = new List<WaveOrderDistributeInfo>();
            // If no calculator has been set through SetCalcDistributedQty, Generate returns an
            // empty list instead of grouping.
            if (calcDistributedQty == null)
            {
                return list;

            }

            var groupDetails = vdetails.GroupBy(GroupKey);
            foreach (var item in groupDetails)
            {
                var os = item.Select(n => new WaveOrderDistributeAssignInfo() { SHIPPING_ORDER_ID = n.SHIPPING_ORDER_ID, LINE_ID = n.LINE_ID, ORDER_QTY = n.ORDER_QTY.GetValueOrDefault(), DISTRIBUTED_QTY = calcDistributedQty.Calc(n) }).ToList();
                // For example, two lines with the same key and ORDER_QTY 5 and 3 give one entry
                // with ORDER_QTY 8 and two assignment entries. SKU and owner fields are taken from
                // the first line only.
                list.Add(FillGroupField(item.First(), new WaveOrderDistributeInfo()
                {
                    ORDER_QTY = os.Sum(n => n.ORDER_QTY),
                    DISTRIBUTED_QTY = os.Sum(n => n.DISTRIBUTED_QTY),
                    ORDER_ASSIGN_INFO_LIST = os,
                    SKU_ID = item.First().SKU_ID,
                    OWNER_ID = item.First().OWNER_ID,
                    SKU_OWNER_ID = item.First().SKU_OWNER_ID,
                }));
            }
            return list;

        }
        protected abstract WaveOrderDistributeInfo FillGroupField(v_shipping_detail_list item, WaveOrderDistributeInfo waveOrderDistributeInfo);
    }
}
