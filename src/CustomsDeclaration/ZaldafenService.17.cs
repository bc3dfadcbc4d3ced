using Quantum.FrameWorkCore;
using AutoMapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using Quantum.Framework.Infrastructure.Extension;
using Quantum.Framework.ServiceModel;
using Quantum.Framework.Infrastructure.DynamicLinq;
using Quantum.Framework.Infrastructure.Paging;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp.Authorization;
using SCM.WMS7.DTO.Edit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Utils;
using SCM.WMS7.Service.Integration;
using System.Data;
using MySqlConnector;
using MySqlConnector.Logging;
using CommandType = System.Data.CommandType;
using SCM.Contract.WMS7.Constants;
using Common = SCM.WMS7.Service.Common;
using SCM.WMS7.Service.EF;
using System.Collections.Concurrent;
using SCM.WMS7.DTO.Query.RWTasks;
using Quantum.Framework;
using Panda.DynamicWebApi.Attributes;
using System.IO.Pipes;
using System.Reflection.PortableExecutable;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.QC;
using SCM.WMS7.DTO.Api.Shipping;
using SCM.WebWork.DTO;
using SCM.WMS7.DTO;
using Microsoft.Extensions.Primitives;
using SCM.Contract.ConvertValue;
using System.Security.Cryptography;
using SCM.WMS7.DTO.OWW;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 易制毒相关
    /// </summary>
    public partial class ZaldafenService : IZaldafenService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        #region 入库

        #endregion

        #region 手持入库

       

        #region 上架

#if CANNOT_COMPILE // never called and in no interface; it is written on another product's data layer (WmsContext, OrderTypeConst/OrderStatusConst/TaskTypeConst, QueryRuleHelper, ApiAskHostRequest, SystemData, StockHelper) that is nowhere in the tree
        /// <summary>
        /// 相关原料查询
        /// </summary>
        /// <param name="login"></param>
        /// <param name="args"></param>
        /// <param name="internalRepeat"></param>
        /// <param name="Receipt_id"></param>
        /// <returns></returns>
        [AppAction]
        public List<inv_lpnDTO> GetReceiptDetailHistory(LoginInfoDTO login, QueryArgs args, InternalRepeat internalRepeat, string Receipt_id)
        {
            var order = WmsContext.receipt.Where(s => s.RECEIPT_ID == Receipt_id).FirstOrDefault();
            if (order == null)
                return new List<inv_lpnDTO>();

            // When the receipt id does not exist, an empty list is returned above.
            var temp = WmsContext.putaway_detail.Where(a => a.RECEIPT_ID == order.RECEIPT_ID).ToList();
            // Keeps one putaway row for each location and SKU pair, so repeated putaways of the
            // same SKU to the same location show once with that first row's LPN, lot and quantity.
            temp = temp.GroupBy(a => new { a.LOC, a.SKU_ID }).Select(b => b.First()).ToList();

            // Every row reports the first location in the checking area as its inbound location;
            // if there is none, loc.LOC throws.
            var loc = WmsContext.location.Where(s => s.AREA == "核对").FirstOrDefault();

            List<inv_lpnDTO> list = new List<inv_lpnDTO>();
            foreach (var putaway_detail in temp)
            {
                inv_lpnDTO dto = new inv_lpnDTO();
                var lotatt = WmsContext.lot_att.Where(p => p.LOT == putaway_detail.LOT).FirstOrDefault();
                var receiptdetail = WmsContext.receipt_detail.Where(p => p.RECEIPT_ID == putaway_detail.RECEIPT_ID && p.RECEIPT_DETAIL_ID == putaway_detail.RECEIPT_DETAIL_ID).FirstOrDefault();

                dto.LPN = putaway_detail.LPN;
                dto.RECEIPT_ID = putaway_detail.RECEIPT_ID;
                dto.SKU_ID = putaway_detail.SKU_ID;
                dto.SUGGEST_LOC = putaway_detail.LOC;
                dto.LOT = putaway_detail.LOT;
                // Assumes every putaway row has a lot_att row and a receipt_detail row; either one
                // missing throws a null reference.
                dto.BATCH_NO = lotatt.LOTATT06;
                dto.BOX_NO = receiptdetail.LOTTABLE02;
                dto.IN_LOC = loc.LOC;
                dto.QTY = putaway_detail.PUTAWAY_QTY;

                list.Add(dto);
            }


            return list;
        }
