/*
 * Provides three outbound-order operations. It saves a single shipping order through the
 * list-based save overload and turns its first error into an exception. It lists the order lines
 * still open for allocation, with the value-added service classes linked to each SKU's lot
 * template. For an allocated order, it lists the pick rows and marks the service classes whose lot
 * attribute changes from the allocated value to the ordered value, then merges rows that share the
 * same attribute strings and order line.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Applications.Audit;
using Quantum.Framework;
using Quantum.Framework.Data.EFCoreEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DbContextCore.DbContextCore;
using Quantum.FrameWorkCore.DbContextCore.DbExtensions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.MapstarEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Shared;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using SCM.Cloud.DTO.Query;
using SCM.Contract.Cloud;
using SCM.Contract.Configration.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service.IService;
using SCM.WMS7.DTO.Edit.ControlTowerEdit;
using SCM.WMS7.DTO.Other.CloudBusinessPlatform;
using System.Reflection;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 新增保存出库单
        /// </summary>
        /// <param name="shippingOrderEditDTO"></param>
        public void SaveShippingOrder(ShippingOrderEditDTO shippingOrderEditDTO)
        {
            // The single DTO is wrapped in a one-item list so the bulk save overload can be
            // reused.
            var result = SaveShippingOrder("", new List<object>() { shippingOrderEditDTO }, UnityTool.GetUnityContainer(), null, false, false, null, true);
            if (result.Any())
            {
                // The first error entry is read as a List<object> whose second item becomes the
                // message, so only the first error is reported even when several are returned.
                throw new BusinessException(Convert.ToString((result[0] as List<object>)[1]));
            }

        }
        /// <summary>
        /// 根据出库STATUS获取详细可分配品项
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SkuOrderDetialsDTO> GetShippingOrderDetialsPaln(string ids)
        {
            var repo = Unity.Resolve<CrudRepository<shipping_order_detail>>();
            var repo1 = Unity.Resolve<CrudRepository<shipping_detail_lot>>();
            var repo2 = Unity.Resolve<CrudRepository<lot_template_detail>>();
            var repo3 = Unity.Resolve<CrudRepository<sku>>();
            // Lines in any other status never appear in the result.
            var validStatus = new int[] { OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.PartPicked };
            // Despite its name, ids is matched by equality against one shipping order ID.
            var listDetial = repo.GetByQuery(p=>p.SHIPPING_ORDER_ID==ids && validStatus.Contains(p.ORDER_STATUS_SC));
          
            // All distinct SKUs are fetched in one query rather than once per line.
            var skuid = listDetial.Select(p => p.SKU_ID).Distinct().ToArray();
            var listSKu = repo3.GetByQuery(p => skuid.Contains(p.SKU_ID));
            var result = new List<SkuOrderDetialsDTO>();
            foreach (var item in listDetial)
            {
                // The first SKU row with this ID is used, with no owner filter; a line whose SKU
                // has no lot template is skipped entirely.
                var LOT_TEMPLATE_ID = listSKu.Where(p => p.SKU_ID == item.SKU_ID)?.FirstOrDefault()?.LOT_TEMPLATE_ID;
                if (LOT_TEMPLATE_ID != null)
                {
                    // This query runs once per detail line, even when several lines share the same
                    // SKU and template.
                    var listAttr = repo2.GetByQuery(p => p.LOT_TEMPLATE_ID == LOT_TEMPLATE_ID && p.LOT_ATTR_TYPE == "40");
                    var attrValue = listAttr.Select(s => s.LOT_ATTR_VALUE).Distinct().ToList();
                    var listLotAttr = GetVasClass(attrValue);
                    // A line is dropped when its template has no type "40" rows, even if quantity
                    // is still open.
                    if (listAttr.Count > 0)
                    {
                        var LOT_ATTR_TYPECN = new Dictionary<string, string>();
                        foreach (var item1 in listLotAttr)
                        {
                            if (!string.IsNullOrEmpty(item1.VAS_CLASS_ID))
                            {
                                // Assigning through the indexer lets a duplicate class ID
                                // overwrite the earlier name instead of throwing.
                                LOT_ATTR_TYPECN[item1.VAS_CLASS_ID] = item1.VAS_CLASS_NAME;
                            }
                        }
                        #region 根据状态计算待分配数量
                        // The remaining quantity overwrites ORDER_QTY on the loaded entity. For
                        // example, 10 ordered with 4 allocated gives 6, and a PartPicked line with
                        // 10 ordered and 7 picked gives 3.
                        if (item.ORDER_STATUS_SC == OrderStatus.PartAllocated)
                        {
                            item.ORDER_QTY = item.ORDER_QTY - item.ALLOCATED_QTY;
                        }
                        if (item.ORDER_STATUS_SC == OrderStatus.PartPicked)
                        {
                            item.ORDER_QTY = item.ORDER_QTY - item.PICKED_QTY;
                        }
                        #endregion
                        // Lines with zero or negative remaining quantity are excluded.
                        if (!(item.ORDER_QTY <= Convert.ToDecimal(0)))
                        {
                            result.Add(new SkuOrderDetialsDTO()
                            {
                                SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                                ORDER_QTY = item.ORDER_QTY.ToString(),
                                SKU_ID = item.SKU_ID,
                                SKU_NAME = item.SKU_NAME,
                                LOT_ATTR_TYPE = LOT_ATTR_TYPECN,
                                LINE_ID = item.LINE_ID.ToString()
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 根据出库ID获取详细分配品项
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SkuAllocationOrderDetialsDTO> GetShippingOrderDetialsPalns(string ids)
        {
            var repo = Unity.Resolve<CrudRepository<shipping_order>>();
            var repo1 = Unity.Resolve<CrudRepository<v_shipping_detail_list>>();
            var repo2 = Unity.Resolve<CrudRepository<shipping_detail_lot>>();
            var repo3 = Unity.Resolve<CrudRepository<v_shipping_pick_list>>();
            var repo4 = Unity.Resolve<CrudRepository<lot_template_detail>>();
            var repo5 = Unity.Resolve<CrudRepository<sku>>();
             
            var listDetial1 = repo1.GetByQuery(p => p.SHIPPING_ORDER_ID == ids);
            var listShipping= repo.GetByQuery(p => p.SHIPPING_ORDER_ID == ids);
            var statusSC = listShipping.FirstOrDefault()?.ORDER_STATUS_SC;
            // If no order header is found, statusSC is null and this check also throws, so only
            // orders in Allocated status go further.
            if (statusSC != OrderStatus.Allocated)
            {
                throw new BusinessException(C.R("Outbound_001190"));
            }
            // Orders flagged IS_PRODUCT_SUBMIT = "Y" are rejected as well.
            if (listShipping.FirstOrDefault()?.IS_PRODUCT_SUBMIT =="Y")
            {
                throw new BusinessException(C.R("Outbound_001191"));
            }
            // LINE_ID is cast to decimal? so that the list's element type matches ORDER_LINE_ID in
            // the Contains query below.
            var list1 = listDetial1.Select(o => (decimal?)o.LINE_ID).ToList();
            // Pick rows are limited to order lines present in the detail view.
            var listDetial = repo3.GetByQuery(p => p.SHIPPING_ORDER_ID == ids && list1.Contains(p.ORDER_LINE_ID));
            var skuid = listDetial.Select(p => p.SKU_ID).Distinct().ToArray();
            var listSKu = repo5.GetByQuery(p => skuid.Contains(p.SKU_ID));
            var result = new List<SkuAllocationOrderDetialsDTO>();
            var ownerId = listShipping.FirstOrDefault()?.OWNER_ID;
            foreach (var item in listDetial)
            {
                var itemSh1 = listDetial1.Where(p => p.SHIPPING_ORDER_ID==item.SHIPPING_ORDER_ID && item.ORDER_LINE_ID==p.LINE_ID).FirstOrDefault();
                // Unlike the open-line listing, the SKU must also belong to the order's owner
                // before its lot template is used.
                var LOT_TEMPLATE_ID = listSKu.Where(p => p.SKU_ID == item.SKU_ID && p.OWNER_ID==ownerId)?.FirstOrDefault()?.LOT_TEMPLATE_ID;
                if (LOT_TEMPLATE_ID != null)
                {
                    var listAttr = repo4.GetByQuery(p => p.LOT_TEMPLATE_ID == LOT_TEMPLATE_ID && p.LOT_ATTR_TYPE == "40");

                    #region 打标处理逻辑
                    var LOT_ATTR_TYPECN = new Dictionary<string, string>();
                    var SHIPPINGLOTATTR = "";
                    var ALLICATIONLOTATTR = "";
                    foreach (var item1 in listAttr)
                    {
                        var valuel = item1.LOT_ATTR_VALUE;
                        // Service classes are fetched separately for each attribute row, each call
                        // getting that row's single value.
                        var listLotAttr = GetVasClass(new List<string>() { valuel });
                        int k = 0;
                        // The property named by LOT_ATTR_FIELD is read by reflection: valueQ from
                        // the pick row (allocated value) and valueM from the order line (ordered
                        // value). Non-string properties yield null through "as string".
                        var valueQ = typeof(v_shipping_pick_list).GetProperty(item1.LOT_ATTR_FIELD).GetValue(item) as string;
                        var valueM = typeof(v_shipping_detail_list).GetProperty(item1.LOT_ATTR_FIELD).GetValue(itemSh1) as string;
                        // When either value is empty, no classes are recorded for this attribute.
                        if (!string.IsNullOrEmpty(valueQ) && !string.IsNullOrEmpty(valueM))
                        {
                            foreach (var item2 in listLotAttr)
                            {
                                // A class matches when it converts the allocated value into the
                                // ordered value. Both values are appended with a trailing comma,
                                // the class name gets the "_checked" suffix, and scanning stops.
                                // With classes A, B and C where only B matches, A keeps its plain
                                // name, B is checked and C is never added.
                                if (item2.FROM_LOT_ATTRIBUTE == valueQ && valueM == item2.TO_LOT_ATTRIBUTE)
                                {
                                    SHIPPINGLOTATTR += valueM + ",";
                                    ALLICATIONLOTATTR += valueQ + ",";
                                    LOT_ATTR_TYPECN[item2.VAS_CLASS_ID] = item2.VAS_CLASS_NAME+"_checked";
                                    k++;
                                    break;
                                }
                                LOT_ATTR_TYPECN[item2.VAS_CLASS_ID] = item2.VAS_CLASS_NAME;
                            }
                        }
                    }
                    // Pick rows with zero or negative allocated quantity are left out; ORDER_QTY
                    // then carries the allocated quantity as text.
                    if (!(item.ALLOCATED_QTY <= Convert.ToDecimal(0)))
                    {
                        result.Add(new SkuAllocationOrderDetialsDTO()
                        {
                            SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                            ORDER_QTY = item.ALLOCATED_QTY.ToString(),
                            SKU_ID = item.SKU_ID,
                            SKU_NAME = item.SKU_NAME,
                            ALLICATIONLOTATTR = ALLICATIONLOTATTR,
                            SHIPPINGLOTATTR = SHIPPINGLOTATTR,
                            LOT_ATTR_TYPE = LOT_ATTR_TYPECN,
                            LINE_ID=item.ORDER_LINE_ID.ToString()
                        });
                    }
                    #endregion 
                }
            }
            // The anonymous-type key compares by value, so rows with the same allocated string,
            // ordered string and line ID fall into one group.
            var k1 = result.GroupBy(p =>new {item1= p.ALLICATIONLOTATTR,item2= p.SHIPPINGLOTATTR,Item3= p.LINE_ID}).ToDictionary(o => o.Key, v => v.ToList());
            var result1 = new List<SkuAllocationOrderDetialsDTO>();
            foreach (var item in k1)
            {
                // Groups whose allocated string is empty are dropped, so rows where no class
                // matched never reach the result.
                if (!string.IsNullOrEmpty(item.Value.FirstOrDefault().ALLICATIONLOTATTR))
                {
                    var s = item.Value.First();
                    // The first row of each group is kept and its quantity replaced by the group
                    // total. For example, two rows of 3 and 5 become one row of "8", and only the
                    // first row's class dictionary survives.
                    s.ORDER_QTY = item.Value.Sum(p => Convert.ToDecimal(p.ORDER_QTY)).ToString();
                    result1.Add(s);
                }
            }
            return result1;
        }
    }
}
