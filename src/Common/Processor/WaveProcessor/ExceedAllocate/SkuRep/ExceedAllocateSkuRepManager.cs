/*
 * Builds and checks one SKU's replenishment settings for over-allocation and hands out the
 * matching replenishment handlers. Init loads the owner's active settings for the SKU into
 * skuReps, keyed by source location usage, and rejects invalid combinations. GetSkuReps then pairs
 * each setting with the whole-case and piece handlers for that source, re-initialising the shared
 * handler objects each time. HasSkuRep and GetInvs query the settings directly through
 * GetSkuRepSearch and do not need Init. Init must precede GetSkuReps, and each Init replaces the
 * previous SKU's settings.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate.SkuRep
{

    /// <summary>
    /// 超量分配商品补货帮助类
    /// </summary>
    public class ExceedAllocateSkuRepManager
    {
        CacheOwnerInfo ownerInfo;

        /// <summary>
        /// Rebuilt by every Init: the storage key holds the sorted storage-location settings, and
        /// the case key holds at most one case-location setting.
        /// </summary>
        Dictionary<string, List<sku_replenishment>> skuReps;
        /// <summary>
        /// One handler pair per source location usage; the same instances are reused across
        /// settings and calls.
        /// </summary>
        Dictionary<string, List<ExceedAllocateSkuRepBase>> exceedAllocateSkuReps;
        ExceedAllocateWholeCaseSkuRep exceedWholeCaseSkuRep;
        ExceedAllocatePieceSkuRep exceedPieceSkuRep;
        IAllocationInvProvide invProvide;

        public ExceedAllocateSkuRepManager(CacheOwnerInfo ownerInfo, ExceedAllocateWholeCaseSkuRep exceedWholeCaseSkuRep, ExceedAllocatePieceSkuRep exceedPieceSkuRep,
            ExceedAllocateWholeCaseSkuRep fromCaseLocExceedWholeCaseSkuRep, ExceedAllocatePieceSkuRep fromCaseLocExceedPieceSkuRep, IAllocationInvProvide invProvide)
        {
            this.ownerInfo = ownerInfo;
            this.exceedWholeCaseSkuRep = exceedWholeCaseSkuRep;
            this.exceedPieceSkuRep = exceedPieceSkuRep;
            this.invProvide = invProvide;
            exceedAllocateSkuReps = new Dictionary<string, List<ExceedAllocateSkuRepBase>>();

            // Storage-location settings use the first pair, which GetInvs also reaches through the
            // two fields; case-location settings use the second pair.
            exceedAllocateSkuReps.Add(SkuReplenishmentFromLocUsage.StorageLoc, new List<ExceedAllocateSkuRepBase>
            {
                exceedWholeCaseSkuRep, exceedPieceSkuRep
            } );

            exceedAllocateSkuReps.Add(SkuReplenishmentFromLocUsage.CaseLoc, new List<ExceedAllocateSkuRepBase>
            {
                 fromCaseLocExceedWholeCaseSkuRep, fromCaseLocExceedPieceSkuRep
             });
        }

        /// <summary>
        /// 初始化参数
        /// </summary>
        /// <param name="skuOwnerId"></param>
        /// <param name="skuId"></param>
        public void Init(string skuOwnerId, string skuId)
        {
            skuReps = new Dictionary<string, List<sku_replenishment>>();
            var fromStorageLocSkuReps = ownerInfo.GetSkuReplenishment(skuOwnerId, skuId).Where(n => n.IS_ACTIVE == ConstYesOrNo.Yes && n.FROM_LOC_USAGE == SkuReplenishmentFromLocUsage.StorageLoc && n.TO_LOC_USAGE != SkuReplenishmentToLocUsage.DPieceLoc
            ).ToList();

            // Only the first active case-location setting is kept, even when the owner has
            // several.
            var fromCaseLocSkuRep = ownerInfo.GetSkuReplenishment(skuOwnerId, skuId).FirstOrDefault(n => n.IS_ACTIVE == ConstYesOrNo.Yes && n.FROM_LOC_USAGE == SkuReplenishmentFromLocUsage.CaseLoc);

            if (fromStorageLocSkuReps.Count > 0)
            {
                fromStorageLocSkuReps = Sort(fromStorageLocSkuReps);
                // Every entry here has the storage usage, so that usage is the key; nothing is
                // added for an empty list, so the checks below never call First on an empty list.
                skuReps.Add(fromStorageLocSkuReps.First().FROM_LOC_USAGE, fromStorageLocSkuReps);
            }

            if (fromCaseLocSkuRep != null)
            {
                skuReps.Add(fromCaseLocSkuRep.FROM_LOC_USAGE, new List<sku_replenishment>() { fromCaseLocSkuRep });
            }

            // Both checks throw a BusinessException at the first bad setting; with no active
            // settings the dictionary stays empty and both pass.
            CheckHasLoc();
            CheckSkuRepSetting();
        }

        /// <summary>
        /// 从存储货位补货自动排序算法
        /// 箱拣货\件拣货\箱件拣货   --> 箱拣货\箱件拣货\件拣货
        /// </summary>
        /// <param name="fromStorageLocSkuReps"></param>
        /// <returns></returns>
        private List<sku_replenishment> Sort(List<sku_replenishment> fromStorageLocSkuReps)
        {
            // Moves the first piece-location setting to the end and keeps the others in order,
            // changing the list in place; e.g. [PieceLoc, CaseLoc, CasePieceLoc] becomes [CaseLoc,
            // CasePieceLoc, PieceLoc], while a single entry or a list already ending in PieceLoc
            // stays as it is.
            if (fromStorageLocSkuReps.Count > 1)
            {
                var index = fromStorageLocSkuReps.FindIndex(n => n.TO_LOC_USAGE == SkuReplenishmentToLocUsage.PieceLoc); //取件拣货
                if (index >= 0 && index != fromStorageLocSkuReps.Count - 1)
                {
                    var skuRepPiece = fromStorageLocSkuReps[index];
                    fromStorageLocSkuReps.RemoveAt(index);
                    fromStorageLocSkuReps.Add(skuRepPiece); //增加到末尾
                }
            }
            return fromStorageLocSkuReps;
        }

        /// <summary>
        /// 检查货位是否存在
        /// </summary>
        private void CheckHasLoc()
        {
            foreach (var skuRep in skuReps)
            {
                foreach (var s in skuRep.Value)
                {
                    // Placeholder-type settings may leave LOC empty; any other setting without a
                    // location is rejected, naming its SKU and line id.
                    if (s.TO_LOC_TYPE != SkuReplenishmentToLocType.GetPlacehoder.OrdinalCode() && string.IsNullOrEmpty(s.LOC))
                    {
                        throw new BusinessException(string.Format(C.R("补货设置[{0}]行号[{1}]未设置货位") , s.SKU_ID, s.LINE_ID));
                    }
                }
            }
        }

        /// <summary>
        /// 检查补货设置
        /// </summary>
        private void CheckSkuRepSetting()
        {
            foreach (var item in skuReps)
            {
                if (item.Key == SkuReplenishmentFromLocUsage.StorageLoc)
                {
                    CheckSkuRepFromStorageSetting(item.Value);
                }

                if (item.Key == SkuReplenishmentFromLocUsage.CaseLoc)
                {
                    CheckSkuRepFromCaseSetting(item.Value);
                }
            }
        }

        /// <summary>
        /// 检查来源货位用途为存储货位的设置
        /// </summary>
        /// <param name="skuReps"></param>
        private void CheckSkuRepFromStorageSetting(List<sku_replenishment> skuReps)
        {
            // Together these checks allow only one case, one piece or one case/piece target, or
            // one case plus one piece target; e.g. case/piece with piece fails the last check, and
            // two case targets fail the duplicate check.
            var skuId = skuReps.First().SKU_ID;

            if (skuReps.Any(n => n.TO_LOC_USAGE.IsNotIn(SkuReplenishmentToLocUsage.CaseLoc, SkuReplenishmentToLocUsage.PieceLoc, SkuReplenishmentToLocUsage.CasePieceLoc)))
            {
                throw new BusinessException(string.Format(C.R("补货设置[{0}]至货位用途设置有误,只支持箱拣货货位,件拣货货位,箱/件拣货货位"),skuId));
            }

            if (skuReps.GroupBy(n => n.TO_LOC_USAGE).Any(n => n.Count() > 1))
            {
                throw new BusinessException(string.Format(C.R("补货设置[{0}]至货位用途设置重复"), skuId));
            }

            if (skuReps.Where(n => n.TO_LOC_USAGE.IsIn(SkuReplenishmentToLocUsage.CaseLoc, SkuReplenishmentToLocUsage.CasePieceLoc)).Count() > 1)
            {
                throw new BusinessException(string.Format( C.R("补货设置[{0}]至货位用途设置有误,箱拣货货位和箱/件拣货货位只能有一个") , skuId));
            }

            if (skuReps.Where(n => n.TO_LOC_USAGE.IsIn(SkuReplenishmentToLocUsage.PieceLoc, SkuReplenishmentToLocUsage.CasePieceLoc)).Count() > 1)
            {
                throw new BusinessException(string.Format(C.R("补货设置[{0}]至货位用途设置有误,件拣货货位和箱/件拣货货位只能有一个"), skuId));
            }
        }

        /// <summary>
        /// 检查来源货位用途为箱拣货货位的设置
        /// </summary>
        /// <param name="skuReps"></param>
        private void CheckSkuRepFromCaseSetting(List<sku_replenishment> skuReps)
        {
            var skuId = skuReps.First().SKU_ID;
            // Case-location settings may only feed piece locations, and when storage settings
            // exist, all of them must feed piece locations too; e.g. storage targets [CaseLoc,
            // PieceLoc] alongside a case-location setting fail the second check.
            if (skuReps.Any(n => n.TO_LOC_USAGE != SkuReplenishmentToLocUsage.PieceLoc))
            {
                throw new BusinessException(string.Format(C.R("补货设置[{0}]来源货位用途[箱拣货货位]至货位用途设置有误,只支持件拣货货位"),skuId));
            }

            // The field, not the parameter, is read here, so the storage-location settings are
            // checked whatever order the dictionary yields its keys in.
            if (this.skuReps.ContainsKey(SkuReplenishmentFromLocUsage.StorageLoc) && this.skuReps[SkuReplenishmentFromLocUsage.StorageLoc].Any(n => n.TO_LOC_USAGE != SkuReplenishmentToLocUsage.PieceLoc))
            {
                throw new BusinessException(string.Format(C.R("补货设置[{0}]来源货位用途[箱拣货货位]时,来源货位用途[存储货位]只能包含至货位用途件拣货货位"), skuId));
            }
        }


        /// <summary>
        /// 获取来自箱拣货货位和存储货位的商品补货设置
        /// </summary>
        /// <param name="rules">分配规则明细</param>
        /// <param name="waveExceedAllocateProcess"></param>
        /// <returns></returns>
        public List<IExceedAllocateSkuRep> GetSkuReps(List<allocate_rule_detail> rules, IWaveExceedAllocateProcess waveExceedAllocateProcess)
        {
            // Case-location handlers come first and storage-location handlers after them,
            // reordered by the level-based Sort below; Init must have run, since skuReps is only
            // created there.
            var result = new List<IExceedAllocateSkuRep>();
            result.AddRange(GetSkuReps(SkuReplenishmentFromLocUsage.CaseLoc, rules, waveExceedAllocateProcess));
            result.AddRange(Sort(GetSkuReps(SkuReplenishmentFromLocUsage.StorageLoc, rules, waveExceedAllocateProcess)));
            return result;
        }

        /// <summary>
        /// 从存储货位补货设置的箱件拣货，优先级高于件拣货
        /// 其他的情况不管如何设计，排序问题需要达到两个原则：
        /// 1、如果补货设置的补货级别没有从箱件拣货到件拣货（分配级别降序），按照设置的最小件数大小的补货级别进行补货，则按设置的维护情况进行补货；
        /// 2、如果补货设置的补货级别从箱件拣货到件拣货（分配级别降序），则按设置的从箱件拣货到件拣货的明细维护设置的优先级高的进行补货，只针对补货级别为箱件拣货与件拣货设置
        /// </summary>
        /// <param name="skuReps"></param>
        /// <returns></returns>
        private IEnumerable<IExceedAllocateSkuRep> Sort(List<IExceedAllocateSkuRep> skuReps)
        {
            // Only a pair is reordered: when the first handler's setting is at neither the
            // case/piece nor the piece level and the second's is at one of them, the first moves
            // to the end; e.g. [case level, piece level] becomes [piece level, case level], and
            // any other count or mix keeps its order.
            if (skuReps.Count == 2
                && skuReps[0].SkuRep.REPLENISHMEN_LEVEL.IsNotIn(SkuReplenishmenLevel.CasePieceLevel.OrdinalCode(), SkuReplenishmenLevel.PieceLevel.OrdinalCode())
                && skuReps[1].SkuRep.REPLENISHMEN_LEVEL.IsIn(SkuReplenishmenLevel.CasePieceLevel.OrdinalCode(), SkuReplenishmenLevel.PieceLevel.OrdinalCode()))
            {
                var first = skuReps[0];
                skuReps.RemoveAt(0);
                skuReps.Add(first);
            }
            return skuReps;
        }

        /// <summary>
        /// 获取来自指定货位的商品补货设置
        /// </summary>
        /// <param name="fromLocUsage"></param>
        /// <param name="rules">分配规则明细</param>
        /// <param name="waveExceedAllocateProcess"></param>
        /// <returns></returns>
        private List<IExceedAllocateSkuRep> GetSkuReps(string fromLocUsage, List<allocate_rule_detail> rules, IWaveExceedAllocateProcess waveExceedAllocateProcess)
        {
            var validExceedSkuReps = new List<IExceedAllocateSkuRep>();
            if (!skuReps.ContainsKey(fromLocUsage))
            {
                return validExceedSkuReps;
            }

            // A copy of the handler list, so removing claimed handlers below leaves the
            // dictionary's list intact.
            var tempExceedSkuReps = new List<IExceedAllocateSkuRep>(exceedAllocateSkuReps[fromLocUsage]);
            foreach (var skuRep in skuReps[fromLocUsage])
            {
                // Settings are tried in skuReps order, so each handler is claimed by the first
                // setting that makes it valid; e.g. with storage targets [CaseLoc, PieceLoc], if
                // the whole-case handler turns valid for CaseLoc, only the piece handler is tried
                // against PieceLoc.
                var result = GetSkuReps(skuRep, rules, tempExceedSkuReps.ToArray());
                foreach (var item in result)
                {
                    item.SetWaveExceedAllocateProcess(waveExceedAllocateProcess);
                }
                validExceedSkuReps.AddRange(result);

                // Handlers are compared by reference, so this drops exactly the instances already
                // returned; once all are claimed, the remaining settings are skipped.
                tempExceedSkuReps.RemoveAll(n => validExceedSkuReps.Any(m => m == n));
                if (tempExceedSkuReps.Count == 0)
                {
                    break;
                }
            }
            return validExceedSkuReps;
        }

        /// <summary>
        /// 根据补货设置构建超量分配中的商品补货
        /// </summary>
        /// <param name="skuRep"></param>
        /// <param name="rules"></param>
        /// <returns></returns>
        private List<IExceedAllocateSkuRep> GetSkuReps(sku_replenishment skuRep, List<allocate_rule_detail> rules, params IExceedAllocateSkuRep[] exceedSkuReps)
        {
            var result = new List<IExceedAllocateSkuRep>();
            foreach (var exceedSkuRep in exceedSkuReps)
            {
                // The same instances serve every setting, so each is reset and re-initialised with
                // this setting and the rules; only those whose IsVaild is then true are returned.
                exceedSkuRep.Reset();
                exceedSkuRep.Init(skuRep, rules);
                if (exceedSkuRep.IsVaild)
                {
                    result.Add(exceedSkuRep);
                }
            }
            return result;
        }

        /// <summary>
        /// 是否存在符合条件的补货设置
        /// </summary>
        /// <param name="skuOwnerId"></param>
        /// <param name="skuId"></param>
        /// <param name="toLoc"></param>
        /// <returns></returns>
        public bool HasSkuRep(string skuOwnerId, string skuId, string toLoc)
        {
            return GetSkuRepSearch(skuOwnerId, skuId, toLoc).Any();
        }

        /// <summary>
        /// 抽取共用的搜索条件
        /// </summary>
        /// <param name="skuOwnerId"></param>
        /// <param name="skuId"></param>
        /// <param name="toLoc"></param>
        /// <returns></returns>
        private IEnumerable<sku_replenishment> GetSkuRepSearch(string skuOwnerId, string skuId, string toLoc)
        {
            var skuReps = ownerInfo.GetSkuReplenishment(skuOwnerId, skuId).Where(n => n.IS_ACTIVE == ConstYesOrNo.Yes && (n.FROM_LOC_USAGE == SkuReplenishmentFromLocUsage.StorageLoc || n.FROM_LOC_USAGE == SkuReplenishmentFromLocUsage.CaseLoc)); // 不考虑货位用途为拣货位

            // With no target location every such setting matches. A placeholder target matches
            // placeholder-type settings of the mapped usage, and a concrete location matches
            // non-placeholder settings with that exact LOC. The result is a deferred query,
            // evaluated anew by each caller.
            if (!string.IsNullOrEmpty(toLoc))
            {
                var placeHoderType = SkuReplenishmentToLocType.GetPlacehoder.OrdinalCode();
                var placeHoderLocUsage = GetPlaceHolderLocUsage(toLoc);
                if (!string.IsNullOrEmpty(placeHoderLocUsage))
                {
                    skuReps = skuReps.Where(n => n.TO_LOC_TYPE == placeHoderType && n.TO_LOC_USAGE == placeHoderLocUsage);
                }
                else
                {
                    skuReps = skuReps.Where(n => n.LOC == toLoc && n.TO_LOC_TYPE != placeHoderType);
                }
            }

            return skuReps;
        }

        /// <summary>
        /// Maps a location placeholder to the target usage that placeholder settings carry; e.g.
        /// the case placeholder maps to CaseLoc, and any other string returns null, which the
        /// caller treats as a concrete location.
        /// </summary>
        private string GetPlaceHolderLocUsage(string locPlaceHolder)
        {
            switch (locPlaceHolder)
            {
                case LocPlaceHolders.Loc:
                    return SkuReplenishmentToLocUsage.CasePieceLoc;
                case LocPlaceHolders.CaseLoc:
                    return SkuReplenishmentToLocUsage.CaseLoc;
                case LocPlaceHolders.PieceLoc:
                    return SkuReplenishmentToLocUsage.PieceLoc;
                default:
                    return null;
            }
        }

        /// <summary>
        /// 获取符合补货设置的库存
        /// </summary>
        /// <param name="skuOwnerId"></param>
        /// <param name="skuId"></param>
        /// <param name="rule">指定规则</param>
        /// <param name="toLoc"></param>
        /// <param name="invs"></param>
        /// <param name="lot"></param>
        /// <param name="trackingLotFields"></param>
        /// <returns></returns>
        public List<vinventory> GetInvs(string skuOwnerId, string skuId, allocate_rule_detail rule, string toLoc, List<vinventory> invs, LotAttributeDTO lot, string[] trackingLotFields = null)
        {
            // Returns an empty list when no setting matches the target location, or when none of
            // them makes a handler valid under this one rule.
            var skuReps = GetSkuRepSearch(skuOwnerId, skuId, toLoc).ToList();
            if (skuReps.Count == 0)
            {
                return new List<vinventory>();
            }

            var rules = new List<allocate_rule_detail>() { rule };
            // Only the storage-location handler pair is tried here, whatever source the setting
            // has, and doing so re-initialises those shared instances with each setting until one
            // is valid.
            if (!skuReps.Any(n => GetSkuReps(n, rules, exceedWholeCaseSkuRep, exceedPieceSkuRep).Count > 0))
            {
                return new List<vinventory>();
            }

            List<string> forceMatchingFields = null;
            if (!string.IsNullOrEmpty(rule.FORCED_MATCHING))
            {
                // FORCED_MATCHING is a comma list of field names; e.g. "F1,F2" gives [F1, F2], and
                // an empty value leaves the list null.
                forceMatchingFields = rule.FORCED_MATCHING.Split(',').ToList();
            }
            // The inventory provider turns the lot, the tracked lot fields and the forced fields
            // into a dynamic query condition, which then filters the given rows in memory.
            QueryModel condition = invProvide.GetCondition(lot, trackingLotFields, forceMatchingFields);
            return invs.AsQueryable().Where(condition).ToList();
        }
    }
}
