/*
 * Returns one page of inventory rows in the layout chosen by queryType. It resolves the warehouse
 * work context and repository, adds a positive-quantity filter and the login user's tree filter,
 * then picks one of seven query types in the switch. Most branches follow the same steps: set a
 * default sort, rewrite the search parameters for a view entity, add owner-authority and identity
 * conditions, fetch a page, and map it to DTOs. Rows are then grouped by SKU owner and SKU, and
 * SetPackInfo is called once per group so each lookup is shared by every row of that pair. Every
 * branch returns its rows as a List<Object>, so callers must know which DTO type matches the
 * queryType they passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BasClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.MultiLanguage;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility.Extension;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using System.Data;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Language;
using Quantum.FrameWorkCore.Utility;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.WMS7.Enum;
using SCM.Contract.WMS7.Request;
using SCM.WMS7.Service.IService;
using Quantum.Framework.Infrastructure.MultiTenancy;
using Quantum.FrameWorkCore.RabbitMQ;
using SCM.Contract.WMS7.Message;
using SCM.WMS7.Model.Models;
using DynamicConditionItem = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem;
using System.Collections.Concurrent;
using SCM.WMS7.Service.Common.DTOExtenstion;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息service类
    /// </summary>
    [SingleInstancePerOraganizationAttribute]
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Any queryType that matches no case, including the default 0 unless the enum gives 0 a
        /// case, falls to the shared ByLoc_Lot/default branch. The ByLPN and ByLOC_LPN cases still
        /// match even though they come after default, because case order in a C# switch does not
        /// affect matching. packlevel and searchPackLevels only feed the pack lookups, and
        /// extension is read only in the default branch.
        /// </summary>
        public List<Object> GetInventoryByType(
            SearchParameters seachParameters, WHConfigQueryDTO wh, string packlevel = "3", int queryType = 0,
            string extension = "", string EquipmentType = "RF", string searchPackLevels = "")
        {
           // wh is passed by reference, so this call may replace it; each later
           // GetSearchParaByType call receives whatever value it leaves.
           IWmsWorkContext workContext = UnityTool.GetUnityContainer(ref wh);
           CrudRepositoryBase rep = workContext.Resolve<CrudRepositoryBase>();
            var loginUsr = UserContext.GetLoginUser();
            // The condition is added to the caller's own SearchParameters before any branch runs,
            // so it stays after the method returns. Reusing the same object for a second call adds
            // a second INV_QTY > 0 item.
            seachParameters.QueryModel.Items.Add(new ConditionItem { Field = "INV_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
            //数据经过树形的过滤
            AddLoggerUserSearchParameter(seachParameters, workContext, false);

            // Each branch assigns skuOwnerMap before use. skuOwnerId is overwritten for every
            // owner/SKU group, so no value carries from one group to the next.
            Dictionary<string, string> skuOwnerMap;
            var skuOwnerId = string.Empty;
            switch (queryType)
            {
                // The default sort is applied only when the caller left SortField empty, so a
                // caller's sort always wins. This is the same in every branch.
                case (int)InventoryQueryTypeEnum.ByItem: { // 库存查询转换
                        if (string.IsNullOrEmpty(seachParameters.PageInfo.SortField))
                        {
                            seachParameters.PageInfo.SortField = "SKU_ID";
                        }
                        seachParameters =
                            this.GetSearchParaByType<vinv_sku>(seachParameters, wh);

                        //数据权限过滤
                        seachParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(workContext, new string[] { "OWNER" }));
                        
                        // Unlike the other branches, this one fetches through _invInfoService
                        // rather than rep.GetByPage. Its DTOs are mapped back to vinv_sku entities
                        // so VInvSkuStock can work on the entity type.
                        var whData = AutoMapperTool.Map<List<DTO.Query.VInvSkuQueryDTO>, List<vinv_sku>>(_invInfoService.GetInvSkuQueryDTOList(seachParameters, EquipmentType));

                        VInvSkuStock(whData, null, null);

                        // The entity list is mapped to the DTO2 type only after VInvSkuStock has
                        // run, so whatever that call sets on the entities is carried into the
                        // returned rows.
                        var data = WmsAutoMapper.Mapper.Map<List<vinv_sku>, List<DTO.Query.VInvSkuQueryDTO2>>(whData);

                        // The owner map covers only the distinct OWNER_IDs on this page, so its
                        // size grows with the number of owners on the page, not with the number of
                        // rows.
                        skuOwnerMap =
                            CommonMethod.GetSkuOwnerMap(
                                data.Select(n => n.OWNER_ID).Distinct().ToList(), workContext);
                        // Grouping means pack details are fetched once per owner/SKU pair. For
                        // example, six rows holding two SKUs of one owner cause two pairs of
                        // lookups, not six.
                        var groupSku = data
                            .GroupBy(n => new
                            {
                                n.OWNER_ID,
                                n.SKU_ID
                            });

                        foreach (var item in groupSku)
                        {
                            // BuildSkuOwnerId turns the row's OWNER_ID into the owner id used for
                            // the pack lookups, using the map built above.
                            skuOwnerId = BuildSkuOwnerId(item.Key.OWNER_ID, skuOwnerMap);
                            // The single-level detail at packlevel and the multi-level details
                            // from searchPackLevels are both passed. The lot, key-lot and LOC_LPN
                            // branches omit the last argument.
                            SetPackInfo(item.ToList(), GetPackDetail(skuOwnerId, item.Key.SKU_ID, packlevel, workContext), null,
                                workContext, GetPackDetails(skuOwnerId, item.Key.SKU_ID, searchPackLevels));
                        }

                        return data.ToList<Object>();
                    }
                // Item-by-location view: it adds area/location authorization, an identity SQL
                // filter and VInvSkuLocStock on top of the common steps.
                case (int)InventoryQueryTypeEnum.ByItemLoc:
                    {
                        if (string.IsNullOrEmpty(seachParameters.PageInfo.SortField))
                        {
                            seachParameters.PageInfo.SortField = "LOC,SKU_ID";
                        }
                        seachParameters =
                           this.GetSearchParaByType<vinv_sku_loc>(seachParameters, wh);
                        
                        //数据权限过滤
                        seachParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(workContext, new string[] { "OWNER" }));
                        
                        // Adds area or location restrictions for the current warehouse to the
                        // search conditions, so it must run before the page is fetched.
                        CommonMethod.SearchAddAuthAreaOrLoc<vinv_sku_loc>(seachParameters,
                            SCM.WMS7.Service.Common.CommonMethod.GetWh(workContext));
                        // The returned filter is turned into a string and passed as extra SQL to
                        // GetByPage next to the dynamic conditions.
                        var identitySql = CommonMethod.FilterDataByUserIdentity<vinv_sku_loc, vinv_sku_loc>(
                            seachParameters, MercyType.InvQueryBySku_LOC, EquipmentType);

                        // ToList runs the paged query here, so VInvSkuLocStock and the mapping
                        // below work on loaded rows.
                        var whData = rep.GetByPage<vinv_sku_loc>(seachParameters, identitySql.ToString()).ToList();

                        VInvSkuLocStock(whData);

                        var data = WmsAutoMapper.Mapper.Map<List<vinv_sku_loc>, List<DTO.Query.VInvSkuLocQueryDTO2>>(whData);

                        skuOwnerMap =
                            CommonMethod.GetSkuOwnerMap(
                                data.Select(n => n.OWNER_ID).Distinct().ToList(), workContext);
                        var groupSku = data
                            .GroupBy(n => new
                            {
                                n.OWNER_ID,
                                n.SKU_ID
                            });
                        foreach (var item in groupSku)
                        {
                            skuOwnerId = BuildSkuOwnerId(item.Key.OWNER_ID, skuOwnerMap);
                            SetPackInfo(item.ToList(), GetPackDetail(skuOwnerId, item.Key.SKU_ID, packlevel, workContext), null,
                                workContext, GetPackDetails(skuOwnerId, item.Key.SKU_ID, searchPackLevels));
                        }
                        return data.ToList<Object>();
                    }
                // The lot view skips SearchAddAuthAreaOrLoc and any stock post-processing. Its
                // rows get pack info only at packlevel.
                case (int)InventoryQueryTypeEnum.ByItemLot:
                    {
                        if (string.IsNullOrEmpty(seachParameters.PageInfo.SortField))
                        {
                            seachParameters.PageInfo.SortField = "LOT";
                        }
                        seachParameters =
                            this.GetSearchParaByType<vinv_lot>(seachParameters, wh);
                        //数据权限过滤
                        seachParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(workContext, new string[] { "OWNER" }));
                        
                        var identitySql = CommonMethod.FilterDataByUserIdentity<vinv_lot, vinv_lot>(
                            seachParameters, MercyType.InvQueryByLot, EquipmentType);

                        var whData = rep.GetByPage<vinv_lot>(seachParameters, identitySql.ToString()).ToList();

                        // Mapping happens straight after the fetch because no stock method runs
                        // for lot rows.
                        var data = WmsAutoMapper.Mapper.Map<List<vinv_lot>, List<DTO.Query.VInvLotQueryDTO2>>(whData);
                        skuOwnerMap =
                            CommonMethod.GetSkuOwnerMap(
                                data.Select(n => n.OWNER_ID).Distinct().ToList(), workContext);
                        var groupSku = data
                            .GroupBy(n => new
                            {
                                n.OWNER_ID,
                                n.SKU_ID
                            });
                        foreach (var item in groupSku)
                        {
                            skuOwnerId = BuildSkuOwnerId(item.Key.OWNER_ID, skuOwnerMap);
                            SetPackInfo(item.ToList(), GetPackDetail(skuOwnerId, item.Key.SKU_ID, packlevel, workContext), null,
                                workContext);
                        }
                        return data.ToList<Object>();
                    }
                // The key-lot view has the same steps as the lot view, with its own entity, sort
                // and identity type.
                case (int)InventoryQueryTypeEnum.ByItemKeyLot:
                    {
                        if (string.IsNullOrEmpty(seachParameters.PageInfo.SortField))
                        {
                            seachParameters.PageInfo.SortField = "KEY_LOT";
                        }
                        seachParameters =
                            this.GetSearchParaByType<vinv_key_lot>(seachParameters, wh);
                        
                        //数据权限过滤
                        seachParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(workContext, new string[] { "OWNER" }));
                        
                        var identitySql = CommonMethod.FilterDataByUserIdentity<vinv_key_lot, vinv_key_lot>(
                            seachParameters, MercyType.InvQueryByKeyLot, EquipmentType);

                        var whData = rep.GetByPage<vinv_key_lot>(seachParameters, identitySql.ToString()).ToList<vinv_key_lot>();

                        var data = WmsAutoMapper.Mapper.Map<List<vinv_key_lot>, List<DTO.Query.VInvKeyLotQueryDTO2>>(whData);
                        skuOwnerMap =
                            CommonMethod.GetSkuOwnerMap(
                                data.Select(n => n.OWNER_ID).Distinct().ToList(), workContext);
                        var groupSku = data
                            .GroupBy(n => new
                            {
                                n.OWNER_ID,
                                n.SKU_ID
                            });
                        foreach (var item in groupSku)
                        {
                            skuOwnerId = BuildSkuOwnerId(item.Key.OWNER_ID, skuOwnerMap);
                            SetPackInfo(item.ToList(), GetPackDetail(skuOwnerId, item.Key.SKU_ID, packlevel, workContext), null,
                                workContext);
                        }
                        return data.ToList<Object>();
                    }
                // ByLoc_Lot shares this block with default, so an unknown queryType returns
                // lot/location/LPN/case rows rather than failing.
                case (int)InventoryQueryTypeEnum.ByLoc_Lot:
                default:
                    {
                        if (string.IsNullOrEmpty(seachParameters.PageInfo.SortField))
                        {
                            seachParameters.PageInfo.SortField = "LOT,LOC,LPN_ID,CASE_ID";
                        }
                        seachParameters =
                            this.GetSearchParaByType<vinv_lot_loc_lpn_case>(seachParameters, wh);
                        
                        //数据权限过滤
                        seachParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(workContext, new string[] { "OWNER" }));
                        
                        // The area/location conditions are added before the column renaming below,
                        // so any LOC or ZONE_ID item they add gets the table prefix as well.
                        CommonMethod.SearchAddAuthAreaOrLoc<vinv_lot_loc_lpn_case>(seachParameters,
                            SCM.WMS7.Service.Common.CommonMethod.GetWh(workContext));
                        
                        // LOC and ZONE_ID are prefixed with the INV_LOT_LOC_LPN_CASE table name so
                        // the SQL built below points them at that table's columns. The ForEach
                        // changes the items in the caller's list in place.
                        List<string> locFields = new List<string> { "LOC", "ZONE_ID" };
                        seachParameters.QueryModel.Items.ForEach(w => { if (locFields.Contains(w.Field)) { w.Field = "INV_LOT_LOC_LPN_CASE." + w.Field; } });
                        
                        string whQueryModeConds = null;
                        // AVAILABLE_QTY is not read as a stored field. Its conditions are moved
                        // out of the main list and rewritten as a computed SQL expression.
                        if (seachParameters.QueryModel.Items.Any(w => w.Field == "AVAILABLE_QTY")) {
                            SearchParameters p2 = new SearchParameters();
                            p2.QueryModel = new QueryModel { Items = seachParameters.QueryModel.Items.Where(w => w.Field == "AVAILABLE_QTY").ToList() };
                            // The items are removed after being copied into p2, so the main query
                            // never receives an AVAILABLE_QTY field while the condition still
                            // applies through whQueryModeConds.
                            seachParameters.QueryModel.Items.RemoveAll(w => w.Field == "AVAILABLE_QTY");
                            whQueryModeConds = p2.GetSqlWhereEnhanceGroup();
                            // Replace swaps every occurrence of the name for the computed value.
                            // For example, INV 100 minus allocated 20, picked 10, putaway 0, hold
                            // 5 and takeup 0 gives 65, and a "> 50" condition keeps that row.
                            whQueryModeConds = whQueryModeConds.Replace("AVAILABLE_QTY", "INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY");
                        }

                        // QueryBySql is resolved for each call and must be given Init with the
                        // source name before GetQueryModeList is used. whQueryModeConds stays null
                        // when no AVAILABLE_QTY condition was given.
                        QueryBySql  QueryBySql = workContext.Resolve<QueryBySql>();
                        QueryBySql.Init("LOT_LOC_LPN_CASE");
                        var cc = QueryBySql.GetQueryModeList<vinv_lot_loc_lpn_case, vinv_lot_loc_lpn_case>(seachParameters, MercyType.InvQueryByLot_LOC_LPN_CASE,EquipmentType,whQueryModeConds).ToList();

                        List<DTO.Query.VInvLotLocLpnCaseQueryDTO2> list = new List<DTO.Query.VInvLotLocLpnCaseQueryDTO2>();
                        foreach (var item in cc)
                        {
                            DTO.Query.VInvLotLocLpnCaseQueryDTO2 dto = new DTO.Query.VInvLotLocLpnCaseQueryDTO2();
                            // Each row is mapped into a new DTO, and the ToConvertValue result is
                            // assigned back because the call returns the object to keep.
                            WmsAutoMapper.Mapper.Map<vinv_lot_loc_lpn_case, DTO.Query.VInvLotLocLpnCaseQueryDTO2>(item,dto);
                            dto = dto.ToConvertValue<DTO.Query.VInvLotLocLpnCaseQueryDTO2>(true, FieldDefaultValue.Decimal);
                            list.Add(dto);
                        }

                        //需要获取自定义库存状态
                        foreach (var item in list) {
                            // INV_WARNING_STATUS is filled with the text form of INV_WARNING_CODE
                            // for every row before the rows are returned.
                            item.INV_WARNING_STATUS = item.INV_WARNING_CODE.ToString();
                        }

                        // These rows already carry SKU_OWNER_ID, so the groups use it directly
                        // with no owner map or BuildSkuOwnerId step.
                        var groupSku = list
                            .GroupBy(n => new
                            {
                                n.SKU_OWNER_ID,
                                n.SKU_ID
                            });
                        foreach (var item in groupSku)
                        {
                            SetPackInfo(item.ToList(), GetPackDetail(item.Key.SKU_OWNER_ID, item.Key.SKU_ID, packlevel, workContext), null,
                                workContext, GetPackDetails(item.Key.SKU_OWNER_ID, item.Key.SKU_ID, searchPackLevels));
                        }

                        //扩展字段存在数据库查询
                        if (!string.IsNullOrEmpty(extension))
                        {
                            // Extensions run after pack info is set, so they see the finished
                            // rows. An empty or null extension skips this block.
                            var r = workContext.Resolve<CrudRepositoryBase>();
                            // The factory builds extension instances from the extension string,
                            // and each one may add data to the same list in turn.
                            var exts = GetExtensionFactory().CreateInstance<DTO.Query.VInvLotLocLpnCaseQueryDTO2>(extension);
                            foreach (var ext in exts)
                            {
                                ext.Extend(r, list);
                            }
                        }

                        return list.ToList<Object>();
                    }
                // The LPN view adds no owner-authority condition and no pack info. It maps the lpn
                // rows straight to LpnQueryDTO, though the INV_QTY > 0 condition added earlier is
                // still in the search parameters.
                case (int)InventoryQueryTypeEnum.ByLPN:
                    {
                        if (string.IsNullOrEmpty(seachParameters.PageInfo.SortField))
                        {
                            seachParameters.PageInfo.SortField = "LPN_ID";
                        }
                        seachParameters =
                            this.GetSearchParaByType<lpn>(seachParameters, wh);
                        
                        CommonMethod.SearchAddAuthAreaOrLoc<lpn>(seachParameters,
                           SCM.WMS7.Service.Common.CommonMethod.GetWh(workContext));
                        var identitySql = CommonMethod.FilterDataByUserIdentity<lpn, lpn>(
                            seachParameters, MercyType.InvQueryByLPN, EquipmentType);

                        var whData = rep.GetByPage<lpn>(seachParameters, identitySql.ToString()).ToList();

                        return WmsAutoMapper.Mapper.Map<List<lpn>, List<DTO.Query.LpnQueryDTO>>(whData).ToList<Object>();
                    }
                // Lot/location/LPN view: it follows the item-by-location steps but has no stock
                // post-processing, and its pack info uses packlevel only.
                case (int)InventoryQueryTypeEnum.ByLOC_LPN:
                    {
                        if (string.IsNullOrEmpty(seachParameters.PageInfo.SortField))
                        {
                            seachParameters.PageInfo.SortField = "LOT,LOC,LPN_ID";
                        }
                        seachParameters =
                            this.GetSearchParaByType<vinv_lot_loc_lpn>(seachParameters, wh);
                        
                        //数据权限过滤
                        seachParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(workContext, new string[] { "OWNER" }));
                        
                        CommonMethod.SearchAddAuthAreaOrLoc<vinv_lot_loc_lpn>(seachParameters,
                            SCM.WMS7.Service.Common.CommonMethod.GetWh(workContext));
                        var identitySql = CommonMethod.FilterDataByUserIdentity<vinv_lot_loc_lpn, vinv_lot_loc_lpn>(
                            seachParameters, MercyType.InvQueryByLot_LOC_LPN, EquipmentType);

                        // As in the other branches, the page is fetched with the dynamic
                        // conditions plus the identity SQL string, and ToList loads it here.
                        var whData = rep.GetByPage<vinv_lot_loc_lpn>(seachParameters, identitySql.ToString()).ToList<vinv_lot_loc_lpn>();

                        var data = WmsAutoMapper.Mapper.Map<List<vinv_lot_loc_lpn>, List<DTO.Query.VInvLotLocLpnQueryDTO2>>(whData);
                        skuOwnerMap =
                           CommonMethod.GetSkuOwnerMap(
                               data.Select(n => n.OWNER_ID).Distinct().ToList(), workContext);
                        var groupSku = data
                            .GroupBy(n => new
                            {
                                n.OWNER_ID,
                                n.SKU_ID
                            });
                        foreach (var item in groupSku)
                        {
                            skuOwnerId = BuildSkuOwnerId(item.Key.OWNER_ID, skuOwnerMap);
                            SetPackInfo(item.ToList(), GetPackDetail(skuOwnerId, item.Key.SKU_ID, packlevel, workContext), null,
                                workContext);
                        }
                        return data.ToList<Object>();
                    }
            }
        }
    }

}
