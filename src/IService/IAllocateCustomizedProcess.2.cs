/*
 * Declares an allocation customisation hook. It takes the shipping detail being processed,
 * pre-processes, takes and returns SQL text, and filters a vinventory list.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IAllocateCustomizedProcess
    {
        void SetProcessData(shipping_order_detail data);

        /// <summary>
        /// A second overload accepts the detail as a v_shipping_detail_list row.
        /// </summary>
        void SetProcessData(v_shipping_detail_list data);

        void PreProcess();

        string Processor(string execsql);

        List<vinventory> Filter(List<vinventory> dataList);
    }
}
