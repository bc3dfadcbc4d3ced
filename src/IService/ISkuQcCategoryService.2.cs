/*
 * Declares a contract for QC categories and their details, plus a sync pair. Each member carries
 * the System.ServiceModel OperationContract attribute, which marks it as a WCF service operation.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.ServiceModel;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuQcCategoryService
    {

        #region SkuQcCategory

        [OperationContract]
        List<SkuQcCategoryQueryDTO> GetQuerySkuQcCategoryList(SearchParameters searchParameters);

        [OperationContract]
        void DeleteSkuQcCategory(List<string> ids);

        [OperationContract]
        string SaveSkuQcCategory(SkuQcCategoryEditDTO dto);

        #endregion

        #region SkuQcCategoryDetail

        [OperationContract]
        List<SkuQcCategoryDetailQueryDTO> GetQuerySkuQcCategoryDetailList(SearchParameters searchParameters);

        [OperationContract]
        void DeleteSkuQcCategoryDetail(List<string> ids);

        [OperationContract]
        string SaveSkuQcCategoryDetail(SkuQcCategoryDetailEditDTO dto);

        #endregion

        #region Sync

        [OperationContract]
        List<SyncResult> SyncSkuQcCategory(List<SkuQcCategorySyncDTO> data);

        /// <summary>
        /// Returns one SyncResult for the whole id list, whereas SyncSkuQcCategory returns a list.
        /// </summary>
        [OperationContract]
        SyncResult SyncDeleteSkuQcCategory(List<string> ids);

        #endregion
    }
}
