/*
 * Drives one wave pick task for the logged-in user: loading it, claiming it under a lock, listing
 * its pickable lines and marking a counted number of them as picked. The task entity and its
 * cached pickable lines are held as instance state, so SetTaskData must run before the search and
 * pick calls. SearchPickTaskDetails checks, locks and assigns the task, then narrows the lines
 * with any filter from SetTaskDetailFilters. TaskPick applies the same filter and marks lines
 * inside one database transaction, then recomputes the task status from all of its lines.
 * GetWaveList lists the waves holding tasks that this user may still take.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Context;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UnityID;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkWin.ProxyServices;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Parameters;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using TaskStatus = SCM.WMS7.DTO.Enum.WaveTaskStatus;
using static Quantum.FrameWorkWin.ProxyServices.FunctionStatusProxyService;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework.Infrastructure;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// 能拣货的明细
        /// </summary>
        private List<wave_pick_task_detail> CanPickTaskDetails
        {
            // The filtered list is built once and reused until something reassigns the backing
            // field. It holds the same entity objects as AllPickTaskDetails, so status changes
            // made through one list are visible in the other.
            get
            {
                if (null == _canPickTaskDetails)
                {
                    _canPickTaskDetails = AllPickTaskDetails.Where(q => q.PICK_STATUS < (decimal)OrderStatus.Picked).ToList();
                }
                return _canPickTaskDetails;
            }
        }

        private void CheckTaskData()
        {
            // Fails first when no task has been set, so later checks can dereference the task.
            if (null == _canPickTaskData)
            {
                throw new BusinessException("没有可操作的任务");
            }

            //判断是否当前用户进入但没有分配
            if (!string.IsNullOrEmpty(_canPickTaskData.ASSIGN_BY) && _canPickTaskData.ASSIGN_BY != LoginUser.UserID)
            {
                throw new BusinessException("当前任务已被其他人领取");
            }
        }

        private void CheckTaskDetailsExist()
        {
            if (null == CanPickTaskDetails || !CanPickTaskDetails.Any())
            {
                throw new BusinessException("没有可操作的任务明细信息");
            }
        }

        private void CheckTaskDetailStatus(decimal? status)
        {
            // A null status never throws, because comparing to a null decimal? is false for every
            // line. The Value access below is therefore reached only with a real status.
            if (CanPickTaskDetails.Any(n => n.PICK_STATUS >= status))
            {
                SysCodeSetting status2 = new SysCodeSetting(SysCodeSetting.ORDER_STATUS);
                throw new BusinessException(string.Format("拣货任务[{0}]明细已是{1}状态,不能操作{1}", _canPickTaskData.TASK_ID, status2.GetDetailName(status.Value.ToDigit())));
            }
        }

        /// <summary>
        /// 加锁锁定任务
        /// </summary>
        private void LockTask()
        {
            //未分配
            if (string.IsNullOrEmpty(_canPickTaskData.ASSIGN_BY))
            {
                // The named lock is keyed by task id, so two users opening the same unassigned
                // task do not both assign it.
                using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("PickTask", _canPickTaskData.TASK_ID, null, QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                    quantumLockManager.Lock();
                    // After the lock is taken the entity is reloaded from the database. This shows
                    // an assignment another user committed meanwhile; CheckTaskData then throws
                    // instead of overwriting that assignment.
                    _unitofWork.DataContext.Entry(_canPickTaskData).Reload();
                    CheckTaskData();
                    if (string.IsNullOrEmpty(_canPickTaskData.ASSIGN_BY))
                    {
                        AssignTask();
                    }
                }
            }

        }

        /// <summary>
        /// 分配任务
        /// </summary>
        private void AssignTask()
        {
            // Runs before any field is changed, so an unfinished whole-pallet or whole-LPN task is
            // never claimed.
            CheckTaskPicked();

            _canPickTaskData.ASSIGN_BY = LoginUser.UserID;
            _canPickTaskData.ASSIGN_BY_NAME = LoginUser.UserName;
            _canPickTaskData.ASSIGN_DATE = DateTime.Now;
            _repo.Update(_canPickTaskData);
            // The claim is committed at once, outside any pick transaction, so other users see the
            // task as taken straight away.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 检查是否进行后续处理(如：叉车需要进行空托转移)
        /// </summary>
        private void CheckTaskPicked()
        {
            if (null == _canPickTaskData)
            {
                return;
            }

            if (!string.IsNullOrEmpty(_canPickTaskData.PICK_TASK_TYPE))
            {
                List<string> taskType = new List<string>() { WavePickTaskMode.WholePallet.Ordinal().ToString(), WavePickTaskMode.WholeLpn.Ordinal().ToString() };
                // For whole-pallet and whole-LPN tasks, UDF9 must be "Y" before the task can be
                // claimed. Other task types, and tasks with no type, pass this check.
                if (_canPickTaskData.PICK_TASK_TYPE.IsIn(taskType.ToArray()) && _canPickTaskData.WAVE_PICK_TASK_UDF9 != "Y")
                {
                    throw new BusinessException("拣货任务还未处理完成,请联系管理员");
                }
            }
        }

        /// <summary>
        /// 设置拣货任务基础数据
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="isReset"></param>
        public void SetTaskData(string taskId, bool isReset = true)
        {
            // The task is reloaded only when none is held or a different id is asked for. Asking
            // again for the same id keeps the current entity and does not reset.
            if (null == _canPickTaskData || _canPickTaskData.TASK_ID != taskId)
            {
                SetTaskData(_repo.GetByID<wave_pick_task>(taskId), isReset);
            }
        }

        public void SetTaskData(wave_pick_task data, bool isReset = true)
        {
            _canPickTaskData = data;
            if (isReset)
            {
                Reset();
            }
        }

        /// <summary>
        /// 是否启用使用权限拣货
        /// </summary>
        public bool IsUseUserAuth { get; set; }

        /// <summary>
        /// 是否是批量拣货
        /// </summary>
        public bool IsBatchPick { get; set; }

        /// <summary>
        /// 查询任务明细
        /// </summary>
        /// <returns></returns>
        public List<WavePickTaskDetailQueryDTO> SearchPickTaskDetails()
        {
            CheckTaskData();
            // Locking comes before the line queries, so the listed lines belong to a task this
            // user now holds.
            LockTask();

            //批量拣货显示所有数据
            if (IsBatchPick)
            {
                _canPickTaskDetails = AllPickTaskDetails.Where(w => w.PICK_STATUS < (decimal)OrderStatus.Picked).ToList();
            }

            FilterTaskDetails();
            // Passing Picked rejects the search when any remaining line is already at or beyond
            // Picked.
            CheckTaskDetailStatus((decimal)OrderStatus.Picked);

            //检查权限,获取库位权限
            this.CheckAuthority(CanPickTaskDetails.AsQueryable(), nameof(wave_pick_task_detail.PICK_LOC));

            List<string> guids = CanPickTaskDetails.Select(s => s.GUID).ToList();
            // View rows are fetched by the GUIDs of the filtered entity lines, so the result holds
            // exactly the lines that passed filtering and authority checks.
            List<WavePickTaskDetailQueryDTO> result = WmsAutoMapper.Mapper.Map<List<v_wave_pick_task_detail_list>, List<WavePickTaskDetailQueryDTO>>(_repo.GetByQuery<v_wave_pick_task_detail_list>(q => guids.Contains(q.GUID)));

            List<string> skuPackList = result.Select(n => n.PACK_ID).Distinct().ToList();
            // All distinct pack ids are registered in one call before the loop initialises each
            // one in turn.
            _skuPackService.Register2(skuPackList);

            foreach (WavePickTaskDetailQueryDTO task in result)
            {
                _skuPackService.Init(task.PACK_ID);
                var pack = _skuPackService.GetPack("3", true);
                task.PACK_QTY = pack.PACK_QTY;
                task.UOM_ID = pack.UOM_ID;
            }

            // This sort matches the one DoTaskPick uses, so the lines shown first are the ones a
            // pick count marks first.
            return result.OrderBy(o => o.SKU_ID).ThenBy(o => o.LPN_ID).ThenBy(o => o.SHIPPING_ORDER_ID).ThenBy(o => o.ORDER_LINE_ID).ToList();

        }

        private void SetTaskDetails(List<wave_pick_task_detail> datas)
        {
            _canPickTaskDetails = datas;
        }

        private void CheckProvideStatus()
        {
            if (_canPickTaskData.TASK_STATUS != TaskStatus.Provide)
            {
                throw new BusinessException("该任务不是发放状态不能操作");
            }
        }

        private void CheckTaskStatus(params string[] status)
        {
            // An empty argument list means no restriction; otherwise the task status must equal
            // one of the given codes.
            if (status.Length > 0 && !status.Contains(_canPickTaskData.TASK_STATUS))
            {
                SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_STATUS, _unity);
                throw new BusinessException(string.Format(C.R("任务[{0}]必须是[{1}]状态"), _canPickTaskData.TASK_ID, string.Join(",", status.Select(n => setting.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 设置拣货过滤条件
        /// </summary>
        /// <param name="query"></param>
        public void SetTaskDetailFilters(QueryModel query)
        {
            if (null != query)
            {
                // A null query leaves the earlier filter in place, so there is no way to clear the
                // filter here.
                _query = query;
            }
        }

        /// <summary>
        /// 根据设置的条件过滤拣货任务
        /// </summary>
        private void FilterTaskDetails()
        {
            if (null != _query)
            {
                // The filtered result replaces the cache, so each call narrows the already
                // narrowed list again.
                _canPickTaskDetails = CanPickTaskDetails.AsQueryable().Where(_query).ToList();
            }
        }

        /// <summary>
        /// 任务拣货
        /// </summary>
        /// <param name="pickQty"></param>
        public void TaskPick(decimal pickQty)
        {
            CheckTaskData();
            CheckTaskStatus(TaskStatus.Provide, TaskStatus.Picking);
            FilterTaskDetails();
            CheckTaskDetailsExist();

            // The count is checked only after filtering, against the lines that remain.
            CheckPickQty(pickQty);

            DoTaskPick(pickQty);
        }

        private void CheckPickQty(decimal pickQty)
        {
            // Rejects zero, negatives and fractions. For example, 2.5 truncates to 2, which
            // differs from 2.5, so it fails.
            if (pickQty <= 0 || pickQty != decimal.Truncate(pickQty))
            {
                throw new BusinessException("拣货数量必须为正整数");
            }

            // With 3 filtered lines, a count of 4 is rejected while 3 marks every line.
            if (pickQty > CanPickTaskDetails.Count)
            {
                throw new BusinessException("拣货数量大于可拣货数量");
            }
        }

        /// <summary>
        /// 检查当前sku是否全部拣货完
        /// </summary>
        /// <returns></returns>
        public bool CheckSkuPickComplete()
        {
            // Only the first candidate line's SKU is tested. With no candidate lines the result is
            // false.
            var detail = CanPickTaskDetails.FirstOrDefault();
            if (null != detail)
            {
                string skuId = detail.SKU_ID;
                // Looks across all task lines, not just the filtered ones, so other lines of the
                // same SKU can still leave it incomplete.
                if (!AllPickTaskDetails.Where(w => w.SKU_ID == skuId && w.PICK_STATUS < (decimal)OrderStatus.Picked).Any())
                {
                    return true;
                }
            }

            return false;
        }

        /// <param name="pickQty">拣货数量</param>
        private void DoTaskPick(decimal pickQty)
        {
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    List<wave_pick_task_detail> updatedDetails = new List<wave_pick_task_detail>();
                    // The fixed order decides which lines a partial count marks. For example, a
                    // count of 2 marks the two lowest lines by SKU, LPN, order and order line.
                    foreach (var detail in CanPickTaskDetails.OrderBy(o => o.SKU_ID).ThenBy(o => o.LPN_ID).ThenBy(o => o.SHIPPING_ORDER_ID).ThenBy(o => o.ORDER_LINE_ID).ToList())
                    {
                        detail.PICK_STATUS = (decimal)OrderStatus.Picked;

                        _repo.Update(detail);
                        updatedDetails.Add(detail);

                        // The count is the number of lines to mark, not a quantity; CheckPickQty
                        // admits only a positive whole count, so it reaches 0 after that many lines.
                        pickQty--;
                        if (pickQty == 0)
                        {
                            break;
                        }
                    }

                    List<string> pickIds = updatedDetails.Select(s => s.PICK_ID).ToList();
                    // The shipping pick records that share the marked lines' PICK_IDs are flagged
                    // with UDF10 set to "Y" in the same transaction.
                    _repo.GetByQuery<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID)).ForEach(f => 
                    {
                        f.PICK_UDF10 = "Y";
                        _repo.Update(f);
                    });

                    // This runs after the lines are marked in memory, so the status it computes
                    // already counts them.
                    UpdateTaskStatus();

                    _unitofWork.Commit();

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // The unit of work is cleared so that pending entity changes are not carried
                    // into a later commit.
                    _unitofWork.Reset();
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception f)
                    {
                        // A failed rollback is only logged, so the original error is the one
                        // rethrown.
                        LogEx.LogDebug(f.Message);
                    }
                    throw ex;
                }
            }
        }

        private void UpdateTaskStatus()
        {
            // Cancelled lines are ignored. With statuses {Picked} the task becomes Picked, with
            // {Picked, New} it becomes Picking, and with none it becomes Cancelled.
            List<decimal?> taskStatus = AllPickTaskDetails.Where(w => w.PICK_STATUS != (decimal)CommonStatus.Cancelled).Select(s => s.PICK_STATUS)
                .Distinct().ToList();
            if (taskStatus.Count == 0)
            {
                _canPickTaskData.TASK_STATUS = TaskStatus.Cancelled;
            }
            else if (taskStatus.Count == 1 && taskStatus.First() == (decimal)OrderStatus.Picked)
            {
                _canPickTaskData.TASK_STATUS = TaskStatus.Picked;
            }
            else
            {
                _canPickTaskData.TASK_STATUS = TaskStatus.Picking;
            }

            _repo.Update(_canPickTaskData);
            // This commit writes through the transaction opened in DoTaskPick, so a later rollback
            // still undoes it.
            _unitofWork.Commit();
        }

        public List<WaveTogetherPickQueryDTO> GetWaveList(SearchParameters searchParameters)
        {
            //获取有权限的拣货任务 数据库取相同关键字但是任务不一样的id
            List<v_wave_pick_task_by_user> waveTask = GetWavePickTaskByUser(searchParameters.QueryModel);
            if (waveTask == null || !waveTask.Any())
            {
                return new List<WaveTogetherPickQueryDTO>();
            }

            // Maps each wave id to the distinct ids of the tasks under it that this user may take.
            Dictionary<string, List<string>> waveTaskDic = waveTask.GroupBy(p => p.WAVE_ID).ToDictionary(k => k.Key, v =>
            {
                //波次下多个计划属于同一库位组，只有关键字不同
                return v.Select(p => p.TASK_ID).Distinct().ToList();
            });

            //查询条件
            searchParameters.QueryModel.Items.Add(new ConditionItem
            {
                Field = nameof(wave.WAVE_ID),
                Method = QueryMethod.IN,
                Value = waveTaskDic.Keys.ToArray()
            });

            // The caller's QueryModel filtered the task view first and now also carries the wave
            // id IN condition. Paging therefore returns only waves that have at least one such
            // task.
            List<wave> waves = _repo.GetByPage<wave>(searchParameters).ToList();
            List<WaveTogetherPickQueryDTO> results = new List<WaveTogetherPickQueryDTO>();
            WmsAutoMapper.Mapper.Map(waves, results);

            foreach (WaveTogetherPickQueryDTO result in results)
            {
                // The lookup cannot miss, because every wave returned was filtered to the
                // dictionary keys.
                result.WAVE_TASK_ID_LIST = waveTaskDic[result.WAVE_ID];
            }

            CommonMethod.SetConvertDescription(results, _unity);
            return results;
        }

        /// <summary>
        /// 获取能拣货的任务
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        private List<v_wave_pick_task_by_user> GetWavePickTaskByUser(QueryModel queryModel = null)
        {
            //波次状态为新建/发放/拣货中 && 波次计划为发放状态 && 计划没指定拣货人就可以操作
            string[] waveStatus = { WaveTaskStatus.New, WaveTaskStatus.Provide, WaveTaskStatus.Picking };
            // Tasks must be New, Provide or Picking, have UDF9 "Y", and be either unassigned or
            // assigned to the current user.
            var query = _repo.GetQueryableByQuery<v_wave_pick_task_by_user>(q => waveStatus.Contains(q.TASK_STATUS)
                    && "Y" == q.WAVE_PICK_TASK_UDF9 && (string.IsNullOrEmpty(q.ASSIGN_BY) || q.ASSIGN_BY == LoginUser.UserID), false);
            if (null != queryModel)
            {
                query = query.Where(queryModel);
            }

            // The flag is set just before the location authority check on the view's LOC column.
            IsUseUserAuth = true;

            query = this.CheckAuthority(query, "LOC");
            if (!query.Any())
            {
                return new List<v_wave_pick_task_by_user>();
            }

            //策略波次下的按默认自动发放的,其他波次下所有的
            return query.Where(p => p.WAVE_OPERATION_MODE != WaveOperationMode.ByStrategy.ToString()
            || (p.WAVE_OPERATION_MODE == WaveOperationMode.ByStrategy.ToString()
            && p.PICK_TASK_TYPE == ((int)WavePickTaskMode.Default).ToString())).ToList();

        }
    }
}
