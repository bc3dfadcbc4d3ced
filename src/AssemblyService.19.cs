/*
 * Allocates inventory to the component (BOM) lines of an assembly order and supports related order
 * operations. Component SKUs that resolve an allocate rule go through the shared outbound
 * allocation routine, which returns candidate inventory for each rule detail. The remaining SKUs
 * draw directly from the owner's available inventory. Both paths count the inventory matches they
 * produce, request that many pick-batch numbers in one call, and then pass each BOM line its own
 * consecutive slice to GeneratePickDetails, Allocate and UpdateDetail. Rule lookup falls back from
 * the order to the SKU to the owner, and the batch operations process each order independently,
 * reporting success or an error for each id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Enum = SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        /// <summary>
        /// Allocation is refused as soon as the order's related data holds any stock-up lines; the
        /// message says stock-up details already exist and allocation is not allowed.
        /// </summary>
        private void CheckExistStockup()
        {
            if (!relatedData.GetStockups().IsEmpty())
            {
                throw new BusinessException("已存在备货明细不允许进行分配".R());
            }
        }

        #region 纯Rule分配，没有指定批次或者Rule为空
        /// <summary>
        /// Handles the SKU groups that resolved an allocate rule. skuRuleDic must hold a rule id
        /// for every key of skuHasRuleGrps, or its indexer throws KeyNotFoundException. Matches for
        /// all groups are collected first so that pick-batch numbers can be requested once for the
        /// total count.
        /// </summary>
        private void ProcessRuleAllocate(Dictionary<string, List<assembly_bom_detail>> skuHasRuleGrps, Dictionary<string, string> skuRuleDic)
        {
            if (skuHasRuleGrps == null || !skuHasRuleGrps.Any())
                return;

            // Maps each BOM line to its matched inventory keys and quantities; the first loop
            // fills it and the second loop consumes it.
            Dictionary<assembly_bom_detail, Dictionary<InvKey, decimal>> skuAllocateDic = new Dictionary<assembly_bom_detail, Dictionary<InvKey, decimal>>();
            var pickCnt = 0;//记录生成的拣货批次数量
            foreach (var skuGrp in skuHasRuleGrps)
            {
                var ruleId = skuRuleDic[skuGrp.Key];
                // The rule runs once per SKU group, with only the group's first BOM line passed
                // in. The result is read as a map from rule detail to a string that
                // GetDataObjectList turns into inventory rows; a null or empty result leaves all
                // of the group's lines unallocated.
                var successAllocateDic = _outboundcommonMethod.PublicAllocateFunc(ruleId, skuGrp.Value.First(), 0, _unity, _unitofWork, LoginUser.UserID, null, null, string.Empty, "Allocate") as Dictionary<allocate_rule_detail, string>;
                if (successAllocateDic == null || !successAllocateDic.Any())
                    continue;

                // Open quantity for the whole SKU group: ordered minus allocated, picked and
                // assembled, summed over its lines.
                decimal? needAllocateQty = skuGrp.Value.Sum(p => p.ASSEMBLY_BOM_QTY - p.ALLOCATED_QTY - p.PICKED_QTY - p.ASSEMBLED_QTY);

                List<vinventory> vinvList = new List<vinventory>();
                foreach (var ruleDetailAndInvList in successAllocateDic)
                {
                    var invList = CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, ruleDetailAndInvList.Value);

                    if (invList == null || !invList.Any())
                        continue;

                    // Keys (LPN, case, lot, location) of rows already taken for earlier rule
                    // details, so a later rule detail cannot contribute the same stock row twice.
                    List<string> usedInvList = vinvList.Select(p => CommonMethod.GenerateUniqueKey(p.LPN_ID, p.CASE_ID, p.LOT, p.LOC)).Distinct().ToList();

                    var detailInvList = OrganizationInvList(invList, ref needAllocateQty, usedInvList);

                    vinvList.AddRange(detailInvList);

                    // OrganizationInvList lowers needAllocateQty by ref, so later rule details are
                    // consulted only while demand remains.
                    if (needAllocateQty <= 0)
                        break;
                }

                if (vinvList == null || !vinvList.Any())
                    continue;

                // Every line of the group is matched against the same pooled vinvList gathered
                // across the rule details.
                foreach (var item in skuGrp.Value)
                {
                    //该配件剩余需要分配的数量
                    decimal needAllocateSkuQty = CommonMethod.GetDecReduce(item.ASSEMBLY_BOM_QTY, item.ALLOCATED_QTY, item.PICKED_QTY, item.ASSEMBLED_QTY);

                    Dictionary<InvKey, decimal> dicInvs = MatchInventory(needAllocateSkuQty, vinvList);
                    // pickCnt must equal the total number of matched entries, because the second
                    // loop consumes one pick-batch number per entry.
                    pickCnt += dicInvs.Count;
                    skuAllocateDic.Add(item, dicInvs);
                }
            }

            // 组拣货批次号
            var pickNum = _unity.Resolve<NextNumGenService>().GenNextNumStr("ASSEMBLY_PICK_DETAIL", pickCnt, null, CommonMethod.GetCurrentWhConfig(_unity));

            // Each BOM line takes the next skuInvDicAll.Count numbers from pickNum. For example,
            // with 3 matches for line A and 2 for line B, pickCnt is 5, so A gets Skip(0).Take(3)
            // and B gets Skip(3).Take(2). This relies on re-enumerating skuAllocateDic with the
            // same counts that were summed into pickCnt.
            var skuNum = 0;//记录sku的批次数量
            foreach (var item in skuAllocateDic)
            {
                var bomDetail = item.Key;
                var skuInvDicAll = item.Value;

                //获取配单信息
                var shippingPickDetail = GeneratePickDetails(bomDetail, skuInvDicAll);

                //生成配单信息
                var pickDetailList = Allocate(bomDetail, shippingPickDetail, pickNum.Skip(skuNum).Take(skuInvDicAll.Count).ToList());

                // The offset must advance after each line so the next line's slice does not reuse
                // numbers.
                skuNum += skuInvDicAll.Count;
                //更新单据信息
                UpdateDetail(bomDetail, pickDetailList);
            }
        }

        #endregion

        #region 组织库存
        /// <summary>
        /// 组织库存
        /// </summary>
        /// <param name="invList"></param>
        /// <param name="totalNeedAllocateQty"></param>
        /// <param name="usedInvList"></param>
        /// <returns></returns>
        private List<vinventory> OrganizationInvList(List<vinventory> invList, ref decimal? totalNeedAllocateQty, List<string> usedInvList)
        {
            // Rows whose unique key is already in usedInvList are dropped; if none remain, the
            // empty list is returned and the caller adds nothing.
            List<vinventory> vinvList = invList.Where(p => !usedInvList.Contains(CommonMethod.GenerateUniqueKey(p.LPN_ID, p.CASE_ID, p.LOT, p.LOC)))?.ToList();

            if (vinvList == null || !vinvList.Any())
                return vinvList;

            var needVinvList = new List<vinventory>();
            // Rows are taken in the given order until demand is covered, and the last row is kept
            // whole even if it exceeds what is left. Example: need 10 with available 4, 5, 3
            // leaves 6, then 1; the 3-row exceeds 1, so the remainder becomes 0 and all three rows
            // are returned.
            foreach (var inv in vinvList)
            {
                // Clamps the remainder to 0 instead of letting it go negative, so the caller's
                // needAllocateQty ends at exactly 0 once demand is met.
                if (inv.AVAILABLE_QTY > totalNeedAllocateQty)
                    totalNeedAllocateQty = 0;
                else
                    totalNeedAllocateQty -= inv.AVAILABLE_QTY;
                needVinvList.Add(inv);
                if (totalNeedAllocateQty <= 0)
                    break;
            }

            return needVinvList;
        }

        #endregion

        #region 分配rule没指定库存时

        /// <summary>
        /// Handles SKU groups without a rule by matching their lines directly against the order
        /// owner's stock.
        /// </summary>
        private void ProcessNoRuleAllocate(Dictionary<string, List<assembly_bom_detail>> skuNoRuleGrps)
        {
            if (skuNoRuleGrps == null || !skuNoRuleGrps.Any())
                return;
            var vinvList = _unitofWork.DataContext.vinventory.AsNoTracking();

            // One query loads all stock with available quantity above zero for the order's owner
            // and the requested SKUs, grouped into a list per SKU; the rows are read untracked.
            var skuInvDic = vinvList.Where(n => n.OWNER_ID == _assemblyOrder.OWNER_ID && skuNoRuleGrps.Keys.Contains(n.SKU_ID) && n.AVAILABLE_QTY > 0).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());

            Dictionary<assembly_bom_detail, Dictionary<InvKey, decimal>> skuAllocateDic = new Dictionary<assembly_bom_detail, Dictionary<InvKey, decimal>>();
            var pickCnt = 0;//记录生成的拣货批次，给拣货批次获取生成分配批次号的表达式
            foreach (var skuGrp in skuNoRuleGrps)
            {
                // SKUs with no available stock are skipped, which leaves their lines unallocated.
                if (!skuInvDic.TryGetValue(skuGrp.Key, out var invList))
                    continue;

                foreach (var item in skuGrp.Value)
                {
                    //该配件剩余需要分配的数量
                    decimal needAllocateSkuQty = CommonMethod.GetDecReduce(item.ASSEMBLY_BOM_QTY, item.ALLOCATED_QTY, item.PICKED_QTY, item.ASSEMBLED_QTY);

                    // Every line of the same SKU is matched against that SKU's full invList.
                    Dictionary<InvKey, decimal> dicInvs = MatchInventory(needAllocateSkuQty, invList);
                    pickCnt += dicInvs.Count;
                    skuAllocateDic.Add(item, dicInvs);
                }
            }

            // 组拣货批次号
            var pickNum = _unity.Resolve<NextNumGenService>().GenNextNumStr("ASSEMBLY_PICK_DETAIL", pickCnt, null, CommonMethod.GetCurrentWhConfig(_unity));

            // Same numbering scheme as the rule path: each line consumes skuInvDicAll.Count
            // numbers, starting where the previous line stopped.
            var skuNum = 0;//记录sku的批次数量
            foreach (var item in skuAllocateDic)
            {
                var bomDetail = item.Key;
                var skuInvDicAll = item.Value;

                //获取配单信息
                var shippingPickDetail = GeneratePickDetails(bomDetail, skuInvDicAll);

                //生成配单信息
                var pickDetailList = Allocate(bomDetail, shippingPickDetail, pickNum.Skip(skuNum).Take(skuInvDicAll.Count).ToList());

                skuNum += skuInvDicAll.Count;
                //更新单据信息
                UpdateDetail(bomDetail, pickDetailList);
            }
        }

        #endregion

        #region 获取配件的规则
        /// <summary>
        /// 获取配件的规则(先获取单据，再到商品-》商品组获取)
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetSkuRuleDictionary(string ownerId, List<string> skuIds)
        {
            // Loads all the SKUs into the owner cache in one call before the per-SKU lookups in
            // GetAllocateRuleId read it.
            _cacheOwnerInfo.AddSkus(ownerId, skuIds.ToArray());

            Dictionary<string, string> dic = new Dictionary<string, string>();
            foreach (var skuId in skuIds)
            {
                var ruleId = GetAllocateRuleId(ownerId, skuId);

                // SKUs with no rule at any level are left out, and ProcessRuleAllocate indexes
                // skuRuleDic only by SKU. A repeated SKU id that has a rule would make Add throw
                // ArgumentException.
                if (!string.IsNullOrEmpty(ruleId))
                {
                    dic.Add(skuId, ruleId);
                }
            }

            return dic;
        }
        #endregion

        #region 生成库存锁定表
        /// <summary>
        /// 生成库存锁定表
        /// </summary>
        /// <param name="assemblyPickDetailList"></param>
        private void ProcessAllocateInv(List<assembly_pick_detail> assemblyPickDetailList)
        {
            if (assemblyPickDetailList == null || !assemblyPickDetailList.Any())
                return;

            // For each pick line, a shipping_pick_detail is built only to carry the source and
            // target location, LPN, case and lot fields to the inventory procedure. That procedure
            // is called with the Allocate operation type and the line's allocated quantity.
            foreach (var pickDetail in assemblyPickDetailList)
            {
                var invDto = new shipping_pick_detail();
                invDto.OWNER_ID = pickDetail.OWNER_ID;
                invDto.SKU_OWNER_ID = pickDetail.SKU_OWNER_ID;
                invDto.SKU_ID = pickDetail.SKU_ID;
                invDto.LOT = pickDetail.LOT;
                invDto.KEY_LOT = pickDetail.KEY_LOT;
                invDto.LOC = pickDetail.LOC;
                invDto.LPN_ID = pickDetail.LPN_ID;
                invDto.CASE_ID = pickDetail.CASE_ID;
                invDto.TO_LOC = pickDetail.TO_LOC;
                invDto.TO_LPN_ID = pickDetail.TO_LPN_ID;
                invDto.TO_CASE_ID = pickDetail.TO_CASE_ID;
                invDto.UPDATED_BY = _user.UserID;

                _invTransRecord.ExecuteSpInventory(_unitofWork, invDto, "shipping_pick_detail", "N", Enum.InvOperationType.Allocate, Convert.ToDecimal(pickDetail.ALLOCATED_QTY));
            }
        }
        #endregion

        #region 获取分配的规则
        /// <summary>
        /// 获取分配的规则
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        private string GetAllocateRuleId(string ownerId, string skuId)
        {
            // Precedence: a rule on the assembly order applies to every SKU; otherwise the SKU's
            // cached rule is used; otherwise the owner's rule, which may be null and then causes
            // the SKU to be omitted.
            if (!string.IsNullOrEmpty(_assemblyOrder.ALLOCATE_RULE_ID))
                return _assemblyOrder.ALLOCATE_RULE_ID;

            var skuRule = _cacheOwnerInfo.GetSkuRule(ownerId, skuId);

            if (!string.IsNullOrEmpty(skuRule?.ALLOCATE_RULE_ID))
                return skuRule?.ALLOCATE_RULE_ID;

            return _cacheOwnerInfo.GetOwner(ownerId, false)?.ALLOCATE_RULE_ID;
        }
        #endregion

        #region 检查部件明细:如果长度为0  则报『无符合条件可分配的数据,请检查!』
        /// <summary>
        /// 检查部件明细:如果长度为0  则报『无符合条件可分配的数据,请检查!』
        /// </summary>
        /// <param name="bomDetailList"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckAvailableDetail(List<assembly_bom_detail> bomDetailList)
        {
            // Null and empty lists both raise the error; the message says no data is eligible for
            // allocation.
            if (bomDetailList == null || !bomDetailList.Any())
            {
                //无符合条件可分配的数据,请检查!
                throw new BusinessException("无符合条件可分配的数据,请检查!".R());
            }
        }
        #endregion

        /// <summary>
        /// Reopens orders one at a time, and each order is initialised and committed on its own. A
        /// failure resets the unit of work, records the message and continues with the next id.
        /// </summary>
        public List<SyncResult> CancelCloseOrder(List<string> assemblyIdList)
        {
            List<SyncResult> results = new List<SyncResult>();
            foreach (var assemblyId in assemblyIdList)
            {
                SyncResult result = new SyncResult { IS_OK = "N", DATA_ID = assemblyId };
                try
                {
                    Init(assemblyId);
                    CheckExist();
                    _isCheckStatusLegal = false;
                    CheckOrderStatus(Enum.AssemblyOrderStatus.Closed);
                    // The order returns to Putaway only if the putaway step has a real end date
                    // (not null and not DateTime.MinValue); otherwise it returns to the assembly
                    // status.
                    var putawayStatus = AssemblyStatusList.FirstOrDefault(p => p.STATUS == Enum.AssemblyOrderStatus.Putaway && p.EXECUTE_E_DATE != null && p.EXECUTE_E_DATE != DateTime.MinValue);
                    if (putawayStatus != null)
                        UpdateOrderStatus(Enum.AssemblyOrderStatus.Putaway, true);
                    else
                        UpdateOrderStatus(Enum.AssemblyOrderStatus.Assemlby, true);

                    // The Closed status row is kept, but its begin and end dates are cleared and
                    // saved in the same Commit as the status update.
                    var closeStatus = AssemblyStatusList.FirstOrDefault(p => p.STATUS == Enum.AssemblyOrderStatus.Closed);
                    closeStatus.EXECUTE_B_DATE = null;
                    closeStatus.EXECUTE_E_DATE = null;
                    this.AutoFillModelData(closeStatus);
                    _repo.Update(closeStatus);
                    _unitofWork.Commit();
                    result.IS_OK = "Y";
                }
                catch (Exception e)
                {
                    _unitofWork.Reset();
                    result.ERROR_MSG = e.Message;
                }
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// 出库分配
        /// </summary>
        /// <param name="assemblyIdList"></param>
        /// <returns></returns>
        public List<SyncResult> AssemblyAutoAllocate(List<string> assemblyIdList)
        {
            // Each order runs in its own ReadCommitted transaction, so a failure rolls back only
            // that order's allocation work.
            List<SyncResult> results = new List<SyncResult>();
            foreach (var assemblyId in assemblyIdList)
            {
                SyncResult result = new SyncResult { IS_OK = "N", DATA_ID = assemblyId };
                using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        AutoAllocate(assemblyId);
                        tran.Commit();
                        result.IS_OK = "Y";
                    }
                    catch (Exception e)
                    {
                        // On failure, the unit of work is reset and the transaction rolled back
                        // before the error text is stored; the loop then moves on to the next id.
                        _unitofWork.Reset();
                        tran.Rollback();
                        result.ERROR_MSG = e.Message;
                    }
                }
                results.Add(result);
            }
            return results;

        }
        #region 接口实现
        /// <summary>
        /// A null argument leaves the previously stored attributes unchanged; otherwise a new DTO
        /// filled through Extend is stored instead of the caller's instance.
        /// </summary>
        public void SetLotAttribute(LotAttributeEditDTO lotAttr)
        {
            if (lotAttr == null)
                return;
            var lotAttributeDto = new LotAttributeEditDTO();
            lotAttributeDto.Extend(lotAttr);
            _lotAttributeDto = lotAttributeDto;
        }
        public void SetSkuIsNoReceiving(bool isNoReceiving)
        {
            this._isNoReceiving = isNoReceiving;
        }

        /// <summary>
        /// 查询装配明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<AssemblySerialDetailQueryDTO> SearchAssemblySerialDetails(SearchParameters seachParameters)
        {
            // Delegates to the generic query helper, which runs the search parameters against
            // assembly_serial_detail and maps the rows to AssemblySerialDetailQueryDTO.
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<assembly_serial_detail, AssemblySerialDetailQueryDTO>(seachParameters, "", null, "PC");
        }
        #endregion
    }
}
