/*
 * Ships picked goods by equipment and offers the outbound pick entry points of the base-info
 * service. Shipping by equipment can refuse overdue orders when an owner switch is on. It then
 * selects the order's picked rows tagged with the given line and equipment and runs the shipping
 * processor once per order line inside one database transaction. It commits before notifying OMS
 * and, when a second switch is on, before logging equipment shipment events. The pick methods do
 * no work of their own: each fills the shared pick-and-ship routine's arguments for its mode (by
 * case, by SKU through an item-level helper, or by allocation id), and the stock-up query passes
 * straight through to its lookup.
 */
using SCM.WMS7.DTO;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Service;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Tms;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basic.DataProcessor;
using SCM.WMS7.Service.Cache;
using SCM.WMS7.Service.Cache.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Constants;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 按设备发货
        /// </summary>
        public WebApiResult ShippedByEquipment(string shippingorderid, string lineid, string equipmentno, decimal qty)
        {
            // Stays empty on success; the checks at the end turn any text collected here into an
            // "N" result.
            string ErrorMsg = string.Empty;//错误信息

            var wh = unity.Resolve<WHConfigQueryDTO>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            var shp = unity.Resolve<ShippingProcessor>();
            var outboundfunc = unity.Resolve<OutboundFunction>();
            var context = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var UserData = UserContext.GetLoginUser();
            var SessionID = UserContext.GetUserSessionID();
            var so = repo.GetByID<shipping_order>(shippingorderid);

            // When owner setting SYS-10044 trims to "Y", an order whose requested ship date has
            // passed is refused before anything is read or changed.
            var switchOn3 = CacheMethod.GetSetting("SYS-10044", so.OWNER_ID, unity);
            if (switchOn3 != null && !string.IsNullOrEmpty(switchOn3.VALUE) && switchOn3.VALUE.Trim() == "Y")
            {
                // A null or MinValue date counts as no requested date, so the overdue check is
                // skipped.
                if (so.REQUEST_SHIP_DATE != null && so.REQUEST_SHIP_DATE != DateTime.MinValue)
                {
                    var str1 = so.REQUEST_SHIP_DATE.Value.ToShortDateString();
                    // Only calendar dates are compared, by round-tripping both values through
                    // short date strings. An order due today still ships; one due yesterday is
                    // rejected.
                    if (System.DateTime.Parse(DateTime.Now.ToShortDateString()) > System.DateTime.Parse(str1))
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000116") };
                    }
                }
            }

            List<shipping_pick_detail> list_entity = new List<shipping_pick_detail>();
            // All pick rows of the order are kept, because the processor later receives the full
            // list as context for each line.
            var pick_details = repo.GetQueryableByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == shippingorderid, false).ToList();
            // Rows match when PICK_UDF3 equals the line id and PICK_UDF4 equals the equipment
            // number, with a positive picked quantity and a status other than closed or cancelled.
            // They are ordered smallest picked quantity first.
            var pds = pick_details.Where(w => w.PICK_UDF3 == lineid && w.PICK_UDF4 == equipmentno && w.PICKED_QTY > 0m && w.ORDER_STATUS_SC != CommonStatus.Closed && w.ORDER_STATUS_SC != CommonStatus.Cancelled).OrderBy(o => o.PICKED_QTY).ToList();
            //查看是否有未拣货完成的
            shipping_pick_detail pd1 = pds.FirstOrDefault(f => f.ORDER_STATUS_SC < OrderStatus.Picked);
            // A single matching row still below Picked blocks the whole shipment, so equipment is
            // never shipped partly picked.
            if (pd1 != null)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000117!") };
            }
            // The quantity is compared with the number of matching rows, not their summed
            // quantities. For example, two rows picked 5 and 7 pass with qty 2 and fail with qty
            // 12. Qty 0 with no rows passes here and reaches the no-rows message below.
            if (qty != pds.Count)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000118") };
            }
            if (pds.Count > 0)
            {
                var pcount = pds.Sum(s => s.PICKED_QTY).Value;
                foreach (var p in pds)
                {
                    var entity = CommonMethod.MapData(p, new shipping_pick_detail());
                    if (pcount > 0)
                    {
                        decimal c = CommonMethod.GetDecValue(p.PICKED_QTY);
                        if (pcount >= c)
                        {
                            pcount = pcount - c;
                            list_entity.Add(entity);
                        }
                        else
                        {
                            entity.PICKED_QTY = pcount;
                            pcount = 0;
                            list_entity.Add(entity);
                        }
                        if (pcount == 0) { break; }
                    }
                    else
                    {
                        list_entity.Add(entity);
                    }
                    
                }
                //开启事务
                var currentTransaction = context.DataContext.Database.BeginTransaction();
                // Set only after both commits, so the catch block can tell a post-commit failure
                // from one that still needs a rollback.
                bool committed = false;
                try
                {
                    decimal Qty = 0m;

                    
                    foreach (var model in pds.Select(s => new { s.SHIPPING_ORDER_ID, s.ORDER_LINE_ID }).Distinct().ToList())
                    {
                        // The processor is primed with every pick row of the order, while Exceute
                        // receives only this line's matching rows.
                        shp.SetProcessData(model.SHIPPING_ORDER_ID,
                            model.ORDER_LINE_ID.Value,
                            pick_details);
                        var models = pds.Where(w => w.SHIPPING_ORDER_ID == model.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == model.ORDER_LINE_ID).ToList();

                        // Summed across all lines and handed once to the order-level update after
                        // the loop.
                        Qty = Qty + models.Sum(s => s.PICKED_QTY).Value;
                        shp.Exceute(models);
                    }
                    // Header quantity and status are updated after every line has been processed,
                    // so they reflect all lines shipped in this call.
                    shp.UpdateOrderInfo(Qty);
                    shp.UpdateOrderStatus();
                    // The unit of work saves its changes before the database transaction commits,
                    // so those changes are part of the commit.
                    context.Commit();
                    currentTransaction.Commit();
                    committed = true;
                    // OMS is told only after the data is committed. A failure from here on reaches
                    // the catch block with committed set and still returns "Y".
                    shp.SendMessageToOMS();

                    // Switch SYS-ZC-00011 adds an equipment-shipped event for the order once
                    // shipping succeeds.
                    if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-ZC-00011"))
                    {
                        //订单发货时，需要发送设备发货消息
                        decimal orderline = Convert.ToDecimal(lineid);
                        // Partly shipped and fully shipped statuses are both included, so
                        // equipment from earlier partial shipments of the line is reported too.
                        List<string> stcodelist = new List<string>() { OrderStatus.PartShipped.ToString(), OrderStatus.Shipped.ToString() };
                        //查该订单的所有已发货的托盘
                        var torbezaService = unity.Resolve<TorbezaService>();
                        // The line id is converted to decimal for the lookup. A non-numeric value
                        // throws here, after the commit, so the call still returns "Y".
                        var otherdatalist = torbezaService.GetVshippingEquipmentList(new List<string> { shippingorderid }, new List<decimal> { orderline }, null, stcodelist);
                        // Keeps one record per order and equipment pair, the one with the latest
                        // actual ship date.
                        otherdatalist = otherdatalist.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.EQUIPMENT_NO }).Select(s => s.OrderByDescending(o => o.ACTUAL_SHIP_DATE).First()).ToList();
                        foreach (var item in otherdatalist)
                        {
                            // Each event is stored first, then a background scoped task with its
                            // own resolved services sends the pending event logs. The call does
                            // not wait for that task.
                            MessageTool.SaveEventLog("WMS", C.R("中储-出库设备发货"), JsonConvert.JsonSerializer(item), UserData, SessionID, wh: wh);
                            ScopedTask.Run(taskUnity =>
                            {
                                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure before the commits turns the result into "N" with the exception
                    // message appended after the fixed prefix.
                    if (committed)
                    {
                        // The shipment is already committed, so the error is only logged and
                        // success is reported.
                        LogEx.LogDebug(ex.Message);
                        return new WebApiResult { EXEC_RESULT = "Y" };
                    }
                    // The fixed prefix is followed by the exception text.
                    ErrorMsg += C.R("WebApiService_000108:") + ex.Message;
                    try
                    {
                        // A failing rollback is only logged; the caller still gets the original
                        // error message.
                        currentTransaction.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }
                }
                finally
                {
                    // Runs on every path, including the early post-commit return.
                    currentTransaction?.Dispose();
                }
            }
            else
            {
                // Reached only when no rows match and qty is 0, since any other qty fails the
                // count check first.
                ErrorMsg = C.R("WebApiService_000109");
            }
            //如果有错误，返回错误信息
            if (!string.IsNullOrEmpty(ErrorMsg))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ErrorMsg };
            }
            else
            {
                return new WebApiResult { EXEC_RESULT = "Y" };
            }
        }
        /// <summary>
        /// 按箱拣货
        /// </summary>
        /// <returns></returns>
        public string PickByCase(string shippingorderid, string fromloc, string fromcaseid, string tolpnid, string tocaseid,
    string toloc, WHConfigQueryDTO wh, string externalid = "", List<string> areaidlist = null)
        {

            // SKU, LPN, quantity and pick ids are blank, so the shared routine works from the case
            // ids and locations alone.
            return PickAndShip(
                IsPick: true,
                shippingorderid: shippingorderid,
                fromloc: fromloc,
                fromlpnid: "",
                fromcaseid: fromcaseid,
                skuid: "",
                skulot: null,
                qty: "",
                tolpnid: tolpnid,
                tocaseid: tocaseid,
                toloc: toloc,
                wh: wh,
                externalid: externalid,
                pickids: "",
                areaidlist: areaidlist);


        }

        /// <summary>
        /// UDF03拣货
        /// </summary>
        /// <returns></returns>
        public string PickBySku(string shippingorderid, string fromloc, string skuid, LotAttributeDTO skulot, string qty, string tolpnid, string tocaseid,
  string toloc, WHConfigQueryDTO wh, string externalid = "", List<string> userids = null, ShippingPickApiDTO pickdto = null
            , List<string> areaidlist = null, string packid = null, string uomid = null, string fromlpnid = null)
        {

            // No allocation record is given, so the pick is not tied to a specific pick id.
            return MainPickBySku(
                shippingorderid: shippingorderid,
                fromloc: fromloc,
                skuid: skuid,
                skulot: skulot,
                qty: qty,
                tolpnid: tolpnid,
                tocaseid: tocaseid,
                toloc: toloc,
                wh: wh,
                externalid: externalid,
                userids: userids,
                pickdto: pickdto,
                areaidlist: areaidlist,
                allocate: null,
                packid: packid,
                uomid: uomid,
                fromlpnid: fromlpnid);
        }

        /// <summary>
        /// 按分配明细id拣货
        /// </summary>
        /// <returns></returns>
        public string PickByAllocateID(string allocateid, string qty, WHConfigQueryDTO wh)
        {

            // Only the allocation id and quantity are supplied; order, locations and containers
            // are left blank for the shared routine.
            return PickAndShip(
                IsPick: true,
                shippingorderid: "",
                fromloc: "",
                fromlpnid: "",
                fromcaseid: "",
                skuid: "",
                skulot: null,
                qty: qty,
                tolpnid: "",
                tocaseid: "",
                toloc: "",
                wh: wh,
                externalid: "",
                pickids: allocateid);
        }

        /// <summary>
        ///  获取拆零备货单明细
        /// </summary>
        public List<ShippingStockupDetailQueryDTO> GetShippingStockupDetailByOrderID
            (string shippingorderid, string fromloc, Dictionary<string, string> scandic, WHConfigQueryDTO wh, string externalid = "")
        {
            // Arguments pass through unchanged; the lookup does all the work.
            return GetShippingStockupDetailByOrderAndScanInfo(shippingorderid, fromloc, scandic, wh, externalid);
        }


        /// <summary>
        /// Item-level pick of the SKU at the location: the shared pick-and-ship routine with IsPick set;
        /// an allocation record, when given, is picked by its PICK_ID. The user ids are those the
        /// callers notify and play no part in the pick itself.
        /// </summary>
        private string MainPickBySku(string shippingorderid, string fromloc, string skuid, LotAttributeDTO skulot, string qty, string tolpnid, string tocaseid,
            string toloc, WHConfigQueryDTO wh, string externalid, List<string> userids, ShippingPickApiDTO pickdto, List<string> areaidlist,
            shipping_pick_detail allocate, string packid, string uomid, string fromlpnid)
        {
            // A null source LPN becomes an empty string, and a missing allocation gives an empty
            // pick id, matching the blanks the other pick modes pass.
            return PickAndShip(true, shippingorderid, fromloc, fromlpnid ?? "", "", skuid, skulot, qty, tolpnid, tocaseid, toloc, wh, externalid,
                allocate?.PICK_ID ?? "", pickdto, areaidlist, null, null, packid, uomid);
        }
    }
}
