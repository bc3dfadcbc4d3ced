using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using enei = SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum.Mapper;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateStrategy
{
    /// <summary>
    /// 成托分配
    /// 顺序不重要，但字段表记录的需按照整托量、按箱量、按件量顺序一次分配
    /// 可以采取先分配整托量，然后在分配按箱，最后按件的策略
    /// 先分配整托量，库存中大多数都是整托
    /// 然后分配按箱量
    /// 最后分配按件量
    /// </summary>
    public class PackCodeAllocateStrategy : PackLevelAllocateStrategyBase
    {
        /// <summary>
        /// 成托标记集合
        /// key : 按件层级字典
        /// value : 按件层级的标记列表
        /// </summary>
        private Dictionary<string, string[]> wholePackSigns = new Dictionary<string, string[]>
        {
            [enei.PackageLevel.Pallet.OrdinalCode()] = new string[] { "10", "20" }
        };

        /// <summary>
        /// 是否支持混货，默认不支持混货
        /// </summary>
        private bool isSupportMixKeyLot = false;

        /// <summary>
        /// 是否整托，可空，未设置时为空
        /// </summary>
        private bool? isWholePackQty = null;

        /// <summary>
        /// Used to resolve each allocated location's aisle, so the next sort can continue from it.
        /// </summary>
        private CacheLocationData locationData;

        public PackCodeAllocateStrategy(ISkuPackService skuPackService, AllocateInfo allocateInfo, AllocateShareData shareData
            ,CacheLocationData locationData)
            : base(skuPackService, allocateInfo, shareData)
        {
            this.locationData = locationData;
        }

        /// <summary>
        /// Allocates whole packs of the level given to Init: the stock grouped by pallet (LPN) or case and location
        /// (Group), a group taken whole only when it is untouched, unmixed unless mixing is allowed, a whole pack when
        /// that is asked, and within the demand unless exceeding is allowed; the last aisle used is kept for the next sort.
        /// </summary>
        public override List<AllocateResultData> Allocate(List<vinventory> invs)
        {
            CheckPackDetailSupport();
            CheckPackDetailExist(PackLevel);
            var results = new List<AllocateResultData>();
            var surplusQty = AllocateInfo.CanAllocateQty;
            IsComplete = Control.IsCompleted(surplusQty);
            if (IsComplete)
            {
                return results;
            }
            foreach (var group in Group(invs).Where(g => g.PackLevel == PackLevel))
            {
                if (IsInvUsed(group.Invs) || (!isSupportMixKeyLot && IsMixKeyLot(group.Invs)))
                {
                    continue;
                }
                if (isWholePackQty == true && !IsWholePackQty(group.Invs))
                {
                    continue;
                }
                if (!IsExcceedAllocate && IsAllocateOver(group.Invs, surplusQty))
                {
                    continue;
                }
                var groupQty = group.Invs.Sum(n => n.INV_QTY);
                if (!Control.IsCanAllocate(groupQty, surplusQty))
                {
                    continue;
                }
                foreach (var inv in group.Invs)
                {
                    results.Add(new AllocateResultData { AllocatedQty = inv.INV_QTY, Inv = inv, PackDetail = GetPackDetail() });
                    inv.AVAILABLE_QTY -= inv.INV_QTY;
                }
                surplusQty -= groupQty;
                if (surplusQty < 0)
                {
                    surplusQty = 0;
                }
                IsComplete = Control.IsCompleted(surplusQty);
                if (IsComplete)
                {
                    break;
                }
            }
            SetAllocateLastPassageId(results);
            return results;
        }

        /// <summary>
        /// 设置是否支持混货
        /// </summary>
        /// <param name="isSupportMixKeyLot"></param>
        public void SetIsSupportMixKeyLot(bool isSupportMixKeyLot)
        {
            this.isSupportMixKeyLot = isSupportMixKeyLot;
        }

        /// <summary>
        /// 设置是否整托
        /// </summary>
        /// <param name="isWholePackQty"></param>
        public void SetIsWholePackQty(bool isWholePackQty)
        {
            this.isWholePackQty = isWholePackQty;
        }

        /// <summary>
        /// 设置最后一个分配巷道
        /// </summary>
        /// <param name="data"></param>
        private void SetAllocateLastPassageId(List<AllocateResultData> data)
        {
            // Scans from the newest result backwards and stores the first aisle found. If no
            // result has an aisle, the stored aisle stays as it was.
            if (data.Count == 0) return;
            for (int i = data.Count - 1; i >= 0; i--)
            {
                string curentLoc = data[i].Inv.LOC;
                locationData.Register(curentLoc);
                if (locationData.GetLocation().PASSAGE.HasValue)
                {
                    ShareData.PassageProvide.Set(locationData.GetLocation().PASSAGE.Value);
                    return;
                }
            }
        }

        /// <summary>
        /// 确定是否已经使用过部分量
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        private bool IsInvUsed(List<vinventory> invs)
        {
            // Any difference between available and on-hand quantity means part of this stock is
            // already reserved, so it is no longer an untouched pack.
            return invs.Any(n => n.AVAILABLE_QTY != n.INV_QTY);
        }

        /// <summary>
        /// 确定库存是否为整托
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        private bool IsWholePackQty(List<vinventory> invs)
        {
            // Example: pack quantity 48 with items of 20 and 28 on hand gives true. A null
            // PACK_QTY never matches.
            return invs.Sum(n => n.INV_QTY) == GetPackDetail().PACK_QTY;
        }

        /// <summary>
        /// 确定库存是否发生混货
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        private bool IsMixKeyLot(List<vinventory> invs)
        {
            return invs.Select(n => n.KEY_LOT).Distinct().Count() > 1;
        }

        /// <summary>
        /// 确定库存是否会超额分配
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="surplusQty"></param>
        /// <returns></returns>
        private bool IsAllocateOver(List<vinventory> invs, decimal surplusQty)
        {
            // Uses on-hand quantity, not available quantity, because the whole pack is taken as a
            // unit.
            return invs.Sum(n => n.INV_QTY) > surplusQty;
        }

        /// <summary>
        /// 获取分组
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        private IList<PackCodeGroup> Group(List<vinventory> invs)
        {
            // A group whose total equals the pack quantity is labelled at the current level. Any
            // other total is labelled one level down.
            decimal? packQty = GetPackDetail().PACK_QTY;
            if (this.PackLevel == enei.PackageLevel.Case.OrdinalCode())
            {
                // Case level groups by case and location, with a blank case mapped to the null
                // marker. Identical case ids in two locations therefore stay separate.
                return invs.GroupBy(x => new { CASE_ID = string.IsNullOrEmpty(x.CASE_ID) ? enei.DataNull.TheNull : x.CASE_ID, x.LOC }).Select(x => new PackCodeGroup
                {
                    Code = x.Key.CASE_ID,
                    PackLevel = packQty == x.Sum(n => n.INV_QTY) ? enei.PackageLevel.Case.OrdinalCode() : enei.PackageLevel.按件.OrdinalCode(),
                    Invs = x.ToList(),
                }).ToList();
            }

            // Any level other than case groups by LPN and location. Example: pack quantity 40 and
            // an LPN holding 40 gives Pallet; holding 25 gives Case.
            return invs.GroupBy(x => new { LPN_ID = string.IsNullOrEmpty(x.LPN_ID) ? enei.DataNull.TheNull : x.LPN_ID, x.LOC }).Select(x => new PackCodeGroup//按lpn分组，视为整托
            {
                Code = x.Key.LPN_ID,
                PackLevel = packQty == x.Sum(n => n.INV_QTY) ? enei.PackageLevel.Pallet.OrdinalCode() : enei.PackageLevel.Case.OrdinalCode(),//整托为成托
                Invs = x.ToList(),
            }).ToList();
        }

        /// <summary>
        /// 检查支持的按件层级
        /// </summary>
        private void CheckPackDetailSupport()
        {
            // Only Pallet and Case are allowed. An unparsable level is rejected as well, with a business
            // error.
            enei.PackageLevel? level = PackLevel.ToEnum<enei.PackageLevel>();
            if (level == null || !level.Value.IsIn(enei.PackageLevel.Pallet, enei.PackageLevel.Case))
            {
                throw new BusinessException(string.Format("{0}[{1}]层级[{2}]不支持".R(), "PACK_ID".R(), AllocateInfo.PackId, PackLevel));
            }
        }

        /// <summary>
        /// 分组
        /// </summary>
        private class PackCodeGroup
        {
            /// <summary>
            /// 编号
            /// </summary>
            public string Code { get; set; }

            public List<vinventory> Invs { get; set; }

            public string PackLevel { get; set; }
        }
    }
}
