/*
 * Works out how a cancelled quantity on one shipping container line is taken back from its
 * shipping pick line. Init points the container service at the container and stores the line
 * number, the pick ID and an optional quantity. Exceute loads the container line and the pick
 * line, fills in a default quantity and validates them. GetProcessData then hands the pick line to
 * the shared relatedData cache and splits the quantity over the picks read back from it. The calls
 * must run in that order, because GetProcessData uses the detail and pick that Exceute loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.QueryFilter;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{



    public class ShippingContainerDetailPickGenerateDataProcess : IGenerateShippingPickDetailProcess, ICommandProcessor
    {
        private IWmsWorkContext unity;
        /// <summary>
        /// Shared order data cache. GetProcessData registers the order and the chosen order lines
        /// here.
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;
        private CrudRepositoryBase repo;
        IShippingContainerServiceNew shippingContainerService;

        decimal lineId;
        string pickId;
        /// <summary>
        /// Null means cancel the whole container quantity, which SetPickedQty fills in.
        /// </summary>
        decimal? pickedQty;

        public ShippingContainerDetailPickGenerateDataProcess(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData,
            CrudRepositoryBase repo, IShippingContainerServiceNew shippingContainerService)
        {
            this.unity = unity;
            this.relatedData = relatedData;
            this.repo = repo;
            this.shippingContainerService = shippingContainerService;
        }

        /// <summary>
        /// Loads the container line and its pick line, takes the quantity to cancel and checks them.
        /// </summary>
        public void Exceute()
        {
            // The container line is looked up by the container ID held in
            // shippingContainerService, set during Init, together with lineId.
            detail = repo.GetByID<shipping_container_detail>(shippingContainerService.OrderId, lineId);
            pick = string.IsNullOrEmpty(pickId) ? null : repo.GetByID<shipping_pick_detail>(pickId);
            // When the container line is missing, SetPickedQty is skipped, and Validate throws on
            // the missing line before pickedQty.Value is read.
            if (detail != null)
            {
                SetPickedQty();
            }
            Validate();
        }
        public void Init(string shippingContainerId, decimal lineId, string pickId, decimal? pickedQty = null)
        {

            this.lineId = lineId;
            this.pickedQty = pickedQty;
            this.pickId = pickId;
            // Must run before Exceute, because the container ID used for the lookup comes from
            // this service.
            this.shippingContainerService.Init(shippingContainerId);
        }



        shipping_container_detail detail;
        shipping_pick_detail pick;

        private void SetPickedQty()
        {
            if (!pickedQty.HasValue)
            {
                // Example: with no quantity given and SCONTAINER_QTY 8, the quantity becomes 8. A
                // null SCONTAINER_QTY gives 0, which CheckPickedQty rejects.
                pickedQty = detail.SCONTAINER_QTY ?? 0;
            }
        }

        private void Validate()
        {
            // Order matters here: the quantity checks read detail and pick, so their existence is
            // checked first.
            CheckHasContainerDetail();
            CheckHasPickDetail();
            CheckPickedQty();
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            var picks = new List<shipping_pick_detail>();
            if (pick != null)
            {
                picks.Add(pick);
            }
            relatedData.Register(detail.SHIPPING_ORDER_ID);
            relatedData.SetData(picks: picks);
            var  dic = CalcPickedQty();
            // Every chosen pick line must have an ORDER_LINE_ID, since .Value is read. Duplicate
            // line IDs are removed before they are registered.
            relatedData.RegisterLines(dic.Select(n => n.Key.ORDER_LINE_ID.Value).Distinct().ToArray());
            return dic;

        }

        /// <summary>
        /// Takes up to each cached pick's PICKED_QTY until the cancel quantity is covered, stopping
        /// as soon as it is. A non-positive quantity takes nothing and returns an empty map.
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
                        if (qty==0)
                        {
                            break;
                        }
                    }
                }
            }
            if (qty >0)
            {
                // The message reports the sum of SOWING_QTY over the cached picks as the amount
                // that can be cancelled.
                throw new BusinessException( string.Format("取消拣货量[{0}]超过可取消拣货量[{1}]",pickedQty, picks.Sum(n=>n.SOWING_QTY)));
            }
            return data;
        }


        private void CheckPickedQty()
        {
            if (pickedQty.Value <= 0)
            {
                throw new BusinessException(string.Format("取消拣货量必须大于0".R()));
            }
            // A null SCONTAINER_QTY makes this comparison false, so the check does not throw. The
            // same holds for a null SOWING_QTY in the next check.
            if (pickedQty.Value > detail.SCONTAINER_QTY)
            {
                throw new BusinessException(string.Format("取消拣货量[{0}]大于容器数量[{1}]".R(), pickedQty, detail.SCONTAINER_QTY));
            }

            if (pickedQty.Value > pick.SOWING_QTY)
            {
                throw new BusinessException(string.Format("取消拣货量[{0}]大于拣货播种量[{1}]".R(), pickedQty, pick.SOWING_QTY));
            }


        }

        private void CheckHasContainerDetail()
        {
            if (detail == null)
            {
                throw new BusinessException(string.Format("{0}[{1}]行号[{2}]不存在".R(),
                    "SHIPPING_CONTAINER_ID".R(),
                    shippingContainerService.OrderId,
                    lineId));
            }

            // The container line must point at the same pick line that was passed to Init. A
            // mismatch is rejected even when both records exist.
            if (detail.PICK_ID!=pickId)
            {
                throw new BusinessException(string.Format("{0}[{1}]行号[{2}]拣货Id不符".R(),
                   "SHIPPING_CONTAINER_ID".R(),
                   shippingContainerService.OrderId,
                   lineId));
            }
        }
        private void CheckHasPickDetail()
        {
            if (pick == null)
            {
                throw new BusinessException(string.Format("容器明细[{0}]的拣货明细不存在".R(),
                  pickId));
            }
        }


    }
}
