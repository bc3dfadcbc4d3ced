/*
 * Spreads a cancel quantity over picked details that can span several shipping orders and hands
 * back each order's share. Init stores the quantity, filter and SKU. The first read of Data,
 * through ProcerssOrderIds or GetProcessData, searches the details, checks there are some, and
 * builds the per-order result once. Because Init does not clear _data, Init must be called before
 * that first read. SearchPicks and BuildProcessData are virtual, so subclasses can change how
 * details are found.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    /// <summary>
    /// 多个出货单取消拣货数据生成加工
    /// </summary>
    public class MuliOrderCancelPickGenerateDataProcess : IGenerateShippingPickDetailByOrder
    {
        private IWmsWorkContext unity;
        private string skuId;
        private QueryModel filter;
        private decimal? pickedQty;
        protected CrudRepositoryBase repo;

        public MuliOrderCancelPickGenerateDataProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
        }

        /// <summary>
        /// Per-order results keyed by shipping order id; null until BuildProcessData runs.
        /// </summary>
        private Dictionary<string, Dictionary<shipping_pick_detail, decimal>> _data;

        protected Dictionary<string, Dictionary<shipping_pick_detail, decimal>> Data
        {
            get
            {
                if (_data == null)
                {
                    BuildProcessData();
                }
                return _data;
            }
        }

        public List<string> ProcerssOrderIds
        {
            get
            {
                // Holds only the orders the loop reached, since it stops once the quantity is used
                // up.
                return Data.Keys.ToList();
            }
        }

        public virtual void BuildProcessData()
        {
            var picks = SearchPicks();
            CheckHasPickDetails(picks);
            _data = CalcPickedQty(picks);
        }

        protected virtual List<shipping_pick_detail> SearchPicks()
        {
            // Only details with a positive picked quantity are read, then narrowed by the stored
            // filter; the SKU id takes no part in the query.
            var queryData = repo.GetQueryableByQuery<shipping_pick_detail>(new DefaultLambdaExpression<shipping_pick_detail>(n => n.PICKED_QTY > 0).GetExpression(), false);
            queryData = queryData.Where(filter);
            return queryData.ToList();
        }

        private Dictionary<string, Dictionary<shipping_pick_detail, decimal>> CalcPickedQty(List<shipping_pick_detail> picks)
        {

            Dictionary<string, Dictionary<shipping_pick_detail, decimal>> vaildPickLine = new Dictionary<string, Dictionary<shipping_pick_detail, decimal>>();
            // A missing or non-positive quantity means cancelling all picked quantity of the found
            // details.
            var surplusQty = pickedQty > 0 ? pickedQty : picks.Sum(n => n.PICKED_QTY);
            var picksGroupByOrder = picks.GroupBy(n => n.SHIPPING_ORDER_ID);
            foreach (var picksByOrder in picksGroupByOrder)
            {
                Dictionary<shipping_pick_detail, decimal> dicByOrder = new Dictionary<shipping_pick_detail, decimal>();
                // The order's dictionary is added before its details are visited, so every reached
                // order has an entry.
                vaildPickLine.Add(picksByOrder.Key, dicByOrder);
                foreach (var pick in picksByOrder)
                {
                    // For example, a quantity of 5 over order A with 3 picked and order B with 4
                    // gives A 3 and B 2, and any later order is not reached.
                    var vaildPickQty = Math.Min(pick.PICKED_QTY.GetValueOrDefault(), surplusQty.GetValueOrDefault());
                    //这里绝对不会小于0，但出于安全考虑，所以在这里做-0操作,由于pickedQty = 0时，不会进入循环，故不会填0数据
                    if (vaildPickQty <= 0)
                    {
                        continue;
                    }
                    dicByOrder.Add(pick, vaildPickQty);
                    surplusQty -= vaildPickQty;
                    if (surplusQty == 0)
                    {
                        break;
                    }
                }
                if (surplusQty <= 0)
                {
                    break;
                }
            }
            // A quantity above the total picked leaves a positive remainder, which is reported in
            // the message.
            if (surplusQty > 0)
            {
                throw new BusinessException($"取消拣货量超过拣货量{surplusQty}");
            }
            return vaildPickLine;
        }

        public void Init(string skuId, decimal? pickedQty, QueryModel filter = null)
        {
            this.skuId = skuId;
            this.filter = filter;
            this.pickedQty = pickedQty;
        }

        private void CheckHasPickDetails(List<shipping_pick_detail> picks)
        {
            if (picks.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("没有满足条件的拣货明细"), skuId));
            }
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData(string shippingOrderId)
        {
            if (!Data.ContainsKey(shippingOrderId))
            {
                // Orders not reached get an empty dictionary instead of an error.
                return new Dictionary<shipping_pick_detail, decimal>();
            }
            return Data[shippingOrderId];
        }
    }
}
