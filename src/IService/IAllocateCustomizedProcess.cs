/*
 * Hook for customizing allocation: it takes a detail row, can rewrite an SQL string and filters
 * inventory rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IAllocateCustomizedProcess
    {
        void SetProcessData(shipping_order_detail data);
        void SetProcessData(v_shipping_detail_list data);
        void PreProcess();
        string Processor(string execsql);
        List<vinventory> Filter(List<vinventory> dataList);
    }
}
