/*
 * Validates and then applies a stockup pick against a wave pick task. Init stores the LPN id,
 * picked quantity and task id and registers the task with the wave-task cache; the two setters
 * supply functions that later yield the task progress and the orders that finished picking. The
 * parameterless Exceute checks that the LPN exists and that the picked quantity does not exceed
 * its quantity. The overload taking data records the pick, stamps completion on matching user
 * authorization rows when the task is fully picked, and resets stockup confirmation for completed
 * orders.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Entity;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.RequestDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Proxy.Work;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.Precheck;
using SCM.WMS7.Service.Helper;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    /// <summary>
    /// 备货任务拣货预配&加法校验
    /// </summary>
    public class TaskStockupPickPreAndAddtionalProcess : ICommandProcessor, IDataProcessor<shipping_pick_detail>
    {
        private string lpnId;
        private decimal pickedQty;
        private string taskId;
        private CrudRepositoryBase repo;
        private IWavePickTaskService wavePickTaskService;
        private IWaveTaskRelatedData waveTaskRelatedData;
        private LpnDetailTypeService lpnDetailTypeService;
        /// <summary>
        /// Supplied through SetPickCompleteOrderId and called only in Exceute(data), after the pick
        /// is recorded.
        /// </summary>
        private Func<List<OrderIdInfo>> GetPickCompleteOrderIdFun;
        /// <summary>
        /// Supplied through SetTaskProcessDataFun; its result maps each task detail to the quantity
        /// passed to Picked.
        /// </summary>
        private Func<Dictionary<wave_pick_task_detail, decimal>> GetTaskProcessDataFun;

        public TaskStockupPickPreAndAddtionalProcess(LpnDetailTypeService lpnDetailTypeService, IWavePickTaskService wavePickTaskService, IWaveTaskRelatedData waveTaskRelatedData
            , CrudRepositoryBase repo)
        {
            this.lpnDetailTypeService = lpnDetailTypeService;
            this.wavePickTaskService = wavePickTaskService;
            this.waveTaskRelatedData = waveTaskRelatedData;
            this.repo = repo;
        }

        public void Init(string lpnId, decimal pickedQty, string taskId)
        {
            this.lpnId = lpnId;
            this.pickedQty = pickedQty;
            this.taskId = taskId;

            // Registers the task id so the wave-task cache can resolve this task later.
            waveTaskRelatedData.Register(taskId);
        }

        /// <summary>
        /// 设置任务进度数据方法
        /// </summary>
        /// <param name="func"></param>
        public void SetTaskProcessDataFun(Func<Dictionary<wave_pick_task_detail, decimal>> func)
        {
            this.GetTaskProcessDataFun = func;
        }

        /// <summary>
        /// 设置拣货完成订单ID
        /// </summary>
        /// <param name="func"></param>
        public void SetPickCompleteOrderId(Func<List<OrderIdInfo>> func)
        {
            this.GetPickCompleteOrderIdFun = func;
        }

        /// <exception cref="BusinessException"></exception>
        public void Exceute()
        {
            // Sets up the LPN service for this LPN with the fixed value 20m; both checks below
            // read the state this call sets up.
            lpnDetailTypeService.Init(null, lpnId, 20m);
            CheckLpnDetailExist();

            CheckLpnPickedQty();
        }

        private void CheckLpnDetailExist()
        {
            lpnDetailTypeService.CheckExist();
        }

        /// <exception cref="BusinessException"></exception>
        private void CheckLpnPickedQty()
        {
            var lpnQty = lpnDetailTypeService.LpnQty;

            // Equal quantities pass; e.g. with LpnQty 10, pickedQty 12 throws and pickedQty 10
            // does not.
            if (pickedQty > lpnQty)
            {
                throw new BusinessException(string.Format(C.R("箱码{0}[{1}]拣货量[{2}]大于托盘箱数[{3}]"), C.R("TO_LPN_ID"), lpnId, pickedQty, lpnQty));
            }
        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            // Both function fields must be set through the setters before this call, or invoking
            // them fails.
            var taskProcessData = GetTaskProcessDataFun();
            wavePickTaskService.Picked(taskProcessData);//任务拣货

            // The task is read from the service after Picked, so its status reflects this pick.
            TaskPickComplete(wavePickTaskService.Task);

            // Read after Picked so the list can include orders that this pick completed.
            var completeOrderInfos = GetPickCompleteOrderIdFun();

            if (!completeOrderInfos.IsEmpty())
            {
                wavePickTaskService.ResetStockup(completeOrderInfos);//重置备货单预配确认状态
            }
        }

        /// <summary>
        /// 任务拣货完成时将用户授权设为已完成
        /// </summary>
        /// <param name="task"></param>
        private void TaskPickComplete(wave_pick_task task)
        {
            // Only a task whose status is Picked, and that has both an assignment rule id and a
            // rule line id, stamps completion on the matching rows.
            if (task.TASK_STATUS != WaveTaskStatus.Picked)
            {
                return;
            }

            if (string.IsNullOrEmpty(task.TASK_ASSIGN_RULE_ID) || !task.GENERATE_TASK_RULE_LINE_ID.HasValue)
            {
                return;
            }

            GetUserLisenses(task).ForEach(f =>
            {
                // Sets the local time on each matching row; no save is called in this method.
                f.EXECUTE_COMPLETE_DATE = DateTime.Now;
            });
        }

        private List<user_lisense_detail> GetUserLisenses(wave_pick_task task)
        {
            // Matches rows by the task's assigning user, assignment rule id and rule line id; the
            // HasValue check in TaskPickComplete ensures the rule line id has a value when this
            // runs.
            return repo.GetByQuery<user_lisense_detail>(a => a.USER_ID ==
                task.ASSIGN_BY && a.TASK_ASSIGN_RULE_ID == task.TASK_ASSIGN_RULE_ID &&
                a.TASK_ASSIGN_RULE_LINE_ID == task.GENERATE_TASK_RULE_LINE_ID);
        }
    }
}
