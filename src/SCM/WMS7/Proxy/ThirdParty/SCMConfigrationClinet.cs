/*
 * Wraps a remote configuration service behind one shared object, so callers can invoke typed
 * methods instead of building HTTP requests. Every remote call goes through ApiClient.Post to
 * PublicConst.ConfigrationApiUrl, with a relative route and a request body; it reads back Success,
 * msg and v from the result. Paged searches send SearchParameters, copy the returned Page into
 * searchParameters.PageInfo and return ListValue, so the caller's parameter object carries the
 * paging state into the next request. Save and delete calls throw on failure, while most lookups
 * return null instead. The class keeps no instance state of its own, so the order of calls does
 * not matter here.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;

using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Controller;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.FileEx;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.Configration.DTO.Query;
using SCM.Configration.DTO.Mapper;
using SCM.Configration.Model.IdNameTbale;
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.FrameWorkCore.Utility;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Statistics;
using SCM.Configration.DTO.Udf;
using Quantum.FrameWorkCore.WebUI.UDF;
using SCM.Configration.DTO.Attachment;
using SCM.WMS7.DTO.Api.DBill;
using SCM.Configration.DTO.Other;
using SCM.Configration.DTO.Model;
using SCM.Configration.Model;
using SCM.Configration.Model.BASEINFOR;
using SCM.Configration.DTO.Date;
using SCM.WMS7.DTO.Api;
using SCM.Mobile.DTO.Query;
using SCM.Configration.DTO.Customization.brinezo;
using CommonModels = Quantum.FrameWorkCore.CommonModels;
using CustomerEditDTO = SCM.Configration.DTO.Edit.CustomerEditDTO;
using VendorEditDTO = SCM.Configration.DTO.Edit.VendorEditDTO;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// Singleton proxy; callers reach it only through GetInstance, since the constructor is private
    /// and there are no instance fields to configure.
    /// </summary>
    public class SCMConfigrationClinet
    {
        /// <summary>
        /// Private so that no caller can create a second instance; the static field below is the
        /// only construction site.
        /// </summary>
        private SCMConfigrationClinet() 
        {

        }

        /// <summary>
        /// Created once during type initialisation, before GetInstance can first return it. Holds
        /// no per-call data, so concurrent callers share it without any coordination in this class.
        /// </summary>
        private static readonly SCMConfigrationClinet instance = new SCMConfigrationClinet();

        /// <summary>
        /// Returns the same object on every call; there is no lazy creation or reset.
        /// </summary>
        public static SCMConfigrationClinet GetInstance()
        {
            return instance;
        }

        #region Udf

        /// <summary>
        /// Bundles the edit-display list with tn, guid and name into one UdfDisplayForEditEx body,
        /// because the route takes a single object. Throws System.Exception carrying the server's
        /// msg when Success is false; on success the string payload is ignored.
        /// </summary>
        public void SaveUdfDisplayEdit(List<UdfDisplayForEdit> list, string tn, string guid,string name)
        {

            // The wrapper is built fresh each call, so a caller that reuses the list cannot see
            // fields left over from an earlier save.
            UdfDisplayForEditEx info = new UdfDisplayForEditEx();
            info.UdfDisplayForEditList = list;
            info.tn = tn;
            info.guid = guid;
            info.name = name;

            // The first type argument is the expected payload type, and the second is the body
            // type. Here the payload is a string that this method never reads.
            var result = ApiClient.Post<string, UdfDisplayForEditEx>(PublicConst.ConfigrationApiUrl, "Udf/SaveUdfDisplayEdit", info,"");

            if (result.Success == false)
                throw new Exception(result.msg);

        }

        /// <summary>
        /// Paged search. On success, the server's page info replaces searchParameters.PageInfo
        /// before the rows are returned, so a caller fetching page 2 sends back what page 1
        /// returned. On failure it returns null, leaves PageInfo untouched and raises no exception,
        /// so callers must check for null.
        /// </summary>
        public List<UdfButtonQueryDTO> SearchUdfButton(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<UdfButtonQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "Udf/SearchUdfButton", searchParameters,"");
            if (result.Success)
            {
                // Must run before the return, or the caller's paging would still describe the
                // request rather than the server's answer.
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            // Null here means the call failed, not an empty result. An empty page comes back as
            // whatever list ListValue holds.
            return null;
        }

        /// <summary>
        /// Only tn, stored as typeName, goes along with the list. Unlike SaveUdfDisplayEdit, no
        /// guid or name is sent. Throws System.Exception with msg on failure.
        /// </summary>
        public void SaveUdfDisplayQuery(List<UdfDisplayForQuery> list, string tn)
        {
            UdfDisplayForQueryListEx infoEx = new UdfDisplayForQueryListEx();
            infoEx.UdfDisplayForQueryList = list;
            infoEx.typeName = tn;

            var result = ApiClient.Post<string, UdfDisplayForQueryListEx>(PublicConst.ConfigrationApiUrl, "Udf/SaveUdfDisplayQuery", infoEx,"");

            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Same paged pattern as SearchUdfButton: on success PageInfo is overwritten and ListValue
        /// returned, and on failure it returns null.
        /// </summary>
        public List<UdfRecordSetLineQueryDTO> SearchUdfRecordSetLine(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<UdfRecordSetLineQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "Udf/SearchUdfRecordSetLine", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Paged search over query-display settings; it updates PageInfo on success and returns
        /// null on failure.
        /// </summary>
        public List<UdfDisplayForQuery> SearchUdfDisplayForQuery(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<UdfDisplayForQuery>, SearchParameters>(PublicConst.ConfigrationApiUrl, "Udf/SearchUdfDisplayForQuery", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Sends the type name and the logged-in user object together in
        /// UdfDisplayForQueryListByUser, so the server can pick columns for that user. The reply is
        /// a plain list with no paging. Failure yields null.
        /// </summary>
        public List<UdfDisplayForQuery> GetPersonRoleUdfQuery(string modelTypeName, CommonModels.DTO_LOGIN_USER_INFO user)
        {
            var result = ApiClient.Post<List<UdfDisplayForQuery>, UdfDisplayForQueryListByUser>(PublicConst.ConfigrationApiUrl, "Udf/GetPersonRoleUdfQuery", new UdfDisplayForQueryListByUser() { modelTypeName = modelTypeName, user = user },"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Forwards the raw object array unchanged as the request body; this method does not check
        /// its length or content. Returns the edit DTO, or null when Success is false.
        /// </summary>
        public UdfButtonEditDTO GetUdfButtonEditDto(object[] args)
        {
            var result = ApiClient.Post<UdfButtonEditDTO, object[]>(PublicConst.ConfigrationApiUrl, "Udf/GetUdfButtonEditDto",args,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Each string array in the list is passed through as one entry for the server to use when
        /// deleting. Throws System.Exception with msg on failure.
        /// </summary>
        public void DeleteUdfRecordSetLine(List<string[]> args)
        {
            var result = ApiClient.Post<string, List<string[]>>(PublicConst.ConfigrationApiUrl, "Udf/DeleteUdfRecordSetLine",args,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Pairs the line DTO with typeInfo in one UdfRecordSetLineEditDTOEx body. Throws
        /// System.Exception with msg if the server reports failure.
        /// </summary>
        public void AddUdfSetLine(UdfRecordSetLineEditDTO udfRecordSetLineEditDto, string[] typeInfo)
        {

            UdfRecordSetLineEditDTOEx udfRecordSetLineEditDTOEx = new UdfRecordSetLineEditDTOEx();
            udfRecordSetLineEditDTOEx.UdfRecordSetLineEditDto = udfRecordSetLineEditDto;
            udfRecordSetLineEditDTOEx.TypeInfo = typeInfo;
            var result = ApiClient.Post<string, UdfRecordSetLineEditDTOEx>(PublicConst.ConfigrationApiUrl, "Udf/AddUdfSetLine", udfRecordSetLineEditDTOEx,"");

            if (result.Success == false)
                throw new Exception(result.msg);
        }




        /// <summary>
        /// Posts the whole queue list in one request, so the server receives all entries together.
        /// The payload is typed as object and discarded; only failure is acted on, by throwing msg.
        /// </summary>
        public void AttachmentPrintQueueCreate(List<AttachmentPrintQueueEditDTO> printQueues)
        {
            var result = ApiClient.Post<object, List<AttachmentPrintQueueEditDTO>>(PublicConst.ConfigrationApiUrl, "AttachmentPrintQueue/Create", printQueues,"");

            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Saves the attachment set in the configuration service; only Success and msg are read.
        /// </summary>
        public void SaveAttachmentSet(List<AttachmentEditDTO> attachmentList)
        {
            // Uses the Attachment controller route, not BaseInfo/SaveAttachment, which takes a
            // single DTO further down.
            var result = ApiClient.Post<object, List<AttachmentEditDTO>>(PublicConst.ConfigrationApiUrl, "Attachment/SaveSet", attachmentList, "");

            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// The action string travels with the button DTO in UdfButtonEditDTOEx, so the server
        /// decides how to apply it. Throws System.Exception with msg on failure.
        /// </summary>
        public void SaveUdfButton(UdfButtonEditDTO udfButtonEditDto, string action)
        {

            UdfButtonEditDTOEx tEx = new UdfButtonEditDTOEx();
            tEx.UdfButtonEditDto = udfButtonEditDto;
            tEx.Action = action;

            var result = ApiClient.Post<string, UdfButtonEditDTOEx>(PublicConst.ConfigrationApiUrl, "Udf/SaveUdfButton", tEx,"");

            if (result.Success == false)
                throw new Exception(result.msg);

        }

        /// <summary>
        /// Same body shape as DeleteUdfRecordSetLine, a list of string arrays, but posted to the
        /// button route. Throws on failure.
        /// </summary>
        public void DeleteUdfButton(List<string[]> args)
        {
            var result = ApiClient.Post<string, List<string[]>>(PublicConst.ConfigrationApiUrl, "Udf/DeleteUdfButton", args,"");
            if (result.Success == false)
                throw new Exception(result.msg);

        }

        /// <summary>
        /// Posts a null body; the UdfButtonEditDTOEx type argument only fixes the generic
        /// signature. Returns the string-to-string dictionary, or null when the call fails.
        /// </summary>
        public Dictionary<string, string> GetUdfResource()
        {
            var result = ApiClient.Post<Dictionary<string, string>, UdfButtonEditDTOEx>(PublicConst.ConfigrationApiUrl, "Udf/GetUdfResource", null,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }


        /// <summary>
        /// The single string argument is the whole request body. Returns one template, or null on
        /// failure.
        /// </summary>
        public QtGridUdfSearchTemplate GetQueryTemplate(string args)
        {
            var result = ApiClient.Post<QtGridUdfSearchTemplate, string>(PublicConst.ConfigrationApiUrl, "Udf/GetQueryTemplate", args,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }


        /// <summary>
        /// Same route style as GetQueryTemplate, but the payload is an array of templates. Null
        /// means failure, not "no templates".
        /// </summary>
        public QtGridUdfSearchTemplate[] GetQueryTemplates(string args)
        {
            var result = ApiClient.Post<QtGridUdfSearchTemplate[], string>(PublicConst.ConfigrationApiUrl, "Udf/GetQueryTemplates", args,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }


        /// <summary>
        /// Sends the full template object. Throws System.Exception with msg when Success is false.
        /// </summary>
        public void SaveQueryTemplate(QtGridUdfSearchTemplate args)
        {
            var result = ApiClient.Post<string, QtGridUdfSearchTemplate>(PublicConst.ConfigrationApiUrl, "Udf/SaveQueryTemplate", args,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// The string body is sent as-is to the remove route; failure throws System.Exception with
        /// msg.
        /// </summary>
        public void RemoveQueryTemplate(string args)
        {
            var result = ApiClient.Post<string, string>(PublicConst.ConfigrationApiUrl, "Udf/RemoveQueryTemplate", args,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Returns the warning items as an array, or null when Success is false.
        /// </summary>
        public WarningItemEditDTO[] GetWarningItems(string args)
        {
            var result = ApiClient.Post<WarningItemEditDTO[], string>(PublicConst.ConfigrationApiUrl, "Udf/GetWarningItems", args,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Posts the full array in one request; any failure throws System.Exception with msg.
        /// </summary>
        public void SaveWarningItems(WarningItemEditDTO[] args)
        {

            var result = ApiClient.Post<string, WarningItemEditDTO[]>(PublicConst.ConfigrationApiUrl, "Udf/SaveWarningItems", args,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Paged resource search: on success PageInfo takes the server's page and the rows are
        /// returned; on failure it returns null.
        /// </summary>
        public List<UdfResourceQueryDTO> SearchUdfResourceForQuery(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<UdfResourceQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "Udf/SearchUdfResourceForQuery", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        #region Udf RecordSet

        /// <summary>
        /// Paged search of UDF records, following the same PageInfo write-back and null-on-failure
        /// rule as the other paged searches.
        /// </summary>
        public List<UdfRecordQueryDTO> SearchUdfRecord(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<UdfRecordQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "Udf/SearchUdfRecord", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Saves a record using its query DTO type as the body. Throws System.Exception with msg on
        /// failure.
        /// </summary>
        public void SaveUdfRecord(UdfRecordQueryDTO args)
        {

            var result = ApiClient.Post<string, UdfRecordQueryDTO>(PublicConst.ConfigrationApiUrl, "Udf/SaveUdfRecord", args,"");

            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Uses the ref lists both as input and output. Both are sent in one UdfDisplayForEditEx,
        /// and on success both are replaced by the server's versions before the record-set lines
        /// are returned. On failure neither ref is reassigned and the result is null, so callers
        /// keep their original lists.
        /// </summary>
        public List<UdfRecordSetLine> QueryUdfConfig(ref List<UdfDisplayForEdit> listForEdit, ref List<UdfButton> listButton)
        {
            UdfDisplayForEditEx tEx = new UdfDisplayForEditEx();
            tEx.UdfDisplayForEditList = listForEdit;
            tEx.ListButton = listButton;
            var result = ApiClient.Post<UdfDisplayForEditEx, UdfDisplayForEditEx>(PublicConst.ConfigrationApiUrl, "Udf/QueryUdfConfig", tEx,"");
            if (result.Success)
            {
                // Both refs are reassigned to the server's objects, not merged, so the caller's
                // references then point at the returned lists.
                listForEdit = result.v.UdfDisplayForEditList;
                listButton = result.v.ListButton;
                return result.v.UdfRecordSetLineList;
            }
            return null;
        }

        /// <summary>
        /// Posts the page-size setting object. Throws System.Exception with msg on failure.
        /// </summary>
        public void SaveUdfPageSize(udfpagesize args)
        {
            var result = ApiClient.Post<string, udfpagesize>(PublicConst.ConfigrationApiUrl, "Udf/SaveUdfPageSize", args,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        #endregion

        #region 编辑界面权限
        /// <summary>
        /// Posts a null string body and returns the role-based edit-display list, or null on
        /// failure.
        /// </summary>
        public List<UdfDisplayForEditRoleQueryDTO> QueryUdfDisplayForEditRole()
        {
            var result = ApiClient.Post<List<UdfDisplayForEditRoleQueryDTO>, string>(PublicConst.ConfigrationApiUrl, "Udf/QueryUdfDisplayForEditRole", null,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        #endregion



        #region 模板可用列个性化配置表


        #region 用户角色品牌仓库可用列 for query

        /// <summary>
        /// Copies the four arguments into UdfDisplayForQueryEx, including the integer useType, and
        /// posts them as one body. The reply is an unpaged list; failure gives null rather than an
        /// exception.
        /// </summary>
        public List<UdfDisplayForQuery> GetPersonUdfQueryTemplateData(string modelTypeName, string guid, int useType, string queryDtoType)
        {

            UdfDisplayForQueryEx infoEx = new UdfDisplayForQueryEx();
            infoEx.modelTypeName = modelTypeName;
            infoEx.guid = guid;
            infoEx.useType = useType;
            infoEx.queryDtoType = queryDtoType;

            var result = ApiClient.Post<List<UdfDisplayForQuery>, UdfDisplayForQueryEx>(PublicConst.ConfigrationApiUrl, "Udf/GetPersonUdfQueryTemplateData", infoEx,"");

            if (result.Success)
            {
                return result.v;
            }
            return null;

        }
        #endregion





        #endregion

        #endregion

        #region 基础信息

        /// <summary>
        /// Paged transport-mode search; on success PageInfo is replaced and ListValue returned, and
        /// on failure it returns null.
        /// </summary>
        public List<TransportModeQueryDTO> GetQueryTransportModeModeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<TransportModeQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryTransportModeModeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;

        }


        /// <summary>
        /// Wraps the owner DTO and the SaveAction in the shared BaseInfoApiQueryDTO, which also
        /// serves the vendor, customer and service-provider saves. Only the owner field and Action
        /// are set here. Throws System.Exception with msg on failure.
        /// </summary>
        public void SaveOwner(OwnerEditDTO ownerDTO, SaveAction action)
        {
            var info = new BaseInfoApiQueryDTO();
            info.OwnerDTO = ownerDTO;
            info.Action = action;
            var result = ApiClient.Post<string, BaseInfoApiQueryDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/SaveOwner", info,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Same envelope as SaveOwner, but fills VendorDTO. The server reads whichever DTO field
        /// the route expects.
        /// </summary>
        public void SaveVendor(VendorEditDTO vendorDTO, SaveAction action)
        {
            var info = new BaseInfoApiQueryDTO();
            info.VendorDTO = vendorDTO;
            info.Action = action;
            var result = ApiClient.Post<string, BaseInfoApiQueryDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/SaveVendor", info,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Reuses BaseInfoApiQueryDTO as a query envelope and sets only ttid and tableName. Returns
        /// the detail list, or null when Success is false.
        /// </summary>
        public List<WhFieldSettingDetailEditDTO> GetWhFieldSettingDetail(string ttid, string tableName)
        {
            var info = new BaseInfoApiQueryDTO();
            info.ttid = ttid;
            info.tableName = tableName;
            var result = ApiClient.Post<List<WhFieldSettingDetailEditDTO>, BaseInfoApiQueryDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetWhFieldSettingDetail", info,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Sends defaultParameter and version in the shared envelope and returns the string
        /// payload. Null means the call failed.
        /// </summary>
        public string GetAddress(string defaultParameter, string version)
        {
            var info = new BaseInfoApiQueryDTO();
            info.defaultParameter = defaultParameter;
            info.version = version;
            var result = ApiClient.Post<string, BaseInfoApiQueryDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetAddress", info,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        /// <summary>
        /// Returns the payload as an untyped object, so callers must cast or inspect it. The planno
        /// string is the whole body. Failure yields null.
        /// </summary>
        public object GetTruckMst(string planno)
        {
            var result = ApiClient.Post<object, string>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetTruckMst", planno,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        /// <summary>
        /// Same untyped-object pattern as GetTruckMst, on the container route.
        /// </summary>
        public object GetContainerMst(string planno)
        {
            var result = ApiClient.Post<object, string>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetContainerMst", planno,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Posts an empty string body, since the route needs no input. Returns the FtpInfo payload
        /// or null on failure.
        /// </summary>
        public FtpInfo GetFtpInfo()
        {
            var result = ApiClient.Post<FtpInfo, string>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetFtpInfo", "","");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Paged location search; it shares its route with SearchLocation below, which differs only
        /// in taking the parameters without ref.
        /// </summary>
        public List<LocationQueryDTO> GetQueryLocationModeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<LocationQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryLocationModeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Paged customer search; on success PageInfo is overwritten and rows are returned, and on
        /// failure it returns null.
        /// </summary>
        public List<CustomerQueryDTO> GetQueryCustomerModeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<CustomerQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryCustomerModeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Paged vendor search following the same write-back rule.
        /// </summary>
        public List<VendorQueryDTO> GetQueryVendorModeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<VendorQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryVendorModeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Returns CustomerQueryDTO rows like GetQueryCustomerModeList, but calls the separate Bu
        /// route.
        /// </summary>
        public List<CustomerQueryDTO> GetQueryCustomerBuModeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<CustomerQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryCustomerBuModeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Paged item search; on failure it returns null without touching PageInfo.
        /// </summary>
        public List<ItemQueryDTO> GetQueryItemModeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<ItemQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryItemModeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Paged search of package details, sharing the PackageDetailQueryDTO type with
        /// GetPackageDetails, which is unpaged.
        /// </summary>
        public List<PackageDetailQueryDTO> GetQueryPackageDetailConvertModeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<PackageDetailQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryPackageDetailConvertModeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Paged service-provider search with the usual PageInfo update.
        /// </summary>
        public List<ServiceProviderQueryDTO> GetQueryServiceProviderModeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<ServiceProviderQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryServiceProviderModeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Paged zone search; on failure it returns null.
        /// </summary>
        public List<ZoneQueryDTO> GetQueryZoneModeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<ZoneQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryZoneModeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }
                           
        /// <summary>
        /// Paged private sys-code search. SearchPrivateSysCodeDatas and GetQueryPrilaLixCodeList
        /// return the same DTO type from different routes.
        /// </summary>
        public List<PrivateSysCodeQueryDTO> GetQueryPrivateSysCodeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<PrivateSysCodeQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryPrivateSysCodeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Paged public sys-code search with the same write-back and null-on-failure rule.
        /// </summary>
        public List<PublicSysCodeQueryDTO> GetQueryPublicSysCodeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<PublicSysCodeQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryPublicSysCodeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }


        /// <summary>
        /// Paged owner search. GetQueryOwnerModeListNoCache uses a separate route and returns no
        /// page info.
        /// </summary>
        public List<OwnerQueryDTO> GetQueryOwnerModeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<OwnerQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryOwnerModeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// The GID string is the whole body. Returns the edit DTO, or null on failure.
        /// </summary>
        public TransportModeEditDTO GetTransportModeEditDTO(string transportModeGID)
        {
            var result = ApiClient.Post<TransportModeEditDTO, string>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetTransportModeEditDTO", transportModeGID,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Unlike the other saves, this one lets the caller supply the token that is passed as
        /// ApiClient.Post's fourth argument. It defaults to an empty string when omitted. Throws
        /// System.Exception with msg on failure.
        /// </summary>
        public void SaveCustomer(CustomerEditDTO customerDTO, SaveAction action, string token = "" )
        {
            var info = new BaseInfoApiQueryDTO();
            info.CustomerDTO = customerDTO;
            info.Action = action;
            var result = ApiClient.Post<string, BaseInfoApiQueryDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/SaveCustomer", info, token);
            if (result.Success == false)
                throw new Exception(result.msg);
        }
        /// <summary>
        /// Identical to SaveCustomer except for the SaveCustomerNew route, so both share the
        /// envelope and error handling.
        /// </summary>
        public void SaveCustomerNew(CustomerEditDTO customerDTO, SaveAction action, string token = "")
        {
            var info = new BaseInfoApiQueryDTO();
            info.CustomerDTO = customerDTO;
            info.Action = action;
            var result = ApiClient.Post<string, BaseInfoApiQueryDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/SaveCustomerNew", info, token);
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Looks up lot attribute codes by one code id and returns them as a list. Null signals
        /// failure.
        /// </summary>
        public List<LotAttributeCodeEditDTO> GetLotAttrCodesByLot(string codeID)
        {
            var result = ApiClient.Post<List<LotAttributeCodeEditDTO>, string>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetLotAttrCodesByLot", codeID,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Takes the parameters without ref, yet still writes PageInfo onto the object it was
        /// given. On failure it returns null.
        /// </summary>
        public List<AttachmentQueryDTO> GetQueryAttachmentList(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<AttachmentQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryAttachmentList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Non-ref paged item search; on success it sets PageInfo on the passed object and returns
        /// ListValue.
        /// </summary>
        public List<ItemAllQueryDTO> SearchItems(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<ItemAllQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/SearchItems", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }


        /// <summary>
        /// Unlike most searches here, failure throws BusinessException with the server's msg
        /// instead of returning null. Callers therefore never see null from a failed call.
        /// </summary>
        public List<ProductLineQueryDTO> SearchProductLine(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<ProductLineQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "ProductLine/Search", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            // Reached only when Success is false; the exception type separates this from the plain
            // System.Exception used by the save methods.
            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
        }

        /// <summary>
        /// Paged platform search; it returns null on failure.
        /// </summary>
        public List<PlatformQueryDTO> GetPlatformQueryList(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<PlatformQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetPlatformQueryList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Paged search returning TruckMstQueryDTO rows from the equipment route.
        /// </summary>
        public List<TruckMstQueryDTO> GetEquipmentListByPage(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<TruckMstQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetEquipmentListByPage", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }
        /// <summary>
        /// Paged container search with the usual PageInfo update.
        /// </summary>
        public List<ContainerMstQueryDTO> GetContainerMstListByPage(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<ContainerMstQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetContainerMstListByPage", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }
        /// <summary>
        /// Paged driver search; on failure it returns null without an exception.
        /// </summary>
        public List<DriverMstQueryDTO> GetDriverMstListByPage(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<DriverMstQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetDriverMstListByPage", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }
        /// <summary>
        /// Fetches one attachment by its guid string; null means failure.
        /// </summary>
        public AttachmentQueryDTO GetAttachmentQueryDtoByPk(string guid)
        {
            var result = ApiClient.Post<AttachmentQueryDTO, string>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetAttachmentQueryDtoByPk", guid,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }


        /// <summary>
        /// Sends only the guid. Throws System.Exception with msg when the delete fails.
        /// </summary>
        public void DeleteAttachmentByPk(string guid)
        {
            var result = ApiClient.Post<string, string>(PublicConst.ConfigrationApiUrl, "BaseInfo/DeleteAttachmentByPk", guid,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Saves a single attachment through BaseInfo, unlike SaveAttachmentSet, which uses the
        /// Attachment route. Throws on failure.
        /// </summary>
        public void SaveAttachment(AttachmentEditDTO attachmentEditDto)
        {
            var result = ApiClient.Post<string, AttachmentEditDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/SaveAttachment", attachmentEditDto,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Paged commentary search; on success PageInfo is replaced and on failure it returns null.
        /// </summary>
        public List<CommentaryQueryDTO> GetQueryCommentaryList(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<CommentaryQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryCommentaryList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Gets the lines for one commentary guid as a plain list, or null on failure.
        /// </summary>
        public List<CommentaryLineEditDTO> GetQueryCommentaryLineList(string comGuid)
        {
            var result = ApiClient.Post<List<CommentaryLineEditDTO>, string>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryCommentaryLineList", comGuid,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }


        /// <summary>
        /// Posts the whole commentary list in one request; failure throws System.Exception with
        /// msg.
        /// </summary>
        public void SaveCommentaryList(List<CommentaryEditDTO> commentaryDtos)
        {
            var result = ApiClient.Post<string, List<CommentaryEditDTO>>(PublicConst.ConfigrationApiUrl, "BaseInfo/SaveCommentaryList", commentaryDtos,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Saves one commentary. Throws on failure.
        /// </summary>
        public void SaveCommentary(CommentaryEditDTO commentaryEditDto)
        {
            var result = ApiClient.Post<string, CommentaryEditDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/SaveCommentary", commentaryEditDto,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Saves one commentary line. Throws on failure.
        /// </summary>
        public void SaveCommentaryLine(CommentaryLineEditDTO commentaryLineEditDto)
        {
            var result = ApiClient.Post<string, CommentaryLineEditDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/SaveCommentaryLine", commentaryLineEditDto,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Uses the shared BaseInfoApiQueryDTO envelope with ServiceProviderDTO and Action set.
        /// Throws System.Exception with msg on failure.
        /// </summary>
        public void SaveServiceProvider(ServiceProviderEditDTO serviceProviderDTO, SaveAction action)
        {
            var info = new BaseInfoApiQueryDTO();
            info.ServiceProviderDTO = serviceProviderDTO;
            info.Action = action;
            var result = ApiClient.Post<string, BaseInfoApiQueryDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/SaveServiceProvider", info,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        #region WarningMessage

        /// <summary>
        /// Paged attachment search on a route separate from GetQueryAttachmentList; it updates
        /// PageInfo on success and returns null on failure.
        /// </summary>
        public List<AttachmentQueryDTO> GetAttatchmentByQuery(SearchParameters seachParameters)
        {
            var result = ApiClient.Post<PageResult<AttachmentQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetAttatchmentByQuery", seachParameters,"");
            if (result.Success)
            {
                seachParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }
        #endregion


        #region Holiday

        /// <summary>
        /// The holidays argument is one string sent as the whole body. Returns the matching list or
        /// null.
        /// </summary>
        public List<HolidayQueryDTO> GetHolidayQuerydtoList(string holidays)
        {
            var result = ApiClient.Post<List<HolidayQueryDTO>, string>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetHolidayQuerydtoList", holidays,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Sends the list of year strings in one request, for example two years at once. Returns
        /// one combined list, or null on failure.
        /// </summary>
        public List<HolidayQueryDTO> GetHolidayByYears(List<string> years)
        {
            var result = ApiClient.Post<List<HolidayQueryDTO>, List<string>>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetHolidayByYears", years,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// The route name, GetQueryDepartmentQueryDTOList, differs from the method name. The reply
        /// is a plain list, so no page info is written back despite taking SearchParameters.
        /// </summary>
        public List<SCM.Configration.DTO.Query.DepartmentQueryDTO> GetDepartmentByQuery(SearchParameters seachParameters)
        {
            var result = ApiClient.Post<List<SCM.Configration.DTO.Query.DepartmentQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryDepartmentQueryDTOList", seachParameters,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Paged country search; on failure it returns null.
        /// </summary>
        public List<CountryInfoQueryDTO> GetCountryInfoList(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<CountryInfoQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetCountryInfoList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// 查询重车历史数据
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<CarInfoQueryDTO> GetCarInfoQueryDTOList(SearchParameters searchParameters)
        {
            // Sets PageInfo from the server's page before returning the rows; on failure it
            // returns null.
            var result = ApiClient.Post<PageResult<CarInfoQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetCarInfoQueryDTOList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }
        /// <summary>
        /// 查询空车历史数据
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<CarAttachmentQueryDTO> GetCarAttachmentQueryDTOList(SearchParameters searchParameters)
        {
            // Same paged flow as GetCarInfoQueryDTOList, on the attachment route.
            var result = ApiClient.Post<PageResult<CarAttachmentQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetCarAttachmentQueryDTOList", searchParameters, "");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }


        /// <summary>
        /// Wraps the single id in a one-element list and delegates, so an id "A" is posted as
        /// ["A"]. It inherits the throwing behaviour of the list overload.
        /// </summary>
        public List<TimeFrameDetailQueryDTO> GetTimeFrameDetails(string timeFrameId)
        {
            return GetTimeFrameDetails(new List<string>{ timeFrameId });
        }


        /// <summary>
        /// Posts all ids in one request. On failure it throws BusinessException instead of
        /// returning null, so a returned list always comes from a successful call.
        /// </summary>
        public List<TimeFrameDetailQueryDTO> GetTimeFrameDetails(List<string> timeFrameIds)
        {
            var result = ApiClient.Post<List<TimeFrameDetailQueryDTO>, List<string>>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetTimeFrameDetails", timeFrameIds,"");

            if (result.Success)
            {
                return result.v;
            }
            // Raised only when Success is false; the msg text reaches the caller unchanged.
            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
        }


        /// <summary>
        /// Paged search that throws BusinessException on failure, unlike most paged searches here,
        /// which return null.
        /// </summary>
        public List<TimeFrameQueryDTO> SearchTimeFrame(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<TimeFrameQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/SearchTimeFrame", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
        }

        /// <summary>
        /// Posts the package gids to the GetPackageDetailList route and returns an unpaged list, or
        /// null on failure.
        /// </summary>
        public List<PackageDetailQueryDTO> GetPackageDetails(List<string> packGids)
        {
            var result = ApiClient.Post<List<PackageDetailQueryDTO>, List<string>>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetPackageDetailList", packGids,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Sends pairs of string values as ComboxClass entries and gets back a list of strings.
        /// Returns null when Success is false.
        /// </summary>
        public List<string> CreateItemMeasure(List<ComboxClass<string, string>> ownerItems)
        {
            var result = ApiClient.Post<List<string>, List<ComboxClass<string, string>>>(PublicConst.ConfigrationApiUrl, "BaseInfo/CreateItemMeasure", ownerItems,"");

            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Although it takes SearchParameters, the reply is a plain list, so no PageInfo is set.
        /// Failure yields null.
        /// </summary>
        public List<VasClassQueryDTO> GetVasClassList(SearchParameters searchParameter)
        {
            var result = ApiClient.Post<List<VasClassQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetVasClassList", searchParameter,"");

            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// The generic body type is SCM.Configration.DTO.Other.SkuGroupDTO, while the parameter is
        /// declared as WMS7.DTO.Api.SkuGroupDTO. Failure throws BusinessException with msg.
        /// </summary>
        public void UpdateSkuGroup(WMS7.DTO.Api.SkuGroupDTO request)
        {
            var result = ApiClient.Post<string, SCM.Configration.DTO.Other.SkuGroupDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/UpdateSkuGroup", request, "");

            if (result.Success == false)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
        }


        #region BillingData

        /// <summary>
        /// Passes a fifth argument, false, to ApiClient.Post, as the other billing searches also
        /// do. On success PageInfo is replaced; on failure it returns null.
        /// </summary>
        public List<BillingDataEditDTO> SearchBillingDataByPage(SearchParameters searchParameter)
        {
            var result = ApiClient.Post<PageResult<BillingDataEditDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BillingData/SearchBillingDataByPage", searchParameter,"", false);
            if (result.Success)
            {
                searchParameter.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Same call shape as SearchBillingDataByPage, including the false flag, on the
        /// current-user route.
        /// </summary>
        public List<BillingDataEditDTO> SearchCurrentUserAuthedBillingData(SearchParameters searchParameter)
        {
            var result = ApiClient.Post<PageResult<BillingDataEditDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BillingData/SearchCurrentUserAuthedBillingData", searchParameter,"", false);
            if (result.Success)
            {
                searchParameter.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Paged print-site search that also passes false to ApiClient.Post; on failure it returns
        /// null.
        /// </summary>
        public List<BillingDataPrintSiteQueryDTO> SearchBillingDataPrintSite(SearchParameters searchParameter)
        {
            var result = ApiClient.Post<PageResult<BillingDataPrintSiteQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BillingData/SearchBillingDataPrintSite", searchParameter,"", false);
            if (result.Success)
            {
                searchParameter.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }
        #endregion

        #region           BillingInfo
        /// <summary>
        /// Paged billing-info search with the extra false argument and null on failure.
        /// </summary>
        public List<BillingInfoQueryDTO> SearchBillingInfoByPage(SearchParameters searchParameter)
        {
            var result = ApiClient.Post<PageResult<BillingInfoQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BillingInfo/SearchBillingInfoByPage", searchParameter,"", false);
            if (result.Success)
            {
                searchParameter.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Returns the server's boolean only on success and false otherwise. A false result can
        /// mean either failure or the server replying false, and callers cannot tell which.
        /// </summary>
        public bool SaveBillingInfo(BillingInfoEditDTO dataDto)
        {
            var result = ApiClient.Post<bool, BillingInfoEditDTO>(PublicConst.ConfigrationApiUrl, "BillingInfo/Save", dataDto,"");
            if (result.Success)
                return result.v;
            return false;
        }
        #endregion
        /// <summary>
        /// Paged warehouse search, also passing false as the fifth argument; on failure it returns
        /// null.
        /// </summary>
        public List<WareHouseQueryDTO> SearchWareHouseByPage(SearchParameters searchParameter)
        {
            var result = ApiClient.Post<PageResult<WareHouseQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/SearchWareHouseByPage", searchParameter,"", false);
            if (result.Success)
            {
                searchParameter.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Posts to the same route as GetQueryLocationModeList, but takes the parameters by value.
        /// It still writes PageInfo onto the passed object.
        /// </summary>
        public List<LocationQueryDTO> SearchLocation(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<LocationQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryLocationModeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Paged private sys-code search on its own route; on failure it returns null.
        /// </summary>
        public List<PrivateSysCodeQueryDTO> SearchPrivateSysCodeDatas(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<PrivateSysCodeQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/SearchPrivateSysCodeDatas", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Takes ref, but the reply is a plain list, so searchParameters is never changed here.
        /// Failure yields null.
        /// </summary>
        public List<OwnerQueryDTO> GetQueryOwnerModeListNoCache(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<List<OwnerQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryOwnerModeListNoCache", searchParameters,"");
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// Paged serial search with the usual PageInfo update and null on failure.
        /// </summary>
        public List<TtLfInvSerialQueryDTO> GetQueryTtLfInvSerial(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<TtLfInvSerialQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetQueryTtLfInvSerial", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;

                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Builds an anonymous body with the sku and lotLudf2 property names. Success is never
        /// checked, so the caller gets result.v as-is and must read the inner ApiResult's own
        /// status.
        /// </summary>
        public ApiResult<int> DeleteSkuLlot(string sku, string lotLudf2)
        {
            var param = new
            {
                sku, lotLudf2
            };
            // The payload type is itself ApiResult<int>, so the result is nested and only the
            // inner one is returned.
            var result = ApiClient.Post<ApiResult<int>, object>(PublicConst.ConfigrationApiUrl, "BiDe/DeleteSkuLlot", param,"", false);
            return result.v;
        }

        /// <summary>
        /// Paged tax-rate search; on failure it returns null.
        /// </summary>
        public List<TaxRateQueryDTO> GetTaxRates(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<TaxRateQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "BaseInfo/GetTaxRates", searchParameters, "");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Posts both lists inside one anonymous object with sku and ownerId properties. Throws
        /// BusinessException with msg on failure.
        /// </summary>
        public void UpdateItemFactoryId(List<string> sku, List<string> ownerId)
        {
            // A const local holds the route, since it is used only in this call.
            const string apiPath = "BaseInfo/UpdateItemFactoryId";

            var result = ApiClient.Post<string, object>(PublicConst.ConfigrationApiUrl, apiPath, new { sku, ownerId }, "");
            if (result.Success == false)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
        }

        #region 一件代发
        /// <summary>
        /// Sends lpnId and the optional caseId in an anonymous body; caseId is null when omitted.
        /// </summary>
        public void ValidateReturnReceipt(string lpnId, string caseId = null)
        {
            var param = new { lpnId, caseId };
            var result = ApiClient.Post<string, object>(PublicConst.ConfigrationApiUrl, "TBrarito/ValidateReturnReceipt", param,"");
            // Decides on msg rather than Success. Any non-blank message throws BusinessException,
            // even when Success is true, and a failure with a blank message returns normally.
            if (string.IsNullOrWhiteSpace(result.msg) == false)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
        }
        /// <summary>
        /// 代发
        /// </summary>
        public List<SCM.WMS7.Proxy.ApiDataDTO.ReturnReceiptQueryDTO> GetReturnReceiptByMixBoxId(List<string> mixBoxIds)
        {
            // Returns the list on success; otherwise throws BusinessException with msg, so this
            // method never returns null on failure.
            var result = ApiClient.Post<List<SCM.WMS7.Proxy.ApiDataDTO.ReturnReceiptQueryDTO>, List<string>>(PublicConst.ConfigrationApiUrl, "TBrarito/GetReturnReceiptByMixBoxId", mixBoxIds,"");
            if (result.Success)
                return result.v;
            else
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
        }

        #endregion

        #region 拷贝附件
        /// <summary>
        /// Sends one attachment DTO to the copy route. Throws System.Exception with msg on failure.
        /// </summary>
        public void CopyAttachment(AttachmentEditDTO attachmentEditDto)
        {
            var result = ApiClient.Post<string, AttachmentEditDTO>(PublicConst.ConfigrationApiUrl, "BaseInfo/CopyAttachment", attachmentEditDto,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }
        #endregion

        #endregion

        #region wm_jalvavia_platform 平台级别客户-relogin for jalvavia

        /// <summary>
        /// On failure it returns false, and on success it returns the server's boolean. A false
        /// result therefore covers both outcomes.
        /// </summary>
        public bool ToUseManyPlatforms(List<string> platformGuids)
        {
            var result = ApiClient.Post<bool, List<string>>(PublicConst.ConfigrationApiUrl, "Jalvavia/ToUseManyPlatforms", platformGuids,"");
            if (result.Success == false)
                return false;
            return result.v;
        }



        /// <summary>
        /// Mirrors ToUseManyPlatforms on the release route, with the same false-on-failure rule.
        /// </summary>
        public bool ToReleaseManyPlatforms(List<string> platformGuids)
        {
            var result = ApiClient.Post<bool, List<string>>(PublicConst.ConfigrationApiUrl, "Jalvavia/ToReleaseManyPlatforms", platformGuids,"");
            if (result.Success == false)
                return false;
            return result.v;
        }
        #endregion

        #region 供应链客户

        #region 质检敏感系数增加类别设置
        /// <summary>
        /// This group of brinezo and attachment searches returns plain lists with no paging, and
        /// null on failure.
        /// </summary>
        public List<SkuQcSettingQueryDTO> SearchSkuQCSetting(SearchParameters search)
        {
            var result = ApiClient.Post<List<SkuQcSettingQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "brinezo/SearchSkuQCSetting", search,"");
            if (result.Success)
                return result.v;
            return null;
        }
        /// <summary>
        /// Detail search in the same unpaged, null-on-failure group.
        /// </summary>
        public List<SkuQcSettingDetailQueryDTO> SearchSkuQCSettingDetail(SearchParameters search)
        {
            var result = ApiClient.Post<List<SkuQcSettingDetailQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "brinezo/SearchSkuQCSettingDetail", search,"");
            if (result.Success)
                return result.v;
            return null;
        }
        #endregion

        #region 质检敏感系数类别设置
        /// <summary>
        /// Unpaged category search; it returns null when Success is false.
        /// </summary>
        public List<SkuQcCategoryQueryDTO> SearchSkuQcCategory(SearchParameters search)
        {
            var result = ApiClient.Post<List<SkuQcCategoryQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "brinezo/SearchSkuQcCategory", search,"");
            if (result.Success)
                return result.v;
            return null;
        }
        /// <summary>
        /// Unpaged category-detail search with null on failure.
        /// </summary>
        public List<SkuQcCategoryDetailQueryDTO> SearchSkuQcCategoryDetail(SearchParameters search)
        {
            var result = ApiClient.Post<List<SkuQcCategoryDetailQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "brinezo/SearchSkuQcCategoryDetail", search,"");
            if (result.Success)
                return result.v;
            return null;
        }
        #endregion

        #region 质检敏感系数列表
        /// <summary>
        /// Returns SkuQcSettingDetailQueryDTO rows like SearchSkuQCSettingDetail, but from the
        /// QuerySkuQcDetailList route.
        /// </summary>
        public List<SkuQcSettingDetailQueryDTO> QuerySkuQcDetailList(SearchParameters search)
        {
            var result = ApiClient.Post<List<SkuQcSettingDetailQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "brinezo/QuerySkuQcDetailList", search,"");
            if (result.Success)
                return result.v;
            return null;
        }
        #endregion

        #endregion

        #region 附件服务接口
        /// <summary>
        /// Unpaged settings lookup on the Attachment route; it returns null on failure.
        /// </summary>
        public List<AttachmentSettingEditDTO> GetAttachmentSettings(SearchParameters search)
        {
            var result = ApiClient.Post<List<AttachmentSettingEditDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "Attachment/GetAttachmentSettings", search,"");
            if (result.Success)
                return result.v;
            return null;
        }

        /// <summary>
        /// Unpaged lookup of default settings; it returns null on failure.
        /// </summary>
        public List<AttachmentSettingDefaultQueryDTO> GetAttachmentSettingDefaults(SearchParameters search)
        {
            var result = ApiClient.Post<List<AttachmentSettingDefaultQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "Attachment/GetAttachmentSettingDefaults", search,"");
            if (result.Success)
                return result.v;
            return null;
        }

        /// <summary>
        /// Creates all entries in one request. The string payload is ignored, and failure throws
        /// System.Exception with msg.
        /// </summary>
        public void CreateAttachmentInfos(List<AttachmentInfoEditDTO> data)
        {
            var result = ApiClient.Post<string, List<AttachmentInfoEditDTO>>(PublicConst.ConfigrationApiUrl, "Attachment/CreateAttachmentInfos", data,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Unlike the list variant, this returns the server's string payload on success. It throws
        /// System.Exception with msg instead of returning null.
        /// </summary>
        public string CreateAttachmentInfo(AttachmentInfoEditDTO data)
        {
            var result = ApiClient.Post<string, AttachmentInfoEditDTO>(PublicConst.ConfigrationApiUrl, "Attachment/CreateAttachmentInfo", data, "");
            if (result.Success)
                return result.v;
            throw new Exception(result.msg);
        }

        /// <summary>
        /// Sends the operation name and the attachment DTO together in an anonymous body. The
        /// method returns nothing, so a normal return is how the caller learns the check raised no
        /// message.
        /// </summary>
        public void CheckAuthorized(string operation, AttachmentInfoEditDTO attachmentInfo)
        {
            var param = new
            {
                operation,
                attachmentInfo
            };
            var result = ApiClient.Post<string, object>(PublicConst.ConfigrationApiUrl, "Attachment/CheckAuthorized", param,"");
            // As with ValidateReturnReceipt, only msg decides: any non-empty text throws
            // BusinessException whatever Success is, and an empty msg passes.
            if (string.IsNullOrEmpty(result.msg) == false)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
        }

        /// <summary>
        /// Returns the filtered attachment list, or null when Success is false.
        /// </summary>
        public List<AttachmentInfoQueryDTO> GetAttachmentWithAuthFilter(AttachmentInfoEditDTO search)
        {
            var result = ApiClient.Post<List<AttachmentInfoQueryDTO>, AttachmentInfoEditDTO>(PublicConst.ConfigrationApiUrl, "Attachment/GetAttachmentWithAuthFilter", search,"");
            if (result.Success == false)
                return null;
            return result.v;
        }
        #endregion

        #region Prilalix 编辑界面查询界面权限增加显示"MySp描述"

        /// <summary>
        /// Paged search returning PrivateSysCodeQueryDTO rows from the Prilalix route; it updates
        /// PageInfo on success and returns null on failure.
        /// </summary>
        public List<PrivateSysCodeQueryDTO> GetQueryPrilaLixCodeList(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<PrivateSysCodeQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "Prilalix/GetQueryPrilaLixCodeList", searchParameters,"");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }
        #endregion

        #region 价值高的连体序列号过账
        /// <summary>
        /// Paged serial-middle search; on success PageInfo is updated, and on failure it returns
        /// null.
        /// </summary>
        public List<TTCalvinixSerialMiddleQueryDTO> GetSerialMiddle(ref SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<TTCalvinixSerialMiddleQueryDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "Calvinix/GetSerialMiddle", searchParameters, "");
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// Posts all rows in one request to the update route. Throws System.Exception with msg on
        /// failure.
        /// </summary>
        public void UpdateSerialMiddle(List<TTCalvinixSerialMiddleQueryDTO> data)
        {

            var result = ApiClient.Post<string, List<TTCalvinixSerialMiddleQueryDTO>>(PublicConst.ConfigrationApiUrl, "Calvinix/UpdateSerialMiddle", data,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }

        /// <summary>
        /// Same body and error handling as UpdateSerialMiddle, on the insert route.
        /// </summary>
        public void InsertSerialMiddle(List<TTCalvinixSerialMiddleQueryDTO> data)
        {
            var result = ApiClient.Post<string, List<TTCalvinixSerialMiddleQueryDTO>>(PublicConst.ConfigrationApiUrl, "Calvinix/InsertSerialMiddle", data,"");
            if (result.Success == false)
                throw new Exception(result.msg);
        }
        #endregion

        #region 触发器管理

        /// <summary>
        /// Takes SearchParameters, but the reply is a plain list, so no page info is written back.
        /// Failure returns null.
        /// </summary>
        public List<WMS7.DTO.Api.TriggerSetting.TriggerSettingDTO> GetTriggerSettings(SearchParameters seachParameters)
        {
            var result = ApiClient.Post<List<WMS7.DTO.Api.TriggerSetting.TriggerSettingDTO>, SearchParameters>(PublicConst.ConfigrationApiUrl, "TriggerSetting/Search", seachParameters,"");

            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        #endregion
    }
}
