/*
 * Narrows allocation candidates for a shipping order line. SetProcessData stores the quantity
 * still to allocate. Filter then walks the inventory rows in the given order, taking whole rows
 * while each fits what remains. Only those two members work; the others throw
 * NotSupportedException.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC
{
    public class TeltetecAllocateCustomizedProcess : IAllocateCustomizedProcess
    {
        /// <summary>
        /// 订单的数量
        /// </summary>
        private decimal _orderQty;

        public TeltetecAllocateCustomizedProcess(IWmsWorkContext unity)
        {

        }

        public void SetProcessData(shipping_order_detail data)
        {
            // If ALLOCATED_QTY, PICKED_QTY or SHIPPED_QTY is null, lifted arithmetic makes the
            // second value null before GetDecReduce sees it.
            _orderQty = new decimal?[] { data.ORDER_QTY, (data.ALLOCATED_QTY - data.PICKED_QTY) - data.SHIPPED_QTY }.GetDecReduce();
        }

        public List<vinventory> Filter(List<vinventory> dataList)
        {
            List<vinventory> StockInInventories = new List<vinventory>();
            foreach (var inventory in dataList)
            {
                // The first row larger than what remains ends the walk, even if later rows would
                // fit: with 10 to allocate and rows of 4, 5 and 3, it takes 4 and 5, leaving 1,
                // then stops at 3.
                if (inventory.AVAILABLE_QTY > _orderQty)
                {
                    break;
                }

                // A null AVAILABLE_QTY makes the comparison above false, so such a row is skipped
                // here.
                if (!inventory.AVAILABLE_QTY.HasValue)
                {
                    continue;
                }
                // _orderQty shrinks as rows are taken, so SetProcessData must run again before
                // another list is filtered.
                _orderQty -= inventory.AVAILABLE_QTY.Value;
                StockInInventories.Add(inventory);
            }
            return StockInInventories;
        }

        public void PreProcess()
        {
            throw new System.NotSupportedException();
        }

        public string Processor(string execsql)
        {
            throw new System.NotSupportedException();
        }

        public void SetProcessData(v_shipping_detail_list data)
        {
            throw new System.NotSupportedException();
        }
    }
}
