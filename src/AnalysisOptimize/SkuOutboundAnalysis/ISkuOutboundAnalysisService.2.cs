/*
 * Declares the service for sku_outbound_analysis records and their detail rows, covering Init by
 * id, searches, Get, Create and Edit. Delete, Review, CancelReview, Executing, Execute and Close
 * take no id, so an implementation must already hold a record, and Init(id) is the only member
 * here that can supply one.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.SkuOutboundAnalysis
{
    public interface ISkuOutboundAnalysisService
    {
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
    }
}
