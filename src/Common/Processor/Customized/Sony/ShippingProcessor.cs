/*
 * Ships a customised outbound order by handing each order line to a generic
 * Processor.ShippingProcessor. Pick details come from SetProcessData, either as a list or as a
 * pick-to-quantity map. Failing that, they come from the order's picks that are picked, loading or
 * reviewed. GenerateProcessData groups them by order line, matches them to order details and
 * records a SKU-sorted key order. Processor walks the lines in that order, collects pick infos,
 * histories and the total quantity, and saves the whole order once. UpdateOrderInfo later applies
 * the total and histories to the order, and auto-commit settings are mirrored onto the inner
 * processor.
 */
using SCM.WMS7.DTO.Image;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Core.Extends;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp.Utility;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.DTO.Request;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Concurrent;

namespace SCM.WMS7.Service.Common.Processor.Customized.Sony
{
    /// <summary>
    /// 发货出库（分配出库+手动出库）
    /// </summary>
    public class ShippingProcessor : OutboundFlowAbstratorProcessor
    {
        /// <summary>
        /// The inner processor is built from the same work context, so both share its resolved
        /// services.
        /// </summary>
        public ShippingProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            this._nextNumGenProvide = unity.Resolve<NextNumGen.NextNumGenProvide>();
            detailProcessor = new Processor.ShippingProcessor(unity);
        }

        private Processor.ShippingProcessor detailProcessor;

        protected override OutboundProcessor DetailProcessor => detailProcessor;

        /// <summary>
        /// Ships the given picks (or, without SetProcessData, the picked ones) line by line in SKU
        /// order, then saves the whole order once; any failure resets the whole order.
        /// </summary>
        protected override void Processor()
        {
            detailProcessor.SetRelatedData(relatedData);
            // Inner per-run state is cleared before the order checks, so a reused instance starts
            // from nothing.
            detailProcessor.ResetAllDetailInfo();
            CheckExist();
            CheckShippingOrderStatus();
            // This runs only when neither SetProcessData overload supplied picks. The default set
            // is picks in Picked, PartOrderLoading, OrderLoading or Reviewed status.
            if (processDataDic == null)
            {
                processDataDic = GenerateProcessData(relatedData.GetPicks().Where(n => new[] { OrderStatus.Picked, OrderStatus.PartOrderLoading, OrderStatus.OrderLoading, OrderStatus.Reviewed }.Contains(n.ORDER_STATUS_SC)).ToList());
            }
            // GenerateProcessData returns null for an empty pick list, so an order with nothing to
            // ship returns here without saving.
            if (processDataDic == null)
            {
                return;
            }
            histories = new List<shipping_detail_history>();
            try
            {
                // The key list is sorted by SKU_ID, so lines are shipped in SKU order rather than
                // in grouping order.
                foreach (var detail in processDicKeyOrderBySku)
                {
                    var processData = processDataDic[detail];
                    detailProcessor.SetProcessData(detail, true, false, Order, IsAutoCommit);
                    List<string> generateSeq = null;
                    // With a shared id collection, one id is taken for each pick row of the line.
                    // Failed TryTake calls are skipped, so the list can hold fewer ids than picks.
                    if (orderInvIds != null)
                    {
                        generateSeq = new List<string>();
                        for (int i = 0; i < processData.Count; i++)
                        {
                            if (orderInvIds.TryTake(out string nipd))
                            {
                                generateSeq.Add(nipd);
                            }
                        }
                    }
                    else
                    {
                        // Otherwise one INV_TRANS number is reserved per pick row; for example, a
                        // line with 3 picks reserves 3 numbers.
                        generateSeq = _nextNumGenProvide.GetNextNum(NextNumGenService.INV_TRANS, processData.Count);
                    }
                    detailProcessor.SetProcessRelatedData(GetUdf(), GetParter(), GetTransport(), null, Owner, GetSku(detail.SKU_ID),
                        GetSkuRule(detail.SKU_ID), GetLotAttributes(processData.Select(p => p.LOT).Distinct().ToList()),
                        null, AllDetails, OrderProcess, AllProcess, generateSeq);
                    // This applies only after the dictionary overload of SetProcessData, which
                    // keys the per-pick quantities by order line id. The map is then matched
                    // against the detail's LINE_ID.
                    if (processPickDataDic != null && processPickDataDic.ContainsKey(detail.LINE_ID))
                    {
                        detailProcessor.SetPickDetails(processPickDataDic[detail.LINE_ID]);
                    }
                    detailProcessor.Exceute(processData);
                    pickDetails.Add(detail, detailProcessor.PickInfos);
                    histories.AddRange(detailProcessor.Data);
                    // The running total is used by UpdateOrderInfo as the shipped quantity.
                    totalQty += detailProcessor.PickInfos.Sum(n => n.Key.GetDetailQty(n.Value));
                }
                // The save happens once, after every line. On any exception the whole order is
                // reset and the exception is rethrown, so partial line results are not kept.
                detailProcessor.SaveWholeOrder(true);
            }
            catch (Exception)
            {
                detailProcessor.ResetWholeOrder(true);
                throw;
            }
        }
        /// <summary>
        /// Per order line id, this maps each pick to the quantity to ship. A pick with a null
        /// ORDER_LINE_ID is grouped under 0.
        /// </summary>
        private Dictionary<decimal, Dictionary<shipping_pick_detail, decimal>> processPickDataDic;
        private Dictionary<shipping_order_detail, List<shipping_pick_detail>> processDataDic;
        private List<shipping_order_detail> processDicKeyOrderBySku;
        private Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>> pickDetails = new Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>>();
        private NextNumGen.NextNumGenProvide _nextNumGenProvide;
        /// <summary>
        /// When set, inventory transaction ids are taken from this shared collection instead of the
        /// number generator.
        /// </summary>
        private IProducerConsumerCollection<string> orderInvIds;
        private decimal totalQty;
        private List<shipping_detail_history> histories = null;
        /// <summary>
        /// This is passed to the inner processor's UpdateOrderInfo together with totalQty.
        /// </summary>
        private bool updateOrderQtyDirectly = false;

