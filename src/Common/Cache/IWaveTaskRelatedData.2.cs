using System;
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
    /// Register has three forms: no filter, an expression filter, or a QueryModel filter on the
    /// detail rows. RegisterDetailFilter sets the expression filter apart from Register. The
    /// getters take no task ID.
    /// </summary>
    public interface IWaveTaskRelatedData
    {
        //任务ID
        string TaskId { get; }

        /// <summary>
        /// 注册波次拣货任务订单
        /// </summary>
        void Register(string taskId);
        /// <summary>
        /// 注册波次拣货任务订单
        /// </summary>
        void Register(string taskId, Expression<Func<wave_pick_task_detail, bool>> detailsFilter);

        /// <summary>
        /// 注册波次拣货任务订单
        /// </summary>
        void Register(string taskId, QueryModel detailsFilter);

        /// <summary>
        /// 注册明细过滤条件
        /// </summary>
        void RegisterDetailFilter(Expression<Func<wave_pick_task_detail, bool>> detailsFilter);

        /// <summary>
        /// 获取波次拣货任务单据
        /// </summary>
        wave_pick_task GetTask();

        /// <summary>
        /// 获取单据明细
        /// </summary>
        List<wave_pick_task_detail> GetDetails();

        /// <summary>
        /// 通过订单号获取明细
        /// </summary>
        List<wave_pick_task_detail> GetDetailsByOrderId(string orderId);

        /// <summary>
        /// 获取订单ids
        /// </summary>
        List<string> GetOrderIds();

        /// <summary>
        /// 获取v单据明细 【不推荐用，改用 GetDetails() ，因为有些列没有，但有做一一对应的映射】
        /// </summary>
        List<v_wave_pick_task_detail_list> GetVDetails();
    }
}
