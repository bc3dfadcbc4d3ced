/*
 * Runs the order-level review step of the outbound flow. Requested review quantities are first
 * spread over pick details by the GenerateProcessData overloads. SetProcessData then groups them
 * by order line into processDataDic. Processor (or CancelProcessor) hands each selected order
 * detail to a detail-level ReviewProcessor, which shares this object's options and related data,
 * and sums the reviewed quantity into aiqd. The dictionary overload of GenerateProcessData also
 * stores pickDetails, which IsReveiwComplete reads afterwards. That check decides whether a review
 * message is saved when a data provider has been set.
 */
namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    using SCM.WMS7.Service.Common.Cache;
    using DetailProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor;
    using SCM.WMS7.Model.Models;
    using System.Collections.Generic;
    using SCM.WMS7.Service.Outbound.Review;
    using SCM.WMS7.DTO.Enum;
    using System;
    using System.Linq;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Api.Request;
    using SCM.WMS7.Service.Tools;
    using SCM.Message.DTO.WMSDTO;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.FrameWorkCore.ExceptionEx;

    public partial class ReviewProcessor : OutboundFlowAbstratorProcessor
    {
        private string cartonNo;
        /// <summary>
        /// Returns null when there is no order id; otherwise the packing is read from the shipping
        /// packing cache on every access, not stored.
        /// </summary>
        private shipping_packing Packing
        {
            get
            {
                if (string.IsNullOrEmpty(this.orderId))
                {
                    return null;
                }
                return this.cacheShippingPacking.GetPacking(this.orderId);
            }
        }
        private DetailProcessor.ReviewProcessor detailProcessor;
        /// <summary>
        /// Maps each order detail to the quantities to review per pick detail; while null,
        /// ProcessDetails falls back to the base class details and every one of them is processed.
        /// </summary>
        private Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>> processDataDic;
        /// <summary>
        /// Assigned only by the dictionary overload of GenerateProcessData (reached from the list
        /// overloads too), and read later by IsReveiwComplete.
        /// </summary>
        private Dictionary<shipping_pick_detail, OrderQty> pickDetails;
        private ILoadDataProvide dataProvide;
        private CacheShippingPackingRelatedData cacheShippingPacking;

        /// <summary>
        /// The detail processor gets the same work context, so both resolve services from one
        /// unity.
        /// </summary>
        public ReviewProcessor(IWmsWorkContext unity) : base(unity)
        {
            detailProcessor = new DetailProcessor.ReviewProcessor(unity);
            cacheShippingPacking = unity.Resolve<CacheShippingPackingRelatedData>();
        }

        public override int Step
        {
            get { return this.detailProcessor.Step; }
        }

        /// <summary>
        /// Grows by each detail's DetailReviewQty in both Processor and CancelProcessor and is not
        /// reset there, so it is a running total for this instance.
        /// </summary>
        public decimal TotalReviewedQty
        {
            get { return this.aiqd; }
        }

        public override bool IsCancelAllowNextPartProcess
        {
            get { return false; }
        }

        /// <summary>
        /// 最后一个流程，是否允许分批处理
        /// 用于判断是否提交数据库
        /// </summary>
        protected override bool IsLastFlowCanPart
        {
            // Partial handling of the last flow is allowed unless system setting SYS-10073 is
            // switched on.
            get { return !this.sysSetting.IsSettingSwitchOn("SYS-10073"); }
        }

        /// <summary>
        /// 生成过账数据
        /// </summary>
        /// <param name="picks">拣货集合</param>
        /// <param name="skuId">商品Id</param>
        /// <param name="reviewQty">复核量</param>
        /// <returns>过账数据</returns>
        public Dictionary<shipping_pick_detail, decimal> GenerateProcessData(List<shipping_pick_detail> picks, string skuId, decimal reviewQty)
        {
            // Keeps only picks of this SKU that still have picked quantity above reviewed; if
            // either quantity is null, the lifted comparison is false and the pick is dropped.
            picks = picks.Where(n => n.SKU_ID == skuId && n.PICKED_QTY > n.REVIEWED_QTY).ToList();
            return this.GenerateProcessData(picks, reviewQty);
        }
        /// <summary>
        /// 生成过账数据
        /// </summary>
        /// <param name="picks">拣货集合</param>
        /// <param name="orderReviewSkus">商品集合</param>
        /// <returns>过账数据</returns>
        public Dictionary<shipping_pick_detail, decimal> GenerateProcessData(List<shipping_pick_detail> picks, List<OrderReviewSkuInfo> orderReviewSkus)
        {
            // Fills each SKU greedily in pick order and lowers orderReviewSku.ReviewQty in place,
            // so any amount the picks cannot cover stays on the input and no exception is raised.
            // Example: ReviewQty 5 over picks with 3 and 4 reviewable gives 3 and 2. A pick with
            // nothing reviewable is still added with 0, and two entries sharing a SkuId would add
            // the same pick twice, which makes Add throw.
            Dictionary<shipping_pick_detail, decimal> ret = new Dictionary<shipping_pick_detail, decimal>();

            //遍历每个商品，处理每条商品
            foreach (var orderReviewSku in orderReviewSkus)
            {
                if (orderReviewSku.ReviewQty == 0)
                {

                    continue;
                }

                //筛选当前商品的拣货信息
                var pickDetail = picks.Where(w => w.SKU_ID == orderReviewSku.SkuId).ToList();

                //遍历每个拣货信息
                foreach (var pick in pickDetail)
                {
                    // 计算可复核量
                    var canReviewQty = (pick.PICKED_QTY - pick.REVIEWED_QTY) ?? 0;

                    // 计算本次复核量，考虑实际可复核量
                    var reviewQty = canReviewQty >= orderReviewSku.ReviewQty ? orderReviewSku.ReviewQty : canReviewQty;

                    orderReviewSku.ReviewQty -= reviewQty;
                    ret.Add(pick, reviewQty);

                    if (orderReviewSku.ReviewQty == 0)
                    {
                        break;
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// 生成拣货过账数据
        /// </summary>
        /// <param name="picks">拣货集合</param>
        /// <param name="reviewQty">复核量</param>
        /// <returns>过账数据</returns>
        public Dictionary<shipping_pick_detail, decimal> GenerateProcessData(Dictionary<shipping_pick_detail, OrderQty> picks, decimal reviewQty)
        {
            // Walks the picks in dictionary order and takes from each until the requested quantity
            // is used up.
            decimal remainQty = reviewQty;
            Dictionary<shipping_pick_detail, decimal> ret = new Dictionary<shipping_pick_detail, decimal>();
            // With no picks the result is empty and pickDetails is left as it was, even when
            // reviewQty is positive.
            if (picks.Count == 0) { return ret; }
            this.pickDetails = picks;
            foreach (KeyValuePair<shipping_pick_detail, OrderQty> item in picks)
            {
                // Example: picked 10, reviewed 4, shipped 0 gives Min(0, -4) + 10 = 6 reviewable.
                var canReviewQty = Math.Min(0, item.Value.SHIPPED_QTY - item.Value.REVIEWED_QTY) + item.Value.PICKED_QTY;
                var itemReviewQty = Math.Min(remainQty, canReviewQty);
                remainQty -= itemReviewQty;
                ret.Add(item.Key, itemReviewQty);

                //复核量已满足，终止迭代
                if (remainQty == 0) { break; }
            }
            // Throws when the picks cannot absorb the whole quantity; the message shows the total
            // capacity, worked out with the same formula as the loop.
            if (remainQty > 0) { throw new BusinessException(string.Format("复核量[{0}]大于可复核量[{1}]", reviewQty, picks.Sum(n => Math.Min(0, n.Value.SHIPPED_QTY - n.Value.REVIEWED_QTY) + n.Value.PICKED_QTY))); }
            return ret;
        }
        /// <summary>
        /// 生成拣货过账数据: 按拣货明细的已分配/拣货/复核/发货数量分配复核量
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> GenerateProcessData(List<shipping_pick_detail> picks, decimal reviewQty)
        {
            // Null quantities become 0 so the arithmetic in the dictionary overload never sees
            // null.
            return this.GenerateProcessData(picks.ToDictionary(n => n, n => new OrderQty
            {
                ALLOCATED_QTY = n.ALLOCATED_QTY ?? 0,
                PICKED_QTY = n.PICKED_QTY ?? 0,
                REVIEWED_QTY = n.REVIEWED_QTY ?? 0,
                SHIPPED_QTY = n.SHIPPED_QTY ?? 0
            }), reviewQty);
        }
        /// <summary>
        /// 根据复核量查找
        /// </summary>
        /// <param name="shippingOrderId">出库单Id</param>
        /// <param name="skuId">商品Id</param>
        /// <param name="reviewQty">复核量</param>
        /// <returns>复核量参数</returns>
        public Dictionary<shipping_pick_detail, decimal> GenerateProcessData(string shippingOrderId, string skuId, decimal reviewQty)
        {
            // The order must be registered in RelatedData before its picks can be read.
            this.RelatedData.Register(shippingOrderId);
            return this.GenerateProcessData(this.RelatedData.GetPicks(), skuId, reviewQty);
        }
        /// <summary>
        /// 设置本单需要复核的拣货信息
        /// </summary>
        /// <param name="processData">拣货主子表集合</param>
        public void SetProcessData(List<shipping_pick_detail> processData)
        {
            // Each pick's quantity is its current REVIEWED_QTY, treated as 0 when null.
            this.SetProcessData(
                processData.ToDictionary(n => n, n => n.REVIEWED_QTY ?? 0));
        }
        /// <summary>
        /// 设置本单过账数据
        /// </summary>
        /// <param name="processData">复核量详情</param>
        public void SetProcessData(Dictionary<shipping_pick_detail, decimal> processData)
        {
            // A null argument leaves any earlier processDataDic unchanged; an empty dictionary
            // makes First() below throw.
            if (processData == null) { return; }
            var lines = processData.GroupBy(n => n.Key.ORDER_LINE_ID).ToArray();
            var lineIds = lines.Select(n => n.Key ?? 0).ToArray();
            this.RelatedData.Register(processData.First().Key.SHIPPING_ORDER_ID);
            this.RelatedData.RegisterLines(lineIds);
            var orderDetails = this.RelatedData.GetDetails();
            this.processDataDic = new Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>>();
            foreach (var item in lines)
            {
                var lineId = item.Key ?? 0;
                var detail = orderDetails.FirstOrDefault(n => n.LINE_ID == lineId);
                // Throws a translated BusinessException when a line id has no matching order
                // detail, for example when it was deleted.
                if (detail == null) { throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]数据不存在或已删除".R(), "SHIPPING_ORDER_ID".R(), processData.First().Key.SHIPPING_ORDER_ID, "LINE_ID".R(), lineId)); }
                this.processDataDic.Add(detail, item.ToDictionary(n => n.Key, n => n.Value));
            }
        }
        /// <summary>
        /// 设置本单过账数据
        /// </summary>
        /// <param name="processData">过账数据</param>
        public void SetProcessData(Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>> processData)
        {
            this.processDataDic = processData;
        }
        protected override List<shipping_order_detail> ProcessDetails
        {
            get
            {
                if (this.processDataDic != null)
                {
                    // When process data is set, only its order details are processed.
                    return this.processDataDic.Keys.ToList();
                }
                return base.ProcessDetails;
            }
        }
        public shipping_order_detail ProcessDetail
        {
            get
            {
                // Null when there are no details to process.
                return this.ProcessDetails.FirstOrDefault();
            }
        }

        /// <summary>
        /// 检查订单状态是否允许复核，如果不允许，则拦截下来
        /// 调用此方法后，本类的IsIntercept属性会为true
        /// </summary>
        public void CheckOrderCanReviewAndIntercept()
        {
            // Runs the intercept and the existence check before the status check, so only a status
            // failure can be let through below.
            this.InterceptOrder(false);
            this.CheckExist();
            try
            {
                this.CheckShippingOrderStatus();
            }
            catch (Quantum.FrameWorkCore.ExceptionEx.BusinessException ex)
            {
                //特殊处理：封箱失败后，订单状态可能会更新，但箱复核状态不会更新，导致再次封箱的时候被拦截报错。此时如果存在未封箱的装箱，则放过处理，保证可以继续封箱操作
                if (ex.MesssageCode == "FLOW000001")
                {
                    var unsealPackingStatus = new[] { CartonStatus.Processing, CartonStatus.New };
                    // Statuses Processing and New count as unsealed cartons for this order.
                    if (this.repo.GetQueryableByQuery<shipping_packing_detail>(n => n.SHIPPING_ORDER_ID == this.Order.SHIPPING_ORDER_ID && unsealPackingStatus.Contains(n.CARTON_STATUS), false).Any())
                    {
                        return;
                    }
                }
                // A bare throw rethrows with the original stack trace.
                throw;
            }
        }
        protected override void Processor()
        {
            // Options fall back to a plain ShippingOrderOptions, and InitOptions must run after
            // this because it writes to them.
            if (this.aiqc == null) { this.SetOptions(null); }
            this.InitOptions();
            this.detailProcessor.SetOptions(this.aiqc);
            foreach (var detail in this.ProcessDetails)
            {
                this.detailProcessor.Init(detail);
                if (this.processDataDic != null)
                {
                    // A detail without an entry in the process data is skipped rather than
                    // reviewed in full.
                    if (this.processDataDic.ContainsKey(detail) == false) { continue; }
                    this.detailProcessor.SetProcessData(this.processDataDic[detail]);
                }
                this.detailProcessor.Exceute();
                this.aiqd += this.detailProcessor.DetailReviewQty;
            }
            // The data provider is optional; without it no event code is registered and no message
            // is saved.
            var msg = dataProvide?.MessageCode();
            if (msg != null) {
                MessageTool.RegisterStandardPostEventCode(msg.Item2);
                // The message is saved only when standard event logging is on and the order is
                // fully reviewed.
                if (MessageTool.IsRegisterPostStandardEventLog && this.IsReveiwComplete()) {
                    this.SaveMessage(msg);
                }
            }
        }
        protected override void PreProcessor()
        {
            base.PreProcessor();
            // The detail processor shares this processor's related data; SerialStep is cleared for
            // forward review and set to New for cancel.
            this.detailProcessor.SetRelatedData(this.relatedData);
            this.SerialStep = null;
        }

        protected override void PreCancelProcess()
        {
            base.PreCancelProcess();
            this.detailProcessor.SetRelatedData(this.relatedData);
            this.SerialStep = ShippingOrderSerialStatus.New;
        }
        public override IOutboundFlowProcessor DisabledAutoCommit()
        {
            // Passed on to the detail processor as well, so neither processor commits on its own.
            this.detailProcessor.DisabledAutoCommit();
            return base.DisabledAutoCommit();
        }
        /// <summary>
        /// Cancelling checks existence and order status up front and hands options to the detail
        /// processor per detail, after its process data is set.
        /// </summary>
        protected override void CancelProcessor()
        {
            this.CheckExist();
            this.CheckShippingOrderStatus();
            if (this.aiqc == null) { this.SetOptions(null); }
            this.InitOptions();
            var alreadyKeys = new List<string>();
            foreach (var detail in this.ProcessDetails)
            {
                this.detailProcessor.Init(detail);
                if (this.processDataDic != null)
                {
                    if (this.processDataDic.ContainsKey(detail) == false) { continue; }
                    this.detailProcessor.SetProcessData(this.processDataDic[detail]);
                }
                this.detailProcessor.SetOptions(this.aiqc);
                List<string> serialNums = null;
                // Serial numbers are gathered only for the first detail of each SKU; later lines
                // of the same SKU get null.
                if (!alreadyKeys.Contains(detail.SKU_ID))
                {
                    alreadyKeys.Add(detail.SKU_ID);
                     serialNums = this.serials.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Select(n => n.SERIAL_NO).ToList();
                    // An empty list is passed on as null.
                    if (serialNums.Count == 0) { serialNums = null; }
                }
                this.detailProcessor.SetSerialInfos(serialNums, this.serialOptions);
                this.detailProcessor.Cancel();
                this.aiqd += this.detailProcessor.DetailReviewQty;
            }
        }
        protected override void UpdateOrderInfo()
        {
            // Passes the accumulated total to the detail processor, which updates the order.
            this.detailProcessor.UpdateOrderInfo(this.aiqd);
        }

        private void InitOptions()
        {
            // Forces SyncUpdateOrder off on the shared options before any detail runs.
            this.aiqc.SyncUpdateOrder = false;
        }
        public void SetOptions(ShippingOrderOptions options)
        {
            this.aiqc = options;
            if (this.aiqc == null) { this.aiqc = new ShippingOrderOptions(); }
        }
        public DetailProcessor.ShippingOrderReviewOptions ReviewOptions
        {
            // Null when the options are not the review-specific type, as with the default created
            // by SetOptions(null).
            get { return this.aiqc as DetailProcessor.ShippingOrderReviewOptions; }
        }

        public void SetLoadDataProvide(ILoadDataProvide dataProvide)
        {
            this.dataProvide = dataProvide;
        }

        private void SaveMessage(Tuple<OutReviewOrderIdInfo,StandardPostEventCode> msg)
        {
            // Built from the provider's order ids plus this warehouse and owner; CartonNo stays
            // null unless SetCartonNo was called.
            var dto = new OutReviewOrderMessageDTO();
            dto.ShippingPackingId = msg.Item1.ShippingPackingId;
            dto.ShippingOrderId = msg.Item1.ShippingOrderId;
            dto.OrderId = msg.Item1.OrderId;
            dto.Type = msg.Item1.Type.OrdinalCode();
            dto.WH_ID = this.Wh.WH_GID;
            dto.CartonNo = this.cartonNo;
            dto.OWNER_ID = this.Order?.OWNER_ID;
            MessageTool.SaveStandardPostEventLog(dto, msg.Item1.OrderId);
        }

        private bool IsReveiwComplete()
        {
            // Not complete when no pick details were captured by GenerateProcessData.
            if (StringHelper.IsEmpty(this.pickDetails)) { return false; }
            var basedata = this.pickDetails.Values.Sum(s => s.REVIEWED_QTY);
            var sqlData = this.processDataDic.Values.SelectMany(s=>s.Values).Sum(s=>s);
            var pickedQty = this.pickDetails.Values.Sum(s=>s.PICKED_QTY);
            // Example: pick rows already reviewed 4 plus 6 in this batch against 10 picked is not
            // short, so the order-level check runs next.
            if(basedata + sqlData < pickedQty) { return false; }
            // Complete when the order's reviewed total plus this batch equals its picked total, or
            // when the data provider reports completion.
            return this.Order.TOTAL_REVIEWED_QTY.GetValueOrDefault() + sqlData == this.Order.TOTAL_PICKED_QTY || 
                this.dataProvide.IsCompleted(pickedQty, basedata);

        }

        public void SetCartonNo(string cartonNo) {
            this.cartonNo = cartonNo;
        }

        protected override void SendEventLog()
        {
            // Only when IsForward is true, this registers ORDER_CANCEL_REVIEW and logs the order
            // and packing ids, with owner and warehouse taken from the detail processor's current
            // detail.
            if (IsForward)
            {
                MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.ORDER_CANCEL_REVIEW);
                var dto = new CancelReviewMessageDTO();
                dto.SHIPPING_ORDER_ID = this.orderId;
                dto.SHIPPING_PACKING_ID = this.Packing?.SHIPPING_PACKING_ID;
                dto.whgid = this.unity.GetWhGid();
                dto.OWNER_ID = this.detailProcessor.Detail?.OWNER_ID;
                dto.WH_ID = this.detailProcessor.Detail?.WH_ID;
                MessageTool.SaveStandardPostEventLog(dto, this.orderId);
            }
        }
    }
}
