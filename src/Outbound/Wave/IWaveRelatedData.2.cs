using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.RelatedService.QueryService.ShippingOrderQueryService;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Outbound.Wave
{
    /// <summary>
    /// 波次单查询
    /// </summary>
    public interface IWaveRelatedData
    {
        /// <summary>
        /// 获取Id
        /// </summary>
        string WaveId { get; }

        /// <summary>
        /// 获取波次单
        /// </summary>
        wave GetOrder();

        /// <summary>
        /// 注册波次单
        /// </summary>
        void Register(string waveId);

        /// <summary>
        /// 设置销售明细过滤条件
        /// </summary>
        void SetVDetailFiter(Expression<Func<v_shipping_detail_list, bool>> detailFilter);

        /// <summary>
        /// 设置销售明细包含的单
        /// </summary>
        void SetVDetailFiter(QueryModel queryModel);


        /// <summary>
        /// 获取所有销售明细
        /// </summary>
        List<v_shipping_detail_list> GetVDetails();

        /// <summary>
        /// 获取波次包含的单Id
        /// </summary>
        List<string> GetOrderIds();

        /// <summary>
        /// 获取波次包含的单的优先级
        /// </summary>
        Dictionary<string, decimal> GetOrderSequence();

        /// <summary>
        /// 获取所有波次明细
        /// </summary>
        List<wave_detail> GetDetails();

        /// <summary>
        /// 获取波次的各种状态
        /// </summary>
        List<wave_status> GetAllStatus();

        /// <summary>
        /// 获取波次单状态
        /// </summary>
        wave_status GetStatus(int code);

        /// <summary>
        /// 波次单附带的出库单信息
        /// </summary>
        List<v_shipping_list> GetWaveOrderDatas();
    }
}
