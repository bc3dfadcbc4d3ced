/*
 * Serves lookup data for warehouse dropdowns and code-to-name conversion. Several methods open a
 * warehouse-specific child container from a WHConfigQueryDTO, resolve a repository inside it, read
 * every row of one entity, map the rows to DTOs and dispose the container when the result is
 * ready. GetConvertBaseInfoCodeDictionary switches on a category string and loads rows from local
 * repositories or from proxy services. It builds a code-to-display dictionary from them, skipping
 * repeated keys and falling back to the code when a name is empty. Owner, customer and vendor
 * lists are narrowed to the logged-in user's rights unless the user's authority string contains
 * that category's marker, as tested by Include.
 */
using Autofac;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.Configration.DTO.Query;
using SCM.Configration.DTO.Commond;
using SCM.Contract.BaseInfo.DTO.Query;
using SCM.Contract.BaseInfo.IService_Interna;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using SCM.Contract.Configration.DTO.Command;
using SCM.Contract.Configration.DTO.Query;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.DTO;
using SCM.RoleManage.DTO.Query;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Cloud.DTO.Query;
using SCM.WDT.DTO.Query;
using SCM.TMS7.DTO.Query;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Chooses the repository by whether a warehouse config is given. With a config, it
        /// resolves CrudRepository&lt;lot_attribute_code&gt; from a fresh child container; without
        /// one, it falls back to the instance field _lotattributecodeCrud. Querying and mapping to
        /// DTOs are left to CommonQueryObjectData.
        /// </summary>
        public List<LotAttributeCodeQueryDTO> GetWmsLotAttributeCode(SearchParameters searchParameters, WHConfigQueryDTO WhConfigDto)
        {
            var isExist = WhConfigDto != null;
            IWorkContextScope child = null;
            var lot_attribute_codeCrud = _lotattributecodeCrud;
            if (isExist)
            {
                // The config is passed by ref, so the helper may replace this method's local
                // WhConfigDto reference.
                child = UnityTool.GetCreateChildContainer(ref WhConfigDto);
                lot_attribute_codeCrud = child.Resolve<CrudRepository<lot_attribute_code>>();
            }

            var List = CommonQueryObjectData<lot_attribute_code, LotAttributeCodeQueryDTO>(searchParameters, lot_attribute_codeCrud);
            // The child container is disposed only after CommonQueryObjectData has returned, so
            // the resolved repository stays usable for the whole query.
            if (isExist)
            {
                child.Dispose();
            }

            return List;
        }

        /// <summary>
        /// Runs a delegate inside an optional warehouse child scope and returns its result. With a
        /// config, the delegate receives the child's work context; without one, it receives null.
        /// </summary>
        private T UnityInvoke<T>(Func<IWmsWorkContext, T> action, WHConfigQueryDTO WhConfigDto)
        {
            var isExist = WhConfigDto !=
                          null;
            IWorkContextScope child = null;
            if (isExist)
            {
                child = UnityTool.GetCreateChildContainer(ref WhConfigDto);
            }

            // When no config is given, child is null and the delegate gets null. The as-cast also
            // yields null if the work context is not an IWmsWorkContext.
            var val = action(child?.WorkContext as IWmsWorkContext);

            // Disposal happens after the delegate has produced its value, so any work done inside
            // the delegate runs while the scope is still open.
            if (isExist)
            {
                child.Dispose();
            }

            return val;
        }
        #region 数据查询下拉框


        /// <summary>
        /// Builds a dictionary of lot attribute codes in which each Code is both key and value. The
        /// page query runs inside UnityInvoke, so it executes while the warehouse child scope for
        /// whConfigDto is open.
        /// </summary>
        public Dictionary<string, string> SearchLotAttributeCodeGroupDic(SearchParameters searchParameters,
            WHConfigQueryDTO whConfigDto)
        {
            return UnityInvoke(w =>
            {
                var lot_attribute_codeCrud = new CrudRepository<lot_attribute_code>();
                var lot_attribute_codes = lot_attribute_codeCrud.GetByPage(searchParameters);
                // A null or empty page yields an empty dictionary rather than null. ToDictionary
                // throws ArgumentException if two rows share the same Code.
                return lot_attribute_codes != null && lot_attribute_codes.Any()
                    ? lot_attribute_codes.ToDictionary(a => a.Code, b => b.Code)
                    : new Dictionary<string, string>();
            }, whConfigDto);
        }

        /// <summary>
        /// Reads every uom row through a CrudRepositoryBase resolved from the warehouse's child
        /// container and maps the list with WmsAutoMapper. Because the return sits inside the using
        /// block, the mapping finishes before the container is disposed.
        /// </summary>
        public List<UomQueryDTO> GetAllUom(SearchParameters searchParameters, WHConfigQueryDTO whConfigDto)
        {
            using (var container = whConfigDto.GetCreateChildContainer())
            {
                var crudRepository = container.Resolve<CrudRepositoryBase>();
                var trlst = crudRepository.GetAll<uom>();
                return WmsAutoMapper.Mapper.Map<List<uom>, List<UomQueryDTO>>(trlst);
            }
        }

        /// <summary>
        /// Follows the same container, GetAll and map pattern as GetAllUom, here for
        /// billing_service rows.
        /// </summary>
        public List<ServiceTypeQueryDTO> GetAllServiceType(WHConfigQueryDTO whConfigDto)
        {
            using (var container = whConfigDto.GetCreateChildContainer())
            {
                var crudRepository = container.Resolve<CrudRepositoryBase>();
                var trlst = crudRepository.GetAll<billing_service>();
                return WmsAutoMapper.Mapper.Map<List<billing_service>, List<ServiceTypeQueryDTO>>(trlst);
            }
        }


        /// <summary>
        /// Returns a code-to-display dictionary for the category named by param, for use in
        /// dropdowns and code conversion. Each branch builds its own search, reads rows and adds
        /// one entry per distinct key. An unmatched or differently cased param skips every case and
        /// returns an empty dictionary.
        /// </summary>
        public Dictionary<string, string> GetConvertBaseInfoCodeDictionary(string param, WHConfigQueryDTO whConfigDto)
        {
            // Called before any repository or proxy is used, with the caller's warehouse config.
            CommonMethod.SetConvertWhModel(whConfigDto);
            var dicList = new Dictionary<string, string>();
            CacheManager.GetCache();
            var user_info = UserContext.GetLoginUser();
            // One context factory is shared by every repository built in the switch below.
            var contextFactory = new DbContextFactory<scmwmsContext>();
            var nowUser = UserContext.GetLoginUser();

            // Every database-backed case sets PageSize 9999 and reads a single page, so a category
            // holds at most 9999 source rows.
            switch (param)
            {
                case "OWNER":
                {
                    var cruOwner = new CrudRepository<owner>(contextFactory);
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;
                    // The owner filter is skipped only when USER_AUTHORITY_ALL contains "10".
                    // Because this is a substring test, "10,30" and "100" both match. A null or
                    // empty authority string always applies the filter, limiting rows to the
                    // OWNER_IDs in the user's owner rights.
                    if (!Include(nowUser.USER_AUTHORITY_ALL, "10"))
                        search.QueryModel.Items.Add(new ConditionItem
                        {
                            Field = "OWNER_ID",
                            Method = QueryMethod.Contains,
                            Value = nowUser.GetListOwnerRight().Select(s => s.OWNER_ID).ToArray()
                        });
                    var list = cruOwner.GetByPage(search).ToList();
                    if (list != null && list.Count > 0)
                    {
                        foreach (var row in list)
                        {
                            // The ContainsKey guard keeps Add from throwing on a repeated id, so
                            // the first row for each id wins.
                            if (!dicList.ContainsKey(row.OWNER_ID))
                            {
                                var ownerName = row.OWNER_NAME;
                                // An owner with an empty or null name is shown by its id instead.
                                if (string.IsNullOrEmpty(ownerName)) ownerName = row.OWNER_ID;
                                dicList.Add(row.OWNER_ID, ownerName);
                            }
                        }
                    }
                }

                    break;
                case "CUSTOMER":
                {
                    // Customer lookups are gated by the sys_setting row with id "SYS-10036". The
                    // setting's VALUE must end up "Y", or the method returns an empty dictionary.
                    var cruDataChange = new CrudRepository<sys_setting>(contextFactory);
                    var dTOsys_Setting =
                        cruDataChange.GetByID("SYS-10036");
                    // Role authorization applies only when the setting exists, IS_AUTHORIZE_ROLE
                    // is "Y" and AUTHORIZE_ROLE_IDS is not blank.
                    if (dTOsys_Setting != null && dTOsys_Setting.IS_AUTHORIZE_ROLE == "Y" &&
                        !string.IsNullOrWhiteSpace(dTOsys_Setting.AUTHORIZE_ROLE_IDS))
                    {
                        // Splits on commas and drops empty pieces, so "R1,,R2" becomes
                        // ["R1","R2"].
                        var ids = dTOsys_Setting.AUTHORIZE_ROLE_IDS
                            .Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).ToList();
                        var roleIds = user_info.RoleIDs;

                        // If none of the user's RoleIDs appears in the list, VALUE is overwritten
                        // with VALUE_DEFAULT on the loaded entity. For example, roles ["R3"]
                        // against ["R1","R2"] take the default.
                        if (!(roleIds.Intersect(ids).Count() > 0))
                            dTOsys_Setting.VALUE = dTOsys_Setting.VALUE_DEFAULT;
                    }

                    // When the setting row is missing, the check passes and customers are still
                    // listed.
                    if (dTOsys_Setting != null && dTOsys_Setting.VALUE != "Y")
                        break;

                    var cru = new CrudRepository<customer>(contextFactory);
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;
                    // The customer rights filter follows the same rule as owners, using the marker
                    // "20" and the user's customer rights.
                    if (!Include(nowUser.USER_AUTHORITY_ALL, "20"))
                        search.QueryModel.Items.Add(new ConditionItem
                        {
                            Field = "CUSTOMER_ID",
                            Method = QueryMethod.Contains,
                            Value = nowUser.GetListCustomerRight().Select(s => s.CUSTOMER_ID).ToArray()
                        });
                    var list = cru.GetByPage(search).ToList();
                    if (list != null && list.Count > 0)
                    {
                        foreach (var row in list)
                        {
                            if (!dicList.ContainsKey(row.CUSTOMER_ID))
                            {
                                // The display text combines id and name; for example, id "C01"
                                // with name "North" becomes "C01(North)", and a null name gives
                                // "C01()".
                                var customerName = row.CUSTOMER_ID + "(" + row.CUSTOMER_NAME + ")";
                                if (string.IsNullOrEmpty(customerName)) customerName = row.CUSTOMER_ID;
                                dicList.Add(row.CUSTOMER_ID, customerName);
                            }
                        }
                    }
                }

                    break;
                case "VENDOR":
                {
                    var cru = new CrudRepository<vendor>(contextFactory);
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;
                    // The vendor rights filter follows the same rule, using the marker "30" and
                    // the user's vendor rights.
                    if (!Include(nowUser.USER_AUTHORITY_ALL, "30"))
                        search.QueryModel.Items.Add(new ConditionItem
                        {
                            Field = "VENDOR_ID",
                            Method = QueryMethod.Contains,
                            Value = nowUser.GetListVendorRight().Select(s => s.VENDOR_ID).ToArray()
                        });
                    var list = cru.GetByPage(search).ToList();
                    if (list != null && list.Count > 0)
                    {
                        foreach (var row in list)
                        {
                            if (!dicList.ContainsKey(row.VENDOR_ID))
                            {
                                var vendorName = row.VENDOR_NAME;
                                if (string.IsNullOrEmpty(vendorName)) vendorName = row.VENDOR_ID;
                                dicList.Add(row.VENDOR_ID, vendorName);
                            }
                        }
                    }
                }

                    break;
                case "CARRIER":
                {
                    // Carriers are listed without any rights filter. An empty name falls back to
                    // CARRIER_ID.
                    var cru = new CrudRepository<carrier>(contextFactory);
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;
                    var list = cru.GetByPage(search).ToList();
                    if (list != null && list.Count > 0)
                    {
                        foreach (var row in list)
                        {
                            if (!dicList.ContainsKey(row.CARRIER_ID))
                            {
                                var carrierName = row.CARRIER_NAME;
                                if (string.IsNullOrEmpty(carrierName)) carrierName = row.CARRIER_ID;
                                dicList.Add(row.CARRIER_ID, carrierName);
                            }
                        }
                    }
                }

                    break;

                case "SKU_CLASS":
                {
                    // SKU classes are listed without any rights filter. An empty name falls back
                    // to SKU_CLASS_ID.
                    var cru = new
                        CrudRepository<sku_class>(contextFactory);
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;
                    var list = cru.GetByPage(search).ToList();
                    if (list != null && list.Count > 0)
                    {
                        foreach (var row in list)
                        {
                            if (!dicList.ContainsKey(row.SKU_CLASS_ID))
                            {
                                var skuClassName = row.SKU_CLASS_NAME;
                                if (string.IsNullOrEmpty(skuClassName)) skuClassName = row.SKU_CLASS_ID;
                                dicList.Add(row.SKU_CLASS_ID, skuClassName);
                            }
                        }
                    }
                }

                    break;
                case "ZONE":
                {
                    var cru = new CrudRepository<zone>(contextFactory);
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;
                    // Only zones whose IS_ACTIVE equals "Y" are listed.
                    search.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = "IS_ACTIVE",
                        Method = QueryMethod.Equal,
                        Value = "Y"
                    });
                    var list = cru.GetByPage(search).ToList();
                    if (list != null && list.Count > 0)
                    {
                        foreach (var row in list)
                        {
                            if (!dicList.ContainsKey(row.ZONE_ID))
                            {
                                var zoneName = row.ZONE_NAME;
                                if (string.IsNullOrEmpty(zoneName)) zoneName = row.ZONE_ID;
                                dicList.Add(row.ZONE_ID, zoneName);
                            }
                        }
                    }
                }

                    break;
                case "AREA":
                {
                    // Areas are listed without filters. An empty AREA_NAME falls back to AREA_ID.
                    var cru = new CrudRepository<area>(contextFactory);
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;
                    var list = cru.GetByPage(search).ToList();
                    if (list != null && list.Count > 0)
                    {
                        foreach (var row in list)
                        {
                            if (!dicList.ContainsKey(row.AREA_ID))
                            {
                                var areaName = row.AREA_NAME;
                                if (string.IsNullOrEmpty(areaName)) areaName = row.AREA_ID;
                                dicList.Add(row.AREA_ID, areaName);
                            }
                        }
                    }
                }

                    break;
                // A fixed yes/no pair, with the Chinese words for yes and no as display text. No
                // query is made.
                case "IS_DATA":
                    dicList.Add("Y", "是");
                    dicList.Add("N", "否");
                    break;
                case "TRANSPORT_MODE":
                {
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;

                    // Transport modes come from the BaseInfoServiceProxy singleton rather than the
                    // local database. The search is passed by ref, so the proxy may replace it.
                    // Each TransportModeID is used as both key and value.
                    var queryTransportModeInfo =
                        BaseInfoServiceProxy.GetInstance().GetQueryTransportModeModeList(ref search);
                    if (queryTransportModeInfo != null && queryTransportModeInfo.Count > 0)
                    {
                        foreach (var row in queryTransportModeInfo)
                        {
                            if (!dicList.ContainsKey(row.TransportModeID))
                            {
                                dicList.Add(row.TransportModeID, row.TransportModeID);
                            }
                        }
                    }
                }
                    break;
                case "TRANSPORT_GID":
                {
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;

                    // Reads the same proxy list as TRANSPORT_MODE but keys it by TransportModeGID
                    // and shows TransportModeID. For example, GID "G1" with ID "TRUCK" gives "G1"
                    // → "TRUCK".
                    var queryTransportModeInfo =
                        BaseInfoServiceProxy.GetInstance().GetQueryTransportModeModeList(ref search);
                    if (queryTransportModeInfo != null && queryTransportModeInfo.Count > 0)
                    {
                        foreach (var row in queryTransportModeInfo)
                        {
                            if (!dicList.ContainsKey(row.TransportModeGID))
                            {
                                dicList.Add(row.TransportModeGID, row.TransportModeID);
                            }
                        }
                    }
                }
                    break;
                case "LOC_GROUP":
                {
                    var location_pick_routeCrud = new
                        CrudRepository<location_pick_route>(contextFactory);
                    // Reads the PICK_ROUTE_IDs of active location_pick_route rows. The value "Y"
                    // is placed first in the Equals call, so a null IS_ACTIVE does not cause a
                    // call on null.
                    var lstLoc = location_pick_routeCrud
                        .GetByQuery(x => "Y".Equals(x.IS_ACTIVE))
                        .Select(x => x.PICK_ROUTE_ID);
                    // With no active routes, the break leaves the dictionary empty.
                    if (!lstLoc.Any())
                    {
                        break;
                    }

                    foreach (var setValue in lstLoc)
                    {
                        // Null or empty route ids are skipped. Each remaining id maps to itself.
                        if (!string.IsNullOrEmpty(setValue) && !dicList.ContainsKey(setValue))
                        {
                            dicList.Add(setValue, setValue);
                        }
                    }
                }
                    break;
                case "SysRole":
                {
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;

                    // Roles come from the UserInfoServiceProxy singleton, keyed by RoleID. An
                    // empty RoleName falls back to RoleID.
                    var User_List = UserInfoServiceProxy.GetInstance().GetQueryRoleModeList(ref search);
                    if (User_List != null && User_List.Count > 0)
                    {
                        foreach (var row in User_List)
                        {
                            if (!dicList.ContainsKey(row.RoleID))
                            {
                                var userName = row.RoleName;
                                if (string.IsNullOrEmpty(userName)) userName = row.RoleID;
                                dicList.Add(row.RoleID, userName);
                            }
                        }
                    }
                }

                    break;
                case "CARTON":
                {
                    var cru = new CrudRepository<carton>(contextFactory);
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;

                    var list = cru.GetByPage(search).ToList();
                    if (list != null && list.Count > 0)
                    {
                        foreach (var row in list)
                        {
                            // Cartons are keyed and displayed by CARTON_TYPE, so two carton rows
                            // with the same type produce one entry.
                            if (!dicList.ContainsKey(row.CARTON_TYPE))
                            {
                                var cartonTypeName = row.CARTON_TYPE;
                                if (string.IsNullOrEmpty(cartonTypeName)) cartonTypeName = row.CARTON_TYPE;
                                dicList.Add(row.CARTON_TYPE, cartonTypeName);
                            }
                        }
                    }
                }
                    break;
                case "LOCATION":
                {
                    var cru = new CrudRepository<location>(contextFactory);
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;
                    var list = cru.GetByPage(search).ToList();
                    if (list != null && list.Count > 0)
                    {
                        // Collapses all location rows to their distinct LOC_GROUP values. Null and
                        // empty groups are dropped below, and each group maps to itself.
                        var listDdln = list.Select(s => s.LOC_GROUP).Distinct().ToList();
                        foreach (var row in listDdln)
                        {
                            if (!string.IsNullOrEmpty(row) && !dicList.ContainsKey(row))
                            {
                                dicList.Add(row, row);
                            }
                        }
                    }
                }
                    break;
                case "OUTLOCLOCATION":
                {
                    var cru = new CrudRepository<location>(contextFactory);
                    var search = new SearchParameters();
                    search.PageInfo.PageSize = 9999;
                    // Only locations whose LOC_USAGE_SC equals "OutLoc" are listed. Each LOC code
                    // maps to itself.
                    search.QueryModel.Items.Add(new ConditionItem
                        {Field = "LOC_USAGE_SC", Method = QueryMethod.Equal, Value = "OutLoc"});
                    var list = cru.GetByPage(search).ToList();
                    if (list != null && list.Count > 0)
                    {
                        foreach (var row in list)
                        {
                            if (!dicList.ContainsKey(row.LOC))
                            {
                                dicList.Add(row.LOC, row.LOC);
                            }
                        }
                    }
                }
                    break;
                case "Passage":
                    // Replaces dicList entirely with the passage dictionary built from the same
                    // context factory.
                    dicList = GetPassages(contextFactory);
                    break;
            }

            return dicList;
        }

        /// <summary>
        /// 获取通道字字典
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> GetPassages(DbContextFactory<scmwmsContext> factory)
        {
            // Uses the caller's factory, so the passages come from the same context source as the
            // other lookups.
            var crudPassage = new CrudRepository<passage>(factory);

            var searchParameters = new SearchParameters();
            searchParameters.PageInfo.PageSize = 9999;

            // Each PASSAGE_ID is turned into a string and used as both key and value. ToDictionary
            // throws ArgumentException if two passages give the same string.
            var passages = crudPassage
                .GetByPage(searchParameters)
                .Select(x => x.PASSAGE_ID)
                .ToDictionary(x => x.ToString(), x => x.ToString());

            return passages;
        }
        
        /// <summary>
        /// Returns false for a null or empty val. Otherwise it is an ordinal substring test, so sub
        /// can match anywhere inside val, including inside a longer token.
        /// </summary>
        private bool Include(string val, string sub)
        {
            return !string.IsNullOrEmpty(val) && val.Contains(sub);
        }

        /// <summary>
        /// 获取单据分配策略信息
        /// </summary>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public List<AllocateStrategyQueryDTO> GetAllocateStrategy(WHConfigQueryDTO whConfigDto)
        {
            // Resolves the repository in a warehouse child container, reads every
            // allocate_strategy row and maps the list before the using block disposes the
            // container.
            using (var container = whConfigDto.GetCreateChildContainer())
            {
                var crudRepository = container.Resolve<CrudRepositoryBase>();
                var trlst = crudRepository.GetAll<allocate_strategy>();
                return WmsAutoMapper.Mapper.Map<List<allocate_strategy>, List<AllocateStrategyQueryDTO>>(trlst);
            }
        }

        /// <summary>
        /// 获取所有计费规则信息
        /// </summary>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public List<BillingTableQueryDTO> GetAllBillTable(WHConfigQueryDTO whConfigDto)
        {
            // Follows the same container, GetAll and map pattern, here for billing_table rows.
            using (var container = whConfigDto.GetCreateChildContainer())
            {
                var crudRepository = container.Resolve<CrudRepositoryBase>();
                var trlst = crudRepository.GetAll<billing_table>();
                return WmsAutoMapper.Mapper.Map<List<billing_table>, List<BillingTableQueryDTO>>(trlst);
            }
        }

        /// <summary>
        /// 获取所有客户的制作状态信息
        /// </summary>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public List<CustomizationStatusQueryDTO> GetAllCustomizationStatus(WHConfigQueryDTO whConfigDto)
        {
            // Follows the same container, GetAll and map pattern, here for customization_status
            // rows. Mapping finishes before the container is disposed.
            using (var container = whConfigDto.GetCreateChildContainer())
            {
                var crudRepository = container.Resolve<CrudRepositoryBase>();
                var trlst = crudRepository.GetAll<customization_status>();
                return WmsAutoMapper.Mapper.Map<List<customization_status>, List<CustomizationStatusQueryDTO>>(trlst);
            }
        }
        #endregion
    }
}