        public override int Step => OrderOptionStep.Shipping;

        private bool isShipedOnly;
        public bool IsShipedOnly
        {
            get => isShipedOnly;
            set => isShipedOnly = value;
        }

        /// <summary>
        /// 处理过的拣货明细
        /// </summary>
        public List<shipping_pick_detail> PickDetails => pickDetails.Values.SelectMany(n => n.Keys).ToList();

        /// <summary>
        /// Clears the accumulated pick infos and the shipped total so they do not carry over
        /// between runs.
        /// </summary>
        protected override void Reset()
        {
            pickDetails = new Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>>();
            totalQty = 0;
        }

        /// <summary>
        /// The load-ship flag is forwarded as the second SetPara argument; the first is passed as
        /// null.
        /// </summary>
        public void SetLoadShip(bool isLoadShip)
        {
            detailProcessor.SetPara(null,isLoadShip);
        }

        public void SetProcessData(List<shipping_pick_detail> processData)
        {
            processDataDic = GenerateProcessData(processData);
        }


        public void SetProcessData(Dictionary<shipping_pick_detail, decimal> processData)
        {
            processPickDataDic = processData.GroupBy(n => n.Key.ORDER_LINE_ID).ToDictionary(n => n.Key.GetValueOrDefault(), n => n.ToDictionary(m => m.Key, m => m.Value));
            processDataDic = GenerateProcessData(processData.Keys.ToList());
        }


        /// <summary>
        /// 设置使用传入的出货数量更新出货单单据的数量
        /// </summary>
        /// <param name="updateOrderQtyDirectly">使用传入的出货数量更新出货单单据的数量</param>
        public void SetUpdateOrderQtyDirectly(bool updateOrderQtyDirectly)
        {
            this.updateOrderQtyDirectly = updateOrderQtyDirectly;
        }

        /// <summary>
        /// On top of the base checks, shipped-only mode rejects an order whose total picked
        /// quantity is zero or less, unless status checks are ignored.
        /// </summary>
        protected override void CheckShippingOrderStatus()
        {
            base.CheckShippingOrderStatus();
            if (!IsProcessIgnoreStatus)
            {
                if (isShipedOnly && Order.TOTAL_PICKED_QTY <= 0)
                {
                    throw new BusinessException(C.R("Processor_OrderProcessor_000003"));
                }
            }
        }

        /// <summary>
        /// The order is handed to the inner processor before its quantities are updated. The OMS
        /// message and the after-shipping hook follow, and the hook receives a null warehouse id
        /// when Wh is null.
        /// </summary>
        protected override void UpdateOrderInfo()
        {
            detailProcessor.SetOrder(Order);
            detailProcessor.UpdateOrderInfo(totalQty, updateOrderQtyDirectly, histories);
            detailProcessor.SendMessageToOMS();
            outcommonmethod.DoSomethingAfterShipping(Order, Wh?.WH_GID, this.IsForward, true, false);
        }


