/*
 * Cache for one SKU piece location optimize adjustment: Register takes the order id, and the
 * getters return the order, its details, its status rows, ABC analysis details, inventory moves
 * with their details, and replenishment setting adjustments.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ISkuPieceLocOptimizeAdjRelatedData
    {
        string OrderId { get; }

        /// <summary>
        /// 设置指定的订单ID，注意，在Register之前要设置以及设置相关的值数据
        /// </summary>
        void Register(string orderId);

        /// <summary>
        /// 获取订单
        /// </summary>
        /// <returns></returns>
        sku_piece_loc_optimize_adj GetOrder();

        /// <summary>
        /// 获取详细数据
        /// </summary>
        /// <returns></returns>
        List<sku_piece_loc_optimize_adj_det> GetDetails();

        List<sku_piece_loc_optimize_adj_sts> GetStatus();
        /// <summary>
        /// isAddRangeCacheData defaults to false when it is omitted.
        /// </summary>
        List<abc_analysis_detail> GetAnalysisDetails(bool isAddRangeCacheData = false);
        /// <summary>
        /// This GetStatus overload names its int parameter status, where similar caches name it
        /// step.
        /// </summary>
        sku_piece_loc_optimize_adj_sts GetStatus(int status);
        /// <summary>
        /// Inventory move rows and moves need a filter expression; it is not optional here.
        /// </summary>
        List<inv_move_detail> GetInvMoveDetails(Expression<Func<inv_move_detail, bool>> invMoveDetailsFilter);
        List<inv_move> GetInvMoves(Expression<Func<inv_move, bool>> invMovesFilter);
        List<replenishment_setting_adj> GetReplenishmentSettings();
    }
}
