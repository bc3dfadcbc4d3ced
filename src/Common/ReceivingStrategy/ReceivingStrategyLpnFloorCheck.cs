/*
 * Checks that the pallets (LPNs) being received are sent to the same floor as the stock already on
 * them, and throws a BusinessException when they are not. Check groups the received rows in Data
 * by LPN and stores the LPN ids so that InvList can load the current stock on those LPNs. It
 * registers the pack ids, then compares the floor of each received row's replenishment location
 * with the floors of the stock's replenishment locations. Locations works as a growing cache of
 * location rows, which AddLocations fills on demand before any floor lookup.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.SkuManage;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 檢查ＬＰＮ是否入正確樓層Validation實作類。
    /// </summary>
    public class ReceivingStrategyLpnFloorCheck : ReceivingStrategyValidation
    {
        /// <summary>
        /// Resolves the repository, the pack service and the owner cache from the work context.
        /// </summary>
        public ReceivingStrategyLpnFloorCheck(IWmsWorkContext unity) : base(unity)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this.skuPackService = unity.Resolve<SkuPackService>();
            this._cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// 策略
        /// </summary>
        public override DTO.Enum.ReceivingStrategy Strategy => DTO.Enum.ReceivingStrategy.LPNFloorCheck;

        /// <summary>
        /// 注入 CrudRepositoryBase
        /// </summary>
        CrudRepositoryBase _repo;
        /// <summary>
        /// 注入 SkuPackService
        /// </summary>
        SkuPackService skuPackService;
        /// <summary>
        /// 儲存Inventory資訊
        /// </summary>
        private List<vinventory> _invList;
        /// <summary>The stock on the LPNs set by SetLpns, read once.</summary>
        private List<vinventory> InvList => _invList ??= _repo.GetByQuery<vinventory>(n => lpnids.Contains(n.LPN_ID), true, true);
        /// <summary>
        /// lpnid
        /// </summary>
        List<string> lpnids;
        /// <summary>
        /// 供應商暫存資料
        /// </summary>
        private CacheOwnerInfo _cacheOwnerInfo;
        /// <summary>
        /// 設定ＬＰＮ
        /// </summary>
        /// <param name="lpnids"></param>
        void SetLpns(List<string> lpnids)
        {
            // This must run before InvList is first read, because InvList queries once and keeps
            // the result, so later changes to lpnids do not reload it.
            this.lpnids = lpnids;
        }

        /// <summary>
        /// 設定供應商商品補貨路徑
        /// </summary>
        void SetSkuReps()
        {
            // Groups the received rows by owner and registers each owner's distinct SKU ids with
            // _cacheOwnerInfo, one call per owner.
            var ownergroups = Data.GroupBy(g => g.OWNER_ID);
            foreach (var owner in ownergroups)
            {
                _cacheOwnerInfo.AddSkuReplenishment(owner.Key, owner.Select(s => s.SKU_ID).Distinct().ToArray());
            }
        }

        /// <summary>
        /// 位置清單資料
        /// </summary>
        List<location> Locations { get; set; }
        
        /// <summary>
        /// 設定位置清單
        /// </summary>
        /// <param name="locs"></param>
        void AddLocations(params string[] locs)
        {
            // With no locations to look up, there is nothing to query.
            if (locs.Length == 0) { return; }

            // Only codes missing from the cache are fetched. For example, asking for {L1, L2} when
            // L1 is already cached queries only L2.
            var data = Locations.Where(w => locs.Contains(w.LOC)).ToList();

            if (data.Count != locs.Length)
            {
                var templocs = data.Select(s => s.LOC).ToList();
                var addlocs = locs.Where(w => !templocs.Contains(w)).ToList();
                Locations.AddRange(_repo.GetByQuery<location>(q => addlocs.Contains(q.LOC), true));
            }
        }

        /// <summary>
        /// 檢查
        /// </summary>
        public override void Check()
        {
            // Skips the whole check when no received row carries an LPN.
            if (!IsValid()) { return; }

            var lpngroup = Data.Where(w => !string.IsNullOrEmpty(CommonMethod.GetRealString(w.LPN_ID))).GroupBy(g => g.LPN_ID);
            // Data.First() is safe here because IsValid returned true, so Data has at least one
            // row.
            BuildExcludeLocs(Data.First().OWNER_ID);
            SetLpns(lpngroup.Select(s => s.Key).ToList());

            // packid不進一步判斷，先找出設定放入accumulate list內
            var packs = Data.Select(s => s.PACK_ID).ToList();
            // Pack ids from both the received rows and the existing stock are registered together,
            // before any GetPackType call initialises one of them.
            packs.AddRange(InvList.Select(s => s.PACK_ID));
            skuPackService.Register(packs.Distinct().ToList());

            foreach (var lpndata in lpngroup)
            {
                // Same-SKU pallets need no floor check, so this LPN is skipped.
                if (CheckInvSkuUnique(lpndata.ToList())) { continue; }

                // An LPN with no existing stock has nothing to compare against, so it passes.
                var invLpnDtos = InvList.Where(w => w.LPN_ID == lpndata.Key).ToList();
                if (invLpnDtos.Any())
                {
                    foreach (var rec in lpndata)
                    {
                        // A row whose pack type has no matching replenishment route is skipped.
                        var rep = GetSkuRep(rec);
                        if (rep != null)
                        {
                            // The route's location was cached by GetSkuRep, so its floor can be
                            // read from Locations.
                            var locfloor = Locations.FirstOrDefault(f => f.LOC == rep.LOC).LOC_FLOOR;
                            // When the LPN holds other SKUs, only their routes are compared. The
                            // same-SKU routes are used only when every stock row matches this SKU.
                            var invFLoors = invLpnDtos.Where(f => f.SKU_ID != rep.SKU_ID).ToList();

                            if (invFLoors.Any())
                            {
                                var temploc = new List<string>();
                                foreach (var s in invFLoors) {
                                    temploc.AddRange(GetInvRep(s).Select(s => s.LOC));
                                }
                                CheckFLoor(locfloor, temploc);
                            }
                            else
                            {
                                invFLoors = invLpnDtos.Where(f => f.SKU_ID == rep.SKU_ID).ToList();
                                if (invFLoors.Any())
                                {
                                    var temploc = new List<string>();
                                    foreach (var s in invFLoors)
                                    {
                                        temploc.AddRange(GetInvRep(s).Select(s => s.LOC));
                                    }
                                    CheckFLoor(locfloor, temploc);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 檢查樓層是否一樣
        /// </summary>
        /// <param name="skuFloor"></param>
        /// <param name="invLocs"></param>
        void CheckFLoor(string skuFloor, List<string> invLocs)
        {
            // Loads any missing location rows first. It then collects the distinct non-null floors
            // of the stock's routes and requires the received floor to be one of them. For
            // example, received floor 3F against stock floors {2F} throws.
            AddLocations(invLocs.ToArray());
            var invFloors = Locations.Where(w => invLocs.Contains(w.LOC)).Select(s => s.LOC_FLOOR).RemoveNull().Distinct().ToList();
            if (!invFloors.Contains(skuFloor))
            {
                throw new BusinessException(C.R("ReceivingStrategy_000003"));
            }
        }

        /// <summary>
        /// 取得商品PackType
        /// </summary>
        /// <param name="orgQty"></param>
        /// <param name="packid"></param>
        /// <returns></returns>
        PackType GetPackType(decimal orgQty, string packid)
        {
            // Case applies only when the pack has a case pack and the quantity divides evenly.
            // With PACK_QTY 12, 24 gives Case and 30 gives Piece. A quantity of 0 gives Case.
            skuPackService.Init(packid);
            if (skuPackService.CasePack != null)
            {
                if ((orgQty % skuPackService.CasePack.PACK_QTY) == 0)
                {
                    return PackType.Case;
                }
            }
            return PackType.Piece;
        }

        /// <summary>
        /// 驗證
        /// </summary>
        /// <returns></returns>
        bool IsValid()
        {
            // True when at least one row has a non-empty LPN, which also means Data is not empty.
            return Data.Any(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID)));
        }

        /// <summary>
        /// 是否唯一商品
        /// </summary>
        /// <param name="lpndata"></param>
        /// <returns></returns>
        bool CheckInvSkuUnique(List<receipt_detail_history> lpndata)
        {
            // Returns true only when the loaded stock holds exactly one SKU and the given rows
            // hold exactly that same SKU. For example, stock {A} with rows A, A returns true, and
            // stock {A} with rows A, B returns false.
            var invsku = InvList.GroupBy(g => g.SKU_ID);
            var recsku = lpndata.GroupBy(g => g.SKU_ID);
            if (invsku.Select(s => s.Key).Count() == 1)
            {
                if (recsku.Select(s => s.Key).Count() == 1 && invsku.First().Key == recsku.First().Key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 取得進貨商品符合的補貨路徑
        /// </summary>
        /// <param name="rdh"></param>
        /// <returns></returns>
        sku_replenishment GetSkuRep(receipt_detail_history rdh)
        {
            // A null received quantity is treated as 0, which counts as Case when a case pack
            // exists.
            var packtype = GetPackType(rdh.RECEIVED_QTY ?? 0m, rdh.PACK_ID);
            var skurep = new sku_replenishment();
            if (packtype == PackType.Piece)
            {
                // Takes the first route whose TO_LOC_USAGE is in the piece usage list. The case
                // branch below uses CaseLocUsages in the same way.
                skurep = _cacheOwnerInfo.GetSkuReplenishment(rdh.OWNER_ID, rdh.SKU_ID).FirstOrDefault(w => PieceLocUsages.Contains(w.TO_LOC_USAGE));
            }
            else if (packtype == PackType.Case)
            {
                skurep = _cacheOwnerInfo.GetSkuReplenishment(rdh.OWNER_ID, rdh.SKU_ID).FirstOrDefault(w => CaseLocUsages.Contains(w.TO_LOC_USAGE));
            }

            // A matched route's location is cached here so that Check can read its floor. A null
            // result means no route fits this pack type.
            if (skurep != null)
            {
                AddLocations(skurep.LOC);
                return skurep;
            }

            return null;
        }

        /// <summary>
        /// 取得庫存商品符合的補貨路徑
        /// </summary>
        /// <param name="invDto"></param>
        /// <returns></returns>
        List<sku_replenishment> GetInvRep(vinventory invDto)
        {
            return _cacheOwnerInfo.GetSkuReplenishment(invDto.OWNER_ID, invDto.SKU_ID);
        }
    }
}