        /// <summary>
        /// Null or empty input returns null and leaves the previous SKU key order untouched.
        /// Otherwise picks are grouped by ORDER_LINE_ID and each group is keyed by its order
        /// detail. When fetching from the database, the first pick's SHIPPING_ORDER_ID is used for
        /// all groups.
        /// </summary>
        private Dictionary<shipping_order_detail, List<shipping_pick_detail>> GenerateProcessData(List<shipping_pick_detail> processData)
        {
            Dictionary<shipping_order_detail, List<shipping_pick_detail>> dic = null;
            if (processData!=null && processData.Count>0)
            {
                var group = processData.GroupBy(n => n.ORDER_LINE_ID);
                dic = new Dictionary<shipping_order_detail, List<shipping_pick_detail>>();
                processDicKeyOrderBySku = new List<shipping_order_detail>();
                List<shipping_order_detail> details = null;
                if (AllDetails != null && group.Count() == AllDetails.Count)
                {
                    //如果传入的待处理拣货记录中的订单行数和传入拣货记录生成的订单行数一样，则可以判定传入的拣货记录是整单的记录
                    details = AllDetails;
                }
                else
                {
                    //否则就根据传入的拣货记录对应的订单行档逐条去获取对应的订单行档
                    //先获取拣货记录涉及到的所有订单明细的Id
                    var lineIds = group.Select(n => n.Key.GetValueOrDefault()).ToArray();
                    //获取订单档就从本类缓存的整单信息去获取，如果没有缓存则从数据库获取部分订单行档
                    details = AllDetails==null? GetDetails(processData.First().SHIPPING_ORDER_ID, lineIds): AllDetails.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
                }
                foreach (var g in group)
                {
                    // A group whose line is not found among the details is left out, so its picks
                    // are not shipped.
                    var d = details.FirstOrDefault(n => n.LINE_ID == g.Key);
                    if (d != null)
                    {
                        dic.Add(d, g.ToList());
                        processDicKeyOrderBySku.Add(d);
                    }
                }
                processDicKeyOrderBySku = processDicKeyOrderBySku.OrderBy(n => n.SKU_ID).ToList();
            }
            return dic;
        }

        /// <summary>
        /// Loads only the requested lines of one shipping order from the repository.
        /// </summary>
        private List<shipping_order_detail> GetDetails(string shippingOrderId, decimal[] lineIds)
        {
            return Repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(n.LINE_ID));
        }
        /// <summary>
        /// 成批出库提交出库记录ID
        /// </summary>
        /// <param name="orderInvIds"></param>
        public void SetOrderInvIds(IProducerConsumerCollection<string> orderInvIds)
        {
            this.orderInvIds = orderInvIds;
        }

       
        /// <summary>
        /// The inner processor is switched off as well, so neither level commits on its own.
        /// </summary>
        public override IOutboundFlowProcessor DisabledAutoCommit()
        {
            detailProcessor.SetIsAutoCommit(false);
            return base.DisabledAutoCommit();
        }

        /// <summary>
        /// The base and inner processors are kept on the same auto-commit setting.
        /// </summary>
        public override void SetIsAutoCommit(bool isAutoCommit)
        {
            base.SetIsAutoCommit(isAutoCommit);
            detailProcessor.SetIsAutoCommit(isAutoCommit);
        }

        /// <summary>
        /// Spreads the shipped quantity over the picks in list order, taking up to each pick's
        /// PICKED_QTY. For example, picks of 4 and 6 with 7 shipped give {first: 4, second: 3}. A
        /// null PICKED_QTY counts as 0 and is added with 0, and any quantity beyond the picks'
        /// total is left unassigned.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> BuildPickInfo(List<shipping_pick_detail> picks, decimal shippedQty)
        {
            var result = new Dictionary<shipping_pick_detail, decimal>();
            var remainQty = shippedQty;
            foreach (var pick in picks)
            {
                if (remainQty == 0)
                {
                    break;
                }
                var qty = Math.Min(pick.PICKED_QTY.GetValueOrDefault(), remainQty);
                remainQty -= qty;
                result.Add(pick, qty);
            }
            return result;
        }

        /// <summary>
        /// Throws when there are no picks or when the shipped quantity exceeds the summed
        /// PICKED_QTY. For example, picks of 4 and 6 reject 11 and accept 10.
        /// </summary>
        private void CheckShippedQty(List<shipping_pick_detail> picks, decimal shippedQty)
        {
            if (picks.Count == 0)
            {
                throw new BusinessException(C.R("没有可发货的拣货明细"));
            }
            if (picks.Sum(n => n.PICKED_QTY) < shippedQty)
            {
                throw new BusinessException(C.R(string.Format("发货数量{0}大于可发货数量{1}", shippedQty, picks.Sum(n => n.PICKED_QTY))));
            }
        }
    }
}