#endif

        #endregion

        #region 上架审核

#if CANNOT_COMPILE // never called and in no interface; it is written on another product's data layer (WmsContext, OrderTypeConst/OrderStatusConst/TaskTypeConst, QueryRuleHelper, ApiAskHostRequest, SystemData, StockHelper) that is nowhere in the tree
        /// <summary>
        /// 上架审核查询
        /// </summary>
        /// <param name="login"></param>
        /// <param name="args"></param>
        /// <param name="internalRepeat"></param>
        /// <param name="Receipt_id"></param>
        /// <returns></returns>
        [AppAction]
        public List<inv_lpnDTO> GetReceiptDetailHistory1(LoginInfoDTO login, QueryArgs args, InternalRepeat internalRepeat, string Receipt_id)
        {
            var order = WmsContext.receipt.Where(s => s.RECEIPT_ID == Receipt_id).FirstOrDefault();
            if (order == null)
                return new List<inv_lpnDTO>();

            // Unlike the putaway query above, rows are not grouped here, so the review shows every
            // putaway row.
            var temp = WmsContext.putaway_detail.Where(a => a.RECEIPT_ID == order.RECEIPT_ID).ToList();

            var loc = WmsContext.location.Where(s => s.AREA == "核对").FirstOrDefault();

            List<inv_lpnDTO> list = new List<inv_lpnDTO>();
            foreach (var putaway_detail in temp)
            {
                inv_lpnDTO dto = new inv_lpnDTO();
                var lotatt = WmsContext.lot_att.Where(p => p.LOT == putaway_detail.LOT).FirstOrDefault();
                var receiptdetail = WmsContext.receipt_detail.Where(p => p.RECEIPT_ID == putaway_detail.RECEIPT_ID && p.RECEIPT_DETAIL_ID == putaway_detail.RECEIPT_DETAIL_ID).FirstOrDefault();

                dto.LPN = putaway_detail.LPN;
                dto.RECEIPT_ID = putaway_detail.RECEIPT_ID;
                dto.SKU_ID = putaway_detail.SKU_ID;
                dto.SUGGEST_LOC = putaway_detail.LOC;
                dto.LOT = putaway_detail.LOT;
                dto.BATCH_NO = lotatt.LOTATT06;
                dto.BOX_NO = receiptdetail.LOTTABLE02;
                dto.IN_LOC = loc.LOC;
                dto.QTY = putaway_detail.PUTAWAY_QTY;

                list.Add(dto);
            }


            return list;
        }
#endif

        #endregion

        #endregion

        #region 出库
