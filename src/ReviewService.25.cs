/*
 * Records one review (packing) submission for a shipping order and moves the reviewed quantities
 * on to its pick lines. SaveShippingPackage finds or creates the order's shipping_packing header,
 * then walks each requested carton. For each one it either adds the scanned items to a matching
 * stored carton or creates a new carton with a generated number, checking every item against the
 * picked-minus-reviewed quantity of its pick lines. The accepted items are then merged into
 * existing packing list rows with the same carton, SKU, UOM and lot key, or added as new rows, and
 * the header's packed total and status are recalculated. Finally the added quantities are spread
 * pack by pack over the pick lines, the unit of work is committed once and SendMessage runs, with
 * three in-memory collections carrying the items from each stage to the next.
 */
#region << 版 本 注 释 >>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.Framework;
using Quantum.Framework.Ado;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework.Database;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;

using SCM.Message.DTO.WMSDTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Review;
#endregion


namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// Returns EXEC_RESULT "Y" with the packing id, or "N" with a resource message at the first
        /// failed check. quickpackage "Y" always opens a new carton and marks it complete.
        /// ischeckuser "Y" reuses only a processing carton reviewed by the current user. areaidlist
        /// narrows the pick lines through ExecAddAuthAreaOrLoc. A null packingdto goes straight to
        /// the final "N" result.
        /// </summary>
        public WebApiResult SaveShippingPackage(ShippingPackingEditDTO packingdto, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string quickpackage = "N", string ischeckuser = "N"
                                                , List<string> areaidlist = null)
        {
            // Every repository, the unit of work, OutboundFunction and MessageTool are resolved
            // from the container that wh supplies.
            var container = wh.GetUnityContainer();
            UnitOfWork<scmwmsContext> _unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepository<shipping_packing> shippingPackingRepository = container.Resolve<CrudRepository<shipping_packing>>();
            CrudRepository<shipping_packing_detail> shippingPackingDetailRepository = container.Resolve<CrudRepository<shipping_packing_detail>>();
            CrudRepository<shipping_packing_detail_list> shippingPackingDetailListRepository = container.Resolve<CrudRepository<shipping_packing_detail_list>>();
            CrudRepository<shipping_order_detail> shippingOrderDetailRepository = container.Resolve<CrudRepository<shipping_order_detail>>();
            CrudRepository<shipping_pick_detail> shippingPickDetailRepository = container.Resolve<CrudRepository<shipping_pick_detail>>();
            CrudRepository<shipping_order> shippingOrderRepository = container.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_trade_partner> shippingTradePartnerRepository = container.Resolve<CrudRepository<shipping_trade_partner>>();
            CrudRepository<sku> skuRepository = container.Resolve<CrudRepository<sku>>();
            CrudRepository<pack_detail> packDetailRepository = container.Resolve<CrudRepository<pack_detail>>();
            CrudRepository<location> locRepository = container.Resolve<CrudRepository<location>>();
            CrudRepository<area_detail> arearepository = container.Resolve<CrudRepository<area_detail>>();
            var _outboundFunction = container.Resolve<OutboundFunction>();

            var _messageTool = container.Resolve<MessageTool>();
            // The event code is registered before any SavePostEventLog call made for a new carton;
            // SendMessage runs only after the commit.
            _messageTool.RegisterStandardPostEventCode(StandardPostEventCode.ORDER_OVER_REVIEWED);

            // UserID is written as REVIEW_BY on new cartons and compared when ischeckuser is "Y";
            // user and session are also passed to every UpdatePickDetialStatusAsync call.
            var user = UserContext.GetLoginUser();
            var session = UserContext.GetUserSessionID();
            // A DTO without an order id fails at once with ReviewService_000008, before the order
            // status check.
            if (packingdto != null && string.IsNullOrEmpty(packingdto.SHIPPING_ORDER_ID))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG =C.R("ReviewService_000008") };
            }
            bool IsAdd = false;

            if (packingdto != null)
            {
                // Runs for the Review step of this order before any packing data is read or
                // written.
                _outboundFunction.CheckShippingOrderStatus(container, packingdto.SHIPPING_ORDER_ID, OrderOptionStep.Review);

                // The order comes from the BarCodeSingle cache when present. Otherwise it is
                // mapped from the shipping_order row, with the trade partner row, fetched by the
                // same order id, mapped over it when found.
                var orderInfo = BarCodeSingle.GetInstance().GetOrder(packingdto.SHIPPING_ORDER_ID);
                if (orderInfo == null)
                {
                    orderInfo = new ShippingOrderEditDTO();
                    var orderModel = shippingOrderRepository.GetByID(packingdto.SHIPPING_ORDER_ID);
                    WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(orderModel, orderInfo);
                    var orderPartner = shippingTradePartnerRepository.GetByID(orderModel.SHIPPING_ORDER_ID);
                    
                    if (orderPartner != null)
                    {
                        WmsAutoMapper.Mapper.Map<shipping_trade_partner, ShippingOrderEditDTO>(orderPartner, orderInfo);
                    }
                }

                //通过复核单子表查看此出库单是否已经复核过

                shipping_packing model = shippingPackingRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == packingdto.SHIPPING_ORDER_ID, true, false).FirstOrDefault();
                // An existing header is reused as it is: only its id is copied onto the DTO, so
                // later carton and list queries look under that id.
                if (model != null)
                {
                    packingdto.SHIPPING_PACKING_ID = model.SHIPPING_PACKING_ID;
                }
                else
                {
                    // A new header starts in status New with zero totals and takes its order,
                    // customer, carrier and wave fields from orderInfo; its id comes from the
                    // SHIPPING_PACKING number sequence for this warehouse.
                    packingdto.PACKING_STATUS_SC = OrderStatus.New.ToString();
                    packingdto.PACKING_TYPE_SC = "";
                    packingdto.SHIPPING_ORDER_ID = orderInfo.SHIPPING_ORDER_ID;
                    packingdto.EXTERNAL_ORDER_ID = orderInfo.EXTERNAL_ORDER_ID;
                    packingdto.WAYBILL_NO = orderInfo.WAYBILL_NO;
                    packingdto.OWNER_ID = orderInfo.OWNER_ID;
                    packingdto.OWNER_NAME = "";
                    packingdto.CUSTOMER_ID = orderInfo.CUSTOMER_ID;
                    packingdto.CUSTOMER_NAME = orderInfo.CUSTOMER_NAME;
                    packingdto.CARRIER_ID = orderInfo.CARRIER_ID;
                    packingdto.CARRIER_NAME = orderInfo.CARRIER_NAME;
                    packingdto.TOTAL_PACKING_QTY = 0;
                    packingdto.TOTAL_CARTON_COUNT = 0;
                    packingdto.WAVE_ID = orderInfo.WAVE_ID;
                    packingdto.SHIPPING_PACKING_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING", wh);

                    model = new shipping_packing();
                    WmsAutoMapper.Mapper.Map<ShippingPackingEditDTO, shipping_packing>(packingdto, model);
                    AutoFillModelData(model);

                    // Inserted here, so IsAdd is set and the header is not passed to Update again
                    // at the end of the detail branch.
                    shippingPackingRepository.Insert(model);

                    IsAdd = true;
                }

                // detailbjlist collects every scanned item accepted in this request; it feeds the
                // in-request quantity checks and later the packing list rows. Sppdl holds newly
                // created list rows.
                List<ShippingPackingDetailListEditDTO> detailbjlist = new List<ShippingPackingDetailListEditDTO>();
                List<shipping_packing_detail_list> Sppdl = new List<shipping_packing_detail_list>();
                // Maps each merged request item to a new entity mapped from its list row before
                // the merge, so the pick update can subtract the old quantity from the new one.
                Dictionary<ShippingPackingDetailListEditDTO, shipping_packing_detail_list> updateitems = new Dictionary<ShippingPackingDetailListEditDTO, shipping_packing_detail_list>();


                var packingDetailList = packingdto.packingdetail;
                // With no cartons in the request only the header is ensured and a new header keeps
                // status New; Sppdl and updateitems stay empty, so no pick line is touched before
                // the commit.
                if (packingDetailList != null && packingDetailList.Count > 0)
                {
                    // Both lists cover the whole order; the pick lines are then cut down by the
                    // area filter, which is skipped when no pick lines were found.
                    var orderDetailList = shippingOrderDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == packingdto.SHIPPING_ORDER_ID, true, false);
                    var pickDetailList = shippingPickDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == packingdto.SHIPPING_ORDER_ID, true, false);
                    if (pickDetailList.Count > 0)
                        pickDetailList = CommonMethod.ExecAddAuthAreaOrLoc<shipping_pick_detail>(pickDetailList, wh, areaidlist);

                    // linelist gives each owner and SKU its pick-from locations; the first one
                    // becomes SPDL_UDF10 of a scanned item.
                    var linelist = pickDetailList.Select(p => new { OWNER_ID = p.OWNER_ID, SKU_ID = p.SKU_ID, LOC = p.FROM_LOC }).Distinct().ToList();
                    var lineids = pickDetailList.Select(p => p.LINE_ID).Distinct().ToList();

                    // Order lines are kept only where a pick line survived the area filter; their
                    // THEORY_WEIGHT feeds the carton weights.
                    orderDetailList = orderDetailList.Where(q => lineids.Contains(q.LINE_ID)).ToList();
                    List<shipping_packing_detail> addPackingDetailModels = new List<shipping_packing_detail>();

                    // Provisional; the status is recalculated from the totals once all list rows
                    // are built.
                    model.PACKING_STATUS_SC = OrderStatus.PartReviewed;

                    List<shipping_packing_detail> addmodelist = new List<shipping_packing_detail>();
                    #region 装箱单
                    foreach (var item in packingDetailList)
                    {
                        // A carton without a number aborts the whole request with
                        // ReviewService_000009, returning before the commit.
                        if (string.IsNullOrEmpty(item.CARTON_NO))
                        {
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000009") };
                        }
                        List<ShippingPackingDetailListEditDTO> skucodelist = item.packingdetaillist;

                        if (!string.IsNullOrEmpty(item.CARTON_NO))
                        {
                            shipping_packing_detail packingDetailModel = null;
                            // A stored carton matches either on its generated CARTON_NO or on
                            // SPD_UDF1, which keeps the number the client sent when the carton was
                            // created, so the client can send that same number again.
                            var packingDetailModels = shippingPackingDetailRepository.GetByQuery(q => q.SHIPPING_PACKING_ID == packingdto.SHIPPING_PACKING_ID
                                    && (q.CARTON_NO == item.CARTON_NO || q.SPD_UDF1 == item.CARTON_NO), true, false);
                            // With ischeckuser "Y" only a processing carton reviewed by this user
                            // and marked with either of the two SPD_UDF3 resource texts qualifies.
                            // Sorting by IS_ACTIVE ascending puts an "N" row before a "Y" row.
                            if (!string.IsNullOrEmpty(ischeckuser) && ischeckuser == "Y")
                            {
                                packingDetailModel = packingDetailModels.Where(p => (p.SPD_UDF3 == C.R("ReviewService_000014") || p.SPD_UDF3 == C.R("ReviewService_000015")) && p.CARTON_STATUS == CartonStatus.Processing && p.REVIEW_BY == user.UserID).OrderBy(o=>o.IS_ACTIVE).FirstOrDefault();
                            }
                            else
                            {
                                packingDetailModel = packingDetailModels.OrderBy(o => o.IS_ACTIVE).FirstOrDefault();
                            }
                            // quickpackage "Y" skips this branch even when a carton matched, so
                            // each quick submission opens a new carton.
                            if (packingDetailModel != null && quickpackage!="Y")
                            {
                                // CARTON_STATUS装箱当时状态
                                
                                if (packingDetailModel.CARTON_STATUS == CartonStatus.Complete)
                                {
                                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000011") };
                                }

                                #region 更新装箱单明细
                                // The whole carton's scanned quantity is added before the per-item
                                // checks; if one of them fails, the method returns before the
                                // commit.
                                packingDetailModel.CARTON_QTY = packingDetailModel.CARTON_QTY + skucodelist.Sum(p => p.PACKING_QTY);
                                foreach (var skuitem in skucodelist)
                                {
                                    // Items take the stored carton number, not the client's, so
                                    // the list rows are keyed by the generated number.
                                    skuitem.CARTON_NO = packingDetailModel.CARTON_NO;
                                    skuitem.SHIPPING_PACKING_ID = packingDetailModel.SHIPPING_PACKING_ID;
                                    // Pick lines match when COMPONENT_SKU_ID equals the scanned
                                    // BARCODE and UOM, SKU and owner agree; with no match the
                                    // request fails with ReviewService_000010.
                                    var tempdetailModels = pickDetailList.Where(p => p.COMPONENT_SKU_ID == skuitem.BARCODE && p.UOM_ID == skuitem.UOM_ID && p.SKU_ID == skuitem.SKU_ID
                                           && p.OWNER_ID == skuitem.OWNER_ID).ToList();
                                    var tempdetailModel = tempdetailModels.FirstOrDefault();
                                    if (tempdetailModel == null)
                                    {
                                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000010") };
                                    }
                                    var templineids = tempdetailModels.Select(p => p.LINE_ID).Distinct().ToList();
                                    var orderlist = orderDetailList.Where(p => p.OWNER_ID == tempdetailModel.OWNER_ID && p.SKU_ID == tempdetailModel.SKU_ID).ToList();

                                    var pickqty = tempdetailModels.Sum(p => p.PACK_QTY);
                                    var reviewedqty = tempdetailModels.Sum(p => p.REVIEWED_QTY);

                                    // Available quantity is the summed PACK_QTY minus the summed
                                    // REVIEWED_QTY over the matched pick lines, with nulls
                                    // counting as zero. For lines with PACK_QTY 10 and 4 and
                                    // REVIEWED_QTY 6 and 0, it is 8.
                                    decimal availableqty = pickqty.GetValueOrDefault() - reviewedqty.GetValueOrDefault();
                                    // Exactly zero fails with ReviewService_000012.
                                    if (availableqty == 0)
                                    {
                                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000012") };
                                    }

                                    // This check runs against the stored reviewed quantity less
                                    // the earlier items of the same SKU in this request.
                                    if (CommonMethod.GetDecReduce(CommonMethod.GetDecReduce(availableqty, detailbjlist.Where(p => p.BARCODE == skuitem.BARCODE && p.UOM_ID == skuitem.UOM_ID && p.SKU_ID == skuitem.SKU_ID && p.OWNER_ID == skuitem.OWNER_ID).Sum(p => p.PACKING_QTY)), skuitem.PACKING_QTY) < 0)
                                    {
                                        // Example: available 8, earlier items of the same key in
                                        // this request 5, this item 4; 8 - 5 - 4 = -1, so
                                        // ReviewService_000013 is returned.
                                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000013") };
                                    }

                                    // Weight grows by the summed THEORY_WEIGHT of the order lines
                                    // for this owner and SKU times the scanned quantity: lines of
                                    // 0.5 and 0.3 with 4 scanned add 3.2.
                                    packingDetailModel.THEORY_WEIGHT = CommonMethod.GetDecPlus(packingDetailModel.THEORY_WEIGHT, orderlist.Sum(p => p.THEORY_WEIGHT) * skuitem.PACKING_QTY);

                                    // A match exists, because linelist and the pick line found
                                    // above both come from pickDetailList.
                                    skuitem.SPDL_UDF10 = linelist.FirstOrDefault(p => p.OWNER_ID == skuitem.OWNER_ID && p.SKU_ID == skuitem.SKU_ID).LOC;





                                    // Recorded only after passing all checks, so the next item of
                                    // the same key is checked against this one too.
                                    detailbjlist.Add(skuitem);

                                }
                                AutoFillModelData<shipping_packing_detail>(packingDetailModel);
                                shippingPackingDetailRepository.Update(packingDetailModel);
                                // addmodelist lets new list rows find their carton to count item
                                // kinds in SPD_UDF2.
                                addmodelist.Add(packingDetailModel);

                                #endregion
                            }
                            else
                            {
                                #region 新增装箱单明细
                                packingDetailModel = new shipping_packing_detail();

                                // SPD_UDF1 keeps the client's carton number and CARTON_NO is
                                // replaced by a generated one; the generator gets
                                // this._unitOfWork, the class field, not the local unit of work
                                // resolved at the top.
                                item.SHIPPING_PACKING_ID = packingdto.SHIPPING_PACKING_ID;
                                item.SPD_UDF1 = item.CARTON_NO;
                                //装箱单itemID生成。
                                item.CARTON_NO = CustomerGenNext_CartonNo(packingdto.CUSTOMER_ID,packingdto.SHIPPING_ORDER_ID, container,this._unitOfWork,wh);
                                // The two resource texts set here are the ones the ischeckuser
                                // filter accepts.
                                item.SPD_UDF3 = quickpackage == "Y" ? C.R("ReviewService_000014") : C.R("ReviewService_000015");
                                item.SHIPPING_ORDER_ID = packingdto.SHIPPING_ORDER_ID;
                                item.EXTERNAL_ORDER_ID = packingdto.EXTERNAL_ORDER_ID;
                                item.WAYBILL_NO = packingdto.WAYBILL_NO;

                                item.CARTON_TYPE = "";
                                item.CARTON_QTY = skucodelist.Sum(p => p.PACKING_QTY);
                                item.IS_ACTIVE = "Y";

                                // A quick carton is stored Complete, so a later normal request
                                // that lands on it fails on the completed check; a normal carton
                                // stays Processing.
                                item.CARTON_STATUS = quickpackage == "Y" ? CartonStatus.Complete : CartonStatus.Processing;
                                // Same checks as for a stored carton, but the weight accumulates
                                // on the item DTO and is mapped to the new row afterwards.
                                foreach (var skuitem in skucodelist)
                                {
                                    skuitem.CARTON_NO = item.CARTON_NO;
                                    skuitem.SHIPPING_PACKING_ID = item.SHIPPING_PACKING_ID;
                                    var tempdetailModels = pickDetailList.Where(p => p.COMPONENT_SKU_ID == skuitem.BARCODE && p.UOM_ID == skuitem.UOM_ID && p.SKU_ID == skuitem.SKU_ID
                                            && p.OWNER_ID == skuitem.OWNER_ID).ToList();
                                    var tempdetailModel = tempdetailModels.FirstOrDefault();
                                    if (tempdetailModel == null)
                                    {
                                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000010") };
                                    }
                                    var templineids = tempdetailModels.Select(p => p.LINE_ID).Distinct().ToList();
                                    var orderlist = orderDetailList.Where(p => p.OWNER_ID == tempdetailModel.OWNER_ID && p.SKU_ID == tempdetailModel.SKU_ID).ToList();

                                    var pickqty = tempdetailModels.Sum(p => p.PACK_QTY);
                                    var reviewedqty = tempdetailModels.Sum(p => p.REVIEWED_QTY);

                                    decimal availableqty = pickqty.GetValueOrDefault() - reviewedqty.GetValueOrDefault();
                                    if (availableqty == 0)
                                    {
                                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000012") };
                                    }

                                    if (CommonMethod.GetDecReduce(CommonMethod.GetDecReduce(availableqty, detailbjlist.Where(p => p.BARCODE == skuitem.BARCODE && p.UOM_ID == skuitem.UOM_ID && p.SKU_ID == skuitem.SKU_ID && p.OWNER_ID == skuitem.OWNER_ID).Sum(p => p.PACKING_QTY)), skuitem.PACKING_QTY) < 0)
                                    {
                                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000013") };
                                    }

                                    item.THEORY_WEIGHT = CommonMethod.GetDecPlus(item.THEORY_WEIGHT, orderlist.Sum(p => p.THEORY_WEIGHT) * skuitem.PACKING_QTY);

                                    skuitem.SPDL_UDF10 = linelist.FirstOrDefault(p => p.OWNER_ID == skuitem.OWNER_ID && p.SKU_ID == skuitem.SKU_ID).LOC;



                                    detailbjlist.Add(skuitem);

                                }
                                // REVIEW_BY is later compared against the user when ischeckuser is
                                // "Y".
                                item.REVIEW_BY = user.UserID;
                                item.REVIEW_DATE = DateTime.Now;

                                WmsAutoMapper.Mapper.Map<ShippingPackingDetailEditDTO, shipping_packing_detail>(item, packingDetailModel);
                                AutoFillModelData<shipping_packing_detail>(packingDetailModel);
                                // New cartons are queued for one AddRange after the loop;
                                // addmodelist also gets them for the kind count.
                                addPackingDetailModels.Add(packingDetailModel);
                                addmodelist.Add(packingDetailModel);
                                // Only new cartons raise TOTAL_CARTON_COUNT; adding items to a
                                // stored carton leaves it unchanged.
                                model.TOTAL_CARTON_COUNT = model.TOTAL_CARTON_COUNT + 1;
                                // One message per new carton, carrying the order, packing id,
                                // generated carton number, the ReivewToSoriingCar type code, the
                                // warehouse id and the owner.
                                var data = new OutReviewOrderMessageDTO
                                {
                                    ShippingOrderId = packingdto.SHIPPING_ORDER_ID,
                                    ShippingPackingId = packingdto.SHIPPING_PACKING_ID,
                                    CartonNo = item.CARTON_NO,
                                    OrderId = packingdto.SHIPPING_ORDER_ID,
                                    Type = OutReviewOrderIdType.ReivewToSoriingCar.OrdinalCode(),
                                    WH_ID = CommonMethod.GetWhGid(container),
                                    OWNER_ID = packingdto?.OWNER_ID
                                };
                                var message = JsonConvert.JsonSerializer(data, false);
                                // Logged against the order id under the event code registered
                                // above.
                                _messageTool.SavePostEventLog(message, packingdto.SHIPPING_ORDER_ID, null, null);
                                #endregion
                            }
                        }

                    }
                    #endregion

                    if (addPackingDetailModels.Count > 0)
                    {
                        // New cartons go straight to the DbContext set instead of through the
                        // repository and are saved by the commit.
                        _unitOfWork.DataContext.shipping_packing_detail.AddRange(addPackingDetailModels);
                    }

                    #region 装箱单skucode明细
                    if (detailbjlist.Count > 0)
                    {
                        // Existing list rows of this packing are read once; items are matched
                        // against this in-memory list.
                        var addsppdlmodel = shippingPackingDetailListRepository.GetByQuery(q => q.SHIPPING_PACKING_ID == packingdto.SHIPPING_PACKING_ID, true, false);
                        foreach (var item in detailbjlist)
                        {
                            // Items without an owner or SKU are passed over without error and
                            // produce no list row.
                            if (!string.IsNullOrEmpty(item.OWNER_ID) && !string.IsNullOrEmpty(item.SKU_ID))
                            {
                                var pickModels = pickDetailList.Where(p => p.COMPONENT_SKU_ID == item.BARCODE && p.UOM_ID == item.UOM_ID && p.SKU_ID == item.SKU_ID
                                        && p.OWNER_ID == item.OWNER_ID).ToList();
                                if (pickModels == null || pickModels.Count == 0)
                                {
                                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000010") };
                                }
                                // The row key is carton, owner, SKU, UOM, LOT_ATTR01, 03, 04 and
                                // 06 to 12, and CLIENT_VALUES, with a null CLIENT_VALUES equal to
                                // an empty one. LOT_ATTR02 and LOT_ATTR05 are not compared, so
                                // items that differ only there merge.
                                var spdlmodel=addsppdlmodel.FirstOrDefault(q => q.CARTON_NO == item.CARTON_NO && q.OWNER_ID == item.OWNER_ID && q.SKU_ID == item.SKU_ID && q.UOM_ID == item.UOM_ID && q.LOT_ATTR01 == item.LOT_ATTR01 && q.LOT_ATTR03 == item.LOT_ATTR03 && q.LOT_ATTR04 == item.LOT_ATTR04 && q.LOT_ATTR06 == item.LOT_ATTR06 && q.LOT_ATTR07 == item.LOT_ATTR07 && q.LOT_ATTR08 == item.LOT_ATTR08 && q.LOT_ATTR09 == item.LOT_ATTR09 && q.LOT_ATTR10 == item.LOT_ATTR10 && q.LOT_ATTR11 == item.LOT_ATTR11 && q.LOT_ATTR12 == item.LOT_ATTR12 && (q.CLIENT_VALUES ?? "") == (item.CLIENT_VALUES ?? ""));
                                if (spdlmodel != null)
                                {
                                    // Keeping the stored GUID means mapping the item onto the row
                                    // leaves its key unchanged.
                                    item.GUID = spdlmodel.GUID;
                                    // Pack, UOM and quantity fields come from the first matching
                                    // pick line, and BARCODE becomes that line's SKU_ID.
                                    item.PACK_ID = pickModels.FirstOrDefault().PACK_ID;
                                    item.UOM_ID = pickModels.FirstOrDefault().UOM_ID;
                                    item.EA_UOM_ID = pickModels.FirstOrDefault().EA_UOM_ID;
                                    item.PACK_QTY = pickModels.FirstOrDefault().PACK_QTY;
                                    item.BARCODE = pickModels.FirstOrDefault().SKU_ID;
                                    // Only the newly scanned quantity goes into the header total,
                                    // so it is added before the stored quantity is folded into the
                                    // item: stored 6 and scanned 4 add 4 to the total and make the
                                    // item 10.
                                    model.TOTAL_PACKING_QTY = CommonMethod.GetDecPlus(model.TOTAL_PACKING_QTY, item.PACKING_QTY);
                                    item.PACKING_QTY = item.PACKING_QTY + spdlmodel.PACKING_QTY;

                                    // The snapshot must be mapped before the mapping below
                                    // overwrites the row; it keeps 6 while the key holds 10, and
                                    // the pick update uses the difference of 4.
                                    updateitems.Add(item, CommonMethod.MapData<Model.Models.shipping_packing_detail_list, Model.Models.shipping_packing_detail_list>(spdlmodel, new Model.Models.shipping_packing_detail_list()));
                                    WmsAutoMapper.Mapper.Map<ShippingPackingDetailListEditDTO, shipping_packing_detail_list>(item, spdlmodel);
                                    AutoFillModelData<shipping_packing_detail_list>(spdlmodel);

                                    shippingPackingDetailListRepository.Update(spdlmodel);
                                }
                                else
                                {
                                    // New rows go to Sppdl, not into addsppdlmodel, so a later
                                    // item in this request with the same key is not merged into
                                    // them and gets its own row.
                                    spdlmodel = new shipping_packing_detail_list();
                                    item.GUID = Guid.NewGuid().ToString("N");
                                    item.PACK_ID = pickModels.FirstOrDefault().PACK_ID;
                                    item.UOM_ID = pickModels.FirstOrDefault().UOM_ID;
                                    item.EA_UOM_ID = pickModels.FirstOrDefault().EA_UOM_ID;
                                    item.PACK_QTY = pickModels.FirstOrDefault().PACK_QTY;
                                    item.BARCODE = pickModels.FirstOrDefault().SKU_ID;
                                    // There is no stored quantity here, so the header total and
                                    // the new row both take only the scanned quantity.
                                    model.TOTAL_PACKING_QTY = CommonMethod.GetDecPlus(model.TOTAL_PACKING_QTY, item.PACKING_QTY);
                                    WmsAutoMapper.Mapper.Map<ShippingPackingDetailListEditDTO, shipping_packing_detail_list>(item, spdlmodel);
                                    AutoFillModelData<shipping_packing_detail_list>(spdlmodel);
                                    Sppdl.Add(spdlmodel);
                                    // SPD_UDF2 counts list rows created for the carton in this
                                    // request: a positive number goes up by one ("2" becomes "3")
                                    // and anything else becomes "1". Merged rows do not count.
                                    var sppdmodel = addmodelist.FirstOrDefault(p => p.CARTON_NO == item.CARTON_NO);
                                    decimal kindqty = 0;
                                    if (sppdmodel != null && decimal.TryParse(sppdmodel.SPD_UDF2, out kindqty) && kindqty > 0)
                                    {
                                        sppdmodel.SPD_UDF2 = (kindqty + 1).ToString();
                                    }
                                    else if (sppdmodel != null)
                                    {
                                        sppdmodel.SPD_UDF2 = "1";
                                    }

                                }
                            }
                        }

                        if (Sppdl.Count > 0)
                        {
                            // New list rows are added in one call and saved by the commit.
                            _unitOfWork.DataContext.shipping_packing_detail_list.AddRange(Sppdl);
                        }
                    }
                    #endregion
                    // The header becomes Reviewed once its packed total reaches the order total:
                    // an order of 20 with 14 packed stays PartReviewed, and 6 more makes it
                    // Reviewed.
                    if (orderInfo.TOTAL_ORDER_QTY <= model.TOTAL_PACKING_QTY)
                    {
                        model.PACKING_STATUS_SC = OrderStatus.Reviewed;
                    }
                    else
                    {
                        model.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                    }
                    // A new header was already inserted, so only an existing one is updated.
                    if (!IsAdd)
                    {
                        shippingPackingRepository.Update(model);
                    }
                }

                // Pick lines are read again untracked. The reviewed quantities the loops below
                // move on then stay on these copies and are not saved.
                var reviewPickDetailList = _unitOfWork.DataContext.shipping_pick_detail.AsNoTracking().Where(q => q.SHIPPING_ORDER_ID == packingdto.SHIPPING_ORDER_ID).ToList();
                // The same area filter as for the first pick list, so quantities are spread only
                // over the lines it keeps.
                if (reviewPickDetailList.Count > 0)
                    reviewPickDetailList = CommonMethod.ExecAddAuthAreaOrLoc<shipping_pick_detail>(reviewPickDetailList, wh, areaidlist);

                #region 新增更新pickdetailmodel
                // Each new list row's quantity is converted to packs: 24 units with PACK_QTY 12
                // give 2 packs. A null in the division gives 0 packs.
                foreach (var item in Sppdl)
                {
                    var allpickqty = item.PACKING_QTY;
                    var moditemqty = (allpickqty / item.PACK_QTY).GetValueOrDefault();
                    // Pick lines match on COMPONENT_SKU_ID, or SKU_ID when that is null, against
                    // BARCODE, which was set to the pick line's SKU_ID; a pick line with no owner
                    // matches any owner.
                    foreach (var tempdetailModel in reviewPickDetailList.Where(p => (p.COMPONENT_SKU_ID ?? p.SKU_ID) == item.BARCODE && p.UOM_ID == item.UOM_ID && p.SKU_ID == item.SKU_ID
                      && (p.OWNER_ID ?? item.OWNER_ID) == item.OWNER_ID).ToList())
                    {
                        // REVIEWED_QTY and PICKED_QTY are divided by PACK_QTY into locals, so
                        // the remaining quantity compares in packs against moditemqty. The stored
                        // rows change only through UpdatePickDetialStatusAsync.
                        var reviewedPackQty = tempdetailModel.REVIEWED_QTY / tempdetailModel.PACK_QTY;
                        var pickedPackQty = tempdetailModel.PICKED_QTY / tempdetailModel.PACK_QTY;
                        // Greedy fill: a line whose unreviewed packs cover the need takes all of
                        // it and the loop stops; otherwise it takes its whole remainder and the
                        // rest moves to the next line. Needing 5 packs with a line of 2 left and
                        // then one of 4 left assigns 2 and then 3. Packs left after the last line
                        // are not assigned and raise no error.
                        if (CommonMethod.GetDecReduce(pickedPackQty, reviewedPackQty) >= moditemqty)
                        {
                            UpdatePickDetialStatusAsync(tempdetailModel.SHIPPING_ORDER_ID, tempdetailModel.PICK_ID, moditemqty, user, session, null, OrderStatus.Reviewed, wh, 0, false, true);
                            // Raising REVIEWED_QTY on the untracked line keeps later rows, in this
                            // loop and the next, from taking the same packs again.
                            tempdetailModel.REVIEWED_QTY = CommonMethod.GetDecPlus(tempdetailModel.REVIEWED_QTY, moditemqty * tempdetailModel.PACK_QTY);
                            break;
                        }
                        else
                        {
                            moditemqty = CommonMethod.GetDecReduce(moditemqty, CommonMethod.GetDecReduce(pickedPackQty, reviewedPackQty));
                            UpdatePickDetialStatusAsync(tempdetailModel.SHIPPING_ORDER_ID, tempdetailModel.PICK_ID, CommonMethod.GetDecReduce(pickedPackQty, reviewedPackQty), user, session, null, OrderStatus.Reviewed, wh, 0, false, true);
                            // On the untracked line this pick is now fully reviewed.
                            tempdetailModel.REVIEWED_QTY = tempdetailModel.PICKED_QTY;
                        }
                    }
                }
                #endregion

                #region 组更新pickdetailmodel
                foreach (var item in updateitems)
                {
                    // The added quantity is the merged total minus the snapshot taken before the
                    // merge, 10 - 6 = 4 units; with PACK_QTY 2 that is 2 packs.
                    var allpickqty = CommonMethod.GetDecReduce(item.Key.PACKING_QTY, item.Value.PACKING_QTY);
                    var moditemqty = (allpickqty / item.Value.PACK_QTY).GetValueOrDefault();
                    // Unlike the loop above, matching uses the row's stored COMPONENT_SKU_ID and
                    // owner without null fallbacks.
                    foreach (var tempdetailModel in reviewPickDetailList.Where(p => p.COMPONENT_SKU_ID == item.Value.COMPONENT_SKU_ID && p.UOM_ID == item.Value.UOM_ID && p.SKU_ID == item.Value.SKU_ID
                                   && p.OWNER_ID == item.Value.OWNER_ID).ToList())
                    {
                        var reviewedPackQty = tempdetailModel.REVIEWED_QTY / tempdetailModel.PACK_QTY;
                        var pickedPackQty = tempdetailModel.PICKED_QTY / tempdetailModel.PACK_QTY;
                        // Same greedy fill over the pick lines as for new rows, sharing the
                        // reviewed quantities those rows already took.
                        if (CommonMethod.GetDecReduce(pickedPackQty, reviewedPackQty) >= moditemqty)
                        {
                            UpdatePickDetialStatusAsync(tempdetailModel.SHIPPING_ORDER_ID, tempdetailModel.PICK_ID, moditemqty, user, session, null, OrderStatus.Reviewed, wh, 0, false,true);
                            tempdetailModel.REVIEWED_QTY = CommonMethod.GetDecPlus(tempdetailModel.REVIEWED_QTY, moditemqty * tempdetailModel.PACK_QTY);
                            break;
                        }
                        else
                        {
                            moditemqty = CommonMethod.GetDecReduce(moditemqty, CommonMethod.GetDecReduce(pickedPackQty, reviewedPackQty));
                            UpdatePickDetialStatusAsync(tempdetailModel.SHIPPING_ORDER_ID, tempdetailModel.PICK_ID, CommonMethod.GetDecReduce(pickedPackQty, reviewedPackQty), user, session, null, OrderStatus.Reviewed, wh, 0, false, true);
                            tempdetailModel.REVIEWED_QTY = tempdetailModel.PICKED_QTY;
                        }
                    }



                }
                #endregion


                // All queued inserts, updates and AddRange calls are saved here together; every
                // earlier return skips this call.
                _unitOfWork.Commit(true);
                // Called only after the commit has run.
                SendMessage(container);
                // Returns the id of the packing header that was used or created.
                return new WebApiResult { ID = packingdto.SHIPPING_PACKING_ID, EXEC_RESULT = "Y", ERROR_MSG = C.R("ReviewService_000016") };
            }
            // Reached only when packingdto is null.
            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG =C.R("ReviewService_000017") };
        }
    }
}
