/*
 * Manages sku_outbound_analysis orders and their detail rows. Init takes an order id, while
 * Delete, Review, CancelReview, Executing, Execute and Close take nothing, so they act on the
 * order given to Init and must be called after it.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.SkuOutboundAnalysis
{
    public interface ISkuOutboundAnalysisService
    {
        #region 基本
        void Init(string id);
        List<sku_outbound_analysis> Search(SearchParameters searchParameters);

        List<sku_outbound_analysis_detail> SearchDetails(SearchParameters searchParameters);

        sku_outbound_analysis Get(string id);

        string Create(SkuOutboundAnalysisEditDTO editDTO);
        void Edit(SkuOutboundAnalysisEditDTO editDTO);
        void Delete();
        void Review();
        void CancelReview();
        void Executing();
        void Execute();
        void Close();
        #endregion
    }
}
