/*
 * Turns a requested pick quantity over a set of pick-list view rows into a map of pick-detail rows
 * to the amount each one takes. Init must be called first to supply the view rows, the quantity
 * and an optional unit of measure. GetProcessData checks that the quantity is positive and
 * prepares pack lookups when a unit is given. It then loads the matching details whose orders are
 * still open and hands out the quantity greedily from each detail's allocated amount, rounding
 * each share down to whole packs where that leaves something.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Extensions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Applications;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    public class ViewPickGenerateDataProcess : IGenerateShippingPickDetailProcess
    {
        private IWmsWorkContext unity;
        private CacheShippingOrderRelatedData relatedData;
        private decimal pickedQty;
        private List<v_shipping_pick_list> pickDatas;
        private string uomId;
        /// <summary>
        /// This is resolved only when uomId is non-blank, and the loop uses it only under that same
        /// condition.
        /// </summary>
        private ISkuPackService packSevice;

        public ViewPickGenerateDataProcess(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;
        }

        public void Init(List<v_shipping_pick_list> pickDatas,
            decimal pickedQty, string uomId = null)
        {
            this.pickedQty = pickedQty;
            this.pickDatas = pickDatas;
            this.uomId = uomId;
        }

        private void CheckPickQty()
        {
            if (pickedQty <= 0)
            {
                throw new BusinessException(string.Format("拣货量[{0}]必须大于0", pickedQty));
            }
        }

        private void CheckSetPackData()
        {
            if (!string.IsNullOrWhiteSpace(uomId))
            {
                packSevice = unity.Resolve<ISkuPackService>();
                List<string> packIds = pickDatas.Select(s => s.PACK_ID).Distinct().ToList();
                // Each distinct pack id is registered once, before the loop asks for the pack
                // matching uomId for each pick.
                packSevice.Register2(packIds);
            }
        }


        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            CheckPickQty();
            CheckSetPackData();
            Dictionary<shipping_pick_detail, decimal> pickedQties = new Dictionary<shipping_pick_detail, decimal>();
            var vaildStatus = new int[] { OrderStatus.New, OrderStatus.PartPicked, OrderStatus.PartShipped };
            var repo = unity.Resolve<CrudRepositoryBase>();
            List<string> pickIds = pickDatas.Select(s => s.PICK_ID).ToList();
            List<shipping_pick_detail> pickDetails = repo.GetByQueryAsync<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID)
                          && vaildStatus.Contains(n.ORDER_STATUS_SC)).Result
                          .Where(n => n.ALLOCATED_QTY > 0).ToList();

            decimal restQty = pickedQty;
            foreach (shipping_pick_detail detail in pickDetails)
            {
                // Each detail supplies at most its allocated quantity, capped by the amount still
                // needed.
                decimal canceledQty = Math.Min(detail.ALLOCATED_QTY.GetValueOrDefault(), restQty);
                if (!string.IsNullOrWhiteSpace(uomId))
                {
                    packSevice.Init(detail.PICK_ID);
                    var pack = packSevice.GetPackByUom(uomId);
                    if (pack != null)
                    {
                        if (pack.PACK_QTY > 0)
                        {
                            // Rounds down to whole packs: an allocation of 10 with a pack size of
                            // 4 gives 8. If rounding gives 0, for example 3 needed with a pack
                            // size of 4, the unrounded 3 is kept.
                            decimal canceledQty1_ = Math.Floor(canceledQty / pack.PACK_QTY.Value) * pack.PACK_QTY.Value;
                            if (canceledQty1_ > 0)
                            {
                                canceledQty = canceledQty1_;
                            }
                        }
                    }
                }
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

            // A leftover amount means the open allocations, after pack rounding, fell short; the
            // message reports the total allocated across all loaded details.
            if (restQty > 0)
            {
                throw new BusinessException($"拣货量[{pickedQty}]超过可拣货量[{pickDetails.Sum(n => n.ALLOCATED_QTY)}]");
            }

            return pickedQties;
        }
    }
}
