/*
 * Wraps the cloud service's common-data, tenant, print-template, report and content-resource
 * endpoints, each posted with ApiClient.Post to PublicConst.CloudApiUrl without a session ID. No
 * method here throws for a failed result. Object and list calls return null, the text lookup
 * returns an empty string, and the bool calls return false, so callers must treat those values as
 * failure. Queries that receive a PageResult copy its Page into the caller's SearchParameters
 * before returning the rows. Queries typed as plain lists leave the caller's paging unchanged.
 * Endpoints that need several values receive them as a positional list.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO;
using SCM.WMS7.Proxy.ApiClientEx;
using System.Collections.Generic;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// 云端接口连接类，业务部分
    /// </summary>
    public class SCMCloudClinet
    {
        /// <summary>
        /// Created eagerly and never replaced; the private constructor keeps it the only instance.
        /// </summary>
        private static readonly SCMCloudClinet instance = new SCMCloudClinet();

        private SCMCloudClinet()
        {

        }
        

        /// <summary>
        /// 连接类的实例化
        /// </summary>
        /// <returns></returns>
        public static SCMCloudClinet GetInstance()
        {
            return instance;
        }


        /// <summary>
        /// Returns one page of city rows and overwrites seachParameters.PageInfo with the server's
        /// page. Only a property of the passed object is assigned, so the caller would see the new
        /// page even without ref; ref just forces callers to pass a variable.
        /// </summary>
        public List<SCM.Cloud.DTO.CommonData.CityQueryDTO> GetQueryCityModeList(ref Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            var result = ApiClient.Post<PageResult<SCM.Cloud.DTO.CommonData.CityQueryDTO>, SearchParameters>(PublicConst.CloudApiUrl, "CommonData/GetQueryCityModeList", seachParameters);
            if (result.Success)
            {
                seachParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            else
                return null;
        }

        /// <summary>
        /// Same flow as GetQueryCityModeList, for provinces.
        /// </summary>
        public List<SCM.Cloud.DTO.CommonData.ProvinceQueryDTO> GetQueryProvinceModeList(ref Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            var result = ApiClient.Post<PageResult<SCM.Cloud.DTO.CommonData.ProvinceQueryDTO>, SearchParameters>(PublicConst.CloudApiUrl, "CommonData/GetQueryProvinceModeList", seachParameters);
            if (result.Success)
            {
                seachParameters.PageInfo = result.v.Page;
                return result.v.ListValue; ;
            }
            else
                return null;
        }

        /// <summary>
        /// Same flow as GetQueryCityModeList, for the country-code list.
        /// </summary>
        public List<SCM.Cloud.DTO.CommonData.CountryCode3QueryDTO> GetQueryCountryCodeModeList(ref Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            var result = ApiClient.Post<PageResult<SCM.Cloud.DTO.CommonData.CountryCode3QueryDTO>, SearchParameters>(PublicConst.CloudApiUrl, "CommonData/GetQueryCountryCodeModeList", seachParameters);
            if (result.Success)
            {
                seachParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            else
                return null;
        }

        /// <summary>
        /// 根据ID获取租户信息，包含移动端参数信息，JSON对象解析
        /// </summary>
        /// <param name="strGID">租户的GID</param>
        /// <returns>租户对象</returns>
        public SCM.Cloud.DTO.DTO_EDIT_TENANT_INFO GetByID(string strGID)
        {
            // The GID string itself is the request body; a failed call returns null.
            var result = ApiClient.Post<SCM.Cloud.DTO.DTO_EDIT_TENANT_INFO, string>(PublicConst.CloudApiUrl, "Tenant/GetByID", strGID);
            if (result.Success)
                return result.v;
            else
                return null;
        }

        /// <summary>
        /// 根据租户ID获取其Logo信息
        /// </summary>
        /// <param name="ttid">租户TTID</param>
        /// <returns></returns>
        public byte[] GetLogoByTTID(string ttid)
        {
            // The logo arrives as raw bytes; null is returned when the call fails.
            var result = ApiClient.Post<byte[], string>(PublicConst.CloudApiUrl, "Tenant/GetLogoByTTID", ttid);
            if (result.Success)
                return result.v;
            else
                return null;
        }

        /// <summary>
        /// 获取租户工作台菜单（类似TMS主菜单）
        /// </summary>
        /// <param name="ttID">租户ID</param>
        /// <returns></returns>
        public List<SCM.Cloud.DTO.DTO_USER_WORKSTATIONS_INFO> GetWorkStationsMenu(string ttID)
        {
            // Returns the list as the server sent it, with no paging information.
            var result = ApiClient.Post<List<SCM.Cloud.DTO.DTO_USER_WORKSTATIONS_INFO>, string>(PublicConst.CloudApiUrl, "Tenant/GetWorkStationsMenu", ttID);
            if (result.Success)
                return result.v;
            else
                return null;
        }


        /// <summary>
        /// Looks up one template by its key; null on failure.
        /// </summary>
        public SCM.Cloud.DTO.CommonData.PrintTemplateQueryDTO GetPrintTemplateByPk(string templateId)
        {
            var result = ApiClient.Post<SCM.Cloud.DTO.CommonData.PrintTemplateQueryDTO, string>(PublicConst.CloudApiUrl, "Tenant/GetPrintTemplateByPk", templateId);
            if (result.Success)
                return result.v;
            else
                return null;


        }

        public SCM.Cloud.DTO.CommonData.UdfPrintEditDTO GetUdfPrintByUdfButton(string udfButtonId, string ttId) // Udf编辑
        {
            // The two IDs are wrapped in one SCMCloudApiDTO because the post carries a single body
            // object.
            SCM.Cloud.DTO.CommonData.SCMCloudApiDTO dto = new SCM.Cloud.DTO.CommonData.SCMCloudApiDTO();
            dto.udfButtonId = udfButtonId;
            dto.ttId = ttId;
            var result = ApiClient.Post<SCM.Cloud.DTO.CommonData.UdfPrintEditDTO, SCM.Cloud.DTO.CommonData.SCMCloudApiDTO>(PublicConst.CloudApiUrl, "Tenant/GetUdfPrintByUdfButton", dto);
            if (result.Success)
                return result.v;
            else
                return null;
        }

        public List<DTO_PAGE_ACTION> LoadPageAction()
        {
            // Posts a null string body, so no filter or key is sent.
            var result = ApiClient.Post<List<DTO_PAGE_ACTION>, string>(PublicConst.CloudApiUrl, "Tenant/LoadPageAction", null);
            if (result.Success)
                return result.v;
            else
                return null;
        }


        public List<SCM.Cloud.DTO.CommonData.UdfPrintQueryDTO> GetUdfPrintByPage(SearchParameters seachParameters) // Udf查询
        {

            // The response is a plain list rather than a PageResult, so seachParameters.PageInfo
            // is not updated and any paging the server applied is not reported back.
            var result = ApiClient.Post<List<SCM.Cloud.DTO.CommonData.UdfPrintQueryDTO>, SearchParameters>(PublicConst.CloudApiUrl, "Tenant/GetUdfPrintByPage", seachParameters);
            if (result.Success)
                return result.v;
            else
                return null;

        }

        /// <summary>
        /// Same plain-list pattern as GetUdfPrintByPage; the caller's PageInfo stays as it was.
        /// </summary>
        public List<SCM.Cloud.DTO.CommonData.PrintTemplateMultipleQueryDTO> GetTemplateMultipleByPage(SearchParameters seachParameters)
        {
            var result = ApiClient.Post<List<SCM.Cloud.DTO.CommonData.PrintTemplateMultipleQueryDTO>, SearchParameters>(PublicConst.CloudApiUrl, "Tenant/GetTemplateMultipleByPage", seachParameters);
            if (result.Success)
                return result.v;
            else
                return null;

        }

        /// <summary>
        /// Same plain-list pattern as GetUdfPrintByPage.
        /// </summary>
        public List<SCM.Cloud.DTO.CommonData.PrintTemplateFilterQueryDTO> GetTemplateFilterByPage(SearchParameters seachParameters)
        {
            var result = ApiClient.Post<List<SCM.Cloud.DTO.CommonData.PrintTemplateFilterQueryDTO>, SearchParameters>(PublicConst.CloudApiUrl, "Tenant/GetTemplateFilterByPage", seachParameters);
            if (result.Success)
                return result.v;
            else
                return null;

        }

        /// <summary>
        /// 加载报表模板库数据
        /// </summary>
        /// <param name="reportid"></param>
        /// <param name="searchParameters"></param>
        /// <param name="paraList"></param>
        /// <returns></returns>
        public SCM.Cloud.DTO.UdfReportResult GetUdfReoprt(string reportid, SearchParameters searchParameters, List<SCM.Cloud.DTO.UdfReportPara> paraList)
        {
            // The request body is a positional list of reportid, then searchParameters, then
            // paraList. Position is all that identifies each value, so reordering the adds changes
            // what the endpoint receives in each slot.
            var seachList = new List<object>();

            seachList.Add(reportid);
            seachList.Add(searchParameters);
            seachList.Add(paraList);

            // Null on failure; unlike the PageResult queries, the search parameters' PageInfo is
            // not refreshed here.
            var result = ApiClient.Post<SCM.Cloud.DTO.UdfReportResult, List<object>>(PublicConst.CloudApiUrl, "Tenant/GetUdfReoprt", seachList);

            if (result.Success)
                return result.v;
            else
                return null;
        }


        /// <summary>
        /// Paged like the city and province queries but without ref; the caller's PageInfo is still
        /// replaced because the same object is modified.
        /// </summary>
        public List<SCM.Cloud.DTO.DTO_USER_WORKSTATIONS_INFO> GetWorkStations(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<SCM.Cloud.DTO.DTO_USER_WORKSTATIONS_INFO>, SearchParameters>(PublicConst.CloudApiUrl, "Tenant/GetWorkStations", searchParameters);
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page; return result.v.ListValue;
            }
            else
                return null;
        }

        /// <summary>
        /// 加载指定租户下的语言文件
        /// </summary>
        /// <param name="ttid"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetTenantLanguages(string ttid)
        {
            // Null on failure, so callers need a check before looking up keys.
            var result = ApiClient.Post<Dictionary<string, string>, string>(PublicConst.CloudApiUrl, "Tenant/GetTenantLanguages", ttid);
            if (result.Success)
                return result.v;
            else
                return null;
        }

        #region
        public string GetViewTextByKey(string resourceKey, string languageType)
        {
            // resourceKey must be first and languageType second, since the endpoint receives them
            // as a positional list.
            var list = new List<string>();
            list.Add(resourceKey);
            list.Add(languageType);
            // Failure returns an empty string, which callers cannot tell apart from a resource
            // whose text is empty.
            var result = ApiClient.Post<string, List<string>>(PublicConst.CloudApiUrl, "SysContentResource/GetViewTextByKey", list);
            if (result.Success)
                return result.v;
            else
                return "";

        }

        public bool DeleteByContentKey(string contentModel, string contentKey)
        {
            // contentModel goes first and contentKey second in the positional list.
            var list = new List<string>();
            list.Add(contentModel);
            list.Add(contentKey);
            var result = ApiClient.Post<bool, List<string>>(PublicConst.CloudApiUrl, "SysContentResource/DeleteByContentKey", list);
            // false covers both a failed call and a server reply of false.
            return result.Success ? result.v : false;
        }

        /// <summary>
        /// Batch form of DeleteByContentKey, taking DTOs instead of a positional pair; the result
        /// is folded the same way.
        /// </summary>
        public bool DeleteByContentKeys(List<SCM.Cloud.DTO.SysContentResourceDTO> list)
        {
            var result = ApiClient.Post<bool, List<SCM.Cloud.DTO.SysContentResourceDTO>>(PublicConst.CloudApiUrl, "SysContentResource/DeleteByContentKeys", list);
            return result.Success ? result.v : false;
        }

        /// <summary>
        /// true only when the call succeeds and the server itself returns true.
        /// </summary>
        public bool InsertContentResource(List<SCM.Cloud.DTO.SysContentResourceDTO> list)
        {
            var result = ApiClient.Post<bool, List<SCM.Cloud.DTO.SysContentResourceDTO>>(PublicConst.CloudApiUrl, "SysContentResource/InsertContentResource", list);
            return result.Success ? result.v : false;
        }


        #endregion
    }
}
