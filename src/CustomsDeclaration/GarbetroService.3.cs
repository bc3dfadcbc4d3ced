/*
 * Loads a pick task and its working state into instance fields that later calls read, builds the
 * location-by-location pick list a picker walks, and ties a carton to a shipping container for a
 * task. Setters record the current task, location, step direction, task type and flags, and
 * SetTaskData also clears cached detail lists, so it must run before the detail queries.
 * GetTaskDetails validates the loaded task, merges its pickable lines and returns them by SEQ_NO,
 * optionally narrowed to the current, previous or next locations. CreateCartonContainer checks the
 * carton, builds or updates its container, appends the task id to SCONTAINER_UDF1 and marks
 * partial pick. LockTask runs AssignTask only while holding a lock keyed by the task id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.Account.Service;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Core.Extension;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Interface;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ICore;
using Quantum.FrameWorkCore.IEntity;
using Quantum.FrameWorkCore.IEntity.Interface;
using Quantum.FrameWorkCore.Utils.Helper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Interface;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Infrastructure.Data.MySql;
using Quantum.Resource;
using SCM.Contract.Enum;
using SCM.Contract.WMS7.IService.IPurchase;
using SCM.Contract.WMS7.IService.ISys;
using SCM.Contract.WMS7.MqMessageModel;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Allocation;
using SCM.WMS7.DTO.Api.DeliveryShortage;
using SCM.WMS7.DTO.Api.INV;
using SCM.WMS7.DTO.Api.Print;
using SCM.WMS7.DTO.Api.Putaway;
using SCM.WMS7.DTO.Api.VirtualLaneSorting;
using SCM.WMS7.DTO.API;
using SCM.WMS7.DTO.API.PDA;
using SCM.WMS7.DTO.API.PDA.RequestData;
using SCM.WMS7.DTO.API.PDA.ResponseData;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MQDTO;
using SCM.WMS7.DTO.Nest;
using SCM.WMS7.DTO.PDA;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Allocation;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService; 
using SCM.WMS7.Service.Common.ApplicationService.ObjectModel;
using SCM.WMS7.Service.DeliveryShortage;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.INV;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mapping;
using SCM.WMS7.Service.MRP;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.PDA;
using SCM.WMS7.Service.Purchase;
using SCM.WMS7.Service.Putaway;
using SCM.WMS7.Service.TMSService;
using SCM.WMS7.Service.VirtualLaneSorting;
using SCM.WMS7.Service.WavePickTask;
using SCM.WMS7.Service.WebApiAddress;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, SCM.WMS7.Service.IService.IGarbetroService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        /// <summary>
        /// Order matters: the carton number is stored before the usability check and the UDF2 value
        /// read it, and the container id is built before SetData uses it. The task id append and
        /// PartPick run whether the container was created or updated.
        /// </summary>
        private void CreateCartonContainer(string cartonNo,string customerId,wave_pick_task task,string bindingType = null)
        {
            SetCartonNo(cartonNo);
            //确定是否可用
            //判断箱号是否被使用，如果使用且不是当前客户的，报错，如果箱号被使用且是当前客户的返回，如果没被使用，建立箱号和客户关系
            CheckCartonIsUsable(cartonNo, customerId);
            //完成任务建立容器
            BuildShippingContainerId();
            //写入容器基础信息
            _containerService.SetData(_shippingContainerId, customerId,bindingType: bindingType);
            //车间拣货的目标容器的校验
            ChangeCaseCheckFromToContainerInfo(task);
            //写入容器的自定义信息
            var udfDto = new SCM.WMS7.DTO.Api.UDFSettingDTO() { UDF2 = _cartonNo };
            _containerService.SetShippingContainerUdf(udfDto);
            //容器若存在则更新，不存在则创建
            if (!_containerService.IsExist)
            {
                // Only a new container for a 出货口份拣货 task with no binding type passed in gets
                // binding type "20"; an existing container keeps its own.
                if (task.PICK_TASK_TYPE == EnumExtensions.Ordinal(WavePickTaskMode.出货口份拣货).ToString() && string.IsNullOrEmpty(bindingType))
                {
                    _containerService.SetBindingType("20");
                }
                _containerService.Create();
            }
            else
                _containerService.UpdateUdf();


            //绑定任务
            _containerService.Order.SCONTAINER_UDF1 = CommonMethod.ConcatStr(_containerService.Order.SCONTAINER_UDF1, ',', 500, true, task.TASK_ID);

            //容器集货更新

            _containerService.PartPick();
        }

        /// <summary>
        /// 车间拣货的目标容器的校验
        /// </summary>
        /// <param name="task"></param>
        private void ChangeCaseCheckFromToContainerInfo(wave_pick_task task)
        {
            // With no target container set there is nothing to check.
            if (_toShippingContainer == null)
                return;
            //校验目标容器
            var container = _repo.GetQueryableByQuery<shipping_container_detail>(q => q.SHIPPING_CONTAINER_ID == _toShippingContainer.SHIPPING_CONTAINER_ID)
                .OrderBy(o=>o.LINE_ID).FirstOrDefault();
            // A target container without detail lines passes; otherwise its first line by LINE_ID
            // decides the wave it belongs to.
            if (container != null)
            {
                //检查目标容器是否跨波次
                var detailOrder = _repo.GetByID<shipping_order>(container.SHIPPING_ORDER_ID);
                if (task.WAVE_ID != detailOrder.WAVE_ID)
                    throw new BusinessException("不同波次的相同客户的拣货任务不能使用同一周转箱");
            }
        }



        private void LockTask()
        {
            // The lock is named "PickTask", keyed by the loaded task's id and requested with
            // NoWait. AssignTask runs inside the using block, so assignment happens only while the
            // lock is held, and _canPickTaskData must already be set.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask", _canPickTaskData.TASK_ID, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // The warehouse id is set before Lock is called.
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                lockManager.Lock();
                AssignTask();
            }
        }

        public void SetTask(string taskid)
        {
            var task = _repo.Get<wave_pick_task>(q => q.TASK_ID == taskid);
            SetTaskData(task);
        }

        public void SetCurrentTaskIds(List<string> taskIds)
        {
            // Only tasks of the current _taskPickType are kept, so SetTaskPickType should run
            // first.
            _currentTasks = _repo.GetByQuery<wave_pick_task>(q => taskIds.Contains(q.TASK_ID) && q.PICK_TASK_TYPE == _taskPickType);
            List<int?> containerStatus = new List<int?> { ShippingContainerStatus.New, ShippingContainerStatus.PartPick };
            // Containers are linked through SCONTAINER_UDF1 holding one or more comma-joined task
            // ids, and only those still New or PartPick are kept.
            _taskContainers = _repo.GetByQuery<shipping_container>(q => q.SCONTAINER_UDF1 != null && containerStatus.Contains(q.STATUS))
                .Where(q => q.SCONTAINER_UDF1.Split(',').Any(id => taskIds.Contains(id))).ToList();
        }


        /// <summary>
        /// Unlike SetCurrentTaskIds, the list is taken as given, with no type filter and no
        /// container lookup.
        /// </summary>
        public void SetCurrentTasks(List<wave_pick_task> tasks)
        {
            _currentTasks = tasks;
        }

        public void SetTaskData(wave_pick_task data)
        {
            _canPickTaskData = data;
            // Clears every cached collection tied to the previous task so none of it carries over
            // to the new one.
            Reset();
        }

        private void Reset()
        {
            _canPickTaskDetails = null;
            _allPickTaskDetails = null;
            _picklocConvergeDatas = null;
            _pickGridPortDatas = null;
            _canInvCountTaskDatas = null;
        }

        /// <summary>
        /// 设置当前位置
        /// </summary>
        /// <param name="loc"></param>
        public void SetNowLoc(string loc)
        {
            _nowLoc = loc;
        }

        /// <summary>
        /// 设置上个|下一个 位置
        /// </summary>
        /// <param name="next"></param>
        /// <param name="pre"></param>
        public void SetNextOrPreLoc(bool next = false, bool pre = false)
        {
            // If both flags are true, GetTaskDetails checks the previous-location branch first, so
            // pre wins.
            _IsNextLoc = next;
            _IsPreLoc = pre;
        }

        /// <summary>
        /// 设置任务类型
        /// </summary>
        /// <param name="type"></param>
        public void SetTaskPickType(string type)
        {
            _taskPickType = type;
        }

        public void SetNewTask(bool newbol = false)
        {
            _isTasking = newbol;
        }

        private void CheckTaskStatus(params string[] status)
        {
            // An empty status list skips the check; otherwise the error lists the allowed statuses
            // by their display names.
            if (status.Length != 0 && !status.Contains(_canPickTaskData.TASK_STATUS))
            {
                var statusSettng = new SCM.WMS7.Service.Common.SysCodeSetting(SCM.WMS7.Service.Common.SysCodeSetting.WAVE_PICK_TASK_STATUS, _unity);
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000006"), _canPickTaskData.TASK_ID, string.Join(",", status.Select(n =>
                    statusSettng.GetDetailName(n.ToString())))));
            }
        }

        public List<WavePickTaskDetailQueryDTO> GetTaskDetails()
        {
            // Existence, status, user and detail checks run before any grouping; each can throw
            // and stop the call.
            TaskExist();
            CheckCanPickStatus();
            CheckTaskByUser();
            CheckTaskDetailsExist();
            // Lines with the same task, location, owner, SKU and pack merge into one row with
            // PICKED_QTY summed and other fields taken from the first line; two lines at location
            // A for SKU X with 2 and 3 picked become one row with 5.
            var details = CanPickTaskDetails.GroupBy(a => new { a.TASK_ID, a.PICK_LOC, a.OWNER_ID, a.SKU_ID, a.PACK_ID })
                   .Select(g => new
                   {
                       g.Key.TASK_ID,
                       g.First().OWNER_ID,
                       g.First().SKU_ID,
                       g.First().SKU_NAME,
                       g.First().PACK_ID,
                       g.First().PACK_QTY,
                       g.First().PICK_LOC,
                       PICKED_QTY = g.Sum(s => s.PICKED_QTY),
                       g.First().LPN_ID,
                       g.First().SEQ_NO,
                       g.First().SHIPPING_ORDER_ID
                   })
                   .Select(s => new WavePickTaskDetailQueryDTO()
                   {
                       TASK_ID = s.TASK_ID,
                       OWNER_ID = s.OWNER_ID,
                       SKU_ID = s.SKU_ID,
                       SKU_NAME = s.SKU_NAME,
                       PACK_ID = s.PACK_ID,
                       PACK_QTY = s.PACK_QTY,
                       PICK_LOC = s.PICK_LOC,
                       PICKED_QTY = s.PICKED_QTY,
                       LPN_ID = s.LPN_ID,
                       SEQ_NO = s.SEQ_NO,
                       SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID,
                   }).ToList();
            // With no current location the whole list returns in ascending SEQ_NO.
            if (!string.IsNullOrEmpty(_nowLoc))
            {
                if (_IsPreLoc)
                {
                    // Only the first row at the current location sets the reference SEQ_NO.
                    var nowTaskData = details.FirstOrDefault(f => f.PICK_LOC == _nowLoc);
                    if (nowTaskData != null && details.Any(a => a.SEQ_NO < nowTaskData.SEQ_NO))
                    {
                        // Rows before the current location come back in descending order, so the
                        // nearest previous one is first; at SEQ_NO 3 among 1, 2, 3 the result is
                        // 2, 1.
                        details = details.Where(w => w.SEQ_NO < nowTaskData.SEQ_NO).ToList();
                        SetOrderType(details);
                        return details.OrderByDescending(o => o.SEQ_NO).ToList();
                    }
                    else
                    {
                        // If the location is not found or nothing comes before it, every row is
                        // returned in descending order.
                        return details.OrderByDescending(o => o.SEQ_NO).ToList();
                    }
                }
                else if (_IsNextLoc)
                {
                    var nowTaskData = details.FirstOrDefault(f => f.PICK_LOC == _nowLoc);
                    // If the location is not found or nothing comes after it, the full list is
                    // kept and returned ascending.
                    if (nowTaskData != null && details.Any(a => a.SEQ_NO > nowTaskData.SEQ_NO))
                    {
                        details = details.Where(w => w.SEQ_NO > nowTaskData.SEQ_NO).ToList();
                    }
                }
                else
                {
                    // With neither direction set, only rows at the current location are returned.
                    details = details.Where(w => w.PICK_LOC == _nowLoc).ToList();
                }
            }
            SetOrderType(details);
            return details.OrderBy(o => o.SEQ_NO).ToList();
        }


    }
}
