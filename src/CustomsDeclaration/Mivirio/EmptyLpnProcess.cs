/*
 * Picks a storage location that holds an empty pallet and is not already tied to a running
 * empty-pallet outbound device task, and returns it as a LocationEditDTO. The constructor resolves
 * the repository and the shared common process from the work context. Init must run before
 * GetEmptyLpnLoc, because it loads the candidate locations that the lookup filters. Those
 * candidates are the locations whose STATUS equals the status passed to Init.
 */
using System.Linq;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    /// <summary>
    /// 空托出库流程类
    /// </summary>
    public class EmptyLpnProcess
    {
        #region 基本参数

        private IWorkContext unity;

        /// <summary>
        /// 基础仓储
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// 原货位
        /// </summary>
        private string fromLoc;

        /// <summary>
        /// 目标货位
        /// </summary>
        private string toLoc;

        /// <summary>
        /// 货位列表
        /// </summary>
        private List<location> locations;

        /// <summary>
        /// 货位状态
        /// </summary>
        private string locStatus;

        /// <summary>
        /// 公共流程类
        /// </summary>
        private MivirioCommonProcess commonProcess;
        

        /// <summary>
        /// Both dependencies are resolved once here and kept for the object's lifetime.
        /// </summary>
        public EmptyLpnProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.commonProcess = unity.Resolve<MivirioCommonProcess>();
        }
        #endregion

        #region 基本方法

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="_fromLoc"></param>
        /// <param name="_toLoc"></param>
        /// <param name="_locStatus"></param>
        public void Init(string _fromLoc, string _toLoc, string _locStatus)
        {
            fromLoc = _fromLoc;
            toLoc = _toLoc;
            locStatus = _locStatus;

            // The query is untracked, so the loaded locations are read-only snapshots.
            // GetEmptyLpnLoc only reads this list and does not reload it.
            locations = repo.GetByQuery<location>(x => x.STATUS == locStatus, isNoTracking: true);
        }

        /// <summary>
        /// 获取中转库空托所在货位
        /// </summary>
        /// <returns></returns>
        public LocationEditDTO GetEmptyLpnLoc()
        {
            //检查
            if (locations.IsEmpty())
                throw new BusinessException("未查找到空托占用的货位");

            //查询当前正在执行的设备任务关联的货位
            var deviceTaskList = commonProcess.GetExecutingDeviceTask(EquipmentCode.EmptyLpnOutbound);//查询式输送线任务
            // Several tasks can point at the same location, so Distinct keeps the exclusion list
            // short.
            var filterLocs = deviceTaskList.Select(x => x.LOC).Distinct().ToList();//获取任务货位

            //过滤正在任务中的货位
            var loc = locations.Where(x => !filterLocs.Contains(x.LOC)).FirstOrDefault();
            // Reached when every loaded location is already used by an executing task. The same
            // message is used as for an empty list.
            if (loc == null)
                throw new BusinessException("未查找到空托占用的货位");
            LogEx.LogInfo($"查找空托占用货位: {loc}");

            // Only the first free location, in query order, is mapped and returned.
            return Mapper.Map<location, LocationEditDTO>(loc);
        }

        #endregion
    }
}
