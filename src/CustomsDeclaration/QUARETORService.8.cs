/*
 * Serves several warehouse steps: prompts shown after picking, converging and sowing; syncing
 * replenishment priority; blocking putaway of items with no measurements; shelf-life inventory
 * counts; updating shipping orders one by one; and automatic allocation. Most methods query
 * through the shared repo and resolve helper objects from the unity container, and each helper is
 * initialised or configured before it is run. The shelf-life and order-update paths take a
 * QuantumLock for the current warehouse, call UnitOfWorkWrap.ProhibitCommit, run a processor's
 * Init and then its execute method, and finish with AppServiceCommon.Commit.
 */
using AutoMapper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.QUARETOR;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration.QUARETOR;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Debug;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.Query;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Pick;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR;
using SCM.Configration.DTO.Query;
using SCM.RoleManage.DTO;
using Quantum.Extension;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ReflectionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.CommonThread;
using SCM.WMS7.Service.Common.MyThread;
using SCM.WMS7.Service.CustomsDeclaration.ShelfLifeInvCount;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Outbound.Wave.WaveRelevant;
using SCM.WMS7.Service.RuleCore;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Inv;
using System.Linq.Expressions;
using Newtonsoft.Json;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// EHSY定制化服务
    /// </summary>
    public partial class QUARETORService: AppServiceBase
    {
        /// <summary>
        /// Returns null unless the task is pick-completed and the wave data yields an order;
        /// otherwise the prompt names the converge location of that order's wave.
        /// </summary>
        public string GetSignleSkuWavePickCompletedHelpInfo(string taskId)
        {
            if (!IsTaskPickCompleted(taskId))//任务是否已拣货完成
            {
                return null;
            }
            var waveRelatedData = unity.Resolve<IWaveRelatedData>();
            // GetOrder is called twice, once for this null check and once to read WAVE_ID.
            if (waveRelatedData.GetOrder() == null)//获取拣货的订单
            {
                return null;
            }
            var waveId = waveRelatedData.GetOrder().WAVE_ID;
            // Matches location_converge rows whose LOC_UDF2 equals the wave id; if several match,
            // FirstOrDefault takes one, and if none match the prompt ends with no location.
            var convergeLoc = repo.GetQueryableByQuery<location_converge>(n => n.LOC_UDF2 == waveId)
                .Select(n => n.LOC_CONVERGE).FirstOrDefault();//根据波次获取复合区
            return $"请送至复核区{convergeLoc}";
        }

        public string GetLocConvergeCompleteHelpInfo(string taskId)
        {
            // Needs a wave_pick_task with this TASK_ID in the Picked status; any other status, or
            // no task, gives null.
            if (!repo.GetQueryableByQuery<wave_pick_task>(n => n.TASK_ID == taskId && n.TASK_STATUS == WaveTaskStatus.Picked).Any())
            {//如果对应拣货任务不是已拣货的情况下返回空
                return null;
            }
            var specialTask = unity.Resolve<SpecialTask>();
            specialTask.Init(taskId);
            // The special check comes before the small-item check, so an order that passes both
            // gets the special converge-area prompt.
            if (specialTask.IsSpecialTask())//如果订单是特殊单据
            {
                return "任务拣货完成,请送到特殊合流区进行合流";
            }

            if (specialTask.IsSmallTask())//如果对应订单是小件商品则返回合流区提示信息
            {
                return "任务拣货完成,请送到合流区进行合流";
            }
            return null;
        }

        public string GetSowingCompleteHelpInfo(string waveId)
        {
            return $"请送至复核台进行复核打包";
        }

        public List<v_shipping_pick_list_scd> SearchShippingPickDetails(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            // Reads one page of the view as selected by searchParameters; ToList materialises only
            // that page.
            var result = repo.GetByPage<v_shipping_pick_list_scd>(searchParameters).ToList();
            return result;
        }

        /// <summary>
        /// 根据高优先级的代码同步补货任务
        /// </summary>
        /// <param name="replenishmentId"></param>
        public void SyncReplenishmentHighPriotity(string replenishmentId)
        {
            decimal highVal;

            //获取系统代码中优先级为高的Code
            var firstPriority = CommonMethod.GetSysCodeDictonary("ReplenishmentPriotity", Unity)
                                            .FirstOrDefault(w => w.Value == "高");
            // If the matched entry has an empty Key, no high priority is configured and nothing is
            // synced.
            if (string.IsNullOrEmpty(firstPriority.Key))
            {//未设置系统代码
                return;
            }
            // A Key of "1" gives highVal 1; a Key of "H" fails to parse and raises a
            // BusinessException.
            if (!decimal.TryParse(firstPriority.Key, out highVal))
            {//系统代码中的值不是数值类型
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"{C.R("系统代码")}【ReplenishmentPriotity】{C.R("[高]Code必须为数值类型")}");
            }

            //获取补货任务对应的补货节点
            var replenishmentTemplateId = repo.GetQueryableByQuery<replenishment>(w => w.REPLENISHMENT_ID == replenishmentId && w.PRIPRITY == highVal)
                .Select(s => s.REPLENISHMENT_TEMPLATE_ID).FirstOrDefault();
            if (string.IsNullOrEmpty(replenishmentTemplateId))
            {
                return;
            }

            //将对应未完成的补货任务的优先级设置为高
            var unCompletedStatus = new string[] { ReplenishmentStatus.New.ToString(), ReplenishmentStatus.Assign.ToString(),
                                                    ReplenishmentStatus.Get.ToString()};
            // Tasks that already have highVal are filtered out, so only tasks whose priority
            // actually changes are loaded.
            var replenishments = repo.GetByQuery<replenishment>(w => w.REPLENISHMENT_TEMPLATE_ID == replenishmentTemplateId
                                                                        && w.PRIPRITY != highVal
                                                                        && unCompletedStatus.Contains(w.REPLENISHMENT_STATUS_SC));
            // Changes are made on the loaded entities and written by the Commit that follows.
            foreach (var rep in replenishments)
            {
                rep.PRIPRITY = highVal;
            }
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 检查上架商品是否存在未采集尺寸或重量的新品
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineIds"></param>
        public void CheckPutAwaySku(string receiptId, List<decimal> lineIds)
        {
            // A zero in any one of length, width, height or gross weight flags the item; an item
            // with LENGTH 10 and Width 0 is flagged.
            var unCollectedItems = GetItems(receiptId, lineIds)
                .Where(a => a.LENGTH == 0M || a.Width == 0M || a.Height == 0M || a.GrossWGT == 0M).ToList();
            if (unCollectedItems.Any())
            {
                // The message lists each flagged ItemID once, joined by commas.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Join(",", unCollectedItems.Select(a => a.ItemID).Distinct().ToList()) + "为新品未采集物");
            }
        }

        /// <summary>
        /// 获取收货单上架明细对应的商品信息
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        public List<ItemAllQueryDTO> GetItems(string receiptId, List<decimal> lineIds)
        {
            var receiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
            var receiveTip = unity.Resolve<QUARETORReceiveTip>();
            // Register must run before GetPutawayDetails, which reads the details of the
            // registered receipt.
            receiptRelatedData.Register(receiptId);
            // An empty lineIds list selects every putaway detail of the receipt; a null list
            // throws at Any().
            var putawayDetails = lineIds.Any() ? receiptRelatedData.GetPutawayDetails(lineIds) : receiptRelatedData.GetPutawayDetails();
            var skuIds = putawayDetails.Select(a => a.SKU_ID).Distinct().ToList();
            var ownerIds = putawayDetails.Select(a => a.OWNER_ID).Distinct().ToList();
            // The item search is built from the distinct SKU ids and owner ids of those details.
            return SCMConfigrationClinet.GetInstance().SearchItems(receiveTip.BuildItemSearchParameters(skuIds, ownerIds));
        }

        #region  盘点

        /// <summary>
        /// 效期盘点执行
        /// </summary>
        /// <param name="request"></param>
        public void ShelfLifeInvCountExecute(ShelfLifeInvCountRequestDTO request)
        {
            // The lock is keyed by function name and count id, retries once, and is released when
            // the using scope ends.
            using var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShelfLifeInvCountExecute", request.InvCountId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            //1.进行并发控制
            qlock.SetWhId(CommonMethod.GetWhGid(Unity));
            qlock.Lock();
            UnitOfWorkWrap.ProhibitCommit();
            //2.为每个字段进行赋值
            var processor = this.Unity.Resolve<ShelfLifeInvCountExecuteProcessor>();
            // Init receives the request before Execute runs; the commit follows only if Execute
            // returns without throwing.
            processor.Init(request);
            processor.Execute();
            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 效期盘点确认
        /// </summary>
        /// <param name="invCountId"></param>
        public void ShelfLifeInvCountConfirm(string invCountId)
        {
            // Same lock-then-process sequence as the execute step, but with the default lock
            // condition.
            using var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShelfLifeInvCountConfirm", invCountId);
            //1.进行并发控制
            qlock.SetWhId(CommonMethod.GetWhGid(Unity));
            qlock.Lock();
            UnitOfWorkWrap.ProhibitCommit();
            //2.为每个字段进行赋值
            var processor = this.Unity.Resolve<ShelfLifeInvCountConfirmProcessor>();
            processor.Init(invCountId);
            processor.Execute();
            AppServiceCommon.Commit(this);
        }

        

        /// <summary>
        /// 查询给定盘点明细的系统库存信息
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public List<vinventory> GetShelfLifeInvCountInvs(string invCountId, decimal lineId)
        {
            // Looks up the count line by the composite key of count id and line id; if no line
            // matches, an empty list is returned.
            var invCountDetail = repo.GetByID<inv_count_detail>(invCountId, lineId);
            if (invCountDetail == null)
            {
                return new List<vinventory>();
            }
            var sku = repo.GetByID<sku>(invCountDetail.OWNER_ID, invCountDetail.SKU_ID);
            var invKey = new InvKey()
            {
                LOC = invCountDetail.LOC,
            };
            // The LPN is added to the key only when GetRealString yields a non-empty value;
            // otherwise inventory is matched by location alone.
            if (!string.IsNullOrEmpty(invCountDetail.LPN_ID.GetRealString()))
            {
                invKey.LPN_ID = invCountDetail.LPN_ID;
            }
            // Lot attributes are mapped from the count detail and filter the inventory query
            // together with the key.
            var lotAtt = WmsAutoMapper.Mapper.Map<LotAttributeDTO>(invCountDetail);
            var invService = unity.Resolve<InvAllocateService>();
            // SetSku must be called before GetInvs so the query uses this SKU.
            invService.SetSku(sku);
            return invService.GetInvs(invKey, lotAtt);
        }

        #endregion 盘点

        #region  EHSY原单更新

        /// <summary>
        /// EHSY更新原单
        /// </summary>
        /// <param name="orders"></param>
        public List<SyncResult> UpdateShippingOrders(List<QUARETOROrderDTO> orders)
        {
            var returns = new List<SyncResult>();
            // One lock manager is reused for every order and re-initialised with each
            // SHIPPING_ORDER_ID, retrying three times.
            using var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("QUARETORUpdateShippingOrder");
            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
            foreach (var nameValue in orders)
            {
                lockManager.Init(nameValue.SHIPPING_ORDER_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                // Lock is called outside the try block, so a lock failure leaves the loop and no
                // result list is returned.
                lockManager.Lock();
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var processor = unity.Resolve<UpdateShippingOrderProcess>();
                    processor.Init(nameValue);
                    processor.Exceute();
                    // Each order is committed on its own, so orders that succeeded earlier stay
                    // saved when a later one fails.
                    AppServiceCommon.Commit(this);
                    // Results follow the input order and hold no order id, so callers match them
                    // to orders by position.
                    returns.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // Any exception from init, processing or commit is recorded as an "N" result
                    // with its message, and the loop moves on.
                    returns.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return returns;
        }
        #endregion
        #region 成品拣货信息

        #endregion

        #region 库存核减

        public List<SyncResult> AutoAllocate(string shippingOrderIdList, WHConfigQueryDTO wh, string allocateRuleId, string rotationRuleId = null)
        {
            // Both rule ids are checked before any service is configured; a null or empty id skips
            // its check.
            CheckAllocateRuleIdExist(allocateRuleId);
            CheckRotationRuleIdExist(rotationRuleId);

            var outboundAdditionalProcess = unity.Resolve<OutboundAllocateAdditionalProcess>();
            var outboundInfoService = unity.Resolve<OutboundInfoService>();
            // The allocate rule, rotation rule and additional process are set on the service
            // before AutoAllocate is called.
            outboundInfoService.AssignAllocateRuleId = allocateRuleId;
            outboundInfoService.SetRotationRuleId(rotationRuleId);
            outboundInfoService.SetAdditionalProcess(outboundAdditionalProcess);
            return outboundInfoService.AutoAllocate(shippingOrderIdList, wh);
        }

        /// <summary>
        /// 检查分配规则id是否存在
        /// </summary>
        /// <param name="allocateRuleId"></param>
        private void CheckAllocateRuleIdExist(string allocateRuleId)
        {
            // An empty id is accepted without a lookup.
            if (string.IsNullOrEmpty(allocateRuleId))
            {
                return;
            }
            // The rule is looked up in the cached rule info; if it is absent, a localised "does
            // not exist or was deleted" BusinessException is thrown.
            var allocateRule = unity.Resolve<CacheRuleInfo>().GetAllocateRule(allocateRuleId);
            if (allocateRule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ALLOCATE_RULE_ID"), allocateRuleId));
            }
        }

        /// <summary>
        /// 检查轮询规则id是否存在
        /// </summary>
        /// <param name="rotationRuleId"></param>
        private void CheckRotationRuleIdExist(string rotationRuleId)
        {
            if (string.IsNullOrEmpty(rotationRuleId))
            {
                return;
            }
            // Same check as for the allocate rule, using the cached rotation rule.
            var rotationRule = unity.Resolve<CacheRuleInfo>().GetRatationRule(rotationRuleId);
            if (rotationRule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ROTATION_RULE_ID"), rotationRuleId));
            }
        }
        #endregion 库存核减
    }
}
