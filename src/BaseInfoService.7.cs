/*
 * Turns query strings from popup windows into search conditions, then runs per-warehouse exports
 * that return DTO lists for SKUs, receipts, shipping orders, containers, serials and inventory.
 * Every Get…DTO method follows the same order: GetCaseName splits the type name,
 * InitSearchParamter parses and adjusts the conditions, a warehouse work context is fetched from
 * wh.WH_GID, and CommonMethod.PubExportData runs the query against an entity or view type. Some
 * methods first add owner authority conditions or an id filter. The later methods load lookup
 * data: value-conversion dictionaries read from DTO attributes, active lot templates, label and
 * print setups, work groups, and table field schemas.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Quantum.Applications;
using Quantum.Applications.Common;
using Quantum.Applications.Subscribe;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.SortStrategy;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.FtpOpera;
using SCM.Contract.Common;
using SCM.Contract.Log;
using SCM.Contract.Mobile;
using SCM.Contract.Cloud;
using SCM.Contract.RoleManage;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.ServiceDll;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CrudBase;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Shipping.Dto;
using SCM.WMS7.Shipping.Service;
using SCM.WMS7.WebModel;
using SCM.WMS7.WebModel.CloudWarehouse.ReferenceDocument;
using SCM.WMS7.WebModel.Reporting;
using SCM.WMS7.WebModel.Reporting.Carton;
using SCM.WMS7.WebModel.Reporting.License;
using SCM.WMS7.WebModel.Reporting.Location;
using SCM.WMS7.WebModel.Reporting.Lpn;
using SCM.WMS7.WebModel.WHEntry.Label;
using SCM.WMS7.WebModel.WHEntry.SKU;
using SCM.WMS7.WebModel.WHOut.Billing;
using SCM.WMS7.WebModel.WHExitReporting.Carton;
using SCM.WMS7.WebModel.WHOut.ExitOrderMassageIntellect.Dto;
using SCM.WMS7.WebModel.WHOut.OutboundHistory.Dto;
using SCM.WMS7.WebModel.WHOut.Replenishment.Dto;
using SCM.WMS7.WebModel.WHOut.Reporting.Carton;
using SCM.WMS7.WebModel.WHOut.ShippingOrder.Dto;
using SCM.WMS7.WebModel.WHOut.TransferOrder.Dto;
using SCM.WMS7.WebModel.WorkGroup;
using FluentFTP;
using Nest;
using SCM.Contract.WebApi;
using SCM.Contract.WebApi.Service;
using System.Text;
using Quantum.Applications.Common.Print;
using System.Transactions;
using Panda.DynamicWebApi.Attributes;
using AutoMapper;
using System.Linq;
using Quantum.FrameWorkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 物流应用服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Adds conditions parsed from a query string to serachpara.QueryModel.Items and returns
        /// the same instance, so the caller's object is changed in place. Given
        /// "BEGIN_QTY=5&amp;END_QTY=9&amp;STATUS=A,B&amp;OWNER=X", it adds QTY &gt;= "5", QTY &lt;=
        /// "9", STATUS In ["A","B"] and OWNER Equal "X". A null or empty string leaves the
        /// parameters as they were.
        /// </summary>
        public SearchParameters GetUrlToSearchPara(SearchParameters serachpara, string CvtStr)
        {
            if (!string.IsNullOrEmpty(CvtStr))
            {
                // The whole string is URL-decoded before it is split, so a decoded '&' or '='
                // inside a value acts as a separator. Empty pieces such as those from "a=1&&b=2"
                // are dropped.
                List<string> querytemplist = System.Web.HttpUtility.UrlDecode(CvtStr, Encoding.UTF8).Split('&', StringSplitOptions.RemoveEmptyEntries).ToList();
                foreach (var info in querytemplist)
                {
                    // Splitting on every '=' means a value that holds '=' gives more than two
                    // parts, and the Count == 2 check below then skips that pair.
                    List<string> infokeyvalue = info.Split('=').ToList();
                    if (infokeyvalue.Count > 1)
                    {
                        // SEARCH_TYPE is a control key, not a field, so it never becomes a
                        // condition. A bare "SEARCH_TYPE" with no '=' is also skipped, by the
                        // Count check that follows.
                        if (infokeyvalue[0] == "SEARCH_TYPE") continue;
                    }
                    // Only key=value pairs with a non-empty value add a condition, so "OWNER="
                    // adds nothing.
                    if (infokeyvalue.Count == 2 && !string.IsNullOrEmpty(infokeyvalue[1]))
                    {
                        if (infokeyvalue[0].StartsWith("BEGIN_"))
                        {
                            // Replace removes every "BEGIN_" in the key, not only the prefix.
                            // "BEGIN_QTY" becomes field QTY. The value stays a string.
                            serachpara.QueryModel.Items.Add(new ConditionItem() { Field = infokeyvalue[0].Replace("BEGIN_", ""), Method = QueryMethod.GreaterThanOrEqual, Value = infokeyvalue[1] });
                        }
                        else if (infokeyvalue[0].StartsWith("END_"))
                        {
                            // The range's upper bound: "END_QTY=9" becomes QTY LessThanOrEqual
                            // "9".
                            serachpara.QueryModel.Items.Add(new ConditionItem() { Field = infokeyvalue[0].Replace("END_", ""), Method = QueryMethod.LessThanOrEqual, Value = infokeyvalue[1] });
                        }
                        else if (infokeyvalue[0].StartsWith("multi_"))
                        {
                            // Keys starting with "multi_" are ignored here and add no condition.
                            continue;
                        }
                        else
                        {
                            // A comma turns the value into an In list. "STATUS=A,B," gives
                            // ["A","B"] because empty entries are removed.
                            if (infokeyvalue[1].IndexOf(",") > -1)
                            {
                                string[] strarr = infokeyvalue[1].Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray();
                                serachpara.QueryModel.Items.Add(new ConditionItem() { Field = infokeyvalue[0], Method = QueryMethod.In, Value = strarr });

                            }
                            else
                            {
                                // A value with no comma becomes a plain equality test on the
                                // string.
                                serachpara.QueryModel.Items.Add(new ConditionItem() { Field = infokeyvalue[0], Method = QueryMethod.Equal, Value = infokeyvalue[1] });
                            }
                        }
                    }
                }
                return serachpara;
            }
            return serachpara;
        }

        /// <summary>
        /// 库存弹窗，取DTO实体
        /// </summary>
        /// <param name="typeName"></param>
        /// <returns></returns>
        private static string GetCaseName(string typeName, ref string templateid)
        {
            // Splits "Name|Template" into the case name and the template id. "SkuEditDTO|T1" gives
            // CaseName "SkuEditDTO" and templateid "T1". "SkuEditDTO|" sets templateid to an empty
            // string. Parts after the second are ignored. With no '|', templateid keeps the value
            // the caller passed in.
            string CaseName;
            //获取调用的实体名
            if (typeName.Contains("|") == true)
            {
                string[] Typename = typeName.Split('|');
                CaseName = Typename[0];
                templateid = Typename[1];
            }
            else
            {
                CaseName = typeName;
            }

            return CaseName;
        }
        /// <summary>
        /// 初始化查询参数
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="invQueryWhere"></param>
        /// <param name="CaseName"></param>
        private SearchParameters InitSearchParamter(SearchParameters searchParameters, string invQueryWhere, string CaseName)
        {
            //库存弹窗过来的参数值不为空
            if (!string.IsNullOrWhiteSpace(invQueryWhere))
            {
                //解析库存弹窗过来的where条件
                searchParameters = GetUrlToSearchPara(searchParameters, invQueryWhere);
                //只有库存，预入库才需要筛选没有在库数量的实体
                if (CaseName.Equals("InvTransQueryDTO") == false)
                {
                    // IS_SEARCH_HISTORY is read as a flag, not a column. Only the first item with
                    // that field is looked at.
                    var VISHQ = searchParameters.QueryModel.Items.FirstOrDefault(f => f.Field == "IS_SEARCH_HISTORY");
                    // Unless the flag's value equals "Y", the condition INV_QTY > 0 is added,
                    // which leaves out rows with no stock on hand. The comparison is exact, so "y"
                    // does not count as "Y". InvTransQueryDTO never gets this condition because of
                    // the outer check.
                    if (VISHQ == null || !VISHQ.Value.Equals("Y"))
                    {
                        searchParameters.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "INV_QTY",
                            Method = QueryMethod.GreaterThan,
                            Value = 0
                        });
                    }
                    // The flag item is removed after it is read so that it does not reach the
                    // query as a field condition. Any later duplicate with the same field stays in
                    // the list.
                    if (VISHQ != null)
                    {
                        searchParameters.QueryModel.Items.Remove(VISHQ);
                    }
                }
            }

            return searchParameters;
        }

        /// <summary>
        /// 取库存相关信息实体
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="typeName"></param>
        /// <param name="moudle"></param>
        /// <param name="invQueryWhere"></param>
        /// <returns></returns>
        public List<SkuEditDTO> GetSkuEditDTO(SearchParameters searchParameters, string typeName, ref string moudle, string invQueryWhere = null,WHConfigQueryDTO wh =null)
        {
            // templateid starts empty and is filled only when typeName holds a '|'.
            string templateid = string.Empty;
            var CaseName = GetCaseName(typeName, ref templateid);
            //库存弹窗过来的参数值不为空
            searchParameters = InitSearchParamter(searchParameters, invQueryWhere, CaseName);
            // The work context is chosen by the warehouse GID, so wh decides which warehouse's
            // user permissions apply.
            Quantum.Framework.IWmsWorkContext _unity = UnityTool.GetUnityContainer(wh.WH_GID);
            // Owner authority conditions are added after the popup conditions, so the export
            // matches both sets.
            searchParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));
            // The DTO is exported from the v_sku_list view. CaseName and templateid are passed
            // through, so the template named in typeName shapes the export.
            var list = CommonMethod.PubExportData<SkuEditDTO,v_sku_list>(searchParameters, CaseName, templateid);
            // The ref moudle is set only after the export returns, so a caller sees it only when
            // the query succeeds.
            moudle = C.R("WMS7BaseController_000006");
            return list;
        }

        /// <summary>
        /// 取收货单相关信息实体
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="typeName"></param>
        /// <param name="moudle"></param>
        /// <param name="invQueryWhere"></param>
        /// <returns></returns>
        public List<VReceiptListQueryDTO> GetVReceiptListQueryDTO(SearchParameters searchParameters, string typeName, ref string moudle, string invQueryWhere = null, WHConfigQueryDTO wh = null)
        {
            // Same steps as GetSkuEditDTO, but reads the v_receipt_list view.
            string templateid = string.Empty;
            var CaseName = GetCaseName(typeName, ref templateid);
            //库存弹窗过来的参数值不为空
            searchParameters = InitSearchParamter(searchParameters, invQueryWhere, CaseName);
            Quantum.Framework.IWmsWorkContext _unity = UnityTool.GetUnityContainer(wh.WH_GID);
            searchParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));
            // PubExportData maps v_receipt_list rows to VReceiptListQueryDTO, filtered by the
            // popup and owner conditions.
            var list = CommonMethod.PubExportData<VReceiptListQueryDTO,v_receipt_list>(searchParameters, CaseName, templateid);
            // Each row is passed to DtoInfoPIM with its receipt type code, owner id, the "Receipt"
            // key and the receipt field list from BuildReceiptPimDtoField.
            list.ForEach(n=>{
                n = CommonMethod.DtoInfoPIM<VReceiptListQueryDTO>(n, n.RECEIPT_TYPE_SC, n.OWNER_ID, "Receipt", CommonMethod.BuildReceiptPimDtoField());
            });
            moudle = C.R("ReceiptController_000015");
            return list;
        }

        /// <summary>
        /// 取 出库单 相关信息实体
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="typeName"></param>
        /// <param name="moudle"></param>
        /// <param name="invQueryWhere"></param>
        /// <returns></returns>
        public List<ShippingOrderEditDTO> GetShippingOrderEditDTO(SearchParameters searchParameters, string typeName, ref string moudle, string invQueryWhere = null, WHConfigQueryDTO wh = null)
        {
            // Same steps as the receipt export, but for shipping orders.
            string templateid = string.Empty;
            var CaseName = GetCaseName(typeName, ref templateid);
            //库存弹窗过来的参数值不为空
            searchParameters = InitSearchParamter(searchParameters, invQueryWhere, CaseName);
            Quantum.Framework.IWmsWorkContext _unity = UnityTool.GetUnityContainer(wh.WH_GID);
            searchParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));
            // Reads the v_shipping_list view into ShippingOrderEditDTO.
            var list = CommonMethod.PubExportData<ShippingOrderEditDTO,v_shipping_list>(searchParameters, CaseName, templateid);
            // Each row goes to DtoInfoPIM with its order type code, owner id, the "ShippingOrder"
            // key and the order field list.
            list.ForEach(n => {
                n = CommonMethod.DtoInfoPIM<ShippingOrderEditDTO>(n, n.ORDER_TYPE_SC, n.OWNER_ID, "ShippingOrder", CommonMethod.BuildOrderPimDtoField());
            });
            moudle = C.R("WMS7BaseController_000008");
            return list;
        }

        /// <summary>
        /// 取 出库中的出库拣货记录 相关信息实体
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="typeName"></param>
        /// <param name="moudle"></param>
        /// <param name="invQueryWhere"></param>
        /// <returns></returns>
        public List<ShippingOrderPickQueryDTO> GetShippingOrderPickQueryDTO(SearchParameters searchParameters, string typeName, ref string moudle, string invQueryWhere = null, WHConfigQueryDTO wh = null)
        {
            // Uses the same v_shipping_list view and owner filter as GetShippingOrderEditDTO, but
            // maps to the pick-record DTO and does no per-row step.
            string templateid = string.Empty;
            var CaseName = GetCaseName(typeName, ref templateid);
            //库存弹窗过来的参数值不为空
            searchParameters = InitSearchParamter(searchParameters, invQueryWhere, CaseName);
            Quantum.Framework.IWmsWorkContext _unity = UnityTool.GetUnityContainer(wh.WH_GID);
            searchParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));
            var list = CommonMethod.PubExportData<ShippingOrderPickQueryDTO, v_shipping_list>(searchParameters, CaseName, templateid);

            // Uses the same moudle key as the shipping order export.
            moudle = C.R("WMS7BaseController_000008");
            return list;
        }

        /// <summary>
        /// 取 收货容器明细 相关信息实体
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="typeName"></param>
        /// <param name="moudle"></param>
        /// <param name="invQueryWhere"></param>
        /// <returns></returns>
        public List<ReceiptDetailLpnQueryViewDTO> GetReceiptDetailLpnQueryViewDTO(SearchParameters searchParameters, string typeName, ref string moudle,string id=null, string invQueryWhere = null, WHConfigQueryDTO wh = null)
        {
            // Besides the shared steps, an optional receipt id limits the rows to one receipt.
            string templateid = string.Empty;
            var CaseName = GetCaseName(typeName, ref templateid);

            //库存弹窗过来的参数值不为空
            searchParameters = InitSearchParamter(searchParameters, invQueryWhere, CaseName);
            Quantum.Framework.IWmsWorkContext _unity = UnityTool.GetUnityContainer(wh.WH_GID);
            // A null or empty id adds no RECEIPT_ID filter, so all permitted receipts are
            // exported.
            if (!string.IsNullOrEmpty(id))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem("RECEIPT_ID", QueryMethod.Equal, id));
            }
            // Owner authority conditions are added after the id filter, and both must match.
            searchParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));
            var list = CommonMethod.PubExportData<ReceiptDetailLpnQueryViewDTO,receipt_detail_lpn>(searchParameters, CaseName, templateid);
            moudle = C.R("WMS7BaseController_000042");
            return list;
        }

        /// <summary>
        /// 取发货容器
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="typeName"></param>
        /// <param name="moudle"></param>
        /// <param name="invQueryWhere"></param>
        /// <returns></returns>
        public List<ShippingContainerQueryDTO> GetShippingContainerEditDTO(SearchParameters searchParameters, string typeName, ref string moudle, string id =null,string invQueryWhere = null, WHConfigQueryDTO wh = null)
        {
            // Exports shipping_container rows. Unlike the receipt and order exports, no owner
            // authority condition is added, and the id argument is not used in the filter.
            string templateid = string.Empty;
            var CaseName = GetCaseName(typeName, ref templateid);
            //库存弹窗过来的参数值不为空
            searchParameters = InitSearchParamter(searchParameters, invQueryWhere, CaseName);
            Quantum.Framework.IWmsWorkContext _unity = UnityTool.GetUnityContainer(wh.WH_GID);
            // Only the popup conditions and whatever the caller already put in searchParameters
            // filter this export.
            var list = CommonMethod.PubExportData<ShippingContainerQueryDTO,shipping_container>(searchParameters, CaseName, templateid);
            moudle = C.R("容器");
            return list;
        }
        /// <summary>
        /// 取发货序列号
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="typeName"></param>
        /// <param name="moudle"></param>
        /// <param name="invQueryWhere"></param>
        /// <returns></returns>
        public List<ShippingSerialDetailHistoryEditDTO> GetShippingSerialDetailHistoryEditDTO(SearchParameters searchParameters, string typeName, ref string moudle, string id = null, string invQueryWhere = null, WHConfigQueryDTO wh = null)
        {
            // Exports shipping_serial_detail_history rows. An id, when given, limits them to one
            // shipping order. No owner conditions are added.
            string templateid = string.Empty;
            var CaseName = GetCaseName(typeName, ref templateid);
            //库存弹窗过来的参数值不为空
            searchParameters = InitSearchParamter(searchParameters, invQueryWhere, CaseName);
            Quantum.Framework.IWmsWorkContext _unity = UnityTool.GetUnityContainer(wh.WH_GID);
            // When id is null or empty, no SHIPPING_ORDER_ID condition is added and all rows that
            // match the other conditions come back.
            if (!string.IsNullOrEmpty(id))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.Equal, id));
            }
            var list = CommonMethod.PubExportData<ShippingSerialDetailHistoryEditDTO,shipping_serial_detail_history>(searchParameters, CaseName, templateid);
            moudle = C.R("发货序列号");
            return list;
        }

        /// <summary>
        /// 取 导入库存序列号 相关信息实体
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="typeName"></param>
        /// <param name="moudle"></param>
        /// <param name="invQueryWhere"></param>
        /// <returns></returns>
        public List<ImportInvSerialDTO> GetImportInvSerialDTO(SearchParameters searchParameters, string typeName, ref string moudle, string id = null, string invQueryWhere = null, WHConfigQueryDTO wh = null)
        {
            // Exports inv_serial rows using only the parsed popup conditions. The id argument does
            // not add a filter.
            string templateid = string.Empty;
            var CaseName = GetCaseName(typeName, ref templateid);
            //库存弹窗过来的参数值不为空
            searchParameters = InitSearchParamter(searchParameters, invQueryWhere, CaseName);
            Quantum.Framework.IWmsWorkContext _unity = UnityTool.GetUnityContainer(wh.WH_GID);
            var list = CommonMethod.PubExportData<ImportInvSerialDTO,inv_serial>(searchParameters, CaseName, templateid);
            moudle = C.R("WMS7BaseController_000074");
            return list;
        }

        /// <summary>
        /// 查询库存交易序列号
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="typeName"></param>
        /// <param name="moudle"></param>
        /// <param name="invQueryWhere"></param>
        /// <returns></returns>
        public List<InventoryTransferSerialQueryDTO> GetInventoryTransferSerialQueryDTO(SearchParameters searchParameters, string typeName, ref string moudle, string id = null, string invQueryWhere = null, WHConfigQueryDTO wh = null)
        {
            // Exports inventory_transfer_serial rows. An id, when given, limits them to one
            // transfer through TRANSFER_ID.
            string templateid = string.Empty;
            var CaseName = GetCaseName(typeName, ref templateid);
            //库存弹窗过来的参数值不为空
            searchParameters = InitSearchParamter(searchParameters, invQueryWhere, CaseName);
            Quantum.Framework.IWmsWorkContext _unity = UnityTool.GetUnityContainer(wh.WH_GID);
            if (!string.IsNullOrEmpty(id))
            {
                // Adds the transfer filter as an exact match on the id string.
                searchParameters.QueryModel.Items.Add(new ConditionItem("TRANSFER_ID", QueryMethod.Equal, id));
            }
            var list = CommonMethod.PubExportData<InventoryTransferSerialQueryDTO,inventory_transfer_serial>(searchParameters, CaseName, templateid);
            // Shares its moudle key with GetImportInvSerialDTO.
            moudle = C.R("WMS7BaseController_000074");
            return list;
        }

        /// <summary>
        /// 库存历史事务 相关信息实体
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="typeName"></param>
        /// <param name="moudle"></param>
        /// <param name="invQueryWhere"></param>
        /// <returns></returns>
        public List<InventoryHistoryQueryDTO> GetInventoryHistoryQueryDTO(SearchParameters searchParameters, string typeName, ref string moudle, string id = null, string invQueryWhere = null, WHConfigQueryDTO wh = null)
        {
            // Exports inventory_history rows using only the popup conditions and what the caller
            // supplied.
            string templateid = string.Empty;
            var CaseName = GetCaseName(typeName, ref templateid);
            //库存弹窗过来的参数值不为空
            searchParameters = InitSearchParamter(searchParameters, invQueryWhere, CaseName);
            Quantum.Framework.IWmsWorkContext _unity = UnityTool.GetUnityContainer(wh.WH_GID);
            var list = CommonMethod.PubExportData<InventoryHistoryQueryDTO,inventory_history>(searchParameters, CaseName, templateid);
            moudle = C.R("库存快照");
            return list;
        }

        /// <summary>
        /// 库存 相关信息实体
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="typeName"></param>
        /// <param name="moudle"></param>
        /// <param name="invQueryWhere"></param>
        /// <returns></returns>
        public List<VInvLotLocLpnCaseQueryDTO> GetVInvLotLocLpnCaseQueryDTO(SearchParameters searchParameters, string typeName, ref string moudle, string id = null, string invQueryWhere = null, WHConfigQueryDTO wh = null)
        {
            // Exports inventory by lot, location, LPN and case from vinv_lot_loc_lpn_case.
            // Available quantity is then worked out in memory.
            string templateid = string.Empty;
            var CaseName = GetCaseName(typeName, ref templateid);
            //库存弹窗过来的参数值不为空
            searchParameters = InitSearchParamter(searchParameters, invQueryWhere, CaseName);
            Quantum.Framework.IWmsWorkContext _unity = UnityTool.GetUnityContainer(wh.WH_GID);
            var list = CommonMethod.PubExportData<VInvLotLocLpnCaseQueryDTO,vinv_lot_loc_lpn_case>(searchParameters, CaseName, templateid);
            list.ForEach(f => 
            {
                // Replaces any AVAILABLE_QTY the view returned with on-hand quantity minus all
                // committed amounts. For example, INV 100, ALLOCATED 10, PICKED 5, PUTAWAY 0, HOLD
                // 20 and TAKEUP 5 give 100 - 10 - 5 - 0 - 20 - 5 = 60.
                f.AVAILABLE_QTY = f.INV_QTY - f.ALLOCATED_QTY - f.PICKED_QTY - f.PUTAWAY_QTY - f.HOLD_QTY - f.TAKEUP_QTY;
            });
            moudle = C.R("库存");
            return list;
        }
        #region 页面操作

        /// <summary>
        /// Fills ConvertValues on each item from the ConvertValueAttribute of the matching DTO
        /// property, and returns the same list with its items changed in place. Items whose entity
        /// class or property cannot be found keep their current ConvertValues.
        /// </summary>
        public List<ConvertValueItem> GetConvertValueStatusText(List<ConvertValueItem> properties, WHConfigQueryDTO whConfigDto)
        {
            // Entity classes are looked up in the namespace and assembly of wh_config, so
            // EntityClassName must name a type that sits next to wh_config.
            var nameSpace = typeof(wh_config).Namespace;
            var assemblyName = typeof(wh_config).Assembly.FullName;

            var WhDTO = CommonMethod.GetConvertWhModel(whConfigDto);
            // The converted warehouse model is placed in the per-request context under
            // "WmsWareHouses" before any dictionary is built in the loop below.
            PerRequestData.SetCallContextValue("WmsWareHouses", WhDTO);

            foreach (var convertValueItem in properties)
            {
                // Builds an assembly-qualified name. For example, "inv_serial" becomes the
                // wh_config namespace plus ".inv_serial," and the assembly's full name. An unknown
                // name returns null and the item is skipped.
                var classType = System.Type.GetType(nameSpace + "." + convertValueItem.EntityClassName + "," + assemblyName);
                if (classType == null)
                {
                    continue;
                }

                // The EfEntityToDtoMappingAttribute on the entity lists the DTO types it maps to.
                // Entities without it are skipped.
                var attributes =
                    (EfEntityToDtoMappingAttribute)TypeDescriptor.GetAttributes(classType)[typeof(EfEntityToDtoMappingAttribute)];
                if (attributes != null)
                {
                    // Every mapped DTO type is checked in order. When more than one yields a
                    // dictionary, the last one overwrites the earlier ones.
                    foreach (var type in attributes?.DtoTypes)
                    {
                        // The property is looked up by exact name. A DTO that lacks it gives a
                        // null attribute and leaves the item as it is.
                        var dtoModelProperty = type.GetProperty(convertValueItem.PropertyName);
                        var attr = dtoModelProperty?.GetCustomAttribute<ConvertValueAttribute>();
                        // A failure while building one dictionary is logged and the loop goes on,
                        // so one bad attribute does not stop the other items.
                        try
                        {
                            var data = attr?.GetKeyNameDictionary();
                            if (data != null)
                            {
                                convertValueItem.ConvertValues = data;
                            }
                        }
                        catch (Exception ex)
                        {

                            ex.LogError();
                        }
                    }
                }
            }
            return properties;
        }

        /// <summary>
        /// 获取所有批属性模板
        /// </summary>
        /// <returns></returns>
        public List<LotTemplateQueryDTO> GetAllLotTemplate(WHConfigQueryDTO whConfigDto)
        {
            //取当前登录用户的仓下配置
            using (var unity = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                // The repository is resolved from a child container made for this warehouse.
                // Entities are mapped inside the using block, before that container is disposed.
                var unitys = unity.Resolve<CrudRepositoryBase>();
                // Only templates whose IS_ACTIVE equals "Y" are returned.
                var entitys = unitys.GetByQuery<lot_template>(p => p.IS_ACTIVE == "Y", true, false);
                var result = WmsAutoMapper.Mapper.Map<List<lot_template>, List<LotTemplateQueryDTO>>(entitys);
                return result;
            }
        }
        /// <summary>
        /// 获取所有标签标签管理
        /// </summary>
        /// <returns></returns>
        public List<LabelManageEditDTO> GetAllLabelManage(WHConfigQueryDTO whConfigDto)
        {
            //取当前登录用户的仓下配置
            using (var unity = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                // Label setups are read from the warehouse's own child container, like the lot
                // templates above.
                var unitys = unity.Resolve<CrudRepositoryBase>();
                var entitys = unitys.GetByQuery<label_manage>(p => p.GUID != "", true, false);
                // The mapping to DTOs happens before the container is disposed, so the returned
                // list does not depend on it.
                var result = WmsAutoMapper.Mapper.Map<List<label_manage>, List<LabelManageEditDTO>>(entitys);
                return result;
            }
        }

        /// <summary>
        /// Returns every print_point row of the warehouse as DTOs, with no filter.
        /// </summary>
        public List<PrintPointQueryDTO> GetAllPrintPoint(WHConfigQueryDTO whConfigDto)
        {
            //取当前登录用户的仓下配置
            using (var unity = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                // A new child container is made and disposed on each call, so no repository is
                // shared between calls.
                var unitys = unity.Resolve<CrudRepositoryBase>();
                var entitys = unitys.GetAll<print_point>();
                var result = WmsAutoMapper.Mapper.Map<List<print_point>, List<PrintPointQueryDTO>>(entitys);
                return result;
            }
        }
        /// <summary>
        /// Returns every work_group row of the warehouse as DTOs, with no filter.
        /// </summary>
        public List<WorkGroupQueryDTO> GetAllWorkGroup(WHConfigQueryDTO whConfigDto)
        {
            //取当前登录用户的仓下配置
            using (var unity = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                var unitys = unity.Resolve<CrudRepositoryBase>();
                var entitys = unitys.GetAll<work_group>();
                var result = WmsAutoMapper.Mapper.Map<List<work_group>, List<WorkGroupQueryDTO>>(entitys);
                return result;
            }
        }

        /// <summary>
        /// 获取指定表的Schema
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public List<TableFieldQueryDTO> GetTableFields(string tableName)
        {
            // The table name is first resolved to its DTO type. If that fails, DDLHelper.GetType
            // is tried with the same name.
            var dtoType = DDLHelper.GetDtoTypeByTable(tableName);
            if (dtoType == null)
            {
                dtoType = DDLHelper.GetType(tableName);
            }
            // The field list built from the resolved DTO type is mapped into a new
            // TableFieldQueryDTO list, which is returned.
            var result = WmsAutoMapper.Mapper.Map<List<TableField>, List<TableFieldQueryDTO>>(DDLHelper.GetTableFieldByEditDTO(dtoType, null, false), new List<TableFieldQueryDTO>());
            return result;
        }

        #endregion
        #region 接口专用


        #endregion
        #region 自定义数据处理
        #endregion
        #region 自定义保存过程
        #endregion
        #region  统一保存

        #endregion
    }
}
