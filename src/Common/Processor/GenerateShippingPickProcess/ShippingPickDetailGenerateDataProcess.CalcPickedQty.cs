/*
 * Builds the map of pick-detail rows to the quantity of picking to cancel for one pick id. Init
 * stores the pick id and an optional quantity. Exceute then loads the detail, fills in a missing
 * quantity with the full picked amount and validates it. GetProcessData must run after Exceute: it
 * seeds the shared relatedData cache with the order and the loaded detail, spreads the quantity
 * greedily over the cached picks and registers the affected order lines. OrderSkuPickInfo and
 * GetToLpnId query the repository directly by pick id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using static Quantum.FrameWorkCore.WebUI.C;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    public class ShippingPickDetailGenerateDataProcess : IGenerateShippingPickDetailProcess, ICommandProcessor
    {
        private IWmsWorkContext unity;
        private CacheShippingOrderRelatedData relatedData;
        private CrudRepositoryBase repo;

        private string pickId;
        /// <summary>
        /// Stays null until Init or SetPickedQty gives it a value; CheckPickedQty and CalcPickedQty
        /// read .Value, so it must be set by the time they run.
        /// </summary>
        private decimal? pickedQty;

        private shipping_pick_detail pick;
        private OrderSkuPickInfo orderSkuIdInfo;
        /// <summary>
        /// Records that the lookup has already run, so a null result is kept and the query is not
        /// repeated.
        /// </summary>
        private bool isGetOrderSkuInfo;

        public ShippingPickDetailGenerateDataProcess(IWmsWorkContext unity, IShippingContainerServiceNew shippingContainerService, CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;

            repo = unity.Resolve<CrudRepositoryBase>();
        }

        public void Init(string pickId, decimal? pickedQty = null)
        {
            this.pickedQty = pickedQty;
            this.pickId = pickId;
        }

        public OrderSkuPickInfo OrderSkuPickInfo
        {
            get
            {
                if (!isGetOrderSkuInfo)
                {
                    // The flag is set before the query runs, so when no detail matches, later
                    // reads return the stored null without another database round trip.
                    isGetOrderSkuInfo = true;
                    orderSkuIdInfo = GetOrderSkuId(pickId);
                }

                return orderSkuIdInfo;
            }
        }

        private OrderSkuPickInfo GetOrderSkuId(string pickId)
        {
            return repo.GetQueryableByQuery<shipping_pick_detail>(n => n.PICK_ID == pickId)
                .Select(n => new OrderSkuPickInfo()
                {
                    OrderId = n.SHIPPING_ORDER_ID,
                    SkuId = n.SKU_ID,
                    Loc = n.LOC
                }).FirstOrDefault();
        }

        public void Exceute()
        {
            InitPickDetail();
            SetPickedQty();
            Validate();
        }

        private void InitPickDetail()
        {
            // A detail that is already loaded is kept. Only rows with a positive PICKED_QTY match,
            // so a pick that is fully cancelled leaves pick null.
            if (pick == null)
            {
                pick = repo.Get<shipping_pick_detail>(n => n.PICK_ID == pickId && n.PICKED_QTY > 0);
            }
        }

        private void SetPickedQty()
        {
            // When no quantity is given, the whole picked amount is cancelled; for example,
            // PICKED_QTY 6 gives a pickedQty of 6.
            if (!pickedQty.HasValue && pick != null)
            {
                pickedQty = pick.PICKED_QTY.Value;
            }
        }

        private void Validate()
        {
            // The existence check runs first. If pick is null and no quantity was given, pickedQty
            // is still null and reading .Value in CheckPickedQty would throw.
            CheckHasPickDetail();
            CheckPickedQty();
        }

        private void CheckHasPickDetail()
        {
            if (pick == null)
            {
                throw new BusinessException(string.Format(R("拣货明细[{0}]不存在"), pickId));
            }
        }

        private void CheckPickedQty()
        {
            if (pickedQty.Value <= 0)
            {
                throw new BusinessException(string.Format(R("取消拣货量必须大于0")));
            }

            // The requested quantity may equal the detail's picked quantity but not exceed it: 4
            // against 4 passes, 5 against 4 fails.
            if (pickedQty.Value > pick.PICKED_QTY)
            {
                throw new BusinessException(string.Format(R("取消拣货量[{0}]大于已拣货量[{1}]"), pickedQty, pick.PICKED_QTY));
            }
        }


        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            List<shipping_pick_detail> picks = new List<shipping_pick_detail>();

            if (pick != null)
            {
                picks.Add(pick);
            }

            // The order comes from OrderSkuPickInfo, which looks up the pick id without the
            // PICKED_QTY filter used when loading pick.
            relatedData.Register(OrderSkuPickInfo.OrderId);

            relatedData.SetData(picks: picks);

            Dictionary<shipping_pick_detail, decimal> calcPickedDatas = CalcPickedQty();
            // Each affected order line is registered once, taken from the details that actually
            // received a quantity.
            relatedData.RegisterLines(calcPickedDatas.Select(n => n.Key.ORDER_LINE_ID.Value).Distinct().ToArray());
            return calcPickedDatas;
        }

        private Dictionary<shipping_pick_detail, decimal> CalcPickedQty()
        {
            Dictionary<shipping_pick_detail, decimal> pickedQties = new Dictionary<shipping_pick_detail, decimal>();
            List<shipping_pick_detail> pickDatas = relatedData.GetPicks();
            // The quantity is spread greedily, in the order relatedData returns the picks. For
            // example, a pickedQty of 5 over PICKED_QTY 3 and 4 gives 3, then 2, and the loop
            // stops once nothing remains. Details with no picked quantity are skipped.
            decimal restQty = pickedQty.Value;
            if (restQty > 0)
            {
                foreach (shipping_pick_detail detail in pickDatas)
                {
                    decimal canceledQty = Math.Min(detail.PICKED_QTY.GetValueOrDefault(), restQty);
                    if (canceledQty > 0)
                    {
                        pickedQties.Add(detail, canceledQty);
                        restQty = restQty - canceledQty;
                        if (restQty == 0)
                        {
                            break;
                        }
                    }
                }
            }

            // A leftover amount means the cached picks hold less than was requested; the message
            // reports their total picked quantity.
            if (restQty > 0)
            {
                throw new BusinessException($"取消拣货量[{pickedQty}]超过可取消拣货量[{pickDatas.Sum(n => n.PICKED_QTY)}]");
            }

            return pickedQties;
        }

        public string GetToLpnId(string pickId)
        {
            // Returns the target LPN of the first row with this pick id and a positive PICKED_QTY,
            // or null when there is none.
            return repo.GetQueryableByQuery<shipping_pick_detail>(n => n.PICK_ID == pickId && n.PICKED_QTY > 0)
                .Select(n => n.TO_LPN_ID).FirstOrDefault();
        }
    }
}
