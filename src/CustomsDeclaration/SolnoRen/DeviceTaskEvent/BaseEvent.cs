/*
 * Base for device task events: the constructor takes the work context and current task from
 * EventArgs, then resolves the warehouse, the unit of work, its data context and the LPN task
 * service for subclasses to use. Execute runs the subclass's Handle with commits blocked, then
 * re-enables commits and commits the unit of work once. Only after that does it call
 * CommitAfterHandle. AddLog and AddJsonLog write info-level log lines.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.CustomsDeclaration.SolnoRen.CommonService;
using System.Collections;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public abstract class BaseEvent
    {
        protected WHConfigQueryDTO currentWareHouse;
        protected IWmsWorkContext unityContainer;
        protected UnitOfWorkWrap<scmwmsContext> unitOfWorkWarp;
        protected scmwmsContext dbContext;
        protected LpnDeviceTaskService lpnDeviceTaskService;

        /// <summary>
        /// 当前任务信息
        /// </summary>
        protected DeviceInterActiveTaskQueryDTO task;

        protected BaseEvent(EventArgs args)
        {
            this.unityContainer = args.UnityContainer;
            this.task = args.Task;
            this.currentWareHouse = SCM.WMS7.Service.Common.CommonMethod.GetWh(this.unityContainer);
            this.unitOfWorkWarp = this.unityContainer.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // dbContext is the unit of work's own context, so entity changes made in Handle are
            // part of what the Commit in Execute saves.
            this.dbContext = this.unitOfWorkWarp.UnitOfWork.DataContext;
            this.lpnDeviceTaskService = this.unityContainer.Resolve<LpnDeviceTaskService>();
        }

        protected abstract void Handle();

        public virtual void Execute()
        {
            LogEx.LogInfo($"开始执行{GetType().Name}事件");

            // 禁止工作单元保存
            unitOfWorkWarp.ProhibitCommit();

            // 业务方法
            Handle();

            // 工作单元允许保存
            unitOfWorkWarp.ResetCommit();
            // If Handle throws, the exception leaves Execute before ResetCommit and Commit, so
            // nothing is committed here and CommitAfterHandle is skipped.
            unitOfWorkWarp.Commit();

            // 处理结束后执行业务操作
            CommitAfterHandle();
            LogEx.LogInfo($"{GetType().Name}事件执行完成");
        }

        /// <summary>
        /// 工作单元结束后执行方法，由子类决定是否重写
        /// </summary>
        protected virtual void CommitAfterHandle()
        {

        }

        protected virtual void AddLog(string message)
        {
            LogEx.LogInfo(message);
        }

        protected virtual void AddJsonLog(object obj)
        {
            object row = null;

            // Lists are wrapped so the JSON is always an object, e.g. a two-item list logs as
            // {"list":[...,...]} instead of a bare array.
            if (obj is IList)
            {
                row = new { list = obj };
            }
            else
            {
                row = obj;
            }

            AddLog(JsonConvert.SerializeObject(row));
        }
    }
}
