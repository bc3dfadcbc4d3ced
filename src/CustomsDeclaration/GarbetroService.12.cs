/*
 * Performs piece picking for a set of wave pick tasks and builds inventory-move data for picked
 * stock. PiecePick checks the tasks and the requested quantity and locks each order line. Inside
 * one database transaction it then spreads the quantity over confirmed task details, order by
 * order, and passes the resulting pick rows to the allocation and pick processors. It also saves
 * any split-off remainders and updates containers and task status. SetInvs fills InvDatas, which
 * BuildInvMoveDetailInfo matches against. BuildInvMoveInfo must run first, because the move
 * details take the header's MOVE_ID and add to its totals.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using AutoMapper;
using FluentFTP.Helpers;
using Newtonsoft.Json;
using Quantum.ConfigruationCenter.SnoydflakeIdWorker;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extend.Log.Model;
using Quantum.FrameWorkCore.Extend.Log.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.IntegrationConfiguration;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.BusinessProxy.QuantumLockManager;
using SCM.WMS7.Service.Common.BusinessProxy.QuantumLockManagerProxy;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Integration;
using SCM.WMS7.Service.Common.Integration.OBDService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.InvProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.TaskServices;
using SCM.WMS7.Service.Inbound.Processor.InvProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.PackComplete;
using SCM.WMS7.Service.RelatedIntegration.NewGWPlatform;
using SCM.WMS7.Service.RelatedIntegration.RetailNetwork;
using SCM.WMS7.Service.Stock.OBD;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 拣货

        /// <summary>
        /// Picks _pickQty units across _currentTasks. Details that cover more than the remaining
        /// quantity are split in two: the original row takes the picked part, and a new row keeps
        /// the rest. All stock and status changes share one transaction that is rolled back on any
        /// exception. The wave status update runs only after a successful commit.
        /// </summary>
        public void PiecePick()
        {
            // 1. 检查任务意外情况
            CheckHasTask();
            //2. 获取可以捡货的任务
            SetCanPickTask();
            //3. 检测是否获取到可拣货的任务
            CheckTaskCanPick();
            //4. 任务检查
            foreach (var task in _currentTasks)
            {
                // 设置缓存数据
                SetTaskData(task);
                // 检验任务当前操作人
                CheckTaskByUser();
            }
            //5. 获取拣货任务详情
            var pickTaskDetails = GetPickTaskDetails();
            //6. 检验有任务详情
            CheckHasTaskDetails(pickTaskDetails);
            //7. 检验拣货数量
            CheckPickQty(pickTaskDetails);
            //更新task detail
            var updateDetails = new List<wave_pick_task_detail>();
            // One lock per distinct shipping order and order line pair, so two details on the same
            // line take the lock only once.
            var lockdatas = pickTaskDetails.GroupBy(s => new { s.SHIPPING_ORDER_ID, s.ORDER_LINE_ID });
            var funcname = "Pick";
            // The lock name uses the task id held in _canPickTaskData at this point, after
            // SetTaskData has run for each task in the check loop.
            var taskid = _canPickTaskData.TASK_ID;
            // A using declaration lasts until the end of the enclosing block. The locks are
            // therefore held until PiecePick returns, not just until the closing brace below, and
            // they cover the transaction and the wave status call.
            using var locks = QuantumLockManagerProxy.GetQuantumLockManager(funcname, taskid);
            {
                locks.SetWhId(CommonMethod.GetWhGid(_unity));
                // Expiry is in milliseconds: 5 × 60 × 1000 = 300000, i.e. five minutes.
                locks.SetExpireTime(5 * 60 * 1000);
                foreach (var lockdata in lockdatas)
                {
                    locks.Init(lockdata.Key.SHIPPING_ORDER_ID, lockdata.Key.ORDER_LINE_ID,
                        QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                    locks.Lock();
                }

            }
            // Pack data for every distinct pack is registered up front, so the Init and GetPack
            // calls in the loop work from this set.
            _skuPackService.Register(pickTaskDetails.Select(s => s.PACK_ID).Distinct().ToList());
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // Both processors get the same option object, so neither reloads order details
                // during this pick.
                ShippingOrderOptions option = new ShippingOrderOptions
                {
                    IsNotReloadDetail = true
                };
                //处理库存
                this.SetInvs(pickTaskDetails);
                var allocationProcessor = _unity.Resolve<AllocationProcessor>();
                var pickProcessor = _unity.Resolve<PickProcessor>();
                allocationProcessor.SetWavePickTask(true);
                allocationProcessor.SetOptions(option);
                pickProcessor.SetOptions(option);
                var allIssueDetails = new List<shipping_pick_detail>();
                var pickProcessDatas = new List<ShippingPickDetailQueryDTO>();
                // _pickInfo is rebuilt on each call and ends up holding, per task id, the total
                // quantity picked in this call.
                _pickInfo = new Dictionary<string, decimal>();
                var pickInfo = new Dictionary<string, List<ShippingPickDetailQueryDTO>>();
                //误区 一个pick表 一个pickdetail表
                var currentQty = _pickQty;
                // currentQty is the amount still to be picked; each order group takes what it can
                // until this reaches 0.
                while (currentQty > 0)
                {
                    foreach (var task in _currentTasks)
                    {
                        pickInfo.Add(task.TASK_ID, new List<ShippingPickDetailQueryDTO>());
                        // Only details still in Confirmed status with a positive PICKED_QTY can
                        // take quantity. CheckPickQty, by contrast, sums every detail.
                        Func<wave_pick_task_detail, bool> taskDetailQuery = s => s.TASK_ID == task.TASK_ID &&
                                      s.PICK_STATUS == (decimal)OrderStatus.Confirmed &&
                                      s.PICKED_QTY > 0;

                        // Orders are served in ascending SHIPPING_ORDER_ID, so a partial pick
                        // always fills the lowest order ids first.
                        var OrderGroup = pickTaskDetails.Where(taskDetailQuery).GroupBy(s => s.SHIPPING_ORDER_ID).OrderBy(s => s.Key);

                        foreach (var origroup in OrderGroup)
                        {
                            if (currentQty == 0)
                                break;
                            // origroupvalue is this order's share: the group total, capped at what
                            // remains. Example: if remaining is 5 and the group holds 3 + 4 = 7,
                            // the share is 5 and the remaining amount drops to 0.
                            var origroupvalue = origroup.Sum((x) => x.PICKED_QTY) ?? 0;
                            if (origroupvalue > currentQty)
                            {
                                origroupvalue = currentQty;
                                currentQty = 0;
                            }
                            else
                            {
                                currentQty = currentQty - origroupvalue;
                            }
                            foreach (var details in origroup)
                            {
                                decimal pickQty = details.PICKED_QTY ?? 0;
                                //若拣货明细表的拣货数量大于差异数量,则复制本条记录,修改数量
                                if (origroupvalue < pickQty)
                                {
                                    //生成新记录
                                    var entity = new wave_pick_task_detail();
                                    // The new row is built from the detail before its status and
                                    // PICK_ID change, and it gets its own GUID. It is inserted
                                    // after the processors run.
                                    entity.Extend(details);
                                    entity.PICKED_QTY = pickQty - origroupvalue;
                                    entity.GUID = CommonMethod.GenerateGUID();
                                    updateDetails.Add(entity);
                                    //当前记录调整
                                    details.PICKED_QTY = origroupvalue;
                                    pickQty = origroupvalue;
                                }
                                // When the whole detail is taken, pickQty equals the detail
                                // quantity. After a split it equals the share, which brings the
                                // share to 0.
                                origroupvalue = origroupvalue - pickQty; //差异数量=原数量-当前数量
                                var tempInv = ReturnInv(details);
                                //对已拣货状态的数据进行处理
                                details.PICK_ID = this._nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", _whModel);
                                details.PICK_STATUS = (decimal)OrderStatus.Picked;
                                _skuPackService.Init(details.PACK_ID);
                                // The unit of measure is taken from the pack for use "3";
                                // EA_UOM_ID comes from the EA pack.
                                var pack = _skuPackService.GetPack("3", true);
                                //拣货数据
                                var pickData = new ShippingPickDetailQueryDTO
                                {
                                    WH_ID = _whModel.WH_GID,
                                    SHIPPING_ORDER_ID = details.SHIPPING_ORDER_ID,
                                    ORDER_LINE_ID = details.ORDER_LINE_ID ?? 0,
                                    ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                    OWNER_ID = details.OWNER_ID,
                                    SKU_ID = details.SKU_ID,
                                    SKU_NAME = details.SKU_NAME,
                                    ALLOCATED_QTY = pickQty,
                                    PACK_ID = details.PACK_ID,
                                    PACK_QTY = pack.PACK_QTY ?? 0,
                                    UOM_ID = pack.UOM_ID, //拣货使用的包装的单位
                                    EA_UOM_ID = this._skuPackService.EAPack.UOM_ID,
                                    LOC = details.PICK_LOC,
                                    LOT = details.LOT,
                                    LPN_ID = details.LPN_ID,
                                    CASE_ID = details.CASE_ID,
                                    PICK_ID = details.PICK_ID,
                                    KEY_LOT = tempInv.KEY_LOT
                                };
                                pickProcessDatas.Add(pickData);
                                pickInfo[task.TASK_ID].Add(pickData);
                                // Once the order's share is used up, the remaining details of that
                                // order stay Confirmed and untouched.
                                if (origroupvalue == 0)
                                    break;
                            }
                        }

                        if (currentQty == 0)
                            break;
                    }
                }



                // Allocation runs before pick for each order, and the pick processor receives the
                // allocation output. The order ids are ascending, in the same order used for the
                // split.
                foreach (var group in pickProcessDatas.GroupBy(s => s.SHIPPING_ORDER_ID).OrderBy(s => s.Key))
                {
                    allocationProcessor.SetProcessData(group.ToList());
                    allocationProcessor.Exceute(group.Key);
                    pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                    pickProcessor.Exceute(group.Key);
                    allIssueDetails.AddRange(allocationProcessor.PickDetails);
                }
                //更新拣货数据
                if (updateDetails.Count > 0)
                {
                    // Split rows are added to AllPickTaskDetails as well as inserted. The
                    // unit-of-work commit here stays inside the open transaction and is undone by
                    // a rollback.
                    AllPickTaskDetails.AddRange(updateDetails);
                    _repo.BatchInsert(updateDetails.ToArray());
                    _unitofWork.Commit();
                }

                // pickInfo holds only the tasks reached before the quantity ran out. A task
                // reached with nothing to pick has an empty list.
                foreach (var pinfo in pickInfo)
                {
                    var task = _currentTasks.First(s => s.TASK_ID == pinfo.Key);
                    // Each processed task must have a container in _taskContainers; First throws
                    // otherwise, and that rolls back the transaction.
                    var container = _taskContainers.First(s => s.WAVE_TASK_ID == pinfo.Key);
                    this.SetTaskData(task);
                    var pickids = pinfo.Value.Select(s => s.PICK_ID).ToArray();
                    _pickInfo.Add(pinfo.Key, pinfo.Value.Sum(s => s.ALLOCATED_QTY ?? 0));
                    _containerService.SetData(container.SHIPPING_CONTAINER_ID);
                    // Only the issue rows whose PICK_ID came from this task's picks are attached
                    // to its container.
                    _containerService.Attached(allIssueDetails.Where(s => pickids.Contains(s.PICK_ID)).ToList(), true);
                    //更新任务状态
                    this.UpdateTaskStatus();
                    //更新ShippingContainer tlpn
                    if (_canPickTaskData.TASK_STATUS == WaveTaskStatus.Picked)
                    {
                        _containerService.Picked();
                    }
                    else
                    {
                        _containerService.PartPick();
                    }
                }
                tran.Commit();
            }
            catch (Exception exp)
            {
                tran.Rollback();
                throw exp;
            }
            finally
            {
                tran?.Dispose();
            }
            //异步更新波次状态
            _outboundCommonMethod.AsyncUpdateWaveStatus(_canPickTaskData.WAVE_ID, _whModel);
        }

        /// <summary>The details of the current tasks, tracked (PiecePick changes and saves them).</summary>
        private List<wave_pick_task_detail> GetPickTaskDetails()
        {
            var taskIds = _currentTasks.Select(n => n.TASK_ID).ToList();
            // This returns every detail of the tasks, whatever its status. The status and quantity
            // filters are applied later in PiecePick.
            return _repo.GetQueryableByQuery<wave_pick_task_detail>(q => taskIds.Contains(q.TASK_ID), isNoTracking: false).ToList();
        }

        /// <summary>
        /// Loads into InvDatas the inventory rows whose lot, location, case and LPN each appear
        /// among the details. Each value is tested separately, so the result can include rows that
        /// combine values from different details. Callers find the exact row by matching all four
        /// fields.
        /// </summary>
        private void SetInvs(List<wave_pick_task_detail> allPickTaskDetails)
        {
            var lotids = allPickTaskDetails.Select(s => s.LOT).Distinct().ToList();
            var locs = allPickTaskDetails.Select(s => s.PICK_LOC).Distinct().ToList();
            var caseids = allPickTaskDetails.Select(s => s.CASE_ID).Distinct().ToList();
            var lpnids = allPickTaskDetails.Select(s => s.LPN_ID).Distinct().ToList();
            InvDatas = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(q => lotids.Contains(q.LOT) && locs.Contains(q.LOC)
                                        && caseids.Contains(q.CASE_ID) && lpnids.Contains(q.LPN_ID), false).ToList();
        }

        /// <summary>
        /// Throws if the requested quantity is zero or less, or if it is more than the sum of
        /// PICKED_QTY over all loaded details. Example: details of 3 and 4 allow up to 7, so a
        /// request for 8 fails.
        /// </summary>
        private void CheckPickQty(List<wave_pick_task_detail> pickTaskDetails)
        {
            if (_pickQty <= 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000023"));
            }

            var allowPickQty = pickTaskDetails.Sum(s => s.PICKED_QTY) ?? 0;
            if (_pickQty > allowPickQty)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000017"));
            }
        }

        private void CheckHasTaskDetails(List<wave_pick_task_detail> taskDetails)
        {
            if (taskDetails == null || !taskDetails.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000005"));
            }
        }

        private void SetCanPickTask()
        {
            // Keeps only tasks in Provide or Picking status. CheckHasTask runs before this filter
            // and CheckTaskCanPick after it, so the two errors tell apart "no tasks" and "none
            // pickable".
            _currentTasks = _currentTasks.Where(n =>
                n.TASK_STATUS.IsIn(WaveTaskStatus.Provide, WaveTaskStatus.Picking)).ToList();

        }

        private void CheckHasTask()
        {
            if (_currentTasks == null || _currentTasks.Count == 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000003"));
            }
        }

        private void CheckTaskCanPick()
        {
            //验证任务是否允许拣货
            if (_currentTasks.Count == 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000024"));
            }
        }
        #endregion


        /// <summary>
        /// Builds the header of a cancel-picked inventory move in Confirmed status. Its totals
        /// start from the DTO's initial values and are increased by BuildInvMoveDetailInfo.
        /// </summary>
        private void BuildInvMoveInfo()
        {
            _invMove = new InvMoveEditDTO
            {
                WH_ID = _whModel.WH_GID,
                OWNER_ID = ownerid,
                MOVE_ID = _nextNumberGenService.GenNextNumStr("INV_MOVE", _whModel),
                MOVE_STATUS_SC = InvMoveStatus.Confirmed,
                MOVE_MODE_SC = "",
                MOVE_TYPE_SC = InvMoveType.CancelPicked,
                MOVE_REASON_SC = "",
                SERVICE_TYPE = "",
                MOVE_DATE = DateTime.Now,
                SERIAL_CONTROL = Owner.SERIAL_CONTROL,
                SKU_OWNER_ID = ownerid
            };
        }

        /// <summary>
        /// Turns each task detail into one move line to ToLoc, keeping the case and LPN. LINE_ID
        /// runs from 1 across all tasks. It needs InvDatas from SetInvs and the _invMove header
        /// from BuildInvMoveInfo.
        /// </summary>
        private void BuildInvMoveDetailInfo(List<wave_pick_task> tasks, List<wave_pick_task_detail> canPickTaskDetails)
        {

            //行数扩展
            _invMoveDetails = new List<InvMoveDetailEditDTO>();
            int line = 1;
            var groups = canPickTaskDetails.GroupBy(n => n.TASK_ID);
            var packids = canPickTaskDetails.Select(n => n.PACK_ID).Distinct().ToList();
            _skuPackService.Register2(packids);
            foreach (var group in groups)
            {
                var task = tasks.FirstOrDefault(n => n.TASK_ID == group.Key);
                if (task == null)
                {
                    // A detail whose task id is missing from tasks stops the build with an
                    // ArgumentException that names the parameter tasks.
                    throw new ArgumentException(string.Format(C.R("CustomsDeclaration_000025"), group.Key), "tasks");
                }
                string packusefor = null;
                // The pack use follows the task type: after-inspection pick uses "4", case pick
                // and case after-inspection pick use "3", and all other types use "1".
                if (task.PICK_TASK_TYPE == WavePickTaskMode.WaveAfterInspectionPick.Ordinal().ToString())
                {
                    packusefor = "4";
                }
                else if (task.PICK_TASK_TYPE == WavePickTaskMode.WaveCasePick.Ordinal().ToString() || task.PICK_TASK_TYPE == WavePickTaskMode.WaveCaseAfterInspectionPick.Ordinal().ToString())
                {
                    packusefor = "3";
                }
                else
                {
                    packusefor = "1";
                }
                foreach (var taskDetail in group)
                {
                    _skuPackService.Init(taskDetail.PACK_ID);
                    // The inventory row is matched on all four keys, from the candidates loaded by
                    // SetInvs.
                    var invData = InvDatas.FirstOrDefault(f => f.LOT == taskDetail.LOT && f.LOC == taskDetail.PICK_LOC
                        && f.CASE_ID == taskDetail.CASE_ID && f.LPN_ID == taskDetail.LPN_ID);

                    var invMoveDetail = new InvMoveDetailEditDTO();
                    // Base fields come from the inventory row. The lines that follow override
                    // quantity, target and pack data with values from the task detail.
                    invMoveDetail.Extend<InvMoveDetailEditDTO, inv_lot_loc_lpn_case>(invData);
                    invMoveDetail.MOVE_QTY = taskDetail.PICKED_QTY;
                    invMoveDetail.MOVE_CONFIRM_QTY = taskDetail.PICKED_QTY;
                    invMoveDetail.TO_LOC = ToLoc;
                    invMoveDetail.MOVE_ID = _invMove.MOVE_ID;
                    invMoveDetail.MOVE_STATUS_SC = InvMoveStatus.New;
                    invMoveDetail.TO_CASE_ID = invMoveDetail.CASE_ID;
                    invMoveDetail.TO_LPN_ID = invMoveDetail.LPN_ID;
                    invMoveDetail.PACK_ID = taskDetail.PACK_ID;
                    invMoveDetail.UOM_ID = _skuPackService.GetPack(packusefor).UOM_ID;
                    invMoveDetail.EA_UOM_ID = _skuPackService.GetPack("1").UOM_ID;
                    // The order id and task id of the source detail are kept in MOVED_UDF9 and
                    // MOVED_UDF10.
                    invMoveDetail.MOVED_UDF9 = taskDetail.SHIPPING_ORDER_ID;
                    invMoveDetail.MOVED_UDF10 = taskDetail.TASK_ID;
                    // The header's move and confirm totals both grow by the line's MOVE_QTY, and
                    // its weights and volume grow by the line's values.
                    _invMove.TOTAL_MOVE_QTY = _invMove.TOTAL_MOVE_QTY + invMoveDetail.MOVE_QTY;
                    _invMove.TOTAL_CONFIRM_QTY = _invMove.TOTAL_CONFIRM_QTY + invMoveDetail.MOVE_QTY;
                    _invMove.TOTAL_GROSS_WGT += invMoveDetail.TOTAL_GROSS_WGT;
                    _invMove.TOTAL_NET_WGT += invMoveDetail.TOTAL_NET_WGT;
                    _invMove.TOTAL_VOLUME += invMoveDetail.TOTAL_VOLUME;
                    _invMoveDetails.Add(invMoveDetail);
                    invMoveDetail.LINE_ID = line++;
                }
            }
        }

        /// <summary>
        /// Reads the order from the first entry of CanPickTaskDetails, so that list must not be
        /// empty.
        /// </summary>
        private v_shipping_list GetOrder()
        {
            //全部的订单id是一致的
            string orderid = CanPickTaskDetails.First().SHIPPING_ORDER_ID;
            return _repo.Get<v_shipping_list>(g => g.SHIPPING_ORDER_ID == orderid);
        }



        /// <summary>
        /// Builds a task context, then starts a ScopedTask whose body runs the four shortage
        /// senders one after another with that context. The last two senders also receive the move
        /// lines.
        /// </summary>
        private void SendShortageMessage(List<wave_pick_task_detail> cancelTaskDetails, List<InvMoveDetailEditDTO> invMoveDetails)
        {

            ITaskContext task = new TaskContextWithWh(_unity);
            new ScopedTask(() =>
            {
                JD_OrderShortageService s1 = new JD_OrderShortageService();
                s1.Send(_unity, cancelTaskDetails, task);
                JpOrderShortageService jp = new JpOrderShortageService();
                jp.Send(_unity, cancelTaskDetails, task);
                Retail.NtrProvenInv p1 = new Retail.NtrProvenInv();
                p1.Send(_unity, cancelTaskDetails, invMoveDetails, task);
                PddOrderShortageService pdd = new PddOrderShortageService();
                pdd.Send(_unity, cancelTaskDetails, invMoveDetails, task);
            }).Start();
        }


        /// <summary>
        /// Reads the target location from system setting SYS-Garbetro-10003 once and caches it in
        /// _toLoc. If the setting returns null, it is read again on the next access.
        /// </summary>
        private string ToLoc
        {
            get
            {
                if (_toLoc == null)
                {
                    _toLoc = CacheSysSetting.GetSettingValue(_unity, "SYS-Garbetro-10003");
                }
                return _toLoc;
            }
        }
    }
}
