/*
 * Serves the warehouse's pick-sorting, container review, replenishment, shipping, wave
 * cancel-allocation and pick-task screens for this class. Most queries go through the shared repo
 * field, and most build or extend a QueryModel of ConditionItem filters. Write operations follow
 * one pattern: get a named lock, set the warehouse id, lock the key, call
 * UnitOfWorkWrap.ProhibitCommit so a resolved process object's writes wait, run the process, then
 * call this.Commit while the lock is still held. Imports and whole-order shipping hand their input
 * to a resolved process object through Init followed by Exceute.
 */
using SCM.WMS7.Service.CustomsDeclaration.EVMENIX;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Applications.Container.WorkContext;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Interface;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameworkCore.NetCore;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Import.CFB;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Contract;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Async;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.InvMove;
using SCM.WMS7.Service.Common.WaveProcessing;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.CFB;
using SCM.WMS7.Service.Export;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WmsEntrust;
using SCM.WMS7.Service.WmsOrderExchange;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.HPC;
using FunctionStatusProxyService;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Api;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// CFB仓库对接Service
    /// </summary>
    public partial class CFBService : AppServiceBase
    {
        /// <summary>
        /// Shared repository used by almost all reads and updates in this part of the class;
        /// SaveWaveCancelAllocateMessage resolves its own instead.
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// Unit of work that AssignReplenishmentList commits directly, instead of going through
        /// this.Commit.
        /// </summary>
        private UnitOfWork<scmwmsContext> unitOfWork;
        #region 分货

        /// <summary>
        /// 构建分货查询条件
        /// </summary>
        /// <param name="pickFilter"></param>
        /// <param name="labelIds"></param>
        /// <param name="waveIds"></param>
        /// <returns></returns>
        private QueryModel BuilldPickSearch(QueryModel pickFilter, List<string> labelIds = null, List<string> waveIds = null, bool isReview = false)
        {
            //只分拣LPN标签类型为【拣货】,
            if (labelIds != null)
            {
                // Both label conditions carry OrGroup "Label", so TO_LPN_ID and PICK_UDF2 are
                // tested as one group, apart from the wave, review and status filters.
                pickFilter.Items.Add(new ConditionItem { Field = "TO_LPN_ID", Method = QueryMethod.In, Value = labelIds, OrGroup = "Label" });
                pickFilter.Items.Add(new ConditionItem { Field = "PICK_UDF2", Method = QueryMethod.In, Value = labelIds, OrGroup = "Label" });
            }
            else
            {
                // With no label list, the same two fields are matched with Like against "PICK"
                // instead of an exact id list.
                pickFilter.Items.Add(new ConditionItem { Field = "TO_LPN_ID", Method = QueryMethod.Like, Value = "PICK", OrGroup = "Label" });
                pickFilter.Items.Add(new ConditionItem { Field = "PICK_UDF2", Method = QueryMethod.Like, Value = "PICK", OrGroup = "Label" });
            }
           
            // Adds a wave filter only when wave ids are given; a null list leaves picks from every
            // wave eligible.
            if (waveIds != null)
            {
                pickFilter.Items.Add(new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.In, Value = waveIds });
            }
            // isReview picks one side of the PICK_UDF5 "复核" split, so a single call returns either
            // reviewed lines or unreviewed lines, never both.
            if (isReview)
            {
                pickFilter.Items.Add(new ConditionItem { Field = "PICK_UDF5", Method = QueryMethod.Equal, Value = "复核" });
            }
            else
            {
                pickFilter.Items.Add(new ConditionItem { Field = "PICK_UDF5", Method = QueryMethod.NotEqual, Value = "复核" });
            }
            // Only picks whose order is New, PartPicked or Picked stay in the result. For example,
            // labelIds ["L1"], waveIds null and isReview false give five added conditions: two
            // label tests, PICK_UDF5 not equal to "复核", and this status list.
            pickFilter.Items.Add(new ConditionItem { Field = "ORDER_STATUS_SC", Method = QueryMethod.In, Value = new List<int> { OrderStatus.New, OrderStatus.PartPicked, OrderStatus.Picked } });

            // Returns the same QueryModel it was given, now with extra Items, so the caller's
            // object is changed in place.
            return pickFilter;
        }

        /// <summary>
        /// 查询有效标签
        /// </summary>
        /// <returns></returns>
        private List<string> GetLabels()
        {
            // Selects ids of labels whose LABEL_UDF1 is "拣货" and whose LABEL_UDF2 is null or
            // empty.
            return repo.GetQueryableByQuery<label>(a => a.LABEL_UDF1 == "拣货" && string.IsNullOrEmpty(a.LABEL_UDF2), false).
                        Select(x => x.LABEL_ID).ToList();
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<label> QuerySearchLabels(QueryModel search)
        {
            // Applies every condition in the QueryModel and materialises all matching rows; no
            // page size is applied here.
            return repo.GetQueryableByQuery<label>().Where(search).ToList();
        }

        /// <summary>
        /// 查询分拣明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<v_shipping_pick_list> QuerySearchPicks(QueryModel search)
        {
            return repo.GetQueryableByQuery<v_shipping_pick_list>().Where(search).ToList();
        }

        /// <summary>
        /// 查询包装信息
        /// </summary>
        /// <param name="packIds"></param>
        /// <returns></returns>
        public List<pack_detail> GetDetails(List<string> packIds)
        {
            // Contains becomes an IN filter on PACK_ID, so an empty id list returns no rows.
            return repo.GetByQuery<pack_detail>(n => packIds.Contains(n.PACK_ID));
        }

        /// <summary>
        /// 查询商品信息
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public List<sku> GetSkus(List<string> skuIds)
        {
            // Same IN-style lookup as GetDetails, keyed on SKU_ID.
            return repo.GetByQuery<sku>(n => skuIds.Contains(n.SKU_ID));
        }

        /// <summary>
        /// 根据拣货明细关键字段
        /// </summary>
        /// <param name="pickIds">拣货明细</param> 
        /// <returns></returns>
        public List<v_shipping_pick_list> GetShippingPickDetails(List<string> pickIds)
        {
            // Loads pick-list view rows by PICK_ID; the two true flags are passed unchanged to the
            // repository.
            return repo.GetByQuery<v_shipping_pick_list>(q => pickIds.Contains(q.PICK_ID), true, true).ToList();
        }

        /// <summary>
        /// 获取新建补货任务
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<replenishment> GetReplenishmentByWave(string waveId)
        {
            // Returns only the wave's replenishments in status "10", the new ones;
            // DeleteReplenishments works from this list.
            return repo.GetByQuery<replenishment>(n => n.WAVE_ID == waveId && n.REPLENISHMENT_STATUS_SC == "10");
        }

        #endregion

        #region 装箱复核

        /// <summary>
        /// 查询Id列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<string> SearchContainerIds(QueryModel search)
        {
            // AsNoTracking follows the filter, and only the id column is projected, so no full
            // container entities are loaded.
            return repo.GetQueryableByQuery<shipping_container>().Where(search).
                AsNoTracking().//不跟踪查询出来的实体（不会被缓存）
                Select(n => n.SHIPPING_CONTAINER_ID).ToList();
        }

        /// <summary>
        /// 查询对应id的对象
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<shipping_container> SearchContainersByIds(List<string> ids)
        {
            // Loads the full containers for ids found by SearchContainerIds; an empty id list
            // gives an empty result.
            return repo.GetByQuery<shipping_container>(q => ids.Contains(q.SHIPPING_CONTAINER_ID), true, true);
        }

        /// <summary>
        /// 复核装箱单
        /// </summary>
        /// <param name="containerId"></param> 
        /// <returns></returns>
        public void ShippingContainerReview(string containerId, List<decimal> LineIds)
        {
            //复核锁定
            using (var _lock = QuantumLockManagerProxy.GetQuantumLockManager<WaveStep>("ShippingContainerReview", containerId, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                // The warehouse id is set before Lock, so the lock key is the container id
                // together with the current warehouse.
                _lock.SetWhId(CommonMethod.GetWhGid(Unity));
                // RetryOneTimes means a second reviewer of the same container waits for one retry
                // only before the lock attempt gives up.
                _lock.Lock();
                // Blocks intermediate commits, so all of the review process's writes are saved
                // together by this.Commit.
                UnitOfWorkWrap.ProhibitCommit();
                var process = Unity.Resolve<ContainerReviewProcess>();
                process.Init(containerId, LineIds);
                // If the process throws, Commit is skipped and the using block still releases the
                // lock.
                process.Exceute();
                // Committing inside the using block keeps the container locked until its review is
                // stored.
                this.Commit();
            }
        }

        #endregion

        /// <summary>
        /// 保存盘点明细导入信息
        /// </summary>
        /// <param name="data">导入配置</param>
        /// <returns></returns>
        public List<SyncResult> SaveCfbImportInvCountDetail(List<CFBImportInvCountDetailDTO> data, string id)
        {
            // Only a null list is rejected; an empty list still goes to the import process.
            if (data == null) throw new BusinessException("导入数据不能为空");


            var process = Unity.Resolve<ImportInvCountDetailProcess>();
            process.Init(data, id);
            return process.Exceute();
        }

        /// <summary>
        /// 补货作业，分配
        /// </summary>
        public List<ReplenishmentQueryDTO> AssignReplenishmentList(SearchParameters queryparameters, int taskqty)
        {
            //获取当前登录用户
            var user = UserContext.GetLoginUser();

            //获取补货新建记录
            var repService = Unity.Resolve<IReplenishmentTaskService>();
            // A taskqty of zero or less skips assignment and only lists replenishments already
            // assigned to the user.
            if (taskqty > 0)
            {
                //新建的才会修改为已分配
                SearchParameters parameters = new SearchParameters();
                // The page size caps how many new tasks one call can claim; for example, taskqty 5
                // with 3 matching new tasks assigns those 3.
                parameters.PageInfo.PageSize = taskqty;
                // Copies the caller's filters before the new-status condition is added, so the
                // assignment search uses the caller's conditions plus status "10" only.
                parameters.QueryModel.Items.AddRange(queryparameters.QueryModel.Items);
                parameters.QueryModel.Items.Add(new ConditionItem { Field = "REPLENISHMENT_STATUS_SC", Method = QueryMethod.In, Value = new List<string> { "10" } }); //新建
                List<replenishment> newList = repService.Search(parameters);
                foreach (var item in newList)
                {
                    //修改为已分配
                    item.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Assign.ToString();
                    item.ASSIGN_BY = user.UserID;
                    item.ASSIGN_DATE = DateTime.Now;
                    item.UPDATED_BY = user.UserID;
                    item.UPDATED_DATE = DateTime.Now;
                    // Each claimed task is stamped with the current user and time as both assigner
                    // and updater before the single commit below.
                    repo.Update(item);
                }
                // Saves all assignments in one commit before the listing query runs, so the query
                // reads the updated rows.
                unitOfWork.Commit(true);
            }
            // These two conditions are added to the caller's own QueryModel, which stays changed
            // after the call returns.
            queryparameters.QueryModel.Items.Add(new ConditionItem { Field = "ASSIGN_BY", Method = QueryMethod.Equal, Value = user.UserID });
            queryparameters.QueryModel.Items.Add(new ConditionItem { Field = "REPLENISHMENT_STATUS_SC", Method = QueryMethod.In, Value = new List<string> {"20",
                                                                                                                                                            "30" } });
            var list = repService.Search(queryparameters);
            return WmsAutoMapper.Mapper.Map<List<replenishment>, List<ReplenishmentQueryDTO>>(list);
        }

        /// <summary>
        /// 保存导入
        /// </summary>
        public List<object> SaveImport(string id, string operation, List<object> objectList)
        {

            //自定义保存内容
            var svc = Unity.Resolve<IBaseInfoService>();

            string operFormat = string.Empty;
            // Anything after the first "|" is dropped when choosing the format; for example,
            // "SkuReplaceEditDTO|2" gives operFormat "SkuReplaceEditDTO".
            if (operation.Contains("|"))
            {
                operFormat = operation.Split('|')[0];
            }
            else
            {
                operFormat = operation;
            }
             
            List<object> objList = new List<object>();
            // Only this format is converted, by serialising the objects to JSON and reading them
            // back as SkuReplaceEditDTO; any other format sends an empty list.
            if (operFormat == "SkuReplaceEditDTO")
            {
                var list = JsonConvert.DeserializeObject<List<SkuReplaceEditDTO>>(Quantum.FrameWorkCore.JsonEx.JsonConvert.ToJson(objectList));
                objList.AddRange(list);
            }
            // The full operation string, suffix included, is passed on, not operFormat.
            return svc.SaveImport(id, operation, objList);

        }

        #region 删除补货

        public void DeleteReplenishments(string waveId)
        {
            //删除REPLENISEMMENT
            ReplenishmentService svc = Unity.Resolve<ReplenishmentService>();
            //移库
            InvMoveServiceNew moveSvc = Unity.Resolve<InvMoveServiceNew>();
            AllocateProcessor allocateProcessor = Unity.Resolve<AllocateProcessor>();
            // The wave's new replenishments are read before the lock is taken.
            List<replenishment> list = GetReplenishmentByWave(waveId).ToList();
            // The lock object is created with no key; each replenishment id is set as the key
            // inside the loop.
            using (var _lock = QuantumLockManagerProxy.GetQuantumLockManager<ReplenishmentOperationDesc>("ReplenishmentDeleteTask", null, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                _lock.SetWhId(CommonMethod.GetWhGid(Unity));
                //提交锁定
                UnitOfWorkWrap.ProhibitCommit();
                // Deletes happen one task at a time, and all of them are held back by
                // ProhibitCommit until the single commit after the loop.
                foreach (var item in list)
                {
                    //锁定任务关联信息
                    _lock.Init(item.REPLENISHMENT_ID);
                    // Locks the current replenishment id with up to three retries before that task
                    // is deleted.
                    _lock.Lock();
                    svc.Delete(item.REPLENISHMENT_ID);
                    //若关联了移库单
                    if (!string.IsNullOrEmpty(item?.MOVE_ID))
                    {
                        //释放分拣，移库取消分配已支持少量商品匹配拣货，直接调用取消分配
                        var relateData = Unity.Resolve<CacheInvMoveRelatedData>();
                        relateData.Register(item?.MOVE_ID);
                        var picks = relateData.GetPicks();

                        // Allocation is cancelled only when the linked move still has picks; the
                        // move itself is deleted either way.
                        if (picks.Any())
                        {
                            allocateProcessor.SetRelatedData(relateData);
                            // The processor gets the move's related data and its picks before
                            // Cancel is called for the related order.
                            allocateProcessor.SetCancelProcessData(relateData.GetPicks());
                            // 调用分拣取消分配
                            allocateProcessor.Cancel(relateData.OrderId);
                        }

                        // The move's details are deleted before its header.
                        moveSvc.Init(item?.MOVE_ID);
                        //删除明细
                        moveSvc.DeleteDetails();
                        //删除主类
                        moveSvc.Delete();
                    }
                }
                // Commits every delete and cancellation at once; an exception earlier in the loop
                // skips the commit for the whole wave.
                this.Commit();
            }
        }
        #endregion

        #region 发运整单

        /// <summary>
        /// 发运整单
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        public List<SyncResult> ShippingWholeOrder(List<string> shippingOrderIds)
        {
            var shippingAppService = Unity.Resolve<ShippingAppService>();
            List<SyncResult> res = new List<SyncResult>();
            // All shipping orders share one lock object keyed "Shipping", re-keyed per order
            // inside the loop.
            using (var _lock = QuantumLockManagerProxy.GetQuantumLockManager("Shipping", null, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                _lock.SetWhId(CommonMethod.GetWhGid(Unity));
                // Orders are processed in list order, and each is locked just before its
                // ContainerShippingProcess runs; an exception stops the loop for the remaining
                // orders.
                foreach (var shippingOrderId in shippingOrderIds)
                {
                    _lock.Init(shippingOrderId);
                    _lock.Lock();
                    var process = Unity.Resolve<ContainerShippingProcess>();
                    process.Init(shippingOrderId);
                    process.Exceute();
                }
                // Calls the application service's whole-order shipping once for the full id list,
                // after every container process has run and while the lock is still held.
                res = shippingAppService.ShippingWholeOrder(shippingOrderIds);
            }
            return res;
        }

        /// <summary>
        /// 校验订单拣货信息是否已复核
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        private void CheckShippingPickDetailIsView(List<string> shippingOrderIds)
        {
            // These order types need the 总拣 review mark in PICK_UDF5; every other type needs a
            // REVIEWER on each line.
            var orderTypes = new List<string>() { "Transfer", "UseOutbound2", "Thirdparty" };
            //查询拣货信息
            var pickList = repo.GetByQuery<v_shipping_pick_list>(a => shippingOrderIds.Contains(a.SHIPPING_ORDER_ID) && a.PICKED_QTY > 0, true, false);
            foreach (var shippingOrderId in shippingOrderIds)
            {
                var pickListByOneOrder = pickList.Where(a => a.SHIPPING_ORDER_ID == shippingOrderId);
                if (pickListByOneOrder.Any())
                {
                    // The order type is read from the order's first picked line and applies to all
                    // its lines.
                    if (orderTypes.Contains(pickListByOneOrder.First().ORDER_TYPE_SC))
                    {
                        // One line with a blank PICK_UDF5 is enough to reject the whole order.
                        if (pickListByOneOrder.Any(a => string.IsNullOrEmpty(a.PICK_UDF5)))
                        {
                            throw new BusinessException("订单" + shippingOrderId + "存在未总拣复核的拣货信息");
                        }
                    }
                    // This is the complement of the test above, so each order faces exactly one of
                    // the two checks.
                    if (!orderTypes.Contains(pickListByOneOrder.First().ORDER_TYPE_SC))
                    {
                        if (pickListByOneOrder.Any(a => string.IsNullOrEmpty(a.REVIEWER)))
                        {
                            // Throws on the first order that fails, so later orders in the list
                            // are not checked.
                            throw new BusinessException("订单" + shippingOrderId + "存在未分货复核的拣货信息");
                        }
                    }
                }
            }
        }

        #endregion

        #region 发运作业导入
        /// <summary>
        /// 保存发运作业的商品导入信息
        /// </summary>
        /// <param name="data">导入配置</param>
        /// <returns></returns>
        public List<SyncResult> SaveShippingDetailsImport(List<ShippingDetailsImportDTO> data)
        {
            // A null list is rejected here; an empty list goes on to the process.
            if (data == null) throw new BusinessException("导入数据不能为空");


            var process = Unity.Resolve<ImportShippingDetailsProcess>();
            process.Init(data);
            return process.Exceute();
        }

        #endregion

        #region 获取波次单绑定订单状态以及绑定订单信息
        /// <summary>
        /// 获取波次单关联的订単号集合
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        private List<string> GetOrderIdsByWave(string waveId)
        {
            // Returns one order id per wave_detail row of the wave, in the order the query yields
            // them.
            return repo.GetQueryableByQuery<wave_detail>(a => a.WAVE_ID == waveId).Select(x => x.SHIPPING_ORDER_ID).ToList();
        }
        #endregion

        #region 波次取消分配
        /// <summary>
        /// 波次单取消分配
        /// </summary>
        public List<SyncResult> CancelAllocate(List<string> waveIds)
        {
            var res = new List<SyncResult>();
            var outboundApp = Unity.Resolve<OutboundInfoService>();
            // Each wave is handled on its own inside try/catch, so a failure is recorded for that
            // wave and the loop moves on to the next.
            foreach (var waveId in waveIds)
            {
                try
                {
                    var orderIdsStr = string.Empty;
                    var orderIds = GetOrderIdsByWave(waveId);
                    if (orderIds.Any())
                    {
                        // The wave's order ids are joined with commas; for example, ["SO1","SO2"]
                        // becomes "SO1,SO2".
                        orderIdsStr = string.Join(",", orderIds.ToArray());
                    }
                    else
                    {
                        // A wave with no detail rows throws here and is caught below, giving an
                        // "N" result with this message.
                        throw new BusinessException("波次单" + waveId + "明细信息不存在");
                    }
                    // Sets the whole-wave cancel flag on the service before CancelAllocate runs.
                    outboundApp.SetWaveIsWholeCancelAllocate("Y");
                    var result = outboundApp.CancelAllocate(orderIdsStr);
                    if (result.Any(a => a.IS_OK == "N"))
                    {
                        // When several orders fail, only the first failure's message is reported
                        // for the wave.
                        res.Add(new SyncResult { DATA_ID = waveId, IS_OK = "N", ERROR_MSG = result.First(a => a.IS_OK == "N").ERROR_MSG });
                    }
                    else
                    {
                        // The cancellation event is logged only when every order cancelled
                        // successfully.
                        SaveWaveCancelAllocateMessage(waveId);
                        res.Add(new SyncResult { DATA_ID = waveId, IS_OK = "Y" });
                    }
                }
                catch (Exception err)
                {
                    res.Add(new SyncResult { DATA_ID = waveId, IS_OK = "N", ERROR_MSG = err.Message });
                }
            }
            return res;
        }

        /// <summary>
        /// 保存取消分配信息
        /// </summary>
        private void SaveWaveCancelAllocateMessage(string waveId)
        {
            // Holds back commits until the event log entry is written.
            UnitOfWorkWrap.ProhibitCommit();
            var messageTool = Unity.Resolve<MessageTool>();

            // Resolves a separate repository instance for this lookup instead of using the class
            // field.
            var repo = Unity.Resolve<CrudRepositoryBase>();
            var waveData = WmsAutoMapper.Mapper.Map<wave, WaveEditDTO>(repo.GetByID<wave>(waveId));
            // Stores the mapped wave as the event payload, keyed by the wave id.
            messageTool.SaveUdfPostEventLog("波次单取消分配", waveData, waveId);
            // The callback given to Commit starts sending on a separate task, so CancelAllocate
            // does not wait for message delivery.
            this.Commit(() =>
            {
                //开启新线程发送消息
                new TaskContextWithWh(Unity).RunAsync(taskUnity => { taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity); });
            });
        }
        #endregion

        /// <summary>
        /// 获取拣选指定物品的指定库位拣货数、拣选总件数、拣选总单数、物品拣选总件数
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        private dynamic GetTaskPickedSkuLocSummaryInfo(string taskId, string skuId, string loc)
        {
            // Sums PICKED_QTY over the task's non-cancelled lines, grouped by SKU, location and
            // pick status, in a single query.
            var picks = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS != (decimal)CommonStatus.Cancelled, true).GroupBy(n => new
            {
                SKU_ID = n.SKU_ID,
                PICK_LOC = n.PICK_LOC,
                PICK_STATUS = n.PICK_STATUS,
            })
                .Select(n => new
                {
                    SKU_ID = n.Key.SKU_ID,
                    PICK_LOC = n.Key.PICK_LOC,
                    PICK_STATUS = n.Key.PICK_STATUS,
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY)
                }).ToList();

            // Groups for the requested SKU at the requested location, one per status.
            var taskPicks = picks.Where(n => n.SKU_ID == skuId && n.PICK_LOC == loc).ToList();
            // Regroups the sums by SKU, so each entry holds all of that SKU's location and status
            // groups.
            var skuPicks = picks.GroupBy(n => n.SKU_ID).Select(n => new { SKU_ID = n.Key, PICK = n.ToList() }).ToList();

            // For example, with groups A/L1/Picked 3, A/L2/New 1 and B/L1/Picked 2, a request for
            // A at L1 gives PICKED_QTY 3, PICKED_ORDER_QTY 3, TOTAL_ORDER_QTY 2 (distinct SKUs),
            // EMPTY_ORDER_QTY 1 (only B has no New group), TOTAL_SKU_QTY 6, PICKED_SKU_QTY 5 and
            // NOT_PICK_SKU_QTY 1. The result is an anonymous object read through dynamic, so
            // callers depend on these property names.
            return new
            {
                PICKED_QTY = taskPicks.Sum(n => n.PICKED_QTY),
                PICKED_ORDER_QTY = taskPicks.Where(n => n.PICK_STATUS == (int)OrderStatus.Picked).Sum(n => n.PICKED_QTY),
                TOTAL_ORDER_QTY = skuPicks.Count,
                EMPTY_ORDER_QTY = skuPicks.Count(n => !n.PICK.Any(m => m.PICK_STATUS == (int)OrderStatus.New)),
                TOTAL_SKU_QTY = picks.Sum(m => m.PICKED_QTY),
                PICKED_SKU_QTY = picks.Where(n => n.PICK_STATUS == (int)OrderStatus.Picked).Sum(m => m.PICKED_QTY),
                NOT_PICK_SKU_QTY = picks.Where(n => n.PICK_STATUS == (int)OrderStatus.New).Sum(m => m.PICKED_QTY),
            };
        }

        private UDFSettingDTO udfSettingDto;

        /// <summary>
        /// 获取用户分拣任务
        /// </summary>
        public List<object> GetUserTasks(string userId, QueryModel condition,QueryModel orderCondition,List<string> zoneIds)
        {
            var ShippingOrderService = WorkCtx.Resolve<IShippingOrderService>();
            var wavePickTaskService = WorkCtx.Resolve<IWavePickTaskService>();
            var wh = WorkCtx.Resolve<WHConfigQueryDTO>();
            var whlist = CommonMethod.GetWhconfigs();

            // An order filter limits the user's tasks to those with open ("开放") lines still New
            // for the matching orders.
            if(orderCondition != null)
            {
                var ids = ShippingOrderService.SearcVIds(orderCondition);
                var orderDatas = repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n => ids.Contains(n.SHIPPING_ORDER_ID)
                && n.PICK_STATUS == OrderStatus.New && n.WAVE_PICK_TASK_DETAIL_UDF5 == "开放");
                var toDoOrderTaskIds = orderDatas.Select(x => x.TASK_ID).ToList();
                // When zones are chosen by hand, only lines whose pick location belongs to those
                // zones keep their task in the list.
                if (zoneIds.Any()) //人工选库区处理
                {
                    var locs = orderDatas.Select(x => x.PICK_LOC).ToList();
                    var filterlocs = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.location>(n => zoneIds.Contains(n.ZONE_ID)).Select(n => n.LOC).ToList();
                    toDoOrderTaskIds = orderDatas.Where(x=>filterlocs.Contains(x.PICK_LOC)).Select(x => x.TASK_ID).ToList();
                }

                // Adds the task-id restriction to the caller's condition, so the condition object
                // stays changed after the call.
                condition.Items.Add(new ConditionItem() { Field = "TASK_ID", Method = QueryMethod.In , Value = toDoOrderTaskIds});
            }
            var taskList = wavePickTaskService.GetUserTasks(userId, condition);
            // No tasks for the user means the empty list at the end is returned.
            if (taskList.Count > 0)
            {
                var taskIds = taskList.Select(n => n.TASK_ID).ToArray();
                // Pick lines are loaded once for all listed tasks and grouped by task, so the
                // projection below reads them per task without further queries. A task with no
                // open, non-cancelled line has no key here and is shown with an empty order list.
                var groupData = repo.GetByQuery<v_wave_pick_task_detail_list>(n => taskIds.Contains(n.TASK_ID) && n.PICK_STATUS != CommonStatus.Cancelled && n.WAVE_PICK_TASK_DETAIL_UDF5 == "开放").GroupBy(n => n.TASK_ID).ToDictionary(n=>n.Key,n=>n.ToList());
                var orderIds = groupData.SelectMany(n=>n.Value).Select(n=>n.SHIPPING_ORDER_ID).Distinct().ToArray();
                var locs = groupData.SelectMany(n => n.Value).Select(n => n.PICK_LOC).Distinct().ToArray();
                // Orders and locations for all lines are loaded in two batched queries, then
                // matched in memory for each line.
                var orders = repo.GetByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
                var locations = repo.GetByQuery<Model.Models.location>(n => locs.Contains(n.LOC));
                // These code settings turn status and type codes into display names in the
                // projection below.
                var sysStatus = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_STATUS, WorkCtx);
                var sysType = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_TYPE, WorkCtx);
                var orderType = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_TYPE, WorkCtx);
                // Each task becomes an anonymous object with its open lines nested under orders,
                // and each line carries its order row, location name and translated type and
                // status names.
                return taskList.Select(n => new
                {
                    n.TASK_ID,
                    n.TASK_TYPE,
                    n.TASK_STATUS,
                    n.OPERATION_USER_ID,
                    n.WH_ID,
                    n.WAVE_NUM,
                    n.SUM_QTY,
                    n.SUM_WEIGHT,
                    n.SUM_VOLUME,
                    n.REMARKS,
                    n.CREATED_USER_ID,
                    n.CREATED_TIME,
                    n.MODIFIED_USER_ID,
                    n.MODIFIED_TIME,
                    n.TASK_UDF1,
                    n.TASK_UDF2,
                    n.TASK_UDF3,
                    statusName = sysStatus.GetDetailName(n.TASK_STATUS.ToString()),
                    typeName = sysType.GetDetailName(n.TASK_TYPE.ToString()),
                    orders = groupData.GetValueOrDefault(n.TASK_ID, new List<v_wave_pick_task_detail_list>()).Select(x => new
                    {
                        x.SHIPPING_ORDER_ID,
                        x.WO_TYPE,
                        x.WO_STATUS,
                        x.PICK_LOC,
                        x.LOT,
                        x.PICK_ID,
                        x.LPN,
                        x.SKU_ID,
                        x.UOM,
                        x.REAL_QTY,
                        x.ACT_QTY,
                        x.WEIGHT,
                        x.VOLUME,
                        x.WO_UDF1,
                        x.WO_UDF2,
                        x.WO_UDF3,
                        soInfo = orders.Where(y=>y.SHIPPING_ORDER_ID == x.SHIPPING_ORDER_ID).First(),
                        locname = locations.Where(y => y.LOC == x.PICK_LOC).First().LOC_NAME,
                        typeName = orderType.GetDetailName(x.WO_TYPE.ToString()),
                        statusName = sysStatus.GetDetailName(x.WO_STATUS.ToString()),
                    })
                }).Cast<object>().ToList();
            }
            // Returned when the user has no tasks matching the condition.
            return new List<object>();
        }
    }
}
