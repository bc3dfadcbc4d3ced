/*
 * Prepares the cancelling of picked stock on one shipping pick line, chosen by its PICK_ID. Init
 * stores the ID and an optional quantity. Exceute loads the line, defaults the quantity to its
 * PICKED_QTY and validates. GetProcessData then registers the line's order and the line with the
 * shared relatedData cache and splits the quantity over the picks read back from it.
 * OrderSkuPickInfo supplies the line's order, SKU and location from a separate query that runs at
 * most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.QueryFilter;
using SCM.WMS7.Service.Common.Service;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{



    public partial class ShippingPickDetailGenerateDataProcess : IGenerateShippingPickDetailProcess, ICommandProcessor
    {
        private IWmsWorkContext unity;
        private CacheShippingOrderRelatedData relatedData;
        private CrudRepositoryBase repo;

        string pickId;
        /// <summary>
        /// Null means cancel all of the line's PICKED_QTY.
        /// </summary>
        decimal? pickedQty;
        public void Init( string pickId, decimal? pickedQty = null)
        {

            this.pickedQty = pickedQty;
            this.pickId = pickId;
        }



        shipping_pick_detail pick;

        private void SetPickedQty()
        {
            if (!pickedQty.HasValue)
            {
                // Reads PICKED_QTY.Value, so when no quantity was given, a line with a null
                // PICKED_QTY throws here.
                pickedQty = pick.PICKED_QTY.Value;
            }
        }

        private void Validate()
        {
            CheckHasPickDetail();
            CheckPickedQty();
        }

        OrderSkuPickInfo orderSkuIdInfo;
        /// <summary>
        /// Records that the query has run, so a PICK_ID with no row, whose result is null, is not
        /// queried again.
        /// </summary>
        bool isGetOrderSkuInfo;
        public OrderSkuPickInfo OrderSkuPickInfo
        {
            get
            {
                if (!isGetOrderSkuInfo)
                {
                    isGetOrderSkuInfo = true;
                    orderSkuIdInfo = GetOrderSkuId(pickId);
                }
                return orderSkuIdInfo;
            }
        }

        private OrderSkuPickInfo GetOrderSkuId(string pickId)
        {
            // Projects only the order, the SKU and the location. FirstOrDefault returns null when
            // no line has this PICK_ID.
            return repo.GetQueryableByQuery<shipping_pick_detail>(n => n.PICK_ID == pickId, false)
                       .Select(n => new OrderSkuPickInfo { OrderId = n.SHIPPING_ORDER_ID, SkuId = n.SKU_ID, Loc = n.LOC })
                       .FirstOrDefault();
        }

        public void Exceute()
        {
            InitPickDetail();
            SetPickedQty();
            Validate();
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            var picks = new List<shipping_pick_detail>();
            if (pick != null)
            {
                picks.Add(pick);
            }
            // OrderSkuPickInfo must not be null here, so the PICK_ID has to exist in the table.
            relatedData.Register(OrderSkuPickInfo.OrderId);
            // The pick list goes in the sixth position of SetData, and every other data set is
            // passed as null.
            relatedData.SetData(null, null, null, null, null, picks, null, null, null, null, null, null, null, null, null, null, null, null);
            var dic = CalcPickedQty();
            relatedData.RegisterLines(dic.Select(n => n.Key.ORDER_LINE_ID.Value).Distinct().ToArray());
            return dic;

        }

        /// <summary>
        /// Fills the cancel quantity from the cached picks' PICKED_QTY, one pick after another.
        /// Example: cancelling 3 on a single pick with PICKED_QTY 5 gives that pick 3. Cancelling 7
        /// leaves 2 uncovered and throws.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> CalcPickedQty()
        {
            var data = new Dictionary<shipping_pick_detail, decimal>();
            var picks = relatedData.GetPicks();
            var qty = pickedQty.Value;
            if (qty > 0)
            {
                foreach (var item in picks)
                {
                    var value = Math.Min(item.PICKED_QTY ?? 0, qty);
                    if (value > 0)
                    {
                        data.Add(item, value);
                        qty -= value;
                        if (qty == 0)
                        {
                            break;
                        }

                    }
                }

            }
            if (qty > 0)
            {
                // The message shows the total PICKED_QTY of the cached picks as the amount that
                // can be cancelled.
                throw new BusinessException(string.Format("取消拣货量[{0}]超过可取消拣货量[{1}]", pickedQty, picks.Sum(n => n.PICKED_QTY)));
            }
            return data;
        }
        private void CheckHasPickDetail()
        {
            if (pick == null)
            {
                throw new BusinessException(string.Format("拣货明细[{0}]不存在".R(),
                  pickId));
            }
        }

        private void CheckPickedQty()
        {
            if (pickedQty.Value <= 0)
            {
                throw new BusinessException(string.Format("取消拣货量必须大于0".R()));
            }
            // A null PICKED_QTY makes this comparison false, so this check passes.
            if (pickedQty.Value > pick.PICKED_QTY)
            {
                throw new BusinessException(string.Format("取消拣货量[{0}]大于已拣货量[{1}]".R(), pickedQty, pick.PICKED_QTY));
            }
        }
    }
}
