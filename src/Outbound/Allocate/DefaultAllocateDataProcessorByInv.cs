/*
 * Allocates an order detail's quantity greedily across a caller-supplied inventory list, in list
 * order. SetInventory should be called first with the candidate rows; otherwise Invs yields an
 * empty list and nothing is allocated. Each result carries the inventory row, the quantity taken
 * from it, no rule, and the EA pack of the detail's pack.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Setting.AllocateRule;
using System;
using System.Collections.Generic;
using Quantum.Framework;

namespace SCM.WMS7.Service.Outbound.Allocate
{
    /// <summary>
    /// 默认的按库存分派数据处理类
    /// </summary>
    public class DefaultAllocateDataProcessorByInv : AllocateDataProcessorBase,IAllocateDataProcessorByInv
    {
        private IWmsWorkContext workContext;
        private ISkuPackService skuPackService;
        
        public List<vinventory> Invs {
            get
            {
                // Lazily creates an empty list so Allocate can iterate even if SetInventory was
                // never called or was given null.
                if (invs == null)
                {
                    invs = new List<vinventory>();
                }
                return invs;
            }
        }
        /// <summary>
        /// 待分派的库存列表
        /// </summary>
        private List<vinventory> invs;

        public DefaultAllocateDataProcessorByInv(IWmsWorkContext workContext,ISkuPackService skuPackService)
        {
            this.workContext = workContext;
            this.skuPackService = skuPackService;
        }

        public void SetInventory(List<vinventory> invs)
        {
            this.invs = invs;
        }

        public override List<AllocateInvData> Allocate(shipping_order_detail detail, decimal? qty = null)
        {
            decimal allocateQty = CalcAllocateQty(detail, qty);
            if (allocateQty <= 0m)
            {
                return new List<AllocateInvData>();
            }
            decimal restAllocateQty = allocateQty;
            List<AllocateInvData> datas = new List<AllocateInvData>();
            // Loads the detail's pack so that EAPack reflects it for every row below.
            skuPackService.Init(detail.PACK_ID);
            foreach (var inv in Invs)
            {
                if (inv.AVAILABLE_QTY > 0)
                {
                    // Takes the smaller of the row's available quantity and what is still needed,
                    // e.g. need 10 with rows of 6 and 8 gives 6 then 4.
                    decimal tmpQty = Math.Min(inv.AVAILABLE_QTY.Value, restAllocateQty);
                    var data = new AllocateInvData()
                    {
                        Inv = inv,
                        AllocatedQty = tmpQty,
                        Rule = null,
                        PackDetail = skuPackService.EAPack
                    };
                    datas.Add(data);
                    restAllocateQty -= tmpQty;
                    if (restAllocateQty == 0)
                    {
                        break;
                    }
                }
            }
            return datas;
        }
    }
}
