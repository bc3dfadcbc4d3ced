/*
 * Carries out one pick or one ship step against a shipping order's pick detail rows. IsPick
 * chooses between the allocated quantity (picking) and the picked quantity (shipping). Candidate
 * rows are loaded by order or by explicit pick IDs and checked against the order's ship date. They
 * are then filtered by location, container, SKU, lot, area and licence, and the requested quantity
 * is split across them. Those splits go to OutboundFunction inside one transaction on the shared
 * unit of work, after which the order status is refreshed. The JSON result reports status,
 * quantity done, whether the step is finished and, for picks, the next location.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Controller.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.ServiceCloud.Log;
using SCM.Contract.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DIModule;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Prints;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ReqMessage;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.FMO;
using SCM.WMS7.Service.MobileStockTakeInfoService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IService.IBaseInfoService, IService.IInternalBaseInfoService
    {
        /// <summary>
        /// 拣货/发运操作
        /// </summary>
        /// <param name="IsPick">是否是拣货</param>
        /// <param name="shippingorderid">发运例/外部ID</param>
        /// <param name="fromloc">发货货位</param>
        /// <param name="fromlpnid">拣货容器ID</param>
        /// <param name="fromcaseid">发货小车ID</param>
        /// <param name="skuid">SKU_ID/SKU条码</param>
        /// <param name="skulot">批次属性</param>
        /// <param name="qty">数量</param>
        /// <param name="tolpnid">发运容器ID</param>
        /// <param name="tocaseid">发运小车ID</param>
        /// <param name="toloc">发运货位</param>
        private string PickAndShip(bool IsPick, string shippingorderid, string fromloc, string fromlpnid, string fromcaseid, string skuid, LotAttributeDTO skulot,
            string qty, string tolpnid, string tocaseid, string toloc, WHConfigQueryDTO wh, string externalid = "", string pickids = "", ShippingPickApiDTO pickdto = null, List<string> areaidlist = null, IWmsWorkContext unity2 = null, 
            ShippingPickApiEditDTO pickUdf=null, string packid = null,string uomid = null)
        {
            // Collects failures from the transaction, the status update and the outer catch; any
            // text here turns the final reply into an "N" result.
            var errmsg = string.Empty;
            var result = string.Empty;
            // The logged-in user's UserID is passed to every pick or ship execution, and the user
            // is passed again to the shipping message.
            var sys = UserContext.GetLoginUser();
            IWmsWorkContext unity = null;
            // A caller-supplied context is reused so repositories and the unit of work share its
            // scope; otherwise one is built from wh, which may be replaced through ref.
            if (unity2 == null)
                unity = UnityTool.GetUnityContainer(ref wh);
            else
                unity = unity2;
            // Used only at the end to translate the order's numeric status into the display text
            // in CHN_STATUS.
            var statusDic = Common.CommonMethod.GetSysCodeDictonary("OrderStatus", unity);
            var pickRepository = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var locrepository = unity.Resolve<CrudRepository<location>>();
            var shippingRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var packDetailrepository = unity.Resolve<CrudRepository<pack_detail>>();
            var shippingTransportRepository = unity.Resolve<CrudRepository<shipping_transport>>();
            var outboundInfoService = unity.Resolve<OutboundInfoService>();
            var fun = unity.Resolve<OutboundFunction>();
            // The same unit of work is handed to ExecutePickInfo/ExecuteShippingInfo and later
            // committed, so every row change in the loop lands in one commit.
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            //临时关闭自动刷新
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // Holds every candidate pick row for the order; the following steps narrow it, reorder
            // it and split quantities across it.
            var recordList = new List<shipping_pick_detail>();
            // Without explicit pick IDs, rows are loaded for the whole order, resolving an
            // external order number first when no internal ID was given.
            if (string.IsNullOrEmpty(pickids))
            {
                if (string.IsNullOrEmpty(shippingorderid) && !string.IsNullOrEmpty(externalid))
                {
                    //处理传进的外部发运单号
                    shippingorderid = outboundInfoService.GetIdByExtID(unity, externalid).FirstOrDefault();
                }
                recordList = pickRepository.GetByQuery(d => d.SHIPPING_ORDER_ID == shippingorderid);

            }
            else
            {
                // pickids is comma-separated with empty parts dropped, so "P1,,P2," yields P1 and
                // P2.
                var pickidlist = pickids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                recordList = pickRepository.GetByQuery(d => pickidlist.Contains(d.PICK_ID));
                if (recordList.Count > 0) {
                    // With explicit pick IDs, the order ID is taken from the first loaded row and
                    // replaces any shippingorderid passed in.
                    shippingorderid = recordList.FirstOrDefault().SHIPPING_ORDER_ID;
                }
            }

            // An unknown order ends the call with an "N" JSON reply rather than an exception.
            var shippingorder = shippingRepository.GetByID(shippingorderid);
            if (shippingorder == null)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000109") }.JsonSerializer();
            }

            // 计划发货日期校验
            var setting = CacheMethod.GetSetting("SYS-10044", shippingorder.OWNER_ID, unity);
            // The ship-date check applies only when the owner's SYS-10044 setting is exactly "Y"
            // after trimming.
            if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "Y")
            {
                if (shippingorder.REQUEST_SHIP_DATE!=null && shippingorder.REQUEST_SHIP_DATE != DateTime.MinValue)
                {
                    string date = shippingorder.REQUEST_SHIP_DATE.Value.ToShortDateString();
                    // Only calendar dates are compared: a request date of yesterday is rejected
                    // today whatever the time, while today's date passes.
                    if (DateTime.Parse(DateTime.Now.ToShortDateString()) > DateTime.Parse(date))
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = C.R("WebApiService_000102")
                                        + (IsPick ? C.R("BaseInfoService_000071") : C.R("BaseInfoService_000072"))
                        }.JsonSerializer();
                    }
                }
            }
            // Only the non-empty locations among fromloc and toloc are checked; if both are empty,
            // no location lookup happens.
            var locs = new List<string>() { fromloc, toloc }.Where(w => !string.IsNullOrEmpty(w)).ToList();
            if (locs.Any())
            {
                var l = locrepository.GetByQuery(q => locs.Contains(q.LOC) && q.IS_ACTIVE == "Y");
                if (!string.IsNullOrEmpty(fromloc))
                {
                    // Matching ignores case, and the stored LOC spelling replaces the caller's
                    // value, so later equality filters use the database form.
                    var fl = l.FirstOrDefault(f => f.LOC.ToUpper() == fromloc.ToUpper());
                    if (fl == null)
                    {
                        // A missing or inactive location throws rather than returning JSON; this
                        // happens before the try block, so the exception reaches the caller.
                        throw new BusinessException($"{C.R("FROM_LOC")}:{fromloc},{C.R("货位不存在或不是有效货位")}");
                    }
                    fromloc = fl.LOC;
                }
                if (!string.IsNullOrEmpty(toloc))
                {
                    var fl = l.FirstOrDefault(f => f.LOC.ToUpper() == toloc.ToUpper());
                    if (fl == null)
                    {
                        throw new BusinessException($"{C.R("TO_LOC")}:{toloc},{C.R("货位不存在或不是有效货位")}");
                    }
                    toloc = fl.LOC;
                }
            }
            // Seeds the row predicate with the Cancelled and Closed status conditions; every later
            // filter is passed to ScreenListWhere together with the current predicate, so all
            // conditions accumulate into one expression.
            var cons = new List<object[]>();
            cons.Add(new object[] { "ORDER_STATUS_SC", CommonStatus.Cancelled });
            cons.Add(new object[] { "ORDER_STATUS_SC", CommonStatus.Closed });

            // isEqual and IsAnd are passed as true here and in each later call.
            var where = Common.CommonMethod.ScreenListWhere<shipping_pick_detail>(null, cons, isEqual: true, IsAnd: true);

            // The source location, source LPN and case filters apply in both modes.
            if (!string.IsNullOrEmpty(fromloc))
            {
                var cond = new List<object[]>();
                cond.Add(new object[] { "LOC", fromloc });
                where = Common.CommonMethod.ScreenListWhere<shipping_pick_detail>(where, cond, isEqual: true, IsAnd: true);
            }
            if (!string.IsNullOrEmpty(fromlpnid))
            {
                var cond = new List<object[]>();
                cond.Add(new object[] { "LPN_ID", fromlpnid });
                where = Common.CommonMethod.ScreenListWhere<shipping_pick_detail>(where, cond, isEqual: true, IsAnd: true);
            }
            // The target LPN is a filter only when shipping; in pick mode tolpnid is only written
            // onto the split rows as their destination.
            if (!IsPick)
            {
                if (!string.IsNullOrEmpty(tolpnid))
                {
                    var cond = new List<object[]>();
                    cond.Add(new object[] { "TO_LPN_ID", tolpnid });
                    where = Common.CommonMethod.ScreenListWhere<shipping_pick_detail>(where, cond, isEqual: true, IsAnd: true);
                }

            }

            if (!string.IsNullOrEmpty(fromcaseid))
            {
                var cond = new List<object[]>();
                cond.Add(new object[] { "CASE_ID", fromcaseid });
                where = Common.CommonMethod.ScreenListWhere<shipping_pick_detail>(where, cond, isEqual: true, IsAnd: true);
            }
            // Each public property of the DTO becomes an equality condition named after that
            // property. Null values and types other than string and decimal are ignored.
            if (pickdto != null)
            {
                var properties = typeof(ShippingPickApiDTO).GetProperties();
                foreach (var dbproperty in properties)
                {
                    var property = dbproperty.GetValue(pickdto, null);
                    if (property == null)
                    {
                        continue;
                    }
                    decimal d = 0;
                    // Strings are trimmed and blank ones skipped, so "  A1 " filters on "A1".
                    if (dbproperty.PropertyType == typeof(string) && !string.IsNullOrEmpty(property.ToString().Trim()))
                    {
                        var cond = new List<object[]>();
                        cond.Add(new object[] { dbproperty.Name, property.ToString().Trim() });
                        where = Common.CommonMethod.ScreenListWhere<shipping_pick_detail>(where, cond, isEqual: true, IsAnd: true);
                    }
                    else if (dbproperty.PropertyType == typeof(decimal) && decimal.TryParse(property.ToString().Trim(), out d) && d > Convert.ToDecimal(0))
                    {
                        var cond = new List<object[]>();
                        cond.Add(new object[] { dbproperty.Name, Convert.ToDecimal(property) });
                        where = Common.CommonMethod.ScreenListWhere<shipping_pick_detail>(where, cond, isEqual: true, IsAnd: true);
                    }



                }
            }
            var lotList = new List<string>();
            //sku校验
            if (!string.IsNullOrEmpty(skuid) && recordList.Count > 0)
            {
                var skuownerid = recordList.FirstOrDefault().SKU_OWNER_ID;
                if (string.IsNullOrEmpty(skuownerid))
                {
                    skuownerid = recordList.FirstOrDefault().OWNER_ID;
                }

                // The incoming value may be a barcode; the resolved SKU ID replaces it before it
                // is used as a filter and for lot lookup.
                skuid = CommonMethod.GetSkuIDBySkuBarcode("OT", shippingorderid, skuownerid, skuid, null, wh);

                var cond = new List<object[]>();
                cond.Add(new object[] { "SKU_ID", skuid });
                where = Common.CommonMethod.ScreenListWhere<shipping_pick_detail>(where, cond, isEqual: true, IsAnd: true);

                // The lot list is built only when skulot is given and CheckModelIsNull returns
                // true for it; an empty lot result stops the call with an error.
                if (skulot != null && CommonMethod.CheckModelIsNull(skulot))
                {
                    lotList = Common.CommonMethod.GetLotListByLotAttribute(new List<string>() { skuid }, skulot, unity);
                    if (lotList.Count == 0) {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("BaseInfoService_000034") }.JsonSerializer();
                    }
                }
            }

            var synclist = new List<SyncResult>();

            var list = new List<shipping_pick_detail>();
            // Picks keep rows with allocated quantity and ships keep rows with picked quantity.
            // Sorting ascending means the split consumes the smallest rows first.
            if (IsPick)
            {


                recordList = recordList.Where(where.Compile()).Where(w => w.ALLOCATED_QTY>0).OrderBy(o=>o.ALLOCATED_QTY).ToList();
            }
            else
            {


                recordList = recordList.Where(where.Compile()).Where(w => w.PICKED_QTY > 0).OrderBy(o => o.PICKED_QTY).ToList();
            }

            // An empty lotList means no lot filter was requested, so rows are left as they are.
            if (lotList.Count > 0)
            {
                recordList = recordList.Where(w => lotList.Contains(w.LOT)).ToList();
            }
            // Area/location authority and user licence filters run after the business filters; if
            // nothing survives, the reply is the same "not found" error as for a missing order.
            recordList = CommonMethod.ExecAddAuthAreaOrLoc<shipping_pick_detail>(recordList,wh, areaidlist);
            recordList = UserLisenceMethod.UserLisenceFilter("PK", recordList, wh);
            if (!recordList.Any())
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000109") }.JsonSerializer();
            }
            // An empty qty means zero, which the next lines turn into everything available; a
            // non-numeric qty makes decimal.Parse throw.
            var num = decimal.Parse(string.IsNullOrEmpty(qty)?"0":qty);
            // Available quantity is the sum of the mode's quantity over the filtered rows; null
            // sums count as zero.
            decimal qtyval = !IsPick ? recordList.Sum(s => s.PICKED_QTY) ?? 0 : recordList.Sum(s => s.ALLOCATED_QTY) ?? 0;
            if (num == 0)
                num = qtyval;
            // Asking for more than is available is refused with a mode-specific error before
            // anything is written.
            if (num > qtyval)
            {
                if (IsPick)
                {
                    result = new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000103") }.JsonSerializer();
                }
                else
                {
                    result = new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000104") }.JsonSerializer();
                }

                return result;
            }

            //去箱拆分 20-8-31
            if (!string.IsNullOrEmpty(packid) && !string.IsNullOrEmpty(uomid) && IsPick)
            {
                var packDetail= packDetailrepository.Get(p => p.PACK_ID == packid && p.UOM_ID == uomid,false);
                //去箱 箱规格得数量
                if (packDetail!=null && packDetail.PACK_LEVEL == "3")
                {
                    // At pack level "3" the quantity must be a whole multiple of the pack
                    // quantity: with PACK_QTY 12, 24 passes but 30 leaves 6 and throws.
                    if (num % packDetail.PACK_QTY !=0) {
                        throw new BusinessException(C.R("WebApiService_000105"));
                    }
                    var packDetaildetail = recordList.FindAll(s => s.UOM_ID == uomid);
                    if (packDetaildetail != null)
                    {
                        recordList.RemoveAll(packDetaildetail);
                    }
                    // Reversing and then inserting each row at index 0 puts the matching rows at
                    // the front in their original order: [a,b] becomes [b,a], then b and a are
                    // inserted, giving [a,b,…].
                    packDetaildetail.Reverse();
                    foreach (var item in packDetaildetail)
                    {
                        recordList.Insert(0, item);
                    }
                }

                //去件 件包规格
                var packDetail3 = packDetailrepository.Get(p => p.PACK_ID == packid && p.PACK_LEVEL == "3", false);

                if (packDetail != null && packDetail.PACK_LEVEL == "1" && packDetail3!=null) {

                    // For a level "1" unit, rows with that unit whose allocated quantity does not
                    // exceed the level "3" pack quantity are moved to the front the same way.
                    var packSpecDetail = recordList.FindAll(s => s.ALLOCATED_QTY <= packDetail3.PACK_QTY && s.UOM_ID == uomid);

                    if (packSpecDetail != null && packSpecDetail.Any()) {

                        recordList.RemoveAll(packSpecDetail);
                        packSpecDetail.Reverse();
                        foreach (var item in packSpecDetail)
                        {
                            recordList.Insert(0, item);
                        }
                    }
                }
            }
            // Splits num over the ordered rows, each as a new copy. With rows of 3, 5 and 10 and
            // num 6, the first copy keeps 3 (num 3) and the second is cut to 3 (num 0), so the
            // loop stops.
            if (num > 0)
            {
                //按数量拆分到各拣货明细
                foreach (var item in recordList)
                {
                    // pk is a fresh instance filled from item, so the destination overrides and
                    // any reduced quantity are set on the copy, not on the row in recordList.
                    var pk = CommonMethod.MapData<shipping_pick_detail, shipping_pick_detail>(item, new shipping_pick_detail(), null, "", false, false, true, false);
                    // Destination LPN, case and location replace the row's stored values only when
                    // supplied.
                    pk.TO_LPN_ID = !string.IsNullOrEmpty(tolpnid) ? tolpnid : pk.TO_LPN_ID;
                    pk.TO_CASE_ID = !string.IsNullOrEmpty(tocaseid) ? tocaseid : pk.TO_CASE_ID;
                    pk.TO_LOC = !string.IsNullOrEmpty(toloc) ? toloc : pk.TO_LOC;
                    // A row's full mode quantity is consumed while num covers it; only the last
                    // copy gets the remainder written into its quantity field.
                    var itemQty = CommonMethod.GetDecValue(IsPick ? item.ALLOCATED_QTY : item.PICKED_QTY);
                    if (num >= itemQty)
                    {
                        num -= itemQty;
                    }
                    else
                    {
                        if (IsPick)
                        {
                            pk.ALLOCATED_QTY = num;
                        }
                        else
                        {
                            pk.PICKED_QTY = num;
                        }
                        num = 0;
                    }
                    list.Add(pk);
                    if (num == 0)
                    {
                        break;
                    }
                }
            }

           


            try
            {
                // The explicit ReadCommitted transaction wraps both the row executions and the
                // unit-of-work commit, so a failure in any split rolls all of them back together.
                var trans = uow.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    foreach (var pk in list)
                    {
                        if (IsPick)
                        {
                            // Each split row yields a SyncResult; a failure reported there is
                            // collected, but only a thrown exception rolls back the transaction.
                            var v = fun.ExecutePickInfo(unity, uow, pk, sys.UserID, wh);
                            synclist.Add(v);
                        }
                        else
                        {
                            var v = fun.ExecuteShippingInfo(unity, uow, pk, sys.UserID, wh);
                            synclist.Add(v);
                        }

                        //处理保存auto1 16-09-21，多次扫描的时候无法保存
                        if (pickUdf != null)
                        {
                            // The user-defined fields are applied to the row reloaded by PICK_ID
                            // after its execution, so they are written after the pick or ship
                            // changes of this pass.
                            var pk2 = pickRepository.GetByID(pk.PICK_ID);
                            if (pk2 != null)
                            {
                                pk2.Extend<shipping_pick_detail, ShippingPickApiEditDTO>(pickUdf);
                                pickRepository.Update(pk2);
                            }
                        }

                    }

                    string newCaseIds = string.Empty;

                    // NEW_ID values of successful results feed container creation.
                    var succ = synclist.Where(n => n.IS_OK == "Y").Select(n => n.NEW_ID).ToList();
                    var container = unity.Resolve<ShippingContainerService>();
                    var containerList = new List<shipping_container>();

                    //生成并审容器
                    if (IsPick && succ.Count > 0 && fromlpnid == tolpnid&&!CommonMethod.CheckIsNull(fromlpnid))
                    {
                        string ow = list.First().OWNER_ID;
                        if (CacheSysSetting.IsSettingSwitchOn(unity, "LBL-SYS-10001", ow))
                        {
                            // newCaseIds is filled through ref and is used after commit to load
                            // the containers for the review message.
                            AutoCreateAndReviewShippingContainer(succ, tolpnid, unity, uow, ref newCaseIds);
                        }
                    }

                    //第二部分结束
                    uow.Commit();

                    trans.Commit();
                    //需要后续处理
                    containerList = container.GetContainers(new List<string>() { newCaseIds });
                    // The review message is sent only after commit; if no container was created,
                    // newCaseIds is still empty when it is looked up.
                    container.SendReviewMessage(containerList);
                }
                catch (Exception e)
                {
                    // Reset and rollback failures are only logged, so the original exception still
                    // reaches the result list.
                    try
                    {
                        uow.Reset();
                        trans.Rollback();
                    }
                    catch (Exception e2)
                    {
                        LogEx.LogDebug(e2.Message);
                    }
                    // Turning the exception into a failed result lets execution go on to the
                    // status refresh below instead of leaving the method.
                    synclist.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message });
                }

                // All failed results, from executions or from the caught exception, are joined
                // with ";" into one formatted message.
                var sub = synclist.Where(w => w.IS_OK == "N").ToList();
                if (sub.Count > 0)
                {
                    errmsg += string.Format(C.R("WebApiService_000106"), string.Join(";", sub.Select(s => s.ERROR_MSG).ToArray()));
                }

                //处理订单状态刷新等等；
                string upmsg = fun.UpdateOrderStatus(shippingorderid, IsPick ? OrderOptionStep.Pick : OrderOptionStep.Shipping, false, shippingorderid.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => new SyncResult { DATA_ID = s, IS_OK = "Y" }).ToList(), wh);
                if (!string.IsNullOrEmpty(upmsg))
                {
                    errmsg += C.R("WebApiService_000107:") + upmsg;       //因为不含发运订单所以直接取最后的信息
                }
                // The equipment step runs only when neither execution nor status refresh produced
                // an error.
                if (string.IsNullOrEmpty(errmsg))
                {
                    fun.ExecuteEquipmentPick(shippingorderid, wh, IsPick ? OrderOptionStep.Pick : OrderOptionStep.Shipping);
                }
            }
            catch (Exception e)
            {
                // Failures outside the inner try, such as in the status refresh or the equipment
                // step, are added to the same error text.
                errmsg += C.R("WebApiService_000108:") + e.Message;
            }



            // The reply is built from repositories resolved in a child container, separate from
            // the unity used for the updates.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh)) {

                var childunity = scope.WorkContext as Quantum.Framework.IWmsWorkContext;

                var shippingorder2 = childunity.Resolve<CrudRepository<shipping_order>>().GetByID(shippingorderid);

                // The shipping message goes out whenever no SyncResult failed, even if the status
                // refresh added error text and the reply below is "N".
                if (!synclist.Any(n => n.IS_OK == "N"))
                {
                    var user = UserContext.GetUserSessionID();
                    outboundInfoService.ShippingSendMessage(new List<shipping_order>() { shippingorder2 }, new List<string>() { shippingorderid }, wh, sys, user);
                }
                if (!string.IsNullOrEmpty(errmsg))
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = errmsg }.JsonSerializer();
                }

                decimal qtys = 0;
                var pickRepository2 = childunity.Resolve<CrudRepository<v_shipping_pick_list>>();
                var orderdetailRepository = childunity.Resolve<CrudRepository<shipping_order_detail>>();
                var pickdetailqueryafter = pickRepository2.GetByQuery(d => d.SHIPPING_ORDER_ID == shippingorderid);
                //处理后的拣货信息
                var pickIds = recordList.Select(s => s.PICK_ID).ToList();    //本次拣货的ID
                var pickdetailafterlist = pickdetailqueryafter.Where(w => pickIds.Contains(w.PICK_ID)).ToList(); //本次拣货的信息

                if (IsPick)
                {
                    qtys = pickdetailafterlist.Sum(s => s.PICKED_QTY);
                }
                else
                {
                    qtys = pickdetailafterlist.Sum(s => s.SHIPPED_QTY);
                }
                var shippingorderdetail = orderdetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid);
                var nexLocstr = string.Empty;
                if (IsPick)
                {
                    // Next-location lookup applies the same area and licence filters as before, so
                    // only rows this user may handle are suggested.
                    pickdetailqueryafter = CommonMethod.ExecAddAuthAreaOrLoc<v_shipping_pick_list>(pickdetailqueryafter, wh, null);
                    pickdetailqueryafter = UserLisenceMethod.UserLisenceFilter("PK", pickdetailqueryafter,wh);
                    if (!string.IsNullOrEmpty(fromloc))
                    {
                        //下一个需要拣货的货位
                        var afters = pickdetailqueryafter.Where(w => w.LOC == fromloc && w.ALLOCATED_QTY>0);
                        // If allocated quantity is still left at the current location, the picker
                        // is told to stay there.
                        if (afters.Any())
                        {
                            nexLocstr = afters.FirstOrDefault().LOC;
                        }
                        else
                        {
                            var seting = CacheMethod.GetSetting("SYS-10051", null, childunity);
                            if (seting != null && !string.IsNullOrEmpty(seting.VALUE))
                            {
                                var repositoryBase = childunity.Resolve<CrudRepositoryBase>();
                                // The order comes from the SYS-10051 setting's VALUE passed to
                                // OrderBy. The search starts after the first row at fromloc; if
                                // there is none, FindIndex gives -1, Skip(0) scans from the start,
                                // and the first row with allocated quantity left is used.
                                var oderllist = pickdetailqueryafter.ToList().OrderBy(seting.VALUE).ToList();
                                var index = oderllist.FindIndex(f => f.LOC == fromloc);
                                var next = oderllist.Skip(index + 1).FirstOrDefault(n => n.ALLOCATED_QTY > 0);
                                if (next != null)
                                {
                                    nexLocstr = next.LOC;
                                }
                            }
                            else
                            {
                                // Without that setting, order-line ID gives the sequence, searched
                                // the same way from the position of fromloc.
                                pickdetailqueryafter = pickdetailqueryafter.ToList().OrderBy(o => o.ORDER_LINE_ID).ToList();
                                var index = pickdetailqueryafter.FindIndex(f => f.LOC == fromloc);
                                var next = pickdetailqueryafter.Skip(index + 1).FirstOrDefault(n => n.ALLOCATED_QTY > 0);
                                if (next != null)
                                {
                                    nexLocstr = next.LOC;
                                }
                            }
                        }
                    }
                    else
                    {

                        // With no source location, the suggestion is simply the first row with
                        // allocated quantity left, using the same ordering choice.
                        var seting = CacheMethod.GetSetting("SYS-10051", null, childunity);
                        if (seting != null && !string.IsNullOrEmpty(seting.VALUE))
                        {
                            var repositoryBase = childunity.Resolve<CrudRepositoryBase>();
                            var next = pickdetailqueryafter.FindAll(n => n.ALLOCATED_QTY > 0).ToList().OrderBy(seting.VALUE).FirstOrDefault();
                            if (next != null)
                            {
                                nexLocstr = next.LOC;
                            }
                        }
                        else
                        {
                            var next = pickdetailqueryafter.ToList().OrderBy(o => o.ORDER_LINE_ID).FirstOrDefault(f => f.ALLOCATED_QTY > 0);
                            if (next != null)
                            {
                                nexLocstr = next.LOC;
                            }
                        }
                    }

                }
                var rsp = new WebApiResult { EXEC_RESULT = "Y", ID = shippingorderid };
                rsp.STATUS = shippingorder2.ORDER_STATUS_SC.ToString();
                // Detail statuses are the distinct line statuses of the order, sorted ascending
                // and returned as strings.
                rsp.DETAIL_STATUS = shippingorderdetail.Select(s => s.ORDER_STATUS_SC).Distinct().OrderBy(o => o).Select(s => s.ToString()).ToList();
                // Without a status dictionary, the raw numeric status is returned as the display
                // text.
                rsp.CHN_STATUS = statusDic == null ? shippingorder2.ORDER_STATUS_SC.ToString() : statusDic[shippingorder2.ORDER_STATUS_SC.ToString()];
                rsp.QTY = qtys.ToString();
                rsp.NEXT_LOC = nexLocstr;
                // Finished means nothing is left to do in this mode: no allocated quantity left on
                // the order after a pick, or no picked quantity waiting after a ship.
                rsp.IS_FINISHED = IsPick ? (shippingorder2.TOTAL_ALLOCATED_QTY == 0 ? "Y" : "N") : (shippingorder2.TOTAL_PICKED_QTY == 0 ? "Y" : "N");

                //返回拣货之后API拣货数量;
                return rsp.JsonSerializer();
            }
            
        }
    }
}
