/*
 * Declares the service contract for SKU QC categories and their detail rows. Each method carries
 * System.ServiceModel's OperationContract attribute, which marks it as a service operation. Both
 * save methods return a string, and both delete methods return nothing.
 */
using System.ServiceModel;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuQcCategoryService
    {
        [OperationContract]
        List<SkuQcCategoryQueryDTO> GetQuerySkuQcCategoryList(SearchParameters searchParameters);

        [OperationContract]
        void DeleteSkuQcCategory(List<string> ids);

        [OperationContract]
        string SaveSkuQcCategory(SkuQcCategoryEditDTO dto);

        [OperationContract]
        List<SkuQcCategoryDetailQueryDTO> GetQuerySkuQcCategoryDetailList(SearchParameters searchParameters);

        [OperationContract]
        void DeleteSkuQcCategoryDetail(List<string> ids);

        [OperationContract]
        string SaveSkuQcCategoryDetail(SkuQcCategoryDetailEditDTO dto);

        /// <summary>
        /// Returns a list of SyncResult for the synced categories, while SyncDeleteSkuQcCategory
        /// returns a single SyncResult for its whole id list.
        /// </summary>
        [OperationContract]
        List<SyncResult> SyncSkuQcCategory(List<SkuQcCategorySyncDTO> data);

        [OperationContract]
        SyncResult SyncDeleteSkuQcCategory(List<string> ids);
    }
}