#if CANNOT_COMPILE // never called and in no interface; it is written on another product's data layer (WmsContext, OrderTypeConst/OrderStatusConst/TaskTypeConst, QueryRuleHelper, ApiAskHostRequest, SystemData, StockHelper) that is nowhere in the tree
        public List<ShippingOrderStockupDTO> GetOrderListYZM(QueryArgs args, LoginInfoDTO login, DataTypeEnum dataType)
        {
            if (dataType == DataTypeEnum.Query)
                args.Filter = ShippingOrderStockupQueryFilter();
           
            List<ShippingOrderStockupDTO> orderList = new List<ShippingOrderStockupDTO>();
            // Only orders with stock-up quantity, of the YZM order type and for the one fixed
            // owner, are listed.
            var querableList = WmsContext.v_praccu_shipping_list
            .Where(o => o.TOTAL_STOCKUP_QTY > 0 && o.ORDER_TYPE == OrderTypeConst.ID.YZM).Where(o => o.OWNER_ID == "UD0147");

            var pageParam = new PageParamters
            {
                PageIndex = args.PageIndex,
                PageSize = args.PageSize,
                OrderBy = args.OrderField is null ? string.Empty : $"{args.OrderField}".Replace("desc", "descending").Replace("asc", "ascending"),
                GroupBy = args.GroupField ?? string.Empty,
                Aggregates = args.Aggregates
            };
            var pageData = querableList.GetPage<v_praccu_shipping_list, ShippingOrderStockupDTO>(args.Filter, pageParam, queryOption: new QueryOption { ClientAssemblyName = login.AppId, ClientParamters = new(login, args) });
            orderList = pageData.Rows.ToList();

            //设置注入标记
            var orderIds = orderList.Select(o => o.SHIPPING_ORDER_ID).ToList();
            // The counts and inject flags are worked out only for the order ids on the current
            // page, not for the whole result.
            var stockDetailInfos = WmsContext.shipping_stockup_detail.Where(s => orderIds.Contains(s.SHIPPING_ORDER_ID))
                .GroupBy(o => o.SHIPPING_ORDER_ID)
                .Select(g => new
                {
                    SHIPPING_ORDER_ID = g.Key,
                    details = g
                });
            var detailWithFlag = stockDetailInfos.Select(g => new
            {
                g.SHIPPING_ORDER_ID,
                DETAIL_CNT = g.details.Count(),
                INJECT = g.details.Any(n => n.LOTTABLE03 == YesOrNo.Yes)
            });
            // Both dictionaries enumerate the same query, so it runs against the database twice.
            Dictionary<string, bool> flagMap = detailWithFlag.ToDictionary(t => t.SHIPPING_ORDER_ID, t => t.INJECT);
            Dictionary<string, int> detailCntMap = detailWithFlag.ToDictionary(t => t.SHIPPING_ORDER_ID, t => t.DETAIL_CNT);
            foreach (var o in orderList)
            {
                // An order with no stock-up lines gets false and 0 from GetValueOrDefault.
                o.HAS_INJECT = flagMap.GetValueOrDefault(o.SHIPPING_ORDER_ID);
                o.DETAIL_CNT = detailCntMap.GetValueOrDefault(o.SHIPPING_ORDER_ID);
            }

            return orderList;
        }
#endif

        #endregion

        #region 出库缺货管理
#if CANNOT_COMPILE // never called and in no interface; it is written on another product's data layer (WmsContext, OrderTypeConst/OrderStatusConst/TaskTypeConst, QueryRuleHelper, ApiAskHostRequest, SystemData, StockHelper) that is nowhere in the tree
        /// <summary>
        /// 汇总缺货信息
        /// </summary>
        /// <param name="WAVE_ID"></param>
        /// <param name="args"></param>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public List<StockPickDetail> GetStockPickListYZM(string WAVE_ID, QueryArgs args, LoginInfoDTO login, DataTypeEnum dataType)
        {
            if (dataType == DataTypeEnum.Query) args.Filter = StockPickPickQueryFilter();
            var querableList = WmsContext.v_stock_pick_yzm_detail.AsQueryable();
            var pageParam = new PageParamters
            {
                PageIndex = args.PageIndex,
                PageSize = args.PageSize,
                OrderBy = args.OrderField is null ? string.Empty : $"{args.OrderField}".Replace("desc", "descending").Replace("asc", "ascending"),
                GroupBy = args.GroupField ?? string.Empty,
                Aggregates = args.Aggregates
            };
            var pageData = querableList.GetPage<v_stock_pick_yzm_detail, StockPickDetail>(args.Filter, pageParam, queryOption: new QueryOption { ClientAssemblyName = login.AppId, ClientParamters = new(login, args) });
            if (dataType == DataTypeEnum.Excel)
            {
                return pageData.Rows.ToList();
            }
            var sortList = pageData.Rows.ToList();
            return sortList;
        }
#endif

  

        #endregion


        #region 拣货

