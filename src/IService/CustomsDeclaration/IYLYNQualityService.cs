/*
 * Declares header and detail CRUD for tt_dalbedex_quality records, with searches over both levels
 * driven by SearchParameters.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IYLYNQualityService
    {
        List<tt_dalbedex_quality> Search(SearchParameters search);
        List<tt_dalbedex_quality_detail> SearchDetail(SearchParameters search);
        tt_dalbedex_quality Get(string id);
        void Create(QualityEditDTO editDto);
        void Edit(QualityEditDTO editDto);
        /// <summary>
        /// A single detail is fetched by guid; GetDetails takes a header id and returns every
        /// matching detail as a list.
        /// </summary>
        tt_dalbedex_quality_detail GetDetail(string guid);
        List<tt_dalbedex_quality_detail> GetDetails(string id);
        string CreateDetail(QualityDetailEditDTO editDto);
        void EditDetail(QualityDetailEditDTO editDto);
    }
}
