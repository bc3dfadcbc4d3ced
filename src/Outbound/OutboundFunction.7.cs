/*
 * Confirms a pick for one allocated pick-detail line and carries the picked quantity through every
 * record that depends on it. ExecutePickInfo first loads and checks the pick line, its shipping
 * order and the order line, and runs the shipping-rule check. It then adds the quantity to the
 * pick line, or splits off a new pick line when a partial pick goes to another destination. Next
 * it spreads the quantity over matching stock-up lines and writes the pick line through a
 * database-specific SQL service. Finally it moves the quantity from allocated to picked on the
 * order line, records the inventory transaction, runs the inventory procedure under the caller's
 * unit of work and clears two LPN fields.
 */
using Autofac;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using Quantum.FrameWorkCore.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExceptionEx.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Common.Execel.Model;
using SCM.Contract.WebApi;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.AutoCreate;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.EnumCollection;
using SCM.WMS7.DTO.EnumWMS;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Out;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.DTO.ScmData;
using SCM.WMS7.DTO.Shipping;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AutoCreate;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Dapper;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库业务事物的方法
    /// </summary>
    public partial class OutboundFunction : BaseService
    {


        /// <summary>
        /// Only item's PICK_ID, SHIPPING_ORDER_ID, ORDER_LINE_ID, ALLOCATED_QTY, destination
        /// fields, LOT, WH_ID and replace ratio are read; the stored pick line is reloaded by id.
        /// ALLOCATED_QTY on item is the quantity being picked now. A failed check throws
        /// BusinessException before anything is written.
        /// </summary>
        public SyncResult ExecutePickInfo(Quantum.Framework.IWmsWorkContext unity,
     UnitOfWork<scmwmsContext> _unitofWork,
     shipping_pick_detail item,
     string userID,
     WHConfigQueryDTO wh = null,
     bool isNotCheck = false)
        {
            // The list only ever holds one result, and that result is returned.
            var syncResults = new List<SyncResult>();
            var shippingOrderCRUD = unity.Resolve<CrudRepository<shipping_order>>();
            var shippingOrderDetailCRUD = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var stockupmodel = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            var invTransCRUD = unity.Resolve<CrudRepository<inv_trans>>();
            var crud = unity.Resolve<WMSCrudRepository>();
            var lot_attrCRUD = unity.Resolve<CrudRepository<lot_attribute>>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            OutboundCommonMethod outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            InvTransRecord invTransRecord = unity.Resolve<InvTransRecord>();

            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "获取分配信息"));
            // The stored pick line is the source of truth for quantities and locations; item is
            // treated as the request.
            var pickmodel = crud.GetByID<shipping_pick_detail>(item.PICK_ID);
            if (pickmodel == null)
            {
                throw new BusinessException(C.R("Outbound_000206"));
            }
            // A line with nothing left allocated cannot be picked, so zero or negative remaining
            // allocation throws.
            if (CommonMethod.GetDecValue(pickmodel.ALLOCATED_QTY) <= 0)
            {
                throw new BusinessException(C.R("Outbound_000207"));
            }

            var shippingmodel = shippingOrderCRUD.GetByID(item.SHIPPING_ORDER_ID);
            if (shippingmodel == null) throw new BusinessException(C.R("Outbound_000157"));

            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "验证订单状态"));

            // Cancelled or closed orders, and orders flagged IS_CANCEL = "Y", are rejected before
            // any quantity changes.
            if (shippingmodel.ORDER_STATUS_SC == CommonStatus.Cancelled || shippingmodel.ORDER_STATUS_SC == CommonStatus.Closed)
                throw new BusinessException(C.R("Outbound_000208"));
            if (shippingmodel.IS_CANCEL == "Y")
            {
                throw new BusinessException(C.R("订单已取消,不能拣货"));
            }

            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "获取订单明细"));
            var shippingDetailmodel = shippingOrderDetailCRUD.GetByID(item.SHIPPING_ORDER_ID, item.ORDER_LINE_ID);
            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "出库规则验证"));
            // A non-empty string from the rule check is used as the error message; an empty or
            // null result means the pick may go on.
            var stackupRuleResult = outboundCommonMethod.ShippingRuleCheck(shippingDetailmodel, "Pick", unity, pickmodel);
            if (!string.IsNullOrEmpty(stackupRuleResult)) throw new BusinessException(stackupRuleResult);

            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "获取备货信息"));
            List<shipping_stockup_detail> stockupList = null;

            // Stock-up lines are gathered only when the pick line's SKU equals the order line's
            // SKU, and only those with status 10 or 20 at the pick's source LOC. If the SKUs
            // differ the list is empty and the whole stock-up section is skipped.
            if (pickmodel.SKU_ID == shippingDetailmodel.SKU_ID)
                stockupList = stockupmodel.GetByQuery(q => q.SHIPPING_ORDER_ID == pickmodel.SHIPPING_ORDER_ID
                        && q.ORDER_LINE_ID == pickmodel.ORDER_LINE_ID
                        && new int[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC)
                        && q.LOC == pickmodel.LOC).ToList();
            else
                stockupList = new List<shipping_stockup_detail>();

            // The order status check is skipped when the caller passes isNotCheck, or when
            // PICK_UDF10 holds the text of OrderStatus.Shipped.
            if (!isNotCheck && OrderStatus.Shipped.ToString() != pickmodel.PICK_UDF10)
            {
                CheckShippingOrderStatus(unity, pickmodel.SHIPPING_ORDER_ID, OrderOptionStep.Pick, false, false, null, true, null, null, true);
            }

            var curPickQty = CommonMethod.GetDecValue(item.ALLOCATED_QTY);
            // lastPickQty is passed to PickUpdateShippingPickDetail next to curPickQty. It equals
            // curPickQty whenever the quantity is added to the existing line, and 0 when a split
            // line takes it.
            decimal lastPickQty = 0;
            // Starts as the same object as pickmodel; it only points to a different record when
            // the pick is split below. The inventory transaction and procedure use this reference.
            var newPickmodel = pickmodel;
            CacheManager.GetCache();
            var tabletOperationDeviceType = SessionEx.NewInstanceEachCall.GetSession<string>("OPERATION_DEVICE_TYPE");

            // First pick on the line: the requested destination is copied onto the line without
            // comparison, so later picks are compared against it.
            if (pickmodel.PICKED_QTY == 0)
            {
                pickmodel.TO_LPN_ID = item.TO_LPN_ID;
                pickmodel.TO_CASE_ID = item.TO_CASE_ID;
                pickmodel.TO_LOC = item.TO_LOC;
                pickmodel.PICKED_QTY = CommonMethod.GetDecPlus(pickmodel.PICKED_QTY, curPickQty);
                lastPickQty = curPickQty;
            }
            else if (pickmodel.ALLOCATED_QTY > curPickQty)
            {
                if (pickmodel.TO_LPN_ID != item.TO_LPN_ID ||
                    pickmodel.TO_CASE_ID != item.TO_CASE_ID ||
                    pickmodel.TO_LOC != item.TO_LOC
                   )
                {
                    newPickmodel = CommonMethod.MapData<shipping_pick_detail, shipping_pick_detail>(pickmodel, new shipping_pick_detail());
                    newPickmodel.PICK_ID = nextNumGenService.GenNextNumStr("SHIPPING_PICK_DETAIL");
                    newPickmodel.TO_LPN_ID = item.TO_LPN_ID;
                    newPickmodel.TO_CASE_ID = item.TO_CASE_ID;
                    // A blank requested TO_LOC is filled from GetPickToLoc for the source LOC.
                    newPickmodel.TO_LOC = string.IsNullOrEmpty(item.TO_LOC) ? outboundCommonMethod.GetPickToLoc(pickmodel.LOC, unity, false) : item.TO_LOC;
                    newPickmodel.ALLOCATED_QTY = 0;
                    newPickmodel.PICKED_QTY = curPickQty;
                    newPickmodel.ORDER_STATUS_SC = OrderStatus.Picked;
                    newPickmodel.PICKED_BY = userID;
                    newPickmodel.PICKED_DATE = DateTime.Now;
                    newPickmodel.OPERATION_DEVICE_TYPE = tabletOperationDeviceType;

                    AutoFillModelData(newPickmodel);
                    crud.Insert(newPickmodel);
                    LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "新增拣货明细"));

                    // The original line's PICKED_QTY is not increased in the split case, so its
                    // increment is reported as 0.
                    lastPickQty = 0;

                }
                else
                {
                    pickmodel.PICKED_QTY = CommonMethod.GetDecPlus(pickmodel.PICKED_QTY, curPickQty);
                    lastPickQty = curPickQty;
                }
            }
            else
            {
                pickmodel.PICKED_QTY = CommonMethod.GetDecPlus(pickmodel.PICKED_QTY, curPickQty);
                lastPickQty = curPickQty;

            }

            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "更新备货信息"));
            //循环放到此处，因为修改拣货数量后排序会不一样了
            decimal? curpickqty = curPickQty;
            decimal? stockupLineId = null;
            if (stockupList.Any())
            {
                // With one candidate stock-up line there is nothing to choose, so the
                // tracking-field match is done only for two or more.
                if (stockupList.Count > 1)
                {
                    var stockupRuleId = string.Empty;
                    var attrModel = crud.Get<lot_attribute>(g => g.LOT == item.LOT);
                    // The stock-up rule comes from the sku_rule of the SKU owner, using OWNER_ID
                    // when SKU_OWNER_ID is empty. When that gives no rule, the order line owner's
                    // rule is used.
                    var skuOwnerId = string.IsNullOrEmpty(shippingDetailmodel.SKU_OWNER_ID) ? shippingDetailmodel.OWNER_ID : shippingDetailmodel.SKU_OWNER_ID;
                    var skurule = crud.Get<sku_rule>(q => q.OWNER_ID == skuOwnerId && q.SKU_ID == shippingDetailmodel.SKU_ID);
                    if (skurule != null && !string.IsNullOrEmpty(skurule.STOCKUP_RULE_ID))
                    {
                        stockupRuleId = skurule.STOCKUP_RULE_ID;
                    }
                    if (string.IsNullOrEmpty(stockupRuleId))
                    {
                        var owner = crud.Get<owner>(q => q.OWNER_ID == shippingDetailmodel.OWNER_ID);
                        if (owner != null)
                        {
                            stockupRuleId = owner.STOCKUP_RULE_ID;
                        }
                    }
                    // Only fields flagged IS_STOCKUP_TRACKING = "Y" take part in matching. These
                    // are property names looked up on the pick line and then on the lot attribute.
                    var stockupRuleDetailFields = crud.GetQueryableByQuery<stockup_rule_detail>(q => q.STOCKUP_RULE_ID == stockupRuleId && q.IS_STOCKUP_TRACKING == "Y").Select(s => s.FIELD_ID).ToList();
                    if (stockupRuleDetailFields != null && stockupRuleDetailFields.Any())
                    {
                        QueryModel shippingPickQueryModel = new QueryModel();
                        foreach (var cp in typeof(shipping_pick_detail).GetProperties().Where(propertyInfo => stockupRuleDetailFields.Contains(propertyInfo.Name)).ToList())
                        {
                            var value = string.Empty;
                            // The value is compared as a string. Date properties turn it back into
                            // DateTime so the condition compares typed values.
                            if (cp.GetValue(pickmodel, null) != null)
                            {
                                if (!string.IsNullOrEmpty(cp.GetValue(pickmodel, null)?.ToString()))
                                {
                                    value = cp.GetValue(pickmodel, null)?.ToString();
                                }
                            }

                            if (!string.IsNullOrEmpty(value))
                            {
                                if (cp.PropertyType == typeof(DateTime?) || cp.PropertyType == typeof(DateTime))
                                {
                                    shippingPickQueryModel.Items.Add(new ConditionItem(cp.Name, QueryMethod.EqualTo, Convert.ToDateTime(value)));
                                }
                                else
                                {
                                    shippingPickQueryModel.Items.Add(new ConditionItem(cp.Name, QueryMethod.EqualTo, value));
                                }
                            }
                            else
                            {
                                // An empty date field must match null. An empty non-date field
                                // must match null or the empty string, hence two conditions
                                // sharing the field's OrGroup.
                                if (cp.PropertyType == typeof(DateTime?) || cp.PropertyType == typeof(DateTime))
                                {
                                    shippingPickQueryModel.Items.Add(new ConditionItem(cp.Name, QueryMethod.EqualTo, null));
                                }
                                else
                                {
                                    //拣货单上为空，查询需为空
                                    shippingPickQueryModel.Items.Add(new ConditionItem { Field = cp.Name, Method = QueryMethod.EqualTo, Value = null, OrGroup = cp.Name });
                                    shippingPickQueryModel.Items.Add(new ConditionItem { Field = cp.Name, Method = QueryMethod.EqualTo, Value = string.Empty, OrGroup = cp.Name });
                                }
                            }
                        }

                        // A field already taken from the pick line is not added again from the lot
                        // attribute, so the pick line's value wins when both have it.
                        var fields = shippingPickQueryModel.Items.Select(s => { return s.Field; }).ToList();
                        foreach (var cp in typeof(lot_attribute).GetProperties().Where(propertyInfo => stockupRuleDetailFields.Contains(propertyInfo.Name)).ToList().Where(w => !fields.Contains(w.Name)))
                        {
                            var value = string.Empty;
                            if (cp.GetValue(attrModel, null) != null)
                            {
                                if (!string.IsNullOrEmpty(cp.GetValue(attrModel, null)?.ToString()))
                                {
                                    value = cp.GetValue(attrModel, null)?.ToString();
                                }
                            }

                            if (!string.IsNullOrEmpty(value))
                            {

                                if (cp.PropertyType == typeof(DateTime?) || cp.PropertyType == typeof(DateTime))
                                {
                                    shippingPickQueryModel.Items.Add(new ConditionItem(cp.Name, QueryMethod.EqualTo, Convert.ToDateTime(value)));
                                }
                                else
                                {
                                    shippingPickQueryModel.Items.Add(new ConditionItem(cp.Name, QueryMethod.EqualTo, value));
                                }
                            }
                            else
                            {
                                if (cp.PropertyType == typeof(DateTime?) || cp.PropertyType == typeof(DateTime))
                                {
                                    shippingPickQueryModel.Items.Add(new ConditionItem(cp.Name, QueryMethod.EqualTo, null));
                                }
                                else
                                {
                                    shippingPickQueryModel.Items.Add(new ConditionItem { Field = cp.Name, Method = QueryMethod.EqualTo, Value = null, OrGroup = cp.Name });
                                    shippingPickQueryModel.Items.Add(new ConditionItem { Field = cp.Name, Method = QueryMethod.EqualTo, Value = string.Empty, OrGroup = cp.Name });
                                }
                            }
                        }

                        // The conditions filter the in-memory list. If nothing matches, the
                        // unfiltered list is kept so the quantity is still spread somewhere.
                        var stockupList2 = stockupList.AsQueryable().Where(shippingPickQueryModel).ToList();
                        if (stockupList2.Any())
                        {
                            stockupList = stockupList2;
                        }

                    }
                }


                // t counts down so the loop can tell when it reaches the last stock-up line.
                var t = stockupList.Count;
                foreach (var item2 in stockupList)
                {
                    t--;
                    // Reading GetDecReduce as a difference and GetDecPlus as a sum: lines with
                    // STOCKUP 5/PICKED 2 and STOCKUP 4/PICKED 0 and a pick of 6. Line one has room
                    // for 3, so it fills to 5 and 3 remain. Line two takes 3 and becomes 4/3.
                    var sl = CommonMethod.GetDecReduce(item2.STOCKUP_QTY, item2.PICKED_QTY);
                    if (sl > curpickqty)
                    {
                        item2.PICKED_QTY = CommonMethod.GetDecPlus(item2.PICKED_QTY, curpickqty);
                        curpickqty = 0;
                    }
                    else
                    {
                        item2.PICKED_QTY = item2.STOCKUP_QTY;
                        curpickqty = CommonMethod.GetDecReduce(curpickqty, sl);
                    }

                    // When the last line is reached and quantity is still left, all of it goes
                    // onto that line, which can push its PICKED_QTY above STOCKUP_QTY. Example: a
                    // single line with room 3 and a pick of 10 ends at STOCKUP + 7.
                    if (t == 0) //最后一条 且还有余部
                    {
                        if (curpickqty > 0)
                        {
                            item2.PICKED_QTY = CommonMethod.GetDecPlus(item2.PICKED_QTY, curpickqty);
                        }
                    }

                    // Status follows the line's quantities after this pick: fully covered, partly
                    // picked, or nothing picked yet.
                    if (item2.STOCKUP_QTY <= item2.PICKED_QTY) //拣货数量>=备货单备货数量
                    {
                        item2.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                    }
                    else if (item2.STOCKUP_QTY > item2.PICKED_QTY && item2.PICKED_QTY > 0) //备货单备货数量>拣货数量，且拣货数量>0
                    {
                        item2.STOCKUP_STATUS_SC = OrderStockupStatus.PartStockup;
                    }
                    else if (item2.STOCKUP_QTY > 0 && item2.PICKED_QTY == 0) //备货数量大于0
                    {
                        item2.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                    }
                    AutoFillModelData(item2);
                    stockupmodel.Update(item2);

                    // Lines after the one that used up the pick are left untouched. With a pick of
                    // 0 only the first line is updated.
                    if (curpickqty == 0)
                    {
                        break;
                    }
                }
                // The first line of the list, after any filtering, is the one linked to the pick
                // line, even when later lines also received quantity.
                stockupLineId = stockupList.First().LINE_ID;
            }

            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "赋值拣货目标仓"));
            if (string.IsNullOrEmpty(pickmodel.TO_LOC))
            {
                pickmodel.TO_LOC = outboundCommonMethod.GetPickToLoc(pickmodel.LOC, unity, false);
            }
            // Allocation drops by the picked quantity on the original line in every branch,
            // including the split one.
            pickmodel.ALLOCATED_QTY = CommonMethod.GetDecReduce(pickmodel.ALLOCATED_QTY, curPickQty);
            pickmodel.ORDER_STATUS_SC = outboundCommonMethod.GetShippingPickdetailStatus(item.PICK_ID, unity, pickmodel);
            // Picker and pick time are stamped only when the derived status moved away from New.
            if (pickmodel.ORDER_STATUS_SC != ShippingOrderSerialStatus.New)
            {
                pickmodel.PICKED_BY = userID;
                pickmodel.PICKED_DATE = DateTime.Now;
            }
            CommonMethod.ConvertNULL(pickmodel);
            var warehouseDatabaseType = string.Empty;

            // The uppercased database type of the given warehouse, or of the session's warehouse,
            // selects the IOutboundSql implementation to resolve.
            if (wh != null)
            {
                warehouseDatabaseType = wh.WH_DATABASE_TYPE.ToUpper();
            }
            else
            {
                warehouseDatabaseType = CommonHelper.GetWarehouseFromSession().WH_DATABASE_TYPE.ToUpper();
            }

            var wmsWorkContext = unity;
            IOutboundSql Inter = wmsWorkContext.Resolve<IOutboundSql>(warehouseDatabaseType);

            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "更新拣货明细1"));
            // The SQL update must affect exactly one row; any other count throws and the pick is
            // not confirmed.
            if (Inter.PickUpdateShippingPickDetail(pickmodel, curPickQty, lastPickQty, !string.IsNullOrEmpty(tabletOperationDeviceType) ? tabletOperationDeviceType : "PC") != 1)
            {
                throw new BusinessException(C.R("Outbound_000209"));
            }

            if (stockupLineId.HasValue)
            {
                // The stock-up link is rewritten only when the chosen line differs from the one
                // the pick line already has.
                if (stockupLineId != pickmodel.STOCKUP_LINE_ID)
                {
                    Inter.UpdatePickDetailStockupLineId(pickmodel, stockupLineId.Value);
                }

            }

            // The order line is counted in its own units: the picked quantity times the item's
            // replace ratio. A pick of 3 with a ratio of 2 moves 6 from ALLOCATED_QTY to
            // PICKED_QTY.
            var rq = curPickQty * item.GetReplaceRatioQty();
            shippingDetailmodel.PICKED_QTY = CommonMethod.GetDecPlus(shippingDetailmodel.PICKED_QTY, rq);
            shippingDetailmodel.ALLOCATED_QTY = CommonMethod.GetDecReduce(shippingDetailmodel.ALLOCATED_QTY, rq);
            // The status is derived after both quantities are changed, so it reflects this pick.
            shippingDetailmodel.ORDER_STATUS_SC = outboundCommonMethod.GetShippingOrderDetailStatus(shippingDetailmodel.SHIPPING_ORDER_ID, shippingDetailmodel.LINE_ID, unity, shippingDetailmodel);
            CommonMethod.ConvertNULL(shippingDetailmodel);
            CommonMethod.ConvertNULL(shippingmodel);

            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "更新拣货明细2"));
            shippingOrderDetailCRUD.Update(shippingDetailmodel);

            // The device type falls back to "PC" when the session holds none, the same value sent
            // to the SQL update above.
            pickmodel.OPERATION_DEVICE_TYPE = !string.IsNullOrEmpty(tabletOperationDeviceType) ? tabletOperationDeviceType : "PC";
            crud.Update(pickmodel);

            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "增加交易信息"));
            // The transaction and procedure use newPickmodel with curPickQty, so a split pick is
            // recorded against the new line's id and destination.
            invTransRecord.SavePickInvTrans(unity, _unitofWork, newPickmodel, curPickQty);
            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "执行存储过程"));

            // Volume, weights and unit price for the procedure come from the order line, not the
            // pick line.
            SP_INVENTORY_EXECUTE pINVENTORY_EXECUTE = new SP_INVENTORY_EXECUTE();
            pINVENTORY_EXECUTE.P_VOLUME = shippingDetailmodel.VOLUME;
            pINVENTORY_EXECUTE.P_GROSS_WGT = shippingDetailmodel.GROSS_WGT;
            pINVENTORY_EXECUTE.P_NET_WGT = shippingDetailmodel.NET_WGT;
            pINVENTORY_EXECUTE.P_UNIT_PRICE = shippingDetailmodel.UNIT_PRICE;

            invTransRecord.ExecuteSpInventory(_unitofWork, newPickmodel, "shipping_pick_detail", "Y", InvOperationType.Pick, curPickQty, pINVENTORY_EXECUTE);

            LogEx.LogInfo(C.R("确认拣货:" + item.PICK_ID + "确认拣货更新lpn自定义1和自定义2为空"));
            // Only the source LPN of the pick has LPN_UDF1 and LPN_UDF2 cleared, and only when it
            // exists.
            if (!string.IsNullOrEmpty(pickmodel.LPN_ID))
            {
                var model = crud.GetByID<lpn>(pickmodel.LPN_ID);
                if (model != null)
                {
                    model.LPN_UDF1 = string.Empty;
                    model.LPN_UDF2 = string.Empty;
                    crud.Update(model);
                }

            }

            // NEW_ID is the requested PICK_ID even when a split created a line with a different
            // id.
            syncResults.Add(new SyncResult
            {
                WH_ID = item.WH_ID,
                DATA_ID = item.SHIPPING_ORDER_ID,
                DATA_LINE_ID = item.ORDER_LINE_ID.ToString(),
                IS_OK = "Y",
                ERROR_MSG = "",
                NEW_ID = item.PICK_ID
            });
            return syncResults[0];
        }

    }
}
