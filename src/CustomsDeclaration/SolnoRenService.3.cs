/*
 * Creates an inventory move that takes whole or partial LPNs to a single target location, and then
 * either confirms or allocates it in one step. Two public entry points pick the target status and
 * hand off to InvMoveCreateAndOneKeyProcess. That method checks the input and the available
 * inventory, loads owner SKU data into the cache, checks zone rules, and builds the move through
 * InvMoveServiceNew. It then takes location and LPN locks, reads the inventory again, and hands
 * the move to the service's confirm or allocate call. SetMoveDtoIsGenWcsTask is used only on the
 * allocate path, and CheckLocIsEnable is a standalone location check.
 */
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModule.CommonServiceInterface;
using Quantum.FrameWorkCore.CommonModule.ProxyClass;
using Quantum.FrameWorkCore.CommonModule.ProxyClass.BasicInfo;
using Quantum.FrameWorkCore.CommonModule.ProxyClass.Locker;
using Quantum.FrameWorkCore.CommonModule.ProxyClass.RF;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Entity.RF;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.LogCenter;
using Quantum.FrameWorkCore.QuantumSession;
using Quantum.FrameWorkCore.UtilityLibrary;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Weixin.ProxyAgent;
using Quantum.Framework;
using SCM.Contract.Common;
using SCM.Contract.TMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Info;
using SCM.WMS7.DTO.NewMob;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Warning;
using SCM.WMS7.Model.Enums.CommonAndTask;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Handlers;
using SCM.WMS7.Service.Common.ManualContract;
using SCM.WMS7.Service.Common.Singleton;
using SCM.WMS7.Service.Common.WMSApi;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Handlers.Rule;
using SCM.WMS7.Service.Inbound.WmsIbRecvHandler;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.Adjust;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Handlers;
using SCM.WMS7.Service.Outbound.Handlers.NGJLPN;
using SCM.WMS7.Service.Outbound.WmsObShipHandler;
using SCM.WMS7.Service.Receiving;
using SCM.WMS7.Service.Replenish;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static Quantum.FrameWorkCore.WebUI.C;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 客户服务类
    /// </summary>
    public partial class SolnoRenService : BaseService
    {




        /// <summary>
        /// Passes the caller's move header, options, UDF settings and hold flag through unchanged,
        /// and asks for the Allocated outcome.
        /// </summary>
        public string InvMoveCreateAndAllocate(string toLoc, List<InvMoveLpnSkuInfoDTO> lpnSkuInfos, string toLpnId, InvMoveDTO invMoveDTO, InvMoveOptions options, UDFSettingDTO udf,bool IsModifyOrderHoldToLoc)
        {
            return InvMoveCreateAndOneKeyProcess(InvMoveStatus.Allocated, toLoc, lpnSkuInfos, toLpnId, invMoveDTO, options, udf,IsModifyOrderHoldToLoc);
        }

        public string InvMoveCreateAndOneKeyConfirm(string toLoc, List<InvMoveLpnSkuInfoDTO> lpnSkuInfos, string toLpnId)
        {
            // Passing null for the header, options and UDF means a default header is built later,
            // and no hold-to-location lock is taken.
            return InvMoveCreateAndOneKeyProcess(InvMoveStatus.Confirmed, toLoc, lpnSkuInfos, toLpnId, null, null, null);
        }

        public string InvMoveCreateAndOneKeyProcess(int status, string toLoc, List<InvMoveLpnSkuInfoDTO> lpnSkuInfos, string toLpnId, InvMoveDTO invMoveDTO, InvMoveOptions options, UDFSettingDTO udf,bool IsModifyOrderHoldToLoc=false)
        {
            // Null or empty input creates nothing and returns null instead of a result string.
            if (lpnSkuInfos == null || lpnSkuInfos.Count == 0) return null;
            CheckLpnDuplicate(lpnSkuInfos);
            // These LPN ids drive both the inventory query and the per-LPN locks taken later.
            var lpnIds = lpnSkuInfos.Select(n => n.LPN_ID).ToArray();
            var coInfosSvc = unity.Resolve<CacheOwnerInfo>();
            var invSvc = unity.Resolve<IInvService>();
            var svc = unity.Resolve<InvMoveServiceNew>();
            CheckToLpnIsEmpty(toLpnId);
            CheckToLocIsEmpty(toLoc);
            // Only rows with available quantity above zero are read, so fully allocated stock on
            // an LPN is left out of every check below.
            var p = CommonMethod.BuildSearchParameters(
                new ConditionItem() { Field = "LPN_ID", Method = QueryMethod.In, Value = lpnIds },
                new ConditionItem() { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
            // Paging is turned off so that every matching row comes back, because the per-LPN
            // checks need the complete set of rows.
            p.PageInfo.IsPaging = false;
            var invs = invSvc.VSearch(p);
            CheckOwnerUnique(invs);
            // Once CheckOwnerUnique has run, the first row's owner stands for all LPNs in the
            // move.
            var ownerid = invs.First().OWNER_ID;
            var skus = new List<string>();
            var list = new List<InvMoveLpnSkuInfoDTO>();
            foreach (var l in lpnSkuInfos)
            {
                var lpnId = l.LPN_ID;
                var tos = l.SKU_INFO_LIST;
                CheckFromLpnRequred(lpnId);
                var fromInvs = invs.Where(n => n.LPN_ID == lpnId).ToList();
                CheckFromInvsLocUnique(lpnId, fromInvs);
                if (tos != null)
                {
                    // Duplicate SKU lines are merged before the quantity check. For example, SKU A
                    // with 3 and SKU A with 2 becomes one line of A with 5.
                    tos = tos.GroupBy(n => n.SKU_ID).Select(n => new InvMoveSkuInfoDTO { SKU_ID = n.Key, MOVE_QTY = n.Sum(m => m.MOVE_QTY) }).ToList();
                }
                var fromSkus = fromInvs.Select(n => n.SKU_ID).Distinct().ToArray();
                // When no SKU list is given, the whole LPN moves, so every SKU found on it counts
                // as a move SKU.
                var moveSkus = tos == null ? fromSkus : tos.Select(n => n.SKU_ID).Distinct().ToArray();
                skus.AddRange(moveSkus);
                CheckSkuMatchLpn(lpnId, fromInvs, moveSkus.ToList());
                CheckMoveQty(lpnId, fromInvs, tos);
                if (tos == null)
                {
                    // In the whole-LPN case the move quantity is INV_QTY summed per SKU, so rows
                    // of SKU B holding 4 and 6 give 10. CheckMoveQty above received null in this
                    // case.
                    tos = fromInvs.GroupBy(n => n.SKU_ID).Select(n => new InvMoveSkuInfoDTO { SKU_ID = n.Key, MOVE_QTY = n.Sum(m => m.INV_QTY) }).ToList();
                }
                foreach (var to in tos)
                {
                    // Each line records its source location, which is compared again once the
                    // locks are held to detect a pallet that has moved.
                    to.LOC = fromInvs.First().LOC;
                }
                list.Add(new InvMoveLpnSkuInfoDTO { LPN_ID = lpnId, SKU_INFO_LIST = tos });
            }
            var largeskus = skus.Distinct().ToArray();
            // The cache is filled once with the distinct SKUs from all LPNs, and the zone checks
            // that follow run over the same owner and SKU set.
            coInfosSvc.AddSkus(ownerid, largeskus);
            coInfosSvc.AddSkuRules(ownerid, largeskus);

            //校验sku是否是一个区域的，检验人员是否有对应区域的权限
            //然后，检验库位的区域和商品的区域是否匹配
            CheckSkuMustSameZone(ownerid, largeskus);
            CheckUserAreaBySkuZone(ownerid, largeskus);
            CheckToLocMatchSkuZone(ownerid, largeskus, toLoc);

            if (invMoveDTO == null)
            {
                invMoveDTO = new InvMoveDTO { ownerid = ownerid, moveTypeSc = "Normal" };
            }
            // The move mode is always set to RFMove, overwriting any value in a header the caller
            // supplied.
            invMoveDTO.moveModeSc = "RFMove";
            if (string.IsNullOrEmpty(invMoveDTO.ownerid))
            {
                invMoveDTO.ownerid = ownerid;
            }
            // The move is planned before any lock is taken. Item1 is the header passed to confirm
            // or allocate, and Item2 goes along with it.
            var result = svc.GenerateByLpn(invMoveDTO, list, new InvKey { LPN_ID = toLpnId, LOC = toLoc }, udf);

            svc.SetOptions(options);
            // The location lock object is always created, but it is only locked when the options
            // ask to hold the target location.
            using (var lock1 = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LocOperationDesc>("LocStatusChange", toLoc))
            {
                if (options != null && options.IsHoldToLoc)
                {
                    lock1.SetWhId(CommonMethod.GetWhGid(unity));
                    lock1.Lock();
                    if (IsModifyOrderHoldToLoc)
                    {
                        // The header is marked as holding the location only when that lock is
                        // actually held and the caller asked for it.
                        result.Item1.IS_ALLOCATE_HOLD_TO_LOC = "Y";
                    }
                }
                // The lock is first taken on the target-location key, then re-initialised and
                // locked once for each LPN, retrying one time.
                using (var lock2 = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>("OneClickInvMove", otherInfoStr: "ToLoc:" + toLoc))
                {
                    lock2.SetWhId(CommonMethod.GetWhGid(unity));
                    lock2.Lock();
                    foreach (var lpn in lpnIds)
                    {
                        lock2.Init("LPN:" + lpn, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        lock2.Lock();
                    }
                    // The inventory rows are read again once the locks are held and checked again,
                    // so the move service works from the current rows.
                    invs = invSvc.VSearch(p);
                    foreach (var l in list)
                    {
                        var fromInvs = invs.Where(n => n.LPN_ID == l.LPN_ID).ToList();
                        CheckFromInvsLocUnique(l.LPN_ID, fromInvs);
                        // If any line's recorded source location differs from the current one, the
                        // move is abandoned because the pallet was moved after planning.
                        if (l.SKU_INFO_LIST.Any(x => x.LOC != fromInvs.First().LOC))
                        {
                            throw new BusinessException(R($"来源托盘[{l.LPN_ID}]货位已变化"));
                        }
                        // Quantities are checked again against the fresh rows, since they may have
                        // dropped while the locks were pending.
                        CheckMoveQty(l.LPN_ID, fromInvs, l.SKU_INFO_LIST);
                    }
                    // The freshly read rows are handed to the service so that it processes the
                    // same snapshot that was just checked.
                    svc.SetInvMoveInvs(invs);
                    // Only Confirmed and Allocated are handled. Any other status throws while
                    // still inside both locks.
                    if (status == InvMoveStatus.Confirmed)
                    {
                        return svc.CreateAndOneClickConfirm(result.Item1, result.Item2);
                    }
                    else if (status == InvMoveStatus.Allocated)
                    {
                        return svc.CreateAndOneClickAllocate(SetMoveDtoIsGenWcsTask(result.Item1), result.Item2);
                    }
                    else
                    {
                        throw new BusinessException(R("移动目前只支持一键分配和一键确认"));
                    }

                }
            }
        }

        /// <summary>
        /// Throws if the location row is missing or IS_ACTIVE is anything other than "Y", and
        /// returns nothing when the location is usable.
        /// </summary>
        public void CheckLocIsEnable(string loc)
        {
            var entity = repo.GetByID<location>(loc);
            if (entity == null)
            {
                throw new BusinessException("货位[" + loc + "],数据不存在或已删除");
            }
            if (entity.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(R("{0}[{1}]未启用"), R("LOC"), entity.LOC));
            }
        }

        public InvMoveEditDTO SetMoveDtoIsGenWcsTask(InvMoveEditDTO dto)
        {
            // The flag is "Y" when the system setting switch is on and "N" otherwise. The same DTO
            // is changed in place and returned.
            dto.IS_GENERATE_DEVICE_TASK = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-Solnoren-10021") ? "Y" : "N"; 
            return dto;
        }

    }
}
