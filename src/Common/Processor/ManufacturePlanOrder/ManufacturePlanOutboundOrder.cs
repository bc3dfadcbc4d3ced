/*
 * Turns a shipping order's open lines into outbound manufacture requirements
 * (ManufactureRequiredDTO), one per qualifying line. The base class can also turn a plan into a
 * VAS order. Generate works out quantity and processing steps itself: it loads the lines' skus and
 * lot templates into the shared owner cache, then GetVasClassTypes picks active VAS classes using
 * the template's group attributes and the line's lot values. Generates and AllicatonGenerates
 * instead take quantity and processes from caller-supplied entries, keeping only entries that
 * match a line in an accepted status. All three return an empty list when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.QueryModel;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebApp;

using SCM.WMS7.Model.Models;

using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.Configration.DTO.Query;

namespace SCM.WMS7.Service.Common.Processor.ManufacturePlanOrder
{
    /// <summary>
    /// Inherits CreateOrder from ManufacturePlanVASOrder; the members added here only read rows and
    /// build requirement lists, returning them without writing them.
    /// </summary>
    public class ManufacturePlanOutboundOrder : ManufacturePlanVASOrder
    {
        /// <summary>
        /// The work context's owner cache: Generate loads skus and lot template details into it
        /// and then reads them back.
        /// </summary>
        CacheOwnerInfo onwerInfo => _onwerInfo ??= _unity.Resolve<CacheOwnerInfo>();
        /// <summary>
        /// Filled on the first read of onwerInfo and kept for the life of this object, so repeated
        /// Generate calls share one cache.
        /// </summary>
        CacheOwnerInfo _onwerInfo;

        /// <summary>The maker of a plan (ManufacturePlanOrderBuild creates it and calls Init).</summary>
        public ManufacturePlanOutboundOrder()
        {
        }

        /// <summary>
        /// As the container builds it for BaseInfoService.SubmitManufactureRequirement, which generates requirements
        /// from shipping orders without a plan: set up on the work context alone.
        /// </summary>
        public ManufacturePlanOutboundOrder(IWmsWorkContext unity)
        {
            // Null is passed as the second argument; none of the three generators reads
            // Requirement, Plan or ProductionLine, only the repository and the owner cache.
            Init(unity, null);
        }
        /// <summary>
        /// Lines are filtered on their own status (New, PartAllocated or the wave status
        /// PartStockup). The header's status decides both the stockup skip and which quantity is
        /// subtracted below.
        /// </summary>
        public List<ManufactureRequiredDTO> Generate(shipping_order order)
        {
            List<ManufactureRequiredDTO> results = new List<ManufactureRequiredDTO>();
            int[] validStatus = new int[] { OrderStatus.New, OrderStatus.PartAllocated, WaveStatus.PartStockup };
            List<shipping_order_detail> details = this.Repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && validStatus.Contains(n.ORDER_STATUS_SC));

            if (details.Count > 0)
            {
                var lineIds = details.Select(n => n.LINE_ID).ToArray();
                // Skus are made distinct so each is loaded and checked once, while lineIds keeps
                // every selected line for the lot query.
                var skus = details.Select(n => n.SKU_ID).Distinct().ToArray();

                // Lot rows for all selected lines are fetched in one query and matched to lines by
                // LINE_ID inside the loop.
                List<shipping_detail_lot> detailsLot = this.Repo.GetByQuery<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && lineIds.Contains(n.LINE_ID));

                // The cache is filled under the first line's sku owner before any lookup; the loop
                // below reads skus and templates only from this cache, using each line's own
                // SKU_OWNER_ID.
                onwerInfo.AddSkus(details.First().SKU_OWNER_ID, skus);

                // The Contains check keeps template ids distinct, so each is passed once to
                // AddLotTemplateDetails.
                var lotTemplateIds = new List<string>();
                foreach (var sku in skus)
                {
                    var skuEntity = onwerInfo.GetSku(details.First().SKU_OWNER_ID, sku);
                    if (lotTemplateIds.Contains(skuEntity.LOT_TEMPLATE_ID)==false)
                    {
                        lotTemplateIds.Add(skuEntity.LOT_TEMPLATE_ID);
                    }
                }
                
                onwerInfo.AddLotTemplateDetails(lotTemplateIds.ToArray());

                foreach (var detail in details)
                {
                    switch (order.ORDER_STATUS_SC)
                    {
                        case OrderStatus.New:
                            // Only for a New header: a line already fully stocked up needs nothing
                            // and is skipped. A lifted comparison is false when either quantity is
                            // null, so such a line is kept.
                            if (detail.STOCKUP_QTY >= detail.ORDER_QTY)
                            {
                                continue;
                            }
                            break;
                        default:
                            break;
                    }

                    var skuEntity = onwerInfo.GetSku(detail.SKU_OWNER_ID, detail.SKU_ID);
                    var lotTemplateDetails = onwerInfo.GetLotTemplateDetails(skuEntity.LOT_TEMPLATE_ID);

                    // Only the first lot row of the line is used. If the line has none, detailLot
                    // is null and its lot attributes are read as empty.
                    var detailLot = detailsLot.FirstOrDefault(n => n.LINE_ID == detail.LINE_ID);
                    // The classes come back ordered by SEQ_NO, and that order is kept when their
                    // ids are joined below.
                    var vasClasss = this.GetVasClassTypes(lotTemplateDetails, detailLot);

                    // Example: with a New header, ORDER_QTY 10 and STOCKUP_QTY 4 give 6; for any
                    // other header ALLOCATED_QTY is subtracted instead, so 10 and 7 give 3.
                    // Missing quantities count as 0. Processes are the class ids joined by commas,
                    // such as "A,B", or an empty string when there are no classes.
                    results.Add(new ManufactureRequiredDTO
                    {
                        MANUFACTURE_REQUIRED_TYPE_SC = ManufactureRequiredOrderType.Outbound,
                        MANUFACTURE_REQUIRED_FROM_SC = ManufactureRequiredFromType.FromSo,
                        OWNER_ID = detail.OWNER_ID,
                        SKU_OWNER_ID = detail.SKU_OWNER_ID,
                        SKU_ID = detail.SKU_ID,
                        SKU_NAME = detail.SKU_NAME,
                        SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                        ORDER_LINE_ID = detail.LINE_ID,
                        EXTERNAL_ORDER_ID = detail.EXTERNAL_ORDER_ID,
                        REQUIREMENT_QTY = detail.ORDER_QTY.GetValueOrDefault() - (order.ORDER_STATUS_SC==OrderStatus.New ? detail.STOCKUP_QTY.GetValueOrDefault() : detail.ALLOCATED_QTY.GetValueOrDefault()),
                        PRIORITY = order.PRIORITY,
                        MANUFACTURE_STANDARD_PROCESSES = string.Join(",", vasClasss.Select(n => n.VAS_CLASS_ID))
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// 通过SO查询 波次，手工，SO的VALIDATION函数处理
        /// </summary>
        /// <param name="order"></param>
        /// <param name="OrderDetialsSkus"></param>
        /// <returns></returns>
        public List<ManufactureRequiredDTO> Generates(shipping_order order, List<SkuOrderDetialsDTO> OrderDetialsSkus)
        {
            // Unlike Generate, this accepts PartPicked rather than PartStockup lines and takes
            // quantity and processes from the caller's entries instead of computing them.
            List<ManufactureRequiredDTO> results = new List<ManufactureRequiredDTO>();
            int[] validStatus = new int[] { OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.PartPicked };
            List<shipping_order_detail> details = this.Repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && validStatus.Contains(n.ORDER_STATUS_SC));
            //这里查询出来的可能有新建状态但是现存不足的
            if (details.Count > 0)
            {
                var lineIds = details.Select(n => n.LINE_ID).ToArray();

                List<shipping_detail_lot> detailsLot = this.Repo.GetByQuery<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && lineIds.Contains(n.LINE_ID));

                foreach (var detail in details)
                {
                    switch (order.ORDER_STATUS_SC)
                    {
                        case OrderStatus.New:
                            // Same rule as in Generate: under a New header, fully stocked lines
                            // are skipped, and null quantities keep the line.
                            if (detail.STOCKUP_QTY >= detail.ORDER_QTY)
                            {
                                continue;
                            }
                            break;
                        default:
                            break;
                    }
                    // An entry matches on sku, order id and the line id compared as a string. Only
                    // the first match is used, and a line with no matching entry yields nothing.
                    // The entry's ORDER_QTY becomes the quantity and its LOT_AVL is copied as the
                    // process list.
                    var DetailsQTY = OrderDetialsSkus.Where(p => p.SKU_ID == detail.SKU_ID && p.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && p.LINE_ID == detail.LINE_ID.ToString()).FirstOrDefault();
                    if (DetailsQTY != null)
                    {
                        results.Add(new ManufactureRequiredDTO
                        {
                            MANUFACTURE_REQUIRED_TYPE_SC = ManufactureRequiredOrderType.Outbound,
                            MANUFACTURE_REQUIRED_FROM_SC = ManufactureRequiredFromType.FromSo,
                            OWNER_ID = detail.OWNER_ID,
                            SKU_OWNER_ID = detail.SKU_OWNER_ID,
                            SKU_ID = detail.SKU_ID,
                            SKU_NAME = detail.SKU_NAME,
                            SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = detail.LINE_ID,
                            EXTERNAL_ORDER_ID = detail.EXTERNAL_ORDER_ID,
                            REQUIREMENT_QTY = Convert.ToDecimal(DetailsQTY.ORDER_QTY),
                            PRIORITY = order.PRIORITY,
                            MANUFACTURE_STANDARD_PROCESSES = DetailsQTY.LOT_AVL
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// allocation SO手工生成工单
        /// </summary>
        /// <param name="order"></param>
        /// <param name="OrderDetialsSkus"></param>
        /// <returns></returns>
        public List<ManufactureRequiredDTO> AllicatonGenerates(shipping_order order, List<SkuAllocationOrderDetialsDTO> OrderDetialsSkus)
        {
            // Driven by the caller's entries rather than by order lines. An entry becomes a
            // requirement when an Allocated line has the same order id and line id. Sku, name,
            // quantity and processes come from the entry; owner ids and the external id come from
            // the line.
            List<ManufactureRequiredDTO> results = new List<ManufactureRequiredDTO>();
            int[] validStatus = new int[] { OrderStatus.Allocated };
            List<shipping_pick_detail> shipping = this.Repo.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
            // Nothing is produced unless the order already has pick detail rows, even when
            // Allocated lines exist.
            if (shipping.Count > 0)
            {
                List<shipping_order_detail> details = this.Repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && validStatus.Contains(n.ORDER_STATUS_SC));
                var lineIds = shipping.Select(n => (System.Decimal?)n.ORDER_LINE_ID).ToArray();
                List<shipping_detail_lot> detailsLot = Repo.GetByQuery<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && lineIds.Contains(n.LINE_ID));
                foreach (var detail in OrderDetialsSkus)
                {
                    // If no Allocated order line matches the entry, detailsOrder is null and
                    // the entry is skipped.
                    var detailsOrder = details.Where(p => p.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && p.LINE_ID.ToString() == detail.LINE_ID).FirstOrDefault();
                    if (detailsOrder == null)
                    {
                        continue;
                    }
                    results.Add(new ManufactureRequiredDTO
                    {
                        MANUFACTURE_REQUIRED_TYPE_SC = ManufactureRequiredOrderType.Outbound,
                        MANUFACTURE_REQUIRED_FROM_SC = ManufactureRequiredFromType.FromSo,
                        OWNER_ID = detailsOrder.OWNER_ID,
                        SKU_OWNER_ID = detailsOrder.SKU_OWNER_ID,
                        SKU_ID = detail.SKU_ID,
                        SKU_NAME = detail.SKU_NAME,
                        SHIPPING_ORDER_ID = detailsOrder.SHIPPING_ORDER_ID,
                        ORDER_LINE_ID = detailsOrder.LINE_ID,
                        EXTERNAL_ORDER_ID = detailsOrder.EXTERNAL_ORDER_ID,
                        REQUIREMENT_QTY = Convert.ToDecimal(detail.ORDER_QTY),
                        PRIORITY = order.PRIORITY,
                        MANUFACTURE_STANDARD_PROCESSES = detail.LOT_AVL
                    });
                }
            }
            return results;
        }
        #region Helper Functions
        /// <summary>
        /// Picks the VAS classes for one line. If no group has more than one active class, every
        /// fetched class is used. Otherwise single-class groups are kept as they are, and each
        /// multi-class group is narrowed to the classes matching the line's lot values.
        /// </summary>
        private List<VasClassQueryDTO> GetVasClassTypes(List<lot_template_detail> lotTemplateDetails, shipping_detail_lot detailLot)
        {
            var lotTemplateGroups = this.GetLotTemplateHasGroups(lotTemplateDetails);
            var groupIds = lotTemplateGroups.Select(s => s.LOT_ATTR_VALUE).Distinct().ToList();
            var VasClasssBasic = this.GetVasClass(groupIds);
            var vasClasss = VasClasssBasic.GroupBy(n => n.GROUP_ID);
            var vasClasssMutiple = vasClasss.Where(n => n.Count() > 1);
            List<VasClassQueryDTO> results = null;
            if (vasClasssMutiple.Count() > 0)
            {
                results = vasClasss.Where(n => n.Count() == 1).Select(n => n.First()).ToList();
                var typeDetail = typeof(shipping_detail_lot);
                foreach (var vasClasss2 in vasClasssMutiple)
                {
                    var groupId = vasClasss2.Key;
                    var lotTemplateGroup = lotTemplateGroups.Where(n => n.LOT_ATTR_VALUE == groupId);
                    Dictionary<string, string> lotAttrVals = new Dictionary<string, string>();
                    // For each template attribute naming this group, the lot row property named by
                    // LOT_ATTR_FIELD is read by reflection, and a field with no such property is
                    // ignored. A null lot row or null value becomes an empty string. Keys are the
                    // distinct values, so two fields with equal values make one entry, labelled
                    // with the first field.
                    foreach (lot_template_detail lotTemplateDetail in lotTemplateGroup)
                    {
                        var propertyDetail = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfoFromCache(typeDetail, lotTemplateDetail.LOT_ATTR_FIELD);
                        if (propertyDetail != null)
                        {
                            string detailValue = Convert.ToString(detailLot == null ? null : propertyDetail.GetValue(detailLot)) ?? string.Empty;
                            if (!lotAttrVals.ContainsKey(detailValue))
                            {
                                lotAttrVals.Add(detailValue, lotTemplateDetail.LOT_ATTR_FIELD);
                            }
                        }
                    }

                    foreach (KeyValuePair<string, string> lotAttrVal in lotAttrVals)
                    {
                        // Example: group G holds class A with TO_LOT_ATTRIBUTE "X" and class B
                        // with "Y"; a lot value "Y" selects B. Every distinct value must match a
                        // class in the group. Otherwise a BusinessException names the field label,
                        // the group id and the value, or the message built through C.R when the
                        // value is empty.
                        var vasClasss3 = vasClasss2.FirstOrDefault(n => n.TO_LOT_ATTRIBUTE == lotAttrVal.Key);
                        if (vasClasss3 == null)
                        {
                            throw new BusinessException(string.Format(C.R("Processor_ManufacturePlanOrder_000001"), C.R(lotAttrVal.Value), groupId, string.IsNullOrEmpty(lotAttrVal.Key) ? C.R("Processor_ManufacturePlanOrder_000002") : lotAttrVal.Key));
                        }
                        results.Add(vasClasss3);
                    }
                }
            }
            else
            {
                results = VasClasssBasic;
            }
            // Sorting by SEQ_NO sets the order in which Generate joins the class ids.
            return results.OrderBy(n => n.SEQ_NO).ToList();
        }

        private List<lot_template_detail> GetLotTemplateHasGroups(List<lot_template_detail> lotTemplateDetails)
        {
            // Only attributes of type "40" or "50", other than SKU_PROPERTY, count here; their
            // LOT_ATTR_VALUE is used as a VAS class group id.
            string[] groupTypes = { "40", "50" };
            return lotTemplateDetails.Where(p => p.LOT_ATTR_FIELD != "SKU_PROPERTY" && groupTypes.Contains(p.LOT_ATTR_TYPE)).ToList();
        }

        /// <summary>
        /// Fetches VAS classes with IS_ACTIVE "Y" and a GROUP_ID in the list through the
        /// configuration client, reading a single page of at most 9999 rows.
        /// </summary>
        private List<VasClassQueryDTO> GetVasClass(List<string> groupIds)
        {
            SearchParameters search = new SearchParameters();
            search.PageInfo = new PageInfo { CurrentPage = 1, PageSize = 9999 };
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = VasClassQueryDTO.Attribute.IS_ACTIVE,
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = "Y"
            });
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = VasClassQueryDTO.Attribute.GROUP_ID,
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                Value = groupIds
            });
            return SCMConfigrationClinet.GetInstance().GetVasClassList(search);
        }
        #endregion
    }
}
