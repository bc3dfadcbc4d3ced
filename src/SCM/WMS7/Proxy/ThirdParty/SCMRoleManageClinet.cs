/*
 * Wraps the role-management web API behind one shared client. Each public method sends a single
 * ApiClient.Post to PublicConst.SCMRoleManageApiUrl with a fixed route under UserInfo/,
 * RfPageConfig/, PrintService/ or Domain/, and returns result.v when result.Success is true,
 * otherwise null. Calls that expect a PageResult also copy result.v.Page into the caller's
 * SearchParameters.PageInfo, so the argument object is changed in place. Methods such as
 * CheckUserRight, GetUserRoleInfo, GetAppMenuFunction and the Get...Right queries take a
 * DTO_LOGIN_USER_INFO, the type LoginUser and LoginTenant return, so a login result can be passed
 * straight into them.
 */
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.BaseInfo.DTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.Proxy.ApiClientEx;
using SCM.WMS7.Proxy.RFModel;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// Only one instance exists. The constructor is private and the static readonly field is built
    /// during type initialization, so GetInstance hands out the same object every time. The class
    /// holds no mutable instance fields, so sharing that instance adds no state of its own.
    /// </summary>
    public class SCMRoleManageClinet
    {
        #region 单例
        /// <summary>
        /// 静态
        /// </summary>
        private static readonly SCMRoleManageClinet instance = new SCMRoleManageClinet();
        /// <summary>
        /// 构造函数
        /// </summary>
        private SCMRoleManageClinet() { }

        /// <summary>
        /// Returns the object created by the static initializer. There is no lazy creation or
        /// locking here, and repeated calls return reference-equal results.
        /// </summary>
        public static SCMRoleManageClinet GetInstance()
        {
            return instance;
        }
        #endregion

        #region 角色管理

        /// <summary>
        /// 获取用户角色信息
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<DTOQueryRoleInfo> GetQueryRoleModeList(SearchParameters searchParameters)
        {
            // The same SearchParameters object serves as the request body and, after a successful
            // call, carries the paging data back to the caller.
            var result = ApiClient.Post<PageResult<DTOQueryRoleInfo>, SearchParameters>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetQueryRoleModeList", searchParameters);
            if (result.Success)
            {
                // The caller's PageInfo is replaced only on success, so after a failed call it
                // still holds what the caller sent.
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            // Null means Success was false. The list is not replaced with an empty one, so callers
            // must check for null before iterating.
            return null;
        }

        /// <summary>
        /// SearchPageEntity
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<DTOQueryUserInfo> SeachPageEntity(SearchParameters searchParameters)
        {
            // Uses the same paged pattern as GetQueryRoleModeList. The route text is sent
            // verbatim, so renaming the method leaves the endpoint unchanged, while editing the
            // string changes which endpoint is called.
            var result = ApiClient.Post<PageResult<DTOQueryUserInfo>, SearchParameters>(PublicConst.SCMRoleManageApiUrl, "UserInfo/SeachPageEntity", searchParameters);
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }
        /// <summary>
        /// 用户登录
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="ttID"></param>
        /// <returns></returns>
        public DTO_LOGIN_USER_INFO LoginUser(string userID, string ttID)
        {
            // The request DTO carries only userID and ttId. Its other members stay at their
            // defaults.
            SCMRoleManageApiDTO dtoinput = new SCMRoleManageApiDTO()
            {
                userID = userID,
                ttId = ttID
            };
            // On success the returned record has the input type of CheckUserRight,
            // GetUserRoleInfo, GetAppMenuFunction and the Get...Right methods further down.
            var result = ApiClient.Post<DTO_LOGIN_USER_INFO, SCMRoleManageApiDTO>(PublicConst.SCMRoleManageApiUrl, "UserInfo/LoginUser", dtoinput);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        /// <summary>
        /// 获取用户产权
        /// </summary>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        public MakeLoginUserResult CheckUserRight(DTO_LOGIN_USER_INFO userInfo)
        {
            // Sends the full login record as the body rather than a user id. It returns a
            // MakeLoginUserResult, or null when Success is false.
            var result = ApiClient.Post<MakeLoginUserResult, DTO_LOGIN_USER_INFO>(PublicConst.SCMRoleManageApiUrl, "UserInfo/CheckUserRight", userInfo);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 获取用户列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<DTOQueryUserInfo> GetUsers(SearchParameters searchParameters)
        {
            // Uses the paged pattern against UserInfo/GetUsers. PageInfo on the argument is
            // updated only when the call succeeds.
            var result = ApiClient.Post<PageResult<DTOQueryUserInfo>, SearchParameters>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUsers", searchParameters);
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// 根据用户获取该用户的角色信息
        /// </summary>
        /// <param name="dtoLoginUserInfo"></param>
        /// <returns></returns>
        public UserAllRoleInfo GetUserRoleInfo(DTO_LOGIN_USER_INFO dtoLoginUserInfo)
        {
            // Posts the whole login record and returns its role data as received, or null when
            // Success is false.
            var result = ApiClient.Post<UserAllRoleInfo, DTO_LOGIN_USER_INFO>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserRoleInfo", dtoLoginUserInfo);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 根据用户获取菜单信息
        /// </summary>
        /// <param name="loginUser"></param>
        /// <param name="sysid"></param>
        /// <returns></returns>
        public AppMenuFunction GetAppMenuFunction(DTO_LOGIN_USER_INFO loginUser, string sysid)
        {
            // The login record and the system id are wrapped in one SCMRoleManageApiDTO because
            // Post takes a single body object. userID and ttId are left unset here.
            SCMRoleManageApiDTO dtoinput = new SCMRoleManageApiDTO()
            {
                DTOLoginUserInfo = loginUser,
                SysId = sysid
            };
            var result = ApiClient.Post<AppMenuFunction, SCMRoleManageApiDTO>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetAppMenuFunction", dtoinput);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 获取用户配置
        /// </summary>
        /// <param name="ttId"></param>
        /// <returns></returns>
        public DTOUserSetting GetUserSetting(string ttId, bool isCommit)
        {
            // isCommit is passed through unchanged in the body. Nothing in this method acts on its
            // value.
            SCMRoleManageApiDTO dtoinput = new SCMRoleManageApiDTO()
            {
                ttId = ttId,
                isCommit=isCommit
            };
            var result = ApiClient.Post<DTOUserSetting, SCMRoleManageApiDTO>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserSetting", dtoinput);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        #endregion

        #region WH配置

        /// <summary>
        /// 获取wh列表
        /// </summary>
        /// <returns></returns>
        public List<WHConfigQueryDTO> GetWHConfigData(SearchParameters searchParameters, string token = "")

        {
            // Unlike the other paged calls, this one forwards a token argument. Callers that omit
            // it send an empty string, the same value GetUserRoleWhList passes explicitly.
            var result = ApiClient.Post<PageResult<WHConfigQueryDTO>, SearchParameters>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetWHConfigData", searchParameters, token);
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// 根据WH_GID获取EO打印机配置
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public WHConfigQueryDTO GetWHConfigByWHGID(string id)
        {
            // The bare id string is the request body, so no DTO is built. A null id is handed to
            // Post as it is.
            var result = ApiClient.Post<WHConfigQueryDTO, string>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetWHConfigByWHGID", id);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 根据WH_GID获取仓库集合
        /// </summary>
        /// <param name="whGids"></param>
        /// <returns></returns>
        public List<WHConfigQueryDTO> GetWHConfigsByWHGID(List<string> whGids)
        {
            // Sends the whole list of WH_GID values in one request and returns the list as
            // received. Nothing here deduplicates, sorts or checks for an empty input.
            var result = ApiClient.Post<List<WHConfigQueryDTO>, List<string>>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetWHConfigsByWHGID", whGids);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        #endregion
        /// <summary>
        /// 获取用户仓库权限
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<DTO_WMS_WAREHOUSE_INFO> GetWmsWareHouses(string id)
        {
            
            // Follows the single-string pattern of GetWHConfigByWHGID and returns a warehouse list
            // or null.
            var result = ApiClient.Post<List<DTO_WMS_WAREHOUSE_INFO>, string>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetWmsWareHouses", id);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        /// <summary>
        /// 租户登录
        /// </summary>
        /// <param name="ttid"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public DTO_LOGIN_USER_INFO LoginTenant(string ttid, string  userId)
        {
            // The signature takes (ttid, userId), the reverse of LoginUser's (userID, ttID), so
            // callers must pass the tenant id first.
            SCMRoleManageApiDTO dtoinput = new SCMRoleManageApiDTO()
            {
                ttId = ttid,
                userID = userId
            };
            // Posts to UserInfo/LoginTenant and returns the same record type as LoginUser, so
            // either result can feed the user-based queries.
            var result = ApiClient.Post<DTO_LOGIN_USER_INFO, SCMRoleManageApiDTO>(PublicConst.SCMRoleManageApiUrl, "UserInfo/LoginTenant", dtoinput);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        /// <summary>
        /// 根据UserInfoID获取货主权限集合
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<UserOwnerQueryDTO> GetUserOwnerByUserInfoID(string id)
        {
            // Each of the five ...ByUserInfoID methods posts the bare id to its own route and
            // returns a list or null. They differ only in route and element type.
            var result = ApiClient.Post<List<UserOwnerQueryDTO>, string>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserOwnerByUserInfoID", id);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 根据UserInfoID获取仓库权限集合
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<UserWarehouseQueryDTO> GetUserWHByUserInfoID(string id)
        {
            // Returns warehouse rights for the id, or null when Success is false.
            var result = ApiClient.Post<List<UserWarehouseQueryDTO>, string>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserWHByUserInfoID", id);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 根据UserInfoID获取客户权限集合
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<UserCustomerQueryDTO> GetUserCustomerByUserInfoID(string id)
        {
            // Returns customer rights for the id, or null when Success is false.
            var result = ApiClient.Post<List<UserCustomerQueryDTO>, string>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserCustomerByUserInfoID", id);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 根据UserInfoID获取供应商权限集合
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<UserVendorQueryDTO> GetUserVendorByUserInfoID(string id)
        {
            // Returns vendor rights for the id, or null when Success is false.
            var result = ApiClient.Post<List<UserVendorQueryDTO>, string>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserVendorByUserInfoID", id);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 根据UserInfoID获取承运商权限集合
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<UserServiceProviderQueryDTO> GetUserServiceproviderByUserInfoID(string id)
        {
            // The route keeps the lowercase "provider" of the method name and is sent verbatim.
            var result = ApiClient.Post<List<UserServiceProviderQueryDTO>, string>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserServiceproviderByUserInfoID", id);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 获取用户
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<DTO_WMS_WAREHOUSE_INFO> GetUsersByWareHouse(SearchParameters searchParameters)
        {
            // Elements are typed as DTO_WMS_WAREHOUSE_INFO, the same type GetWmsWareHouses
            // returns. PageInfo is updated only on success.
            var result = ApiClient.Post<PageResult<DTO_WMS_WAREHOUSE_INFO>, SearchParameters>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUsersByWareHouse", searchParameters);
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }
        /// <summary>
        /// 根据用户仓库获取用户信息
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<DTOUserWareHouse> GetUsersRoleByWareHouse(SearchParameters searchParameters)
        {
            // Uses the paged pattern with DTOUserWareHouse elements. On failure the argument's
            // PageInfo is left untouched.
            var result = ApiClient.Post<PageResult<DTOUserWareHouse>, SearchParameters>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUsersRoleByWareHouse", searchParameters);
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }
        #region 画面配置
        /// <summary>
        /// 画面配置列表
        /// </summary>
        public List<DTORfPageConfig> GetRfPageConfigList(SearchParameters searchParameters)
        {
            // Uses the paged pattern against the RfPageConfig controller instead of UserInfo, with
            // the same write-back of PageInfo on success.
            var result = ApiClient.Post<PageResult<DTORfPageConfig>, SearchParameters>(PublicConst.SCMRoleManageApiUrl, "RfPageConfig/GetRfPageConfigList", searchParameters);
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }
        /// <summary>
        /// 画面配置-删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public string DeleteRfPageConfig(List<int> ids)
        {
            // All ids go in one call. An empty or null list is still posted, because nothing here
            // checks it.
            var result = ApiClient.Post<string, List<int>>(PublicConst.SCMRoleManageApiUrl, "RfPageConfig/DeleteRfPageConfig", ids);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        /// <summary>
        /// 画面配置-修改
        /// </summary>
        /// <param name="dtoRfPageConfigList"></param>
        /// <returns></returns>
        public string UpdateRfPageConfig(List<DTORfPageConfig> dtoRfPageConfigList)
        {
            // Returns the string the server sends back on success. Because failure also yields
            // null, a caller cannot tell a null success value from a failed call.
            var result = ApiClient.Post<string, List<DTORfPageConfig>>(PublicConst.SCMRoleManageApiUrl, "RfPageConfig/UpdateRfPageConfig", dtoRfPageConfigList);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        /// <summary>
        /// 画面配置-插入
        /// </summary>
        /// <param name="dtoRfPageConfigList"></param>
        /// <returns></returns>
        public List<DTORfPageConfig> InsertRfPageConfig(List<DTORfPageConfig> dtoRfPageConfigList)
        {
            // Unlike update and delete, insert returns a list of DTORfPageConfig, so callers can
            // read back the records as the call returned them.
            var result = ApiClient.Post<List<DTORfPageConfig>, List<DTORfPageConfig>>(PublicConst.SCMRoleManageApiUrl, "RfPageConfig/InsertRfPageConfig", dtoRfPageConfigList);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        #endregion

        #region 打印队列服务

        /// <summary>
        /// 保存打印队列
        /// </summary>
        /// <param name="printqueuelsit"></param>
        /// <returns></returns>
        public string SavePrintQueue(List<DTOEditPrintQueue> printqueuelsit)
        {
            // The method name says SavePrintQueue but the route is
            // PrintService/SavePrintQueueByWareHouse. The route string, not the name, decides the
            // endpoint.
            var result = ApiClient.Post<string, List<DTOEditPrintQueue>>(PublicConst.SCMRoleManageApiUrl, "PrintService/SavePrintQueueByWareHouse", printqueuelsit);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
         
        /// <summary>
        /// 获取打印机
        /// </summary>
        /// <param name="queryPoint"></param>
        /// <returns></returns>
        public UserPrintPointEditDTO GetUserDefPrintPoint(QueryUserPrintPoint queryPoint)
        {
            // Posts the QueryUserPrintPoint as it is and returns one UserPrintPointEditDTO, or
            // null when Success is false.
            var result = ApiClient.Post<UserPrintPointEditDTO, QueryUserPrintPoint>(PublicConst.SCMRoleManageApiUrl, "PrintService/GetUserDefPrintPoint", queryPoint);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 查询打印机支持的类型
        /// </summary>
        /// <param name="ttid">租户ID</param>
        /// <param name="whgid">仓库ID</param>
        public List<DTOQueryPrintPoint> GetPrintPointDatas(string ttid, string whgid)
        {
            // Builds the QueryPrintPointApiDTO inline so callers can pass plain strings. For
            // example, ttid "T1" and whgid "W1" become TT_ID = "T1" and WH_GID = "W1" in the body.
            var result = ApiClient.Post<List<DTOQueryPrintPoint>, QueryPrintPointApiDTO>(PublicConst.SCMRoleManageApiUrl, "PrintService/GetPrintPoint", new QueryPrintPointApiDTO() { TT_ID = ttid, WH_GID = whgid });
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        /// <summary>
        /// 根据点选的仓库查询打印队列
        /// </summary>
        /// <returns></returns>
        public List<DTOQueryPrintQueue> SearchPrintQueueByWareHouse(SearchParameters parameters)
        {
            // Although it takes SearchParameters, this call expects a plain List rather than a
            // PageResult and never touches PageInfo. Paging state on the argument stays as the
            // caller set it.
            var result = ApiClient.Post<List<DTOQueryPrintQueue>, SearchParameters>(PublicConst.SCMRoleManageApiUrl, "PrintService/SearchPrintQueueByWareHouse",parameters);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 保存打印机
        /// </summary>
        /// <param name="PrintPointLists">打印机</param>
        /// <returns></returns>
        public string SavePrintPoint(List<PrintPointDataIn> PrintPointLists)
        {
            // Starts as string.Empty, so a call whose Success is false returns an empty string
            // rather than the null the other methods return.
            var rsp = string.Empty;
            try
            {
                // Post runs inside the try block, so any exception it raises reaches the catch
                // below.
                var result = ApiClient.Post<string, List<PrintPointDataIn>>(PublicConst.SCMRoleManageApiUrl, "PrintService/SavePrintPoint", PrintPointLists);
                if (result.Success)
                {
                    rsp = result.v;
                }
            }
            catch (Exception e)
            {
                // Rethrows as a new plain Exception holding only the message. The original
                // exception type is not kept and no inner exception is attached, so callers
                // catching a specific exception type will not match it.
                throw new Exception(e.Message);
            }
            // Returns the server string on success, otherwise the empty string set above.
            return rsp;
        }

        /// <summary>
        /// 同步打印队列
        /// </summary>
        public List<SynchronizationPrintQueue> SyncPrintQueue(List<SynchronizationPrintQueue> Printqueue)
        {
            // Sends the queue list to PrintService/SynchronizationPrintQueue and returns a list of
            // the same element type, or null when Success is false.
            var result = ApiClient.Post<List<SynchronizationPrintQueue>, List<SynchronizationPrintQueue>>(PublicConst.SCMRoleManageApiUrl, "PrintService/SynchronizationPrintQueue", Printqueue);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        #endregion
        #region 用户管理
        /// <summary>
        /// 用户管理列表
        /// </summary>
        public List<VUserRoleWHListDTO> GetUserRoleWhList(SearchParameters searchParameters)
        {
            // This is the only call here that passes an explicit empty token and a false flag to
            // Post. What the flag changes is decided inside ApiClient, so keep both arguments when
            // editing.
            var result = ApiClient.Post<PageResult<VUserRoleWHListDTO>, SearchParameters>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserRoleWhList", searchParameters, "", false);
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }
        /// <summary>
        /// 用户关联仓库列表
        /// </summary>
        public List<UserWarehouseQueryDTO> GetUserWH(SearchParameters searchParameters)
        {
            // Uses the paged pattern against UserInfo/GetUserWH, with the same PageInfo write-back
            // on success only.
            var result = ApiClient.Post<PageResult<UserWarehouseQueryDTO>, SearchParameters>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserWH", searchParameters);
            if (result.Success)
            {
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }


        /// <summary>
        /// 获取用户货主权限
        /// </summary>
        public List<OWNER_RIGHT> GetUserOwnerRight(DTO_LOGIN_USER_INFO userInfo)
        {
            // The four Get...Right methods all post the same DTO_LOGIN_USER_INFO and differ only
            // in route and element type. Each can return null on its own, so a caller gathering
            // all rights must check every result.
            var result = ApiClient.Post<List<OWNER_RIGHT>, DTO_LOGIN_USER_INFO>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserOwnerRight", userInfo);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        /// <summary>
        /// 获取用户客户权限
        /// </summary>
        public List<CUSTOMER_RIGHT> GetUserCustomerRight(DTO_LOGIN_USER_INFO userInfo)
        {
            // Returns customer rights for the login record, or null when Success is false.
            var result = ApiClient.Post<List<CUSTOMER_RIGHT>, DTO_LOGIN_USER_INFO>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserCustomerRight", userInfo);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        /// <summary>
        /// 获取用户供应商权限
        /// </summary>
        public List<VENDOR_RIGHT> GetUserVendorRight(DTO_LOGIN_USER_INFO userInfo)
        {
            // Returns vendor rights for the login record, or null when Success is false.
            var result = ApiClient.Post<List<VENDOR_RIGHT>, DTO_LOGIN_USER_INFO>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserVendorRight", userInfo);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        /// <summary>
        /// 获取用户承运商权限
        /// </summary>
        public List<SERVICE_PROVIDER_RIGHT> GetUserCarrierRight(DTO_LOGIN_USER_INFO userInfo)
        {
            // Despite the method name, the route is UserInfo/GetUserCarrierRight and the elements
            // are SERVICE_PROVIDER_RIGHT.
            var result = ApiClient.Post<List<SERVICE_PROVIDER_RIGHT>, DTO_LOGIN_USER_INFO>(PublicConst.SCMRoleManageApiUrl, "UserInfo/GetUserCarrierRight", userInfo);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        #endregion

        #region 域管理

        /// <summary>
        /// 查询所有域列表
        /// </summary>
        public List<DTOQueryDomain> GetAllQueryDomainList(string domain, string token)
        {
            // The domain string is the body and token goes as the extra argument, as in
            // GetWHConfigData. Here token has no default, so callers must supply it.
            var result = ApiClient.Post<List<DTOQueryDomain>, string>(PublicConst.SCMRoleManageApiUrl, "Domain/GetAllQueryDomainList", domain,token);
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }

        /// <summary>
        /// 查询域
        /// <param name="ttId">租户ID</param>
        /// <param name="domainName">域名</param>
        /// </summary>
        public DTOQueryDomain GetDomainInfo(string ttId, string domainName)
        {
            // Reuses DTOEditDomain to carry the query, filling only TTID and DomainName. Its other
            // members stay at their defaults.
            var result = ApiClient.Post<DTOQueryDomain, DTOEditDomain>(PublicConst.SCMRoleManageApiUrl, "Domain/GetDomainInfo", new DTOEditDomain()
            {
                TTID=ttId,
                DomainName=domainName
            });
            if (result.Success)
            {
                return result.v;
            }
            return null;
        }
        #endregion 域管理
    }
}
