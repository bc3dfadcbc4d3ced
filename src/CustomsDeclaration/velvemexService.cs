/*
 * Warehouse operations run on one shared repository and unit of work, which the constructor
 * resolves from the work context. The operations are a one-click pallet move that validates, locks
 * and then creates plus allocates or confirms a move, an edit of pick-detail UDFs, a move-order
 * search, putaway grid-port assignment driven by QC results, count-task listing filtered by user
 * licence and ordered by priority, an aggregated pick query, and sku_rule zone updates after
 * receiving. Writing methods change loaded entities and then call unitofWork.Commit once at the
 * end. SKU rule lookups through the owner cache only work after AddSkus/AddSkuRules has loaded
 * that owner's SKUs. The count-task query reads UserLisenseOption and IsUseUserAuth, so callers
 * set them before calling it.
 */
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Attachment;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Setting;
using SCM.WMS7.Model.Models;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Nav.NavMain;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Outbound;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.Contract.WebApi;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum.Locale;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.UserLisence;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query.Statement;
using SCM.WMS7.Model.TMSModels;
using SCM.WMS7.Service.Common.Processor.Engine;
using SCM.WMS7.Service.Common.UserAuthority;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.WHTransfer;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 自定义业务
    /// </summary>
    public partial class velvemexService : BaseService
    {
        #region [property]
        /// <summary>
        /// Work context used as the service locator; the constructor and several methods resolve
        /// collaborators from it on demand.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Shared repository for every read and entity update here; changes made through it persist
        /// only when unitofWork.Commit runs.
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// Unit of work whose Commit persists the entity changes made through repo; each writing
        /// method commits once after all its updates.
        /// </summary>
        Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitofWork;
        private InboundCommonMethod _inboundCommond = null;
        private InboundFunction _inboundfunction = null;
        /// <summary>
        /// Per-owner SKU and SKU-rule cache; GetSkuRule(s) reads only what AddSkus/AddSkuRules has
        /// loaded for that owner beforehand.
        /// </summary>
        private CacheOwnerInfo _cacheOwnerInfo;
        private InboundInfoService _inboundInfoService = null;


        /// <summary>
        /// 当前操作人
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            // Re-read on every access rather than cached, so each use reflects the session's user
            // at that moment.
            get
            {
                return Common.Utility.GetLoginUser();
            }
        }
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel = null;

        /// <summary>
        /// Resolves every collaborator once up front; the fields are then shared by all methods of
        /// this instance.
        /// </summary>
        public velvemexService(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            _inboundCommond = unity.Resolve<InboundCommonMethod>();
            _inboundfunction = unity.Resolve<InboundFunction>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _inboundInfoService = unity.Resolve<InboundInfoService>();
            _whModel = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
        }
        #endregion [property]

        #region 库存修正

        #region 库存修正-移动单创建、分配、确认

        /// <summary>
        /// 移动整托-建单、分配、确认
        /// </summary>
        /// <returns></returns>
        public string InvMoveCreateAndOneKeyProcess(int status, string toLoc, List<InvMoveLpnSkuInfoDTO> lpnSkuInfos, string toLpnId, InvMoveDTO invMoveDTO, Inv.InvMoveOptions options, UDFSettingDTO udf)
        {
            #region 校验

            // A null or empty pallet list returns null before any check, lock or write, so callers
            // must handle a null result.
            if (lpnSkuInfos == null || lpnSkuInfos.Count == 0)
            {
                return null;
            }
            //同一LPN不允许重复
            CheckLpnDuplicate(lpnSkuInfos);
            // Source pallet ids are kept for both the inventory IN query and the per-pallet locks
            // taken later.
            var lpnIds = lpnSkuInfos.Select(n => n.LPN_ID).ToArray();
            // Resolved locally for this call; the SKUs and rules added through it below feed the
            // zone checks that follow.
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var invService = unity.Resolve<IInvService>();
            var invMoveService = unity.Resolve<Inv.InvMoveServiceNew>();
            #endregion 校验

            //查询对应的库存
            CheckToLpnIsEmpty(toLpnId);
            CheckToLocIsEmpty(toLoc);

            // One IN condition over all source pallets; paging is switched off next so every
            // matching inventory row comes back whatever the page size.
            var search = CommonMethod.BuildSearchParameters(new ConditionItem()
            {
                Field = "LPN_ID",
                Method = QueryMethod.In,
                Value = lpnIds
            });
            search.PageInfo.IsPaging = false;
            var allLpnInvs = invService.VSearch(search);
            // Also fails when no inventory row was found, because zero distinct owners is not
            // exactly one.
            CheckOwnerUnique(allLpnInvs);

            // May rewrite toLoc: with no target given, the pallets' single shared location becomes
            // the target (pallets at L1 and L2 with no target throw).
            CheckFormLocAndToLoc(allLpnInvs.Select(s => s.LOC).Distinct().ToList(), ref toLoc);
            // First cannot fail here, because the owner check above guarantees at least one row.
            var ownerId = allLpnInvs.First().OWNER_ID;
            //顺便查出所有的SKU_ID
            List<string> skuIds = new List<string>();
            var inputLpnSkuInfos = new List<InvMoveLpnSkuInfoDTO>();
            foreach (var item in lpnSkuInfos)
            {
                var lpnId = item.LPN_ID;
                var skuInfos = item.SKU_INFO_LIST;

                // Blank pallet ids are only rejected inside the loop, after they were already part
                // of the IN query.
                CheckFromLpnRequred(lpnId);
                var invs = allLpnInvs.Where(n => n.LPN_ID == lpnId).ToList();
                //行级的库存货位不相同的话，卡板校验不通过
                CheckFromInvsLocUnique(lpnId, invs);
                if (skuInfos != null)
                {
                    // Merges repeated SKU lines of one pallet: SKU A with 3 and SKU A with 2
                    // becomes a single line for A moving 5.
                    skuInfos = skuInfos.GroupBy(n => n.SKU_ID).Select(n => new InvMoveSkuInfoDTO()
                    {
                        SKU_ID = n.Key,
                        MOVE_QTY = n.Sum(m => m.MOVE_QTY)
                    }).ToList();
                }

                var InputSKusIds = invs.Select(n => n.SKU_ID).Distinct().ToArray();
                // With no SKU list the whole pallet moves, so every SKU found on it counts as
                // moved.
                var moveSkusIds = skuInfos == null ? InputSKusIds : skuInfos.Select(n => n.SKU_ID).Distinct().ToArray();
                skuIds.AddRange(moveSkusIds);
                // With an explicit list, every requested SKU must exist on this pallet; in
                // whole-pallet mode the list equals the pallet's own SKUs and always passes.
                CheckSkuMatchLpn(lpnId, invs, moveSkusIds.ToList());
                // Runs before the null list is defaulted, so a null list still means whole-pallet
                // mode, which requires no occupied quantity at all.
                CheckMoveQty(lpnId, invs, skuInfos);
                if (skuInfos == null)
                {
                    // Whole-pallet mode moves each SKU's full INV_QTY; the check above already
                    // proved this equals the available quantity.
                    skuInfos = invs.GroupBy(n => n.SKU_ID).Select(n => new InvMoveSkuInfoDTO()
                    {
                        SKU_ID = n.Key,
                        MOVE_QTY = n.Sum(m => m.INV_QTY),
                    }).ToList();
                }
                foreach (var skuinfo in skuInfos)
                {
                    // Every line takes the pallet's location; the single-location check guarantees
                    // all its rows share it.
                    skuinfo.LOC = invs.First().LOC;
                }


                inputLpnSkuInfos.Add(new InvMoveLpnSkuInfoDTO()
                {
                    LPN_ID = lpnId,
                    SKU_INFO_LIST = skuInfos
                });
            }
            // The SKUs are loaded into the owner cache here, before the zone checks read their
            // rules.
            var skus_ids = skuIds.Distinct().ToArray();
            cacheOwnerInfo.AddSkus(ownerId, skus_ids);
            cacheOwnerInfo.AddSkuRules(ownerId, skus_ids);

            CheckSkuMustSameZone(ownerId, skus_ids);
            CheckUserAreaBySkuZone(ownerId, skus_ids);

            CheckToLocMatchSkuZone(ownerId, skus_ids, toLoc);
            // Without a caller DTO the move gets the pallets' owner and the "Normal" move type.
            if (invMoveDTO == null)
            {
                invMoveDTO = new InvMoveDTO()
                {
                    ownerid = ownerId,
                    moveTypeSc = "Normal"
                };
            }
            // The move mode is always forced to "RFMove", including on a DTO passed by the caller.
            invMoveDTO.moveModeSc = "RFMove";
            if (string.IsNullOrEmpty(invMoveDTO.ownerid))
            {
                invMoveDTO.ownerid = ownerId;
            }
            // The move is generated before any lock is taken; Item1 and Item2 of the result are
            // what the confirm or allocate call consumes.
            var result = invMoveService.GenerateByLpn(invMoveDTO, inputLpnSkuInfos, new InvKey() { LPN_ID = toLpnId, LOC = toLoc }, udf);
            invMoveService.SetOptions(options);
            // The location lock is built in NoWait mode but only acquired when options ask to hold
            // the target; the using block releases it.
            using (var toLocLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LocOperationDesc>("LocStatusChange", toLoc, default(decimal?),
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null))
            {
                if (options != null && options.IsHoldToLoc)
                {

                    toLocLock.SetWhId(CommonMethod.GetWhGid(unity));
                    toLocLock.Lock();
                }
                // First locks the target location key, then re-initialises the same lock per
                // source pallet ("LPN:" key, retry once), so two concurrent one-click moves
                // sharing a target or a pallet collide.
                using (
                      var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>("OneClickInvMove",
                    null, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, "ToLoc:" + toLoc))
                {
                    quantumLock.SetWhId(CommonMethod.GetWhGid(unity));
                    quantumLock.Lock();
                    //加悲观锁
                    foreach (var item in lpnIds)
                    {
                        quantumLock.Init(null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, "LPN:" + item);
                        quantumLock.Lock();
                    }
                    // Hands the inventory already read to the move service instead of having it
                    // query again.
                    invMoveService.SetInvMoveInvs(allLpnInvs);

                    // Only Confirmed and Allocated are supported; any other status throws after
                    // generation and after the locks are taken.
                    if (status == InvMoveStatus.Confirmed)
                    {
                        return invMoveService.CreateAndOneClickConfirm(result.Item1, result.Item2);
                    }
                    if (status == InvMoveStatus.Allocated)
                    {
                        return invMoveService.CreateAndOneClickAllocate(result.Item1, result.Item2);
                    }
                    else
                    {
                        throw new BusinessException(C.R("移动目前只支持一键分配和一键确认"));
                    }
                }
            }

        }

        #region 库存修正-移动单创建、分配、确认的校验方法

        /// <summary>
        /// 移动整托的LPN存在重复
        /// </summary>
        /// <param name="lpnSkuInfos"></param>
        private void CheckLpnDuplicate(List<InvMoveLpnSkuInfoDTO> lpnSkuInfos)
        {

            // Comparison is exact string equality: [P1, P1, P2] gives 2 distinct ids for 3 entries
            // and throws.
            if (lpnSkuInfos.Select(n => n.LPN_ID).Distinct().Count() < lpnSkuInfos.Count)
            {
                throw new BusinessException(C.R("来源托盘重复"));
            }
        }

        /// <summary>
        /// 校验移动整托的OwnerId
        /// </summary>
        /// <param name="allLpnInvs"></param>
        private void CheckOwnerUnique(List<vinventory> allLpnInvs)
        {
            // Null and non-null owners count as different values, and an empty list yields zero
            // owners, so both fail.
            var ownerIds = allLpnInvs.Select(n => n.OWNER_ID).Distinct().ToArray();
            if (ownerIds.Length != 1)
            {
                throw new BusinessException(C.R($"来源托盘{C.R("OWNER_ID")}[{ownerIds.Plain()}]不一致!"));
            }
        }

        /// <summary>
        /// 校验移动整托的SkuId和LPN是否可用
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="invs"></param>
        /// <param name="skuInfos"></param>
        private void CheckMoveQty(string lpnId, List<vinventory> invs, List<InvMoveSkuInfoDTO> skuInfos)
        {
            if (skuInfos == null)
            {
                // A SKU counts as occupied when any of its rows has INV_QTY different from
                // AVAILABLE_QTY; whole-pallet moves then fail for that pallet.
                var occuppyInvSkus = invs.Where(n => n.INV_QTY != n.AVAILABLE_QTY).Select(n => n.SKU_ID).Distinct().ToArray();
                if (occuppyInvSkus.Length > 0)
                {
                    throw new BusinessException(C.R($"来源托盘[{lpnId}]中{C.R("SKU_ID")}[{occuppyInvSkus.Plain()}]库存被占用,无法移动!"));
                }

            }
            else
            {
                var invDict = invs.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                foreach (var skuInfo in skuInfos)
                {
                    // Quantities are validated per merged SKU line, so zero or negative totals
                    // after merging throw.
                    if (skuInfo.MOVE_QTY <= 0)
                    {
                        throw new BusinessException(C.R($"{C.R("SKU_ID")}[{skuInfo.SKU_ID}]移动数量必须大于0"));
                    }
                    // Sums the available quantity over all rows of the SKU; a null sum or a SKU
                    // absent from the pallet gives 0. Rows with 10 and 5 available allow up to 15,
                    // so 16 throws.
                    var usefulQty = invDict.ContainsKey(skuInfo.SKU_ID) ? invDict[skuInfo.SKU_ID].Sum(n => n.AVAILABLE_QTY) ?? 0m : 0m;
                    if (skuInfo.MOVE_QTY > usefulQty)
                    {
                        throw new BusinessException(C.R($"{C.R("SKU_ID")}[{skuInfo.SKU_ID}]移动数量[{skuInfo.MOVE_QTY}]大于库存可用数量[{usefulQty}]"));
                    }
                }
            }
        }
        /// <summary>
        /// 校验SKU是否维护在指定的LPN卡板中
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="invs"></param>
        /// <param name="skuIds"></param>
        private void CheckSkuMatchLpn(string lpnId, List<vinventory> invs, List<string> skuIds)
        {
            // A null or empty SKU list passes without any check.
            if (skuIds == null || skuIds.Count == 0) return;
            // Set difference: any requested SKU with no inventory row on this pallet is reported.
            var notInlpnSkus = skuIds.Except(invs.Select(n => n.SKU_ID).Distinct()).ToArray();
            if (notInlpnSkus.Length > 0)
            {
                throw new BusinessException(C.R($"来源托盘[{lpnId}]不存在{C.R("SKU_ID")}[{notInlpnSkus.Plain()}]"));
            }

        }


        /// <summary>
        /// 校验LPN卡板的库存是否维护在唯一货位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="invs"></param>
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
        /// 校验某一区域上有没有空货位可用
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="toLoc"></param>
        private void CheckAreaHasEmptyLoc(string areaId, string toLoc)
        {
            // Only tests that a location was found; areaId is used in the message alone.
            if (string.IsNullOrEmpty(toLoc))
            {
                throw new BusinessException(C.R($"区域[{areaId}]没有空货位可用"));

            }
        }

        /// <summary>
        /// 校验移动整托的LPN_ID，不能为空
        /// </summary>
        /// <param name="lpnId"></param>
        private void CheckFromLpnRequred(string lpnId)
        {
            // The id is tested after CommonMethod.GetRealString has been applied, not as passed
            // in.
            if (string.IsNullOrEmpty(CommonMethod.GetRealString(lpnId)))
            {
                throw new BusinessException(C.R($"{C.R("LPN_ID")}不能为空"));
            }
        }

        /// <summary>The target pallet, when given, must hold no stock (as SolnoRenService's copy of this flow checks).</summary>
        private void CheckToLpnIsEmpty(string toLpnId)
        {
            if (string.IsNullOrEmpty(toLpnId))
            {
                return;
            }
            // Any inventory row on the target pallet, whatever its quantity, makes it count as not
            // empty.
            if (unity.Resolve<IInvService>().Search(CommonMethod.BuildSearchParameters(1, new ConditionItem { Field = "LPN_ID", Value = toLpnId })).Count > 0)
            {
                throw new BusinessException(C.R($"{C.R("TO_LPN_ID")}[{toLpnId}]不是空托盘"));
            }
        }

        /// <summary>The target location, when given, must hold no stock (as SolnoRenService's copy of this flow checks).</summary>
        private void CheckToLocIsEmpty(string toLoc)
        {
            if (string.IsNullOrEmpty(toLoc))
            {
                return;
            }
            // Any inventory row at the target location makes it count as occupied.
            if (unity.Resolve<IInvService>().Search(CommonMethod.BuildSearchParameters(1, new ConditionItem { Field = "LOC", Value = toLoc })).Count > 0)
            {
                throw new BusinessException(C.R($"{C.R("LOC")}[{toLoc}]不是空货位"));
            }
        }

        /// <summary>Without a target location the pallets stay where they are: they must all sit in one location, which becomes the target.</summary>
        private void CheckFormLocAndToLoc(List<string> fromLocs, ref string toLoc)
        {
            // A given target is kept unchanged; the source locations only matter when none is
            // given.
            if (!string.IsNullOrEmpty(toLoc))
            {
                return;
            }
            if (fromLocs.Count != 1)
            {
                throw new BusinessException(C.R($"来源托盘存在于多个货位中[{string.Join(",", fromLocs)}]"));
            }
            // The ref assignment changes the caller's toLoc, so later checks and the move use this
            // location.
            toLoc = fromLocs[0];
        }

        /// <summary>The zones (sku_rule.ZONE_ID, from the owner cache) of the SKUs must be one zone.</summary>
        private void CheckSkuMustSameZone(string ownerId, string[] skuIds)
        {
            var zoneIds = GetSkuZoneIds(ownerId, skuIds);
            // SKUs with no zone are ignored, so zero or one distinct zone passes; two SKUs in
            // zones Z1 and Z2 throw.
            if (zoneIds.Length > 1)
            {
                throw new BusinessException(C.R($"{C.R("SKU_ID")}[{string.Join(",", skuIds)}]{C.R("ZONE_ID")}[{string.Join(",", zoneIds)}]不一致"));
            }
        }

        /// <summary>The current user must hold (user_area) the area (zone.AREA_ID) of every zone of the SKUs.</summary>
        private void CheckUserAreaBySkuZone(string ownerId, string[] skuIds)
        {
            var zoneIds = GetSkuZoneIds(ownerId, skuIds);
            // When the SKUs have no zones there is no area to check, and the user passes.
            if (zoneIds.Length == 0)
            {
                return;
            }
            // Zones map to areas through the zone table; zones with an empty AREA_ID add no
            // requirement.
            var areaIds = repo.GetByQuery<SCM.WMS7.Model.Models.zone>(z => zoneIds.Contains(z.ZONE_ID)).Select(z => z.AREA_ID).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToArray();
            // With no login user the id is null, and the user_area lookup runs against that null
            // id.
            var userId = LoginUser?.UserID;
            var userAreaIds = repo.GetByQuery<SCM.WMS7.Model.Models.user_area>(u => u.USER_ID == userId).Select(u => u.AREA_ID).ToList();
            // Every required area missing from the user's user_area rows is listed in the error.
            var missing = areaIds.Except(userAreaIds).ToArray();
            if (missing.Length > 0)
            {
                throw new BusinessException(C.R($"{C.R("USER_ID")}[{userId}]没有{C.R("AREA_ID")}[{string.Join(",", missing)}]的权限"));
            }
        }

        /// <summary>The target location's zone must be the SKUs' zone (when the SKUs have one).</summary>
        private void CheckToLocMatchSkuZone(string ownerId, string[] skuIds, string toLoc)
        {
            var zoneIds = GetSkuZoneIds(ownerId, skuIds);
            // Skipped when the SKUs have no zone or no target location is known.
            if (zoneIds.Length == 0 || string.IsNullOrEmpty(toLoc))
            {
                return;
            }
            // An unknown location yields a null zone, which never matches the non-empty SKU zones,
            // so it throws.
            var locZoneId = repo.GetByID<location>(toLoc)?.ZONE_ID;
            if (!zoneIds.Contains(locZoneId))
            {
                throw new BusinessException(C.R($"{C.R("LOC")}[{toLoc}]{C.R("ZONE_ID")}[{locZoneId}]与{C.R("SKU_ID")}{C.R("ZONE_ID")}[{string.Join(",", zoneIds)}]不匹配"));
            }
        }

        /// <summary>The distinct non-empty zones of the SKUs' rules, from the owner cache.</summary>
        private string[] GetSkuZoneIds(string ownerId, string[] skuIds)
        {
            // Null rules and empty zones are dropped, and duplicates are removed.
            return _cacheOwnerInfo.GetSkuRules(ownerId, skuIds).Select(n => n?.ZONE_ID).Where(z => !string.IsNullOrEmpty(z)).Distinct().ToArray();
        }



        #endregion 库存修正-移动单创建、分配、确认的校验方法

        /// <summary>
        /// 修改拣货明细的UDF
        /// </summary>
        /// <param name="Pickudfs"></param>
        public void RevisePickUdf(List<ShippingPickApiEditDTO> Pickudfs)
        {
            // All pick details are loaded in a single query by id rather than one by one.
            var pickIds = Pickudfs.Select(x => x.PICK_ID).ToList();
            foreach (shipping_pick_detail pitem in repo.GetByIDs<shipping_pick_detail>(x => x.PICK_ID, pickIds, false))
            {
                // When the input repeats a PICK_ID, only its first entry is applied.
                var udfitem = Pickudfs.FirstOrDefault(x => x.PICK_ID == pitem.PICK_ID);
                // Each UDF is overwritten only by a non-empty input value, so this method cannot
                // clear a field to empty.
                pitem.PICK_UDF1 = string.IsNullOrEmpty(udfitem.PICK_UDF1) ? pitem.PICK_UDF1 : udfitem.PICK_UDF1;
                pitem.PICK_UDF2 = string.IsNullOrEmpty(udfitem.PICK_UDF2) ? pitem.PICK_UDF2 : udfitem.PICK_UDF2;
                pitem.PICK_UDF3 = string.IsNullOrEmpty(udfitem.PICK_UDF3) ? pitem.PICK_UDF3 : udfitem.PICK_UDF3;
                pitem.PICK_UDF4 = string.IsNullOrEmpty(udfitem.PICK_UDF4) ? pitem.PICK_UDF4 : udfitem.PICK_UDF4;
                pitem.PICK_UDF5 = string.IsNullOrEmpty(udfitem.PICK_UDF5) ? pitem.PICK_UDF5 : udfitem.PICK_UDF5;
                pitem.PICK_UDF6 = string.IsNullOrEmpty(udfitem.PICK_UDF6) ? pitem.PICK_UDF6 : udfitem.PICK_UDF6;
                pitem.PICK_UDF7 = string.IsNullOrEmpty(udfitem.PICK_UDF7) ? pitem.PICK_UDF7 : udfitem.PICK_UDF7;
                pitem.PICK_UDF8 = string.IsNullOrEmpty(udfitem.PICK_UDF8) ? pitem.PICK_UDF8 : udfitem.PICK_UDF8;
                pitem.PICK_UDF9 = string.IsNullOrEmpty(udfitem.PICK_UDF9) ? pitem.PICK_UDF9 : udfitem.PICK_UDF9;
                pitem.PICK_UDF10 = string.IsNullOrEmpty(udfitem.PICK_UDF10) ? pitem.PICK_UDF10 : udfitem.PICK_UDF10;
                repo.Update<shipping_pick_detail>(pitem);
            }
            // One commit covers all updated pick details.
            unitofWork.Commit();
        }

        #endregion 库存修正-移动单创建、分配、确认

        /// <summary>
        /// 移动整托服务查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<InvMoveEditDTO> SearchMoveDatas(SearchParameters search)
        {
            // LPN_ID conditions are applied to move details, and the matches are turned into a
            // MOVE_ID IN condition on the header search.
            var conditions = search.QueryModel.Items.Where(w => w.Field == "LPN_ID").ToList();
            if (conditions != null && conditions.Any())
            {
                var queryModel = new QueryModel
                {
                    Items = conditions
                };

                //清掉LPN_ID的搜索条件
                search.QueryModel.Items.RemoveAll(w => w.Field == "LPN_ID");

                // Runs only the LPN conditions against every move detail; no matching detail means
                // an empty result without querying headers.
                var getMoveDetail = repo.GetQueryableByQuery<inv_move_detail>(q => true, true).Where(queryModel, "").ToList();
                if (getMoveDetail.Any())
                {
                    search.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = "MOVE_ID",
                        Method = QueryMethod.In,
                        Value = getMoveDetail.Select(s => s.MOVE_ID).Distinct().ToList()
                    });
                }
                else
                {
                    return new List<InvMoveEditDTO>();
                }
            }

            // Headers are paged with the caller's remaining conditions; details are then fetched
            // for this page only.
            var getMove = WmsAutoMapper.Mapper.Map<List<inv_move>, List<InvMoveEditDTO>>(repo.GetByPage<inv_move>(search, "", true).ToList());
            if (getMove.Any())
            {
                var moveIds = getMove.Select(s => s.MOVE_ID).ToList();
                // One query loads the details of all moves on the page, which are then split per
                // move in memory.
                var moveDetails = repo.GetByQuery<inv_move_detail>(q => moveIds.Contains(q.MOVE_ID), true, true).ToList();
                getMove.ForEach(f => f.DETAILS = WmsAutoMapper.Mapper.Map<List<inv_move_detail>, List<InvMoveDetailEditDTO>>(moveDetails.Where(w => w.MOVE_ID == f.MOVE_ID).ToList()));
                var moveStatusSysCodeDatas = repo.GetByQuery<sys_code_detail>(q => q.SYS_CODE_TYPE == "MoveStatus" && q.IS_ACTIVE == "Y").ToList();
                // MOVE_UDF1 is overwritten in the result with the active MoveStatus description
                // matching the move's status, or null when no code matches.
                getMove.ForEach(f => f.MOVE_UDF1 = moveStatusSysCodeDatas.FirstOrDefault(f1 => f1.SYS_CODE == f.MOVE_STATUS_SC.ToString())?.SYS_CODE_DESCR_CH);
            }


            return getMove;
        }

        #endregion 库存修正

        #region 上架分配格口

        /// <summary>
        /// 根据质检结果为上架明细分配格口
        /// </summary>
        /// <param name="receiptIds">收货单号，逗号分隔</param>
        /// <param name="searchCount">查询条数</param>
        /// <param name="searchDays">查询天数</param>
        public void PutawayAssignGrid(string receiptIds, int searchCount, int searchDays)
        {
            // Zero means use the defaults of 1000 rows and 7 days; other values, negative ones
            // included, are used as given.
            if (searchCount == 0)
            {
                searchCount = 1000;
            }
            if (searchDays == 0)
            {
                searchDays = 7;
            }
            // Start of the look-back window: now minus searchDays, formatted to seconds for the
            // SQL.
            var startDate = DateTime.Now.AddDays(-1 * searchDays);
            var receiptCondition = "";
            if (!string.IsNullOrEmpty(receiptIds))
            {
                // Each comma-separated id has backslashes and single quotes doubled before it is
                // placed inside a quoted SQL literal.
                var receiptIdList = receiptIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Replace("\\", "\\\\").Replace("'", "''"));
                // The condition starts with AND and ends with a space, and is inserted as is into
                // the query template.
                receiptCondition = receiptCondition + "AND A.RECEIPT_ID IN('" + string.Join("','", receiptIdList) + "') ";
            }
            // The template receives the start date, the optional receipt condition and the row
            // limit, in that order.
            var sql = string.Format(velvemexSqlSql.VELVEMEX_SEARCH_RECEIPTID_PUTAWAY, startDate.ToString("yyyy-MM-dd HH:mm:ss"), receiptCondition, searchCount);
            LogEx.LogInfo("查询订单脚本：" + sql);
            // Only RECEIPT_ID and LINE_ID are taken from the dynamic rows; no rows throws a
            // business error.
            var receiptLines = repo.SqlQuery<dynamic>(sql).Select(s => new { RECEIPT_ID = s.RECEIPT_ID, LINE_ID = s.LINE_ID }).ToList();
            if (!receiptLines.Any())
            {
                throw new BusinessException("没有符合条件的单据信息");
            }
            var ids = receiptLines.Select(s => (string)s.RECEIPT_ID).Distinct().ToList();
            var lineids = receiptLines.Select(s => (decimal)s.LINE_ID).Distinct().ToList();
            // Receipt ids and line numbers are matched independently, so any listed receipt with
            // any listed line number qualifies. Rows must have status 10, and the oldest
            // searchCount rows are taken.
            var putawayDetails = repo.GetQueryableByQuery<putaway_detail>(q => ids.Contains(q.RECEIPT_ID) && lineids.Contains(q.LINE_ID) && q.PT_STATUS_SC == 10, false)
                .OrderBy(o => o.CREATED_DATE).Take(searchCount).ToList();
            if (!putawayDetails.Any())
            {
                throw new BusinessException("没有符合条件的上架明细信息");
            }
            var guids = putawayDetails.Select(s => s.FROM_GUID).ToList();
            // Only QC rows with result OK for the putaway rows' source GUIDs are candidates for
            // assignment.
            var qcHistories = repo.GetByQuery<qc_detail_history>(q => ids.Contains(q.RECEIPT_ID) && guids.Contains(q.GUID) && q.QC_RESULT_SC == "OK");
            //每个收货单已分配次数最多的格口
            var receiptGridIds = repo.GetByQuery<qc_detail_history>(q => ids.Contains(q.RECEIPT_ID) && q.QC_RESULT_SC == "OK" && q.UDF9 != null && q.UDF9 != "")
                .GroupBy(g => new { g.RECEIPT_ID, g.UDF9 })
                .Select(s => new { s.Key.RECEIPT_ID, s.Key.UDF9, TYPE_COUNT = s.Count() })
                .GroupBy(g => g.RECEIPT_ID)
                .Select(s => new { RECEIPT_ID = s.Key, MIN_GRID_ID = s.OrderByDescending(o => o.TYPE_COUNT).First().UDF9 })
                .ToList();
            // Rules are cached per owner before the loop reads each SKU's zone from the cache.
            foreach (var ownerGroup in putawayDetails.GroupBy(g => g.OWNER_ID))
            {
                _cacheOwnerInfo.AddSkuRules(ownerGroup.Key, ownerGroup.Select(s => s.SKU_ID).Distinct().ToArray());
            }
            var gridZoneId = "A3";
            var locIds = putawayDetails.Select(s => s.LOC).Distinct().ToList();
            var locations = repo.GetByQuery<location>(q => locIds.Contains(q.LOC), true, true);
            var gridIds = new List<string>() { "P1001", "P1005" };
            var gridPorts = repo.GetByQuery<grid_port>(q => gridIds.Contains(q.GRID_PORT_ID), true, true);
            // Without any of the listed grid ports nothing can be assigned, so the method stops.
            if (!gridPorts.Any())
            {
                throw new BusinessException("格口信息未维护");
            }
            LogEx.LogInfo("查询基础信息完成");
            var gridPortTypes = gridPorts.Select(s => s.GRID_PORT_TYPE).Distinct().ToList();
            var useFirstGrid = true;
            // With several port types the first is the first port of type "10", and First throws
            // if none has that type; with one type it is simply the first port. The last port is
            // taken without regard to type.
            var firstGridId = gridPortTypes.Count > 1 ? gridPorts.First(w => w.GRID_PORT_TYPE == "10").GRID_PORT_ID : gridPorts.First().GRID_PORT_ID;
            var lastGridId = gridPorts.Last().GRID_PORT_ID;
            LogEx.LogInfo("循环上架明细，判断对应质检信息，并赋值");
            foreach (var pDetails in putawayDetails.GroupBy(g => g.RECEIPT_ID))
            {
                var receiptGrid = receiptGridIds.FirstOrDefault(w => w.RECEIPT_ID == pDetails.Key);
                if (receiptGrid != null)
                {
                    // A receipt whose most-used port is already the first port starts with the
                    // last one; receipts with no history keep the flag left by the previous
                    // receipt.
                    useFirstGrid = receiptGrid.MIN_GRID_ID != firstGridId;
                }
                foreach (var item in pDetails)
                {
                    var skuZoneId = _cacheOwnerInfo.GetSkuRule(item.OWNER_ID, item.SKU_ID)?.ZONE_ID;
                    // Every putaway SKU needs a zone in its cached rule, otherwise the whole run
                    // throws before commit.
                    if (string.IsNullOrEmpty(skuZoneId))
                    {
                        throw new BusinessException("货品：" + item.SKU_ID + "，未维护储区信息");
                    }
                    var locZoneId = locations.FirstOrDefault(f => f.LOC == item.LOC)?.ZONE_ID;
                    // QC rows already marked "1" or "2" in UDF10 are skipped, so rerunning does
                    // not reassign them.
                    var qcHistory = qcHistories.FirstOrDefault(f => f.GUID == item.FROM_GUID && !new List<string>() { "1", "2" }.Contains(f.UDF10));
                    if (qcHistory != null)
                    {
                        // Only SKUs of the grid zone stored in a location outside it get a grid
                        // port.
                        if (skuZoneId == gridZoneId && locZoneId != gridZoneId)
                        {
                            if (gridPortTypes.Count == 1)
                            {
                                var gridPortType = gridPortTypes.First();
                                // With only type "10" ports the rows alternate: with the flag true
                                // they get first, last, first in turn.
                                if (gridPortType == "10")
                                {
                                    qcHistory.UDF10 = "1";
                                    qcHistory.UDF9 = useFirstGrid ? firstGridId : lastGridId;
                                    useFirstGrid = !useFirstGrid;
                                }
                                else if (gridPortType == "20")
                                {
                                    // With only type "20" ports UDF10 is marked "3" and no port is
                                    // written to UDF9.
                                    qcHistory.UDF10 = "3";
                                }
                            }
                            else
                            {
                                // With mixed port types every row gets the first port.
                                qcHistory.UDF10 = "1";
                                qcHistory.UDF9 = firstGridId;
                            }
                            // Set on every row of this branch, even when the single port type is
                            // neither "10" nor "20".
                            qcHistory.UDF6 = "Y";
                        }
                        else if (skuZoneId == gridZoneId && locZoneId == gridZoneId || skuZoneId != gridZoneId)
                        {
                            qcHistory.UDF10 = "2";
                        }
                    }
                }
            }
            // One commit at the end; any exception thrown earlier leaves all assignments unsaved.
            unitofWork.Commit();
            LogEx.LogInfo("数据数据完成，提交数据");
        }

        #endregion 上架分配格口

        #region 盘点

        #region 盘点方法

        /// <summary>
        /// 单据查询
        /// </summary>
        /// <param name="queryParameters"></param>
        /// <param name="GroupType"></param>
        /// <returns></returns>
        public List<InvCountQueryDTOEX> SearchInvCountTask(SearchParameters queryParameters, string GroupType)
        {
            // Fetches page after page until a page returns fewer than PageSize rows: 250 rows with
            // size 100 take calls of 100, 100 and 50. The caller's CurrentPage is advanced in
            // place.
            var pageSize = queryParameters.PageInfo.PageSize;
            List<inv_count_detail> invCountDetails = new List<inv_count_detail>();
            while (true)
            {
                var data = repo.GetByPage<inv_count_detail>(queryParameters, "", false).ToList();
                invCountDetails.AddRange(data);
                if (data.Count < pageSize) break;
                queryParameters.PageInfo.CurrentPage += 1;
            }

            return InvcountDetailGroupTaskId(invCountDetails, GroupType);
        }

        /// <summary>
        /// 明细按照盘点任务进行聚合
        /// </summary>
        /// <param name="invcountDetails"></param>
        /// <param name="GroupType"></param>
        /// <param name="invcountDatas"></param>
        /// <param name="ruleDetailMap"></param>
        /// <returns></returns>
        private List<InvCountQueryDTOEX> InvcountDetailGroupTaskId(List<inv_count_detail> invcountDetails, string GroupType, List<inv_count> invcountDatas = null, Dictionary<string, Tuple<v_inv_count_detail_by_user, LisenceRuleData>> ruleDetailMap = null)
        {
            // Status and mode code settings turn the numeric and short codes into display names.
            SysCodeSetting InvCountStatusSetting = new SysCodeSetting(SysCodeSetting.INV_COUNT_STATUS, unity);
            SysCodeSetting InvCountModeSetting = new SysCodeSetting(SysCodeSetting.INV_COUNT_MODE, unity);

            List<InvCountQueryDTOEX> result = new List<InvCountQueryDTOEX>();
            // Headers are loaded only when the caller did not pass them.
            if (invcountDatas == null)
            {
                var invcountIds = invcountDetails.Select(n => n.INVCOUNT_ID).Distinct().ToList();
                invcountDatas = repo.GetByQuery<inv_count>(n => invcountIds.Contains(n.INVCOUNT_ID)).ToList();
            }
            var invCountsDto = WmsAutoMapper.Mapper.Map<List<inv_count>, List<InvCountEditDTO>>(invcountDatas);
            var invCountRuleIds = invCountsDto.Select(p => p.INVCOUNT_RULE_ID).Distinct().ToList();
            var invCountRules = repo.GetByQuery<inv_count_rule>(p => invCountRuleIds.Contains(p.INVCOUNT_RULE_ID), true, true).ToList();
            List<inv_count_rule_detail> invCountRuleDetails = repo.GetByQuery<inv_count_rule_detail>(p => invCountRuleIds.Contains(p.INVCOUNT_RULE_ID), true, true).ToList();
            var locIds = invcountDetails.Select(p => p.LOC).Distinct().ToList();
            var locs = repo.GetByQuery<location>(p => locIds.Contains(p.LOC)).ToList();
            var zoneIds = locs.Select(p => p.ZONE_ID).Distinct().ToList();
            var areas = repo.GetByQuery<area_detail>(p => zoneIds.Contains(p.ZONE_ID)).ToList();

            var assBys = invcountDetails.Select(p => p.ASSIGN_BY).Distinct().ToList();
            var userInfo = GetUserInfoList(assBys);
            foreach (var invcountItem in invcountDetails.GroupBy(n => n.INVCOUNT_ID))
            {
                // First throws when a detail's count header is not among the loaded headers.
                var currentInvCount = invCountsDto.First(n => n.INVCOUNT_ID == invcountItem.Key);
                //按照货位和LPN进行的时候
                if (GroupType == "LPN")
                {
                    // LPN grouping produces one row per task and pallet; the other branch produces
                    // one row per task.
                    foreach (var taskItem in invcountItem.GroupBy(n => new { n.INVCOUNT_TASK_ID, n.LPN_ID }))
                    {


                        var invCountStatus = taskItem.Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToList();
                        var min = 10;
                        // One distinct status is used as is; mixed statuses give the highest minus
                        // 5, so {20, 30} gives 25.
                        if (invCountStatus.Count == 1)
                        {
                            min = invCountStatus.First();
                        }
                        else
                        {
                            min = invCountStatus.Max(n => n) - 5;
                        }
                        var invCountDtoEx = new InvCountQueryDTOEX()
                        {
                            ASSIGN_BY = taskItem.First().ASSIGN_BY,
                            ASSIGN_DATE = taskItem.First().ASSIGN_DATE,
                            INVCOUNT_ID = currentInvCount.INVCOUNT_ID,
                            INVCOUNT_TASK_ID = taskItem.Key.INVCOUNT_TASK_ID,
                            INVCOUNT_MODE_SC = currentInvCount.INVCOUNT_MODE_SC,
                            INVCOUNT_MODE_CODE = InvCountModeSetting.GetDetailName(currentInvCount.INVCOUNT_MODE_SC),
                            INVCOUNT_RULE_ID = currentInvCount.INVCOUNT_RULE_ID,
                            INVCOUNT_STATUS_SC = min,
                            INVCOUNT_STATUS_DESCR = InvCountStatusSetting.GetDetailName(min.ToString()),
                            INVCOUNT_TYPE_CODE = currentInvCount.INVCOUNT_TYPE_SC == "FST" ? C.R("CustomsDeclaration_000090") : C.R("CustomsDeclaration_000091"),
                            INVCOUNT_TYPE_SC = currentInvCount.INVCOUNT_TYPE_SC,
                            INVCOUNT_DATE = currentInvCount.INVCOUNT_DATE,
                            OWNER_ID = currentInvCount.OWNER_ID,
                            TASK_GENERATION_DIMENSION = invCountRules.FirstOrDefault(p => p.INVCOUNT_RULE_ID == currentInvCount.INVCOUNT_RULE_ID)?.TASK_GENERATION_DIMENSION,
                        };
                        // Zone and area come from the first detail's location and the first
                        // area_detail of that zone.
                        var locModel = locs.FirstOrDefault(p => p.LOC == taskItem.First().LOC);
                        invCountDtoEx.ZONE_ID = locModel?.ZONE_ID;
                        invCountDtoEx.AREA_ID = areas.FirstOrDefault(p => p.ZONE_ID == locModel?.ZONE_ID)?.AREA_ID;
                        //库龄异常盘点无法分配盘点人,ASSIGN_NAME为null加个判断；
                        invCountDtoEx.ASSIGN_NAME = userInfo.FirstOrDefault(p => p.UserID == invCountDtoEx.ASSIGN_BY)?.UserName;
                        invCountDtoEx.FROM_LOC = taskItem.First().LOC;
                        invCountDtoEx.LPN_ID = taskItem.Key.LPN_ID;
                        // A rule tracks LPNs only when its LPN_ID field has all four scan and
                        // tracking flags set to Y.
                        invCountDtoEx.IS_TRACK_LPN = invCountRuleDetails.Any(a => a.INVCOUNT_RULE_ID == currentInvCount.INVCOUNT_RULE_ID && a.FIELD_ID == "LPN_ID" && a.IS_FST_COUNT_SCAN == "Y" && a.IS_FST_COUNT_TRACKING == "Y" && a.IS_REC_COUNT_SCAN == "Y" && a.IS_REC_COUNT_TRACKING == "Y");
                        //查询盘点授权
                        if (ruleDetailMap != null && ruleDetailMap.Count > 0)
                        {
                            // The map is indexed directly and throws when a task is missing; the
                            // caller builds it from the same tasks it loads.
                            var rule = ruleDetailMap[invCountDtoEx.INVCOUNT_TASK_ID].Item2;
                            var task = ruleDetailMap[invCountDtoEx.INVCOUNT_TASK_ID].Item1;
                            invCountDtoEx.TASK_ASSIGN_RULE_ID = rule.RULE_ID;
                            // Null or non-positive sequence and priority become 9999, so those
                            // tasks sort after all positive values.
                            invCountDtoEx.AREA_GAIN_SEQ = (task.AREA_GAIN_SEQ ?? 0) <= 0 ? new decimal(9999) : (task.AREA_GAIN_SEQ ?? 0);
                            invCountDtoEx.TASK_ASSIGN_PRIOR = (rule.TASK_ASSIGN_PRIOR ?? 0) <= 0 ? new decimal(9999) : (rule.TASK_ASSIGN_PRIOR ?? 0);
                        }

                        result.Add(invCountDtoEx);
                    }
                }
                //按照货位进行分组的时候
                else
                {
                    // Location grouping never tracks LPNs and leaves LPN_ID unset on the row.
                    foreach (var taskItem in invcountItem.GroupBy(n => n.INVCOUNT_TASK_ID))
                    {
                        var invCountStatus = taskItem.Select(n => n.INVCOUNT_STATUS_SC).Distinct().ToList();
                        var min = 10;
                        if (invCountStatus.Count == 1)
                        {
                            min = invCountStatus.First();
                        }
                        else
                        {
                            min = invCountStatus.Max(n => n) - 5;
                        }
                        var invCountDtoEx = new InvCountQueryDTOEX()
                        {
                            ASSIGN_BY = taskItem.First().ASSIGN_BY,
                            ASSIGN_DATE = taskItem.First().ASSIGN_DATE,
                            INVCOUNT_ID = currentInvCount.INVCOUNT_ID,
                            INVCOUNT_TASK_ID = taskItem.Key,
                            INVCOUNT_MODE_SC = currentInvCount.INVCOUNT_MODE_SC,
                            INVCOUNT_MODE_CODE = InvCountModeSetting.GetDetailName(currentInvCount.INVCOUNT_MODE_SC),
                            INVCOUNT_RULE_ID = currentInvCount.INVCOUNT_RULE_ID,
                            INVCOUNT_STATUS_SC = min,
                            INVCOUNT_STATUS_DESCR = InvCountStatusSetting.GetDetailName(min.ToString()),
                            INVCOUNT_TYPE_CODE = currentInvCount.INVCOUNT_TYPE_SC == "FST" ? C.R("CustomsDeclaration_000090") : C.R("CustomsDeclaration_000091"),
                            INVCOUNT_TYPE_SC = currentInvCount.INVCOUNT_TYPE_SC,
                            INVCOUNT_DATE = currentInvCount.INVCOUNT_DATE,
                            OWNER_ID = currentInvCount.OWNER_ID,
                            TASK_GENERATION_DIMENSION = invCountRules.FirstOrDefault(p => p.INVCOUNT_RULE_ID == currentInvCount.INVCOUNT_RULE_ID)?.TASK_GENERATION_DIMENSION,
                        };
                        var locModel = locs.FirstOrDefault(p => p.LOC == taskItem.First().LOC);
                        invCountDtoEx.ZONE_ID = locModel?.ZONE_ID;
                        invCountDtoEx.AREA_ID = areas.FirstOrDefault(p => p.ZONE_ID == locModel?.ZONE_ID)?.AREA_ID;
                        //库龄异常盘点无法分配盘点人,ASSIGN_NAME为null加个判断；
                        invCountDtoEx.ASSIGN_NAME = userInfo.FirstOrDefault(p => p.UserID == invCountDtoEx.ASSIGN_BY)?.UserName;
                        invCountDtoEx.FROM_LOC = taskItem.First().LOC;
                        invCountDtoEx.IS_TRACK_LPN = false;
                        if (ruleDetailMap != null && ruleDetailMap.Count > 0)
                        {
                            var rule = ruleDetailMap[invCountDtoEx.INVCOUNT_TASK_ID].Item2;
                            var task = ruleDetailMap[invCountDtoEx.INVCOUNT_TASK_ID].Item1;
                            invCountDtoEx.TASK_ASSIGN_RULE_ID = rule.RULE_ID;
                            invCountDtoEx.AREA_GAIN_SEQ = (task.AREA_GAIN_SEQ ?? 0) <= 0 ? new decimal(9999) : (task.AREA_GAIN_SEQ ?? 0);
                            invCountDtoEx.TASK_ASSIGN_PRIOR = (rule.TASK_ASSIGN_PRIOR ?? 0) <= 0 ? new decimal(9999) : (rule.TASK_ASSIGN_PRIOR ?? 0);
                        }
                        result.Add(invCountDtoEx);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 获取登录人授权配置
        /// </summary>
        public UserLisenseOption UserLisenseOption { get; set; }
        /// <summary>
        /// Adds owner-authority filtering, but only when the licence manager is switched on.
        /// </summary>
        public bool IsUseUserAuth { get; set; }

        /// <summary>
        /// 根据当前登录人获取对应的盘点任务
        /// </summary>
        /// <returns></returns>
        public List<InvCountQueryDTOEX> GetInvCountTaskByUser(string invcountDetailType, string invcountid, string lpnid, string groupType)
        {
            // First counts take statuses New through Counted; any other type takes the recount
            // statuses. Confirmed and Closed are always excluded.
            List<int> invCountStatusNo = new List<int>() { InvCountStatus.Confirmed, InvCountStatus.Closed }; //不要盘点状态的
            List<int> invCountStatus = new List<int>();
            //查询盘点类型
            if (invcountDetailType == "FST")
            {
                invCountStatus.AddRange(new List<int>() { InvCountStatus.New, InvCountStatus.CReleased, InvCountStatus.InCounting,
                InvCountStatus.Counted });
            }
            else
            {
                invCountStatus.AddRange(new List<int>()
                {
                     InvCountStatus.RCReleased, InvCountStatus.InRecounting, InvCountStatus.Recounted
                });
            }
            //查询之前盘点员已确认的盘点状态
            var invCounts = repo.GetQueryableByQuery<inv_count>(n => !invCountStatusNo.Contains(n.INVCOUNT_STATUS_SC)
            && invCountStatus.Contains(n.INVCOUNT_STATUS_SC), false).AsNoTracking();
            // Random counts never appear here, and the count id filter is a substring match.
            invCounts = invCounts.Where(p => p.INVCOUNT_TYPE_SC != "RandomCount"); //排除随机盘点单
            if (!string.IsNullOrEmpty(invcountid))
            {
                invCounts = invCounts.Where(p => p.INVCOUNT_ID.Contains(invcountid));
            }
            var invcountDatas = invCounts.ToList();
            var invcountIds = invcountDatas.Select(p => p.INVCOUNT_ID).ToList();
            var userId = UserSession.UserContext.GetLoginUser().UserID;
            //查询明细 所有状态（盘点员确认之前的那一部分的明细）
            var invcounDetails = repo.GetQueryableByQuery<v_inv_count_detail_by_user>(q => invcountIds.Contains(q.INVCOUNT_ID)
                                                                && !invCountStatusNo.Contains(q.INVCOUNT_STATUS_SC)
                                                                && q.INVCOUNT_DETAIL_TYPE== invcountDetailType
                                                                && !string.IsNullOrEmpty(q.INVCOUNT_TASK_ID)
                                                                && (q.ASSIGN_BY == userId 
                                                                || q.ASSIGN_BY==null), false);
            //查明细的时候根据库存或则明细的LPN进行筛选
            if (!string.IsNullOrEmpty(lpnid))
            {
                // The pallet filter is a substring match, applied to the candidate details and
                // again to the reloaded details below.
                invcounDetails = invcounDetails.Where(p => p.LPN_ID.Contains(lpnid));
            }

            var taskIds = new List<string>();
            List<IQueryable<v_inv_count_detail_by_user>> invCountDetailsList = new List<IQueryable<v_inv_count_detail_by_user>>();
            UserLisenseManager userLisenseManager = unity.Resolve<UserLisenseManager>();
            Dictionary<string, Tuple<v_inv_count_detail_by_user, LisenceRuleData>> ruleDetailMap = new Dictionary<string, Tuple<v_inv_count_detail_by_user, LisenceRuleData>>();
            //根据权限配置进行拆分返回

            if (userLisenseManager.IsTurnOn)//启用登录人权限
            {
                if (IsUseUserAuth)//添加货主权限
                {
                    var userAuthMan = unity.Resolve<UserAuthorityManager>();
                    // 添加货主权限
                    userAuthMan.AddOwnerAuthority();
                    // 追加筛选条件
                    invcounDetails = userAuthMan.Append(invcounDetails);
                }
                if (UserLisenseOption != null)
                {
                    // These setup calls run in this order before AppendByQuery builds the split
                    // queries.
                    userLisenseManager.NoLocConvert().Init(UserLisenseOption.Type);
                    userLisenseManager.Init("COUNT", new string[] { "AREA", "ZONE" });
                    userLisenseManager.CheckUserLisence();
                    userLisenseManager.SetCheckUserAreaAuth();
                    invCountDetailsList.AddRange(userLisenseManager.AppendByQuery(invcounDetails)); //多个 查询后进行分页
                }
                else
                {
                    invCountDetailsList.Add(invcounDetails);
                }
            }
            else
            {
                invCountDetailsList.Add(invcounDetails);
            }


            foreach (var iv in invCountDetailsList)
            {
                var invcDList = iv.ToList();
                if (invcDList.Any())
                {
                    // Tasks already collected from an earlier query are skipped, so the first
                    // query's rule wins and Add never gets a duplicate key.
                    var ids = invcDList.Select(s => s.INVCOUNT_TASK_ID).Distinct().Except(taskIds).ToList();
                    //看看授权  定义成字典类型 - key1 盘点人物ID key2 盘点授权
                    if (userLisenseManager.IsTurnOn)
                    {
                        var rule = userLisenseManager.GetAssignRule(iv);
                        foreach (var s in ids)
                        {
                            // The first detail row of each task carries the area sequence used
                            // when sorting.
                            ruleDetailMap.Add(s, new Tuple<v_inv_count_detail_by_user, LisenceRuleData>(invcDList.First(n => n.INVCOUNT_TASK_ID == s), rule));
                        }
                    }
                    taskIds.AddRange(ids);
                }
            }
            //查询之前已存在的盘点任务
            var invcountDetails = repo.GetByQuery<inv_count_detail>(q => taskIds.Contains(q.INVCOUNT_TASK_ID), true, false);
            if (!string.IsNullOrEmpty(lpnid))
            {
                invcountDetails = invcountDetails.Where(p => p.LPN_ID.Contains(lpnid)).ToList();
            }
            // Passes the loaded headers so they are not queried again; with licences off the map
            // is empty and no priorities are set.
            var invCountDtoExList = InvcountDetailGroupTaskId(invcountDetails, groupType, invcountDatas, ruleDetailMap);
            return SortInvCountQueryDtoEx2(invCountDtoExList);
        }

        /// <summary>
        /// 排序盘点任务
        /// </summary>
        /// <param name="invCountDtoExList"></param>
        /// <returns></returns>
        private List<InvCountQueryDTOEX> SortInvCountQueryDtoEx2(List<InvCountQueryDTOEX> invCountDtoExList)
        {
            List<InvCountQueryDTOEX> refList = new List<InvCountQueryDTOEX>();

            // A null or empty input yields an empty list.
            if (invCountDtoExList == null || !invCountDtoExList.Any())
            {
                return refList;
            }

            #region 盘点优先级：取值规则
            //  1.	在途状态的任务优先获取；在途状态的任务是指，为当前登录人创建生成，且状态为盘点中、复盘中；
            refList.AddRange(SortInvCountTask(invCountDtoExList.Where(p => p.ASSIGN_BY == LoginUser.UserID && new List<int>() { InvCountStatus.InCounting, InvCountStatus.InRecounting }.Contains(p.INVCOUNT_STATUS_SC))));
            //  2.	新建状态且当前登录人创建生成的任务；
            refList.AddRange(SortInvCountTask(invCountDtoExList.Where(p => p.ASSIGN_BY == LoginUser.UserID && p.INVCOUNT_STATUS_SC == InvCountStatus.New)));
            //  3.	尚未领取的任务；
            refList.AddRange(SortInvCountTask(invCountDtoExList.Where(p => string.IsNullOrEmpty(p.ASSIGN_BY))));
            //  4.	已完成盘点但还未提交的任务。已完成状态的任务是指，盘点状态为已盘点、已复盘，当前盘点任务尚未被提交；
            refList.AddRange(SortInvCountTask(invCountDtoExList.Where(p => p.ASSIGN_BY == LoginUser.UserID && new List<int>() { InvCountStatus.Counted, InvCountStatus.Recounted }.Contains(p.INVCOUNT_STATUS_SC))));
            #endregion 盘点优先级：取值规则 
            return refList;
        }

        /// <summary>
        /// Ascending sort, so the 9999 defaults put tasks with no priority or sequence after the
        /// others.
        /// </summary>
        private IEnumerable<InvCountQueryDTOEX> SortInvCountTask(IEnumerable<InvCountQueryDTOEX> tasks)
        {
            //排序规则: 依次按任务分配优先级、区域获取顺序、区域、储区、FROM货位升序
            return tasks.OrderBy(n => n.TASK_ASSIGN_PRIOR).ThenBy(n => n.AREA_GAIN_SEQ).ThenBy(p => p.AREA_ID).ThenBy(p => p.ZONE_ID).ThenBy(p => p.FROM_LOC);
        }


        /// <summary>
        /// 获取用户集合
        /// </summary>
        /// <param name="userIdList"></param>
        /// <returns></returns>
        private List<DTOQueryUserInfo> GetUserInfoList(List<string> userIdList)
        {
            // Looks up active users of the login user's TTID among the given assigners.
            List<ConditionItem> conditions = new List<ConditionItem>();
            conditions.Add(new ConditionItem() { Field = "UserID", Method = QueryMethod.In, Value = userIdList.ToArray() });
            conditions.Add(new ConditionItem() { Field = "TTID", Method = QueryMethod.Equal, Value = LoginUser.TTID });
            conditions.Add(new ConditionItem() { Field = "IsActive", Method = QueryMethod.Equal, Value = "Y" });

            var sp = CommonMethod.BuildSearchParameters(9999, conditions.ToArray());

            return SCMRoleManageClinet.GetInstance().SeachPageEntity(sp);
        }



        #endregion 盘点方法

        #endregion 盘点

        #region 库存修正-拣货单拣货

        /// <summary>
        /// 解决拣货问题：查询方法
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<LpnPickQueryDTO> SearchPickDetails(SearchParameters search)
        {
            #region 先从拣货明细按 LPN_ID/SKU_ID/SHIPPING_ORDER_ID 进行分组 过滤商品

            // MySQL query grouped per pallet, SKU, order, wave, zone and status; GROUP_CONCAT
            // joins the pick ids with commas. {0} takes the where clause and {1} the order by.
            var sqlFormat = @"SELECT a.SHIPPING_ORDER_ID,c.WAVE_ID,a.LPN_ID,a.SKU_ID,MIN(a.SKU_NAME) AS SKU_NAME,SUM(PICKED_QTY + SHIPPED_QTY) AS PICKED_QTY,SUM(ALLOCATED_QTY) AS ALLOCATED_QTY,
            GROUP_CONCAT(DISTINCT PICK_ID) AS PICK_ID,b.ZONE_ID,a.ORDER_STATUS_SC
            FROM shipping_pick_detail AS a JOIN shipping_order AS c ON c.SHIPPING_ORDER_ID = a.SHIPPING_ORDER_ID 
            JOIN location AS b ON a.LOC = b.LOC WHERE 1=1 {0}
            GROUP BY a.LPN_ID,a.SKU_ID,a.SHIPPING_ORDER_ID,c.WAVE_ID,b.ZONE_ID,a.ORDER_STATUS_SC {1}";//关联订单表

            // Condition fields are rewritten to the a, c and b table aliases so the generated
            // where clause matches the joined SQL.
            search.QueryModel.Items = CommonMethod.BuildSearchMatchNameConditions(search.QueryModel.Items,
                new Tuple<Type, string>(typeof(shipping_pick_detail), "a"),
                new Tuple<Type, string>(typeof(shipping_order), "c"),
                new Tuple<Type, string>(typeof(location), "b"));

            var whereStr = search.GetSqlWhereEnhanceGroup();
            if (string.IsNullOrEmpty(search.PageInfo.SortField))
            {
                // Without a sort field the results are ordered by pallet, then SKU.
                search.PageInfo.SortField = "LPN_ID,SKU_ID";
            }
            var order = $" ORDER BY {CommonMethod.BuildSearchMatchNameSortField(search.PageInfo.SortField, new Tuple<Type, string>(typeof(shipping_pick_detail), "a"), new Tuple<Type, string>(typeof(shipping_order), "c"), new Tuple<Type, string>(typeof(location), "b"))}";

            if (!string.IsNullOrEmpty(whereStr))
            {
                sqlFormat = string.Format(sqlFormat, $" AND {whereStr}", order);
            }
            else
            {
                sqlFormat = string.Format(sqlFormat, "", order);
            }

            // Regroups in memory by pallet and SKU across orders: orders O1 and O2 become "O1/O2",
            // and an empty wave appears as "NULL". Mixed order statuses become PartPicked.
            var pickData = repo.SqlQuery<LpnPickQueryDTO>(sqlFormat).GroupBy(g => new { g.LPN_ID, g.SKU_ID })
                .OrderBy(o => o.Key.LPN_ID).ThenBy(o => o.Key.SKU_ID).Select(s => new LpnPickQueryDTO
                {
                    SHIPPING_ORDER_ID = string.Join("/", s.Select(q => q.SHIPPING_ORDER_ID).Distinct()),
                    WAVE_ID = string.Join("/", s.Select(q => string.IsNullOrEmpty(q.WAVE_ID) ? "NULL" : q.WAVE_ID).Distinct()),
                    LPN_ID = s.Key.LPN_ID,
                    SKU_ID = s.Key.SKU_ID,
                    SKU_NAME = s.First().SKU_NAME,
                    PICKED_QTY = s.Sum(s1 => s1.PICKED_QTY + s1.SHIPPED_QTY),
                    ALLOCATED_QTY = s.Sum(s1 => s1.ALLOCATED_QTY),
                    PICK_IDS = s.SelectMany(q => q.PICK_ID.Split(",", StringSplitOptions.RemoveEmptyEntries)).ToList(),
                    ZONE_ID = s.First().ZONE_ID,
                    ORDER_STATUS_SC = s.Select(a => a.ORDER_STATUS_SC).Distinct().Count() == 1 ? s.First().ORDER_STATUS_SC : OrderStatus.PartPicked.ToString()
                }
                ).ToList();

            #endregion 先从拣货明细按 LPN_ID/SKU_ID/SHIPPING_ORDER_ID 进行分组 过滤商品

            var totalCnt = 0;

            // Paging happens in memory after every row is loaded: page 3 of size 20 skips 40 rows.
            // The total count is discarded.
            return Pagination<LpnPickQueryDTO>.PageList(pickData.AsQueryable(), (search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize,
                search.PageInfo.PageSize, search.PageInfo.SortField, search.PageInfo.SortDirection, out totalCnt).ToList();
        }
        #endregion 库存修正-拣货单拣货

        #region 解决收货之后重新分配的问题
        /// <summary>
        /// 修改新明细的储区信息
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="zoneId"></param>
        public void UpdateSkuZoneId(string receiptId, string zoneId)
        {
            // Only history rows with a real pallet id count; without any, nothing changes.
            var query = repo.GetByQuery<receipt_detail_history>(x => x.RECEIPT_ID == receiptId && !string.IsNullOrEmpty(x.LPN_ID) && x.LPN_ID != "N/A");//非空卡板
            if (StringHelper.IsEmpty(query))
            {
                return;
            }
            // The owner is taken from the first row, so all SKUs are updated under that single
            // owner.
            var ownerId = query.First().OWNER_ID;
            var skuIds = query.Select(x => x.SKU_ID).Distinct().ToList();
            //修改对应货品表的储区字段
            repo.GetByQuery<sku_rule>(x => x.OWNER_ID == ownerId && skuIds.Contains(x.SKU_ID) && string.IsNullOrEmpty(x.ZONE_ID)).ForEach(x => x.ZONE_ID = zoneId);
            unitofWork.Commit();
        }
        /// <summary>
        /// 修改上架任务的储区代码（修改明细里对应卡板号为空   明细LPN_ID == N/A）
        /// </summary>
        /// <param name="receiptId"></param>
        public void UpdateSkuZoneIdByPutaway(string receiptId)
        {
            // Works on putaway rows of the receipt that have no pallet or pallet "N/A", the
            // opposite of the history-based method.
            var query = repo.GetByQuery<putaway_task_detail>(x => x.RECEIPT_ID == receiptId && (string.IsNullOrEmpty(x.LPN_ID) || x.LPN_ID == "N/A"));//空卡板
            if (StringHelper.IsEmpty(query))
            {
                return;
            }
            //查询储区代码
            var tolocs = query.Select(x => x.TO_LOC).Distinct().ToList();
            var locs = repo.GetByIDs<location>(x => x.LOC, tolocs, false);
            // Pairs each SKU with the zone of its putaway destination location; destinations that
            // are not found drop out.
            var zoneList = query.Join(locs, t => t.TO_LOC, l => l.LOC, (t, l) => new { SKU_ID = t.SKU_ID, ZONE_ID = l.ZONE_ID }).ToList();

            var ownerId = query.First().OWNER_ID;
            var skuIds = query.Select(x => x.SKU_ID).Distinct().ToList();
            //修改对应货品表的储区字段
            repo.GetByQuery<sku_rule>(x => x.OWNER_ID == ownerId && skuIds.Contains(x.SKU_ID) && string.IsNullOrEmpty(x.ZONE_ID)).ForEach(x =>
            {
                if (zoneList.Any(q => q.SKU_ID == x.SKU_ID))
                {
                    // A SKU with several destinations takes the zone of the first pairing, and
                    // only when its rule has no zone yet.
                    x.ZONE_ID = zoneList.First(q => q.SKU_ID == x.SKU_ID).ZONE_ID;
                }
            });
            unitofWork.Commit();
        }
        /// <summary>
        /// 核对储区信息是否在收货过程中有更改
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="lpnId"></param>
        /// <param name="zoneId"></param>
        /// <returns></returns> 
        public void CheckSkuZoneId(string receiptId, decimal lineId, string lpnId, string zoneId)
        {
            // Rows without a pallet are not checked.
            if (string.IsNullOrEmpty(lpnId) || lpnId == "N/A")
            {
                return;
            }
            var model = repo.GetByID<receipt_detail>(receiptId, lineId);
            if (model != null)
            {
                var skuInfo = repo.GetByID<sku_rule>(model.OWNER_ID, model.SKU_ID);//查询对应的货品储区代码
                // A rule without a zone passes; a rule whose zone differs from the given one
                // throws.
                if (!string.IsNullOrEmpty(skuInfo.ZONE_ID) && skuInfo.ZONE_ID != zoneId)
                {
                    throw new BusinessException("货品资料的储区代码非" + zoneId + "，请更改");
                }
            }
        }
        #endregion 解决收货之后重新分配的问题
    }
}