#if CANNOT_COMPILE // never called and in no interface; it is written on another product's data layer (WmsContext, OrderTypeConst/OrderStatusConst/TaskTypeConst, QueryRuleHelper, ApiAskHostRequest, SystemData, StockHelper) that is nowhere in the tree
        /// <summary>
        /// 获取拣货明细信息,支持按拣货单查询，也支持按拣货库位查询
        /// 引入逻辑，备货暂存区没有剩余
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        [AppAction]
        public List<StockPickDetail> GetPickDetailYZM(ShippingStockupDetailDTO query)
        {
            //暂时只取一个关键字
            if (string.IsNullOrEmpty(query.PICK_TASK_ID) &&
                string.IsNullOrEmpty(query.STOCK_PICK_ID) &&
                string.IsNullOrEmpty(query.LOC) &&
                string.IsNullOrEmpty(query.SHIPPING_ORDER_ID) &&
                string.IsNullOrEmpty(query.WAVE_ID))
                return new List<StockPickDetail>();
            var querableList = WmsContext.v_stock_pick_yzm_detail.AsQueryable();

            if (!string.IsNullOrEmpty(query.STOCK_PICK_ID))
                querableList = querableList.Where(o => o.STOCK_PICK_ID == query.STOCK_PICK_ID);
            if (!string.IsNullOrEmpty(query.WAVE_ID))
                querableList = querableList.Where(o => o.WAVE_ID == query.WAVE_ID);
           
            //可根据拣货库位+拣货单号查询
            if (!string.IsNullOrEmpty(query.LOC))
                querableList = querableList.Where(o => o.LOC == query.LOC).OrderBy(u => u.SKU_ID).ThenBy(s => s.PRODUCE_DATE);
            //根据拣货单号查询
            if (!string.IsNullOrEmpty(query.PICK_TASK_ID))
                querableList = querableList.Where(o => o.PICK_TASK_ID == query.PICK_TASK_ID);

            List<StockPickDetail> sortList = new List<StockPickDetail>();

            // Only rows that still have a quantity to pick are returned.
            var dp = querableList.Where(o => o.STOCK_PICK_QTY > 0)
                      .OrderByDescending(s => s.CALLBACK_DATE).ThenBy(u => u.SKU_ID).ThenBy(s => s.PRODUCE_DATE);
            sortList = dp.ToList();

            return sortList;
        }
#endif

#if CANNOT_COMPILE // never called and in no interface; it is written on another product's data layer (WmsContext, OrderTypeConst/OrderStatusConst/TaskTypeConst, QueryRuleHelper, ApiAskHostRequest, SystemData, StockHelper) that is nowhere in the tree
        /// <summary>
        /// 根据拣货Id和拣货库位 分页查询拣货库位下商品汇总的信息
        /// </summary>
        /// <param name="args"></param>
        /// <param name="login"></param>
        /// <param name="dataType"></param>
        /// <returns></returns>
        [AppAction]
        public List<StockPickDetail> SearchPickList(QueryArgs args, LoginInfoDTO login, DataTypeEnum dataType)
        {
            if (dataType == DataTypeEnum.Query) args.Filter = QueryRuleHelper.GetQueryRules<SCM.WMS7.DTO.Query.StockPickDetail>(this.Request);
            var querableList = WmsContext.v_stock_pick_yzm_detail.AsQueryable();
            var pageParam = new PageParamters
            {
                PageIndex = args.PageIndex,
                PageSize = args.PageSize,
                OrderBy = args.OrderField is null ? string.Empty : $"{args.OrderField}".Replace("desc", "descending").Replace("asc", "ascending"),
                GroupBy = args.GroupField ?? string.Empty,
                Aggregates = args.Aggregates
            };
            var pageData = querableList.GetPage<v_stock_pick_yzm_detail, StockPickDetail>(args.Filter, pageParam, queryOption: new QueryOption { ClientAssemblyName = login.AppId, ClientParamters = new(login, args) });
            // An empty page is reported as a warning rather than returned as an empty list.
            if (pageData.Page.TotalRows == 0)
            {
                throw new WarnInfoException("没有可拣货任务");
            }
            if (dataType == DataTypeEnum.Excel)
            {
                return pageData.Rows.ToList();
            }
            var sortList = pageData.Rows.ToList();

            return sortList;
        }
#endif

