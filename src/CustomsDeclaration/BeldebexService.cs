/*
 * Allocates stock to the open lines of one shipping order, one line at a time, and reports a
 * result for each line. It reads the order's owner and keeps only SKUs that link to ERP SKUs. It
 * loads the owner, SKU and allocate-rule caches, then takes an "Allocate" lock for each SKU.
 * Candidate inventory is queried once per rotation-rule and allocate-rule group and pooled in
 * memory. Each line is then allocated against its slice of that pool in its own child container
 * and commit, so a failing line is recorded and skipped without undoing lines already committed.
 */
using Dapper;
using FunctionStatusProxyService;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.WorkContext;
using Quantum.FrameWork;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService;
using SCM.Contract.WMS7.Const;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common.CustomsDeclaration;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.CustomsDeclaration.Beldebex;
using SCM.WMS7.Service.CustomsDeclaration.Beldebex.OrderAllocate;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Inv.TempUsed;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.UnitService;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class BeldebexService : AppServiceBase
    {
        public BeldebexService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {

        }
        /// <summary>
        /// 根据销售货品自动分配库存 单据由同一货主,同一类型,可以逐条分配,错误不影响其他,返回处理结果
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public List<SyncResult> AutoAllocateAsPossible(string shippingOrderId)
        {
            // Gets one entry per line that reaches allocation. A success holds IS_OK "Y" and only
            // the order id. A failure holds "N", the line id and the message. An empty list means
            // no line was still New with quantity left.
            List<SyncResult> rs = new List<SyncResult>();
            #region 获取缓存对象
            var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
            var crud = Unity.Resolve<CrudRepositoryBase>();
            var skuConvertProcessor = Unity.Resolve<SkuConvertProcessor>();
            var cacheRuleInfo = Unity.Resolve<CacheRuleInfo>();
            #endregion

            #region 获取订单信息
            // Only the two owner ids are read. The anonymous result goes to CheckOrderExist, which
            // takes object for this reason, and a null result throws there.
            var orderInfo = crud.GetQueryableByQuery<shipping_order>(n => n.SHIPPING_ORDER_ID == shippingOrderId).Select(n => new { n.SKU_OWNER_ID, n.OWNER_ID }).FirstOrDefault();
            CheckOrderExist(shippingOrderId, orderInfo);
            #endregion

            // Distinct SKU and allocate-rule pairs of New lines. A SKU can appear more than once
            // when its lines carry different rules.
            var details = crud.GetQueryableByQuery<shipping_order_detail>(n => n.ORDER_STATUS_SC == OrderStatus.New && n.SHIPPING_ORDER_ID == shippingOrderId).Select(s => new { s.SKU_ID, s.ALLOCATE_RULE_ID }).Distinct().ToList();

            var marketSkuIds = details.Select(s=>s.SKU_ID).Distinct().ToList();
            // This first check throws when the order has no New lines at all. The second check
            // below throws when none of those SKUs is linked to an ERP SKU.
            CheckHasAllocateMarketSku(shippingOrderId, marketSkuIds);

            // The SKU owner falls back to the order owner, e.g. SKU_OWNER_ID null and OWNER_ID "A"
            // gives "A". The converter must be initialised with it before IsMarketSku and
            // GetERPSkuIds are called.
            var skuOwnerId = orderInfo.SKU_OWNER_ID ?? orderInfo.OWNER_ID;
            skuConvertProcessor.Init(skuOwnerId);
            ownerInfo.AddSkuExtends(skuOwnerId, marketSkuIds.ToArray());//加载skuExtends

            //如果有关联erp货品,表示可以分配
            marketSkuIds = marketSkuIds.Where(n => skuConvertProcessor.IsMarketSku(n)).Distinct().ToList();
            CheckHasAllocateMarketSku(shippingOrderId, marketSkuIds);

            //加载绑定erp货品的销售货品以及对应的非销售货品
            List<string> skuIds = marketSkuIds.Union(marketSkuIds.SelectMany(s => skuConvertProcessor.GetERPSkuIds(s))).Distinct().RemoveNull().ToList();
            // Caches both the market SKUs and every ERP SKU they map to, with nulls removed, so
            // later lookups for either kind find an entry.
            ownerInfo.CacheOutboundSkuInfos(orderInfo.SKU_OWNER_ID ?? orderInfo.OWNER_ID, skuIds.ToArray());
            cacheRuleInfo.AddAllocateRuleDetails(details.Select(s => s.ALLOCATE_RULE_ID).Distinct().ToArray());

            #region 加锁
            // The lock object is disposed when the method returns. It is initialised and locked
            // once per SKU, keyed by order id and SKU within the current warehouse.
            using var releaseLock = QuantumLockManagerProxy.GetQuantumLockManager(
            "Allocate",
            null,
            null,
            QuantumLockManagerProxy.LockCondition.NoWait,
            null,
            null,
            null);
            releaseLock.SetWhId(CommonMethod.GetWhGid(Unity));
            foreach (var skuId in marketSkuIds)
            {
                releaseLock.Init(shippingOrderId, null, QuantumLockManagerProxy.LockCondition.NoWait, skuId);
                releaseLock.Lock();
            }
            #endregion

            #region 服务处理
            var cacheSpOrderAllocateInfo = Unity.Resolve<CacheShippingOrderRelatedData>();
            //初始化分配提供类
            var defaultAssignInvProvide = Unity.Resolve<DefaultAssignInvProvide>();
            IAllocationInvProvide invQueryService = Unity.Resolve<AllocationInvProvide>();

            //库存使用服务
            var invUsedService = Unity.Resolve<InvUsedService>();

            //分配的库存信息
            List<vinventory> invsAll = new List<vinventory>();
            //按销售货品,市场规则分组
            var oGroups = marketSkuIds.SelectMany(n =>
            {
                //销售货品客户三级或者非销售货品客户
                return skuConvertProcessor.GetERPSkuIds(n).Select(s => new
                {
                    MARKET_SKU_ID = n,
                    ERP_SKU_ID = s,
                    ALLOCATE_RULE_ID = details.First(f => f.SKU_ID == n).ALLOCATE_RULE_ID,
                    SKU_ROTATION_RULE_ID = ownerInfo.GetSkuRule(skuOwnerId, n)?.ROTATION_RULE_ID,
                    OWNER_ROTATION_RULE_ID = ownerInfo.GetOwner(orderInfo.OWNER_ID)?.ROTATION_RULE_ID
                });
            }).GroupBy(n =>
            {
                // The key is the SKU's own rotation rule when it is non-empty, else the owner's
                // rule, else the empty string. For example, SKU rule null and owner rule "R1" put
                // the row in group "R1".
                if (!string.IsNullOrEmpty(n.SKU_ROTATION_RULE_ID))
                {
                    return n.SKU_ROTATION_RULE_ID;
                }
                else
                {
                    return n.OWNER_ROTATION_RULE_ID ?? string.Empty;
                }
            });

            // 创建一个列表来存储排序的字段名
            List<PageInfo> sortFields = new List<PageInfo>
            {
                new PageInfo
                {
                    // Each inventory query in the loop below is sorted by SKU id.
                    SortField = "INV_LOT_LOC_LPN_CASE.SKU_ID"
                }
            };
            // One SearchParameters instance is reused for every query below. Its items are cleared
            // before each condition build so conditions from one group or line do not leak into
            // the next.
            SearchParameters search = new SearchParameters();
            foreach (var eog in oGroups)
            {
                var skuRotationRuleId = eog.Key;
                // Within a rotation group, rows are split by allocate rule. Each market SKU
                // carries only the rule of the first detail row found for it, so a SKU whose lines
                // use two rules is queried under one of them.
                foreach (var sg in eog.GroupBy(g1 => g1.ALLOCATE_RULE_ID))
                {
                    //设置库存旋转规则
                    invQueryService.Init(orderInfo.OWNER_ID);
                    // The rotation key may be the empty string when neither the SKU nor the owner
                    // has a rule.
                    invQueryService.SetRotationRuleId(skuRotationRuleId, sortFields);
                    search.QueryModel.Items.Clear();
                    //获取分配规则的查询条件
                    CommonMethod.GetSqlWhereByModel<allocate_rule_detail, location>(
                        search,
                        cacheRuleInfo.GetAllocateRuleDetails(sg.Key).OrderBy(o => o.EXECUTE_SEQ_NO).FirstOrDefault(),
                        string.Empty,
                        true,
                        false,
                        false,
                        true,
                        new List<string>() { "IS_ACTIVE", "IS_SYS_CREATED", "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE" });

                    // Conditions come only from the allocate-rule detail with the lowest
                    // EXECUTE_SEQ_NO, with the status and audit columns excluded. The inventory
                    // found for the group's ERP SKUs is appended to the shared pool.
                    invQueryService.SetCondition(search.QueryModel);

                    invsAll.AddRange(invQueryService.GetInvs(sg.Select(s => s.ERP_SKU_ID).Distinct().ToList()));
                }
            }
            List<shipping_order_detail> detailsTemp = new List<shipping_order_detail>();
            //刷新订单数据
            UnitOfWorkWrap.UsingNewTracking();
            cacheSpOrderAllocateInfo.Fill(new List<string>() { shippingOrderId }, null, null, null,detailsTemp);


            // Keeps lines of allocatable SKUs that are still New and have quantity left. Lines
            // filled between the first read and this point drop out here.
            var detailsfilter = detailsTemp.Where(n => marketSkuIds.Contains(n.SKU_ID) && n.ORDER_STATUS_SC == OrderStatus.New && n.GetOrderAvailableQty() > 0).ToList();

            var wh = CommonMethod.GetWh(Unity);
            #region 循环订单

            foreach (var detail in detailsfilter)
            {
                // Each line gets its own child container and unit of work, so one line's changes
                // are committed or reset on their own.
                using var scope = UnityTool.GetCreateChildContainer(wh);
                var crudT = scope.Resolve<CrudRepositoryBase>();
                var unitWrap = scope.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                // Commits are blocked while allocating so the processor cannot commit partway.
                // ResetCommit re-enables them just before the single explicit Commit.
                unitWrap.ProhibitCommit();
                try
                {
                    #region 重新查询订单信息
                    // The line and its lot rows are re-read through the scoped repository, so
                    // allocation updates entities tracked by this line's unit of work.
                    var detailQ = crudT.Get<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
                    var lotsQ = crudT.Get<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
                    #endregion

                    #region 获取消耗库存
                    var erpSkuIds = skuConvertProcessor.GetERPSkuIds(detail.SKU_ID);

                    // The line's lot rows become filter conditions on inventory, with the line id
                    // and audit columns ignored, so a line with lots only takes matching stock.
                    search.QueryModel.Items.Clear();
                    //获取批次的查询条件
                    CommonMethod.GetSqlWhereByModel<shipping_detail_lot, vinventory>(
                        search,
                        lotsQ,
                        string.Empty,
                        true,
                        false,
                        false,
                        true,
                        new List<string>() { "LINE_ID", "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE" });

                    // Filters the in-memory pool, not the database: first to the line's ERP SKUs,
                    // then by the lot conditions.
                    var invsConsume = invsAll.Where(n => erpSkuIds.Contains(n.SKU_ID)).AsQueryable().Where(search.QueryModel).ToList();
                    #endregion

                    #region 消耗库存
                    //初始化分配服务
                    defaultAssignInvProvide.SetVinventories(invsConsume);
                    //执行分配
                    var invService = scope.Resolve<OrderAllocateProcessor>();
                    invService.Init(defaultAssignInvProvide);
                    invService.Allocate(detailQ);
                    unitWrap.ResetCommit();
                    unitWrap.Commit();
                    //消耗
                    invUsedService.UsingReduce(invsConsume, invService.PickDetails.Map<List<shipping_pick_detail>,List<vinventory>>(), nameof(shipping_order_detail.ALLOCATED_QTY));
                    rs.Add(new SyncResult()
                {
                    IS_OK = "Y",
                    DATA_ID = shippingOrderId,
                });
                    #endregion
                }
                catch (Exception e)
                {
                    // Discards the line's pending changes, records the error with the line id, and
                    // moves on to the next line. An exception from the usage step after Commit
                    // also lands here, after that line's changes are already saved.
                    unitWrap.Reset();
                    rs.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        DATA_ID = shippingOrderId,
                        DATA_LINE_ID = detail.LINE_ID.ToString(),
                        ERROR_MSG = e.Message
                    });
                }
            }
            #endregion
            #endregion
            return rs;
        }

        /// <summary>
        /// 计算虚拟库存
        /// </summary>
        /// <param name="uniqueInvs"></param>
        /// <param name="item"></param>
        private void CalInvacilbleQty(Dictionary<string, vinventory> uniqueInvs, KeyValuePair<string, ShippingPickDetailQueryDTO> item)
        {
            // Looks up the inventory row by the pick key and throws BusinessException when the key
            // is missing. It also throws when the row's AVAILABLE_QTY is below the item's
            // AVAILABLE_QTY, e.g. 5 against 8. Otherwise it writes the item's ALLOCATED_QTY into
            // the row.
            if (!uniqueInvs.ContainsKey(item.Key))
            {
                throw new BusinessException($"未获取到库存信息{item.Key}");
            }
            var inv = uniqueInvs[item.Key];

            if (inv.AVAILABLE_QTY < item.Value.AVAILABLE_QTY)
            {
                throw new BusinessException($"库存{item.Key},可用量{inv.AVAILABLE_QTY}小于使用量{item.Value.AVAILABLE_QTY}"); 
            }
            inv.AVAILABLE_QTY = item.Value.ALLOCATED_QTY;
        }
        void CheckOrderDetailHasExist(shipping_order_detail d, string shippingOrderId, decimal lineId)
        {
            // Throws a BusinessException with a localised message that names the order id when the
            // line is null.
            if (d == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]明细不存在或已删除"), C.R(nameof(shipping_order_detail.SHIPPING_ORDER_ID)), shippingOrderId, lineId));
            }
        }
        void CheckOrderExist(string shippingOrderId, object orderInfo)
        {
            // Throws a BusinessException with a localised message naming the order id when the
            // order lookup returned nothing.
            if (orderInfo == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R(nameof(shipping_order.SHIPPING_ORDER_ID)), shippingOrderId));
            }
        }
        void CheckHasAllocateMarketSku(string shippingOrderId, List<string> marketSkuIds)
        {
            // Throws when the list is empty. Both calls sit before any lock is taken, so the
            // allocation stops before locking or querying inventory.
            if (marketSkuIds.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有可分配营销货品"), C.R(nameof(shipping_order.SHIPPING_ORDER_ID)), shippingOrderId));
            }
        }

    }
}
