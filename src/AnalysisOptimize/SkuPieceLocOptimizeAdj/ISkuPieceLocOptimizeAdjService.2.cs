/*
 * Declares the service for sku_piece_loc_optimize_adj headers, their detail rows and related
 * replenishment_setting_adj rows. It offers Init by id, Get, searches that take SearchParameters,
 * and create, edit and delete operations.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    public interface ISkuPieceLocOptimizeAdjService
    {
        void Init(string id);
        List<sku_piece_loc_optimize_adj> Search(SearchParameters search);
        sku_piece_loc_optimize_adj Get(string id);
        List<sku_piece_loc_optimize_adj_det> SearchDetail(SearchParameters search);
        List<replenishment_setting_adj> SearchReplenismentSettingAdj(SearchParameters search);

        string Create(SkuPieceLocOptimizeAdjEditDTO entity);
        string CreateDetail(SkuPieceLocOptimizeAdjDetEditDTO entity);
        /// <summary>
        /// Edit takes the entity DTO type, not the SkuPieceLocOptimizeAdjEditDTO that Create
        /// accepts.
        /// </summary>
        void Edit(SkuPieceLocOptimizeAdjEntityDTO entity);
        void EditDetail(SkuPieceLocOptimizeAdjDetEditDTO entity);
        /// <summary>
        /// Unlike Create and CreateDetail, this returns no string.
        /// </summary>
        void CreateReplmentSettingAdj(ReplenishmentSettingAdjEditDTO entity);
        void Delete(string id);
        /// <summary>
        /// A detail is deleted using both the header id and its guid.
        /// </summary>
        void DeleteDetail(string id,string guid);
    }
}
