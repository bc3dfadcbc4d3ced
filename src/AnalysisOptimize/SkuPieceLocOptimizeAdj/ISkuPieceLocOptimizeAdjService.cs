/*
 * Maintains sku_piece_loc_optimize_adj orders, their detail rows and replenishment_setting_adj
 * rows. Delete and DeleteDetail take explicit ids rather than relying on Init, and DeleteDetail
 * needs both the order id and the detail guid. Edit takes an entity DTO while EditDetail takes an
 * edit DTO. CreateReplmentSettingAdj returns nothing, unlike Create and CreateDetail, which return
 * a string.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    /// <summary>
    /// 拣位优化调整单服务
    /// </summary>
    public interface ISkuPieceLocOptimizeAdjService
    {
        #region base
        void Init(string id);
        /// <summary>
        /// 通用查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<sku_piece_loc_optimize_adj> Search(SearchParameters search);
        sku_piece_loc_optimize_adj Get(string id);
        List<sku_piece_loc_optimize_adj_det> SearchDetail(SearchParameters search);
        List<replenishment_setting_adj> SearchReplenismentSettingAdj(SearchParameters search);
        string Create(SkuPieceLocOptimizeAdjEditDTO entity);
        string CreateDetail(SkuPieceLocOptimizeAdjDetEditDTO entity);
        void Edit(SkuPieceLocOptimizeAdjEntityDTO entity);
        void EditDetail(SkuPieceLocOptimizeAdjDetEditDTO entity);
        void CreateReplmentSettingAdj(ReplenishmentSettingAdjEditDTO entity);
        void Delete(string id);
        void DeleteDetail(string id, string guid);
        #endregion
    }
}
