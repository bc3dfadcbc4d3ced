/*
 * Spreads a quantity to pick across the allocated shipping pick lines of one SKU on a set of
 * orders, order by order. Init stores the order IDs, the SKU, the quantity and an optional filter.
 * The first read of Data calls BuildProcessData, which runs SearchPicks, throws when nothing
 * matches and divides the quantity with CalcPickedQty. The result is cached, so ProcerssOrderIds
 * and GetProcessData see the same split, and Init has to come before either.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    public partial class MuliOrderPickGenerateDataProcess : IGenerateShippingPickDetailByOrder
    {
        private IWmsWorkContext unity;
        private string skuId;
        private QueryModel filter;
        private decimal? pickedQty;

        protected CrudRepositoryBase repo;


        /// <summary>
        /// Maps each order ID to a map of pick line to the quantity drawn from its ALLOCATED_QTY.
        /// It is built on the first read of Data and is not rebuilt afterwards.
        /// </summary>
        private Dictionary<string, Dictionary<shipping_pick_detail, decimal>> _data;

        /// <summary>
        /// Set by Init. SearchPicks only returns lines whose SHIPPING_ORDER_ID is in this list.
        /// </summary>
        List<string> orderIds;
        public MuliOrderPickGenerateDataProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
        }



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
                return Data.Keys.ToList();
            }
        }

        public virtual void BuildProcessData()
        {
            var picks = SearchPicks();
            CheckHasPickDetails(picks);
            _data = CalcPickedQty(picks);
        }

        /// <summary>
        /// Takes no more than each line's ALLOCATED_QTY until the quantity is used up, serving
        /// orders in the SHIPPING_ORDER_ID order that SearchPicks sorts them in. Example: quantity
        /// 6, order A with lines allocated 4 and 1, then order B allocated 5. A gets 4 and 1, B
        /// gets 1, and leaveQty ends at 0.
        /// </summary>
        private Dictionary<string, Dictionary<shipping_pick_detail, decimal>> CalcPickedQty(List<shipping_pick_detail> picks)
        {
            var data = new Dictionary<string, Dictionary<shipping_pick_detail, decimal>>();

            // Without a positive pickedQty, the whole allocation of the found lines is taken.
            decimal? leaveQty= pickedQty > 0 ? pickedQty : picks.Sum(n => n.ALLOCATED_QTY) ??0;
            foreach (var group in picks.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                var dic = new Dictionary<shipping_pick_detail, decimal>();
                // The order enters the map before its lines are checked, so it may end up with an
                // empty dictionary.
                data.Add(group.Key, dic);
                foreach (var item in group)
                {
                    //减分配量
                    var qty = Math.Min(item.ALLOCATED_QTY ?? 0, leaveQty.Value);
                    if (qty <= 0)
                    {
                        continue;
                    }

                    dic.Add(item, qty);
                    leaveQty -= qty;
                    if (leaveQty == 0)
                    {
                        break;
                    }
                }

                // Stopping here leaves later orders out of the map, so they do not appear in
                // ProcerssOrderIds.
                if (leaveQty <= 0)
                {
                    break;
                }
            }
            // A remainder means the requested quantity is larger than the total allocation, and
            // the exception reports that remainder.
            if (leaveQty >0)
            {
                throw new BusinessException(string.Format("拣货量超过分配量{0}",leaveQty));  
            }
            return data;
        }

        /// <summary>
        /// Only stores its arguments. If Data has already been read, the cached split is kept as it
        /// is.
        /// </summary>
        public void Init(List<string> orderIds,string skuId, decimal? pickedQty, QueryModel filter = null)
        {
            this.orderIds = orderIds;
            this.skuId = skuId;
            this.filter = filter;
            this.pickedQty = pickedQty;
        }

        /// <summary>
        /// The allocated pick lines of the SKU on the orders (New, part picked or part shipped),
        /// narrowed by the filter, order by order.
        /// </summary>
        private List<shipping_pick_detail> SearchPicks()
        {
            var vaildStatus = new[] { SCM.WMS7.DTO.Enum.OrderStatus.New, SCM.WMS7.DTO.Enum.OrderStatus.PartPicked, SCM.WMS7.DTO.Enum.OrderStatus.PartShipped };
            var query = repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.SKU_ID == skuId
                && n.ALLOCATED_QTY > 0 && vaildStatus.Contains(n.ORDER_STATUS_SC), false);
            if (filter != null)
            {
                query = Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(query, filter);
            }
            // Sorting by order ID decides which orders are served first when the quantity is
            // smaller than the total allocation, because GroupBy keeps the order in which keys are
            // first seen.
            return query.OrderBy(n => n.SHIPPING_ORDER_ID).ToList();
        }

        private void CheckHasPickDetails(List<shipping_pick_detail> picks)
        {
            if (picks.Count == 0)
            {
                throw new BusinessException(string.Format("没有满足条件的拣货明细".R(), skuId));
            }
        }

        /// <summary>
        /// Returns an empty dictionary for an order that got nothing, instead of throwing.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> GetProcessData(string shippingOrderId)
        {
            if (!Data.ContainsKey(shippingOrderId))
            {
                return new Dictionary<shipping_pick_detail, decimal>();
            }

            return Data[shippingOrderId];
        }
    }
}
