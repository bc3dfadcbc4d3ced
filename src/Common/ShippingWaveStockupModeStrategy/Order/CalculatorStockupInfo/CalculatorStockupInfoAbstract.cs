/*
 * Defines the contract for stepping through inventory groups to cover an order's remaining
 * quantity, plus a builder that picks and wires a calculator. A caller gets a calculator from
 * Create, calls Init with the grouped inventory, then calls Calculator repeatedly with the
 * remaining need. Usage is recorded in the stockupUsedInvQtys dictionary handed to Create, which
 * the caller owns and can share across calculators.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DAO;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Order.CalculatorStockupInfo
{
    public class StockupInvQtyInfo
    {
        public vinventory Vinventory { get; set; }
        public decimal StockupQty { get; set; }
    }

    public abstract class CalculatorStockupInfoAbstract
    {
        /// <summary>
        /// 获取可用库存键
        /// </summary>
        /// <param name="surplus">剩余订单需求量</param>
        /// <returns>可用库存（取出多少是多少计数也放在里面）</returns>
        public abstract StockupInvQtyInfo Calculator(decimal surplus);

        protected List<Dictionary<vinventory, decimal>> trackInvGroups;
        /// <summary>
        /// Holds one entry per visited group: the group and its available quantity net of earlier
        /// usage. Entries are appended in index order, so position i matches trackInvGroups[i].
        /// </summary>
        protected List<Tuple<Dictionary<vinventory, decimal>, decimal>> trackInvs;

        /// <summary>
        /// 对于库存扣减：库存使用标识中没有序列这个属性（就是同一SKU同一批次使用与否单位都一样），如果对于唯一性要求高的话，
        /// 需要在这个字段存储的值补充一个属性来标识这个唯一性，此处选择的属性为行序号（这个并不唯一），避免最后更新时SKU同批次的出错，但不能解决单位问题
        /// </summary>
        protected Dictionary<InvKey, decimal> stockupUsedInvQtys;

        /// <summary>
        /// 成分库存与原始库存映射
        /// </summary>
        protected Dictionary<vinventory, InvKey> trackInvAndUsedInvMap;

        public CalculatorStockupInfoAbstract()
        {
        }

        public void SetCustomer(customer customer)
        {
            this.customer = customer;
        }

        /// <summary>
        /// Stores the reference rather than a copy, so every usage this calculator adds is visible
        /// to the caller and to any other calculator holding the same dictionary.
        /// </summary>
        public void SetStockupUsedInvQtys(Dictionary<InvKey, decimal> stockupUsedInvQtys)
        {
            this.stockupUsedInvQtys = stockupUsedInvQtys;
        }

        protected customer Customer => customer;

        public void SetOptions(StockupOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// Must run before Calculator. Group order follows the dictionary's enumeration order. The
        /// per-group caches are reset here, but stockupUsedInvQtys is left as is, so usage carries
        /// over into the next Init.
        /// </summary>
        public virtual void Init(Dictionary<string, Dictionary<vinventory, decimal>> trackInvGroups)
        {
            this.trackInvGroups = trackInvGroups.Values.ToList();
            this.trackInvs = new List<Tuple<Dictionary<vinventory, decimal>, decimal>>();
            this.trackInvAndUsedInvMap = new Dictionary<vinventory, InvKey>();
        }

        private customer customer;
        protected StockupOptions options;
    }

    public sealed partial class CalculatorStockupInfoBuilder
    {
        public static CalculatorStockupInfoAbstract Create(IWmsWorkContext unity, v_shipping_list vshippingOrder, Dictionary<InvKey, decimal> stockupUsedInvQtys)
        {
            // Options stay null on this path, so the IsWholeInvStockup branch of
            // CalculatorStockupQty is never taken.
            return Create(unity, vshippingOrder.CUSTOMER_ID, stockupUsedInvQtys, null);
        }

        /// <summary>
        /// A customer with a lot-kinds limit (SHIPPING_LOT_KINDS_QTY) gets the lot-kinds
        /// calculator, any other the one-by-one calculator; both share stockupUsedInvQtys.
        /// </summary>
        public static CalculatorStockupInfoAbstract Create(IWmsWorkContext unity, string customerId, Dictionary<InvKey, decimal> stockupUsedInvQtys, StockupOptions options)
        {
            // A null or empty customer ID skips the lookup and leaves customer null, which
            // SetCustomer then stores.
            var customer = string.IsNullOrEmpty(customerId) ? null : unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetByID<customer>(customerId);
            CalculatorStockupInfoAbstract calculator = customer != null && customer.SHIPPING_LOT_KINDS_QTY.GetValueOrDefault() > 0
                ? new CalculatorStockupInfoLotKinds()
                : new CalculatorStockupInfoOnebyOne();
            calculator.SetCustomer(customer);
            calculator.SetStockupUsedInvQtys(stockupUsedInvQtys);
            calculator.SetOptions(options);
            return calculator;
        }
    }
}
