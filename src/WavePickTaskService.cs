/*
 * Manages wave pick tasks and their lines: assigning and unassigning operators, checking task and
 * line states, recording picks and cancellations, splitting selected lines into a new task,
 * deleting a wave's tasks, and querying tasks, lines, sort ports and consolidation locations. Most
 * single-task operations first call Init, which registers a task id with _relatedData. The Task
 * property then reads that task on every access, and the Check methods throw BusinessException
 * when its state forbids the step. Writes go through _crud and are committed by
 * _unitofWork.Commit(true) or _unitofWorkWrap.Commit(). ManualAssign, both Picked overloads and
 * both Cancel paths leave the commit to the caller. The fields processData, tasks and details
 * carry state between calls, so SetProcessData, InitByWave or DeleteDetail must run before the
 * code that reads them.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WavePickTaskData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.HistoryRepository.WavePickTask;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
	public partial class WavePickTaskService : BaseService, IWavePickTaskService
	{
		private BaseDataServiceEx _baseDataEx;
		private CrudRepositoryBase _crud;
		private UnitOfWork<scmwmsContext> _unitofWork;
		private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
		private NextNumGenService _nextNumberGenService;
		private IWmsWorkContext _unity;
		private IWaveTaskRelatedData _relatedData;
		private CacheWaveTaskRelatedData _cacheRelatedData;
		/// <summary>
		/// Task line to quantity map stored by SetProcessData; the parameterless Cancel checks it
		/// and passes it on.
		/// </summary>
		private Dictionary<wave_pick_task_detail, decimal> processData;
		/// <summary>
		/// Filled by InitByWave with the wave's tasks; CheckTasksStatusIsNew reads it.
		/// </summary>
		private List<wave_pick_task> tasks;
		/// <summary>
		/// Set by DeleteDetail to the lines it deleted and exposed through the Details property.
		/// </summary>
		private List<wave_pick_task_detail> details;
		private OutboundCommonMethod _outcommonmethod;
		private List<shipping_preallocate_detail> newPreDatas;
		/// <summary>
		/// Pick ids exempted by CheckIsGeneratedWavePickTask; nothing in this class assigns it, so
		/// it stays null unless set elsewhere in the partial class.
		/// </summary>
		private List<string> cancelPickIds;
		/// <summary>
		/// History repositories, both built on the same _crud; SwitchToHistory, SeachTask and the
		/// detail queries read through them.
		/// </summary>
		private WavePickTaskHistoryRepository wavePickRepository;
		private WavePickTaskDetailHistoryRepository wavePickDetailRepository;

		/// <summary>
		/// The fields above were read but set nowhere: taken from the warehouse's work context.
		/// </summary>
		public WavePickTaskService(IWmsWorkContext unity)
		{
			_unity = unity;
			_crud = unity.Resolve<CrudRepositoryBase>();
			_unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
			_unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
			_baseDataEx = unity.Resolve<BaseDataServiceEx>();
			_nextNumberGenService = unity.Resolve<NextNumGenService>();
			_relatedData = unity.Resolve<IWaveTaskRelatedData>();
			_cacheRelatedData = unity.Resolve<CacheWaveTaskRelatedData>();
			_outcommonmethod = unity.Resolve<OutboundCommonMethod>();
			// Both repositories share _crud with this service, so their work runs in the same
			// repository context.
			wavePickRepository = new WavePickTaskHistoryRepository(unity, _crud);
			wavePickDetailRepository = new WavePickTaskDetailHistoryRepository(unity, _crud);
		}

		/// <summary>
		/// 波次拣货任务
		/// </summary>
		public wave_pick_task Task
		{
			get
			{
				// Not cached: each read asks _relatedData again, so it always reflects the most
				// recent Init or Register call.
				return _relatedData.GetTask();
			}
		}

		/// <summary>
		/// 波次拣货任务详情
		/// </summary>
		public List<wave_pick_task_detail> Details
		{
			get { return details; }
		}
       
		/// <summary>
		/// 将查询到的数据转移到历史库
		/// </summary>
		public void SwitchToHistory()
		{
			// Tasks are moved first, then their details.
			wavePickRepository.SwitchToHistory();
			wavePickDetailRepository.SwitchToHistory();
		}

		/// <summary>
		/// 自动填充模型数据
		/// </summary>
		/// <param name="oraModel"></param>
		public void AutoFillModelData<T>(T oraModel)
		{
			// The shared CommonMethod fill runs first, then the base class fill, on the same
			// object.
			CommonMethod.AutoFillModelData(oraModel, _unity, false, true, null);
			base.AutoFillModelData(oraModel);
		}

        #region 指派任务相关
        /// <summary>
		/// 指派任务
		/// </summary>
		/// <param name="ids">任务Id</param>
		public List<SyncResult> Distribute(List<string> ids)
		{
            // Only failures produce entries; a task that is distributed successfully adds nothing,
            // so an empty list means every task succeeded.
            List<SyncResult> syncList = new List<SyncResult>();
            // Ids with no matching task are skipped silently and produce no SyncResult.
            List<wave_pick_task> tasks  = _crud.GetByQuery<wave_pick_task>(w => ids.Contains(w.TASK_ID), true);
            foreach (var task in tasks)
            {
                // Each task is updated and committed on its own inside the try, so one failure
                // does not undo tasks already committed before it.
                try
                {
                    // Only New tasks can be distributed; any other status is recorded as a failure
                    // for that task.
                    if (task.TASK_STATUS != SCM.WMS7.DTO.Enum.WaveTaskStatus.New)
                    {
                        throw new Exception(string.Format(C.R("TaskPerformance_000861"), task.TASK_ID));
                    }
                    task.TASK_STATUS = SCM.WMS7.DTO.Enum.WaveTaskStatus.Provide;
                    AutoFillModelData(task);
                    // The log entry is written before the update so the same commit saves both.
                    Operation("TaskPerformance_WavePickTask_000206", true, task.TASK_ID);
                    _crud.Update(task);
                    _unitofWork.Commit(true);
                }
                catch (Exception e)
                {
                    syncList.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e.Message, DATA_ID = task.TASK_ID });
                }
            }
            return syncList;
        }

		/// <summary>
		/// 取消任务指派功能
		/// </summary>
		/// <param name="taskId"></param>
		public void CancelDistribute(string taskId)
		{
			// The order matters: Init registers the task, CheckExist needs it, and the status and
			// assignment checks read Task.
			Init(taskId);
			CheckExist();
			CheckTaskStatus(WaveTaskStatus.Provide);
			// A task already bound to an operator cannot go back to New; that binding must be
			// removed first, for example through CancelAssigned.
			CheckTaskNotAssign();
			Operation("TaskPerformance_WavePickTask_000206", false, taskId);
			UpdateTaskStatus(WaveTaskStatus.New);
		}

		/// <summary>
		/// 批量取消分配拣货任务（解除与操作员绑定）: the same work as CancelAssigned.
		/// </summary>
		/// <param name="taskIds">任务ID</param>
		public void CancelTasks(List<string> taskIds)
		{
			CancelAssigned(taskIds);
		}

		/// <summary>
		/// 波次拣货任务指派取消
		/// </summary>
		/// <param name="taskIds">任务ID</param>
		public void CancelAssigned(List<string> taskIds)
		{
			// Init runs for each id, so Task points at a different task on each pass; all updates
			// share the single commit at the end.
			foreach (var taskId in taskIds)
			{
				Init(taskId);
				CheckExist();
				// Picked or Cancelled tasks stop the loop with an exception before the commit, so
				// nothing from the batch is saved.
				CheckTaskUnCompleted();
				Task.ASSIGN_BY = "";
				Task.ASSIGN_DATE = null;
				// Status falls back to Provide whatever it was before, including Picking.
				Task.TASK_STATUS = WaveTaskStatus.Provide;
				_crud.Update(Task);
				Operation("Outbound_ShippingPickDetail_000013", false, taskId);
			}
			_unitofWork.Commit(true);
		}

		/// <summary>
		/// 清除指派
		/// </summary>
		/// <param name="taskIds">任务编号</param>
		public void ClearTasks(List<string> taskIds)
		{
			var tasks = _crud.GetByQuery<wave_pick_task>(n => taskIds.Contains(n.TASK_ID), true);
			// All-or-nothing: if any requested id has no task, the exception lists the missing ids
			// and nothing is changed.
			if (taskIds.Count != tasks.Count)
			{
				var outKeys = taskIds.Except(tasks.Select(n => n.TASK_ID)).ToArray();
				throw new BusinessException(string.Format(C.R("Outbound_001163"), string.Join(",", outKeys)));
			}
			foreach (var task in tasks)
			{
				// Only the assignment is cleared; TASK_STATUS is left as it is.
				task.ASSIGN_BY = "";
				task.ASSIGN_DATE = null;
				Operation("OutboundInfoService_000378", true, task.TASK_ID);
				_crud.Update(task);
			}
			_unitofWork.Commit(true);
		}

		/// <summary>
		/// 更改指派
		/// </summary>
		/// <param name="taskIds">任务编号</param>
		public void UpdateTasks(List<string> taskIds)
		{
			// The last element of the list is treated as the user id and removed from the caller's
			// list, so the list passed in is changed. For [T1, T2, U9], tasks T1 and T2 are
			// assigned to U9.
			var userId = taskIds.Last();
			taskIds.Remove(userId);

			var tasks = _crud.GetByQuery<wave_pick_task>(n => taskIds.Contains(n.TASK_ID), true);
			if (taskIds.Count != tasks.Count)
			{
				var outKeys = taskIds.Except(tasks.Select(n => n.TASK_ID)).ToArray();
				throw new BusinessException(string.Format(C.R("Outbound_001163"), string.Join(",", outKeys)));
			}

			// If the user is not found, ASSIGN_BY is still set but ASSIGN_BY_NAME becomes null.
			var userList = CommonMethod.GetUsers(new List<string>() { userId }, 1);
			// Any task outside these four statuses aborts the whole batch before the commit.
			var canUpdateStatus = new string[] { WaveTaskStatus.Assigned, WaveTaskStatus.New, WaveTaskStatus.Picking, WaveTaskStatus.Provide };

			foreach (var task in tasks)
			{
				if (!canUpdateStatus.Contains(task.TASK_STATUS))
				{
					throw new BusinessException(C.R("Outbound_001164"));
				}
				task.ASSIGN_BY = userId;
				task.ASSIGN_BY_NAME = userList.FirstOrDefault(f => f.UserID == userId)?.UserName;
				task.ASSIGN_DATE = DateTime.Now;
				_crud.Update(task);
			}
			_unitofWork.Commit(true);
		}

		/// <summary>
		/// 手动指派用户
		/// </summary>
		/// <param name="taskId">任务Id</param>
		/// <param name="userId">人员Id</param>
		public void ManualAssign(string taskId, string userId)
		{
			Init(taskId);
			CheckExist();
			// Picked and Cancelled tasks are rejected; every other status can be reassigned.
			CheckTaskUnCompleted();

			var userList = CommonMethod.GetUsers(new List<string>() { userId }, 1);
			Task.ASSIGN_BY = userId;
			Task.ASSIGN_BY_NAME = userList.FirstOrDefault(f => f.UserID == userId)?.UserName;
			Task.ASSIGN_DATE = DateTime.Now;
			// Manual assignment clears any rule that produced an earlier automatic assignment.
			Task.ASSIGN_TYPE = WavePickTaskAssignType.MANUAL_DISTRIBUTION.OrdinalCode();
			Task.TASK_ASSIGN_RULE_ID = null;
			Task.TASK_ASSIGN_RULE_LINE_ID = null;
			// Only New or Provide tasks move to Assigned; a Picking task keeps its status and only
			// changes operator.
			if (Task.TASK_STATUS.IsIn(WaveTaskStatus.New, WaveTaskStatus.Provide))
			{
				Task.TASK_STATUS = WaveTaskStatus.Assigned;
				AutoFillModelData(Task);
			}
			// Only queued for update; no commit here, so the caller commits.
			_crud.Update(Task);
		}

		/// <summary>
		/// 修改任务状态
		/// </summary>
		/// <param name="status">任务状态</param>
		private void UpdateTaskStatus(string status)
		{
			Task.TASK_STATUS = status;
			AutoFillModelData(Task);
			_crud.Update(Task);
			// Commits immediately, so anything queued earlier in the same unit of work is saved
			// with it.
			_unitofWork.Commit(true);
		}

        #endregion

        #region 初始化
        /// <summary>
        /// 根据任务Id加载各类数据
        /// </summary>
        /// <param name="taskId"></param>
        public void Init(string taskId)
		{
			_relatedData.Register(taskId);
		}

		/// <summary>
		/// 根据任务加载各类数据
		/// </summary>
		/// <param name="task"></param>
		public void Init(wave_pick_task task)
		{
			// A null task registers a null id, and a later CheckExist then throws.
			_relatedData.Register(task?.TASK_ID);
		}

		/// <summary>
		/// 根据任务Id
		/// </summary>
		/// <param name="taskId"></param>
		/// <returns></returns>
		private wave_pick_task Get(string taskId)
		{
			return _crud.GetByID<wave_pick_task>(taskId);
		}
		#endregion

		#region 校验
		/// <summary>
		/// 检查该任务是否存在
		/// </summary>
		private void CheckExist()
		{
			// Relies on an earlier Init or Register; the message names the registered id even when
			// no task was found for it.
			if (Task == null)
			{
				throw new BusinessException(string.Format(C.R("SkuManage_000740"), "TASK_ID", _relatedData.TaskId));
			}
		}

		/// <summary>
		/// 检查任务详情是否存在
		/// </summary>
		/// <param name="guIds"></param>
		private void CheckDetailsExist(List<string> guIds)
		{
			// Checks the details currently exposed by _relatedData, which SplitWavePickTaskDetail
			// narrows with RegisterDetailFilter beforehand.
			if (_relatedData.GetDetails().IsEmpty())
			{
				throw new BusinessException(string.Format(C.R("SkuManage_000740"), "TASK_ID", _relatedData.TaskId));
			}
			// Every requested GUID must be among the loaded details. For requested g1 and g2 with
			// only g1 loaded, g2 is reported.
			var notExists = guIds.Except(_relatedData.GetDetails().Select(s => s.GUID).ToList()).ToList();
			if (!notExists.IsEmpty())
			{
				throw new BusinessException(string.Format(C.R("{0}:[{1}],{2},[{3}]不存在或已删除"), "TASK_ID", _relatedData.TaskId, "GUID", string.Join(",", notExists)));
			}
		}

		/// <summary>
		/// 波次拣货任务是否为未完成状态
		/// </summary>
		private void CheckTaskUnCompleted()
		{
			// Picked and Cancelled are terminal; each has its own message.
			if (Task.TASK_STATUS == WaveTaskStatus.Picked)
			{
				throw new BusinessException(string.Format(C.R("Outbound_001165"), Task.TASK_ID));
			}
			if (Task.TASK_STATUS == WaveTaskStatus.Cancelled)
			{
				throw new BusinessException(string.Format(C.R("Outbound_001166"), Task.TASK_ID));
			}
		}

		/// <summary>
		/// 判断任务状态
		/// </summary>
		/// <param name="status">任务状态</param>
		private void CheckTaskStatus(params string[] status)
		{
			// Passing no statuses accepts any status. Otherwise the message lists the allowed
			// statuses by their localized code names.
			if (status.Length > 0 && !status.Contains(Task.TASK_STATUS))
			{
				SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_STATUS, _unity);
				throw new BusinessException(string.Format(C.R("TaskPerformance_000864"), Task.TASK_ID, string.Join(",", status.Select(n => C.R(setting.GetDetailName(n))))));
			}
		}

		/// <summary>
		/// 判断任务状态
		/// </summary>
		/// <param name="detail">波次拣货任务明细</param>
		/// <param name="status">任务状态</param>
		private void CheckTaskDetailStatus(wave_pick_task_detail detail, params string[] status)
		{
			if (status.Length > 0)
			{
				// The line's ORDER_STATUS_SC is converted to a string and compared with the task
				// status codes given.
				if (!status.Contains(detail.ORDER_STATUS_SC.ToString()))
				{
					SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_STATUS, _unity);
					throw new BusinessException(string.Format(C.R("TaskPerformance_000864"), Task.TASK_ID, string.Join(",", status.Select(n => C.R(setting.GetDetailName(n))))));
				}
			}
		}

		/// <summary>
		/// 检查所选明细是否可以取消拣货
		/// </summary>
		/// <param name="details">任务明细</param>
		private void CheckPickStatusCanCancel(List<wave_pick_task_detail> details)
		{
			// A single line that is not New rejects the whole selection.
			if (details.Any(a => a.PICK_STATUS != (decimal)OrderStatus.New))
			{
				throw new BusinessException(string.Format(C.R("Outbound_001167"), Task.TASK_ID));
			}
		}

		/// <summary>
		/// 检查所选明细是否可以开始拣货
		/// </summary>
		/// <param name="details">任务明细</param>
		private void CheckPickStatusCanPick(List<wave_pick_task_detail> details)
		{
			if (details.Any(a => a.PICK_STATUS != (decimal)OrderStatus.New))
			{
				throw new BusinessException(string.Format(C.R("Outbound_001167"), Task.TASK_ID));
			}
		}

		/// <summary>
		/// 检查任务状态是否为新建
		/// </summary>
		private void CheckTasksStatusIsNew()
		{
			// Reads the tasks field, so InitByWave must run first; any task that is neither New
			// nor Cancelled makes it throw.
			var exceptStatus = new string[] { WaveTaskStatus.New, WaveTaskStatus.Cancelled };
			if (!tasks.Where(a => !exceptStatus.Contains(a.TASK_STATUS)).Select(s => s.TASK_ID).ToList().IsEmpty())
			{
				throw new BusinessException(string.Format(C.R("Outbound_001168"), "PT000001"));
			}
		}

		/// <summary>
		/// 检查任务是否已指派
		/// </summary>
		private void CheckTaskNotAssign()
		{
			// A null or empty ASSIGN_BY counts as unassigned.
			if (!string.IsNullOrEmpty(Task.ASSIGN_BY))
			{
				throw new BusinessException(string.Format(C.R("TaskPerformance_000865"), Task.TASK_ID, Task.ASSIGN_BY));
			}
		}
        #endregion

        #region 查询
        /// <summary>
        /// 查询任务数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<v_wave_pick_task_list> Seach(SearchParameters seachParameters)
		{
			return _crud.GetByPage<v_wave_pick_task_list>(seachParameters).ToList();
		}

		/// <summary>
		/// 获取任务详情
		/// </summary>
		/// <param name="searchParameters"></param>
		/// <returns></returns>
		public List<v_wave_pick_task_detail_list> SeachDetails(SearchParameters searchParameters)
		{
			if(!searchParameters.PageInfo.IsPaging)
			{
				// Without paging, the whole detail view is filtered by the QueryModel in
				// memory-free LINQ and returned unpaged.
				return wavePickDetailRepository.Repository.GetQueryableByQuery().AsQueryable().Where(searchParameters.QueryModel)?.ToList();
			}
			return wavePickDetailRepository.Repository.GetByPage(searchParameters)?.ToList();
		}

		/// <summary>
		/// 获取波次拣货任务作业方式查询条件
		/// </summary>
		/// <param name="operationMode"></param>
		/// <param name="isMatchEmpty"></param>
		/// <returns></returns>
		public QueryModel GetOperationModeCondition(string operationMode, bool isMatchEmpty)
		{
			// Returns null when no mode is given, and callers such as GetUserTasks then add no
			// filter.
			QueryModel condition = null;
			if (!string.IsNullOrEmpty(operationMode))
			{
				condition = new QueryModel();
				condition.Items.Add(new ConditionItem()
				{
					Field = "TASK_OPERATION_MODE",
					Value = operationMode
				});
				if (isMatchEmpty)
				{
					// With isMatchEmpty, all three items share one OrGroup, so a row matches the
					// given mode, the item with no value, or an empty string.
					condition.Items[0].OrGroup = condition.Items[0].Field;
					condition.Items.Add(new ConditionItem() { Field = "TASK_OPERATION_MODE", OrGroup = condition.Items[0].Field });
					condition.Items.Add(new ConditionItem() { Field = "TASK_OPERATION_MODE", OrGroup = condition.Items[0].Field, Value = string.Empty });
				}
			}
			return condition;
		}

		/// <summary>
		/// 查询当前用户任务
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="condition"></param>
		public List<wave_pick_task> GetUserTasks(string userId, QueryModel condition)
		{
			// Only tasks in progress count as the user's tasks: Assigned or Picking and bound to
			// this user.
			var status = new string[] { WaveTaskStatus.Assigned, WaveTaskStatus.Picking };
			var search = _crud.GetQueryableByQuery<wave_pick_task>(n => status.Contains(n.TASK_STATUS) && n.ASSIGN_BY == userId, false);
			if (condition != null)
			{
				search = search.Where(condition);
			}
			return search.ToList();
		}

		/// <summary>
		/// 获取大量任务数据
		/// </summary>
		/// <param name="searchParameters"></param>
		/// <returns></returns>
		public List<WavePickTaskMainQueryDTO> SeachTask(SearchParameters searchParameters)
		{
			var dataList = new List<WavePickTaskMainQueryDTO>();

            // This may rewrite the query's items, replacing customer and pick area filters with a
            // TASK_ID filter before the task page is read.
            StructureSearchParameters(searchParameters);

            var list = wavePickRepository.Repository.GetByPage(searchParameters)?.ToList();
			if (!list.Any())
			{
				return dataList;
			}
			// Customer and pick area come from the task lines and are looked up once for every
			// distinct task on the page.
			var taskDic = GetTaskDic(list.Select(m => m.TASK_ID).Distinct().ToList());
			foreach (var item in list)
			{
				WavePickTaskMainQueryDTO data = new WavePickTaskMainQueryDTO();
				data = WmsAutoMapper.Mapper.Map<wave_pick_task, WavePickTaskMainQueryDTO>(item, data);
				// A task with no lines has no dictionary entry and keeps the mapped values.
				if (taskDic.ContainsKey(item.TASK_ID))
				{
					data.CUSTOMER_ID = taskDic[item.TASK_ID][0];
					data.PICK_AREA = taskDic[item.TASK_ID][1];
				}
				dataList.Add(data);
			}
			return dataList;
		}

		/// <summary>
		/// 根据任务Id集合查询客户编号和波次取货点
		/// </summary>
		/// <param name="taskIds">任务Id</param>
		/// <returns>(k:任务Id;v:(k:客户编号，v:波次取货点)</returns>
		private Dictionary<string,List<string>> GetTaskDic(List<string> taskIds)
		{
			Dictionary<string, List<string>> data = new Dictionary<string, List<string>>();
			// Reads the lines of all requested tasks in one query, built with 9999 as the first
			// argument, and groups them by task.
			var details = wavePickDetailRepository.Repository.GetByPage(CommonMethod.BuildSearchParameters(9999, new ConditionItem[]
			{
				new ConditionItem
				{
					Field = "TASK_ID",
					Method = QueryMethod.IN,
					Value = taskIds
				}
			})).Select(s => new { s.CUSTOMER_ID, s.PICK_AREA, s.TASK_ID }).ToList().GroupBy(s => s.TASK_ID);
			foreach (var item in details)
			{
				List<string> values = new List<string>();
				// Index 0 holds the customers and index 1 the pick areas, each distinct and joined
				// by "/"; lines with customers C1, C1 and C2 give "C1/C2".
				values.Add(string.Join("/", item.Select(s => s.CUSTOMER_ID).Distinct()));
				values.Add(string.Join("/", item.Select(s => s.PICK_AREA).Distinct()));
				data.Add(item.Key, values);
			}
			return data;
		}

        /// <summary>
        /// 构造类表查询条件
        /// </summary>
        /// <param name="searchParameters"></param>
        private void StructureSearchParameters(SearchParameters searchParameters)
        {
            List<string> taskIds = null;
            var conditionItems = searchParameters.QueryModel.Items;
            //客户编号 波次取货点
            var coditions = new Dictionary<string, List<string>>() {
				{ "CUSTOMER_ID", new List<string>() },
				{ "PICK_AREA", new List<string >()} };
            var filed = searchParameters.QueryModel.Items.Select(p => p.Field);
            // The line lookup runs only when a customer or pick area filter is present, because
            // those fields live on the lines and not on the task view.
            if (filed.Contains("CUSTOMER_ID") || filed.Contains("PICK_AREA"))
            {
                // endTime holds the lower bound (from GT) and startTime the upper bound (from LT),
                // despite their names. The upper bound defaults to the start of tomorrow.
                var endTime = DateTime.MaxValue;
                //结束日期
                var startTime = DateTime.Today.AddDays(1);
                foreach (var item in conditionItems)
                {
                    if (coditions.Keys.Contains(item.Field))
                    {
                        // EQ values add one entry and IN values add all of theirs; other methods
                        // on these fields are ignored.
                        if (item.Method == QueryMethod.EQ)
                        {
                            coditions[item.Field].Add(item.Value.ToString());
                        }
                        if (item.Method == QueryMethod.IN)
                        {
                            // Every element of an IN value array is collected.
                            var values = (string[])item.Value;
                            coditions[item.Field].AddRange(values);
                        }
                    }
                    if (item.Field == "CREATED_DATE" && item.Method == QueryMethod.LT)
                    {
                        startTime = DateTime.Parse(item.Value.ToString());
                    }
                    if (item.Field == "CREATED_DATE" && item.Method == QueryMethod.GT)
                    {
                        endTime = DateTime.Parse(item.Value.ToString());
                    }
                }
                // The lookup is limited to a span of 31 whole days: a lower bound 40 days before
                // the upper bound gives Days 40 and throws.
                if ((startTime - endTime).Days>31)
                {
                    throw new Exception(string.Format(C.R("TaskPerformance_000866"), C.R("PICK_AREA"), C.R("CUSTOMER_ID")));
                }
                List<ConditionItem> items = new List<ConditionItem>();
                // The lower bound is added only when a GT item was given; the upper bound is
                // always added.
                if (endTime != DateTime.MaxValue) items.Add(new ConditionItem { Field = "CREATED_DATE", Method = QueryMethod.GTE, Value = endTime });
                items.Add(new ConditionItem { Field = "CREATED_DATE", Method = QueryMethod.LT, Value = startTime });
                foreach (var item in coditions)
                {
                    // A field with no collected values adds no IN filter.
                    if (item.Value.Any())
                    {
                        items.Add(new ConditionItem { Field = item.Key, Method = QueryMethod.IN, Value = item.Value });
                    }
                }
                var search = CommonMethod.BuildSearchParameters(9999, items.ToArray());
                // Matching task ids are collected distinct; an empty result later becomes a
                // TASK_ID filter with no values.
                taskIds = wavePickDetailRepository.Repository.GetByPage(search).Select(x => x.TASK_ID).Distinct().ToList();

            }
            // These fields are always stripped, because the task view cannot filter on them. When
            // the detail lookup ran, its task ids become a TASK_ID filter, even when empty.
            searchParameters.QueryModel.Items.RemoveAll(s => s.Field == "CUSTOMER_ID" || s.Field == "PICK_AREA");
            if (taskIds != null)
            {
                searchParameters.QueryModel.Items.Add(
                    new ConditionItem
                    {
                        Field = "TASK_ID",
                        Method = QueryMethod.IN,
                        Value = taskIds
                    });
            }
        }
        /// <summary>
        /// Stores the map that the parameterless Cancel later checks and uses.
        /// </summary>
        public void SetProcessData(Dictionary<wave_pick_task_detail, decimal> processData)
		{
			this.processData = processData;
		}
        #endregion

        #region 其它操作
        /// <summary>
        /// 设置波次拣货任务作业方式
        /// </summary>
        /// <param name="operationMode"></param>
        public void SetTaskOperateMode(string operationMode)
		{
			// Changes only the loaded task entity; no Update or Commit happens here.
			CheckExist();
			Task.TASK_OPERATION_MODE = operationMode;
		}
        #endregion

        #region 取消拣货
        /// <summary>
        /// 回退拣货实发
        /// </summary>
        /// <param name="pickIds"></param>
        /// <param name="unitOfWork"></param>
        private void ResetPick(List<string> pickIds, UnitOfWorkWrap<scmwmsContext> unitOfWork)
		{
			// All pick lines whose PICK_ID is in the list are updated in one batch statement.
			var condition = new QueryModel();
			condition.Items.Add(new ConditionItem() { Field = "PICK_ID", Method = QueryMethod.IN, Value = pickIds });
			// Clearing IS_GENERATED_TASK lets these pick lines be turned into tasks again, and
			// CheckIsGeneratedWavePickTask no longer rejects them.
			unitOfWork.BatchUpdate<shipping_pick_detail>(condition, a => new shipping_pick_detail() { IS_GENERATED_TASK = "N" });
		}

        /// <summary>
        /// 取消
        /// </summary>
        public void Cancel()
		{
			// processData must be set through SetProcessData beforehand; an empty or missing map
			// stops the cancel before anything changes.
			CheckExist();
			CheckTaskUnCompleted();
			CheckProcessDataExist(processData);
			// Logs after the lines are updated; nothing is committed here.
			Cancel(processData);
			Operation("OutboundInfoService_000379", false);
		}

		/// <summary>
		/// 操作日志
		/// </summary>
		/// <param name="operate"></param>
		/// <param name="isForward"></param>
		/// <param name="taskId"></param>
		public void Operation(string operate, bool isForward = true, string taskId = "")
		{
			// An empty taskId falls back to the loaded Task, so Init must have run when no id is
			// passed.
			var taskOrderId = !string.IsNullOrEmpty(taskId) ? taskId : Task.TASK_ID;
			// The forward entry uses template "{1}" with the operation key alone; the reverse
			// entry uses "{1}{2}" with "BaseInfoService_000066" placed before the key.
			_outcommonmethod.ShippingOrderOperationNew(
				taskOrderId,
				string.Empty,
				operate,
				isForward ? "{1}" : "{1}{2}",
				isForward ? operate : "BaseInfoService_000066," + operate,
				_unity,
				_unitofWork,
				null,
				null,
				"WAVE_PICK_TASK",
				null);
		}

		/// <summary>
		/// 检查待取消数据是否存在
		/// </summary>
		/// <param name="processData"></param>
		private void CheckProcessDataExist(Dictionary<wave_pick_task_detail, decimal> processData)
		{
			// A null or empty map means there is nothing to cancel, reported as the task not being
			// found.
			if (processData.IsEmpty())
			{
				throw new BusinessException(string.Format(C.R("SkuManage_000740"), "TASK_ID", _relatedData.TaskId));
			}
		}
        #endregion

        #region 移除任务
        /// <summary>
        /// 检查格口是否存在
        /// </summary>
        private void CheckSplitGridPortExist()
		{
			// Any sort port row for the task's wave blocks removing a single task; the whole wave
			// must be cancelled instead.
			if (_crud.GetQueryableByQuery<wave_pick_task_customer_split>(t => t.WAVE_ID == Task.WAVE_ID, false).Any())
			{
				throw new BusinessException(string.Format(C.R("波次拣货任务[{1}]对应波次单[{0}]已指派分拣口,只能按波次单全部取消"), Task.WAVE_ID, Task.TASK_ID) + "!");
			}
		}

		/// <summary>
		/// 检查集货位是否存在
		/// </summary>
		private void CheckCustomerLocConvergeExist()
		{
			// Same rule as the sort port check, for consolidation locations bound to the wave.
			if (_crud.GetQueryableByQuery<wave_pick_task_customer_loc_cg>(t => t.WAVE_ID == Task.WAVE_ID, false).Any())
			{
				throw new BusinessException(string.Format(C.R("波次拣货任务[{1}]对应波次单[{0}]已指派集货位,只能按波次单全部取消！"), Task.WAVE_ID, Task.TASK_ID) + "!");
			}
		}

		/// <summary>
		/// 删除单个任务
		/// </summary>
		/// <param name="taskId"></param>
		public void Delete(string taskId)
		{
			Init(taskId);
			CheckExist();
			// Only New or Cancelled tasks can be deleted; the task row alone is removed here.
			CheckTaskStatus(WaveTaskStatus.New, WaveTaskStatus.Cancelled);
			_unitofWorkWrap.Delete(_relatedData.GetTask());
			_unitofWorkWrap.Commit();
		}

		/// <summary>
		/// 删除选择明细
		/// </summary>
		/// <param name="taskId"></param>
		/// <param name="lineIds"></param>
		public void DeleteDetail(string taskId, List<decimal> lineIds = null)
		{
			// With null or empty lineIds, every line of the task is deleted.
			details = SearchDetails(taskId, lineIds);
			foreach (var detail in details)
			{
				// Each line is checked before it is queued for deletion, and a failing line throws
				// before the commit.
				CheckTaskDetailStatus(detail, WaveTaskStatus.New, WaveTaskStatus.Cancelled);
				_unitofWorkWrap.Delete(detail);
			}
			_unitofWorkWrap.Commit();
		}

		/// <summary>
		/// 查找任务明细
		/// </summary>
		/// <param name="taskId"></param>
		/// <param name="lineIds"></param>
		private List<wave_pick_task_detail> SearchDetails(string taskId, List<decimal> lineIds = null)
		{
			var queryable = _crud.GetQueryableByQuery<wave_pick_task_detail>(w => w.TASK_ID == taskId, false);
			if (!lineIds.IsEmpty())
			{
				// Filters by ORDER_LINE_ID, not by the task line's own key.
				queryable = queryable.Where(w => lineIds.Contains(w.ORDER_LINE_ID.Value));
			}
			return queryable.ToList();
		}

		/// <summary>
		/// 根据波次Id加载任务
		/// </summary>
		/// <param name="waveId"></param>
		private void InitByWave(string waveId)
		{
			// Fills the tasks field for later checks such as CheckTasksStatusIsNew.
			tasks = Search(a => a.WAVE_ID == waveId);
		}

		/// <summary>
		/// 根据条件查询
		/// </summary>
		/// <param name="exp"></param>
		/// <returns></returns>
		private List<wave_pick_task> Search(Expression<Func<wave_pick_task, bool>> exp)
		{
			// A null filter gives an empty list instead of reading every task.
			if (exp == null)
				return new List<wave_pick_task>();
			return _crud.GetByQuery<wave_pick_task>(exp, true);
		}

		/// <summary>
		/// 单个产品拣货: each task line's PICKED_QTY is its quantity still open to pick; the line is
		/// marked picked with the quantity given, and any rest stays open on a copy of the line.
		/// </summary>
		public void Picked(Dictionary<wave_pick_task_detail, decimal> taskData)
		{
			// Lines are updated first, then every task they belong to is re-evaluated in the same
			// unit of work.
			PickedDetails(taskData, null);
			RefreshTaskStatus(taskData.Keys.Select(s => s.TASK_ID).Distinct().ToList());
		}

		/// <summary>
		/// 多个产品拣货: taskData is grouped by PICK_ID; where the pick processor split the pick line
		/// (splitPickIds: new PICK_ID -> PICK_ID it came from), the picked task lines follow the new line.
		/// </summary>
		public void Picked(Dictionary<string, Dictionary<wave_pick_task_detail, decimal>> taskData, Dictionary<string, string> splitPickIds)
		{
			foreach (var pickData in taskData)
			{
				// splitPickIds maps new id to old id, so the lookup is by value. When the map is
				// null or holds no split for this pick id, newPickId is null and the lines keep
				// their PICK_ID.
				var newPickId = splitPickIds?.Where(w => w.Value == pickData.Key).Select(s => s.Key).FirstOrDefault();
				PickedDetails(pickData.Value, newPickId);
			}
			RefreshTaskStatus(taskData.Values.SelectMany(s => s.Keys).Select(s => s.TASK_ID).Distinct().ToList());
		}

		private void PickedDetails(Dictionary<wave_pick_task_detail, decimal> taskData, string newPickId)
		{
			foreach (var item in taskData)
			{
				var detail = item.Key;
				// A null PICKED_QTY counts as 0 open.
				var openQty = detail.PICKED_QTY ?? 0;
				// A partial pick splits the line: with 10 open and 4 picked, a copy holding 6 is
				// inserted with a new GUID, and the original keeps 4 and is marked Picked. Picking
				// 10 or more inserts no copy.
				if (item.Value < openQty)
				{
					var rest = new wave_pick_task_detail();
					// The copy is taken before PICK_STATUS and PICK_ID change below, so it keeps
					// the original's status and pick id.
					SCM.WMS7.DTO.AutoMapper.Extend(rest, detail);
					rest.GUID = CommonMethod.GenerateGUID();
					rest.PICKED_QTY = openQty - item.Value;
					AutoFillModelData(rest);
					_crud.Insert(rest);
					detail.PICKED_QTY = item.Value;
				}
				detail.PICK_STATUS = (decimal)OrderStatus.Picked;
				if (!string.IsNullOrEmpty(newPickId))
				{
					detail.PICK_ID = newPickId;
				}
				AutoFillModelData(detail);
				_crud.Update(detail);
			}
		}

		/// <summary>
		/// 取消产品拣货: a task line cancelled for its whole open quantity is cancelled and its pick
		/// line can be turned into a task again; a part leaves the rest open on the line.
		/// </summary>
		public void Cancel(Dictionary<wave_pick_task_detail, decimal> taskData)
		{
			var cancelledPickIds = new List<string>();
			foreach (var item in taskData)
			{
				var detail = item.Key;
				// A null PICKED_QTY counts as 0, so any cancel quantity cancels the whole line.
				var openQty = detail.PICKED_QTY ?? 0;
				// Cancelling 10 of 10 open marks the line Cancelled; cancelling 3 of 10 leaves it
				// open with PICKED_QTY 7.
				if (item.Value >= openQty)
				{
					detail.PICK_STATUS = (decimal)CommonStatus.Cancelled;
					if (!string.IsNullOrEmpty(detail.PICK_ID))
					{
						cancelledPickIds.Add(detail.PICK_ID);
					}
				}
				else
				{
					detail.PICKED_QTY = openQty - item.Value;
				}
				AutoFillModelData(detail);
				_crud.Update(detail);
			}
			// Pick lines are reset only when some task line was fully cancelled, and each pick id
			// only once.
			if (cancelledPickIds.Any())
			{
				ResetPick(cancelledPickIds.Distinct().ToList(), _unitofWorkWrap);
			}
			RefreshTaskStatus(taskData.Keys.Select(s => s.TASK_ID).Distinct().ToList());
		}

		/// <summary>
		/// A task's status follows its lines: none left but cancelled ones - Cancelled, all picked -
		/// Picked, otherwise Picking (as OutboundInfoService does when lines leave a wave).
		/// </summary>
		private void RefreshTaskStatus(List<string> taskIds)
		{
			foreach (var task in _crud.GetByQuery<wave_pick_task>(w => taskIds.Contains(w.TASK_ID), true))
			{
				// Lines already tracked in the current context, with changes not yet saved, are
				// taken from the change tracker. The rest are read from the database, excluding
				// tracked GUIDs so no line is counted twice.
				var tracked = _unitofWork.DataContext.ChangeTracker.Entries<wave_pick_task_detail>()
					.Where(w => w.Entity.TASK_ID == task.TASK_ID && w.State != Microsoft.EntityFrameworkCore.EntityState.Deleted).Select(s => s.Entity).ToList();
				var trackedGuids = tracked.Select(s => s.GUID).ToList();
				var taskDetails = _crud.GetByQuery<wave_pick_task_detail>(w => w.TASK_ID == task.TASK_ID && !trackedGuids.Contains(w.GUID), true);
				taskDetails.AddRange(tracked);
				// Cancelled lines are ignored. Statuses {Picked} give Picked, {New, Picked} give
				// Picking, and a task whose lines are all cancelled, or that has none, becomes
				// Cancelled.
				var pickStatus = taskDetails.Where(w => w.PICK_STATUS != (decimal)CommonStatus.Cancelled).Select(s => s.PICK_STATUS).Distinct().ToList();
				if (pickStatus.Count == 0)
				{
					task.TASK_STATUS = WaveTaskStatus.Cancelled;
				}
				else if (pickStatus.Count == 1 && pickStatus.First() == (decimal)OrderStatus.Picked)
				{
					task.TASK_STATUS = WaveTaskStatus.Picked;
				}
				else
				{
					task.TASK_STATUS = WaveTaskStatus.Picking;
				}
				AutoFillModelData(task);
				_crud.Update(task);
			}
		}

		/// <summary>
		/// 重置发货订单备货状态: the orders (and the given lines, or all their lines) go back to
		/// stock-up status New.
		/// </summary>
		public void ResetStockup(List<SCM.WMS7.DTO.Api.OrderIdInfo> orderIdInfos)
		{
			// Orders that do not exist are skipped without error; one commit covers all orders.
			foreach (var info in orderIdInfos)
			{
				var order = _crud.Get<shipping_order>(o => o.SHIPPING_ORDER_ID == info.OrderId);
				if (order == null)
				{
					continue;
				}
				order.STOCKUP_STATUS_SC = OrderStockupStatus.New;
				AutoFillModelData(order);
				_crud.Update(order);
				// LineIds is preferred over LINE_IDS; when both are null, every line of the order
				// is reset.
				var lineIds = info.LineIds ?? info.LINE_IDS;
				foreach (var detail in _crud.GetByQuery<shipping_order_detail>(d => d.SHIPPING_ORDER_ID == info.OrderId && (lineIds == null || lineIds.Contains(d.LINE_ID))))
				{
					detail.STOCKUP_STATUS_SC = OrderStockupStatus.New;
					AutoFillModelData(detail);
					_crud.Update(detail);
				}
			}
			_unitofWork.Commit(true);
		}

		/// <summary>
		/// 取消(待确认)
		/// </summary>
		/// <param name="item"></param>
		public void Cancel(IWavePickTaskData item)
		{
            CheckIsGeneratedWavePickTask(item);
        }

        /// <summary>
        /// 检查是否已经生成了波次拣货任务
        /// </summary>
        /// <param name="item"></param>
        public void CheckIsGeneratedWavePickTask(IWavePickTaskData item)
        {
            // Items not yet turned into tasks pass. Items already turned into tasks throw, except
            // a pick detail whose PICK_ID is listed in cancelPickIds.
            if ((item != null) && "Y".Equals(item.IS_GENERATED_TASK))
            {
                if (!(cancelPickIds != null && item is shipping_pick_detail && cancelPickIds.Contains(((shipping_pick_detail)item).PICK_ID)))
                {
                    throw new BusinessException(C.R("Outbound_001170"), "PT000001");
                }
            }
        }

        /// <summary>
        /// 删除客户集货位关系
        /// </summary>
        /// <param name="waveId"></param>
        public void DeleteCustomerLocConverge(string waveId)
		{
			var convergelist = _crud.GetByQuery<wave_pick_task_customer_loc_cg>(a => a.WAVE_ID == waveId, true).ToList();
			// Locations are freed before the relation rows are deleted; both are saved by the one
			// commit.
			ReleaseLocConverge(convergelist.Select(s => s.LOC_CONVERGE).ToList());
			convergelist.ForEach(f => _crud.Delete(f));
			this._unitofWorkWrap.Commit();
		}

		/// <summary>
		/// 删除波次拣货任务: the wave's pick tasks and their details.
		/// </summary>
		/// <param name="waveId"></param>
		public void DeleteByWaveId(string waveId)
		{
			// Task ids are read before anything is deleted, because the line deletion needs them
			// and the task rows are removed next.
			var taskIds = _crud.GetQueryableByQuery<wave_pick_task>(a => a.WAVE_ID == waveId, true).Select(a => a.TASK_ID).ToList();
			_crud.BatchDelete<wave_pick_task_detail>(a => taskIds.Contains(a.TASK_ID));
			_crud.BatchDelete<wave_pick_task>(a => a.WAVE_ID == waveId);
			this._unitofWorkWrap.Commit();
		}

		/// <summary>
		/// Frees the consolidation locations (as ReleaseLocConvergeProcess does for closed records).
		/// </summary>
		private void ReleaseLocConverge(List<string> locConverges)
		{
			// Empty or null input returns without running an update.
			if (locConverges == null || locConverges.Count == 0)
			{
				return;
			}
			var query = new QueryModel
			{
				Items = new List<ConditionItem>
				{
					new ConditionItem { Field = nameof(location_converge.LOC_CONVERGE), Method = QueryMethod.In, Value = locConverges.Distinct().ToList() }
				}
			};
			// Every listed location is set to Free in one batch update, duplicates removed.
			this._unitofWorkWrap.BatchUpdate<location_converge>(query, x => new location_converge { LOC_CONVERGE_STATUS = LocConvergeStatus.Free });
		}

		/// <summary>
		/// 删除客户格口关系
		/// </summary>
		/// <param name="waveId"></param>
		public void DeleteSplitGridPort(string waveId)
		{
			_crud.BatchDelete<wave_pick_task_customer_split>(a => a.WAVE_ID == waveId);
			this._unitofWorkWrap.Commit();
		}

		/// <summary>
		/// 查询波次拣货任务格口
		/// </summary>
		/// <param name="searchParameters"></param>
		/// <returns></returns>       
		public List<wave_pick_task_customer_split> SearchGridPort(SearchParameters searchParameters)
		{
			return _crud.GetByPage<wave_pick_task_customer_split>(searchParameters).ToList();
		}

		/// <summary>
		/// 查询客户格口
		/// </summary>
		/// <param name="searchParameters"></param>
		/// <returns></returns>	
		public List<wave_pick_task_customer_split> WavePickTaskCustomerSplit(SearchParameters searchParameters)
		{
			return _crud.GetByPage<wave_pick_task_customer_split>(searchParameters).ToList();
		}

		/// <summary>
		/// 拆分出新的波次拣货任务
		/// </summary>
		/// <param name="guIds"></param>
		public void SplitWavePickTaskDetail(List<string> guIds)
		{
			// Narrows the details exposed by _relatedData to the selected GUIDs. It relies on a
			// task registered earlier through Init, since no Init happens here.
			_relatedData.RegisterDetailFilter(r => guIds.Contains(r.GUID));
			CheckExist();
			// Splitting is allowed only before picking starts: New, Provide or Assigned.
			CheckTaskStatus(WaveTaskStatus.New, WaveTaskStatus.Provide, WaveTaskStatus.Assigned);
			CheckDetailsExist(guIds);
			// The checks must pass in this order before anything is written. The selection must
			// exist, may not cover every line of the task, and must include every line sharing a
			// packing mark with it.
			CheckTaskDetailIsAllSplit(guIds);
			CheckUnSelectFclLogoDetails(guIds);
			// The new task is mapped from the current one through the edit DTO, and Create gives
			// it a new id and New status.
			var newTask = Create(WmsAutoMapper.Mapper.Map(Task, new WavePickTaskEditDTO()));
			var newDetails = _relatedData.GetDetails();
			// The lines are mapped into new objects, so the originals stay tracked for
			// DeleteDetails to remove.
			CreateDetails(newTask, WmsAutoMapper.Mapper.Map(newDetails, new List<wave_pick_task_detail>()));
			DeleteDetails();
			// Insert, delete and both recounts are saved together by this one commit.
			_unitofWorkWrap.Commit();
		}

		/// <summary>
		/// 生成新的任务
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private wave_pick_task Create(WavePickTaskEditDTO data)
		{
			SetDefault(data);
			// Generate maps the DTO onto a new entity; the insert is queued, not committed.
			var task = Generate(data);
			_crud.Insert(task);
			return task;
		}

		/// <summary>
		/// 根据编辑数据生成任务
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private wave_pick_task Generate(WavePickTaskEditDTO data)
		{
			return WmsAutoMapper.Mapper.Map(data, new wave_pick_task());
		}

		/// <summary>
		/// 生成新的任务明细
		/// </summary>
		/// <param name="newTask"></param>
		/// <param name="taskDetails"></param>
		private void CreateDetails(wave_pick_task newTask, List<wave_pick_task_detail> taskDetails)
		{
			SetDetailDefault(newTask, taskDetails);
			// Statistics are computed after the insert is queued; they change only the in-memory
			// task entity.
			_crud.BatchInsert(taskDetails.ToArray());
			RefreshTasKData(newTask, taskDetails);
		}

		/// <summary>
		/// 明细默认值设置
		/// </summary>
		/// <param name="newTask"></param>
		/// <param name="newDetails"></param>
		private void SetDetailDefault(wave_pick_task newTask, List<wave_pick_task_detail> newDetails)
		{
			newDetails.ForEach(f =>
			{
				// Each copy gets the new task id, a fresh GUID and pick status New. Its creation
				// fields are cleared before AutoFillModelData runs.
				f.TASK_ID = newTask.TASK_ID;
				f.GUID = CommonMethod.GenerateGUID();
				f.PICK_STATUS = (decimal)OrderStatus.New;
				f.CREATED_DATE = null;
				f.CREATED_BY = null;
				AutoFillModelData(f);
			});
		}

		/// <summary>
		/// The next wave pick task number of the warehouse (as GeneratePickTaskProcessorBase.GenerateTaskId).
		/// </summary>
		private string GenerateTaskId()
		{
			// Numbers come from the WAVE_PICK_TASK sequence of the current warehouse.
			return _unity.Resolve<NextNumGenService>().GenNextNumStr(NextNumGenService.WAVE_PICK_TASK, CommonMethod.GetWh(_unity));
		}

		/// <summary>
		/// 拆分出新任务属性默认值设置
		/// </summary>
		/// <param name="task"></param>
		private void SetDefault(WavePickTaskEditDTO task)
		{
			// Assignment and creation fields are cleared so the new task starts unassigned in
			// status New.
			task.TASK_ID = GenerateTaskId();
			task.TASK_STATUS = WaveTaskStatus.New;
			task.ASSIGN_BY = null;
			task.ASSIGN_DATE = null;
			task.CREATED_DATE = null;
			task.CREATED_BY = null;
		}

		/// <summary>
		/// 刷新任务列表统计数据
		/// </summary>
		/// <param name="task"></param>
		/// <param name="taskDetails"></param>
		private void RefreshTasKData(wave_pick_task task, List<wave_pick_task_detail> taskDetails)
		{
			// With three lines having pick areas A, A and B and packing marks X, X and null, the
			// task gets 3 lines, PICK_AREA "A,B" and TOTAL_CASE_QTY 2, since null counts as one
			// distinct mark.
			task.TASK_LINE_COUNT = taskDetails.Count();
			task.PICK_AREA = string.Join(",", taskDetails.Select(x => x.PICK_AREA).Distinct());
			task.TOTAL_CASE_QTY = taskDetails.Select(n => n.FCL_LOGO).Distinct().Count();
			AutoFillModelData(task);
		}

		/// <summary>
		/// 删除任务明细
		/// </summary>
		private void DeleteDetails()
		{
			var reaminDetails = _relatedData.GetDetails();
			var guIds = reaminDetails.Select(s => s.GUID).ToList();
			reaminDetails.ForEach(f => _crud.Delete(f));
			// The deletes are not committed yet, so the deleted GUIDs are excluded from the query
			// to recount the old task from its remaining lines.
			RefreshTasKData(Task, _crud.GetByQuery<wave_pick_task_detail>(w => w.TASK_ID == Task.TASK_ID && !guIds.Contains(w.GUID), true));
		}

		/// <summary>
		/// 检查是否选择具有相同装箱标识的任务明细
		/// </summary>
		/// <param name="guIds"></param>
		private void CheckUnSelectFclLogoDetails(List<string> guIds)
		{
			// Lines with no packing mark impose nothing; if no selected line has one, the check
			// passes.
			var fclLogos = _relatedData.GetDetails().Where(w => !string.IsNullOrEmpty(w.FCL_LOGO)).Select(s => s.FCL_LOGO).Distinct().ToList();
			if (fclLogos.IsEmpty())
			{
				return;
			}
			// A line in the same task that is not selected but carries one of the selected marks
			// fails the split; selecting only one of two lines marked B1 throws, naming B1.
			var unSelectFclLogos = _crud.GetQueryableByQuery<wave_pick_task_detail>(w => w.TASK_ID == Task.TASK_ID && !guIds.Contains(w.GUID) && fclLogos.Contains(w.FCL_LOGO), false).Select(s => s.FCL_LOGO).Distinct().ToList();
			if (unSelectFclLogos.Count > 0)
			{
				throw new BusinessException(string.Format(C.R("具有相同装箱标识:[{0}]的任务明细需要一并拆分"), string.Join(",", unSelectFclLogos)));
			}
		}

		/// <summary>
		/// 检查装箱标识是否有剩余: task lines that share a (non-empty) packing mark with the selected
		/// lines, within the same tasks, must be selected as well (as CheckUnSelectFclLogoDetails checks
		/// for the loaded task).
		/// </summary>
		public void FclLogoIsSurplusExist(List<string> guids)
		{
			// Only selected lines with a non-empty packing mark are considered, as task and mark
			// pairs.
			var selected = _crud.GetQueryableByQuery<wave_pick_task_detail>(w => guids.Contains(w.GUID) && w.FCL_LOGO != null && w.FCL_LOGO != "", false)
				.Select(s => new { s.TASK_ID, s.FCL_LOGO }).Distinct().ToList();
			if (selected.IsEmpty())
			{
				return;
			}
			var taskIds = selected.Select(s => s.TASK_ID).Distinct().ToList();
			var fclLogos = selected.Select(s => s.FCL_LOGO).Distinct().ToList();
			// The database query matches any selected task with any selected mark, so the pairs
			// are filtered again in memory. With selected (T1, B1) and (T2, B2), an unselected
			// line (T1, B2) is dropped because that pair was not selected.
			var surplus = _crud.GetQueryableByQuery<wave_pick_task_detail>(w => taskIds.Contains(w.TASK_ID) && !guids.Contains(w.GUID) && fclLogos.Contains(w.FCL_LOGO), false)
				.Select(s => new { s.TASK_ID, s.FCL_LOGO }).Distinct().ToList()
				.Where(w => selected.Any(a => a.TASK_ID == w.TASK_ID && a.FCL_LOGO == w.FCL_LOGO))
				.Select(s => s.FCL_LOGO).Distinct().ToList();
			if (surplus.Count > 0)
			{
				throw new BusinessException(string.Format(C.R("具有相同装箱标识:[{0}]的任务明细需要一并拆分"), string.Join(",", surplus)));
			}
		}

		/// <summary>
		/// 检查任务明细是否全部拆分
		/// </summary>
		private void CheckTaskDetailIsAllSplit(List<string> guIds)
		{
			// Only counts are compared: selecting as many GUIDs as the task has lines counts as
			// splitting them all.
			if (_crud.GetQueryableByQuery<wave_pick_task_detail>(a => a.TASK_ID == Task.TASK_ID, false).Count() == guIds.Count)
			{
				throw new BusinessException(C.R("不允许将任务明细全部拆分"));
			}
		}

		/// <summary>
		/// 生成取消拣货检查数据
		/// </summary>
		/// <param name="shippingOrderId"></param>
		/// <returns></returns>
		public Dictionary<string, Dictionary<wave_pick_task_detail, decimal>> GenerateProcessData(string shippingOrderId)
		{
			// Returns an empty map when the order has no task lines.
			var details = _relatedData.GetDetailsByOrderId(shippingOrderId);
			if (details.IsEmpty())
			{
				return new Dictionary<string, Dictionary<wave_pick_task_detail, decimal>>();
			}
			PreLoadData(details);
			// Tasks already Cancelled or Picked are left out, so their lines are not offered for
			// cancelling.
			var taskIds = _cacheRelatedData.AllTasks.Where(w => !new string[] { WaveTaskStatus.Cancelled, WaveTaskStatus.Picked }.Contains(w.TASK_STATUS)).Select(s => s.TASK_ID).ToList();

			// Only lines with pick status New are kept, grouped by task, each mapped to its full
			// open quantity; a line with null PICKED_QTY maps to 0.
			return details.Where(w => taskIds.Contains(w.TASK_ID) && w.PICK_STATUS == (decimal)OrderStatus.New)
					   .GroupBy(g => g.TASK_ID)?.ToDictionary(t => t.Key, v => v.ToDictionary(k => k, a => (a.PICKED_QTY ?? 0)));
		}

		/// <summary>
		/// 校验提货单任务状态
		/// </summary>
		private void CheckTaskStatusIsOpen()
		{
			var canStatus = new string[] { WaveTaskStatus.New, WaveTaskStatus.Cancelled, WaveTaskStatus.Picked };
			// Any cached task in a status other than New, Cancelled or Picked means picking has
			// begun and raises the error.
			var tasks = _cacheRelatedData.AllTasks.Where(w => !canStatus.Contains(w.TASK_STATUS)).Select(s => s.TASK_ID).ToList();
			if (!tasks.IsEmpty())
			{
				throw new BusinessException("波次拣货任务:[" + tasks.Plain(100) + "]已开始拣货", "WAVE000001");
			}
		}

		/// <summary>
		/// 缓存相关任务数据
		/// </summary>
		/// <param name="details"></param>
		/// <returns></returns>
		private void PreLoadData(List<wave_pick_task_detail> details)
		{
			var taskIds = details.Select(s => s.TASK_ID).Distinct().ToList();
			// Fills the cache for these task ids, starting from empty task and line lists.
			_cacheRelatedData.Fill(taskIds, new List<wave_pick_task>(), new List<wave_pick_task_detail>());
		}

		/// <summary>
		/// 设置补货新保存的数据用于还原
		/// </summary>
		/// <param name="newPreDatas"></param>
		public void SetPreData(List<shipping_preallocate_detail> newPreDatas)
		{
			// Only stored here; nothing in this class reads it.
			this.newPreDatas = newPreDatas;
		}
        #endregion

        /// <summary>
        /// 根据波次Id查询格口信息
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<wave_pick_task_customer_split> GetGridPorts(string waveId)
		{
			return _crud.GetByQuery<wave_pick_task_customer_split>(w => w.WAVE_ID == waveId, true);
		}

		/// <summary>
		/// 查询格口
		/// </summary>
		/// <param name="search"></param>
		/// <returns></returns>
		public List<wave_pick_task_customer_split> SearchGridPorts(SearchParameters search)
		{
			return _crud.GetByPage<wave_pick_task_customer_split>(search).ToList();
		}

		/// <summary>
		/// 搜索波次拣货任务客户集货位关系
		/// </summary>
		/// <param name="searchParameters"></param>
		/// <returns></returns>
		public List<wave_pick_task_customer_loc_cg> SearchWavePickTaskCustomerLocCg(SearchParameters searchParameters)
		{
			return _crud.GetByPage<wave_pick_task_customer_loc_cg>(searchParameters).ToList();
		}
	}
}
