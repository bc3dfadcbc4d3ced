using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Outbound.Wave
{
    /// <summary>
    /// 波次相关数据
    /// </summary>
    public interface IWaveRelatedData
    {
        /// <summary>
        /// Holds the wave id given to Register.
        /// </summary>
        string WaveId { get; }

        /// <summary>
        /// Returns the wave registered by Register.
        /// </summary>
        wave GetOrder();


        /// <summary>
        /// 注册 波次信息 （后续 添加相关需要加载的数据）
        /// </summary>
        /// <param name="waveId"></param>
        void Register(string waveId);

        /// <summary>
        /// 设置 v_detail 扩展条件过滤 v_detail
        /// </summary>
        /// <param name="detailFilter"></param>
        void SetVDetailFiter(Expression<Func<v_shipping_detail_list, bool>> detailFilter);

        /// <summary>
        /// This overload takes a dynamic query model instead of an expression.
        /// </summary>
        void SetVDetailFiter(QueryModel queryModel);

        /// <summary>
        /// 获取 v_shipping_detail_list 明细数据
        /// </summary>
        /// <returns></returns>
        List<v_shipping_detail_list> GetVDetails();

        /// <summary>
        /// 获取 波次下订单信息
        /// </summary>
        /// <returns></returns>
        List<string> GetOrderIds();

        /// <summary>
        /// 获取 波次下 订单执行先后顺序队列 以订单详细方式 插入
        /// </summary>
        /// <returns></returns>
        Dictionary<string, decimal> GetOrderSequence();

        /// <summary>
        /// 获取 波次产生详细数据的源单详细
        /// </summary>
        /// <returns></returns>
        List<wave_detail> GetDetails();

        /// <summary>
        /// Returns every wave status.
        /// </summary>
        List<wave_status> GetAllStatus();

        /// <summary>
        /// Looks up a single wave status by its code.
        /// </summary>
        wave_status GetStatus(int code);

        /// <summary>
        /// Returns the order rows that belong to the registered wave.
        /// </summary>
        List<v_shipping_list> GetWaveOrderDatas();
    }
}
