/*
 * Covers several picking and shipping-container steps of one service. It validates configured
 * locations, moves a SKU's details into a newly created carton inside a transaction, and assigns
 * sorting ports per container, each with its own transaction. It chooses consolidation points and
 * sorting grid ports for containers and checks that a pallet's putaway tasks share one location.
 * Most members depend on state already loaded into the class, chiefly _canPickTaskData, _cartonNo
 * and _currentTasks. Several lazy caches (_picklocConvergeDatas, _pickGridPortDatas,
 * _taskContainerMap) keep their first result, so the volume and status changes made while
 * assigning containers carry over to later calls on the same instance.
 */
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WebWork.EntityModels;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.WCS;
using SCM.WMS7.InventoryProcessor.InventoryNeed;
using SCM.WMS7.InventoryProcessor.InventoryNeed.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.IMemoryCache;
using SCM.WMS7.Service.Common.CustomAttribute;
using SCM.WMS7.Service.Common.Translation;
using SCM.WMS7.Service.Export;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Processor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq.Expressions;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// Reads setting SYS-10142 on first access and keeps it in _cancelContainerPickToLoc, so
        /// later reads skip the settings lookup once a non-null value has been stored.
        /// </summary>
        private string CancelContainerPickToLoc
        {
            get
            {
                if (_cancelContainerPickToLoc == null)
                {
                    _cancelContainerPickToLoc = CacheSysSetting.GetSettingValue(_unity, "SYS-10142", "", false);
                }

                return _cancelContainerPickToLoc;
            }
        }

        /// <summary>
        /// Fails with a BusinessException when the setting is blank or names no existing location.
        /// </summary>
        private void CheckCancelContainerPickToLoc()
        {
            if (String.IsNullOrWhiteSpace(CancelContainerPickToLoc))
            {
                throw new BusinessException(C.R("系统代码SYS-10142没有设置"));
            }

            #region 判断 库位是否存在
            var newLoc = _repo.GetByID<location>(CancelContainerPickToLoc);
            if (newLoc == null)
            {
                throw new BusinessException(C.R($"货位[{CancelContainerPickToLoc}]在当前系统中不存在"));
            }

            // When the stored location key's LOC text differs from the configured text, the cached
            // value is replaced, so later uses of CancelContainerPickToLoc carry the location's
            // own LOC value.
            if (CancelContainerPickToLoc != newLoc.LOC)
            {
                _cancelContainerPickToLoc = newLoc.LOC;
            }
            #endregion
        }

        /// <summary>
        /// Same check as CheckCancelContainerPickToLoc, applied to ToLoc. It throws when ToLoc is
        /// blank or unknown and overwrites _toLoc with the stored LOC when the two differ.
        /// </summary>
        private void CheckToLoc()
        {
            if (String.IsNullOrWhiteSpace(ToLoc))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000029"));
            }

            var newtoloc = _repo.GetByID<location>(ToLoc);
            if (newtoloc == null)
            {
                throw new BusinessException(C.R(string.Format(C.R("Processor_Inv_000003"), ToLoc)));
            }

            if (ToLoc != newtoloc.LOC)
            {
                _toLoc = newtoloc.LOC;
            }

        }

        /// <summary>
        /// 更新贴单出库SkU
        /// </summary>
        /// <param name="newCartonNo">新箱号</param>
        /// <param name="moveSku">移动SKU</param>
        public void UpdateShippingContainer(string newCartonNo = null, ShippingContainerMoveSkuDTO moveSku = null)
        {
            // Runs first because the container query below reads _canPickTaskData.TASK_ID.
            TaskExist();

            // SCONTAINER_UDF1 holds comma-separated task IDs, and wrapping both sides in commas
            // makes the match whole-item only. With UDF1 "T1,T12" the text becomes ",T1,T12,",
            // which contains ",T12," but not ",T2,". The container must also match the carton
            // number and have status New or PartPick.
            _shippingContainer = _repo.Get<shipping_container>(n => ("," + n.SCONTAINER_UDF1 + ",").Contains("," + _canPickTaskData.TASK_ID + ",")
                                                        && n.SCONTAINER_UDF2 == _cartonNo
                                                        && (n.STATUS == ShippingContainerStatus.New || n.STATUS == ShippingContainerStatus.PartPick));

            // Throws before any transaction is opened when no container matched.
            CheckShippingContainer();


            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Later calls such as DeleteDetailsBySku and the Order used below read the
                    // container loaded here.
                    _containerService.SetShippingContainer(_shippingContainer);

                    List<ShippingContainerDetailEditDTO> deletedDetails = null;

                    // With no new carton number the transaction only commits and makes no other
                    // changes.
                    if (!string.IsNullOrEmpty(newCartonNo))
                    {
                        //如果是移动动作 先把原来的备份移除了
                        if (moveSku != null)
                        {
                            // Keeps the removed detail rows so they can be attached to the new
                            // carton after it is created.
                            deletedDetails = _containerService.DeleteDetailsBySku(new List<ShippingContainerMoveSkuDTO>() { moveSku });
                        }

                        //这里重新生成绑定箱子了 所以箱子重新调用了
                        CreateCartonContainer(newCartonNo, _containerService.Order.CUSTOMER_ID, _canPickTaskData);

                        //将删除明细添加到新箱明细中
                        if (deletedDetails != null)
                        {
                            // Re-adds the removed rows once CreateCartonContainer has run. When
                            // moveSku was null nothing was removed, so nothing is added.
                            _containerService.AddDetails2(deletedDetails);
                        }
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // A failing rollback is only logged, so the caller still receives the original
                    // exception rather than the rollback error.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception exRollback)
                    {
                        LogEx.LogDebug(exRollback.Message);
                    }
                    throw ex;
                }
            }
        }

        private void CheckShippingContainer()
        {
            if (_shippingContainer == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000030"), _cartonNo));
            }

        }

        /// <summary>
        /// 获取箱子中的明细数据
        /// 点击箱子后弹出来的详细信息
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        public List<v_wave_pick_task_detail_list> SearchTaskDetail(SearchParameters searchParam)
        {
            // Returns one page of the task-detail view as described by searchParam.
            return _repo.GetByPage<v_wave_pick_task_detail_list>(searchParam).ToList();
        }

        /// <summary>
        /// 分拣箱子分配格口
        /// </summary>
        /// <param name="assignList"></param>
        /// <returns></returns>
        public List<SyncResult> AssignShippingContainerSorting(List<AssignSortingDto> assignList)
        {

            // 定义返回结果
            List<SyncResult> list = new List<SyncResult>();
            // Each container gets its own transaction, so one failure is recorded as IS_OK "N"
            // with the message and the loop moves on. The result holds one entry per input, in
            // input order.
            foreach (var o in assignList)
            {
                string containerId = o.ShippingContainerId;
                using (var unitTransaction = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        _containerService.SetData(containerId);
                        // Converging only happens when Flag equals "00"; otherwise only the
                        // sorting port is assigned.
                        _containerService.AssignSorting(o.SortingPort);

                        // 如果全部有
                        if (o.Flag == "00")
                        {
                            // 调用汇总容器锁
                            using (var converge = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerLocConvergeCompleted", _containerService.Order.LOC_CONVERGE))
                            {
                                // The lock is keyed by name and the order's LOC_CONVERGE and
                                // scoped to the warehouse. It is held until the using block ends,
                                // so Converge runs while the lock is held.
                                converge.SetWhId(CommonMethod.GetWhGid(_unity));
                                converge.Lock();

                                _containerService.Converge();
                            }
                        }

                        // Pending unit-of-work changes are committed before the database
                        // transaction, so both land together.
                        _unitofWork.Commit(true);
                        unitTransaction.Commit();
                        // 处理成功的数据
                        list.Add(new SyncResult()
                        {
                            DATA_ID = containerId,
                            IS_OK = "Y"
                        });
                    }
                    catch (Exception ex)
                    {
                        // Resets the unit of work before rolling back, so the next container's
                        // iteration does not carry this one's pending changes.
                        _unitofWork.Reset();
                        unitTransaction.Rollback();
                        list.Add(new SyncResult()
                        {
                            DATA_ID = containerId,
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }
            return list;

        }

        /// <summary>
        /// Rebuilt while the cache is null or empty and returns null when the wave has no Assigned
        /// rows or none of their points exist in location_converge. Rows are ordered by the point's
        /// CARGO_ORDER; a row whose point is missing sorts last. Example: CARGO_ORDER values 3 and
        /// 7 give maxInt 8, so such a row sorts after 7.
        /// </summary>
        public List<wave_pick_task_customer_loc_cg> PicklocConvergeDatas
        {
            get
            {
                //这里应该是已经分配的数据
                var status = ShippngContainerLocConvergeStatus.Assigned.Ordinal();
                if (_picklocConvergeDatas == null || !_picklocConvergeDatas.Any())
                {
                    var waveid = _canPickTaskData.WAVE_ID;
                    var query = _repo.GetByQuery<wave_pick_task_customer_loc_cg>(q => q.WAVE_ID == waveid && q.STATUS == status,true);

                    //没有数据返回空的
                    if (!query.Any())
                    {
                        return null;
                    }

                    //找到相应orderby
                    var locConvergeIds = query.Select(s => s.LOC_CONVERGE).Distinct().ToList();
                    var locConvergeOrderBySeq = _repo.GetByQuery<location_converge>(q => locConvergeIds.Contains(q.LOC_CONVERGE), true).ToDictionary(k => k.LOC_CONVERGE, v => v.CARGO_ORDER);
                    //随机出一个最大值
                    if (!locConvergeOrderBySeq.Any())
                    {
                        return null;
                    }

                    int maxInt = (int)locConvergeOrderBySeq.Values.Max(m => m) + 1;

                    //根据seq正序排序
                    query = query.OrderBy(o => (locConvergeOrderBySeq.ContainsKey(o.LOC_CONVERGE) ? locConvergeOrderBySeq[o.LOC_CONVERGE] : maxInt)).ToList();

                    //获取wave中的拣货模式
                    var pickMode = ConvertPickType(_canPickTaskData.PICK_TASK_TYPE);


                    //需要将pick_mode 为空的也取出来 
                    _picklocConvergeDatas = new List<wave_pick_task_customer_loc_cg>();

                    // Keeps rows for the task's pick mode or with an empty PICK_MODE (_allTip is
                    // null). Rows that already hold volume come before empty ones, and each group
                    // keeps the CARGO_ORDER order; rows with negative VOLUME are left out.
                    _picklocConvergeDatas.AddRange(query.Where(a => (a.PICK_MODE == pickMode || a.PICK_MODE == _allTip) && a.VOLUME > 0));
                    _picklocConvergeDatas.AddRange(query.Where(a => (a.PICK_MODE == pickMode || a.PICK_MODE == _allTip) && a.VOLUME == 0));

                }

                // The status is filtered again on every read because SetPickLocConverge marks full
                // cached rows Completed. Those rows then drop out while the cache stays the same
                // object.
                return _picklocConvergeDatas.Where(w => w.STATUS == status).ToList();
            }

        }

        /// <summary>PICK_MODE of the consolidation points open to every pick mode: empty (taken as well, see the comment above its use).</summary>
        private readonly string _allTip = null;

        /// <summary>
        /// 转换拣货方式
        /// </summary>
        /// <param name="pickTaskType">拣货任务类型</param>
        /// <returns></returns>
        private string ConvertPickType(string pickTaskType)
        {
            // EAPick, EAMasterPick and CombinationPick tasks all map to EAPick's ordinal text, and
            // every other type maps to CasePick's. This matches the PICK_MODE values compared in
            // PicklocConvergeDatas.
            if (pickTaskType.IsIn(WavePickTaskMode.EAPick.Ordinal().ToString(), WavePickTaskMode.EAMasterPick.Ordinal().ToString(), WavePickTaskMode.CombinationPick.Ordinal().ToString()))
            {
                return WavePickTaskMode.EAPick.Ordinal().ToString();
            }
            else
            {
                return WavePickTaskMode.CasePick.Ordinal().ToString();
            }
        }

        /// <summary>
        /// Loaded once per instance, newest CREATED_DATE first. An empty result is cached too,
        /// unlike PicklocConvergeDatas.
        /// </summary>
        public List<wave_pick_task_customer_split> PickGridPortDatas
        {
            get
            {
                if (_pickGridPortDatas == null)
                {
                    var waveid = _canPickTaskData.WAVE_ID;
                    _pickGridPortDatas = _repo.GetQueryableByQuery<wave_pick_task_customer_split>(q => q.WAVE_ID == waveid).OrderByDescending(o => o.CREATED_DATE).ToList();
                }

                return _pickGridPortDatas;
            }
        }

        public UserLisenseOption UserLisenseOption { get; set; }

        /// <summary>
        /// 是否启用使用权限控制
        /// </summary>
        public bool IsUseUserAuth { get; set; }


        /// <summary>
        /// 获取当前任务的Id
        /// 不能为NULL
        /// </summary>
        public List<string> CurrentTaskIds
        {
            get
            {
                // Returns an empty list, never null, when no current tasks are loaded.
                if (_currentTasks != null && _currentTasks.Any())
                {
                    return _currentTasks.Select(n => n.TASK_ID).ToList();

                }
                return new List<string>();
            }
        }

        /// <summary>
        /// 获取当前任务的容器信息 key为tastid  value为箱子Id
        /// </summary>
        public Dictionary<string, string> TaskContainerMap
        {
            get
            {
                // Built once, keyed by SCONTAINER_UDF1 with SCONTAINER_UDF2 as the value.
                // ToDictionary throws if two containers share the same UDF1.
                if (_taskContainerMap == null)
                {
                    if (_taskContainers == null)
                        _taskContainerMap = new Dictionary<string, string>();
                    else
                        _taskContainerMap = _taskContainers.ToDictionary(n => n.SCONTAINER_UDF1, n => n.SCONTAINER_UDF2);
                }

                return _taskContainerMap;
            }
        }

        public Dictionary<string, decimal> PickInfo => this._pickInfo;




        /// <summary>
        /// A task detail whose FCL_LOGO matches the container's SCONTAINER_UDF10 and carries
        /// WAVE_PICK_TASK_DETAIL_UDF9 decides LOC_CONVERGE outright and ends the method. Otherwise
        /// the first cached point for the customer is used and its running volume is increased.
        /// </summary>
        private void SetPickLocConverge(shipping_container sOrder, List<shipping_container_detail> sDetails, List<wave_pick_task_detail> taskDetails = null)
        {
            if (taskDetails != null)
            {
                var fclLogo = sOrder.SCONTAINER_UDF10;
                if (!string.IsNullOrEmpty(fclLogo))
                {
                    var ftd = taskDetails.FirstOrDefault(n => n.FCL_LOGO == fclLogo);
                    if (ftd != null && !string.IsNullOrEmpty(ftd.WAVE_PICK_TASK_DETAIL_UDF9))
                    {
                        sOrder.LOC_CONVERGE = ftd.WAVE_PICK_TASK_DETAIL_UDF9;
                        return;
                    }
                }
            }

            // Skips containers that already have LOC_CONVERGE or no customer. sDetails must be
            // non-empty here because First() reads the owner.
            if (PicklocConvergeDatas != null && PicklocConvergeDatas.Any() && !string.IsNullOrEmpty(sOrder.CUSTOMER_ID) && string.IsNullOrEmpty(sOrder.LOC_CONVERGE))
            {
                var skus = sDetails.Select(s => s.SKU_ID).Distinct().ToList();
                _cacheOwnerInfo.AddSkus(sDetails.First().OWNER_ID, skus.ToArray());

                var cgs = PicklocConvergeDatas.Where(w => w.CUSTOMER_ID == sOrder.CUSTOMER_ID).ToList();
                if (cgs.Any())
                {
                    // The first row is the best candidate because of the ordering in
                    // PicklocConvergeDatas: lowest CARGO_ORDER, with already-used points first.
                    var first = cgs.First();
                    var locConvergeId = first.LOC_CONVERGE;
                    var locconverge = _repo.Get<location_converge>(q => q.LOC_CONVERGE == locConvergeId);
                    decimal? currvolume = 0;
                    // Piece picks take the task's CONTAINER_VOLUME. Other picks add, for each
                    // detail line, the volume of the level "3" pack of its lot's pack, counting 0
                    // when the lot or pack is not found.
                    if (this.IsPiecePickType(_canPickTaskData.PICK_TASK_TYPE))
                    {
                        currvolume = _canPickTaskData.CONTAINER_VOLUME;
                    }
                    else
                    {
                        var lotids = sDetails.Select(s => s.LOT).Distinct().ToList();
                        var lotAttrDic = _repo.GetQueryableByQuery<lot_attribute>(q => lotids.Contains(q.LOT)).ToDictionary(k => k.LOT, v => v.PACK_ID);
                        var packIds = lotAttrDic.Values.Distinct().ToList();
                        var packVolumeDatas = _repo.GetByQuery<pack_detail>(q => packIds.Contains(q.PACK_ID) && q.PACK_LEVEL == "3").ToDictionary(k => k.PACK_ID, v => v.VOLUME);

                        currvolume = sDetails.Sum(s => lotAttrDic.ContainsKey(s.LOT) ? (packVolumeDatas.ContainsKey(lotAttrDic[s.LOT]) ? packVolumeDatas[lotAttrDic[s.LOT]] : 0) : 0);
                    }

                    if (locconverge != null)
                    {
                        sOrder.LOC_CONVERGE = locconverge.LOC_CONVERGE;
                        //汇总端口满了后 更新状态为已完成
                        decimal value = locconverge.MAX_SKU_VOLUME;
                        // Updates the cached row itself, so the added volume counts toward the
                        // next container assigned from the same cache.
                        first.VOLUME = CommonMethod.GetDecPlus(first.VOLUME, currvolume);

                        //如果大于最大的值 说明已经满了
                        if (first.VOLUME >= value && cgs.Count > 1)
                        {
                            first.STATUS = ShippngContainerLocConvergeStatus.Completed.Ordinal();
                            _repo.Update(first);
                        }
                    }
                }
            }

        }

        private void SplitGridPort(shipping_container sOrder)
        {
            // Sets a port only when the container has a customer and no SORTING_PORT yet.
            if (PickGridPortDatas != null && PickGridPortDatas.Any() && !string.IsNullOrEmpty(sOrder.CUSTOMER_ID) && string.IsNullOrEmpty(sOrder.SORTING_PORT))
            {
               // Takes the newest split row for the customer that has a grid port; SORTING_PORT
               // stays null if there is none.
               var ppp = PickGridPortDatas.FirstOrDefault(f => f.CUSTOMER_ID == sOrder.CUSTOMER_ID && !string.IsNullOrEmpty(f.GRID_PORT_ID));
               sOrder.SORTING_PORT = ppp?.GRID_PORT_ID;
            }

        }


        /// <summary>
        /// 验证同一托盘是否相等
        /// </summary>
        /// <param name="ptdTaskList"></param>
        private void CheckSameLoc(List<putaway_task_detail> ptdTaskList)
        {
            //确认同托的库位是否一致
            var locs = ptdTaskList.Select(p => p.SUGGEST_LOC).Distinct().ToList();
            // Example: suggested locations A, A, B give two distinct values, so the pallet is
            // rejected and both locations appear in the message.
            if (locs.Count > 1)
            {
                throw new BusinessException("托盘[" + ptdTaskList.First().LPN_ID + "]对应的上架任务货位不唯一[" + string.Join(",", locs) + "]");
            }
        }
    }
}
