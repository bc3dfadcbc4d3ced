/*
 * Wraps the configuration web API at PublicConst.ConfigrationApiUrl. Each call posts an anonymous
 * object holding its data and the ssId given to the constructor to a relative route. The Push
 * override unwraps the ApiResult envelope and throws on failure. The named methods call base.Push
 * instead, so they get the raw envelope and leave checking to the caller; GetSearchFieldMapping is
 * the exception.
 */
using Quantum.Framework.Common.Extension;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Interface;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Log;
using SCM.Configration.DTO.Download.Item;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.Configration.DTO.Synchronization;
using SCM.WMS7.DTO.Configuration;
using SCM.WMS7.Proxy.ApiClientEx;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Proxy.ThirdParty
{
    public class SCMConfigrationApiServiceClient : ServiceClient
    {
        private readonly string ssId;

        public SCMConfigrationApiServiceClient(string ssId) : base(PublicConst.ConfigrationApiUrl)
        {
            this.ssId = ssId;
        }

        /// <summary>
        /// A failed result with an empty msg does not throw, so apiResponse.data is returned even
        /// though flag is false.
        /// </summary>
        public override Response Push<Response, Request>(string relatedUrl, Request request)
        {
            var apiResponse = base.Push<ApiResult<Response>, Request>(relatedUrl, request);
            if (!apiResponse.flag && !string.IsNullOrEmpty(apiResponse.msg))
            {
                throw new BusinessException(apiResponse.msg);
            }
            return apiResponse.data;
        }

        public ApiResult SavePackage(PackageConvertEditDTO packageConvertEditDto)
        {
            // Unlike the other calls, this payload sends ssId alone, with no applyId.
            var response = base.Push<ApiResult, object>("Api/BaseInfo/SavePackage", new { ssId = ssId, basePackage = packageConvertEditDto });
            return response;
        }

        /// <summary>
        /// 同步商品基础资料
        /// </summary>
        public ApiResult<string> SyncItem(List<SyncItemDTO> syncItems)
        {
            // The rebuild options are fixed here, with modelWmsItemCode false and modelWmsItemName
            // true, so callers cannot choose them.
            var response = base.Push<ApiResult<string>, object>("Api/Synchronization/SyncItem",
                new { rebuildSyncItems = new { modelWmsItemCode = false, modelWmsItemName = true }, syncItems, ssId, applyId = ssId });
            return response;
        }


        public List<SearchFieldMappingQueryDTO> GetSearchFieldMapping(string ttid)
        {
            // The query is limited to the Wms system type code, so mappings for other systems are
            // never requested.
            var response = base.Push<Result<List<SearchFieldMappingQueryDTO>>, object>("Api/SearchFieldMapping/GetSearchFieldMapping",
                new { queryParam = new { ttid, systemType = SCM.Configration.DTO.Enum.QuantumSystem.Wms.Code()}, ssId, applyId = ssId });
            // On failure the message is logged and an empty list is returned, so callers cannot
            // tell a failed call from one with no mappings.
            if (!response.Success)
            {
                LogEx.LogInfo("GetSearchFieldMapping-Err:[" + response.msg + "]");
                return new List<SearchFieldMappingQueryDTO>();
            }
            return response.v;
        }
        public Result<string> ModifyItem(ModifyItemEditDTO modifyItem)
        {
            // The Result comes back unchecked, so the caller must test Success.
            var response = base.Push<Result<string>, object>("Api/Synchronization/ModifyItem",
                new {  modifyItem , ssId, applyId = ssId });
            return response;
        }

        /// <summary>
        /// Sends the item standards (gross weight and volume per item GID) to the configuration
        /// system in one batch; isCover overwrites the values already kept there.
        /// </summary>
        public ApiResult<string> GarbetroSyncBatchItemStandard(List<ItemStandardQueryDTO> itemStandards, bool isCover)
        {
            // The response is returned unchecked, so the caller must inspect it.
            var response = base.Push<ApiResult<string>, object>("Api/Synchronization/SyncBatchItemStandard",
                new { itemStandards, isCover, ssId, applyId = ssId });
            return response;
        }
    }
}
