/*
 * Declares header and detail CRUD for tt_soltetor_quality records, with searches over both levels
 * driven by SearchParameters.
 */
using FENLARIA.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IYLLYQualityService
    {
        List<tt_soltetor_quality> Search(SearchParameters search);
        List<tt_soltetor_quality_detail> SearchDetail(SearchParameters search);
        tt_soltetor_quality Get(string id);
        /// <summary>
        /// Create returns nothing, whereas CreateDetail returns a string.
        /// </summary>
        void Create(LYQualityEditDTO editDto);
        void Edit(LYQualityEditDTO editDto);
        /// <summary>
        /// A single detail is fetched by its guid, while GetDetails takes a header id and returns a
        /// list.
        /// </summary>
        tt_soltetor_quality_detail GetDetail(string guid);
        List<tt_soltetor_quality_detail> GetDetails(string id);
        string CreateDetail(LYQualityDetailEditDTO editDto);
        void EditDetail(LYQualityDetailEditDTO editDto);
    }
}
