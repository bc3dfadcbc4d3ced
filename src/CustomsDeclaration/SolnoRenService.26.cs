    /*
     * Moves stock into empty target locations so that the listed shipping orders can be covered,
     * and marks those orders as handled. It locks the orders, drops those already marked in
     * SO_UDF14, and sums ordered, picked and shipped quantities per owner and SKU. It then keeps
     * only target locations that hold no stock and are normal and active, and locks them. For each
     * SKU whose remaining need exceeds the stock already available in the target locations, it
     * takes inventory from GetDZoneInvs and builds a move into the next empty location. All
     * updates are committed together at the end.
     */
    using FunctionStatusProxyService;
using SCM.WMS7.Service;
using RepositoryCondition = SCM.WMS7.Service.Common.Repository.RepositoryCondition;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    using Dapper;
    using Quantum.FrameWorkCore.EFCore;
    using Quantum.FrameWorkCore.Extensions;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.MiddlewareEx;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.Common.Repository;
    using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
    using SCM.WMS7.Service.Inv;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.Framework;
    using System.Linq.Expressions;

    public partial class SolnoRenService:BaseService
    {
        public void DZoneStockupOutOfStockToInvMove(List<string> shippingOrderIds, List<string> invLocIds)
        {

            var lockCode = "OneClickInvMove";
            // Because of the using declaration, this lock manager is disposed only when the method
            // exits, so the order locks stay held for the whole run.
            using var qLockProxy = QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>(lockCode, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait);
            qLockProxy.SetWhId(this.unity.GetWhGid());
            //加出库单锁
            foreach (var shippingCompositeId in shippingOrderIds)
            {
                // Each order id is set with Init before Lock; the same manager is reused for every
                // id.
                qLockProxy.Init(shippingCompositeId);
                qLockProxy.Lock();
            }
            //不发送已移库出库单
            var shippingUdfInfos = this.repo.GetByQuery<shipping_udf>(
                     n =>
                     shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) &&
                     (string.IsNullOrEmpty(n.SO_UDF14) || n.SO_UDF14 != "Y"));

            // Narrowing the list here means every later query sees only unprocessed orders; a null
            // or empty SO_UDF14 counts as unprocessed.
            shippingOrderIds = shippingUdfInfos.Select(n => n.SHIPPING_ORDER_ID).ToList();
            if (shippingOrderIds.Count == 0)
            {
                // Nothing is locked on locations and nothing is written when every order was
                // already handled.
                return;
            }

            //获取跟出库货品余量
            var orderSkuInfos = this.repo.GetQueryableByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).Select(n => new
            {
                n.OWNER_ID,
                n.SKU_ID,
                n.ORDER_QTY,
                n.PICKED_QTY,
                n.SHIPPED_QTY
            }).GroupBy(n => new
            {
                n.OWNER_ID,
                n.SKU_ID
            }).Select(n =>
                       new
                       {
                           n.Key.OWNER_ID,
                           n.Key.SKU_ID,
                           ORDER_QTY = n.Sum(m => m.ORDER_QTY),
                           PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                           SHIPPED_QTY = n.Sum(m => m.SHIPPED_QTY),
                       }).ToList();

            // Order details with no rows produce no groups, so the method returns without touching
            // any location.
            if (orderSkuInfos.Count == 0)
            {
                return;
            }
            // Only the first group's owner is used for the inventory query, the rule cache and the
            // moves below.
            var ownerId = orderSkuInfos.First().OWNER_ID;
            var orderSkuIds = orderSkuInfos.Select(n => n.SKU_ID).ToArray();
            //过滤掉已有货品的库位
            var emptyLocIds = invLocIds.Except(this.repo.GetQueryableByQuery<vinventory>(n =>
                     invLocIds.Contains(n.LOC) &&
                     n.INV_QTY > 0
                  ).Select(n=>n.LOC).Distinct().ToList()).ToArray();

            if (emptyLocIds.Length == 0)
            {
                throw new BusinessException("目标货位无空货位");
            }

            //过滤掉不可用库位
            var locStatus = LocationStatus.Normal.ToString();
            // Second pass over the empty locations keeps only those whose status is Normal and
            // whose IS_ACTIVE is "Y"; both checks throw the same message when nothing is left.
            emptyLocIds = this.repo.GetQueryableByQuery<location>(n =>
                emptyLocIds.Contains(n.LOC) && n.STATUS==locStatus && n.IS_ACTIVE=="Y").Select(n=>n.LOC).ToArray();
            if (emptyLocIds.Length == 0)
            {
                throw new BusinessException("目标货位无空货位");
            }

            var lockCode1 = "LocStatusChange";
            // Location locks are taken after the order locks and, like them, are held until the
            // method returns.
            using var qLockProxy1 = QuantumLockManagerProxy.GetQuantumLockManager<LocOperationDesc>(lockCode1, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait);
            qLockProxy1.SetWhId(this.unity.GetWhGid());
            foreach (var emptyLocId in emptyLocIds)
            {
                qLockProxy1.Init(emptyLocId);
                qLockProxy1.Lock();
            }

            //方便处理同一货品在不同的货位上,另外之前已经检验过参数，因此订单货品数量信息不为空
            var orderSkuInvs = this.repo.GetQueryableByQuery<vinventory>(n =>
                              n.OWNER_ID == ownerId &&
                              orderSkuIds.Contains(n.SKU_ID) &&
                              invLocIds.Contains(n.LOC) &&
                              n.AVAILABLE_QTY > 0
                                 ).Select(n =>
                                 new
                                 {
                                     n.SKU_ID,
                                     n.AVAILABLE_QTY
                                 })
                              .GroupBy(n => n.SKU_ID)
                              .Select(n => new
                              {
                                  SKU_ID = n.Key,
                                  AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY)
                              })
                              .ToList();
            // Items are anonymous objects stored as dynamic, so SKU_ID and NEED_QTY are read later
            // at run time, and SKU_ID needs Cast<string> below.
            List<dynamic> locInvs = new List<dynamic>();
            foreach (var orderSkuInfo in orderSkuInfos)
            {
                var availableSkuInfo = orderSkuInvs.FirstOrDefault(n => n.SKU_ID == orderSkuInfo.SKU_ID);
                // Example: ordered 10, picked 3, shipped 0 and 4 already available in the target
                // locations gives 10 - 3 - 0 - 4 = 3 to move; a SKU with no stock there subtracts
                // 0.
                var needQty = orderSkuInfo.ORDER_QTY - orderSkuInfo.PICKED_QTY - orderSkuInfo.SHIPPED_QTY - (availableSkuInfo?.AVAILABLE_QTY ?? 0);
                // If any summed quantity is null, the nullable arithmetic yields null and the SKU
                // is skipped, as is any SKU with zero or negative need.
                if (needQty!=null && needQty.Value > 0)
                {
                    locInvs.Add(new { orderSkuInfo.SKU_ID, NEED_QTY= needQty.Value });
                }
            }
            if (locInvs.Count == 0)
            {
                return;
            }
            //货主货品策略
            string[] skuRules = locInvs.Select(n => n.SKU_ID).Cast<string>().ToArray();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            // Loads the owner and the rules for the short SKUs into the cache, which GetDZoneInvs
            // then reads.
            cacheOwnerInfo.AddOwners(new string[] { ownerId },false);
            cacheOwnerInfo.AddSkuRules(ownerId, skuRules);

            var dynamicInvRepository = unity.Resolve<DynamicInvRepository>();
            dynamicInvRepository.IncludeLocation();
            //无需库外货品
            var rotationRuleRepositoryCondition = new RepositoryCondition.RotationRuleRepositoryCondition(null, repo);
            // This rotation-rule condition is built without a source and with its table name
            // ignored, then passed to GetDZoneInvs for every SKU.
            rotationRuleRepositoryCondition.IgnoreTableName();
            var invMoveOptions = new InvMoveOptions() { IsHoldToLoc = true };
            var invMoveService = unity.Resolve<InvMoveServiceNew>();
            invMoveService.SetOptions(invMoveOptions);
            // With auto-commit off, each generated move waits for the single commit at the end,
            // after all SKUs and order marks are processed.
            invMoveService.SetAutoCommit(false);
            // Each SKU takes one empty location, in order. When there are more short SKUs than
            // locations, the whole run is aborted before commit.
            int locIndex = 0;
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            foreach (var locInv in locInvs)
            {
                if (locIndex >= emptyLocIds.Length)
                {
                    throw new BusinessException("目标货位空货位不足");
                }
                //生成移动取货明细
                var invLoc = emptyLocIds[locIndex++];
                decimal undistributedQty = 0;
                // The out value is the part of NEED_QTY that the returned rows could not cover;
                // any shortfall stops the whole run, just like finding no stock.
                List<vinventory> invs = this.GetDZoneInvs(ownerId, cacheOwnerInfo, dynamicInvRepository, rotationRuleRepositoryCondition, locInv, out undistributedQty);
                if (invs.Count == 0)
                {
                    throw new BusinessException($"货主{ownerId},货品{locInv.SKU_ID}移动失败:没有库存");
                }

                if (undistributedQty > 0)
                {
                    throw new BusinessException($"货主{ownerId},货品{locInv.SKU_ID}移动库存不足");
                }

                try
                {
                    var invMoveDto = new InvMoveDTO() { ownerid = ownerId, moveTypeSc = "Normal", moveReasonSc = "AddMove" };
                    // The target key carries only the chosen empty location; both parts of the
                    // result feed CreateAndOneClickAllocate.
                    var generateByInvsResult = invMoveService.GenerateByInvs(invMoveDto, invs, new InvKey() { LOC = invLoc }, null);
                    //添加移动出库库存
                    invMoveService.SetInvMoveInvs(invs);
                    invMoveService.CreateAndOneClickAllocate(generateByInvsResult.Item1, generateByInvsResult.Item2);
                }
                catch (Exception e)
                {
                    // The original exception is logged before it is replaced by a business error
                    // carrying the owner, the SKU and its message.
                    LogEx.LogError(e);
                    throw new BusinessException($"货主{ownerId},货品{locInv.SKU_ID}移动失败:{e.Message}");
                }
            }

            //标记已处理出库单
            foreach (var shippingUdfInfo in shippingUdfInfos)
            {
                // Every unprocessed order is marked, including those whose SKUs needed no move, so
                // later calls skip them through the filter at the top.
                shippingUdfInfo.SO_UDF14 = "Y";
                this.repo.Update(shippingUdfInfo);
            }
            // Reached only when no SKU threw, so the moves and the order marks are committed
            // together here.
            unitOfWorkWrap.ResetCommit();
            unitOfWorkWrap.Commit();
        }
    }
}
