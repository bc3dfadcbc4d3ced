/*
 * Applies partial updates from external input to existing shipping orders, one order at a time.
 * Each order is matched by EXTERNAL_ORDER_ID2 and order type. For each match, the non-null header
 * fields are written to the order, transport, trade partner and UDF tables. Detail lines marked
 * UPDATE are then updated and lines marked NEW are attached, after which a child container
 * recalculates the order status and commits. Every input item adds exactly one SyncResult, so one
 * failing order is reported without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.Model.Models;
using Quantum;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.BasicData;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFCore.EFExTool;
using Autofac;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.ApplicationService;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
        public List<SyncResult> UpdateShippingOrder(List<BRINEZOOrderEditDTO> datas)
        {
            CheckOrderKeys(datas);
            var result = new List<SyncResult>();
            var extorderIds = datas.Select(s => s.EXTERNAL_ORDER_ID2).ToList();
            var shareService = unity.Resolve<IShippingOrderProcessService>();
            var cacheShipData = unity.Resolve<CacheShippingOrderRelatedData>();
            // An item with a blank ORDER_TYPE_SC is matched against orders of this default type,
            // so the default is always added to the queried types.
            var defOrderType = "manufacture";
            var orderTypes = datas.Select(s => s.ORDER_TYPE_SC).Distinct().Where(w => !string.IsNullOrWhiteSpace(w)).ToList();
            orderTypes.Add(defOrderType);
            // One query fetches candidates for every item at once, blocking on the async call.
            // Because ids and types are filtered independently, it can return pairs that no item
            // asked for, and the per-item match below filters those out.
            var sOrders = repo.GetByQueryAsync<shipping_order>(q => extorderIds.Contains(q.EXTERNAL_ORDER_ID2) && orderTypes.Contains(q.ORDER_TYPE_SC)).Result;
            foreach (var item in datas)
            {
                // For item {ID2 "A", type ""}, the match is the order with ID2 "A" of type
                // "manufacture". For item {ID2 "A", type "X"}, only order A of type "X" matches.
                var nowUpdateData = sOrders.FirstOrDefault(f => f.EXTERNAL_ORDER_ID2 == item.EXTERNAL_ORDER_ID2
                        && ((!string.IsNullOrWhiteSpace(item.ORDER_TYPE_SC) && f.ORDER_TYPE_SC == item.ORDER_TYPE_SC) || (string.IsNullOrWhiteSpace(item.ORDER_TYPE_SC) && f.ORDER_TYPE_SC == defOrderType)));
                if (nowUpdateData == null)
                {
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = item.EXTERNAL_ORDER_ID2, ERROR_MSG = "未查询到对应单据" });
                    continue;
                }
                // An item with no detail lines that also fails the helper's check on
                // EXTERNAL_ORDER_ID2 is reported as having nothing to update, and no writes happen
                // for it.
                if ((item.brinezoDetails == null || !item.brinezoDetails.Any()) && !CommonMethod.DTOValueIsNull(item, "EXTERNAL_ORDER_ID2"))
                {
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = item.EXTERNAL_ORDER_ID2, ERROR_MSG = "没有需要更新的信息" });
                    continue;
                }
                // Commits are held back while this order is processed. The finally block resets
                // this state, so every item starts from a clean state whether it succeeds, fails
                // or continues.
                UnitOfWorkWrap.ProhibitCommit();
                try
                {
                    // The cache is registered with this order before the header and detail
                    // updates, which take their order context from it.
                    cacheShipData.Register(nowUpdateData.SHIPPING_ORDER_ID);
                    item.SHIPPING_ORDER_ID = nowUpdateData.SHIPPING_ORDER_ID;
                    // Clearing the key keeps it out of the non-null field lists in
                    // UpdateMianOrder, so the matching key itself is never rewritten. The results
                    // therefore read it from the loaded order instead.
                    item.EXTERNAL_ORDER_ID2 = null;
                    UpdateMianOrder(cacheShipData, item);
                    if (item.brinezoDetails != null && item.brinezoDetails.Any())
                    {
                        // chooseWay is compared case-insensitively. Lines whose value is null or
                        // anything other than NEW or UPDATE are ignored.
                        var newDetail = item.brinezoDetails.Where(w => w.chooseWay?.ToUpper() == "NEW").ToList();
                        var updateDetail = item.brinezoDetails.Where(w => w.chooseWay?.ToUpper() == "UPDATE").ToList();
                        if (updateDetail.Any())
                        {
                            updateDetail.ForEach(f =>
                            {
                                f.SHIPPING_ORDER_ID = nowUpdateData.SHIPPING_ORDER_ID;
                            });
                            UpdateDetail(cacheShipData, updateDetail.Select(s => (ShippingOrderDetailEditDTO)s).ToList());
                        }
                        if (newDetail.Any())
                        {
                            newDetail.ForEach(f =>
                            {
                                f.SHIPPING_ORDER_ID = nowUpdateData.SHIPPING_ORDER_ID;
                                // New lines take the order, external id and owner values from the
                                // loaded order, so whatever the input carries for these fields is
                                // overwritten.
                                f.EXTERNAL_ORDER_ID = nowUpdateData.EXTERNAL_ORDER_ID;
                                f.OWNER_ID = nowUpdateData.OWNER_ID;
                                f.SKU_OWNER_ID = nowUpdateData.SKU_OWNER_ID;
                                // A positive ORDER_QTY is kept. Otherwise the original quantity is
                                // used, so ORDER_QTY 0 with ORIGINAL_QTY 5 becomes 5.
                                if (f.ORDER_QTY > 0)
                                    f.ORDER_QTY = f.ORDER_QTY;
                                else
                                    f.ORDER_QTY = f.ORIGINAL_QTY;
                            });
                            // The shared service is given this order's cache before attaching, so
                            // the new lines are added to this order.
                            shareService.SetRelatedData(cacheShipData);
                            shareService.AttachOrderDetails(newDetail.Select(s => (ShippingOrderDetailEditDTO)s).ToList(), "new");
                        }
                    }
                    // The commit step runs in a warehouse-scoped child container with its own
                    // cache and unit of work. There the order status is recalculated from the data
                    // just written.
                    this.Commit(() =>
                    {
                        using (var scope = UnityTool.GetCreateChildContainer(CommonMethod.GetWh(unity)))
                        {
                            //处理总单信息
                            var childcache = scope.Resolve<CacheShippingOrderRelatedData>();
                            var unitofWork = scope.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                            childcache.Register(nowUpdateData.SHIPPING_ORDER_ID);
                            scope.Resolve<OutboundFunction>().UpdateShippingOrderStatus(scope.WorkContext as IWmsWorkContext, childcache, null, true);
                            // The commit state of the child unit of work is reset before
                            // committing.
                            unitofWork.ResetCommit();
                            unitofWork.Commit();
                        }
                    });
                    // DATA_ID comes from the loaded order because the item's key was cleared
                    // above.
                    result.Add(new SyncResult { IS_OK = "Y", DATA_ID = nowUpdateData.EXTERNAL_ORDER_ID2 });
                }
                catch (Exception ex)
                {
                    // Any exception from the updates, attach or commit is recorded with its
                    // message, and the loop moves to the next item after the finally block runs.
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = nowUpdateData.EXTERNAL_ORDER_ID2, ERROR_MSG = ex.Message });
                    continue;
                }
                finally
                {
                    UnitOfWorkWrap.Reset();
                }
            }
            return result;
        }

        /// <summary>
        /// 更新跨境的发货单总单
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="editDTO"></param>
        private void UpdateMianOrder(CacheShippingOrderRelatedData relatedData, ShippingOrderEditDTO editDTO)
        {
            // Only DTO properties that are non-null and exist on shipping_order are selected,
            // excluding SHIPPING_ORDER_ID. An empty list means the table is left untouched.
            List<string> fields = CommonMethod.GetValueIsNotNullFields<ShippingOrderEditDTO, shipping_order>(editDTO, "SHIPPING_ORDER_ID");
            List<string> hdFields;
            if (fields.Any())
            {
                var order = new shipping_order();
                // A blank entity is filled with just the selected fields, so the batch update
                // writes those columns and leaves the others unchanged.
                order.Extend(editDTO, null, false, null, fields.ToArray());
                UnitOfWorkWrap.BatchUpdate(new DynamicSearch.Model.QueryModel
                {
                    Items = new List<DynamicSearch.Model.ConditionItem> { new DynamicSearch.Model.ConditionItem {
                     // Every row belonging to this order is updated. The same filter is used for
                     // each of the four tables.
                     Field = "SHIPPING_ORDER_ID",
                     Method = DynamicSearch.Model.QueryMethod.EqualTo,
                     Value = relatedData.OrderId
                    } }
                }, order);
            }
            //获取shipping_transport有效数据
            var sheipGasList = CommonMethod.GetValueIsNotNullFields<ShippingOrderEditDTO, shipping_transport>(editDTO, "SHIPPING_ORDER_ID");
            // The same select-copy-update pattern is repeated for the transport, trade partner and
            // UDF tables. Each table is written only when the DTO carries at least one of its
            // columns.
            if (sheipGasList.Any())
            {
                var order = new shipping_transport();
                order.Extend(editDTO, null, false, null, sheipGasList.ToArray());
                UnitOfWorkWrap.BatchUpdate(new DynamicSearch.Model.QueryModel
                {
                    Items = new List<DynamicSearch.Model.ConditionItem> { new DynamicSearch.Model.ConditionItem {
                     Field = "SHIPPING_ORDER_ID",
                     Method = DynamicSearch.Model.QueryMethod.EqualTo,
                     Value = relatedData.OrderId
                    } }
                }, order);
            }
            // 贸易伙伴
            hdFields = CommonMethod.GetValueIsNotNullFields<ShippingOrderEditDTO, shipping_trade_partner>(editDTO, "SHIPPING_ORDER_ID");
            if (hdFields.Any())
            {
                var order = new shipping_trade_partner();
                order.Extend(editDTO, null, false, null, hdFields.ToArray());
                UnitOfWorkWrap.BatchUpdate(new DynamicSearch.Model.QueryModel
                {
                    Items = new List<DynamicSearch.Model.ConditionItem> { new DynamicSearch.Model.ConditionItem {
                     Field = "SHIPPING_ORDER_ID",
                     Method = DynamicSearch.Model.QueryMethod.EqualTo,
                     Value = relatedData.OrderId
                    } }
                }, order);
            }
            //用户自定义
            hdFields = CommonMethod.GetValueIsNotNullFields<ShippingOrderEditDTO, shipping_udf>(editDTO, "SHIPPING_ORDER_ID");
            if (hdFields.Any())
            {
                var order = new shipping_udf();
                order.Extend(editDTO, null, false, null, hdFields.ToArray());
                UnitOfWorkWrap.BatchUpdate(new DynamicSearch.Model.QueryModel
                {
                    Items = new List<DynamicSearch.Model.ConditionItem> { new DynamicSearch.Model.ConditionItem {
                     Field = "SHIPPING_ORDER_ID",
                     Method = DynamicSearch.Model.QueryMethod.EqualTo,
                     Value = relatedData.OrderId
                    } }
                }, order);
            }
        }

    }
}
