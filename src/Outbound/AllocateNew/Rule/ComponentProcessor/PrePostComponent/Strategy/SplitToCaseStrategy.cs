/*
 * Splits allocation results into whole-case lines after allocation. It first requires a case-level
 * pack detail for the allocation's pack, then either cuts each result into case-quantity pieces or
 * groups results by case ID (case level) or by location and LPN (pallet level). Each split maps an
 * original result to its replacement lines, and DoProcess swaps originals for replacements in both
 * shareData.AllocateResultDatas and allocateInfo.ResultDatas so the two lists stay in step. Lines
 * that make up one whole case share a generated WholeCaseFlag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;


namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy
{
    public class SplitToCaseStrategy : PostStrategyChain
    {
        private AllocateShareData shareData;
        private AllocateInfo allocateInfo;
        private ISkuPackService skuPackService;
        public SplitToCaseStrategy(ISkuPackService skuPackService, AllocateInfo allocateInfo, AllocateShareData shareData)
        {
            this.skuPackService = skuPackService;
            this.allocateInfo = allocateInfo;
            this.shareData = shareData;
        }

        protected override void DoProcess()
        {
            // Throws before any result is touched, so a pack without a case detail leaves every
            // result as it was.
            CheckCasePackDetailExist();
            Dictionary<AllocateResultData, List<AllocateResultData>> splitByCode = null;
            if (shareData.IsAllocateByQty)
            {
                splitByCode = SplitByQty();
            }
            else
            {
                splitByCode = SplitByCode();
            }
            // Only results that are keys of the dictionary are replaced; results without an entry,
            // including case-level results flagged in place by SplitByCase, stay as they are in
            // both lists.
            if (splitByCode.Count > 0)
            {
                shareData.AllocateResultDatas.RemoveAll(x => splitByCode.ContainsKey(x));
                shareData.AllocateResultDatas.AddRange(splitByCode.SelectMany(n => n.Value));
                allocateInfo.ResultDatas.RemoveAll(x => splitByCode.ContainsKey(x));
                allocateInfo.ResultDatas.AddRange(splitByCode.SelectMany(n => n.Value));
            }
        }

        private void CheckCasePackDetailExist()
        {
            if (GetCasePackDetail() == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}未设置,不能按箱拆分明细"), C.R("PACK_ID"), allocateInfo.PackId, C.R(PackageLevel.Case.GetDescription())));
            }
        }

        private pack_detail GetCasePackDetail()
        {
            // The service is re-initialised with the same PackId on every call, and this runs once
            // per result during splitting.
            skuPackService.Init(allocateInfo.PackId);
            return skuPackService.GetPack(PackageLevel.Case.OrdinalCode(), false);
        }

        private Dictionary<AllocateResultData, List<AllocateResultData>> SplitByQty()
        {
            Dictionary<AllocateResultData, List<AllocateResultData>> dictionary = new Dictionary<AllocateResultData, List<AllocateResultData>>();
            foreach (AllocateResultData allocateResultData in shareData.AllocateResultDatas)
            {
                // SplitByCaseQty lowers AllocatedQty of the original in place to the remainder
                // below one case.
                List<AllocateResultData> list = SplitByCaseQty(allocateResultData);

                if (list.Count > 0)
                {
                    // The original is kept as the remainder line only when something is left: with
                    // a case of 10, 25 gives two lines of 10 plus the original with 5, while 20
                    // gives two lines of 10 and the original is dropped. A result below one case
                    // gets no entry and stays unchanged.
                    if (allocateResultData.AllocatedQty > 0)
                    {
                        list.Add(allocateResultData);
                    }
                    dictionary.Add(allocateResultData, list);
                }
            }
            return dictionary;
        }

        private List<AllocateResultData> SplitByCaseQty(AllocateResultData alloateInfo)
        {
            // PACK_QTY.Value throws InvalidOperationException when the case detail has no pack
            // quantity.
            decimal packRatio = GetCasePackDetail().PACK_QTY.Value;
            List<AllocateResultData> list = new List<AllocateResultData>();

            // Each full case becomes a new line with its own GUID flag; with a case of 12, 30
            // gives two lines of 12 and leaves 6 on the source.
            while (alloateInfo.AllocatedQty >= packRatio)
            {
                list.Add(GenerateNewResultData(alloateInfo, CommonMethod.GenerateGUID(), packRatio));
                alloateInfo.AllocatedQty -= packRatio;
            }

            return list;
        }

        private AllocateResultData GenerateNewResultData(AllocateResultData alloateInfo, string caseFlag, decimal allocateQty)
        {
            AllocateResultData allocateResultData = new AllocateResultData();
            // Flag and quantity are set after Extend so these two values are the ones the new line
            // ends with.
            allocateResultData.Extend(alloateInfo);
            allocateResultData.WholeCaseFlag = caseFlag;
            allocateResultData.AllocatedQty = allocateQty;
            return allocateResultData;
        }

        private Dictionary<AllocateResultData, List<AllocateResultData>> SplitByCode()
        {
            Dictionary<AllocateResultData, List<AllocateResultData>> dictionary = new Dictionary<AllocateResultData, List<AllocateResultData>>();

            // Case-level results group by CASE_ID, pallet-level ones by a key made of location and
            // LPN, and every other level gets the empty key.
            foreach (var group in shareData.AllocateResultDatas.GroupBy(n =>
            {
                if (n.PackDetail.PACK_LEVEL == PackageLevel.Case.OrdinalCode())
                {
                    return n.Inv.CASE_ID;
                }
                else if (n.PackDetail.PACK_LEVEL == PackageLevel.Pallet.OrdinalCode())
                {
                    return CommonMethod.GenerateUniqueKey(n.Inv.LOC, n.Inv.LPN_ID);
                }
                return string.Empty;
            }).ToArray())
            {
                // The empty-key group is skipped, which covers results of other pack levels and
                // case-level results whose CASE_ID is null or empty.
                if (!string.IsNullOrEmpty(group.Key) )
                {
                    if (group.First().PackDetail.PACK_LEVEL == PackageLevel.Case.OrdinalCode())
                    {
                        // Case groups get no dictionary entry; their lines are flagged in place
                        // and remain in the result lists.
                        SplitByCase(group.ToList());
                    }
                    else
                    {
                        foreach (var info in SplitByLpn(group.ToList()))
                        {
                            dictionary.Add(info.Key, info.Value);
                        }
                    }
                }
            }

            return dictionary;
        }

        private void SplitByCase(List<AllocateResultData> resultData)
        {
            // One new GUID shared by all results with the same case ID marks them as one whole
            // case.
            string caseFlag = CommonMethod.GenerateGUID();
            foreach (AllocateResultData allocateResultData in resultData)
            {
                allocateResultData.WholeCaseFlag = caseFlag;
            }
        }

        /// <summary>
        /// Every result in the LPN group gets an entry, even one with an empty list, so DoProcess
        /// removes all originals; full cases come from SplitByCaseQty and the remainders are then
        /// combined across results into mixed cases.
        /// </summary>
        private Dictionary<AllocateResultData, List<AllocateResultData>> SplitByLpn(List<AllocateResultData> resultData)
        {
            Dictionary<AllocateResultData, List<AllocateResultData>> dictionary = new Dictionary<AllocateResultData, List<AllocateResultData>>();
            decimal packRatio = GetCasePackDetail().PACK_QTY.Value;

            List<AllocateResultData> unCaseQtyDetails = new List<AllocateResultData>();

            foreach (AllocateResultData allocateResultData in resultData)
            {
                List<AllocateResultData> list = SplitByCaseQty(allocateResultData);
                dictionary.Add(allocateResultData, list);
                if (allocateResultData.AllocatedQty > 0)
                {
                    unCaseQtyDetails.Add(allocateResultData);
                }
            }
            
            // caseQty is the room still left in the case being filled.
            decimal caseQty = packRatio;            
            Dictionary<AllocateResultData, decimal> pendingCaseQtys = new Dictionary<AllocateResultData, decimal>();
            while (unCaseQtyDetails.Count > 0)
            {
                // Remainders are consumed from the end of the list; with a case of 10 and
                // remainders A=4, B=7, B gives 7 and A gives 3 to one case with a shared flag,
                // then A's last 1 is left as a partial tail. A detail is entered in
                // pendingCaseQtys at most once per case, because after each step either the case
                // is flushed or that detail is exhausted and removed.
                AllocateResultData detail = unCaseQtyDetails.Last();
                decimal takenQty = Math.Min(caseQty, detail.AllocatedQty);
                caseQty -= takenQty;
                detail.AllocatedQty -= takenQty;
                pendingCaseQtys.Add(detail, takenQty);
                // The flag is assigned only when a case is completely filled; a partial tail stays
                // in pendingCaseQtys and keeps the source line's flag after the loop.
                if (caseQty == 0M)
                {
                    caseQty = packRatio;
                    string caseFlag = CommonMethod.GenerateGUID();
                    foreach (KeyValuePair<AllocateResultData, decimal> pair in pendingCaseQtys)
                    {
                        AllocateResultData newResultData = GenerateNewResultData(pair.Key, caseFlag, pair.Value);
                        dictionary[pair.Key].Add(newResultData);
                    }
                    pendingCaseQtys.Clear();
                }
                if (detail.AllocatedQty == 0M)
                {
                    unCaseQtyDetails.Remove(detail);
                }
            }
            foreach (KeyValuePair<AllocateResultData, decimal> pair in pendingCaseQtys)
            {
                // The source's AllocatedQty is zero by now, so only the generated line carries the
                // tail quantity.
                dictionary[pair.Key].Add(GenerateNewResultData(pair.Key, pair.Key.WholeCaseFlag, pair.Value));
            }
            return dictionary;
        }
    }
}