#if CANNOT_COMPILE // never called and in no interface; it is written on another product's data layer (WmsContext, OrderTypeConst/OrderStatusConst/TaskTypeConst, QueryRuleHelper, ApiAskHostRequest, SystemData, StockHelper) that is nowhere in the tree
        /// <summary>
        /// 箱拣货
        /// 使用箱拣货，拣货数过大的情况下，会无法拣货
        /// </summary>
        /// <param name="login"></param>
        /// <param name="args"></param>
        /// <param name="pickDetail"></param>
        [AppAction]
        public void PickLocCase(LoginInfoDTO login, QueryArgs args, ShippingPickDetailDTO pickDetail)
        {
            using (var tran = WmsContext.Database.BeginTransaction())
            {
                var total_pick = WmsContext.shipping_pick_task.Where(o => o.PICK_TASK_ID == pickDetail.PICK_TASK_ID).FirstOrDefault();
                // A task with a wave stamps the wave's first pick time; otherwise the order's time
                // is stamped. Both only set it when it is still empty, so a repeat pick keeps the
                // first time.
                if (total_pick?.WAVE_ID != null)
                {
                    //波次拣货，设置波次首拣时间
                    wave wave = WmsContext.wave.First(s => s.WAVE_ID == total_pick.WAVE_ID);
                    if (wave.FIRST_PICK_DATE == null)
                        wave.FIRST_PICK_DATE = DateTime.Now;
                }
                else
                {
                    // First() throws when the task is not found or has no matching order, which
                    // aborts before any quantity is checked.
                    shipping_order shipping_order = WmsContext.shipping_order.Where(o => o.SHIPPING_ORDER_ID == total_pick.SHIPPING_ORDER_ID).First();

                    if (shipping_order?.FIRST_PICK_DATE == null)
                        shipping_order.FIRST_PICK_DATE = DateTime.Now;
                }
                // This check runs after the first-pick date is set in the context, but a thrown
                // exception leaves it unsaved and uncommitted.
                if (pickDetail.STOCK_PICK_QTY <= 0)
                {
                    throw new WarnInfoException($"拣货数量[{pickDetail.STOCK_PICK_QTY}]需大于0。");
                }
                //可能会拣其他拣货单的货补充，逻辑是，只根据sku，无所谓的。

                var queryStockPick = from sd in WmsContext.shipping_stockup_detail
                                     where sd.STOCK_PICK_ID == pickDetail.STOCK_PICK_ID &&
                                           sd.LOC == pickDetail.LOC &&
                                           sd.SKU_ID == pickDetail.SKU_ID
                                     select sd;
                queryStockPick = queryStockPick.OrderBy(o => o.PRODUCE_DATE);
                var listStockPick = queryStockPick.ToList();

                //可能会拣其他拣货单的货补充，逻辑是，只根据sku，无所谓的。

                var queryOtherStockPick = from sd in WmsContext.shipping_stockup_detail
                                          where sd.STOCK_PICK_ID == pickDetail.STOCK_PICK_ID &&
                                                sd.LOC != pickDetail.LOC &&
                                                sd.SKU_ID == pickDetail.SKU_ID
                                          select sd;
                queryOtherStockPick = queryOtherStockPick.OrderBy(o => o.PRODUCE_DATE);
                var listOtherStockPick = queryOtherStockPick.ToList();

                int allow = 0;
                decimal tempqty = pickDetail.STOCK_PICK_QTY;
                foreach (var dItem in listStockPick)
                {
                    allow = allow + 1;
                    // Guard against runaway iteration: more than 1000 matching stock-up lines for
                    // one pick aborts the whole transaction.
                    if (allow > 1000)
                        throw new WarnInfoException("进入死循环，需要查看数据点，左侧红字是在干啥~");

                    shipping_pick_detail Dilat = new()
                    {
                        PICK_TASK_ID = pickDetail.PICK_TASK_ID,
                        STATUS = OrderStatusConst.ID.ALREADY_COMPLETED,
                        CALLBACK_DATE = DateTime.Now,
                        WAVE_ID = dItem.WAVE_ID,
                    };

                    // Takes the whole remaining requested quantity from this line when its open
                    // amount (STOCKUP_QTY minus PICKED_QTY) covers it. For example, stock-up 10
                    // with 4 picked has 6 open, so a request of 5 lands here, PICKED_QTY becomes 9
                    // and the loop then stops.
                    if (dItem.STOCKUP_QTY - dItem.PICKED_QTY >= tempqty)
                    {
                        //备货量够拣一次性就拣走了
                        if (dItem.PICKED_QTY >= 0)
                        {
                            dItem.PICKED_QTY = dItem.PICKED_QTY + tempqty;
                            Dilat.SHIPPING_ORDER_ID = dItem.SHIPPING_ORDER_ID;
                            Dilat.LINE_ID = dItem.LINE_ID;
                            Dilat.PICK_DATE = DateTime.Now;
                            Dilat.PICK_QTY = tempqty;
                        }
                        else
                        {
                            dItem.PICKED_QTY = 0 + tempqty;
                            Dilat.SHIPPING_ORDER_ID = dItem.SHIPPING_ORDER_ID;
                            Dilat.LINE_ID = dItem.LINE_ID;
                            Dilat.PICK_DATE = DateTime.Now;
                            Dilat.PICK_QTY = tempqty;
                        }
                        tempqty = 0;
                    }
                    else
                    {
                        //备货量不够要多次拣货
                        if (dItem.STOCKUP_QTY - dItem.PICKED_QTY > 0)
                        {
                            // The open amount is cast to int, so a fractional remainder is
                            // dropped. For example, 6.5 open takes 6 and leaves 0.5 on the
                            // request.
                            int qty = (int)(dItem.STOCKUP_QTY - dItem.PICKED_QTY);
                            dItem.PICKED_QTY = dItem.PICKED_QTY + qty;
                            tempqty = tempqty - qty;
                            Dilat.SHIPPING_ORDER_ID = dItem.SHIPPING_ORDER_ID;
                            Dilat.LINE_ID = dItem.LINE_ID;
                            Dilat.PICK_DATE = DateTime.Now;
                            Dilat.PICK_QTY = qty;
                        }
                    }

                    // Every line the loop visits that belongs to a wave sets that wave to
                    // completed-not-seeded, whether or not this pick finished the wave.
                    if (dItem.WAVE_ID != null)
                        WmsContext.wave
                                     .Where(p => p.WAVE_ID == dItem.WAVE_ID)
                                     .SetField(p => p.STATUS).WithValue(OrderStatusConst.ID.COMPLETED_NOT_SEEDED)
                                     .Update();

                    if (Dilat.PICK_QTY > 0)
                        WmsContext.shipping_pick_detail.Add(Dilat);
                    // Stops as soon as the request is fully placed, so later lines sorted by
                    // PRODUCE_DATE are left untouched and the earliest produced stock is used
                    // first.
                    if (tempqty <= 0)
                        break;
                }

                // Anything still unplaced rolls back the whole pick, because the transaction is
                // disposed without Commit. When the same SKU is staged for this pick at other
                // locations the error reports an over-pick; otherwise it reports the case pick as
                // failed.
                if (tempqty > 0)
                {
                    if (listOtherStockPick.Count > 0)
                        throw new WarnInfoException($"[{pickDetail.LOC}]库位[{pickDetail.SKU_ID}]商品超拣");
                    else
                        throw new WarnInfoException($"[{pickDetail.LOC}]库位[{pickDetail.SKU_ID}]箱拣货失败。");
                }

                // The first-pick date, the PICKED_QTY updates and the new detail rows are saved
                // together only after the quantity check passes.
                WmsContext.SaveChanges();
                tran.Commit();
            }
        }
