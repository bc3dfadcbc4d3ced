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
    /// Holds one registered order, so the getters take no order ID. GetInvMoveDetails and
    /// GetInvMoves require a caller's filter expression. GetAnalysisDetails has an optional
    /// isAddRangeCacheData flag that defaults to false.
    /// </summary>
    public interface ISkuPieceLocOptimizeAdjRelatedData
    {
        /// <summary>
        /// 单号 
        /// </summary>
        string OrderId { get; }

        /// <summary>
        /// 注册单据
        /// </summary>
        void Register(string orderId);

        /// <summary>
        ///  获取单据
        /// </summary>
        sku_piece_loc_optimize_adj GetOrder();

        /// <summary>
        /// 获取单据明细
        /// </summary> 
        List<sku_piece_loc_optimize_adj_det> GetDetails();

        /// <summary>
        ///  获取单据状态
        /// </summary>
        List<sku_piece_loc_optimize_adj_sts> GetStatus();

        /// <summary>
        /// 获取ABC关系明细
        /// </summary>   
        List<abc_analysis_detail> GetAnalysisDetails(bool isAddRangeCacheData = false);

        /// <summary>
        /// 获取步骤状态
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        sku_piece_loc_optimize_adj_sts GetStatus(int status);

        /// <summary>
        /// 获取库存移动明细
        /// </summary>   
        List<inv_move_detail> GetInvMoveDetails(Expression<Func<inv_move_detail, bool>> invMoveDetailsFilter);

        /// <summary>
        /// 获取库存移动
        /// </summary>   
        List<inv_move> GetInvMoves(Expression<Func<inv_move, bool>> invMovesFilter);

        /// <summary>
        /// 获取补货规则设置
        /// </summary>
        List<replenishment_setting_adj> GetReplenishmentSettings();
    }
}
