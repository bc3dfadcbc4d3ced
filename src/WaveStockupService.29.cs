/*
 * Groups wave stock-up detail rows, creates and cancels pick tasks per wave, cancels distributed
 * stock-up containers, and finds the largest stock-up location for a waybill. ToGroupByStockupRule
 * merges rows whose key, built from the owner's stock-up rule fields, is the same. The pick-task
 * and cancel paths take a named lock for the warehouse before calling the shipping wave service.
 * Per-item failures are turned into SyncResult rows instead of exceptions. CancelDistributeStockup
 * relies on InitWave filling the shared _wave field (and clearing cached details and template)
 * before the Check helpers read it.
 */
using SCM.Contract.WMS7.ContractModel;
using System;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Modle;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LogServiceProxyReference;
using SCM.WMS7.Service.Master;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        #region 波次生成出库单(2020-05-08)
        public List<ShippingStockupDetailQueryDTO> ToGroupByStockupRule(List<ShippingStockupDetailQueryDTO> data)
        {
            // Null or empty input comes back as the same reference. The owner is taken from the
            // first row only, so every row is assumed to share that OWNER_ID.
            if (data == null || data.Count == 0) { return data; };

            var service = _unity.Resolve<IStockupRuleService>();

            var owenrId = data.First().OWNER_ID;

            var owner = this._repo.Get<SCM.WMS7.Model.Models.owner>(n => n.OWNER_ID == owenrId, false);

            //出库策略【加工关系】
            var trackFilters = service.GetTrackFiltersDetails(owner.STOCKUP_RULE_ID);

            // With no track filter fields on the rule, the rows are returned unchanged and
            // ungrouped.
            if (trackFilters.Count > 0) 
            {
                var lists = new List<ShippingStockupDetailQueryDTO>();
                var fields = trackFilters.Select(n => n.FIELD_ID).ToArray();
                var grouped = new Dictionary<string, List<ShippingStockupDetailQueryDTO>>();
               
                foreach (var item in data)
                {
                    // The key comes from d, not from item. d is filled by Extend using the rule's
                    // field ids and then given PACK_QTY, so rows with a different PACK_QTY never
                    // share a key.
                    var d = new ShippingStockupDetailQueryDTO();
                    SCM.WMS7.DTO.AutoMapper.Extend(d, item, string.Empty, false, null, fields);
                    d.PACK_QTY = item.PACK_QTY;

                    string key = CommonMethod.GenerateUniqueKey(d);

                    if (!grouped.ContainsKey(key))
                    {
                        grouped.Add(key, new List<ShippingStockupDetailQueryDTO>());
                    }
                    // Each group keeps the original rows, not the partial copies, so the totals
                    // below read the full values.
                    grouped[key].Add(item);
                }

                foreach (var key in grouped)
                {
                    var first = key.Value.First();
                    // The merged row is a mapped copy of the group's first row, so any field not
                    // overwritten below keeps that row's value.
                    var d = WmsAutoMapper.Mapper.Map<ShippingStockupDetailQueryDTO, ShippingStockupDetailQueryDTO>(first);
                    d.AVAILABLE_QTY = key.Value.First().AVAILABLE_QTY;
                    // Stock-up and picked quantities are summed over every row in the group.
                    d.STOCKUP_QTY = key.Value.Sum(n => n.STOCKUP_QTY);
                    d.PICKED_QTY = key.Value.Sum(n => n.PICKED_QTY);
                    // Original and order quantities are counted once per ORDER_LINE_ID, because
                    // several rows can share one order line. Example: two rows from line A with
                    // ORDER_QTY 5 and one from line B with 3 give 8, not 13.
                    d.ORIGINAL_QTY = key.Value.GroupBy(n => n.ORDER_LINE_ID).Select(s => s.First().ORIGINAL_QTY).Sum(d => d);
                    d.ORDER_QTY = key.Value.GroupBy(n => n.ORDER_LINE_ID).Select(s => s.First().ORDER_QTY).Sum(d => d);
                    // The distinct order line ids let callers trace the merged row back to its
                    // source lines.
                    d.ORDER_LINE_IDS = key.Value.Select(a => a.ORDER_LINE_ID).Distinct().ToList();
                    lists.Add(d);
                }
                return lists;
            }

            return data;
        }

        /// <summary>
        /// 生成该波次明细对应的拣货任务
        /// </summary>
        /// <param name="waveIds"></param>
        public List<SyncResult> CreatePickTask(List<string> waveIds)
        {
            // Returns one SyncResult per wave id, in input order; a null or empty list gives an
            // empty result.
            var list = new List<SyncResult>();
            if (waveIds != null && waveIds.Count > 0)
            {
                var service = _unity.Resolve<IShippingWaveService>();

                // Auto-detect is switched off once before the loop and is not switched back within
                // this method.
                _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().SetIsIngoreAutoDetect(true);

                for (var i = 0; i < waveIds.Count; i++)
                {
                    var waveId = waveIds[i];
                    // The lock name "PickTask" carries no wave id, unlike CancelPickTask. NoWait
                    // means a lock already held elsewhere surfaces as an exception from Lock,
                    // which the catch below turns into an "N" result for that wave.
                    using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("PickTask", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
                    {
                        @lock.SetWhId(CommonMethod.GetWhGid(_unity));
                        int expireTime = 1000 * 60 * 60;//过期时间,1小时
                        @lock.SetExpireTime(expireTime);
                        try
                        {
                            // Lock is inside the try, so a lock failure for one wave does not stop
                            // the remaining waves.
                            @lock.Lock();

                            //检查上次是否已经终止，原子缓存回退实现功能，请参阅该方法的文档
                            using (var c = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<ReplenishmentOperationDesc>("ProcessingReplenishment"))
                            {
                                c.SetWhId(CommonMethod.GetWhGid(_unity));
                                // Runs after the lock is held and before any task is created,
                                // retrying up to three times.
                                c.MakesureNoUsing(QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                            }

                            service.CreatePickTask(waveId);
                            list.Add(new SyncResult() { WH_ID = "", DATA_ID = waveId, DATA_LINE_ID = "", IS_OK = "Y" });
                        }
                        catch (Exception ex)
                        {
                            // The nested try keeps a failure while logging, messaging or writing
                            // the operation log from escaping the loop.
                            try
                            {
                                LogEx.LogInfo("生成波次拣货任务失败" + waveId + ":" + JsonConvert.JsonSerializer(ex, false));

                                //发送消息
                                MessageTool.SendMessage($"{(string.IsNullOrEmpty(User.UserName) ? User.UserID : User.UserName)} 您好，波次单[{waveId}]生成波次拣货任务失败,失败原因:{ex.Message + LogEx.GetTransactionId()},请检查!", null, null, User, UserContext.GetUserSessionID(), false, User.UserID, "个人消息");
                                //记录本地操作信息
                                OperationLog(new List<string>() { waveId }, C.R("生成波次拣货任务失败,失败原因:" + ex.Message + LogEx.GetTransactionId()), "WAVE", true, false);
                            }
                            catch (Exception e)
                            {
                                LogEx.LogDebug(e.Message);
                            }
                            // The outer exception's message is returned whether or not the logging
                            // above succeeded.
                            list.Add(new SyncResult() { WH_ID = "", DATA_ID = waveId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                        }
                    }
                }
            }
            return list;
        }


        /// <summary>
        /// 取消波次拣货任务
        /// </summary>
        /// <param name="tasks">指定的拣货任务(为null表示为全部下达的拣货任务，否则表示为只取消指定的拣货任务</param>
        public void CancelPickTask(string waveId, List<wave_pick_task> tasks = null)
        {
            var service = _unity.Resolve<IShippingWaveService>();
            // Unlike CreatePickTask, the lock is keyed by waveId, so only a second cancel of the
            // same wave conflicts. It expires after 10 minutes.
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("CancelPickTask", waveId, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                @lock.SetWhId(CommonMethod.GetWhGid(_unity)); 
                int expireTime = 1000 * 60 * 10;//过期时间，10分钟
                @lock.SetExpireTime(expireTime);
                // Lock is called outside any try, so a NoWait failure propagates to the caller and
                // nothing is cancelled.
                @lock.Lock();

                // A null tasks list is passed through unchanged to the wave service.
                service.CancelPickTask(waveId, tasks);
            }
        }

        /// <summary>
        /// 操作记录日志（已提交）
        /// </summary>
        void OperationLog(List<string> ids, string type, string operationType = "WAVE", bool isCommit = true, bool isSucess = true)
        {
            try
            {
                var service = _unity.Resolve<IShippingOperationService>();
                // type is passed as the fifth argument; a failure entry adds the code
                // "BaseInfoService_000216" where a success passes an empty string.
                service.AddOperationInfoNew(ids, isSucess ? string.Empty : "BaseInfoService_000216", "Outbound_000488", string.Empty, type, operationType, CommonMethod.GetWhGid(_unity));
                service.InsertOperation();
                if (isCommit)
                {
                    service.Save();
                }
            }
            catch (Exception ex)
            {
                // Any error while logging is swallowed and written at debug level, so the caller's
                // result is never changed by it.
                LogEx.LogDebug(ex.Message);
            }
        }

        /// <summary>
        /// 获取单号最大备货的资源位置
        /// </summary>
        /// <param name="waybillNo"></param>
        public ShippingOrderStockUpQueryDTO GetStotupResultByWaybillNo(string waybillNo)
        {
            var shipingOrderStockUp = new ShippingOrderStockUpQueryDTO();

            //根据买家单号查询原始出库单信息
            SearchParameters searchParameters = new SearchParameters();
            // Page size 9999 takes all orders with this waybill in one page.
            searchParameters.PageInfo.PageSize = 9999;
            searchParameters.QueryModel.Items.Add(new ConditionItem("WAYBILL_NO", QueryMethod.Equal, waybillNo));
            var shipingqueryable = _repo.GetByPage<SCM.WMS7.Model.Models.shipping_order>(searchParameters);
            if (shipingqueryable != null)
            {
                var stockUpStatus = new List<int>
                    {    
                        10,
                        20
                    };
                // Only the order ids are used; stock-up details with status 10 or 20 for those
                // orders are then loaded.
                var shippingOrders = shipingqueryable.Select(o => o.SHIPPING_ORDER_ID);
                //根据原始单信息查询备货信息
                var stockDetailList = _repo.GetByQuery<shipping_stockup_detail>(f => stockUpStatus.Contains(f.STOCKUP_STATUS_SC) && shippingOrders.Contains(f.SHIPPING_ORDER_ID), true).ToList();
                if (stockDetailList.Count() > 0)
                {
                    var locList = stockDetailList.Select(o => o.LOC).ToList();
                    //根据库位编号查询库位信息
                    var locationList = _repo.GetByQuery<SCM.WMS7.Model.Models.location>(f => locList.Contains(f.LOC), true).ToList();
                    if (locationList.Count() > 0)
                    {
                        // Inner join on LOC: stock-up rows whose LOC has no location record are
                        // dropped.
                        var dto = stockDetailList.Join(locationList, a => a.LOC,
                                                                     b => b.LOC,
                                                                     (a, b) => new ShippingOrderStockUpQueryDTO
                                                                     {
                                                                         STOCKUP_QTY = a.STOCKUP_QTY,
                                                                         WAYBILL_NO = waybillNo,
                                                                         LOCATION_UDF1 = b.LOCATION_UDF1
                                                                     });
                        if (dto.Count() > 0)
                        {
                            // Takes the highest STOCKUP_QTY and breaks ties by the smallest
                            // LOCATION_UDF1. Example: rows (5, "B"), (5, "A"), (3, "C") return the
                            // (5, "A") row.
                            var maxQty = dto.Max(o => o.STOCKUP_QTY).ToString();
                            var shipingstockup = dto.Where(o => o.STOCKUP_QTY == Convert.ToDecimal(maxQty)).OrderBy(o => o.LOCATION_UDF1).FirstOrDefault();
                            shipingOrderStockUp = shipingstockup;
                            return shipingOrderStockUp;
                        }
                    }

                }
            }
            // When no order, detail or location matches, an empty DTO is returned rather than
            // null.
            return shipingOrderStockUp;
        }

        public void UpdateLocConverge(string waveId, List<string> toLpnIds, string locConvergeId)
        {
            // Duplicates are removed so the same LPN id is neither reported nor queried twice.
            toLpnIds = toLpnIds.Distinct().ToList();
            string[] existLps = _repo.GetQueryableByQuery<shipping_container>(n => toLpnIds.Contains(n.SHIPPING_CONTAINER_ID)).AsNoTracking().Select(n => n.SHIPPING_CONTAINER_ID).ToArray();
            if (existLps.Length > 0)
            {
                // If any target id already exists as a shipping container, the call fails and
                // lists all such ids before anything is updated.
                throw new BusinessException(string.Format("{0}[{1}]已发放!", C.R("TO_LPN_ID"), existLps.Plain()));
            }
            var details = _repo.GetByQuery<wave_stockup_lpn_sampled_dtl>(n => n.WAVE_ID == waveId && toLpnIds.Contains(n.LPN_ID)).ToList();
            if (details.Count == 0)
            {
                // At least one sampled LPN detail for this wave and these ids must exist.
                throw new BusinessException(string.Format("{0}[{1}]没有计算托任务", C.R("WAVE_ID"), waveId));
            }
            foreach (var item in details)
            {
                item.LOC_CONVERGE = locConvergeId;
                AutoFillModelData(item);
            }
            // All matching details are updated and committed together in one unit of work.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 设置波次生成选项
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(WaveStockupOptions options)
        {
            // Stores the options as given, without validation; null is accepted.
            _options = options;
        }



        /// <summary>
        /// 取消备货任务
        /// </summary>
        /// <param name="containerIds"></param>
        public List<SyncResult> CancelDistributeStockup(string waveId, List<string> containerIds)
        {
            var list = new List<SyncResult>();

            var service = _unity.Resolve<ShippingContainerService>();

            var excepts = new List<string>();

            try
            {
                // InitWave sets _wave, which CheckWaveExists then reads; calling the check first
                // would test a stale or null wave.
                InitWave(waveId);
                CheckWaveExists();

                foreach (var containerId in containerIds)
                {
                    try
                    {
                        // Each container is deleted on its own, with ShippingContainerStatus.New
                        // passed as the status argument, so one failure does not stop the others.
                        service.DeleteMain(new List<string>() { containerId }, ShippingContainerStatus.New);
                        list.Add(new SyncResult() { IS_OK = "Y", DATA_ID = containerId });
                    }
                    catch (Exception ex)
                    {
                        list.Add(new SyncResult() { IS_OK = "N", DATA_ID = containerId, ERROR_MSG = ex.Message });
                        // Failed ids are collected so that no delete message is sent for them
                        // later.
                        excepts.Add(containerId);
                    }
                }
            }
            catch (Exception ex)
            {
                // A wave-level failure gives a single "N" result with no DATA_ID and excludes
                // every container from the delete message.
                list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                if (containerIds != null) excepts.AddRange(containerIds);
            }
            // The operation log is written and committed whether or not any delete succeeded.
            OperationLog(new List<string>() { waveId }, "OutboundInfoService_000456", "WAVE", true);

            // Delete messages go out asynchronously after the result is built, only for containers
            // not in excepts.
            new TaskContextWithWh(_unity).RunAsync((taskUnity) =>
            {
                taskUnity.Resolve<ShippingContainerService>().SendDeleteMessage(taskUnity, containerIds.Where(s => !excepts.Contains(s)).ToList());
            });

            return list;
        }

        void CheckContainerExists(shipping_container container, string containerId)
        {
            if (container == null)
            {
                throw new BusinessException(C.R("容器[" + containerId + "]不存在或已删除"));
            }
        }

        void CheckShippingContainerStatus(shipping_container container, params int[] status)
        {
            // An empty status list skips the check. A null STATUS is compared as 0 through
            // GetValueOrDefault.
            if (status.Length != 0 && !status.Contains(container.STATUS.GetValueOrDefault()))
            {
                var sys = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, null);
                // The error lists the allowed statuses by their names from the shipping container
                // status code setting.
                throw new BusinessException(C.R(string.Format("容器不是[{0}]状态", string.Join(",", status.Select(n => sys.GetDetailName(n.ToString()))))));
            }
        }

        void CheckContainerExists(List<shipping_container> containerList)
        {
            if (containerList == null || !containerList.Any())
            {
                throw new BusinessException(C.R("容器不存在或已删除"));
            }
        }

        void CheckStockupDetailExists(List<shipping_stockup_detail> stockupList)
        {
            if (stockupList == null || !stockupList.Any())
            {
                // Reads _wave.WAVE_ID, so InitWave must have set a non-null wave first.
                throw new BusinessException(C.R("WAVE_ID") + ":" + _wave.WAVE_ID + C.R("Outbound_000534"));
            }
        }

        void CheckWaveExists()
        {
            if (_wave == null)
            {
                throw new BusinessException(C.R("波次单不存在或已删除"));
            }
        }

        void InitWave(string waveId)
        {
            this._wave = this._repo.Get<wave>(n => n.WAVE_ID == waveId, false);
            // Clears the cached details and template so data loaded for a previous wave is not
            // reused for this one.
            Reset();
        }

        void Reset()
        {
            _waveDetails = null;
            _waveTemplate = null;
        }
        #endregion
    }
}
