/*
 * Holds one SKU's inventory rows grouped by product date, with the dates listed oldest first so
 * that strategies can walk them in that order.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess
{
    public class ProductDateInvData
    {
        public ProductDateInvData(Dictionary<DateTime, List<vinventory>> invs)
        {
            // The dictionary is kept by reference: strategies lower AVAILABLE_QTY on these rows,
            // and every holder sees the change.
            ProductDataInvs = invs;
            ProductDates = ProductDataInvs.Keys.OrderBy(n => n).ToList();
        }

        public List<DateTime> ProductDates { get; private set; }
        public Dictionary<DateTime, List<vinventory>> ProductDataInvs { get; private set; }

        public void Sort()
        {
            ProductDates = ProductDates.OrderBy(n => n).ToList();   // 預設是各產品中，第一個要出貨的批號做排序
        }
    }
}
