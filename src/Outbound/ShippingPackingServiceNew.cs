using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>The packing service of review: a packing order (shipping_packing) and its cartons.</summary>
    public class ShippingPackingServiceNew : ShippingPackingServiceAbstract
    {
        private Dictionary<shipping_pick_detail, decimal> processData;
        private ReviewOptions reviewOptions;
        private Common.Processor.DetailProcessor.ShippingOrderReviewOptions orderReviewOptions;
        private Review.ILoadDataProvide loadDataProvide;
        private string reviewWorkId;
        private string carrierId;

        public ShippingPackingServiceNew(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>The review's options: without IsUpdateCaseDetailTheoryWeight, packing adds the SKUs' gross weight to the carton's theory weight (with it the caller sets the carton weights itself).</summary>
        public void SetOptions(ReviewOptions options)
        {
            reviewOptions = options;
        }

        /// <summary>The review's loaded data: the packing order's cartons and packed lines are taken from it.</summary>
        public void SetLoadDataProvide(Review.ILoadDataProvide dataProvide)
        {
            loadDataProvide = dataProvide;
        }

        /// <summary>The carton the next <see cref="Packing"/> packs into.</summary>
        public void SetCartonNo(string cartonNo)
        {
            this.cartonNo = cartonNo;
            Detail = null;
        }

        /// <summary>The pick lines to pack and the quantity of each.</summary>
        public void SetProcessData(Dictionary<shipping_pick_detail, decimal> processData)
        {
            this.processData = processData;
        }

        /// <summary>The review's options of the order review: its BarCode and packing line UDFs go on the packed lines.</summary>
        public void SetOptions(Common.Processor.DetailProcessor.ShippingOrderReviewOptions options)
        {
            orderReviewOptions = options;
        }

        /// <summary>A new carton number of the warehouse.</summary>
        public string GenerateCartonNo()
        {
            return unity.Resolve<NextNumGenService>().GenNextNumStr("SHIPPING_PACKING_DETAIL", Common.CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// Packs the quantities of the pick lines set with <see cref="SetProcessData"/> into the carton set with
        /// <see cref="SetCartonNo"/> (see <see cref="PackInto"/>).
        /// </summary>
        public void Packing()
        {
            PackInto(cartonNo, null, (processData ?? new Dictionary<shipping_pick_detail, decimal>())
                .Select(n => new PackItem(n.Key.SHIPPING_ORDER_ID, n.Key.OWNER_ID, n.Key.SKU_ID, n.Key.SKU_NAME, n.Key.PACK_ID, n.Key.PACK_QTY, n.Key.UOM_ID, n.Key.EA_UOM_ID, n.Value)));
        }

        /// <summary>Packs <paramref name="qty"/> of the SKU of the order line into the carton, of the carton type given (see <see cref="PackInto"/>).</summary>
        public void Packing(string skuId, string cartonNo, decimal qty, shipping_order_detail detail, string cartonType)
        {
            Packing(skuId, cartonNo, qty, detail, cartonType, null);
        }

        /// <summary>As the 5-argument Packing; the carton also records the advised carton type when one is given.</summary>
        public void Packing(string skuId, string cartonNo, decimal qty, shipping_order_detail detail, string cartonType, string adviseCartonType)
        {
            PackInto(cartonNo, cartonType, new[] { new PackItem(detail?.SHIPPING_ORDER_ID ?? Order?.SHIPPING_ORDER_ID, detail?.OWNER_ID ?? Order?.OWNER_ID, skuId, detail?.SKU_NAME, detail?.PACK_ID, detail?.PACK_QTY, detail?.UOM_ID, detail?.EA_UOM_ID, qty) }, adviseCartonType);
        }

        /// <summary>The review station the next packing is done at (the packing tables keep no station, so it is only held).</summary>
        public void SetReviewWorkId(string reviewWorkId)
        {
            this.reviewWorkId = reviewWorkId;
        }

        /// <summary>The carrier of the packing order, written on it by the next packing when given.</summary>
        public void SetCarrierId(string carrierId)
        {
            this.carrierId = carrierId;
        }

        /// <summary>The packed line (shipping_packing_detail_list) the last packing wrote.</summary>
        public shipping_packing_detail_list PackingDetail { get; private set; }

        /// <summary>Closes the carton (CARTON_STATUS Complete): nothing more is packed into it.</summary>
        public void Seal(string cartonNo)
        {
            CheckExist();
            // The carton packed last is kept (PackInto): a new one is not in the database before the commit.
            if (this.cartonNo != cartonNo) SetCartonNo(cartonNo);
            CheckDetailExist();
            Detail.CARTON_STATUS = CartonStatus.Complete;
            AutoFillService.AutoFillModelData(Detail, true);
            repo.Update(Detail);
            loadDataProvide?.FlagPackingDetail(Detail);
        }

        private sealed class PackItem
        {
            public PackItem(string orderId, string ownerId, string skuId, string skuName, string packId, decimal? packQty, string uomId, string eaUomId, decimal qty)
            {
                OrderId = orderId; OwnerId = ownerId; SkuId = skuId; SkuName = skuName; PackId = packId; PackQty = packQty; UomId = uomId; EaUomId = eaUomId; Qty = qty;
            }

            public string OrderId { get; }
            public string OwnerId { get; }
            public string SkuId { get; }
            public string SkuName { get; }
            public string PackId { get; }
            public decimal? PackQty { get; }
            public string UomId { get; }
            public string EaUomId { get; }
            public decimal Qty { get; }
        }

        /// <summary>
        /// Packs the items into the carton (made when the packing order has no such carton): each item's SKU line
        /// of the carton (shipping_packing_detail_list) and the carton's quantity grow by the item's quantity, and
        /// the packing order becomes reviewed (its carton complete) once it holds the order's total quantity,
        /// else part reviewed.
        /// </summary>
        private void PackInto(string cartonNo, string cartonType, IEnumerable<PackItem> items, string adviseCartonType = null)
        {
            CheckExist();
            if (string.IsNullOrEmpty(cartonNo))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("CARTON_NO")));
            }
            SetCartonNo(cartonNo);
            var now = DateTime.Now;
            var packingId = Order.SHIPPING_PACKING_ID;
            var cartons = loadDataProvide?.GetPackingDetails() ?? repo.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == packingId);
            var lines = loadDataProvide?.GetPackingDetailList() ?? repo.GetByQuery<shipping_packing_detail_list>(n => n.SHIPPING_PACKING_ID == packingId && n.CARTON_NO == cartonNo);
            var carton = cartons.FirstOrDefault(n => n.SHIPPING_PACKING_ID == packingId && n.CARTON_NO == cartonNo);
            if (carton == null)
            {
                carton = new shipping_packing_detail
                {
                    SHIPPING_PACKING_ID = packingId,
                    CARTON_NO = cartonNo,
                    SHIPPING_ORDER_ID = Order.SHIPPING_ORDER_ID,
                    EXTERNAL_ORDER_ID = Order.EXTERNAL_ORDER_ID,
                    IS_ACTIVE = "Y",
                    CARTON_QTY = 0,
                    CARTON_STATUS = CartonStatus.Processing,
                    PACK_DATE = now
                };
                AutoFillService.AutoFillModelData(carton);
                repo.Insert(carton);
                cartons.Add(carton);
                Order.TOTAL_CARTON_COUNT += 1;
            }
            if (!string.IsNullOrEmpty(cartonType))
            {
                carton.CARTON_TYPE = cartonType;
            }
            if (!string.IsNullOrEmpty(adviseCartonType))
            {
                carton.ADVISE_CARTON = adviseCartonType;
            }
            if (!string.IsNullOrEmpty(carrierId))
            {
                Order.CARRIER_ID = carrierId;
            }
            var udf = orderReviewOptions?.packingDetailListUdf;
            foreach (var item in items.Where(n => n.Qty > 0))
            {
                var line = lines.FirstOrDefault(n => n.SHIPPING_PACKING_ID == packingId && n.CARTON_NO == cartonNo && n.SHIPPING_ORDER_ID == item.OrderId
                                                     && n.OWNER_ID == item.OwnerId && n.SKU_ID == item.SkuId && n.PACK_ID == item.PackId);
                if (line == null)
                {
                    line = new shipping_packing_detail_list
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        SHIPPING_PACKING_ID = packingId,
                        CARTON_NO = cartonNo,
                        SHIPPING_ORDER_ID = item.OrderId,
                        OWNER_ID = item.OwnerId,
                        SKU_ID = item.SkuId,
                        SKU_NAME = item.SkuName,
                        PACK_ID = item.PackId,
                        PACK_QTY = item.PackQty,
                        UOM_ID = item.UomId,
                        EA_UOM_ID = item.EaUomId,
                        BARCODE = orderReviewOptions?.BarCode,
                        SPDL_UDF1 = udf?.UDF1,
                        SPDL_UDF2 = udf?.UDF2,
                        SPDL_UDF3 = udf?.UDF3,
                        SPDL_UDF10 = udf?.UDF10,
                        PACKING_QTY = item.Qty
                    };
                    AutoFillService.AutoFillModelData(line);
                    repo.Insert(line);
                    lines.Add(line);
                }
                else
                {
                    line.PACKING_QTY = line.PACKING_QTY.GetValueOrDefault() + item.Qty;
                    AutoFillService.AutoFillModelData(line, true);
                    repo.Update(line);
                }
                if (reviewOptions == null || !reviewOptions.IsUpdateCaseDetailTheoryWeight)
                {
                    var skuModel = repo.Get<sku>(n => n.OWNER_ID == item.OwnerId && n.SKU_ID == item.SkuId);
                    carton.THEORY_WEIGHT += skuModel?.GROSS_WGT.GetValueOrDefault() * item.Qty ?? 0;
                }
                PackingDetail = line;
                carton.CARTON_QTY = carton.CARTON_QTY.GetValueOrDefault() + item.Qty;
                carton.PACKING_QTY += item.Qty;
                Order.TOTAL_PACKING_QTY = Order.TOTAL_PACKING_QTY.GetValueOrDefault() + item.Qty;
            }
            carton.REVIEW_BY = unity.UserId;
            carton.REVIEW_DATE = now;
            var orderQty = repo.GetByID<shipping_order>(Order.SHIPPING_ORDER_ID)?.TOTAL_ORDER_QTY;
            if (orderQty.HasValue && Order.TOTAL_PACKING_QTY >= orderQty)
            {
                Order.PACKING_STATUS_SC = OrderStatus.Reviewed;
                carton.CARTON_STATUS = CartonStatus.Complete;
            }
            else
            {
                Order.PACKING_STATUS_SC = OrderStatus.PartReviewed;
            }
            AutoFillService.AutoFillModelData(carton, true);
            repo.Update(carton);
            Detail = carton;
            loadDataProvide?.FlagPackingDetail(carton);
            AutoFillService.AutoFillModelData(Order, true);
            repo.Update(Order);
        }

        /// <summary>
        /// Deletes the packing order: its packed lines, cartons and order links, then the order itself.
        /// </summary>
        public void Delete()
        {
            CheckExist();
            var packingId = Order.SHIPPING_PACKING_ID;
            repo.Delete<shipping_packing_detail_list>(n => n.SHIPPING_PACKING_ID == packingId);
            repo.Delete<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == packingId);
            repo.Delete<shipping_packing_order_list>(n => n.SHIPPING_PACKING_ID == packingId);
            repo.Delete(Order);
        }

        /// <summary>The packing order is reviewed: its status has reached Reviewed (packed total equal to the order total) or a later step.</summary>
        public bool IsReviewedCompleted
        {
            get { return Order != null && Order.PACKING_STATUS_SC >= OrderStatus.Reviewed; }
        }

        /// <summary>Every active carton of the packing order is closed (CARTON_STATUS Complete); false when it has none.</summary>
        public bool IsDeatailAllSealPackingCompleted
        {
            get
            {
                if (Order == null)
                {
                    return false;
                }
                var cartons = (shippingPackingRelatedData != null && shippingPackingRelatedData.ShippingPackingId == Order.SHIPPING_PACKING_ID
                        ? shippingPackingRelatedData.GetDetails()
                        : repo.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == Order.SHIPPING_PACKING_ID))
                    .Where(n => n.IS_ACTIVE != "N").ToList();
                return cartons.Count > 0 && cartons.All(n => n.CARTON_STATUS == CartonStatus.Complete);
            }
        }

        /// <summary>The carton rows (shipping_packing_detail) that match the search, one page of them.</summary>
        public List<shipping_packing_detail> SearchPackingDetails(SearchParameters searchParameters)
        {
            return repo.GetByPage<shipping_packing_detail>(searchParameters).ToList();
        }

        /// <summary>The packed lines (shipping_packing_detail_list) that match the search, one page of them.</summary>
        public List<shipping_packing_detail_list> SearchPackingDetailList(SearchParameters searchParameters)
        {
            return repo.GetByPage<shipping_packing_detail_list>(searchParameters).ToList();
        }

        /// <summary>The carton numbers packed for a shipping order, in carton number order.</summary>
        public List<string> GetCartonNosByShippingOrderId(string shippingOrderId)
        {
            return repo.GetQueryableByQuery<shipping_packing_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId)
                .Select(n => n.CARTON_NO).Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Cancels the packing of the shipping order in this packing order: its packed lines, its cartons and its
        /// link to the packing order go, and the packing order itself when no other order's cartons remain in it.
        /// </summary>
        public void CancelPacking(string shippingOrderId)
        {
            CheckExist();
            var packingId = Order.SHIPPING_PACKING_ID;
            repo.Delete<shipping_packing_detail_list>(n => n.SHIPPING_PACKING_ID == packingId && n.SHIPPING_ORDER_ID == shippingOrderId);
            repo.Delete<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == packingId && n.SHIPPING_ORDER_ID == shippingOrderId);
            repo.Delete<shipping_packing_order_list>(n => n.SHIPPING_PACKING_ID == packingId && n.SHIPPING_ORDER_ID == shippingOrderId);
            if (!repo.GetQueryableByQuery<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == packingId && n.SHIPPING_ORDER_ID != shippingOrderId).Any())
            {
                repo.Delete(Order);
            }
        }

        /// <summary>
        /// Refreshes the orders' links to this packing order (shipping_packing_order_list) before the cartons
        /// (every carton of the packing order when null) leave it: an order with no packed lines in other cartons
        /// loses its link, an order that keeps some goes back to part reviewed.
        /// </summary>
        public void RefreshMultiOrderCartons(List<string> cartonNos)
        {
            CheckExist();
            var packingId = Order.SHIPPING_PACKING_ID;
            var lines = repo.GetByQuery<shipping_packing_detail_list>(n => n.SHIPPING_PACKING_ID == packingId);
            var leaving = cartonNos == null ? lines : lines.Where(n => cartonNos.Contains(n.CARTON_NO)).ToList();
            foreach (var orderId in leaving.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList())
            {
                var keepsLines = lines.Any(n => n.SHIPPING_ORDER_ID == orderId && !leaving.Contains(n));
                foreach (var link in repo.GetByQuery<shipping_packing_order_list>(n => n.SHIPPING_PACKING_ID == packingId && n.SHIPPING_ORDER_ID == orderId))
                {
                    if (keepsLines)
                    {
                        link.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                        repo.Update(link);
                    }
                    else
                    {
                        repo.Delete(link);
                    }
                }
            }
        }

        /// <summary>The packing order that holds the carton; null when no packing order has it.</summary>
        public string GetShippingPackingIdByCartonNo(string cartonNo)
        {
            return GetShippingPackingIds(cartonNo).FirstOrDefault();
        }
    }
}
