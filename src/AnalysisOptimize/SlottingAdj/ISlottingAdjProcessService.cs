/*
 * Handles slotting_adj orders from search and editing through Confirm and Close, and helps choose
 * picking locations for new SKUs. An order can be bound either by id or by passing the entity
 * itself to Init. Delete, Close and Confirm take no arguments, so they act on the bound order and
 * need an Init call first. The location members take a slotting id or a detail DTO of their own.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.Slotting;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.SlottingAdj
{
    /// <summary>
    /// Slotting调整处理服务
    /// </summary>
    public interface ISlottingAdjProcessService
    {
        /// <summary>
        /// Get-only here, so callers cannot replace the order through this property.
        /// </summary>
        slotting_adj Order { get; }
        void Init(string id);
        /// <summary>
        /// Takes the order entity itself rather than its id.
        /// </summary>
        void Init(slotting_adj order);

        List<slotting_adj> Search(SearchParameters searchParameters);
        List<slotting_adj_detail> SearchDetails(SearchParameters searchParameters);
        slotting_adj Get(string id);
        slotting_adj_detail GetDetail(string guid);
        /// <summary>
        /// A second overload that finds a detail by order id plus a decimal key instead of by its
        /// guid.
        /// </summary>
        slotting_adj_detail GetDetail(string id, decimal lingId);
        List<slotting_adj_detail> GetDetails(string id);
        string Create(SlottingAdjEditDTO entity);
        void Edit(SlottingAdjEditDTO entity);
        void CreateDetail(SlottingAdjDetailEditDTO detailEntity);
        void EditDetail(SlottingAdjDetailEditDTO detailEntity);
        /// <summary>
        /// Takes no id, so it deletes whichever order the implementer holds.
        /// </summary>
        void Delete();
        void DeleteDetail(string guid);
        /// <summary>
        /// 关闭
        /// </summary>
        void Close();
        /// <summary>
        /// 确认
        /// </summary>
        void Confirm();

        /// <summary>
        /// 搜索待Slotting商品
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<SlottingNewSkuDTO> SearchNewSkus(SearchParameters search);
        /// <summary>
        /// 搜索可选择的拣位
        /// </summary>
        /// <param name="search"></param>
        /// <param name="slottingId">slotting调整单Id</param>
        /// <returns></returns>
        List<SlottingPieceLocDTO> SearchPieceLocs(SearchParameters search,string slottingId);

        /// <summary>
        /// 推荐拣位
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        List<SuggestPieceLocsDTO> SuggestPieceLocs(string id);
        /// <summary>
        /// 更新拣位
        /// </summary>
        /// <param name="item"></param>
        void UpdateToLoc(UpdateSlottingAdjDetailToLocDTO item);
    }
}
