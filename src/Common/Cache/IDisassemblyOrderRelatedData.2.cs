/*
 * Caches one disassembly order. Register binds an order id, and the getters then read that order's
 * header, BOM lines, details, stockups, pick and putaway links, step statuses and highest detail
 * line id. IsRegistered and IsRegisteredOrder let a caller check whether an order is already bound
 * before registering again, and Reset unbinds and re-registers, as its comment states. SetData
 * lets a caller hand in an order together with BOM lines, picks and statuses it already holds.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface IDisassemblyOrderRelatedData
    {
        //orderId
        string OrderId { get; }

        /// <summary>
        /// 是否已经注册订单
        /// </summary>
        bool IsRegistered { get; }

        /// <summary>
        /// 注册单据
        /// </summary>
        void Register(string orderId);

        /// <summary>
        /// 重置，先解绑后再注册
        /// </summary>
        void Reset();

        /// <summary>
        /// 是否为已经注册的订单
        /// </summary>
        bool IsRegisteredOrder(string orderId);

        /// <summary>
        /// 获取单据
        /// </summary>
        disassembly_order GetOrder();

        /// <summary>
        /// 获取单据Bom明细
        /// </summary>
        List<disassembly_bom_detail> GetBomDetails();

        /// <summary>
        /// 获取单据Bom明细
        /// </summary> 
        List<disassembly_bom_detail> GetBomDetails(ICollection<decimal> LindIds);

        /// <summary>
        /// 获取单据明细
        /// </summary>   
        List<disassembly_detail> GetDetails();

        /// <summary>
        /// 获取单据备货
        /// </summary>
        List<production_stockup_detail> GetStockups();

        /// <summary>
        /// This overload of GetStockups takes a list of guids, while the parameterless form has no
        /// selector.
        /// </summary>
        List<production_stockup_detail> GetStockups(IList<string> guids);

        /// <summary>
        /// 获取单据拣货关系
        /// </summary>
        List<disassembly_pick_detail> GetPickDetails();

        /// <summary>
        /// 获取上架关系
        /// </summary>
        List<disassembly_putaway_detail> GetPutawayDetails();

        /// <summary>
        /// 获取执行步骤
        /// </summary>
        List<disassembly_status> GetStatus();

        /// <summary>
        /// Returns a single step status chosen by step number, whereas the parameterless GetStatus
        /// returns the whole list.
        /// </summary>
        disassembly_status GetStatus(int step);

        /// <summary>
        /// 获取单据明细最大行ID
        /// </summary>
        decimal GetMaxDetailLineId();

        /// <summary>
        /// Takes the order, BOM lines, picks and statuses in one call; details, stockups and
        /// putaway rows are not among its parameters.
        /// </summary>
        void SetData(disassembly_order order, List<disassembly_bom_detail> bomDetails, List<disassembly_pick_detail> picks, List<disassembly_status> status);
    }
}
