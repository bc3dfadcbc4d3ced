/*
 * Cancels the device task of a pallet (LPN) and lists that task's details by SKU. Init must run
 * first. It finds the newest device task in the InBound or InvMove module for the pallet and loads
 * that task's details for the same pallet into _taskDetails, which every other method reads.
 * Execute runs three checks, all of which throw BusinessException to stop the cancel: details
 * present, every status cancellable, and a single task id. It then saves a DEVICE_TASK_CANCEL
 * standard post event log and commits. GetTaskDetailsByLpn needs only a non-empty detail list.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.LF
{
    public partial class CancelDeviceTaskService : AppServiceBase
    {
        CrudRepositoryBase _repo;
        List<device_interactive_task_detail> _taskDetails;
        string _lpnId;
        /// <summary>
        /// Execute statuses from which a cancel is allowed; they are compared with the stored
        /// integer EXECUTE_STATUS through Ordinal().
        /// </summary>
        List<DeviceExcuteStatus> statusList = new List<DeviceExcuteStatus> { 
            DeviceExcuteStatus.Open,
            DeviceExcuteStatus.Sent,
            DeviceExcuteStatus.SentFail,
            DeviceExcuteStatus.Fail
        };

        WHConfigQueryDTO _whModel;

        public CancelDeviceTaskService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._whModel = CommonMethod.GetWh(unity);
        }

        public void Init(string lpnId)
        {
            _lpnId = lpnId;
            // Only the newest task by CREATED_DATE is used, so older InBound or InvMove tasks on
            // the same pallet are ignored here.
            var latestTask = _repo.GetQueryableByQuery<device_interactive_task>(x => (x.MODULE == "InBound" || x.MODULE == "InvMove") && x.LPN_ID == lpnId)
                .OrderByDescending(c => c.CREATED_DATE)
                .FirstOrDefault();
            if (latestTask == null)
            {
                throw new BusinessException($"托盘{lpnId}未找到 业务模块为入库或者移动设备任务");
            }
            _taskDetails = _repo.GetByQuery<device_interactive_task_detail>(q => q.LPN_ID == lpnId && q.DEVICE_INTERACTIVE_TASK_ID == latestTask.DEVICE_INTERACTIVE_TASK_ID, true);
        }

        public void Execute()
        {
            CheckTaskDetailEmpty();
            CheckTaskDetailStatus();
            CheckLpnHasMultipleTask();

            SaveMessage();
            AppServiceCommon.Commit(this);
        }

        public object GetTaskDetailsByLpn()
        {
            CheckTaskDetailEmpty();
            // Every enum value is collected so that the stored integer status can be mapped back
            // to its enum member by Ordinal() and shown as its description; First throws if a
            // stored status matches no member.
            Array allValues = Enum.GetValues(typeof(DeviceExcuteStatus));
            var exeStatusList = new List<DeviceExcuteStatus>();
            foreach (var item in allValues)
            {
                exeStatusList.Add((DeviceExcuteStatus)item);
            }
            return _taskDetails
                .GroupBy(x => { return x.SKU_ID; })
                .Select((item) =>
                {
                    // Name and status for each SKU come from the first detail of its group only,
                    // so other details of the same SKU do not affect the row.
                    var itemTaskDetail = item.First();
                    return new
                    {
                        ItemCode = item.Key,
                        ItemName = itemTaskDetail.SKU_NAME,
                        IntTaskStatus = exeStatusList.First(x => x.Ordinal() == itemTaskDetail.EXECUTE_STATUS).GetDescription(),
                    };
                }).ToList();
        }

        void CheckTaskDetailEmpty()
        {
            // SaveMessage and GetTaskDetailsByLpn call First() on _taskDetails, which relies on
            // this check having passed.
            if (_taskDetails.IsEmpty())
            {
                throw new BusinessException($"根据托盘{_lpnId}未找到设备任务明细");
            }
        }

        void CheckTaskDetailStatus()
        {
            var _statusList = statusList.Select(x => x.Ordinal()).ToList();
            // One detail outside the allowed statuses blocks the cancel of the whole pallet, for
            // example a single detail still in progress.
            if (_taskDetails.Any(x => !_statusList.Contains(x.EXECUTE_STATUS)))
            {
                throw new BusinessException("仅开放、已发送、发送失败、执行失败任务可取消");
            }
        }

        /// <summary>
        /// Posts the cancel of the pallet's device task to the device side (DEVICE_TASK_CANCEL), with the
        /// task and its details, as the create message of SendDeviceInteractiveTaskBase does.
        /// </summary>
        void SaveMessage()
        {
            // The task id is read from the first detail; CheckLpnHasMultipleTask has already
            // confirmed all details share it.
            var task = _repo.GetByID<device_interactive_task>(_taskDetails.First().DEVICE_INTERACTIVE_TASK_ID);
            var data = WmsAutoMapper.Mapper.Map<device_interactive_task, DeviceInterActiveTaskQueryDTO>(task);
            data.Details = WmsAutoMapper.Mapper.Map<List<device_interactive_task_detail>, List<DeviceInterActiveTaskDetailQueryDTO>>(_taskDetails);
            data.WH_GID = CommonMethod.GetWhGid(Unity);
            var messageTool = Unity.Resolve<MessageTool>();
            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.DEVICE_TASK_CANCEL);
            // The log is saved only when registration took effect; Execute commits either way.
            if (messageTool.IsRegisterPostStandardEventLog)
                messageTool.SaveStandardPostEventLog(data, null, "DeviceTask");
        }

        void CheckLpnHasMultipleTask()
        {
            if (_taskDetails.Select(x => x.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList().Count > 1)
            {
                throw new BusinessException($"当前托盘{_lpnId}存在多个进行中的任务");
            }
        }
    }
}
