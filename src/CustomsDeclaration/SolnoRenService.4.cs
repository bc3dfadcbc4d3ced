/*
 * Creates inventory moves that carry whole or partial pallets (LPNs) of one owner to a given
 * target location, with the checks those moves need. InvMoveCreateAndAllocate validates each
 * pallet against one batch inventory query and builds a draft move per pallet. It then takes a
 * lock on the target location and one per pallet, reads the inventory again, and re-checks
 * location and quantity. Only after that is each move created as allocated or confirmed. A failing
 * pallet is recorded and logged without stopping the others, and the collected results are reduced
 * to one returned message. The private Check helpers throw BusinessException to reject input, and
 * the zone checks read SKU rules from the owner cache.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.Dynamic.C;
using SCM.WMS7.DTO.Dynamic.I;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile.Input;
using SCM.WMS7.DTO.Mobile.Output;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Wcs接口服务
    /// </summary>
    public partial class SolnoRenService : BaseService
    {
        #region Wcs接口
        /// <summary>
        /// 货位到货位并指定目标货位
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public string InvMoveCreateAndAllocate(string toLoc, string ownerid, List<InvMoveLpnSkuInfoDTO> lpnSkuInfos, int status, DeviceInteractiveTaskRequestDTO DeviceInteractiveTask)
        {
            // The target location is checked before anything else, so a disabled location rejects
            // the whole call before any pallet is looked at.
            CheckLocIsEnable(toLoc);
            List<SyncResult> syncResult = new();
            // Empty or null input returns null, not an empty string.
            if (lpnSkuInfos == null || lpnSkuInfos.Count == 0)
            {
                return null;
            }
            var lpnIds = lpnSkuInfos.Select(n => n.LPN_ID).ToArray();
            var invService = unity.Resolve<IInvService>();
            // One query covers all pallets: rows of the listed LPNs for this owner, at most 9999
            // rows. Rows with zero available quantity are never fetched, so they play no part in
            // any check below.
            var spSearch = CommonMethod.BuildSearchParameters(9999, new ConditionItem
            {
                Field = "LPN_ID",
                Method = QueryMethod.In,
                Value = lpnIds
            },
            new ConditionItem
            {
                Field = "AVAILABLE_QTY",
                Method = QueryMethod.NotEqual,
                Value = 0
            },
            new ConditionItem
            {
                Field = "OWNER_ID",
                Method = QueryMethod.Equal,
                Value = ownerid,
            });
            var allLpnInvs = invService.VSearch(spSearch);
            var cacheOwner = unity.Resolve<CacheOwnerInfo>();
            var invMoveService = unity.Resolve<InvMoveServiceNew>();
            var serviceInv = unity.Resolve<InvService>();
            // IsLocUnique is set on the InvService instance that runs CheckInvenoryLpnUnused for
            // each pallet.
            serviceInv.SetOptions(new InvOptions { IsLocUnique = true });
            // dic maps each pallet that passed the first checks to its draft move header and
            // details. moveSkus keeps the SKU lines used, including their source location, for the
            // re-check under lock.
            Dictionary<string, Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>>> dic = new();
            Dictionary<string, List<InvMoveSkuInfoDTO>> moveSkus = new();
            foreach (var n in lpnSkuInfos)
            {
                var lpnId = n.LPN_ID;
                try
                {
                    var skuInfos = n.SKU_INFO_LIST;
                    // Any exception in this block fails only this pallet. If the same LPN appears
                    // twice, dic.Add throws for the second entry, and it is recorded as a failure.
                    serviceInv.CheckInvenoryLpnUnused(lpnId);
                    CheckFromLpnRequred(lpnId);
                    var invs = allLpnInvs.Where(n => n.LPN_ID == lpnId).ToList();
                    // Guarantees at least one row and a single location, so invs.First().LOC below
                    // is defined.
                    CheckFromInvsLocUnique(lpnId, invs);
                    var allskus = invs.Select(n => n.SKU_ID).Distinct().ToArray();
                    // If no SKU lines were sent, all SKUs on the pallet are used.
                    var skus = skuInfos?.Select(n => n.SKU_ID).Distinct().ToArray() ?? allskus;
                    CheckSkuMatchLpn(lpnId, invs, skus.ToList());
                    // With null skuInfos this requires every fetched row to be fully available, so
                    // a whole-pallet move is refused when any stock on it is reserved.
                    CheckMoveQty(lpnId, invs, skuInfos);
                    // The default lines move each SKU's full INV_QTY. Example: rows of SKU A with
                    // 4 and 6 become one line, A=10.
                    skuInfos ??= invs.GroupBy(n => n.SKU_ID).Select(n => new InvMoveSkuInfoDTO
                    {
                        SKU_ID = n.Key,
                        MOVE_QTY = n.Sum(m => m.INV_QTY)
                    }).ToList();
                    // Each line remembers the pallet's current location, so the second pass can
                    // detect that the pallet moved in between.
                    foreach (var sp in skuInfos)
                    {
                        sp.LOC = invs.First().LOC;
                    }
                    skus = skus.Distinct().ToArray();
                    // The SKUs and their rules are loaded into the owner cache here because the
                    // zone and user-area checks that follow read rules from that cache.
                    cacheOwner.AddSkus(ownerid, skus);
                    cacheOwner.AddSkuRules(ownerid, skus);
                    CheckSkuMustSameZone(ownerid, skus);
                    CheckUserAreaBySkuZone(ownerid, skus);
                    var inv = new InvMoveDTO { ownerid = ownerid, moveTypeSc = "CMV003", moveModeSc = "RFMove", moveReasonSc = "AGVMove" };//移动类型，模式，原因代码
                    var lpnSkus = new List<InvMoveLpnSkuInfoDTO> { new InvMoveLpnSkuInfoDTO { LPN_ID = lpnId, SKU_INFO_LIST = skuInfos } };
                    // The key names this pallet and the requested target location as the move's
                    // destination.
                    var key = new InvKey() { LPN_ID = lpnId, LOC = toLoc };
                    UDFSettingDTO uDFSettingDTO = new UDFSettingDTO { UDF3 = "Y" };
                    // Only the draft header and details are kept here. They are handed to
                    // CreateAndOneClickConfirm or CreateAndOneClickAllocate in the second pass.
                    dic.Add(lpnId, invMoveService.GenerateByLpn(inv, lpnSkus, key, uDFSettingDTO));
                    moveSkus[lpnId] = skuInfos;
                }
                catch (Exception ex)
                {
                    // The failure carries only the exception message. The full exception is logged
                    // with the LPN_ID as context.
                    syncResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogExExt.LogFullException($"LPN_ID:{lpnId}", ex);
                }

            }
            if (dic.Any())
            {
                var allLpnIds = dic.Select(x => x.Key).ToList();
                var scene = "OneClickInvMove";
                var lockConditionStr = $"ToLoc:{toLoc}";
                // The target location is locked with NoWait, and each pallet with RetryOneTimes on
                // the same manager. These Lock calls sit outside the per-pallet try, so a lock
                // exception leaves the method. The locks are held until the using block disposes
                // the manager.
                using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>(scene, null, null,
                     FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, lockConditionStr))
                {
                    lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                    lockManager.Lock();

                    foreach (var lpnId in allLpnIds)
                    {
                        lockConditionStr = $"LPN:{lpnId}";
                        lockManager.Init(null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, lockConditionStr);
                        lockManager.Lock();
                    }
                    // The inventory rows are read again once the locks are held and handed to the
                    // move service, so allocation and confirmation work from the rows checked below.
                    allLpnInvs = invService.VSearch(spSearch);
                    invMoveService.SetInvMoveInvs(allLpnInvs);
                    foreach (var ss in dic)
                    {
                        try
                        {
                            // A pallet whose rows vanished or split across locations since the
                            // first pass fails here.
                            var freshInvs = allLpnInvs.Where(x => x.LPN_ID == ss.Key).ToList();
                            CheckFromInvsLocUnique(ss.Key, freshInvs);
                            var moveSkuInfos = moveSkus[ss.Key];
                            // If any stored line's location differs from the pallet's current
                            // location, the pallet was moved after the first pass.
                            if (moveSkuInfos.Any(x => x.LOC != freshInvs.First().LOC))
                            {
                                throw new BusinessException(C.R($"来源托盘[{ss.Key}]货位已变化"));
                            }
                            // Quantities are checked again against the current AVAILABLE_QTY,
                            // because stock may have been reserved meanwhile.
                            CheckMoveQty(ss.Key, freshInvs, moveSkuInfos);
                            var move = string.Empty;
                            // Only the Confirmed and Allocated statuses create a move. Any other
                            // status fails every pallet that reached this loop.
                            if (status == InvMoveStatus.Confirmed)
                            {
                                move = invMoveService.CreateAndOneClickConfirm(ss.Value.Item1, ss.Value.Item2);
                            }
                            else if (status == InvMoveStatus.Allocated)
                            {
                                // Only the allocate path passes the header through
                                // SetMoveDtoIsGenWcsTask before creation.
                                move = invMoveService.CreateAndOneClickAllocate(SetMoveDtoIsGenWcsTask(ss.Value.Item1), ss.Value.Item2);
                            }
                            else
                            {
                                throw new BusinessException(C.R("移动目前只支持一键分配和一键确认"));
                            }
                            // Each success adds one Y result, so every input pallet ends with
                            // exactly one result, Y or N.
                            syncResult.Add(new SyncResult { IS_OK = "Y" });
                            LogEx.LogInfo($"{C.R($"LPN_ID:{ss.Key}生成移动单{move}成功")}");
                        }
                        catch (Exception ex)
                        {
                            syncResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                            LogExExt.LogError(ex);
                        }
                    }
                }
            }
            // For a single pallet the result is its error message, or null when it succeeded.
            if (lpnSkuInfos.Count == 1)
            {
                return syncResult.FirstOrDefault(x => x.IS_OK == "N")?.ERROR_MSG;
            }
            else
            {
                // Some pallets succeeded and some failed. The message carries the log transaction
                // id instead of the individual errors.
                if (syncResult.Count > 0)
                {
                    if (syncResult.Any(x => x.IS_OK == "Y"))
                    {
                        if (syncResult.Any(x => x.IS_OK == "N"))
                        {
                            return C.R($"因存在部分库存不可移动未产生移动单,日志id:{LogEx.GetTransactionId()}");
                        }
                    }
                }

                // This is reached with an N result only when no pallet succeeded.
                if (syncResult.Count > 0)
                {
                    if (syncResult.FirstOrDefault(x => x.IS_OK == "N") != null)
                    {
                        return C.R($"因存在库存不可移动未产生移动单,日志id:{LogEx.GetTransactionId()}");
                    }
                }
            }
            // All pallets succeeded.
            return string.Empty;
        }
        /// <summary>
        /// Rejects input that lists the same LPN more than once. Example: LPNs P1, P1, P2 give 2
        /// distinct ids for 3 entries.
        /// </summary>
        private void CheckLpnDuplicate(List<InvMoveLpnSkuInfoDTO> lpnSkuInfos)
        {
            if (lpnSkuInfos.Select(n => n.LPN_ID).Distinct().Count() < lpnSkuInfos.Count)
            {
                throw new BusinessException(C.R("来源托盘重复"));
            }
        }
        /// <summary>
        /// Requires exactly one owner. An empty list gives zero owners and is rejected too.
        /// </summary>
        private void CheckOwnerUnique(List<vinventory> allLpnInvs)
        {
            var owners = allLpnInvs.Select(n => n.OWNER_ID).Distinct().ToArray();
            if (owners.Length != 1)
            {
                throw new BusinessException(C.R($"来源托盘{C.R("OWNER_ID")}[{owners.Plain()}]不一致!"));
            }
        }
        /// <summary>
        /// Without SKU lines, any SKU holding a row with INV_QTY different from AVAILABLE_QTY
        /// blocks the move. With lines, each MOVE_QTY must be positive and at most that SKU's
        /// summed AVAILABLE_QTY.
        /// </summary>
        private void CheckMoveQty(string lpnId, List<vinventory> invs, List<InvMoveSkuInfoDTO> skuInfos)
        {
            if (skuInfos == null)
            {
                var invSkuIds = invs.Where(n => n.INV_QTY != n.AVAILABLE_QTY).Select(n => n.SKU_ID).Distinct().ToArray();
                if (invSkuIds.Length > 0)
                {
                    throw new BusinessException(C.R($"来源托盘[{lpnId}]中{C.R("SKU_ID")}[{invSkuIds.Plain()}]库存被占用,无法移动!"));
                }
                return;
            }
            var query = invs.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var n in skuInfos)
            {
                if (n.MOVE_QTY <= 0)
                {
                    throw new BusinessException(C.R($"{C.R("SKU_ID")}[{n.SKU_ID}]移动数量必须大于0"));
                }
                // A SKU not on the pallet counts as 0 available. Example: rows of A with 5 and 3
                // allow A up to 8, and MOVE_QTY 10 throws.
                var skuQty = !query.ContainsKey(n.SKU_ID) ? 0 : query[n.SKU_ID].Sum(n => n.AVAILABLE_QTY) ?? 0;
                if (n.MOVE_QTY > skuQty)
                {
                    throw new BusinessException(C.R($"{C.R("SKU_ID")}[{n.SKU_ID}]移动数量[{n.MOVE_QTY}]大于库存可用数量[{skuQty}]"));
                }
            }
        }
        /// <summary>
        /// A null or empty SKU list passes unchecked.
        /// </summary>
        private void CheckSkuMatchLpn(string lpnId, List<vinventory> invs, List<string> skuIds)
        {
            if (skuIds == null || skuIds.Count == 0)
            {
                return;
            }
            var invSkuIds = invs.Select(n => n.SKU_ID).Distinct();
            // Lists requested SKUs with no inventory row on the pallet. Example: requested A, B on
            // a pallet holding only A gives B.
            var notHaveSkus = skuIds.Except(invSkuIds).ToArray();
            if (notHaveSkus.Length > 0)
            {
                throw new BusinessException(C.R($"来源托盘[{lpnId}]不存在{C.R("SKU_ID")}[{notHaveSkus.Plain()}]"));
            }
        }
        /// <summary>
        /// Both conditions throw, so callers may read the first row's LOC afterwards.
        /// </summary>
        private void CheckFromInvsLocUnique(string lpnId, List<vinventory> invs)
        {
            if (invs.Count == 0)
            {
                throw new BusinessException(C.R($"来源托盘[{lpnId}]没有库存"));
            }
            if (invs.Select(n => n.LOC).Distinct().Count() != 1)
            {
                throw new BusinessException(C.R($"来源托盘[{lpnId}]存在于多个货位中"));
            }
        }
        /// <summary>
        /// An empty or null toLoc is taken as the area having no free location.
        /// </summary>
        private void CheckAreaHasEmptyLoc(string areaId, string toLoc)
        {
            if (string.IsNullOrEmpty(toLoc))
            {
                throw new BusinessException(C.R($"区域[{areaId}]没有空货位可用"));
            }
        }
        /// <summary>The target pallet, when given, must hold no stock (as CheckToLocIsEmpty checks the location).</summary>
        private void CheckToLpnIsEmpty(string toLpnId)
        {
            if (string.IsNullOrEmpty(toLpnId))
            {
                return;
            }
            // One row for the LPN is enough to decide, so the search asks for a page size of 1.
            if (unity.Resolve<IInvService>().Search(CommonMethod.BuildSearchParameters(1, new ConditionItem
            {
                Field = "LPN_ID",
                Value = toLpnId,
            })).Count > 0)
            {
                throw new BusinessException(C.R($"{C.R("TO_LPN_ID")}[{toLpnId}]不是空托盘"));
            }
        }

        /// <summary>The zones (sku_rule.ZONE_ID, read from the owner cache) of the SKUs must be one zone.</summary>
        private void CheckSkuMustSameZone(string ownerId, string[] skuIds)
        {
            // SKUs without a zone are ignored, so they never cause a mismatch.
            var zoneIds = GetSkuZoneIds(ownerId, skuIds);
            if (zoneIds.Length > 1)
            {
                throw new BusinessException(C.R($"{C.R("SKU_ID")}[{skuIds.Plain()}]{C.R("ZONE_ID")}[{zoneIds.Plain()}]不一致"));
            }
        }

        /// <summary>The receipt's SKU: the current user must hold the area of its zone.</summary>
        private void CheckUserAreaBySkuZone(receipt receiptModel, string skuId)
        {
            // Without a receipt nothing is checked. Otherwise the SKU's rule is cached before the
            // check reads it.
            if (receiptModel == null)
            {
                return;
            }
            unity.Resolve<CacheOwnerInfo>().AddSkuRules(receiptModel.OWNER_ID, new[] { skuId });
            CheckUserAreaBySkuZone(receiptModel.OWNER_ID, new[] { skuId });
        }

        /// <summary>The current user must hold (user_area) the area (zone.AREA_ID) of every zone of the SKUs.</summary>
        private void CheckUserAreaBySkuZone(string ownerId, string[] skuIds)
        {
            // If none of the SKUs has a zone, no area right is required.
            var zoneIds = GetSkuZoneIds(ownerId, skuIds);
            if (zoneIds.Length == 0)
            {
                return;
            }
            // Zones without an AREA_ID add no requirement.
            var areaIds = repo.GetByQuery<SCM.WMS7.Model.Models.zone>(z => zoneIds.Contains(z.ZONE_ID))
                .Select(z => z.AREA_ID).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToArray();
            // Every area of the SKUs' zones must appear in the user's user_area rows. Example:
            // areas X and Y with the user holding only X fails naming Y.
            var userId = LoginUser?.UserID;
            var userAreaIds = repo.GetByQuery<user_area>(u => u.USER_ID == userId).Select(u => u.AREA_ID).ToList();
            var missing = areaIds.Except(userAreaIds).ToArray();
            if (missing.Length > 0)
            {
                throw new BusinessException(C.R($"{C.R("USER_ID")}[{userId}]没有{C.R("AREA_ID")}[{missing.Plain()}]的权限"));
            }
        }

        /// <summary>The target location's zone must be the SKUs' zone (when the SKUs have one).</summary>
        private void CheckToLocMatchSkuZone(string ownerId, string[] skuIds, string toLoc)
        {
            var zoneIds = GetSkuZoneIds(ownerId, skuIds);
            if (zoneIds.Length == 0 || string.IsNullOrEmpty(toLoc))
            {
                return;
            }
            // An unknown location yields a null zone, which never matches the non-empty SKU zones,
            // so it is rejected.
            var locZoneId = repo.GetByID<location>(toLoc)?.ZONE_ID;
            if (!zoneIds.Contains(locZoneId))
            {
                throw new BusinessException(C.R($"{C.R("LOC")}[{toLoc}]{C.R("ZONE_ID")}[{locZoneId}]与{C.R("SKU_ID")}{C.R("ZONE_ID")}[{zoneIds.Plain()}]不匹配"));
            }
        }

        /// <summary>The distinct non-empty zones of the SKUs' rules, from the owner cache.</summary>
        private string[] GetSkuZoneIds(string ownerId, string[] skuIds)
        {
            // A null rule is skipped, and empty zones are dropped before the ids are
            // de-duplicated.
            return unity.Resolve<CacheOwnerInfo>().GetSkuRules(ownerId, skuIds)
                .Select(n => n?.ZONE_ID).Where(z => !string.IsNullOrEmpty(z)).Distinct().ToArray();
        }

        /// <summary>
        /// The LPN is normalised with GetRealString before the emptiness test.
        /// </summary>
        private void CheckFromLpnRequred(string lpnId)
        {
            if (string.IsNullOrEmpty(CommonMethod.GetRealString(lpnId)))
            {
                throw new BusinessException(C.R($"{C.R("LPN_ID")}不能为空"));
            }
        }
        #endregion
    }
}
