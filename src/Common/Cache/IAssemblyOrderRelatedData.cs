/*
 * Cached data for one assembly order: Register takes the order id, and the getters return the
 * order with its BOM, detail, stockup, pick, putaway, serial and status rows. Reset, EnableCache
 * and IsRegisteredOrder act on that registration, and SetData lets a caller supply the order, BOM,
 * pick and status rows directly.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IAssemblyOrderRelatedData
    {
        string OrderId { get; }
        bool IsRegistered { get; }

        bool IsNewVersion { get; set; }

        void Register(string orderId);

        void Reset();

        void EnableCache();
        bool IsRegisteredOrder(string orderId);

        assembly_order GetOrder();

        List<assembly_bom_detail> GetBomDetails();

        /// <summary>
        /// Narrows the BOM rows to the given line ids; syncAllDetails defaults to true when it is
        /// omitted.
        /// </summary>
        List<assembly_bom_detail> GetBomDetails(ICollection<decimal> LindIds, bool syncAllDetails = true);

        List<assembly_detail> GetDetails();

        List<production_stockup_detail> GetStockups();

        List<production_stockup_detail> GetStockups(IList<string> guids);

        List<assembly_pick_detail> GetPickDetails();

        List<assembly_putaway_detail> GetPutawayDetails();

        List<assembly_serial_detail> GetSerialDetails(Expression<Func<assembly_serial_detail, bool>> exp = null);

        assembly_serial_detail GetSerialDetail(string serialNo);

        List<assembly_status> GetStatus();

        assembly_status GetStatus(int step);

        decimal GetMaxDetailLineId();

        void SetData(assembly_order order, List<assembly_bom_detail> bomDetails, List<assembly_pick_detail> picks, List<assembly_status> status);
    }
}
