/*
 * Tracks inner packages inside pallets as lpn_detail rows: an inner package names its pallet in
 * LPN_DUDF1, "失效" in LPN_DUDF3 marks a row invalid, LPN_DUDF4 holds the pick status text and
 * LPN_DUDF5 holds the picked quantity as a string. Pack sizes come from the pallet's lot, found
 * via inv_lot_loc_lpn_case and lot_attribute, and are then read from the shared ISkuPackService.
 * Lookups go through four dictionaries that live as long as the instance and also keep null
 * results, so one instance keeps seeing the rows it loaded first. Pick, Received, Cancel and the
 * Failure methods only set fields on the entities they are given.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Cache;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    /// <summary>
    /// 托盘箱内包装处理流程
    /// </summary>
    public class InvCaseProcess
    {
        CrudRepositoryBase repo;
        ISkuPackService packInfo;

        /// <summary>
        /// Pallet rows by CASE_ID, filled only by Get. A null lookup result is stored too, so a
        /// pallet that is not found stays not found for this instance.
        /// </summary>
        Dictionary<string, lpn_detail> caseCache;
        /// <summary>
        /// Inner-package lists keyed by pallet ID. This is filled by RegisterInnersByCaseIds and by
        /// the single-ID GetInners.
        /// </summary>
        Dictionary<string, List<lpn_detail>> caseInnerCache;
        /// <summary>
        /// Inner-package rows keyed by their own CASE_ID. This is filled by GetInner and by both
        /// GetInners overloads, but not by RegisterInnersByCaseIds.
        /// </summary>
        Dictionary<string, lpn_detail> innerCaseCache;
        /// <summary>
        /// Pack ID per pallet, including null when the pallet has no lot or the lot has no pack.
        /// </summary>
        Dictionary<string, string> casePackIdCache;

        public InvCaseProcess(CrudRepositoryBase repo, ISkuPackService packInfo)
        {
            this.repo = repo;
            this.packInfo = packInfo;
            caseCache = new Dictionary<string, lpn_detail>();
            innerCaseCache = new Dictionary<string, lpn_detail>();
            caseInnerCache = new Dictionary<string, List<lpn_detail>>();
            casePackIdCache = new Dictionary<string, string>();
        }

        /// <summary>
        /// 获取托盘库存
        /// </summary>
        /// <param name="caseId"></param>
        /// <returns></returns>
        public lpn_detail Get(string caseId)
        {
            // A key that maps to null still counts as cached, so a missing pallet is queried only
            // once.
            if (!caseCache.ContainsKey(caseId))
            {
                caseCache.Add(caseId, GetByCaseId(caseId));
            }
            return caseCache[caseId];
        }

        /// <summary>
        /// 根据托盘编码预加载箱库存
        /// </summary>
        /// <param name="caseIds"></param>
        public void RegisterInnersByCaseIds(IEnumerable<string> caseIds)
        {
            // One query loads the inner packages of every pallet not yet cached. Distinct drops
            // duplicate IDs, so each Add below gets a new key.
            List<string> notExistIds = new List<string>(caseIds.Count());

            foreach (var id in caseIds.Distinct())
            {
                if (!caseInnerCache.ContainsKey(id))
                {
                    notExistIds.Add(id);
                }
            }
            if (notExistIds.Count > 0)
            {
                var innerCases = repo.GetByQuery<lpn_detail>(n => notExistIds.Contains(n.LPN_DUDF1) && n.LPN_DUDF3 != "失效")
                    .GroupBy(n => n.LPN_DUDF1)
                    .ToDictionary(n => n.Key, n => n.ToList());
                foreach (var id in notExistIds)
                {
                    if (innerCases.ContainsKey(id))
                    {
                        caseInnerCache.Add(id, innerCases[id]);
                    }
                    else
                    {
                        // Pallets with no valid inner packages get an empty list, so GetInners
                        // returns it without querying again.
                        caseInnerCache.Add(id, new List<lpn_detail>());
                    }
                }
            }

        }

        /// <summary>
        /// 根据托盘编码获取内包装库存列表
        /// </summary>
        /// <param name="caseId"></param>
        /// <returns></returns>
        public List<lpn_detail> GetInners(string caseId)
        {
            if (caseInnerCache.ContainsKey(caseId))
            {
                return caseInnerCache[caseId];
            }
            // On a cache miss only valid inner packages are loaded. Each row is also stored in
            // innerCaseCache unless already there, so an earlier GetInner result is kept.
            var innerCases = repo.GetByQuery<lpn_detail>(n => n.LPN_DUDF1 == caseId && n.LPN_DUDF3 != "失效");
            foreach (var item in innerCases)
            {
                if (!innerCaseCache.ContainsKey(item.CASE_ID))
                {
                    innerCaseCache.Add(item.CASE_ID, item);
                }
            }
            caseInnerCache.Add(caseId, innerCases);
            return innerCases;
        }

        /// <summary>
        /// 根据托盘编码集合获取所有符合条件的内包装
        /// </summary>
        /// <param name="caseIds"></param>
        /// <returns></returns>
        public List<lpn_detail> GetInners(List<string> caseIds)
        {
            // Unlike the single-ID overload, this always queries. It stores only the individual
            // rows in innerCaseCache, never the lists in caseInnerCache.
            var innerCases = repo.GetByQuery<lpn_detail>(n => caseIds.Contains(n.LPN_DUDF1) && n.LPN_DUDF3 != "失效");
            foreach (var item in innerCases)
            {
                if (!innerCaseCache.ContainsKey(item.CASE_ID))
                {
                    innerCaseCache.Add(item.CASE_ID, item);
                }
            }
            return innerCases;
        }

        /// <summary>
        /// 获取内包装信息
        /// </summary>
        /// <param name="innerCaseId"></param>
        /// <returns></returns>
        public lpn_detail GetInner(string innerCaseId)
        {
            // This uses a separate dictionary from Get, so a row already fetched through Get is
            // fetched again here.
            if (!innerCaseCache.ContainsKey(innerCaseId))
            {
                innerCaseCache.Add(innerCaseId, GetByCaseId(innerCaseId));
            }

            return innerCaseCache[innerCaseId];
        }

        private lpn_detail GetByCaseId(string caseId)
        {
            // Invalid rows are excluded, so an invalidated ID yields null here and in every
            // caller.
            return repo.Get<lpn_detail>(n => n.CASE_ID == caseId && n.LPN_DUDF3 != "失效");
        }

        /// <summary>
        /// 获取托盘信息
        /// </summary>
        /// <param name="caseId"></param>
        /// <returns></returns>
        public lpn_detail GetCase(string caseId)
        {
            // Goes straight to the repository on each call, bypassing caseCache.
            return GetByCaseId(caseId);
        }

        /// <summary>
        /// 获取包装所属的托盘编码
        /// </summary>
        /// <param name="invInnerCase"></param>
        /// <returns></returns>
        public string GetCaseId(lpn_detail invInnerCase)
        {
            return invInnerCase.LPN_DUDF1;
        }

        /// <summary>
        /// 是否已全部拣货
        /// </summary>
        /// <param name="invInnerCase"></param>
        /// <returns></returns>
        public bool IsPickedOver(lpn_detail invInnerCase)
        {
            // Also true for a null package, because GetSurplusInnerCaseQty returns zero for it.
            return GetSurplusInnerCaseQty(invInnerCase) == decimal.Zero;
        }

        /// <summary>
        /// 获取内包装剩余量
        /// </summary>
        /// <param name="innerCaseId"></param>
        /// <returns></returns>
        public decimal GetSurplusInnerCaseQty(string innerCaseId)
        {
            return GetSurplusInnerCaseQty(GetInner(innerCaseId));
        }

        /// <summary>
        /// 获取內包装剩餘量
        /// </summary>
        /// <param name="invInnerCase"></param>
        /// <param name="packId">包装标识，若不指定则从拣货单获取</param>
        /// <returns></returns>
        public decimal GetSurplusInnerCaseQty(lpn_detail invInnerCase, string packId = null)
        {
            if (invInnerCase == null)
                return decimal.Zero;
            decimal innerCasePackQty = default(decimal);
            if (string.IsNullOrEmpty(packId))
            {
                // Without a pack ID, the pack size comes from the package's pallet through
                // GetPackId.
                innerCasePackQty = GetInnerCasePackQtyByCase(GetCaseId(invInnerCase));
            }
            else
            {
                innerCasePackQty = GetInnerCasePackQty(packId);
            }

            // An empty picked field means nothing has been picked yet, so the full pack remains.
            if (string.IsNullOrEmpty(invInnerCase.LPN_DUDF5))
                return innerCasePackQty;
            decimal qty = default(decimal);
            // Unparseable text counts as zero picked, and a picked value above the pack size gives
            // zero rather than a negative. For example, pack 12 with "5" gives 7, and with "15"
            // gives 0.
            qty = decimal.TryParse(invInnerCase.LPN_DUDF5, out qty) ? qty : decimal.Zero;
            return qty <= innerCasePackQty ? (innerCasePackQty - qty) : decimal.Zero;
        }
        /// <summary>
        /// 获取内包装已拣量
        /// </summary>
        /// <param name="innerCaseId"></param>
        /// <returns></returns>
        public decimal GetInnerPickedQty(string innerCaseId)
        {
            // Looks the row up through GetByCaseId rather than through innerCaseCache.
            return GetInnerPickedQty(GetByCaseId(innerCaseId));
        }
        /// <summary>
        /// 获取内包装已拣量
        /// </summary>
        /// <param name="invInnerCase"></param>
        /// <returns></returns>
        public decimal GetInnerPickedQty(lpn_detail invInnerCase)
        {
            if (invInnerCase == null)
            {
                return decimal.Zero;
            }
            if (string.IsNullOrEmpty(invInnerCase.LPN_DUDF5))
                return decimal.Zero;
            decimal qty = default(decimal);
            // TryParse leaves qty at zero when the text is not a number.
            decimal.TryParse(invInnerCase.LPN_DUDF5, out qty);
            return qty;
        }

        /// <summary>
        /// 是否整箱
        /// </summary>
        /// <param name="packId"></param>
        /// <param name="packQty"></param>
        /// <returns></returns>
        public bool IsWholeCase(string packId, decimal packQty)
        {
            // Init re-targets the shared packInfo, so CasePack must be read straight after it. A
            // missing case pack compares as zero.
            packInfo.Init(packId);
            return (packInfo.CasePack?.PACK_QTY ?? decimal.Zero) == packQty;
        }

        /// <summary>
        /// 获取带内包装的托盘内包装量
        /// </summary>
        /// <param name="caseId"></param>
        /// <returns></returns>
        public decimal GetCasePackQtyByCase(string caseId)
        {
            string packId = GetPackId(caseId);
            if (string.IsNullOrEmpty(packId))
            {
                return decimal.Zero;
            }
            packInfo.Init(packId);
            return packInfo.CasePack?.PACK_QTY ?? decimal.Zero;
        }

        /// <summary>
        /// 获取内包装包装量
        /// </summary>
        /// <param name="packId"></param>
        /// <returns></returns>
        public decimal GetInnerCasePackQty(string packId)
        {
            if (string.IsNullOrEmpty(packId))
            {
                return decimal.Zero;
            }
            packInfo.Init(packId);
            return packInfo.InnerPack?.PACK_QTY ?? decimal.Zero;
        }

        /// <summary>
        /// 根据托盘编码验证是否存在内包装
        /// </summary>
        /// <param name="caseId">托盘编号</param>
        /// <returns></returns>
        public bool HasInnerCase(string caseId)
        {
            // A pallet counts as having inner packages when its pack defines a positive inner pack
            // quantity, whatever lpn_detail rows exist.
            return GetInnerCasePackQtyByCase(caseId) > decimal.Zero;
        }

        /// <summary>
        /// 验证是否存在内包装
        /// </summary>
        /// <param name="packId"></param>
        /// <returns></returns>
        public bool HasInnerCaseByPackId(string packId)
        {
            return GetInnerCasePackQty(packId) > decimal.Zero;
        }

        /// <summary>
        /// 获取带内包装托盘内包装量
        /// </summary>
        /// <param name="caseId"></param>
        /// <returns></returns>
        public decimal GetInnerCasePackQtyByCase(string caseId)
        {
            // The result is zero when the pallet has no pack ID or its pack has no inner level.
            string packId = GetPackId(caseId);
            return GetInnerCasePackQty(packId);
        }
        /// <summary>
        /// 获取托盘的包装id
        /// </summary>
        /// <param name="caseId"></param>
        /// <returns></returns>
        public string GetPackId(string caseId)
        {
            if (string.IsNullOrEmpty(caseId))
                return null;
            // The LOT comes from the first inv_lot_loc_lpn_case row, then PACK_ID from that lot's
            // lot_attribute. The result, null included, is cached per pallet. A null or empty
            // caseId returns null without caching.
            if (!casePackIdCache.ContainsKey(caseId))
            {
                string packId = default(string),
                    lot = repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => n.CASE_ID == caseId).Select(n => n.LOT).FirstOrDefault();
                if (!string.IsNullOrEmpty(lot))
                {
                    packId = repo.GetQueryableByQuery<lot_attribute>(n => n.LOT == lot).Select(n => n.PACK_ID).FirstOrDefault();
                }
                casePackIdCache.Add(caseId, packId);
            }


            return casePackIdCache[caseId];
        }

        /// <summary>
        /// 根据托盘编码拣货
        /// </summary>
        /// <param name="caseId"></param>
        public void PickByCase(string caseId)
        {
            // Each inner package is picked for one full inner pack, so a package already partly
            // picked makes Pick throw, while packages handled before it keep their changes. When
            // the pack has no inner level, packQty is zero and Pick does nothing.
            var innerCases = GetInners(caseId);
            decimal packQty = GetInnerCasePackQtyByCase(caseId);
            foreach (var item in innerCases)
            {
                Pick(item, packQty);
            }
        }

        /// <summary>
        /// 拣货
        /// </summary>
        /// <param name="innerCaseId"></param>
        /// <param name="qty"></param>
        public void Pick(string innerCaseId, decimal qty)
        {
            // An unknown or invalid inner package ID is ignored without error.
            var invInnerCase = GetInner(innerCaseId);
            if (invInnerCase == null)
                return;
            Pick(invInnerCase, qty);
        }

        /// <summary>
        /// 内包装拣货
        /// </summary>
        /// <param name="invInnerCase"></param>
        /// <param name="qty"></param>
        /// <param name="isRecordStatus">记录拣货状态</param>
        void Pick(lpn_detail invInnerCase, decimal qty, bool isRecordStatus = true)
        {
            // Zero or negative quantities change nothing.
            if (qty <= decimal.Zero)
                return;
            decimal surplus = GetSurplusInnerCaseQty(invInnerCase);
            if (qty > surplus)
            {
                throw new BusinessException(string.Format(C.R("拣货量[{0}]超过内包装库存[{1}]"), qty, surplus));
            }
            if (isRecordStatus)
            {
                // A qty equal to the surplus completes the package. For example, pack 10 with
                // LPN_DUDF5 "3" gives surplus 7: qty 7 sets 拣货 and "10", while qty 5 sets 部分拣货 and
                // "8".
                if (qty == surplus)
                {
                    invInnerCase.LPN_DUDF4 = "拣货"; ;
                }
                else
                {
                    invInnerCase.LPN_DUDF4 = "部分拣货";
                }
            }

            // The picked total is added to, not replaced.
            decimal hasPicked = GetInnerPickedQty(invInnerCase);
            invInnerCase.LPN_DUDF5 = (hasPicked + qty).ToString();
        }

        /// <summary>
        /// 收货
        /// </summary>
        /// <param name="invInnerCase"></param>
        /// <param name="qty"></param>
        /// <param name="innerPackQty"></param>
        public static void Received(lpn_detail invInnerCase, decimal qty, decimal innerPackQty)
        {
            // The unreceived shortfall is stored as the picked quantity, and the status is
            // cleared. For example, pack 10 and received 4 store "6", so GetSurplusInnerCaseQty
            // returns 4 when the pack size resolves to 10.
            if (qty > innerPackQty)
            {
                throw new BusinessException(string.Format(C.R("内包装收货量[{0}]大于包装数量[{1}]"), qty, innerPackQty));
            }
            invInnerCase.LPN_DUDF4 = null;
            invInnerCase.LPN_DUDF5 = (innerPackQty - qty).ToString();
        }

        /// <summary>
        /// 取消拣货
        /// </summary>
        /// <param name="caseId"></param>
        public void CancelByCase(string caseId)
        {
            // Clears status and picked quantity on every valid inner package of the pallet, making
            // each package full again.
            GetInners(caseId).ForEach(f => { Cancel(f); });
        }

        /// <summary>
        /// 取消拣货
        /// </summary>
        /// <param name="d"></param>
        public void Cancel(lpn_detail d)
        {
            d.LPN_DUDF4 = null;
            d.LPN_DUDF5 = null;
        }

        /// <summary>
        /// 取消拣货
        /// </summary>
        /// <param name="d"></param>
        /// <param name="qty"></param>
        public void Cancel(lpn_detail d, decimal qty)
        {
            // An empty or unparseable picked value counts as zero, so any non-negative qty clears
            // the package fully. For example, picked "8" with qty 3 leaves "5" and 部分拣货, while qty
            // 8 or more clears both fields.
            decimal packedQty = default(decimal);
            decimal.TryParse(d.LPN_DUDF5, out packedQty);
            if (qty >= packedQty)
            {
                Cancel(d);
                return;
            }
            d.LPN_DUDF4 = "部分拣货";
            d.LPN_DUDF5 = (packedQty - qty).ToString();
        }

        /// <summary>
        /// 更新为无效
        /// </summary>
        /// <param name="d"></param>
        public void FailureCase(lpn_detail d)
        {
            // Only the field changes and the row stays in any cache that holds it, so cached lists
            // must be filtered on LPN_DUDF3 again.
            d.LPN_DUDF3 = "失效";
        }

        /// <summary>
        /// 更新为无效
        /// </summary>
        /// <param name="caseId"></param>
        void FailureAllInnerCase(string caseId)
        {
            GetInners(caseId).ForEach(f => { FailureCase(f); });
        }

        /// <summary>
        /// 根据内包装编码失效整箱数据
        /// </summary>
        /// <param name="innerCase"></param>
        public void FailureByInnerCase(string innerCase)
        {
            // The ID is looked up through the Get cache, and an ID that is not found or already
            // invalid changes nothing.
            var invInnerCase = Get(innerCase);
            if (invInnerCase == null)
                return;
            FailureCase(invInnerCase);
            // The cached inner list may still hold rows just marked 失效 in memory, which is why
            // LPN_DUDF3 is tested again below. A pallet with no inner packages at all is also
            // invalidated.
            var caseId = GetCaseId(invInnerCase);
            //如果箱子箱下的内包装已全部失效，将箱子作废
            if (!GetInners(caseId).Any(n => n.LPN_DUDF3 != "失效"))
            {
                FailureByCase(caseId);
            }
        }

        /// <summary>
        /// 根据托盘编码失效整托数据
        /// </summary>
        /// <param name="caseId"></param>
        public void FailureByCase(string caseId)
        {
            // GetCase skips rows that are already invalid, so a repeated call does nothing. Inner
            // packages are invalidated only when the pallet's pack defines an inner level.
            var invCase = GetCase(caseId);
            if (invCase != null)
            {
                FailureCase(invCase);
                if (HasInnerCase(caseId))
                {
                    FailureAllInnerCase(caseId);
                }
            }
        }
    }
}
