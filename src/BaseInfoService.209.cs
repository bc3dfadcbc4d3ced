/*
 * Builds inventory move records, either from requested move lines or from pending shipping orders.
 * BuildInvMoveDetail checks each requested line and finds available inventory for its owner and
 * SKU, narrowed by optional source location, LPN, case and lot attributes. It splits the requested
 * quantity across those stock records and appends move detail DTOs to a list the caller passes in.
 * MoveOrderByShippingOrder finds non-wave shipping orders of the given types whose SO_UDF20 flag
 * is N, empty or null. For each one it saves a move header and grouped details, allocates stock,
 * sets the move to allocated, updates the flag and commits, collecting SyncResult entries as it
 * goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.ExceptionEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Inv;
using Constant = SCM.WMS7.DTO.Enum.Constant;
using Abp.Extensions;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Service.Tools;
using Microsoft.Extensions.Configuration;
using SCM.ContractCommon.Interface;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Inventory;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using System.Xml.Serialization;
using SCM.WMS7.Service.Main.WMS;
using SCM.WMS7.DTO.Config;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{

    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns an empty string on success, or the message of the first failing request line.
        /// That failure ends the loop, and details already appended for earlier lines stay in
        /// invmovelist.
        /// </summary>
        private string BuildInvMoveDetail(List<InvMoveDetailEditDTO> invmovelist, List<InvMoveDetailsDTO> invmovedetailList,inv_move invMoveData, RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // Uses the class-level unity container, unlike MoveOrderByShippingOrder, which
            // resolves its own.
            var crudbase = unity.Resolve<CrudRepositoryBase>();
            var msg = string.Empty;
            var totalMoveQty = default(decimal);
            for (int m = 0; m < invmovedetailList.Count; m++)
            {
                var tempdeatil = invmovedetailList[m];
                var skulot = tempdeatil.skulot;
                // Checks run in order: owner, then SKU, then target location. Only the first
                // failure is reported.
                if (string.IsNullOrEmpty(tempdeatil.ownerid))
                {
                    msg = C.R("VAS_000257");
                    break;
                }
                if (string.IsNullOrEmpty(tempdeatil.skuid))
                {
                    msg = C.R("VAS_000259");
                    break;
                }
                // The target location is optional and is only checked for existence when one is
                // given.
                if (!string.IsNullOrEmpty(tempdeatil.toloc) && unity.Resolve<CrudRepository<location>>().GetByID(tempdeatil.toloc) == null)
                {
                    msg = C.R(string.Format(C.R("WebApiService_000289"), tempdeatil.toloc));
                    break;
                }
                var lotList = new List<string>();
                // The SKU is resolved from the header's OWNER_ID, while the inventory query below
                // filters on the line's ownerid.
                var skuidinfo = CommonMethod.GetSkuIDBySkuBarcode("MOVE", invMoveData.MOVE_ID, invMoveData.OWNER_ID, tempdeatil.skuid, null, wh);
                // The filter starts with the owner condition, and each optional source field below
                // extends the same expression.
                var inviwhere = CommonMethod.ScreenListWhere<vinventory>(null, new List<object[]> { new object[] { "OWNER_ID", tempdeatil.ownerid } }, true, false, true);
                // If lot attributes are given but match no lots, this stops with an error.
                // Otherwise the empty lotList would skip lot filtering at the check below.
                if (!string.IsNullOrEmpty(tempdeatil.skuid) && skulot != null && CommonMethod.CheckModelIsNull(skulot, null))
                {
                    lotList = CommonMethod.GetLotListByLotAttribute(new List<string> { skuidinfo }, skulot, unity);
                    if (lotList.Count == 0)
                    {
                        msg = C.R("BaseInfoService_000034");
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(tempdeatil.fromloc))
                {
                    inviwhere = CommonMethod.ScreenListWhere<vinventory>(inviwhere, new List<object[]> { new object[] { "LOC", tempdeatil.fromloc } }, true, false, true);
                }
                if (!string.IsNullOrEmpty(tempdeatil.fromlpnid))
                {
                    inviwhere = CommonMethod.ScreenListWhere<vinventory>(inviwhere, new List<object[]> { new object[] { "LPN_ID", tempdeatil.fromlpnid } }, true, false, true);
                }
                if (!string.IsNullOrEmpty(tempdeatil.fromcaseid))
                {
                    inviwhere = CommonMethod.ScreenListWhere<vinventory>(inviwhere, new List<object[]> { new object[] { "CASE_ID", tempdeatil.fromcaseid } }, true, false, true);
                }
                // Owner, SKU and AVAILABLE_QTY > 0 go to the query. The compiled expression is a
                // delegate, so the location, LPN and case filters run in memory on the fetched
                // rows.
                var inventory = crudbase.GetByQuery<vinventory>(d => d.OWNER_ID == tempdeatil.ownerid && d.SKU_ID == skuidinfo && d.AVAILABLE_QTY > 0).Where(inviwhere.Compile()).ToList();
                // An empty lotList means no lot restriction.
                if (lotList.Count > 0)
                {
                    inventory = inventory.Where(aquo => lotList.Contains(aquo.LOT)).ToList();
                }
                // Ascending INV_QTY means records holding less stock are used up first.
                var invQueryList = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(inventory).OrderBy(q => q.INV_QTY).ToList();
                // Availability is judged on the mapped USABLE_QTY, not on AVAILABLE_QTY from the
                // view.
                var qty = invQueryList.Sum(q => q.USABLE_QTY);
                // The total is raised before the shortage check, so a failing line's quantity is
                // already counted.
                totalMoveQty += tempdeatil.qty;
                var mqty = tempdeatil.qty;

                // Example: a request for 10 with 7 usable produces a message containing 7 and
                // stops processing.
                if (qty < mqty)
                {
                    msg = C.R("WebApiService_000290(") + qty.ToString() + C.R(")WebApiService_000291");
                    break;
                }
                var i = invmovelist.Count + 1;
                foreach (var item in invQueryList)
                {
                    if (mqty > 0)
                    {
                        var movedetail = new InvMoveDetailEditDTO();
                        WmsAutoMapper.Mapper.Map(item, movedetail);
                        // Example: mqty 10 over records with usable 4, 3 and 8 gives moves of 4, 3
                        // and 3. Later records are skipped once mqty reaches 0.
                        var qty2move = mqty >= item.USABLE_QTY ? item.USABLE_QTY : mqty;
                        mqty = mqty >= item.USABLE_QTY ? (mqty - item.USABLE_QTY) : 0;
                        movedetail.MOVE_QTY = qty2move;
                        movedetail.TO_LOC = tempdeatil.toloc;
                        // When no target case or LPN is requested, the source record's own case or
                        // LPN is kept.
                        movedetail.TO_CASE_ID = string.IsNullOrEmpty(tempdeatil.tocaseid) ? item.CASE_ID : tempdeatil.tocaseid;
                        movedetail.TO_LPN_ID = string.IsNullOrEmpty(tempdeatil.tolpnid) ? item.LPN_ID : tempdeatil.tolpnid;
                        movedetail.MOVE_ID = invMoveData.MOVE_ID;
                        invmovelist.Add(movedetail);
                        // LINE_ID continues across request details, so each line in the same call
                        // gets its own number.
                        movedetail.LINE_ID = i++;
                    }
                }
            }
            // This is written even after a break, so it then holds the sum up to the failing line.
            invMoveData.TOTAL_MOVE_QTY = totalMoveQty;
            return msg;
        }


        /// <summary>
        /// Passes the options straight to the inventory service, which uses them for later move
        /// operations.
        /// </summary>
        public void SetMoveOptions(MoveOptions options)
        {
            _invInfoService.SetMoveOptions(options);
        }

        public bool? IsConvertValue { get; set; }




        /// <summary>
        ///根据发货单的UDF20标志去生成并处理单据
        /// </summary>
        /// <param name="OrderType"></param>
        /// <param name="LocUsage"></param>
        /// <returns></returns>
        public List<SyncResult> MoveOrderByShippingOrder(string OrderType, string LocUsage, RoleManage.DTO.WHConfigQueryDTO wh)
        {
            var result = new List<SyncResult>();
            // This local container shadows the class field, so every repository and unit of work
            // in this method comes from the warehouse-specific container.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var _InvFun = unity.Resolve<InvFunction>();
            var crudbase = unity.Resolve<CrudRepositoryBase>();

            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
                // Example: "SO,,RT" yields SO and RT, because empty entries are dropped.
                var ordertypes = OrderType.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

                var dolistudfs = crudbase.GetByQuery<shipping_udf>(s => s.SO_UDF20 == "N" || s.SO_UDF20 == string.Empty || s.SO_UDF20 == null).ToList();
                // With no flagged UDF rows, a single failure result is returned and no order is
                // touched.
                if (dolistudfs != null && dolistudfs.Count > 0)
                {
                    var orderids = dolistudfs.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    // Only orders with IS_WAVE equal to N and an ORDER_TYPE_SC in the requested
                    // list are processed.
                    List<shipping_order> Orders = crudbase.GetByQuery<shipping_order>(s => s.IS_WAVE == "N" && orderids.Contains(s.SHIPPING_ORDER_ID) && ordertypes.Contains(s.ORDER_TYPE_SC)).ToList();
                    var Ckorderids = Orders.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    List<ShippingOrderDetailQueryDTO> listship = new List<ShippingOrderDetailQueryDTO>();

                    // Details for all selected orders are loaded and mapped once, then filtered
                    // per order inside the loop.
                    foreach (var item in crudbase.GetByQuery<v_shipping_detail_list>(s => Ckorderids.Contains(s.SHIPPING_ORDER_ID)).ToList())
                    {
                        var model = new ShippingOrderDetailQueryDTO();
                        WmsAutoMapper.Mapper.Map(item, model);
                        listship.Add(model);
                    }

                    foreach (var shOrder in Orders)
                    {

                        // Each order has its own try block, so one failing order resets the unit
                        // of work and records N while the next order still runs.
                        try
                        {
                            #region 此发货单已自动创建成移库单
                            // A move whose EXTERNAL_MOVE_ID equals the order id means the order
                            // was already converted. Only the flag is updated and committed, and
                            // two Y results are added.
                            var invMove = crudbase.GetByQuery<inv_move>(s => s.EXTERNAL_MOVE_ID == shOrder.SHIPPING_ORDER_ID).FirstOrDefault();
                            //已经生成过移库单
                            if (invMove != null)
                            {
                                result.Add(new SyncResult() { WH_ID = "", DATA_ID = shOrder.SHIPPING_ORDER_ID, DATA_LINE_ID = "", LOG_ID = invMove.MOVE_ID, IS_OK = "Y", ERROR_MSG = string.Format(C.R("WebApiService_000295"), shOrder.SHIPPING_ORDER_ID, invMove.MOVE_ID) });
                                UpdateShippingudf(crudbase, shOrder);
                                unitOfWork.Commit(true);
                                result.Add(new SyncResult() { WH_ID = "", DATA_ID = shOrder.SHIPPING_ORDER_ID, DATA_LINE_ID = "", LOG_ID = invMove.MOVE_ID, IS_OK = "Y", ERROR_MSG = C.R("WebApiService_000296") });
                                continue;
                            }
                            #endregion




                            var shipUdf = crudbase.GetByQuery<shipping_udf>(s => s.SHIPPING_ORDER_ID == shOrder.SHIPPING_ORDER_ID).FirstOrDefault();

                            // The move number is generated per warehouse using WH_GID.
                            var numstr = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh.WH_GID);

                            // Header fields link back to the order through EXTERNAL_MOVE_ID and
                            // EXTERNAL_MOVE_ID2, and MOVE_UDF1 is copied from the order's UDF row.
                            var modelEdit = new InvMoveEditDTO() { WH_ID = wh.WH_GID, OWNER_ID = shOrder.OWNER_ID, MOVE_ID = numstr, MOVE_STATUS_SC = DTO.Enum.InvMoveStatus.New, MOVE_MODE_SC = "OrderMove", MOVE_TYPE_SC = "WcsOrder", MOVE_REASON_SC = "Optimize", EXTERNAL_MOVE_ID = shOrder.SHIPPING_ORDER_ID, EXTERNAL_MOVE_ID2 = shOrder.EXTERNAL_ORDER_ID, MOVE_UDF1 = shipUdf.SO_UDF1, MOVE_DATE = DateTime.Now };

                            _invInfoService.SaveInvMoveComfirm(modelEdit, unity, unitOfWork, 10, true);

                            #region DETAIL

                            var invMoveDetailList = new List<InvMoveDetailEditDTO>();

                            var shdetails = listship.Where(s => s.SHIPPING_ORDER_ID == shOrder.SHIPPING_ORDER_ID).ToList();
                            // An order with no details adds no result and does not update the
                            // flag, so it is selected again on the next run.
                            if (shdetails == null || shdetails.Count < 1)
                            {
                                continue;
                            }

                            // Lines sharing owner, SKU, name, pack, pack quantity and UOM become
                            // one move line. Example: two lines of one SKU with 3 and 5 give a
                            // single line of 8.
                            foreach (var item in shdetails.GroupBy(t => new { t.OWNER_ID, t.SKU_ID, t.SKU_NAME, t.PACK_ID, t.PACK_QTY, t.UOM_ID }).Select(g => new { g.Key.OWNER_ID, g.Key.SKU_ID, g.Key.SKU_NAME, g.Key.PACK_ID, g.Key.PACK_QTY, g.Key.UOM_ID, QTY = g.Sum(t => t.ORIGINAL_QTY) }))
                            {
                                InvMoveDetailEditDTO move = new InvMoveDetailEditDTO();
                                move.MOVE_ID = modelEdit.MOVE_ID;
                                move.LOC = "";
                                move.OWNER_ID = item.OWNER_ID;
                                move.SKU_ID = item.SKU_ID;
                                move.SKU_NAME = item.SKU_NAME;
                                move.PACK_ID = item.PACK_ID;
                                move.PACK_QTY = item.PACK_QTY;
                                move.UOM_ID = item.UOM_ID;
                                move.MOVE_QTY = CommonMethod.GetDecValue(item.QTY);
                                move.TO_LOC = "TOLOC";
                                move.MOVE_STATUS_SC = DTO.Enum.InvMoveStatus.New;
                                move.SKU_PROPERTY = "OK";
                                invMoveDetailList.Add(move);
                            }
                            #endregion

                            // An empty return string means the details were saved without error.
                            var complatedstr = _invInfoService.SaveInvMoveComplated(invMoveDetailList, unity, unitOfWork, "Y", "Y", null);
                            SyncResult data = new SyncResult();
                            if (string.IsNullOrEmpty(complatedstr))
                            {
                                data.DATA_ID = shOrder.SHIPPING_ORDER_ID;
                                data.LOG_ID = modelEdit.MOVE_ID;
                                data.IS_OK = "Y";
                                result.Add(data);
                            }
                            else
                            {
                                // 返回处理信息列表
                                data.ERROR_MSG = complatedstr;
                                data.IS_OK = "N";
                                result.Add(data);
                                // Reset discards pending changes for this order before moving on.
                                unitOfWork.Reset();
                                continue;
                            }

                            #region 分配移库单库存
                            // Allocation only runs when saving the details succeeded. Its own
                            // results are added to the same list.
                            var ZalnolorMoveAllocates = _invInfoService.ZalnolorMoveAllocate(unity, unitOfWork, modelEdit.MOVE_ID, LocUsage);
                            result.AddRange(ZalnolorMoveAllocates);
                            // Allocation is committed here, before the status update, so a later
                            // exception in this iteration does not undo it.
                            unitOfWork.Commit(true);
                            #endregion

                            #region 更新移库单状态为已分配
                            // A non-empty return is an error text. It only adds an N result, and
                            // processing continues to the flag update.
                            var invmovestatus = _InvFun.UpdateInvMoveStatus(modelEdit.MOVE_ID, SCM.WMS7.DTO.Enum.InvMoveStatus.Allocated, true, wh, true);
                            if (!invmovestatus.IsNullOrEmpty())
                            {
                                result.Add(new SyncResult
                                {
                                    WH_ID = "",
                                    DATA_ID = modelEdit.EXTERNAL_MOVE_ID,
                                    LOG_ID = modelEdit.MOVE_ID,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = C.R("VAS_000273") + ',' + C.R("VAS_000274") + ":" + invmovestatus
                                });
                            }

                            #endregion
                            // The flag is updated and committed even when the status update
                            // reported an error, and a Y result is still added.
                            UpdateShippingudf(crudbase, shOrder);
                            unitOfWork.Commit(true);
                            result.Add(new SyncResult() { WH_ID = "", DATA_ID = shOrder.SHIPPING_ORDER_ID, DATA_LINE_ID = "", LOG_ID = modelEdit.MOVE_ID, IS_OK = "Y", ERROR_MSG = C.R("WebApiService_000296") });
                        }
                        catch (Exception ex)
                        {
                            // Only changes not yet committed for this order are discarded. Commits
                            // made earlier in the iteration remain.
                            unitOfWork.Reset();
                            result.Add(new SyncResult() { WH_ID = "", DATA_ID = shOrder.SHIPPING_ORDER_ID, DATA_LINE_ID = "", LOG_ID = "", IS_OK = "N", ERROR_MSG = string.Format(C.R("WebApiService_000297"), ex.Message.ToString()) });
                        }
                    }
                }
                else
                {
                    SyncResult cr = new SyncResult();
                    cr.ERROR_MSG = C.R("WebApiService_000298。");
                    cr.IS_OK = "N";
                    result.Add(cr);
                }
            }
            catch (Exception ex)
            {
                // Errors raised before the per-order loop land here, for example a null OrderType
                // failing in Split.
                result.Add(new SyncResult() { WH_ID = "", DATA_ID = "", DATA_LINE_ID = "", LOG_ID = "", IS_OK = "N", ERROR_MSG = string.Format(C.R("WebApiService_000299"), ex.Message.ToString()) });
            }
            return result;

        }
    }
}
