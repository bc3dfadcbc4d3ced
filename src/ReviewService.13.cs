/*
 * Wave review for shipping orders: it loads pick and packing lists for a set of order IDs through
 * SQL built by DBSql.GetWaveReviewSql, and it records the scan of one SKU barcode. The scan
 * spreads the scanned quantity over the matching pick lines in order. For each line it updates the
 * packing rows, the carton record, the packing header and the pick line's reviewed quantity, then
 * commits. After all lines, it works out an overall packing status for the wave's orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.SessionExceptions;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using System.Data;
using SCM.Message.DTO.WMSDTO;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// 复核WP
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<WaveOrderReview> GetWaveOrderPickList(List<string> id)
        {
            string where = string.Empty;
            // A null or empty ID list leaves the filter as an empty string, and that empty string
            // is passed on as the where fragment.
            if (id != null && id.Count > 0)
            {
                // IDs that are null or contain a single quote or backslash are dropped. The rest
                // are joined into a quoted list, so ["A","B"] becomes A','B and then IN ('A','B').
                var initerStr = string.Join("','", id.Where(s => s != null && s.IndexOfAny(new[] { '\'', '\\' }) < 0).ToArray());
                where += $@"    pick.SHIPPING_ORDER_ID IN ('{initerStr}')";
            }
            // The "GET_PICKLIST" key and the current database are passed with the fragment. This
            // fragment has no leading AND, unlike the one in the packing list query.
            string sql = $@"{DBSql.GetWaveReviewSql("GET_PICKLIST", _punitOfWork.DataContext.Database,where)}";

            return CommonMethod.GetDataObjectList<WaveOrderReview>(_punitOfWork.DataContext, sql);
        }

        /// <summary>
        /// Works like the pick list query but with the "GET_PACKINGLIST" key and an "AND"-prefixed
        /// filter on SP.SHIPPING_ORDER_ID, and maps rows to WavePacking.
        /// </summary>
        public List<WavePacking> GetWavePackList(List<string> id)
        {
            string where = string.Empty;
            if (id != null && id.Count > 0)
            {
                var initerStr = string.Join("','", id.Where(s => s != null && s.IndexOfAny(new[] { '\'', '\\' }) < 0).ToArray());
                where += $@"  AND SP.SHIPPING_ORDER_ID IN ('{initerStr}')";
            }
            string sql= $@"{DBSql.GetWaveReviewSql("GET_PACKINGLIST", _punitOfWork.DataContext.Database, where)}";
            return CommonMethod.GetDataObjectList<WavePacking>(_punitOfWork.DataContext,sql);
        }
        /// <summary>
        /// Returns a resource message when the scan is rejected and an empty string when it
        /// succeeds. It adds the quantity it reviewed to reviewQty and sets packingStatus from the
        /// orders in orderIds. _packqty is the scanned quantity to be spread over pick lines.
        /// </summary>
        public string ScanWaveSkuBarCode(string id, List<string> orderIds, string ownerid, string cartonNo, string skuBarCode, string extLot, ref string packingStatus, ref double reviewQty, decimal _packqty = 1, ReviewSkuEntity skuEntity = null)
        {
            var unity = UnityTool.GetUnityContainer();
            var curUser = UserContext.GetLoginUser();
            var zoneId = UserContext.GetUserSessionID();
            var message = "";
            var commonService = unity.Resolve<OutboundCommonMethod>();

            var messageTool = unity.Resolve<MessageTool>();
            // The event code is registered before the loop, which later checks
            // IsRegisterPostStandardEventLog before saving an event message.
            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.ORDER_OVER_REVIEWED);
            var pickDetails = GetPickDetailByBarCode(unity, id, orderIds, ownerid, skuBarCode);

            // A barcode that matches no pick lines for these orders and owner is rejected before
            // anything is written.
            if (StringHelper.IsEmpty(pickDetails)) return C.R("ReviewService_000001");
            var reviewTotal = pickDetails.Sum(s => s.REVIEWED_QTY);
            var pickTotal = pickDetails.Sum(s => s.PICKED_QTY);
            // Rejects over-review across all matching lines. For example, with picked 10, reviewed
            // 9 and _packqty 2, 9 + 2 = 11 > 10, so the scan is refused.
            if (reviewTotal + _packqty > pickTotal)
                return C.R("ReviewService_000052");
            decimal packQty = 0;
            var now = DateTime.Now;
            var lotids = pickDetails.Select(s => s.LOT).Distinct().ToList();
            // Lot attributes supply the external lot and the production and expiry dates used to
            // match and fill the packing rows.
            var lots = unity.CR(_lotattributeCrud).GetByQuery(s => lotids.Contains(s.LOT), true);
            if (!string.IsNullOrEmpty(extLot))
            {
                lots = lots.Where(s => s.EXTERNAL_LOT == extLot).ToList();
            }
            // Pick lines are later kept only if their LOT is in this list, so every remaining line
            // has an attribute row in lots.
            var extlotLotId = lots.Select(s => s.LOT).ToList();
            // Filtering by external lot happens after the first over-review check, so the check is
            // repeated on the lines of the scanned lot that the allocation below uses.
            pickDetails = pickDetails.Where(s => extlotLotId.Contains(s.LOT)).ToList();
            reviewTotal = pickDetails.Sum(s => s.REVIEWED_QTY);
            pickTotal = pickDetails.Sum(s => s.PICKED_QTY);
            if (reviewTotal + _packqty > pickTotal)
                return C.R("ReviewService_000052");
            // Holds the orders that have already had an event message saved in this call, so each
            // order gets at most one message per scan.
            HashSet<string> udReviewOrderIds = new HashSet<string>();
            foreach (var item in pickDetails)
            {
                // Stops as soon as the scanned quantity has been fully allocated, so later lines
                // stay untouched.
                if (_packqty <= decimal.Zero) break;
                var diff = item.PICKED_QTY - item.REVIEWED_QTY;
                if (diff <= 0) continue;
                // The line's quantity comes from GetDecReduce over the picked and reviewed
                // quantities and is capped at what remains of the scan. For example, 5 available
                // with 3 remaining gives 3.
                var qty = CommonMethod.GetDecReduce(new[] { item.PICKED_QTY, item.REVIEWED_QTY });
                if (qty > _packqty)
                    qty = _packqty;
                string shippingOrderId = item.SHIPPING_ORDER_ID;
                unity.Resolve<ShippingPackingService>().Scan(item.SKU_ID, cartonNo, shippingOrderId);
                var detailModel = unity.CR(_shippingOrderDetailCrud).GetByID(shippingOrderId, item.ORDER_LINE_ID);
                var firstPacking = unity.CR(_shippingPackingCrud).GetByQuery(s => s.SHIPPING_ORDER_ID == shippingOrderId, true).FirstOrDefault();
                var shippingPackingId = firstPacking.SHIPPING_PACKING_ID;
                // Always found, because pickDetails was filtered to lots present in lots.
                var lotattmode = lots.Where(s => s.LOT == item.LOT).FirstOrDefault();
                //打包表
                var shippingPackingDetailLists = unity.CR(_shippingPackingDetailListCrud).GetByQuery(q => q.SHIPPING_PACKING_ID == shippingPackingId && q.CARTON_NO == cartonNo && q.OWNER_ID == detailModel.OWNER_ID && q.SKU_ID == detailModel.SKU_ID, false);
                // Existing packing rows for this carton, owner and SKU are narrowed by external
                // lot and by production and expiry dates. Each date is only used when it is set
                // and not DateTime.MinValue.
                if (shippingPackingDetailLists != null && shippingPackingDetailLists.Count > 0)
                {
                    if (!string.IsNullOrEmpty(extLot)) {
                        shippingPackingDetailLists = shippingPackingDetailLists.Where(w => w.EXTERNAL_LOT == extLot).ToList();
                    }
                    if (lotattmode.PRODUCE_DATE != null && lotattmode.PRODUCE_DATE != DateTime.MinValue)
                    {
                        shippingPackingDetailLists = shippingPackingDetailLists.Where(w => w.PRODUCE_DATE == DateTime.Parse(lotattmode.PRODUCE_DATE.ToString())).ToList();
                    }
                    if (lotattmode.EXPIRE_DATE != null && lotattmode.EXPIRE_DATE != DateTime.MinValue)
                    {
                        shippingPackingDetailLists = shippingPackingDetailLists.Where(w => w.EXPIRE_DATE == DateTime.Parse(lotattmode.EXPIRE_DATE.ToString())).ToList();
                    }
                }
                // Adds to the first matching row, or inserts a new row. In both cases packQty ends
                // as that row's running packed total.
                if (!StringHelper.IsEmpty(shippingPackingDetailLists))
                {
                    var pListModel = shippingPackingDetailLists[0];
                    AutoFillModelData(pListModel);
                    pListModel.PACKING_QTY = pListModel.PACKING_QTY + qty;
                    pListModel.EXTERNAL_LOT = extLot;
                    pListModel.PRODUCE_DATE = lotattmode.PRODUCE_DATE;
                    pListModel.EXPIRE_DATE = lotattmode.EXPIRE_DATE;
                    packQty = pListModel.PACKING_QTY.Value;
                }
                else
                {
                    var packingDetailList = new shipping_packing_detail_list
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        CARTON_NO = cartonNo,
                        SHIPPING_PACKING_ID = shippingPackingId,
                        OWNER_ID = detailModel.OWNER_ID,
                        SKU_ID = detailModel.SKU_ID,
                        SKU_NAME = detailModel.SKU_NAME,
                        PACK_ID = detailModel.PACK_ID,
                        UOM_ID = detailModel.UOM_ID,
                        EA_UOM_ID = detailModel.EA_UOM_ID,
                        PACK_QTY = detailModel.PACK_QTY,
                        BARCODE = skuBarCode,
                        PACKING_QTY = qty,
                        EXTERNAL_LOT = extLot,
                        PRODUCE_DATE = lotattmode.PRODUCE_DATE,
                        EXPIRE_DATE = lotattmode.EXPIRE_DATE
                    };
                    AutoFillModelData(packingDetailList);
                    unity.CR(_shippingPackingDetailListCrud).Insert(packingDetailList);
                    packQty = packingDetailList.PACKING_QTY.Value;
                }
               
                // When several pick lines are processed, skuEntity ends up holding the values from
                // the last one.
                if (skuEntity != null)
                {
                    skuEntity.SkuName = detailModel.SKU_NAME;
                    skuEntity.PackQty = packQty;
                }
                //复核打包信息表
                var shippingPackingDetail = unity.CR(_shippingPackingDetailCrud).GetByID(shippingPackingId, cartonNo);
                shippingPackingDetail.CARTON_QTY = shippingPackingDetail.CARTON_QTY + qty;
                shippingPackingDetail.CARTON_STATUS = SCM.WMS7.DTO.Enum.CartonStatus.Processing;
                shippingPackingDetail.THEORY_WEIGHT = CommonMethod.GetDecValue(shippingPackingDetail.THEORY_WEIGHT) + CommonMethod.GetDecValue(detailModel.GROSS_WGT) * qty; ;
                shippingPackingDetail.REVIEW_BY = curUser.UserID;
                shippingPackingDetail.REVIEW_DATE = DateTime.Now;
                AutoFillModelData(shippingPackingDetail);
                var shippingOrder = unity.CR(_shippingOrderCrud).GetByID(shippingOrderId);
                var shippingPacking = unity.CR(_shippingPackingCrud).GetByID(shippingPackingId);
                shippingPacking.TOTAL_PACKING_QTY = shippingPacking.TOTAL_PACKING_QTY + qty;
                shippingPacking.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                // Compares the order total with the packing total after adding qty. For example,
                // with order 10 and packing 8 + 2 = 10, the status becomes Reviewed and the carton
                // Complete; otherwise it stays PartReviewed.
                if (shippingOrder.TOTAL_ORDER_QTY <= shippingPacking.TOTAL_PACKING_QTY)
                {
                    shippingPacking.PACKING_STATUS_SC = OrderStatus.Reviewed;
                    shippingPackingDetail.CARTON_STATUS = SCM.WMS7.DTO.Enum.CartonStatus.Complete;
                }
                else
                {
                    shippingPacking.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                }
                //复核拣货信息表
                var pickModel = unity.CR(_shippingPickDetailCrud).GetByID(item.PICK_ID);
                pickModel.REVIEWED_QTY = pickModel.REVIEWED_QTY + qty;
                pickModel.UPDATED_BY = curUser.UserID;
                pickModel.UPDATED_DATE = now;
                unity.CR(_shippingPickDetailCrud).Update(pickModel);
                // Saves an event message only for the first line of each order in this call, and
                // only while the event code is registered.
                if (!udReviewOrderIds.Contains(shippingOrderId) && messageTool.IsRegisterPostStandardEventLog)
                {
                    var message2 = new OutReviewOrderMessageDTO()
                    {
                        ShippingPackingId = shippingPackingId,
                        CartonNo = cartonNo,
                        ShippingOrderId = shippingOrderId,
                        OrderId = shippingOrderId,
                        Type = OutReviewOrderIdType.SHIPPING_ORDER.OrdinalCode(),
                        WH_ID = CommonMethod.GetWhGid(_unity),
                        OWNER_ID = pickModel.OWNER_ID
                    }.JsonSerializer();
                    messageTool.SavePostEventLog(message2, shippingOrderId);
                }
                // Commits each pick line's changes before moving on, so lines already processed
                // are saved even if a later line stops the loop.
                unity.CR(_unitOfWork).Commit();
                SendMessage(unity);
                reviewQty = reviewQty + Convert.ToDouble(qty);
                // Passes the order, the line ID, the reviewed qty and the new packing status on to
                // the pick status update.
                UpdatePickDetialStatusAsync(detailModel.SHIPPING_ORDER_ID, string.Empty, qty, curUser, zoneId, unity, shippingPacking.PACKING_STATUS_SC, null, detailModel.LINE_ID);
                // A fully reviewed order gets an order operation record, which needs its own
                // commit.
                if (shippingPacking.PACKING_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.Reviewed)
                {
                    commonService.ShippingOrderOperationNew(detailModel.SHIPPING_ORDER_ID, string.Empty,
                        "ReviewService_000002", string.Empty, "ReviewService_000003", unity, _unitOfWork, operationType: "SHIPPING_ORDER");
                    unity.CR(_unitOfWork).Commit();
                }
                _packqty -= qty;
                // Reloads the order so the next pass reads its current database values.
                unity.CR(_shippingOrderCrud).Reload(shippingOrder);
                udReviewOrderIds.Add(shippingOrderId);
            }
            unity.CR(_unitOfWork).Commit();
            // packingStatus is Reviewed only if every order has picked ≤ reviewed. The first order
            // still short sets PartReviewed and ends the loop; if no orders are found,
            // packingStatus keeps its incoming value.
            var shippingOrders = unity.CR(_shippingOrderCrud).GetByQuery(s => orderIds.Contains(s.SHIPPING_ORDER_ID), true);
            foreach (var shippingOrder in shippingOrders)
            {
                if (shippingOrder.TOTAL_PICKED_QTY <= shippingOrder.TOTAL_REVIEWED_QTY)
                {
                    packingStatus = OrderStatus.Reviewed.ToString();
                }
                else
                {
                    packingStatus = OrderStatus.PartReviewed.ToString();
                    break;
                }
            }

            // message is never assigned after initialisation, so a completed scan returns an empty
            // string.
            return message;
        }
    }
}
