/*
 * Allocates the line's quantity in whole packs of the strategy's level. It first marks the shared
 * data as allocating by quantity and checks that the level is a PackageLevel and that the pack has
 * a detail for it. It then rounds the allocatable quantity down to whole packs, or up by one pack
 * when exceeding is allowed. Stock is walked in the order given, taking whole packs from each item
 * until the control reports completion. Each item's AVAILABLE_QTY is reduced in place, so the same
 * inventory objects show the reduced stock afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateStrategy
{
    public class PackQtyAllocateStrategy : PackLevelAllocateStrategyBase
    {
        public PackQtyAllocateStrategy(ISkuPackService skuPackService, AllocateInfo allocateInfo, AllocateShareData shareData) : base(skuPackService, allocateInfo, shareData)
        {
        }

        public override List<AllocateResultData> Allocate(List<vinventory> invs)
        {
            this.ShareData.IsAllocateByQty = true;
            this.CheckPackDetailSupport();
            this.CheckPackDetailExist(this.PackLevel);
            var packQty = this.GetPackDetail().PACK_QTY.Value;
            var results = new List<AllocateResultData>();
            // The target is rounded down to whole packs: a CanAllocateQty of 25 with a pack of 10
            // gives 20.
            var surplusQty = this.GetWholePackQty(this.AllocateInfo.CanAllocateQty, packQty);
            // When exceeding is allowed and rounding lost some quantity, one more pack is added,
            // so 20 becomes 30.
            if (surplusQty < this.AllocateInfo.CanAllocateQty && this.IsExcceedAllocate)
            {
                surplusQty += packQty;
            }
            // If the target already counts as complete, for example 0 under the exact control, no
            // stock is touched and the result is empty.
            this.IsComplete = this.Control.IsCompleted(surplusQty);
            if (this.IsComplete)
            {
                return results;
            }

            foreach (var inv in invs)
            {
                var canAllocateQty = inv.AVAILABLE_QTY.Value;
                // Stock of 17 with a pack of 10 offers 10, and less than one pack offers 0, which
                // skips the item.
                var wholeCanAllocateQty = this.GetWholePackQty(canAllocateQty, packQty);
                if (wholeCanAllocateQty == 0)
                {
                    continue;
                }

                // Takes whichever is smaller of this item's whole packs and the remaining target.
                var packageQty = Math.Min(wholeCanAllocateQty, surplusQty);
                if (packageQty == 0)
                {
                    continue;
                }
                if (!this.Control.IsCanAllocate(packageQty, surplusQty))
                {
                    continue;
                }
                results.Add(new AllocateResultData { AllocatedQty = packageQty, Inv = inv, PackDetail = this.GetPackDetail() });
                surplusQty -= packageQty;
                // Reduces the inventory object's available quantity in place, so later use of the
                // same object sees less stock.
                inv.AVAILABLE_QTY -= packageQty;
                // A tolerance control can allow an overshoot that would leave a negative
                // remainder, so the remainder is floored at zero.
                if(surplusQty < 0 )
                {
                    surplusQty = 0;
                }
                this.IsComplete = this.Control.IsCompleted(surplusQty);
                if (this.IsComplete)
                {
                    break;
                }
            }
            return results;
        }

        /// <summary>
        /// A pack of 1 returns the quantity unchanged, fractions included, so 7.5 stays 7.5.
        /// Otherwise the quantity is cut to whole packs, so 7.5 with a pack of 4 gives 4.
        /// </summary>
        private decimal GetWholePackQty(decimal qty, decimal packQty)
        {
            if (packQty == 1)
            {
                return qty;
            }
            return qty - qty % packQty;
        }

        /// <summary>
        /// The level string must convert to a PackageLevel, otherwise a BusinessException naming
        /// the pack id and the level is thrown.
        /// </summary>
        protected void CheckPackDetailSupport()
        {
            if (!PackLevel.ToEnum<PackageLevel>().HasValue)
            {
                throw new BusinessException(string.Format("{0}[{1}]层级[{2}]不支持".R(), "PACK_ID".R(), AllocateInfo.PackId, PackLevel));
            }
        }
    }
}