#endif
        #endregion

        #region 移动
#if CANNOT_COMPILE // never called and in no interface; it is written on another product's data layer (WmsContext, OrderTypeConst/OrderStatusConst/TaskTypeConst, QueryRuleHelper, ApiAskHostRequest, SystemData, StockHelper) that is nowhere in the tree
        /// <summary>
        /// 按箱移动
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        [AppAction]
        public InvLpnQueryDTO InvLocaMoveNew(InvLpnQueryDTO query)
        {
            using (var tran = WmsContext.Database.BeginTransaction())
            {
                if (string.IsNullOrEmpty(query.TO_LPN))
                    throw new WarnInfoException("请输入目标托盘");
                var target_lpn = WmsContext.Container.Where(s => s.LPN == query.TO_LPN).FirstOrDefault();

                if (target_lpn == null)
                    throw new WarnInfoException("请输入有效的托盘");
                // The target must be a loose-pick pallet that is in usable status; case pallets
                // and pallets in any other status are rejected.
                if (target_lpn.LPN_TYPE == InventoryTypeConst.CASE_QTY)
                    throw new WarnInfoException("目标托盘不是拆零托盘,不支持拆零");
                if (target_lpn.LPN_STATUS != LpnStatusConst.ID.USABLE)
                    throw new WarnInfoException("只对可用X数据起作用，请先打开托盘,码托盘");
                //需要移动的商品
                var moveList = WmsContext.inv_lpn_detail
                             .Where(r => query.LPN_DETAIL_IDS.Contains(r.LPN_DETAIL_ID) && r.QTY > 0)
                             .ToList();
                if (moveList.Count == 0)
                {
                    throw new WarnInfoException($"移拣货数为零可能存在问题。");
                }
                MoveQtyToNewLocLpnByUnit(moveList, query.TO_LPN);
                // SOURCE decides the follow-up. Each block below runs only for its own module
                // value, and the caller's query is changed in place and returned.
                if (query.SOURCE == ConstValue.ConstModuleType.SOURCE)
                {
                    var splitModel = new SplitTaskDTO
                    {
                        IdList = moveList.Select(c => c.LPN).Distinct().ToList(),
                        TargetLpn = query.TO_LPN,
                        IdType = TransferPlanIdTypeConst.LPN
                    };
                    SendMessageToHostConvey(ConstValue.JavaInterface.SPLIT, splitModel);
                    if (!query.isSeparate)
                    {
                        // When the shift check reports the same start and target location, the
                        // route is finished at once; otherwise the route is sent on to be run.
                        string host = ApiAskHostRequest.GetApiAdr(ConstValue.JavaInterface.CELL131_SHIFT_CHECK);
                        ShiftRoute shiftRoute = WmsContext.HttpPost<ShiftRoute>(splitModel, host);
                        //设置执行路线
                        if (shiftRoute.startLoc == shiftRoute.targetLoc)
                        {
                            MakeDownRouteFinish(splitModel.TargetLpn);
                        }
                        else
                        {
                            MakeDownRouteGo(splitModel, shiftRoute);
                        }
                    }

                }
                if (query.SOURCE == ConstValue.ConstModuleType.INV_LPN)
                {
                    var fromLpn = moveList[0].LPN;
                    foreach (var o in moveList)
                    {
                        o.LPN = query.TO_LPN;
                    }
                    // The details are re-pointed to the target pallet before the messages are
                    // built, so moveList[0].LPN here already equals TO_LPN.
                    WmsContext.SaveChanges(false);
                    if (!query.isSeparate)
                    {
                        query.TO_LPN = target_lpn.LPN;
                        query.LOC = WmsContext.Container.Where(s => s.LPN == target_lpn.LPN).Select(c => c.LOC).FirstOrDefault();
                        query.LPN = WmsContext.Container.Where(s => s.LPN == fromLpn).Select(c => c.LPN).FirstOrDefault();
                        SendMessageToHostConvey(ConstValue.JavaInterface.NEWSPLIT, query);
                    }

                }
                if (query.SOURCE == ConstValue.ConstModuleType.SHIPPING_PICK)
                {

                    foreach (var o in moveList)
                    {
                        o.LPN = query.TO_LPN;
                    }
                    WmsContext.SaveChanges(false);
                    if (!query.isSeparate)
                    {
                        // The OR matches WAVE_ID or SHIPPING_ORDER_ID against the text of
                        // query.SHIPPING_ORDER_ID, and Contains here is a substring test, not an
                        // equality check.
                        var all_shipping_task = WmsContext.shipping_task.Where(p => query.SHIPPING_ORDER_ID.Contains(p.WAVE_ID) || query.SHIPPING_ORDER_ID.Contains(p.SHIPPING_ORDER_ID)).Where(o => o.TASK_TYPE == TaskTypeConst.ID.PICK).ToList();
                        if (all_shipping_task.Count == 0)
                            throw new WarnInfoException("没有多个出库单相关shipping_task数据");
                        List<LoadDetailDTO> list = new List<LoadDetailDTO>();
                        foreach (var po in all_shipping_task)
                        {
                            LoadDetailDTO po_root_item = new()
                            {
                                TASK_ID = po.TASK_ID,
                                FROM_LPN = po.LPN,
                                TO_LPN = query.TO_LPN,
                                TASK_TYPE = TaskTypeConst.ID.PICK,
                            };
                            list.Add(po_root_item);
                        }
                        query.TO_LPN = target_lpn.LPN;

                        query.LOC = WmsContext.Container.Where(s => s.LPN == target_lpn.LPN).Select(c => c.LOC).FirstOrDefault();
                        query.LPN = WmsContext.Container.Where(s => s.LPN == moveList[0].LPN).Select(c => c.LPN).FirstOrDefault();
                        SendMessageToHostConvey(ConstValue.JavaInterface.NEWSPLIT, query, list);
                    }
                }
                if (query.SOURCE == ConstValue.ConstModuleType.INV_MOVE_TASK)
                {
                    var allplan = WmsContext.shipping_task.Where(s => query.SHIPPING_ORDER_ID.Contains(s.ID)).Where(p => p.TASK_TYPE == "move").ToList();
                    // Only the first move task's pallet is compared with the scanned pallet, and
                    // the remaining tasks are not checked.
                    if (allplan.Count > 0 && allplan[0].LPN != query.LPN)
                        throw new WarnInfoException("扫描的建议托盘与生成拆零任务的托盘不一致，请重新选择托盘。");
                    foreach (var o in moveList)
                    {
                        o.LPN = query.TO_LPN;
                    }
                    // The matching move tasks are marked completed and pointed at the target
                    // pallet in the same save as the moved details.
                    foreach (var tran_re in allplan)
                    {
                        tran_re.TASK_STATUS = FullTaskStatusConst.ID.COMPLETED;
                        tran_re.LPN = target_lpn.LPN;
                    }
                    WmsContext.SaveChanges(false);
                    if (!query.isSeparate)
                    {
                        query.TO_LPN = target_lpn.LPN;
                        query.LOC = WmsContext.Container.Where(s => s.LPN == target_lpn.LPN).Select(c => c.LOC).FirstOrDefault();
                        query.LPN = WmsContext.Container.Where(s => s.LPN == moveList[0].LPN).Select(c => c.LPN).FirstOrDefault();
                        SendMessageToHostConvey(ConstValue.JavaInterface.NEWSPLIT, query);
                    }
                }
                // Everything above commits together, but messages already sent to the host are not
                // taken back if the commit fails.
                tran.Commit();
            }
            return query;
        }
#endif

        #endregion
    }

    #region DTO
    public class LotatQueryDTOT : LotAttDTO
    {
        /// <summary>
        /// 商品名称
        /// </summary>
        public string SKU_NAME { get; set; }
        /// <summary>
        /// 货主名称
        /// </summary>
        public string OWNER_NAME { get; set; }
        /// <summary>
        /// 作业类型
        /// </summary>
        public string ORDER_TYPE { get; set; }
    }
    public class result
    {
        public string code { get; set; }
        public string message { get; set; }



    }

    public class RuleLocaDTO
    {
        public string LOC { get; set; }

    }
    public partial class inv_countDTO
    {
        public bool IS_EDIT { get; set; }
        public bool CAN_COMMIT { get; set; }


    }
    #endregion
    #region 提供基础方法
    #region 自动化相关的调用方法
    public class ShiftRoute
    {
        public string startLoc;
        public string targetLoc;
        public List<String> shiftRoutes;
    }
    public class ShiftRouteAll
    {
        public ShiftRoute shiftRoute;
        public List<string> errorMsgs;
    }
    #endregion

    #endregion
}
