/*
 * Validates containers (totes) for wave pick tasks and serves the relay-pick, label-reprint,
 * carton-move and task-registration screens. Most methods read shared state of the partial class,
 * such as _canPickTaskData, CanPickTaskDatas, CanPickTaskDetails and WavePickTaskDetailList, so
 * they depend on that state being loaded first. Every failed rule throws BusinessException or
 * Exception with a message, so the first broken rule stops the whole call. MoveOutContainer makes
 * its container edits inside a database transaction and commits the unit of work before committing
 * that transaction.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// 容器校验
        /// </summary>
        /// <param name="containerId"></param>
        /// <exception cref="BusinessException"></exception>
        private void RegisterContainerIdValidate(string containerId)
        {
            // A null id makes the left side null, and null != 14 is true, so null is rejected here
            // along with any barcode that is not exactly 14 characters, such as "ABC".
            if (containerId?.Length != 14)
            {
                throw new BusinessException(C.R("当前录入条码非14位，请检查后再次录入"));
            }

            // The task must exist, be in Provide status and have no container yet, in that order,
            // so a task can be registered to a tote only once.
            if (_canPickTaskData == null)
            {
                throw new BusinessException(C.R("拣货任务不存在！"));
            }

            if (_canPickTaskData.TASK_STATUS != WaveTaskStatus.Provide)
            {
                throw new BusinessException(C.R("拣货任务状态不正确！"));
            }

            if (!string.IsNullOrEmpty(_canPickTaskData.CONTAINER_ID))
            {
                throw new BusinessException(C.R("拣货任务已经注册周转箱！"));
            }
        }
        /// <summary>
        /// 拣货周转箱校验
        /// </summary>
        /// <param name="containerId"></param>
        private void CheckContainerId(string containerId)
        {
            // The prefix is the barcode's first character; an empty string would make Substring
            // throw, so this relies on the caller checking length first.
            string prefix = containerId.Substring(0, 1);
            var hashSet = new HashSet<string>(CanPickTaskDetails.Select(x => x.CUSTOMER_ID));
            // Gathers the distinct non-empty CUSTOMER_UDF19 values of every customer that appears
            // in the task details.
            var prefixs = _repo.GetByQuery<customer>(x => hashSet.Contains(x.CUSTOMER_ID)).Where(x => !string.IsNullOrEmpty(x.CUSTOMER_UDF19)).GroupBy(x => x.CUSTOMER_UDF19).Select(x => x.Key);
            // If no customer defines any prefix, the prefix rule is skipped entirely.
            if (prefixs != null && prefixs.Any())
            {
                var prefixValues = new List<string>();
                foreach (var item in prefixs)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        // Each value is a comma-separated list, so "A,B" and "C" give the set
                        // {A,B,C}; a barcode starting with "B" passes and one starting with "D" is
                        // rejected.
                        prefixValues.AddRange(item.Split(",", StringSplitOptions.RemoveEmptyEntries));
                    }
                }
                var prefixSet = new HashSet<string>(prefixValues);
                if (!prefixSet.Contains(prefix))
                {
                    throw new BusinessException(C.R("当前周转箱使用有误！"));
                }
            }
            // Existing shipping containers with this barcode are allowed only if all of them are
            // Closed or Shipped; any other status means the tote is still in use.
            var container = _repo.GetByQuery<shipping_container>(x => x.SCONTAINER_UDF2 == containerId);
            if (container != null && container.Any())
            {
                int[] notStatus = new int[] { CommonStatus.Closed, ShippingContainerStatus.Shipped };
                if (container.Any(x => !notStatus.Contains(x.STATUS.Value)))
                {
                    throw new BusinessException(C.R("当前容器状态有误！"));
                }
            }
            // Any pick task that is neither picked nor cancelled and already holds this container
            // blocks reuse, and the message names the first such task.
            var notStatuss = new string[] { WaveTaskStatus.Picked, WaveTaskStatus.Cancelled };
            var pickTasks = _repo.GetByQuery<wave_pick_task>(x => x.CONTAINER_ID == containerId && !notStatuss.Contains(x.TASK_STATUS));
            if (pickTasks.Any())
            {
                throw new BusinessException(C.R("当前周转箱已被" + pickTasks.First().TASK_ID + "任务使用！"));
            }
        }
        /// <summary>
        /// Resolves a tote barcode to the single shipping container in Pick or Review status and
        /// returns its id, throwing when no container matches, a relay task is unfinished, none is
        /// in those statuses, or more than one is.
        /// </summary>
        public string CheckLabelSupplementPrinting(string udf2)
        {
            var containers = _repo.GetByQuery<shipping_container>(s => s.SCONTAINER_UDF2 == udf2).ToList();
            if (containers == null || !containers.Any())
            {
                throw new BusinessException(C.R("容器不存在！"));
            }

            // The relay check runs on the barcode before the status filter, so an unfinished relay
            // task blocks printing whatever the container status is.
            CheckReplayCompleted(new List<string>() { udf2 });

            containers = containers.Where(c => c.STATUS == ShippingContainerStatus.Pick
                                                    || c.STATUS == ShippingContainerStatus.Review).ToList();
            if (containers == null || !containers.Any())
            {
                throw new BusinessException(C.R("匹配到容器状态不为拣货或复核！"));
            }

            // At least one container is left here; exactly one is required so the returned id is
            // unambiguous.
            if (containers.Count != 1)
            {
                throw new BusinessException(C.R("该周转箱条码对应多个拣货或复核状态的容器！"));
            }

            return containers.FirstOrDefault().SHIPPING_CONTAINER_ID;
        }

        /// <summary>
        /// Throws if any relay-type pick task created in the last three days, measured from local
        /// DateTime.Now, uses one of the given containers and has a status outside the excluded
        /// list; the message lists the distinct task ids.
        /// </summary>
        private void CheckReplayCompleted(List<string> containerIds)
        {
            // The task type is stored as text, so the enum ordinal is turned into a string before
            // comparing.
            string pickTaskType = WavePickTaskMode.Replay.Ordinal().ToString();
            List<string> noStatus = new() { "40", "160" };
            DateTime inDate = DateTime.Now.AddDays(-3);
            var replayTasks = _repo.GetByQuery<wave_pick_task>(p =>
                !string.IsNullOrEmpty(p.CONTAINER_ID) &&
                containerIds.Contains(p.CONTAINER_ID) &&
                p.PICK_TASK_TYPE == pickTaskType &&
                !noStatus.Contains(p.TASK_STATUS) &&
                p.CREATED_DATE >= inDate);
            if (replayTasks != null && replayTasks.Any())
            {
                throw new BusinessException(C.R("当前接力拣选任务[" + string.Join(",", replayTasks.Select(p => p.TASK_ID).Distinct().ToArray()) + "]未完成，不允许打印标签!"));
            }
        }

        public List<WavePickTaskDetailQueryDTO> GetRelayTaskList(string cartonNo, string pickingPort, string taskId)
        {
            // A fresh query is built with the task id and carton number placed in the same
            // OrGroup.
            _query = new QueryModel();
            _query.Items.Add(new ConditionItem { Field = "TASK_ID", Value = taskId, OrGroup = "TaskIdOrCartonNo" });
            _query.Items.Add(new ConditionItem { Field = "CONTAINER_ID", Value = cartonNo, OrGroup = "TaskIdOrCartonNo" });
            // Only the first matching task is used; with none, an empty list is returned.
            var task = CanPickTaskDatas.FirstOrDefault();
            if (task == null)
            {
                return new List<WavePickTaskDetailQueryDTO>();
            }
            this.SetTask(task.TASK_ID);
            // Without a picking port every relay detail of the task is returned; otherwise only
            // details whose WAVE_PICK_TASK_DETAIL_UDF2 equals the port, sorted by PICK_LOC.
            if (string.IsNullOrEmpty(pickingPort))
            {
                return GetReplayTaskDetails();
            }
            var queryEntity = new QueryModel();
            queryEntity.Items.Add(new ConditionItem("TASK_ID", QueryMethod.Equal, task.TASK_ID));
            queryEntity.Items.Add(new ConditionItem("WAVE_PICK_TASK_DETAIL_UDF2", QueryMethod.Equal, pickingPort));
            this.SetFilterTaskDetails(queryEntity);
            return GetReplayTaskDetails().OrderBy(p => p.PICK_LOC).ToList();
        }
        /// <summary>
        /// Any exception from GetZeroTaskDetails is logged with the user id and swallowed, so the
        /// caller gets an empty list both on failure and when there are no details.
        /// </summary>
        public List<WavePickTaskDetailQueryDTO> GetReplayTaskDetails()
        {
            try
            {
                var replayTaskDetails = GetZeroTaskDetails();
                return replayTaskDetails;
            }
            catch (Exception ex)
            {
                LogEx.LogInfo("[" + LoginUser.UserID + "]接力拣选查询明细提示:" + ex.Message);
                return new List<WavePickTaskDetailQueryDTO>();
            }
        }
        private void CheckCarton(string cartonNo)
        {
            // Null, empty or non-14-character numbers are rejected with a plain Exception rather
            // than BusinessException.
            if (string.IsNullOrEmpty(cartonNo) || cartonNo.Length != 14)
            {
                throw new Exception(C.R("当前录入条码[" + cartonNo + "]非14位，请检查后再次录入"));
            }
        }
        private void CheckShippingContainer(shipping_container container, string cartonNo)
        {
            if (container == null)
            {
                // The carton number fills the first placeholder of the formatted message.
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000030"), cartonNo));
            }
        }

        /// <summary>
        /// Moves details out of the source container (old barcode, PartPick status, current task id
        /// in its UDF1) into the container with the new barcode; with moveSku only that SKU moves,
        /// without it every detail moves.
        /// </summary>
        public void MoveOutContainer(string oldCartonNo, string newCartonNo, ShippingContainerMoveSkuDTO moveSku = null)
        {
            // Runs before anything here reads _canPickTaskData.
            TaskExist();
            CheckCarton(newCartonNo);
            // UDF1 holds comma-separated task ids; wrapping both sides in commas matches whole ids
            // only, so task "T1" does not match UDF1 "T12" because ",T12," does not contain
            // ",T1,".
            var containerFrom = _repo.Get<shipping_container>(
               n => n.SCONTAINER_UDF2 == oldCartonNo &&
                    ("," + n.SCONTAINER_UDF1 + ",").Contains("," + _canPickTaskData.TASK_ID + ",") && n.STATUS == ShippingContainerStatus.PartPick);
            CheckShippingContainer(containerFrom, oldCartonNo);

            ShippingContainerService ss = new ShippingContainerService(_unity);
            var containerTo = _repo.Get<shipping_container>(
                 n => n.SCONTAINER_UDF2 == newCartonNo && n.STATUS == ShippingContainerStatus.PartPick);
            shipping_container container = null;
            using var transaction = this._unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // With no partly picked target, the new barcode must not belong to any container
                // other than a Closed or Shipped one, and a new carton container is then created
                // for the source container's customer.
                if (containerTo == null)
                {
                    var usedContainer = _repo.Get<shipping_container>(
                        n => n.SCONTAINER_UDF2 == newCartonNo && n.STATUS != CommonStatus.Closed &&
                             n.STATUS != ShippingContainerStatus.Shipped);
                    if (usedContainer != null)
                    {
                        throw new Exception(C.R("当前容器[" + usedContainer.SHIPPING_CONTAINER_ID + "]状态有误，请检查!"));
                    }
                    CreateCartonContainer(newCartonNo, containerFrom.CUSTOMER_ID, _canPickTaskData, "10");
                }
                else
                {
                    // An existing target must belong to the same customer as the first task
                    // detail.
                    CheckCustomerSame(containerTo);
                    container = containerTo;
                    _containerService.SetShippingContainer(container);
                }

                List<ShippingContainerDetailEditDTO> deleteDetails = null;

                // ss works on the source container; the details it deletes are returned so they
                // can be added to the target.
                ss.SetShippingContainer(containerFrom);
                if (moveSku != null)
                {
                    deleteDetails = ss.DeleteDetailsBySku(new List<ShippingContainerMoveSkuDTO> { moveSku });
                }
                else
                {
                    var allDetails = this._repo.GetByQuery<shipping_container_detail>(n =>
                  n.SHIPPING_CONTAINER_ID == containerFrom.SHIPPING_CONTAINER_ID);
                    if (allDetails != null && allDetails.Any())
                    {
                        // Every detail of the source is removed through its distinct pick ids.
                        deleteDetails = ss.DeleteDetailsByPickIds(allDetails.Select(p => p.PICK_ID).Distinct().ToList());
                    }
                }
                if (deleteDetails != null && deleteDetails.Any())
                {
                    // New line ids continue after the target's highest LINE_ID: with a maximum of
                    // 5, three moved details get 6, 7 and 8; an empty target starts at 1.
                    var newId = _containerService.Details != null && _containerService.Details.Any() ? _containerService.Details.Max(p => p.LINE_ID).Value + 1 : 1;
                    foreach (var item in deleteDetails)
                    {
                        item.LINE_ID = newId;
                        newId++;
                    }
                    _containerService.AddDetails2(deleteDetails);
                    _containerService.PartPick();
                }
                // The unit of work uses the same data context as the transaction, so its writes
                // stay inside it and any exception before transaction.Commit rolls them back.
                _unitofWork.Commit(true);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // A failed rollback is only logged at debug level, and the original exception is
                // rethrown.
                try
                {
                    transaction.Rollback();
                }
                catch (Exception rbex)
                {
                    LogEx.LogDebug(rbex.Message);
                }
                throw ex;
            }
        }
        private void CheckCustomerSame(shipping_container container)
        {
            if (container == null)
            {
                return;
            }
            // Only the first detail's customer is compared; a null container passes without
            // checking.
            if (container.CUSTOMER_ID != WavePickTaskDetailList.First().CUSTOMER_ID)
            {
                throw new Exception(C.R("存在部分拣货容器[" + container.SHIPPING_CONTAINER_ID + "]客户和当前拣货任务客户不一致，请检查!"));
            }
        }
        private void CheckContainerFirstCode(string cartonNo)
        {
            // The task must have details, because the first detail's customer is checked against
            // the carton.
            if (WavePickTaskDetailList == null || !WavePickTaskDetailList.Any())
            {
                throw new Exception(C.R("波次拣货任务[" + _canPickTaskData.TASK_ID + "]没有明细，请检查!"));
            }
            this.CheckCustomerMatchContainer(WavePickTaskDetailList.First().CUSTOMER_ID, cartonNo);
        }

        /// <summary>
        /// Lists tasks still waiting for a container (Provide status, no CONTAINER_ID), optionally
        /// narrowed by substring matches on customer id and pick area, with per-task totals; it
        /// overwrites the _currentTasks and _allPickTaskDetails fields.
        /// </summary>
        public List<WavePickTaskQueryDTO> GetTaskByRegister(string customerId, string area)
        {
            _currentTasks = this.CanPickTaskDatas.FindAll(x => x.TASK_STATUS == WaveTaskStatus.Provide &&
                                                                  string.IsNullOrEmpty(x.CONTAINER_ID));
            if (!_currentTasks.Any())
            {
                return new List<WavePickTaskQueryDTO>();
            }
            _allPickTaskDetails = _repo.GetQueryableByQuery<wave_pick_task_detail>(q => TaskIds.Contains(q.TASK_ID))
                .ToList();
            if (!string.IsNullOrEmpty(customerId))
            {
                // Substring match: filter "C01" keeps customer "C0123". An empty result ends the
                // call early.
                _allPickTaskDetails = _allPickTaskDetails.FindAll(x => !string.IsNullOrEmpty(x.CUSTOMER_ID) && x.CUSTOMER_ID.IndexOf(customerId) >= 0);
                if (!_allPickTaskDetails.Any())
                {
                    return new List<WavePickTaskQueryDTO>();
                }
            }
            if (!string.IsNullOrEmpty(area))
            {
                _allPickTaskDetails = _allPickTaskDetails.FindAll(x => !string.IsNullOrEmpty(x.PICK_AREA) && x.PICK_AREA.IndexOf(area) >= 0);
                if (!_allPickTaskDetails.Any())
                {
                    return new List<WavePickTaskQueryDTO>();
                }
            }
            var taskIds = new HashSet<string>(_allPickTaskDetails.Select(x => x.TASK_ID));
            // Tasks are kept only if at least one detail survived the filters.
            _currentTasks = this.CanPickTaskDatas.FindAll(x => taskIds.Contains(x.TASK_ID));
            var map = WmsAutoMapper.Mapper.Map<List<wave_pick_task>, List<WavePickTaskQueryDTO>>(_currentTasks);
            foreach (var dto in map)
            {
                var currentTaskDetails = _allPickTaskDetails.FindAll(x => x.TASK_ID == dto.TASK_ID);
                // Each mapped task has at least one detail in the filtered list, so index 0
                // exists; customer fields come from that first detail.
                dto.CUSTOMER_ID = currentTaskDetails[0].CUSTOMER_ID;
                dto.CUSTOMER_NAME = currentTaskDetails[0].CUSTOMER_NAME;
                // TOTAL_CASE_QTY counts distinct SKUs, while TOTAL_PICK_CASE_QTY sums PICKED_QTY
                // over every detail.
                dto.TOTAL_CASE_QTY = currentTaskDetails.GroupBy(x => x.SKU_ID).Count();
                dto.TOTAL_PICK_CASE_QTY = currentTaskDetails.Sum(x => x.PICKED_QTY);
                // The distinct, non-empty, sorted pick areas are combined into one string by
                // ToSplit.
                dto.PICK_AREA = currentTaskDetails.Where(x => !string.IsNullOrEmpty(x.PICK_AREA)).Select(x => x.PICK_AREA).Distinct().OrderBy( x=>x).ToSplit<string>(x => x, "-", 0, "...");
            }

            return map;
        }
    }
}
