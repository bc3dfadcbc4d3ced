/*
 * Declares cached data for one assembly order. Register chooses the order, and the parameterless
 * getters return its header, BOM, detail, stockup, pick, putaway, serial and status rows. SetData
 * lets a caller supply the header, BOM, pick and status lists from outside. IsRegistered, Reset
 * and EnableCache cover the registration and caching state.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{

    /// <summary>
    /// 组装单的关联数据
    /// </summary>
    public interface IAssemblyOrderRelatedData
    {
        string OrderId { get; }

        bool IsRegistered { get; }

        /// <summary>
        /// Settable, unlike OrderId and IsRegistered.
        /// </summary>
        bool IsNewVersion { get; set; }

        /// <summary>
        /// 订单注册
        /// </summary>
        /// <param name="orderId"></param>
        void Register(string orderId);

        void Reset();

        void EnableCache();

        /// <summary>
        /// 是否为已注册的订单
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        bool IsRegisteredOrder(string orderId);

        assembly_order GetOrder();

        List<assembly_bom_detail> GetBomDetails();

        /// <summary>
        /// Takes decimal line ids through LindIds. syncAllDetails defaults to true when it is
        /// omitted.
        /// </summary>
        List<assembly_bom_detail> GetBomDetails(ICollection<decimal> LindIds,bool syncAllDetails = true);
        List<assembly_detail> GetDetails();
        List<production_stockup_detail> GetStockups();
        List<production_stockup_detail> GetStockups(IList<string> guids);

        List<assembly_pick_detail> GetPickDetails();

        List<assembly_putaway_detail> GetPutawayDetails();

        /// <summary>
        /// exp defaults to null, so the filter is optional.
        /// </summary>
        List<assembly_serial_detail> GetSerialDetails(Expression<Func<assembly_serial_detail, bool>> exp = null);

        assembly_serial_detail GetSerialDetail(string serialNo);

        List<assembly_status> GetStatus();

        /// <summary>
        /// Looks up one status row by an int step number.
        /// </summary>
        assembly_status GetStatus(int step);

        /// <summary>
        /// Line ids are decimal, so this maximum is a decimal too.
        /// </summary>
        decimal GetMaxDetailLineId();

        /// <summary>
        /// 采用外部数据
        /// </summary>
        /// <param name="order"></param>
        /// <param name="bomDetails"></param>
        /// <param name="picks"></param>
        /// <param name="status"></param>
        void SetData(assembly_order order, List<assembly_bom_detail> bomDetails, List<assembly_pick_detail> picks, List<assembly_status> status);

    }
}
