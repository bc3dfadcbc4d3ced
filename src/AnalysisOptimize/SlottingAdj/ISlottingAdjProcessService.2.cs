/*
 * Declares the service for slotting_adj orders and their slotting_adj_detail rows. Init loads the
 * order, either by id or from an existing entity, and the order is exposed through Order. Delete,
 * Close and Confirm take no id, so Order, set through Init, is the only order this interface gives
 * them to act on. The other members search, fetch, create and edit orders and details, and they
 * look up new SKUs and piece locations.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.Slotting;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.SlottingAdj
{
    public interface ISlottingAdjProcessService
    {
        slotting_adj Order { get; }

        void Init(string id);

        void Init(slotting_adj order);

        List<slotting_adj> Search(SearchParameters searchParameters);

        List<slotting_adj_detail> SearchDetails(SearchParameters searchParameters);

        slotting_adj Get(string id);
        slotting_adj_detail GetDetail(string guid);
        /// <summary>
        /// Finds a detail by order id and lingId instead of by guid.
        /// </summary>
        slotting_adj_detail GetDetail(string id, decimal lingId);

        List<slotting_adj_detail> GetDetails(string id);

        string Create(SlottingAdjEditDTO entity);

        void Edit(SlottingAdjEditDTO entity);

        void CreateDetail(SlottingAdjDetailEditDTO detailEntity);

        void EditDetail(SlottingAdjDetailEditDTO detailEntity);

        void Delete();

        void DeleteDetail(string guid);

        void Close();

        void Confirm();

        List<SlottingNewSkuDTO> SearchNewSkus(SearchParameters search);

        /// <summary>
        /// Takes the slotting id alongside the search filter.
        /// </summary>
        List<SlottingPieceLocDTO> SearchPieceLocs(SearchParameters search,string slottingId);

        List<SuggestPieceLocsDTO> SuggestPieceLocs(string id);

        void UpdateToLoc(UpdateSlottingAdjDetailToLocDTO item);
    }
}
