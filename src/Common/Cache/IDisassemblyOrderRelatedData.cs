/*
 * Cached data for one disassembly order, in the same shape as the assembly order cache: Register
 * takes the order id, the getters return the order with its BOM, detail, stockup, pick, putaway
 * and status rows, and SetData lets a caller supply the order, BOM, pick and status rows directly.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IDisassemblyOrderRelatedData
    {
        string OrderId { get; }

        bool IsRegistered { get; }

        void Register(string orderId);

        void Reset();
        bool IsRegisteredOrder(string orderId);

        disassembly_order GetOrder();

        List<disassembly_bom_detail> GetBomDetails();
        /// <summary>
        /// Unlike the assembly cache, this BOM overload has no syncAllDetails flag.
        /// </summary>
        List<disassembly_bom_detail> GetBomDetails(ICollection<decimal> LindIds);

        List<disassembly_detail> GetDetails();

        List<production_stockup_detail> GetStockups();

        List<production_stockup_detail> GetStockups(IList<string> guids);

        List<disassembly_pick_detail> GetPickDetails();

        List<disassembly_putaway_detail> GetPutawayDetails();

        List<disassembly_status> GetStatus();

        disassembly_status GetStatus(int step);

        decimal GetMaxDetailLineId();

        void SetData(disassembly_order order, List<disassembly_bom_detail> bomDetails, List<disassembly_pick_detail> picks, List<disassembly_status> status);
    }
}
