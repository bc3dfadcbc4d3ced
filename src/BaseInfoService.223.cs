/*
 * Turns shipped order lines into inventory history rows and reads pick data from the shipping pick
 * view. ShipCreatInventoryHistory loads the related pick lots, order lines, owners and lot
 * attributes in four batch queries. It then builds one history row per shipped line, inserts them
 * in one batch, flags the matching shipping orders for billing and commits once at the end.
 * SearchPicks is the shared query behind the LPN pick methods, which group its rows or pass them
 * to a validation. The remaining helpers build search parameters or delegate to LoadOrderService
 * and SkuPackService, each constructed with the same unity container.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using AutoMapper;
using Dapper;
using MySqlConnector;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.AppModel;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ViewModel.Unification.BaseInfo;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.LoadOrderAfterAction;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using static Dapper.SqlMapper;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Enum;
using Newtonsoft.Json.Linq;
using SCM.WMS7.DTO.BaseInfo.Put;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using SCM.Contract.WebApi;
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.WebUI.AuthN;
using Quantum.FrameWorkCore.Helpers;
using SCM.WMS7.Contract.WMS;
using SCM.WMS7.DTO.ConvertValueExtend;
using SCM.WMS7.DTO.RequestModel;
using SCM.WMS7.DTO.ResponseModel;
using SCM.WMS7.Service.Services.PutawayRulesProcess;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        // 创建出库历史数据
        public void ShipCreatInventoryHistory(List<ShippingDetailHistoryQueryDTO> shippingDetails)
        {
            // Volume threshold: only a TOTAL_VOLUME above this value replaces the default of 1 in
            // the volume-to-weight comparison below.
            int re = 1;
            // Distinct keys let the four lookups below run as one IN query each, so the loop only
            // searches lists in memory instead of querying per line.
            List<string> shipids = shippingDetails.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            List<decimal?> shiplines = shippingDetails.Select(x => x.ORDER_LINE_ID).Distinct().ToList();
            List<string> ownerids = shippingDetails.Select(x => x.OWNER_ID).Distinct().ToList();
            List<string> lots = shippingDetails.Select(x => x.LOT).Distinct().ToList();
            var crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            var sls = crudRepositoryBase.GetByQuery<shipping_detail_lot>(x => shipids.Contains(x.SHIPPING_ORDER_ID) && shiplines.Contains(x.LINE_ID));
            var sodls = crudRepositoryBase.GetByQuery<shipping_order_detail>(x => shipids.Contains(x.SHIPPING_ORDER_ID) && shiplines.Contains(x.LINE_ID));
            var owls = crudRepositoryBase.GetByQuery<owner>(x => ownerids.Contains(x.OWNER_ID));
            var lotls = crudRepositoryBase.GetByQuery<lot_attribute>(x => lots.Contains(x.LOT));
            List<inventory_history> invhiss = new List<inventory_history>();

            foreach (ShippingDetailHistoryQueryDTO item in shippingDetails)
            {
                inventory_history invhis = new inventory_history();

                // Lines without a shipped date produce no history row at all, and their orders are
                // not flagged for billing.
                if (item.SHIPPED_DATE != null)
                {
                    invhis.INV_DAY = item.SHIPPED_DATE.Value.ToString("yyyy-MM-dd");
                    // Convert.ToDecimal turns a null value into 0, so an unknown owner or an empty
                    // FREE_STORAGE_DAYS means no free days.
                    decimal freestoragedays = Convert.ToDecimal(owls.FirstOrDefault(x => x.OWNER_ID == item.OWNER_ID)?.FREE_STORAGE_DAYS);
                    shipping_detail_lot sls1 = sls.FirstOrDefault(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.LINE_ID == item.ORDER_LINE_ID);
                    lot_attribute lotls1 = lotls.FirstOrDefault(x => x.LOT == item.LOT);
                    DateTime? receiptday = lotls1?.RECEIPT_DATE;
                    shipping_order_detail sodls1 = sodls.FirstOrDefault(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.LINE_ID == item.ORDER_LINE_ID);
                    // Copies every property whose name contains LOT_ATTR from the pick lot row to
                    // the history row by name. This needs a pick lot row for the order and line,
                    // and a property of the same name on inventory_history. LOT_ATTR03 is read
                    // from the copied value further down.
                    foreach (PropertyInfo lotitem in sls1.GetType().GetProperties().Where(x => x.Name.Contains("LOT_ATTR")).ToList())
                    {
                        PropertyInfo ls = invhis.GetType().GetProperties().FirstOrDefault(x => x.Name == lotitem.Name);
                        object os = lotitem.GetValue(sls1);
                        ls.SetValue(invhis, os);
                    }

                    // INV_DAYS stays unset unless both dates are real. The count is inclusive, so
                    // the receipt day counts as day one. Example with 7 free days: shipped 20 days
                    // after receipt gives 21 days, (21-7)/7 = 2 weeks. Shipped 22 days after gives
                    // 23 days, 16/7 = 2.29, rounded up to 3 weeks.
                    if (item.SHIPPED_DATE != null && item.SHIPPED_DATE != DateTime.MinValue && receiptday != null && receiptday != DateTime.MinValue)
                    {
                        TimeSpan? days = item.SHIPPED_DATE - receiptday;
                        if (days.Value.Days + 1 <= freestoragedays)
                        {
                            invhis.INV_DAYS = 0;
                        }
                        else
                        {
                            invhis.INV_DAYS = Math.Ceiling((days.Value.Days + 1 - freestoragedays) / 7);
                        }
                    }

                    // INV_UDF1 holds the billable quantity as text. A zero volume short-circuits
                    // to "0", and the LPN and weight checks are skipped.
                    if (sodls1.TOTAL_VOLUME == 0)
                    {
                        invhis.INV_UDF1 = "0";
                    }
                    else
                    {
                        // An LPN whose first two characters are both ASCII letters is treated as
                        // loose cargo and is multiplied by LOT_ATTR03. LPN_ID must have at least
                        // two characters to be indexed here.
                        bool isFreeLpn = ((item.LPN_ID[0] >= 'A' && item.LPN_ID[0] <= 'Z') ||
                                          (item.LPN_ID[0] >= 'a' && item.LPN_ID[0] <= 'z')) &&
                                         ((item.LPN_ID[1] >= 'A' && item.LPN_ID[1] <= 'Z') ||
                                          (item.LPN_ID[1] >= 'a' && item.LPN_ID[1] <= 'z'));
                        decimal decimalLot;
                        // Volumes of 1 or less are compared as 1. Only the comparison uses this
                        // floor; the stored value below is always the raw TOTAL_VOLUME.
                        decimal volweight = 1;
                        if (sodls1.TOTAL_VOLUME > re)
                        {
                            volweight = Convert.ToDecimal(sodls1.TOTAL_VOLUME);
                        }

                        // Volume divided by 6000 gives a volumetric weight to compare with the
                        // gross weight. Example: a volume of 12000 gives 2, and against a gross
                        // weight of 1.5 the volume branch is taken, so INV_UDF1 becomes "12000".
                        // The lifted comparison is false when the right side is null, which
                        // selects the weight branch.
                        decimal volweightWgt = volweight / 6000;
                        if (volweightWgt >= sodls1?.TOTAL_GROSS_WGT)
                        {
                            if (isFreeLpn)
                            {
                                if (decimal.TryParse(invhis.LOT_ATTR03, out decimalLot))
                                {
                                    invhis.INV_UDF1 = (sodls1.TOTAL_VOLUME * decimalLot)
                                        .ToString();
                                }
                                else
                                {
                                    // The exception aborts the whole call before BatchInsert, so
                                    // no row of this batch is inserted and no order is flagged.
                                    throw new BusinessException(("散货LPN" + item.LPN_ID + "对应的批次属性3" +
                                                                 invhis.LOT_ATTR03 + "转化decimal类型失败").R());
                                }
                            }
                            else
                            {
                                invhis.INV_UDF1 = sodls1.TOTAL_VOLUME.ToString();
                            }
                        }
                        else
                        {
                            if (isFreeLpn)
                            {
                                if (decimal.TryParse(invhis.LOT_ATTR03, out decimalLot))
                                {
                                    invhis.INV_UDF1 = (sodls1.TOTAL_GROSS_WGT * decimalLot).ToString();
                                }
                                else
                                {
                                    throw new BusinessException(("散货LPN" + item.LPN_ID + "对应的批次属性3" +
                                                                 invhis.LOT_ATTR03 + "转化decimal类型失败").R());
                                }
                            }
                            else
                            {
                                invhis.INV_UDF1 = sodls1.TOTAL_GROSS_WGT.ToString();
                            }
                        }
                        
                    }

                    // Each history row gets a fresh GUID, and its quantity and totals come from
                    // the shipped line and its order line.
                    invhis.GUID = Guid.NewGuid().ToString();
                    invhis.OWNER_ID = item.OWNER_ID;
                    invhis.SKU_ID = item.SKU_ID;
                    invhis.SKU_NAME = item.SKU_NAME;
                    invhis.LPN_ID = item.LPN_ID;
                    invhis.CASE_ID = item.CASE_ID;
                    invhis.INV_QTY = item.SHIPPED_QTY;
                    invhis.TOTAL_GROSS_WEIGHT = sodls1.TOTAL_GROSS_WGT;
                    invhis.TOTAL_VOLUME = sodls1.TOTAL_VOLUME;
                    invhis.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                    CommonMethod.ConvertNULL(invhis);
                    AutoFillModelData(invhis);
                    invhiss.Add(invhis);
                }
            }

            // Orders are flagged only after the insert. shipidlist can hold repeats, which the IN
            // query absorbs, so each order is updated once.
            crudRepositoryBase.BatchInsert(invhiss.ToArray());
            List<string> shipidlist = invhiss.Select(x => x.SHIPPING_ORDER_ID).ToList();
            var shipOrders = crudRepositoryBase.GetByQuery<shipping_order>(x => shipidlist.Contains(x.SHIPPING_ORDER_ID));
            foreach (var shiporder in shipOrders)
            {
                shiporder.IS_BILLING = "Y";
                shiporder.UPDATED_DATE = DateTime.Now;
                crudRepositoryBase.Update(shiporder);
            }
            // A single commit after the insert and all order updates.
            _unitofWork.Commit(true);
        }

        public List<LoadOrderDetailQueryDTO> GetLoadOrderDetails(SearchParameters queryparameters)
        {
            // Reuses this service's unity container, so the load order query runs with the same
            // resolved dependencies.
            LoadOrderService loadOrderService = new LoadOrderService(unity);
            return loadOrderService.GetLoadOrderDetailDto(queryparameters);
        }

        private SearchParameters GenerateLoadOrderSearchParam(string vinNumber)
        {
            // A page size of 1 limits the result to one load order with this VIN whose status is
            // New, PartLoad or Load. The VIN condition sets no Method and so uses QueryMethod's
            // default.
            var searchParameters = new SearchParameters
            {
                PageInfo = new PageInfo { PageSize = 1 },
                QueryModel = new QueryModel
                {
                    Items = new List<ConditionItem>
                    {
                        new ConditionItem { Field = "VIN_NUMBER", Value = vinNumber },
                        new ConditionItem
                        {
                            Field = "LOAD_STATUS", Method = QueryMethod.In,
                            Value = new[]
                            {
                                LoadOrderStatus.New.ToString(), LoadOrderStatus.PartLoad.ToString(),
                                LoadOrderStatus.Load.ToString()
                            }
                        },
                    }
                }
            };
            return searchParameters;
        }

        private SearchParameters BuildPickIdSearchParameters(List<string> pickIds)
        {
            // The page size of 9999 caps how many picks one call can return for the given pick
            // ids.
            return new SearchParameters
            {
                PageInfo = new PageInfo { PageSize = 9999 },
                QueryModel = new QueryModel
                {
                    Items = new List<ConditionItem>
                        { new ConditionItem() { Field = "PICK_ID", Method = QueryMethod.In, Value = pickIds } }
                }
            };
        }

        public List<ShippingPickByLPNDTO> SearchPickGroupBySku(string lpn, string packLevel, string tolpnid)
        {
            var rt = new List<ShippingPickByLPNDTO>();
            // Rows come back sorted by LOT and limited to statuses from New up to PartShipped. A
            // null or empty tolpnid is dropped inside SearchPicks, so it adds no filter.
            List<ShippingPickDetailQueryDTO> result = SearchPicks(new List<string> { lpn }, null,
                "LOT", new List<int>
                {
                    OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.PartPicked,
                    OrderStatus.Picked, OrderStatus.PartShipped
                },new List<string>{tolpnid});
            if (result.Count > 0)
            {
                // One DTO per SKU, produce date and expire date. The first row, the lowest LOT
                // after sorting, supplies the shared fields, and groups keep the order in which
                // their first row appears.
                foreach (var item in result.GroupBy(n => new { n.SKU_ID, n.PRODUCE_DATE, n.EXPIRE_DATE }))
                {
                    var item1 = item.First();
                    var dto = new ShippingPickByLPNDTO
                    {
                        OWNER_ID = item1.OWNER_ID,
                        SKU_OWNER_ID = item1.SKU_OWNER_ID,
                        SKU_ID = item1.SKU_ID,
                        SKU_NAME = item1.SKU_NAME,
                        LPN_ID = item1.LPN_ID,
                        PACK_ID = item1.PACK_ID,
                        PACK_QTY = 1,
                        RECEIVED_QTY = item.Sum(n => n.ALLOCATED_QTY + n.PICKED_QTY),
                        DISTRIBUTED_QTY = item.Sum(n => n.PICKED_QTY),
                        PRODUCE_DATE = item1.PRODUCE_DATE,
                        EXPIRE_DATE = item1.EXPIRE_DATE,
                        SHIPPING_ORDER_ID_LIST = item.Select(n => n.SHIPPING_ORDER_ID).ToList(),
                        TO_LPN_ID = item1.TO_LPN_ID
                    };
                    // Without a pack level, quantities are reported per single unit (PACK_QTY 1).
                    if (!string.IsNullOrEmpty(packLevel))
                    {
                        dto.PACK_QTY = GetPackQty(item1.PACK_ID, packLevel);
                    }
                    rt.Add(dto);
                }
            }
            return rt;
        }

        public void PickDistributeByLpns(string lpn, IValidation validation = null, string toLpnId = null)
        {
            // Unlike SearchPickGroupBySku, this applies no status filter or ordering. The view
            // rows are mapped to shipping_pick_detail entities only to be handed to the
            // validation.
            var shippickdetails =
                WmsAutoMapper.Mapper.Map<List<ShippingPickDetailQueryDTO>, List<shipping_pick_detail>>(
                    SearchPicks(new List<string> { lpn }, null, null, null,new List<string>{toLpnId}));
            // validation has a default of null; when it is omitted no validation runs.
            validation?.Valid(shippickdetails);
        }

        /// <summary>
        /// 按LPN查询拣货明细: lpns / skuIds / status / toLpns 为空时不过滤该项, orderBy 为排序字段名(如 "LOT")
        /// </summary>
        private List<ShippingPickDetailQueryDTO> SearchPicks(List<string> lpns, List<string> skuIds, string orderBy, List<int> status, List<string> toLpns)
        {
            // AsNoTracking: the rows are only read and mapped to DTOs, so the context does not
            // track them.
            var query = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.v_shipping_pick_list);
            if (lpns != null && lpns.Count > 0)
                query = query.Where(w => lpns.Contains(w.LPN_ID));
            if (skuIds != null && skuIds.Count > 0)
                query = query.Where(w => skuIds.Contains(w.SKU_ID));
            if (status != null && status.Count > 0)
                query = query.Where(w => status.Contains(w.ORDER_STATUS_SC));
            // Null and empty entries are removed first, so a list holding only a null target LPN
            // adds no condition.
            var toLpnIds = toLpns?.Where(w => !string.IsNullOrEmpty(w)).ToList();
            if (toLpnIds != null && toLpnIds.Count > 0)
                query = query.Where(w => toLpnIds.Contains(w.TO_LPN_ID));
            if (!string.IsNullOrEmpty(orderBy))
                query = query.OrderBy(o => Microsoft.EntityFrameworkCore.EF.Property<object>(o, orderBy));
            return WmsAutoMapper.Mapper.Map<List<v_shipping_pick_list>, List<ShippingPickDetailQueryDTO>>(query.ToList());
        }

        /// <summary>
        /// 包装在该包装级别的换算数量, 没有该级别时为0
        /// </summary>
        private decimal GetPackQty(string packId, string packLevel)
        {
            // Init loads the packages for packId. The detail list it yields is passed to the
            // overload that picks the quantity for packLevel.
            var skuPackService = new SkuManage.SkuPackService(unity);
            skuPackService.Init(packId);
            return GetPackQty(skuPackService.GetPackDetailsByID(), packLevel);
        }
    }
}
