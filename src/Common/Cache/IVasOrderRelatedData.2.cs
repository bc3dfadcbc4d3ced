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
    /// <summary>
    /// Holds one order, so the getters take no order ID. Unlike IDisassemblyOrderRelatedData, the
    /// detail filter takes int line IDs rather than decimal. GetMaxDetailLineId still returns
    /// decimal.
    /// </summary>
    public interface IVasOrderRelatedData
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
        vas_order GetOrder();

        /// <summary>
        /// 获取单据明细
        /// </summary>
        List<vas_order_detail> GetDetails();

        /// <summary>
        /// 获取单据完成数量
        /// </summary>
        List<vas_finish_detail> GetFinishDetails();

        /// <summary>
        /// 加工类型
        /// </summary>
        List<vas_class_type> GetClassType();

        /// <summary>
        /// 获取单据明细
        /// lindIds 指定获取哪些明细
        /// </summary>   
        List<vas_order_detail> GetDetails(ICollection<int> lindIds);

        /// <summary>
        /// 获取单据备货
        /// </summary>
        List<production_stockup_detail> GetStockups();

        /// <summary>
        /// 获取单据备货
        /// </summary>
        List<production_stockup_detail> GetStockups(IList<string> guids);

        /// <summary>
        /// 获取单据拣货和已分配明细关系
        /// </summary>
        List<vas_pick_detail> GetPickDetails();

        /// <summary>
        /// 获取执行步骤
        /// </summary>
        List<vas_status> GetStatus();

        /// <summary>
        /// 获取步骤
        /// </summary> 
        vas_status GetStatus(int step);

        /// <summary>
        /// 获取单据明细最大行ID
        /// </summary>
        decimal GetMaxDetailLineId();
    }
}
