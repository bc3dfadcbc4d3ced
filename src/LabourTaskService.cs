/*
 * Manages labour task records: paged search, lookup, create and edit, moving tasks through the
 * New, Processing and Complete statuses, and deletion. The batch methods load all matching rows
 * first and then handle each one separately. Each success commits on its own. Each failure resets
 * the unit of work and adds an IS_OK "N" result with the message, so one bad item does not stop
 * the rest. Most checks read the shared _labourTaskDetail field, so SetLabourTaskDetail must run
 * before CheckStatus, CheckExist or Edit. Settings made through CanDeleteProcessTask,
 * SetOperateUserId and SetLabourTaskUdf stay on the instance for every later call.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Result.JsonResult;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.Config;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 人力任务service
    /// </summary>
    public class LabourTaskService : BaseService, ILabourTaskService
    {
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _crud;

        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public LabourTaskService(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._crud = crud;
            this._unitofWork = unitofWork;
        }

        /// <summary>
        /// The task that CheckStatus, CheckExist, CheckChange and Edit act on; either
        /// SetLabourTaskDetail overload replaces it, and the batch loops replace it for each item.
        /// </summary>
        private labour_task_detail _labourTaskDetail;

        private WHConfigQueryDTO _wh;

        /// <summary>
        /// When non-empty, Create writes it to CREATED_BY and LabourTaskEndTask writes it to
        /// UPDATED_BY; it stays set for later calls on this instance.
        /// </summary>
        private string operateUserId;

        /// <summary>
        /// False by default; once CanDeleteProcessTask sets it, DeleteLabourTask also accepts
        /// Processing tasks for the rest of this instance's life.
        /// </summary>
        private bool isCanDeleteProcessTask = false;

        /// <summary>
        /// When not null, Create and Edit copy it onto the row through Extend with the LABOURTD_
        /// prefix.
        /// </summary>
        private UpdateUdfDTO udf;
        /// <summary>
        ///  允许刪除進行中的任务
        /// </summary>
        /// <returns></returns>
        public ILabourTaskService CanDeleteProcessTask()
        {
            // Returns this so the switch can be chained before DeleteLabourTask.
            isCanDeleteProcessTask = true;
            return this;
        }

        /// <summary>
        /// 设置操作人員ID
        /// </summary>
        public ILabourTaskService SetOperateUserId(string userId)
        {
            operateUserId = userId;
            return this;
        }

        /// <summary>
        /// 动态列表查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<labour_task_detail> Search(SearchParameters searchParameters)
        {
            return _crud.GetByPage<labour_task_detail>(searchParameters).ToList();
        }

        /// <summary>
        /// 获取labournotask详细
        /// </summary>
        /// <param name="labourTaskNo"></param>
        /// <returns></returns>
        public labour_task_detail GetLabourTaskDetail(string labourTaskNo)
        {
            // Convert.ToInt32 throws on text that is not an integer, and a null string becomes 0,
            // so the lookup then uses key 0.
            return _crud.GetByID<labour_task_detail>(Convert.ToInt32(labourTaskNo));
        }

        /// <summary>
        /// 删除任务
        /// </summary>
        /// <param name="taskNoList"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteLabourTask(List<string> taskNoList)
        {
            var result = new List<SyncResult>();
            // Rows match by comparing the task number as text, so "12" finds task 12 but "012" or
            // " 12" finds nothing.
            var models = _crud.GetByQuery<labour_task_detail>(p => taskNoList.Contains(p.LABOUR_TASK_NO.ToString()), true);
            // When nothing matches, one error result without a DATA_ID is returned instead of one
            // result per number.
            if (models == null || !models.Any())
            {
                result.Add(new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = C.R("TaskPerformance_000818")
                });
                return result;
            }
            foreach (var m in models)
            {
                try
                {
                    SetLabourTaskDetail(m);
                    // Only New tasks can be deleted unless the Processing exception was switched
                    // on.
                    List<int> allowStatus = new List<int>()
                    {
                        LaboutTaskStatus.New
                    };
                    if(isCanDeleteProcessTask)
                    {
                        allowStatus.Add(LaboutTaskStatus.Processing);
                    }
                    CheckStatus(allowStatus.ToArray());
                    // Delete and commit run per item, so earlier deletions stay saved if a later
                    // item fails.
                    _crud.Delete(m);
                    _unitofWork.Commit();
                    result.Add(new SyncResult()
                    {
                        IS_OK = "Y",
                        DATA_ID = m.LABOUR_TASK_NO.ToString()
                    });
                }
                catch (Exception e)
                {
                    // Any failure resets the unit of work before the next item is tried; the
                    // result carries that task's number and the exception message.
                    _unitofWork.Reset();
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        DATA_ID = m.LABOUR_TASK_NO.ToString(),
                        ERROR_MSG = e.Message
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// The values are kept and applied by every later Create and Edit on this instance, not
        /// just the next one.
        /// </summary>
        public void SetLabourTaskUdf(UpdateUdfDTO udf)
        {
            this.udf = udf;
        }

        /// <summary>
        /// 开始任务
        /// </summary>
        /// <param name="taskNoList"></param>
        public List<SyncResult> LabourTaskStartTask(List<string> taskNoList)
        {
            var result = new List<SyncResult>();
            var models = _crud.GetByQuery<labour_task_detail>(p => taskNoList.Contains(p.LABOUR_TASK_NO.ToString()), true);
            if (models == null || !models.Any())
            {
                result.Add(new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = C.R("TaskPerformance_000819")
                });
                return result;
            }
            foreach (var m in models)
            {
                try
                {
                    // StartTask does its own status check and commit for this row.
                    StartTask(m);
                    result.Add(new SyncResult()
                    {
                        IS_OK = "Y",
                        DATA_ID = m.LABOUR_TASK_NO.ToString()
                    });
                }
                catch (Exception e)
                {
                    _unitofWork.Reset();
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        DATA_ID = m.LABOUR_TASK_NO.ToString(),
                        ERROR_MSG = e.Message
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Only a New task can start; it becomes Processing with the current time as its start
        /// date, then commits.
        /// </summary>
        private void StartTask(labour_task_detail taskDetailModel)
        {
            SetLabourTaskDetail(taskDetailModel);
            CheckStatus(new int[] { LaboutTaskStatus.New });
            taskDetailModel.LABOUR_STATUS_SC = LaboutTaskStatus.Processing;
            taskDetailModel.LABOUR_START_DATE = DateTime.Now;
            AutoFillModelData(taskDetailModel);
            _unitofWork.Commit();
        }

        /// <summary>
        /// Loads the task by number into the shared field and starts that row; CreateTaskAndStart
        /// uses this after saving.
        /// </summary>
        private void StartTask(int labourTaskNo)
        {
            SetLabourTaskDetail(labourTaskNo);
            StartTask(_labourTaskDetail);
        }

        /// <summary>
        /// 结束任务
        /// </summary>
        /// <param name="taskNoList"></param>
        public List<SyncResult> LabourTaskEndTask(List<string> taskNoList)
        {
            var result = new List<SyncResult>();
            var models = _crud.GetByQuery<labour_task_detail>(p => taskNoList.Contains(p.LABOUR_TASK_NO.ToString()), true);
            if (models == null || !models.Any())
            {
                result.Add(new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = C.R("TaskPerformance_000819")
                });
                return result;
            }
            foreach (var m in models)
            {
                try
                {
                    SetLabourTaskDetail(m);
                    // Only a Processing task can be ended.
                    CheckStatus(new int[] { LaboutTaskStatus.Processing });
                    m.LABOUR_STATUS_SC = LaboutTaskStatus.Complete;
                    m.LABOUR_END_DATE = DateTime.Now;
                    // StartTask set LABOUR_START_DATE, and the Processing check above ensures the
                    // task went through it.
                    var t = DateTime.Now - m.LABOUR_START_DATE.Value;
                    // The duration is rounded up to whole minutes: a task that ran 90.2 minutes is
                    // stored as 91, and one that ran 10 seconds as 1.
                    m.LABOUR_DURATION = Math.Ceiling((decimal)t.TotalMinutes);
                    // This is the only status change that stamps UPDATED_BY with the operator.
                    if(!string.IsNullOrEmpty(operateUserId))
                    {
                        m.UPDATED_BY = operateUserId;
                    }
                    AutoFillModelData(m);
                    _unitofWork.Commit();
                    result.Add(new SyncResult()
                    {
                        IS_OK = "Y",
                        DATA_ID = m.LABOUR_TASK_NO.ToString()
                    });
                }
                catch (Exception e)
                {
                    _unitofWork.Reset();
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        DATA_ID = m.LABOUR_TASK_NO.ToString(),
                        ERROR_MSG = e.Message
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// 保存人力任务
        /// </summary>
        public SyncResult SaveLabourTaskDetail(LabourTaskDetailEditDTO labourTaskDetailEditDto)
        {
            try
            {
                // Errors from validation, lookup or saving are turned into an IS_OK "N" result
                // here, without a DATA_ID.
                SaveTaskDetail(labourTaskDetailEditDto);
                // SaveTaskDetail writes the new number back into the DTO, so DATA_ID holds the
                // number even for a created task.
                return new SyncResult()
                {
                    IS_OK = "Y",
                    DATA_ID = labourTaskDetailEditDto.LABOUR_TASK_NO.ToString()
                };
            }
            catch (Exception e)
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = e.Message
                };
            }
        }

        private int SaveTaskDetail(LabourTaskDetailEditDTO labourTaskDetailEditDto)
        {
            // Validation runs first, so a missing user or type stops the save before any user
            // lookup or database read.
            CheckValid(labourTaskDetailEditDto);
            if (string.IsNullOrEmpty(labourTaskDetailEditDto.LABOUR_USER_NAME))
            {
                // The name is fetched from the role management service only when blank; it stays
                // null if that user is not found.
                labourTaskDetailEditDto.LABOUR_USER_NAME = GetUsers(new List<string>() { labourTaskDetailEditDto.LABOUR_USER_ID }).FirstOrDefault()?.UserName;
            }
            // A task number of zero or less means a new task; any positive number edits an
            // existing one.
            if (labourTaskDetailEditDto.LABOUR_TASK_NO <= 0)
            {
                labourTaskDetailEditDto.LABOUR_TASK_NO = Create(labourTaskDetailEditDto);
            }
            else
            {
                // If no row has this number, the shared field is null and Edit's CheckExist
                // throws.
                SetLabourTaskDetail(labourTaskDetailEditDto.LABOUR_TASK_NO);
                Edit(labourTaskDetailEditDto);
            }
            return labourTaskDetailEditDto.LABOUR_TASK_NO;
        }

        /// <summary>
        /// 创建任务
        /// </summary>
        public int Create(LabourTaskDetailEditDTO taskDetalEditDto)
        {
            // A user who still has any task that is not Complete cannot be given a new one.
            CheckHasUncompeltedTask(taskDetalEditDto);
            // The status is forced to New before mapping, so any status in the input is ignored.
            taskDetalEditDto.LABOUR_STATUS_SC = LaboutTaskStatus.New;
            var model = new labour_task_detail();
            WmsAutoMapper.Mapper.Map(taskDetalEditDto, model);
            // Set after mapping, so the operator overrides whatever CREATED_BY the mapper copied.
            if(!string.IsNullOrEmpty(operateUserId))
            {
                model.CREATED_BY = operateUserId;
            }
            if(udf!=null)
            {
                model.Extend(udf, "LABOURTD_");
            }
            AutoFillModelData(model);
            _crud.Insert(model);
            _unitofWork.Commit();
            // The number is read from the model after Commit and becomes the DTO's number in
            // SaveTaskDetail.
            return model.LABOUR_TASK_NO;
        }

        /// <summary>
        /// 检查人员是否有未完成的任务
        /// </summary>
        /// <param name="taskDetalEditDto"></param>
        private void CheckHasUncompeltedTask(LabourTaskDetailEditDTO taskDetalEditDto)
        {
            string userId = taskDetalEditDto.LABOUR_USER_ID;
            // A New or a Processing task both count, because only Complete is excluded.
            var exist = _crud.GetQueryableByQuery<labour_task_detail>(n => n.LABOUR_USER_ID == userId && n.LABOUR_STATUS_SC != LaboutTaskStatus.Complete).Any();
            if (exist)
            {
                throw new BusinessException(string.Format(C.R("TaskPerformance_000820"), userId));
            }
        }

        /// <summary>
        /// 修改任务
        /// </summary>
        /// <param name="taskDetalEditDto"></param>
        public void Edit(LabourTaskDetailEditDTO taskDetalEditDto)
        {
            CheckExist();
            // The comparison runs before mapping, so it sees the stored values rather than the
            // incoming ones.
            CheckChange(taskDetalEditDto, _labourTaskDetail);
            WmsAutoMapper.Mapper.Map(taskDetalEditDto, _labourTaskDetail);
            if(udf!=null)
            {
                _labourTaskDetail.Extend(udf, "LABOURTD_");
            }
            AutoFillModelData(_labourTaskDetail);
            _unitofWork.Commit();
        }

        /// <summary>
        /// 检查是否有变更
        /// </summary>
        /// <param name="labourTaskDetail"></param>
        private void CheckChange(LabourTaskDetailEditDTO taskDetalEditDto, labour_task_detail labourTaskDetail)
        {
            // New tasks can be edited freely; tasks in any other status reject any change to the
            // compared fields.
            if (_labourTaskDetail.LABOUR_STATUS_SC != LaboutTaskStatus.New)
            {
                // Every model property is compared except the LABOURTD_ user-defined fields and
                // the four audit columns, so only UDFs can still change after a task starts.
                var diffFlieds = typeof(labour_task_detail).GetProperties().Where(p => !p.Name.StartsWith("LABOURTD_") && !(new List<string>() { "CREATED_BY", "UPDATED_BY", "CREATED_DATE", "UPDATED_DATE" }).Contains(p.Name)).Select(p => p.Name).ToList();
                var diff = CommonMethod.CompareDiffFields(labourTaskDetail, taskDetalEditDto, diffFlieds.ToArray());
                if (diff != null && diff.Any())
                {
                    // The message lists each differing field, joined by commas.
                    throw new BusinessException(string.Format(C.R("TaskPerformance_000821"), string.Join(",", diff.Select(p => C.R(p.FieldName)).ToList())));
                }
            }
        }

        private void CheckValid(LabourTaskDetailEditDTO taskDetalEditDto)
        {
            if (string.IsNullOrEmpty(taskDetalEditDto.LABOUR_USER_ID))
            {
                throw new BusinessException(C.R("TaskPerformance_000822"));
            }
            if (string.IsNullOrEmpty(taskDetalEditDto.LABOUR_TYPE_SC))
            {
                throw new BusinessException(C.R("TaskPerformance_000823"));
            }
        }

        public void SetLabourTaskDetail(int taskNo)
        {
            _labourTaskDetail = _crud.GetByID<labour_task_detail>(taskNo);
        }

        public void SetLabourTaskDetail(labour_task_detail labourTaskDetail)
        {
            _labourTaskDetail = labourTaskDetail;
        }

        private void CheckExist()
        {
            if (_labourTaskDetail == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }
        }

        private void CheckStatus(params int[] status)
        {
            // An empty status list skips the check.
            if (status.Length == 0)
            {
                return;
            }
            if (!status.Contains(_labourTaskDetail.LABOUR_STATUS_SC))
            {
                SysCodeSetting sys = new SysCodeSetting(SysCodeSetting.LABOUR_STATUS);
                // The message names the allowed statuses, looked up in the LABOUR_STATUS code
                // setting.
                throw new BusinessException(string.Format(C.R("TaskPerformance_000824"), string.Join(",", status.Select(n => sys.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 批量
        /// </summary>
        /// <param name="labourTaskDetailList"></param>
        /// <returns></returns>
        public List<SyncResult> BatchSaveLabourTaskDetailList(List<LabourTaskDetailEditDTO> labourTaskDetailList)
        {
            var result = new List<SyncResult>();
            // One user lookup covers all items instead of one call per item; each item then finds
            // its user by ID.
            var userIdList = labourTaskDetailList.Select(p => p.LABOUR_USER_ID).ToList();
            var users = GetUsers(userIdList);
            foreach (var l in labourTaskDetailList)
            {
                try
                {
                    if (string.IsNullOrEmpty(l.LABOUR_USER_NAME))
                    {
                        l.LABOUR_USER_NAME = users.FirstOrDefault(p => p.UserID == l.LABOUR_USER_ID)?.UserName;
                    }
                    // SaveLabourTaskDetail catches its own errors and returns IS_OK "N"; its
                    // status and message are passed on here, with the item for a failed save.
                    var r = SaveLabourTaskDetail(l);
                    // DATA carries the input item only for a failed save, so the caller can see
                    // which entry to correct.
                    result.Add(new SyncResult()
                    {
                        IS_OK = r.IS_OK,
                        DATA_ID = r.DATA_ID,
                        DATA = r.IS_OK == "Y" ? null : l,
                        ERROR_MSG = r.ERROR_MSG
                    });
                }
                catch (Exception e)
                {
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        DATA = l,
                        ERROR_MSG = e.Message
                    });
                }
            }
            return result;
        }

        private List<DTOQueryUserInfo> GetUsers(List<string> userIdList)
        {
            SearchParameters search = new SearchParameters();
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 9999;
            // One page of up to 9999 users is requested, filtered with InList on the given user
            // IDs.
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "UserID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.InList, Value = userIdList.ToArray() });
            var users = SCMRoleManageClinet.GetInstance().GetUsers(search);
            return users;
        }

        /// <summary>
        /// 创建任务并开始任务
        /// </summary>
        /// <param name="taskDetalEditDto"></param>
        public void CreateTaskAndStart(LabourTaskDetailEditDTO taskDetalEditDto)
        {
            // The transaction lets the row committed by SaveTaskDetail be rolled back if StartTask
            // then fails, so no New task is left behind.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    int taskNo = SaveTaskDetail(taskDetalEditDto);
                    StartTask(taskNo);
                    _unitofWork.Commit();
                    tran.Commit();
                }
                catch (Exception e)
                {
                    try
                    {
                        // A failure during rollback is only logged at debug level, so the original
                        // exception is the one rethrown.
                        tran.Rollback();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }
                    throw e;
                }
            }
        }

        /// <summary>
        /// 计算当前时间到 status is processing 端的时间
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public void CalcDuration(List<LabourTaskDetailQueryDTO> items)
        {
            // Taking the time once gives every Processing item in the list the same end point.
            var now = DateTime.Now;
            foreach (var item in items)
            {
                // New tasks have no start date, so their duration fields are left unset.
                if (item.LABOUR_STATUS_SC==LaboutTaskStatus.New.ToString())
                {
                    continue;
                }
                // Processing tasks run up to now, and other tasks run to their end date, with a
                // missing end date taken as DateTime's default; for example, a start of 08:00 and
                // an end the next day at 10:03:04 gives 1 day, 2 hours, 3 minutes and 4 seconds.
                TimeSpan timeSpan = (item.LABOUR_STATUS_SC == LaboutTaskStatus.Processing.ToString() ? now : item.LABOUR_END_DATE.GetValueOrDefault()) - item.LABOUR_START_DATE.Value;
                // Days, Hours, Minutes and Seconds are the parts of the span, not totals, so hours
                // stay from 0 to 23.
                item.TS_DAYS = timeSpan.Days;
                item.TS_HOURS = timeSpan.Hours;
                item.TS_MINUTES = timeSpan.Minutes;
                item.TS_SECONDS = timeSpan.Seconds;
            }
        }
    }
}
