/*
 * Declares the ABC analysis service. It creates an analysis from an edit request and a filter, and
 * searches analyses, their detail views and inventory-location differences. It moves an analysis
 * through processing, reopen and complete, runs the analysis, applies its result, and deletes
 * analyses and details.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IABCAnalysisService
    {
        /// <summary>
        /// IsComplate can be set by callers as well as read.
        /// </summary>
        bool IsComplate { get; set; }

        void SetOptions(Inv.ABCAnalysisService.ABCExecuteAnalysisOptions options);

        void SetProcessData(abc_analysis processData);

        string Create(ABCExecuteAnalysisEditDTO request, QueryModel filter);

        List<abc_analysis> Search(SearchParameters searchParameters);

        /// <summary>
        /// isOnlyDiff defaults to false when omitted; the same applies to SearchVDetailLists.
        /// </summary>
        List<v_abc_analysis_detail> SearchVDetails(SearchParameters searchParameters, bool isOnlyDiff = false);

        List<v_abc_analysis_detail_list> SearchVDetailLists(SearchParameters searchParameters, bool isOnlyDiff = false);

        List<v_abc_inv_loc_diff_detail> SearchInvLocDiffDetail(SearchParameters searchParameters);

        void Processing(string id);

        void ReOpen(string id);

        void Complete(string id);

        void Delete();

        void DeleteDetails();

        /// <summary>
        /// The id is optional and defaults to null.
        /// </summary>
        void Analysis(string id = null);

        void ExecuteAnalysisResult(string id);

        /// <summary>
        /// This overload targets details by id, unlike the parameterless DeleteDetails.
        /// </summary>
        void DeleteDetails(string id);
    }
}
