/*
 * Splits the unfulfilled quantity off one shipping order detail. It checks the order and detail
 * state, then shrinks or removes the detail and moves the split share of amount, volume and
 * weights into the totalInfo accumulator. Split() keeps only what is already picked or shipped and
 * settles stockup rows. Split(decimal, string) removes a caller-chosen quantity and cancels the
 * line when that is all of it. Both run Begin, checks, changes, Commit, Reload and UpdateOrder in
 * that order, with Detail, Order and Repo supplied by the base class.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    public class OutboundDetailSplit : OutboundDetail, IOutboundDetailSplit
    {
        /// <summary>
        /// Sums unit values times split quantity over every UpdateTotalInfo(detail, qty) call on
        /// this instance; it is created only in the constructor and never reset.
        /// </summary>
        private TotalInfo totalInfo; //保存明细拷贝到新订单的金额，体积，重量

        public OutboundDetailSplit(IWmsWorkContext unity) : base(unity)
        {
            totalInfo = new TotalInfo();
            _autoResetSyncOrder = false;
        }

        /// <summary>
        /// A null on either side makes the comparison false, so a detail with no shipped quantity
        /// recorded never counts as completed.
        /// </summary>
        public virtual bool IsCompleted
        {
            get
            {
                return Detail.SHIPPED_QTY >= Detail.ORDER_QTY;
            }
        }

        /// <summary>
        /// 全部
        /// </summary>
        /// <returns></returns>
        public virtual decimal Split()
        {
            Begin();

            CheckExist();
            CheckOrderStatus();
            CheckDetailStatus();

            decimal splitQty = 0;
            // Quantity the detail keeps: picked plus shipped, with nulls as zero.
            // CheckDetailStatus has already rejected details with shipped > 0 and details whose
            // picked and shipped quantity has reached ORDER_QTY.
            decimal qty = GetDetailQty();
            // Nothing is picked or shipped, so the whole ORDER_QTY is split off. The line and its
            // lot and udf rows are deleted by the order id and line id key.
            if (qty == 0)
            {
                splitQty = Detail.ORDER_QTY.GetValueOrDefault();
                UpdateTotalInfo(Detail, splitQty);
                Repo.Delete<shipping_order_detail>(Detail);
                Repo.Delete<shipping_detail_lot>(new object[] { Detail.SHIPPING_ORDER_ID, Detail.LINE_ID });
                Repo.Delete<shipping_detail_udf>(new object[] { Detail.SHIPPING_ORDER_ID, Detail.LINE_ID });
            }
            else
            {
                // Example: ORDER_QTY 10 with 4 picked gives qty 4 and splitQty 6, so the detail
                // keeps 4.
                splitQty = Detail.ORDER_QTY.GetValueOrDefault() - qty;
                // ORIGINAL_QTY shrinks only while it still equals ORDER_QTY, so in the example 10
                // becomes 4; a differing ORIGINAL_QTY is left alone.
                if (Detail.ORIGINAL_QTY > 0 && Detail.ORIGINAL_QTY == Detail.ORDER_QTY)
                {
                    Detail.ORIGINAL_QTY = Detail.ORIGINAL_QTY - splitQty;
                }

                Detail.ORDER_QTY = qty;

                UpdateDetailStatus();

                // Uses splitQty rather than the new ORDER_QTY, so in the example the detail's
                // TOTAL_* drop by each unit value times 6.
                UpdateTotalInfo(Detail, splitQty);
                BaseService.AutoFillModelData(Detail);
                Repo.Update<shipping_order_detail>(Detail);
            }

            // Only this overload touches stockup rows, and it does so before Commit.
            UpdateOrDeleteStockupDetail();
            Commit();

            // Reload failures are swallowed so that UpdateOrder still runs once Commit has
            // returned.
            try
            {
                Reload();
            }
            catch
            {
            }
            
            UpdateOrder();

            return splitQty;
        }


        /// <summary>
        /// 指定数量拆单
        /// </summary>
        /// <param name="splitQty"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public virtual decimal Split(decimal splitQty, string userId)
        {
            Begin();

            CheckExist();

            // This overload does its checks inline, skips the allocated-quantity and order-total
            // checks, and leaves stockup rows untouched.
            if (Order.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || Order.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format("{0}," + C.R("订单为[取消]或[关闭]状态"), Order.SHIPPING_ORDER_ID));
            }

            if (Detail.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || Detail.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format("{0}[{1}]," + C.R("已经是[取消]或[关闭]状态"), Detail.SHIPPING_ORDER_ID, Detail.LINE_ID));
            }

            if (Detail.SHIPPED_QTY > 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("订单明细已发货不允许拆单"));
            }

            if (Detail.ORDER_QTY <= Detail.PICKED_QTY + Detail.SHIPPED_QTY)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("明细拣货完成不能拆单"));
            }

            // Splitting everything sets ORDER_QTY to 0 and marks the line cancelled with the user
            // and the current time. The inner check then always holds, so totals are moved and the
            // row is saved without UpdateDetailStatus.
            if (Detail.ORDER_QTY == splitQty)
            {
                Detail.ORDER_QTY = Detail.ORDER_QTY - splitQty;

                CancelShippingDetail(userId);
                
                if (Detail.ORDER_QTY == 0)
                {
                    UpdateTotalInfo(Detail, splitQty);
                    BaseService.AutoFillModelData(Detail);
                    Repo.Update<shipping_order_detail>(Detail);
                }
            }
            else
            {
                // Example: ORDER_QTY 10 and splitQty 3 leave ORDER_QTY 7, and ORIGINAL_QTY 10
                // becomes 7 under the same equality rule as Split().
                if (Detail.ORIGINAL_QTY > 0 && Detail.ORIGINAL_QTY == Detail.ORDER_QTY)
                {
                    Detail.ORIGINAL_QTY = Detail.ORIGINAL_QTY - splitQty;
                }

                Detail.ORDER_QTY = Detail.ORDER_QTY - splitQty;

                UpdateDetailStatus();

                UpdateTotalInfo(Detail, splitQty);
                BaseService.AutoFillModelData(Detail);
                Repo.Update<shipping_order_detail>(Detail);
            }

            Commit();

            try
            {
                Reload();
            }
            catch
            {
            }

            UpdateOrder();
            return splitQty;
        }

        /// <summary>
        /// 明细全部拆出: 明细置为取消, 记录操作人
        /// </summary>
        private void CancelShippingDetail(string userId)
        {
            Detail.ORDER_STATUS_SC = CommonStatus.Cancelled;
            Detail.UPDATED_BY = userId;
            Detail.UPDATED_DATE = DateTime.Now;
        }

        /// <summary>
        /// Overriding this changes how much Split() leaves on the detail and therefore how much it
        /// splits off.
        /// </summary>
        protected virtual decimal GetDetailQty()
        {
            return Detail.SHIPPED_QTY.GetValueOrDefault() + Detail.PICKED_QTY.GetValueOrDefault();
        }

        public void SetResetSyncOrder()
        {
            _syncOrder = true;
        }

        /// <summary>
        /// 更新明细的金额，体积，重量到新订单
        /// </summary>
        /// <param name="info"></param>
        private void UpdateTotalInfo(shipping_order_detail info, decimal splitQty)
        {
            // A zero or negative splitQty changes nothing. Each unit value is read from Detail and
            // skipped when null or zero; its product with splitQty is added to totalInfo and
            // subtracted from info's total. For example, UNIT_PRICE 2.5 with splitQty 6 moves 15.
            if (splitQty > 0)
            {
                //金额
                if (Detail.UNIT_PRICE != null && Detail.UNIT_PRICE != 0)
                {
                    totalInfo.TOTAL_AMOUNT += (Detail.UNIT_PRICE.Value * splitQty);
                    info.TOTAL_AMOUNT = info.TOTAL_AMOUNT - (Detail.UNIT_PRICE.Value * splitQty);
                }

                //体积
                if (Detail.VOLUME != null && Detail.VOLUME != 0)
                {
                    totalInfo.TOTAL_VOLUME += (Detail.VOLUME.Value * splitQty);
                    info.TOTAL_VOLUME = info.TOTAL_VOLUME - (Detail.VOLUME.Value * splitQty);
                }

                //总重
                if (Detail.GROSS_WGT != null && Detail.GROSS_WGT != 0)
                {
                    totalInfo.TOTAL_GROSS_WGT += (Detail.GROSS_WGT.Value * splitQty);
                    info.TOTAL_GROSS_WGT = info.TOTAL_GROSS_WGT - (Detail.GROSS_WGT.Value * splitQty);
                }

                //净重
                if (Detail.NET_WGT != null && Detail.NET_WGT != 0)
                {
                    totalInfo.TOTAL_NET_WGT += (Detail.NET_WGT.Value * splitQty);
                    info.TOTAL_NET_WGT = info.TOTAL_NET_WGT - (Detail.NET_WGT.Value * splitQty);
                }
            }
        }

        /// <summary>
        /// 更新订单的金额，体积，重量信息
        /// </summary>
        /// <param name="info"></param>
        private void UpdateTotalInfo(shipping_order info)
        {
            // Subtracts each nonzero accumulated total from the order's matching total.
            if (totalInfo != null)
            {
                if (totalInfo.TOTAL_AMOUNT != 0)
                {
                    info.TOTAL_AMOUNT = info.TOTAL_AMOUNT - totalInfo.TOTAL_AMOUNT;
                }

                if (totalInfo.TOTAL_VOLUME != 0)
                {
                    info.TOTAL_VOLUME = info.TOTAL_VOLUME - totalInfo.TOTAL_VOLUME;
                }

                if (totalInfo.TOTAL_GROSS_WGT != 0)
                {
                    info.TOTAL_GROSS_WGT = info.TOTAL_GROSS_WGT - totalInfo.TOTAL_GROSS_WGT;
                }

                if (totalInfo.TOTAL_NET_WGT != 0)
                {
                    info.TOTAL_NET_WGT = info.TOTAL_NET_WGT - totalInfo.TOTAL_NET_WGT;
                }
            }
        }

        private void UpdateOrDeleteStockupDetail()
        {
            // New rows are deleted, and PartStockup rows are closed at what was picked; rows in
            // any other status are kept as they are.
            foreach (var item in StockupDetails)
            {
                if (item.STOCKUP_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStockupStatus.New)
                {
                    Repo.Delete<shipping_stockup_detail>(item);
                }
                else if (item.STOCKUP_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStockupStatus.PartStockup)
                {
                    item.STOCKUP_QTY = item.PICKED_QTY;
                    item.STOCKUP_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStockupStatus.Stockup;
                    Repo.Update<shipping_stockup_detail>(item);
                }
            }
        }

        protected override void CheckOrderStatus()
        {
            // The order must already have some picked or shipped quantity, but not all of its
            // quantity, or there is nothing to keep or nothing to split.
            base.CheckOrderStatus();

            if ((Order.TOTAL_PICKED_QTY + Order.TOTAL_SHIPPED_QTY) == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Processor_Outbound_000003"));
            }

            if ((Order.TOTAL_PICKED_QTY + Order.TOTAL_SHIPPED_QTY) == Order.TOTAL_ORDER_QTY)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Processor_Outbound_000004"));
            }
        }

        protected override void CheckDetailStatus()
        {
            base.CheckDetailStatus();

            if (Detail.SHIPPED_QTY > 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("订单明细已发货不允许拆单"));
            }

            if (Detail.ORDER_QTY <= (Detail.PICKED_QTY + Detail.SHIPPED_QTY))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("明细拣货完成不能拆单"));
            }

            // Beyond the shipped and fully-picked rules shared with Split(decimal, string), the
            // detail may hold no allocated quantity.
            if (Detail.ALLOCATED_QTY != 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("分配量必须为0"));
            }
        }

        public class TotalInfo
        {
            public decimal TOTAL_AMOUNT { get; set; }
            public decimal TOTAL_VOLUME { get; set; }
            public decimal TOTAL_GROSS_WGT { get; set; }
            public decimal TOTAL_NET_WGT { get; set; }
        }
    }
}
