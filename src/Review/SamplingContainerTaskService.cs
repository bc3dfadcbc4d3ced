/*
 * Moves sampling container tasks, their sampling containers and their detail lines through the
 * SamplingContainerStatus values Distributed, Sampling, SamplingFinished and Done. Many commands
 * load a task by id, check its status, container and customer, update quantities, result text and
 * status-time rows, and return an empty string on success or a C.R value on refusal. The rest work
 * on the shared task and container fields: Init must run first, then ScanTaskDetails,
 * UpdateTaskDetailQty, GenerateSamplingTaskDiff, CompleteTask, LogTaskDetailReason and CloseTask
 * check state and throw BusinessException. Changes are committed through the request's unit of
 * work, which CancelSamplingTask also wraps in one transaction per task.
 */
using System;
using System.Linq;
using System.Transactions;
using System.Collections.Generic;
using System.Web;
using System.Data;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository;
using Dapper;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Config;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Quantum.Application.WebNetCore;
using SCM.Contract.WMS7.IService.InboundPlanContract;
using SCM.Contract.WMS7.IService.InventoryManage;
using Quantum.FrameWorkCore;

namespace SCM.WMS7.Service.Review
{
    /// <summary>
    /// 分拣任务服务实现
    /// </summary>
    public class SamplingContainerTaskService : BaseService, ISamplingContainerTaskService
    {
        /// <summary>
        /// Each repository is created in its field initializer; most commands load a task through
        /// this one by primary key, passing GetByID a one-element key array that holds the task id.
        /// </summary>
        private readonly CrudRepository<sampling_container_task> _sampling_container_taskRepository = new CrudRepository<sampling_container_task>();
        private readonly CrudRepository<sampling_container> _sampling_container_Repository = new CrudRepository<sampling_container>();
        private readonly CrudRepository<sampling_container_detail> _sampling_container_DetailRepository = new CrudRepository<sampling_container_detail>();
        /// <summary>
        /// Rows of the v_sampling_container_detail view carry CASE_ID, so the per-case SKU methods
        /// filter through it; their changes are then written to the matching
        /// sampling_container_detail row, reloaded by SAMPLING_CONTAINER_ID and LINE_ID.
        /// </summary>
        private readonly CrudRepository<v_sampling_container_detail> _v_sampling_container_DetailRepository = new CrudRepository<v_sampling_container_detail>();
        /// <summary>
        /// Status-time rows are matched by ORDER_ID equal to a SAMPLING_CONTAINER_ID plus a STATUS
        /// value, and hold the EXECUTE_B_DATE and EXECUTE_E_DATE of that container stage.
        /// </summary>
        private readonly CrudRepository<sampling_container_status> _sampling_container_statusRepository = new CrudRepository<sampling_container_status>();
        private readonly CrudRepository<sku> _sku_Repository = new CrudRepository<sku>();
        private readonly CrudRepository<lot_attribute> _lot_attribute_Repository = new CrudRepository<lot_attribute>();
        /// <summary>
        /// Generic repository for the entities without a typed field here: task-detail rows and
        /// task-difference rows are read, updated and batch-inserted through it.
        /// </summary>
        private readonly CrudRepositoryBase _repository = new CrudRepositoryBase(DbContextUtility.Resolve);
        /// <summary>
        /// Every command ends with Commit(true) on this unit of work; CancelSamplingTask also opens
        /// a transaction on its DataContext and calls Reset after a failed task, before rolling
        /// back.
        /// </summary>
        private UnitOfWork<scmwmsContext> _punitOfWork = null;
        private IWmsWorkContext pubunity;

        /// <summary>The services and the unit of work its fields hold, from the container (no constructor set them).</summary>
        public SamplingContainerTaskService(IWmsWorkContext pubunity)
        {
            // Kept for later resolves: FinishTask takes ISamplingContainerService from it,
            // GenerateSamplingTaskDiff takes CacheOwnerInfo and ISkuPackService, and
            // InsertSamplingContainerDetail passes it to CommonMethod.AutoFillModelData.
            this.pubunity = pubunity;
            // This cached owner data is what CheckSkuExists loads SKUs into and then reads them
            // back from.
            this._cacheOwnerInfo = pubunity.Resolve<CacheOwnerInfo>();
            // The request's unit of work, as SamplingContainerService is given it: binding, cancelling and finishing a
            // task commit through it.
            this._punitOfWork = pubunity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        #region Fields
        /// <summary>
        /// Shared state for the stateful flow: set only by Init and read by Cancel,
        /// ScanTaskDetails, UpdateTaskDetailQty, GenerateSamplingTaskDiff, CompleteTask,
        /// LogTaskDetailReason, CloseTask and their helpers; several other methods declare a local
        /// named task that hides it. A null value is turned into a BusinessException by CheckExist.
        /// </summary>
        private sampling_container_task task;
        /// <summary>
        /// Reloaded by each stateful command from the task's SAMPLING_CONTAINER_ID before
        /// CheckContainerExist, so within a command it matches the current task.
        /// </summary>
        private sampling_container container;
        /// <summary>
        /// Built at the start of each GenerateSamplingTaskDiff run; GenerateTaskDiff indexes it, so
        /// difference rows can only be built after that point. Item1 of each tuple is the Less
        /// state and Item2 the More state.
        /// </summary>
        private Dictionary<DifferenceStateType, Tuple<DifferenceState, DifferenceState>> differenceStateDic;
        private CacheOwnerInfo _cacheOwnerInfo;
        #endregion

        #region Query
        /// <summary>
        /// 查询分拣任务
        /// </summary>
        /// <param name="queryparameters">查询条件</param>
        public List<SamplingContainerTaskQueryDTO> SearchSamplingContainerTask(SearchParameters queryparameters)
        {
            // The caller's SearchParameters carry both paging and filter; the page is materialized
            // with ToList before it is mapped to DTOs.
            var list = _sampling_container_taskRepository.GetByPage(queryparameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<sampling_container_task>, List<SamplingContainerTaskQueryDTO>>(list);
        }

        /// <summary>
        /// 获取分拣任务
        /// </summary>
        /// <param name="samplingTaskId">分拣任务ID</param>
        public SamplingContainerTaskQueryDTO GetSamplingContainerTask(string samplingTaskId)
        {
            // Maps whatever GetByID returns for the id into a query DTO.
            return WmsAutoMapper.Mapper.Map<sampling_container_task, SamplingContainerTaskQueryDTO>
                                                      (this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId }));
        }

        /// <summary>
        /// 获取分拣任务
        /// </summary>
        /// <param name="samplingTaskId">分拣任务ID</param>
        public sampling_container_task GetTask(string samplingTaskId)
        {
            // Init uses this to fill the shared task field.
            return this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
        }
        #endregion

        #region Command

        /// <summary>
        /// 保存分拣任务
        /// </summary>
        /// <param name="samplingContainerTask">分拣任务实体</param>
        public bool SaveSamplingContainerTask(SamplingContainerTaskEditDTO samplingContainerTask)
        {
            var loginUser = UserContext.GetLoginUser();
            // A non-empty SAMPLING_TASK_ID means update the stored task; a null or empty one means
            // insert a new task under a freshly generated id.
            if (!String.IsNullOrEmpty(samplingContainerTask.SAMPLING_TASK_ID))
            {
                var modelSamplingContainerTask = this._sampling_container_taskRepository.GetByID(new object[] { samplingContainerTask.SAMPLING_TASK_ID });
                // The DTO is mapped onto the loaded entity, so mapped fields replace the stored
                // values before the audit fields are set.
                WmsAutoMapper.Mapper.Map(samplingContainerTask, modelSamplingContainerTask);

                // The audit fields are set after mapping, so values in the DTO cannot overwrite
                // them.
                modelSamplingContainerTask.UPDATED_BY = loginUser.UserID; modelSamplingContainerTask.UPDATED_DATE = DateTime.Now;
                this._sampling_container_taskRepository.Update(modelSamplingContainerTask);
            }
            else
            {
                // The id is written into the DTO first so that mapping carries it into the new
                // entity and the caller's DTO holds it afterwards.
                samplingContainerTask.SAMPLING_TASK_ID = GenerateId();
                sampling_container_task modelSamplingContainerTask = new sampling_container_task();
                WmsAutoMapper.Mapper.Map(samplingContainerTask, modelSamplingContainerTask);
                AutoFillModelData(modelSamplingContainerTask);
                this._sampling_container_taskRepository.Insert(modelSamplingContainerTask);
            }
            // One commit covers either branch; failures surface as exceptions, so the method only
            // ever returns true.
            _punitOfWork.Commit(true);
            return true;
        }

        /// <summary>
        /// 绑定sho容器
        /// </summary>
        /// <param name="samplingTaskId">分拣任务ID</param>
        /// <param name="shippingContainerId">SHO容器ID</param>
        public string BindingContainerId(string samplingTaskId, string shippingContainerId)
        {
            var loginUser = UserContext.GetLoginUser();
            string stockReturn = "";
            // Returns an empty string when the task is bound, or was already bound, to the scanned
            // container, and a C.R value naming the reason otherwise; this local task hides the
            // class field.
            var task = this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return C.R("Review_000574");
            }
            else
            {
                // A task that already has a shipping container accepts the same container again
                // without changes: the scan matches either the stored SHIPPING_CONTAINER_ID or,
                // once leading zeros are stripped, the stored SAMPLING_CONTAINER_ID. Example:
                // SAMPLING_CONTAINER_ID A7 and scan 00A7 pass; any other id returns the bound
                // SHIPPING_CONTAINER_ID in the message.
                if (!String.IsNullOrEmpty(task.SHIPPING_CONTAINER_ID))
                {
                    if (task.SHIPPING_CONTAINER_ID != shippingContainerId && task.SAMPLING_CONTAINER_ID != FormatSamplingContainerId(shippingContainerId))
                    {
                        return string.Format(C.R("Review_000585"), task.SHIPPING_CONTAINER_ID);
                    }
                }
                else
                {
                    // GetSamplingContainer accepts either a shipping container id or a sampling
                    // container id.
                    var samplingContainer = GetSamplingContainer(shippingContainerId);
                    if (samplingContainer == null)
                    {
                        return C.R("Review_000586");
                    }
                    else
                    {
                        // Container and task must belong to the same CUSTOMER_ID; the message
                        // names the task's customer.
                        if (samplingContainer.CUSTOMER_ID != task.CUSTOMER_ID)
                        {
                            return string.Format(C.R("Review_000587"), task.CUSTOMER_NAME);
                        }
                        else
                        {
                            // A container already in Sampling or SamplingFinished is refused; any
                            // other status lets the bind go ahead.
                            if (samplingContainer.STATUS == (int)SamplingContainerStatus.Sampling)
                            {
                                return C.R("Review_000588");
                            }
                            if (samplingContainer.STATUS == (int)SamplingContainerStatus.SamplingFinished)
                            {
                                return C.R("Review_000589");
                            }
                            // Task and container move to Sampling together; the task copies both
                            // ids from the container, so a scan by sampling container id still
                            // stores the shipping id that the later lookups by
                            // SHIPPING_CONTAINER_ID need.
                            task.STATUS = (int)SamplingContainerStatus.Sampling;
                            task.SAMPLING_CONTAINER_ID = samplingContainer.SAMPLING_CONTAINER_ID;
                            task.SHIPPING_CONTAINER_ID = samplingContainer.SHIPPING_CONTAINER_ID;
                            task.SAMPLING_BEGIN_DATE = DateTime.Now;
                            task.IS_SAMPLING_DETAIL = "Y";
                            this._sampling_container_taskRepository.Update(task);

                            samplingContainer.STATUS = (int)SamplingContainerStatus.Sampling;
                            samplingContainer.IS_SAMPLING_TASK = "Y";
                            this._sampling_container_Repository.Update(samplingContainer);

                            // Only the container's Sampling status row gets its start time and
                            // executor; if no such row exists the bind still commits.
                            var statusTime = _sampling_container_statusRepository.Get(q => q.ORDER_ID == samplingContainer.SAMPLING_CONTAINER_ID && q.STATUS == (int)SamplingContainerStatus.Sampling);
                            if (statusTime != null)
                            {
                                statusTime.EXECUTE_B_DATE = DateTime.Now;
                                statusTime.EXECUTE_BY = loginUser.UserID;
                                statusTime.UPDATED_BY = loginUser.UserID;
                                statusTime.UPDATED_DATE = DateTime.Now;
                                _sampling_container_statusRepository.Update(statusTime);
                            }

                            // Commit runs only on this new-bind path; the already-bound path
                            // returns without writing anything.
                            _punitOfWork.Commit(true);
                        }
                    }
                }
            }
            return stockReturn;
        }

        /// <summary>
        /// 分拣完成任务非贵品/关键品（新建明细）
        /// </summary>
        /// <param name="samplingTaskId">分拣任务ID</param>
        /// <param name="shippingContainerId">SHO容器ID</param>
        public string UnSamplingFinishTask(string samplingTaskId, string shippingContainerId)
        {
            string stockReturn = "";
            var loginUser = UserContext.GetLoginUser();
            // Closes a Distributed task without recording detail quantities: the container must
            // already be SamplingFinished and share the task's customer. The container and its
            // status rows are left unchanged.
            var task = this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return C.R("Review_000574");
            }
            else
            {
                // The task must still be Distributed; any other status is refused with its
                // SHIPPING_CONTAINER_ID in the message.
                if (task.STATUS != (int)SamplingContainerStatus.Distributed)
                {
                    return string.Format(C.R("Review_000590"), task.SHIPPING_CONTAINER_ID);
                }
                else
                {
                    // Unlike BindingContainerId, no leading-zero or sampling-id fallback is tried
                    // here; only an exact SHIPPING_CONTAINER_ID matches.
                    var samplingContainer = _sampling_container_Repository.Get(sc => sc.SHIPPING_CONTAINER_ID == shippingContainerId);
                    if (samplingContainer == null)
                    {
                        return C.R("Review_000586");
                    }
                    else
                    {
                        if (samplingContainer.CUSTOMER_ID != task.CUSTOMER_ID)
                        {
                            return string.Format(C.R("Review_000587"), task.CUSTOMER_NAME);
                        }
                        else
                        {
                            // The container's own sampling must already be finished; this method
                            // does not finish it.
                            if (samplingContainer.STATUS != (int)SamplingContainerStatus.SamplingFinished)
                            {
                                return C.R("Review_000591");//请结束分拣容器分拣
                            }

                            // IS_SAMPLING_DETAIL becomes N here, where BindingContainerId sets Y;
                            // begin and end are set to one instant, so the recorded duration is
                            // zero, and the task takes the scanned SHIPPING_CONTAINER_ID.
                            task.STATUS = (int)SamplingContainerStatus.SamplingFinished;
                            task.IS_SAMPLING_DETAIL = "N";

                            task.SAMPLING_BEGIN_DATE = DateTime.Now;
                            task.SAMPLING_END_DATE = task.SAMPLING_BEGIN_DATE;
                            task.SHIPPING_CONTAINER_ID = shippingContainerId;

                            task.UPDATED_BY = loginUser.UserID;
                            task.UPDATED_DATE = DateTime.Now;
                            this._sampling_container_taskRepository.Update(task);
                            _punitOfWork.Commit(true);
                        }
                    }
                }
            }
            return stockReturn;
        }


        /// <summary>
        /// 一键完成分拣任务
        /// </summary>
        /// <param name="samplingTaskId">分拣任务ID</param>
        public string OnekeyFinishTask(string samplingTaskId)
        {
            string stockReturn = "";
            var loginUser = UserContext.GetLoginUser();
            // Finishes a task at once by taking the expected quantities as sampled; the return
            // value is empty on success.
            var task = this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return C.R("Review_000574");
            }
            else
            {
                // Only a Sampling task can be finished in one step.
                if (task.STATUS != (int)SamplingContainerStatus.Sampling)
                {
                    return C.R("Review_000592");
                }

                // The container is found by exact SHIPPING_CONTAINER_ID, the value
                // BindingContainerId copies onto the task.
                var samplingContainer = _sampling_container_Repository.Get(sc => sc.SHIPPING_CONTAINER_ID == task.SHIPPING_CONTAINER_ID);
                if (samplingContainer == null)
                {
                    return string.Format(C.R("Outbound_000351"), task.SHIPPING_CONTAINER_ID);
                }
                else
                {
                    //一键完成任务分拣数量赋预期分拣值
                    if (task.IS_VALUABLE != "Y")
                    {
                        // Only tasks whose IS_VALUABLE is not Y touch details, container and
                        // status rows; for a valuable task just the task row below changes.
                        // Example: lines with SCONTAINER_QTY 5 and 3 get SAMPLING_SKU_QTY 5 and 3,
                        // and TOTAL_SAMPLING_QTY becomes 8.
                        var details = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == samplingContainer.SAMPLING_CONTAINER_ID);
                        if (details != null && details.Count > 0)
                        {
                            foreach (var detail in details)
                            {
                                detail.SAMPLING_SKU_QTY = detail.SCONTAINER_QTY;
                                detail.UPDATED_BY = loginUser.UserID; detail.UPDATED_DATE = DateTime.Now;
                                _sampling_container_DetailRepository.Update(detail);
                            }
                        }
                        // The sum reads the detail objects just changed in the loop, so it equals
                        // the sum of their SCONTAINER_QTY.
                        samplingContainer.TOTAL_SAMPLING_QTY = details.Sum(d => d.SAMPLING_SKU_QTY);

                        samplingContainer.STATUS = (int)SamplingContainerStatus.SamplingFinished;
                        samplingContainer.UPDATED_BY = loginUser.UserID; samplingContainer.UPDATED_DATE = DateTime.Now;
                        _sampling_container_Repository.Update(samplingContainer);

                        // Every status row of the container gets new audit fields, but only the
                        // Sampling and SamplingFinished rows get times.
                        var statusTimes = _sampling_container_statusRepository.GetByQuery(q => q.ORDER_ID == samplingContainer.SAMPLING_CONTAINER_ID);
                        if (statusTimes != null && statusTimes.Count > 0)
                        {
                            foreach (var statusTime in statusTimes)
                            {
                                // 针对一键分拣完成任务，将分拣中执行开始时间、分拣完成时间进行补正
                                if (statusTime.STATUS == (int)SamplingContainerStatus.Sampling || statusTime.STATUS == (int)SamplingContainerStatus.SamplingFinished)
                                {
                                    // The ?? operator keeps times already recorded and fills only
                                    // the missing ones with the current time.
                                    statusTime.EXECUTE_B_DATE = statusTime.EXECUTE_B_DATE ?? DateTime.Now;
                                    statusTime.EXECUTE_E_DATE = statusTime.EXECUTE_E_DATE ?? DateTime.Now;
                                }

                                statusTime.UPDATED_BY = loginUser.UserID;
                                statusTime.UPDATED_DATE = DateTime.Now;
                                _sampling_container_statusRepository.Update(statusTime);
                            }
                        }
                    }
                }

                // Reached on both the valuable and the non-valuable path once the container is
                // found, so the task is marked SamplingFinished in either case.
                task.STATUS = (int)SamplingContainerStatus.SamplingFinished;
                task.SAMPLING_END_DATE = DateTime.Now;
                task.UPDATED_BY = loginUser.UserID; task.UPDATED_DATE = DateTime.Now;
                this._sampling_container_taskRepository.Update(task);

                _punitOfWork.Commit(true);
            }
            return stockReturn;
        }

        /// <summary>
        /// 校验贵品关键品分拣任务已完成
        /// </summary>
        /// <param name="samplingTaskId">分拣任务ID</param>
        /// <param name="ownerId">货主编码</param>
        /// <param name="skuId">商品编码</param>
        public bool CheckValualbeSkuIsFinished(string samplingTaskId, string ownerId, string skuId)
        {
            //检查指定分拣任务id下贵品或关键品的分拣量与预期分拣量是否一致，一致的情况下返回true
            var task = this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            // Requires the task to exist: its SAMPLING_CONTAINER_ID selects the valuable lines for
            // this owner and SKU.
            var details = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == task.SAMPLING_CONTAINER_ID
                                                                                    && scd.OWNER_ID == ownerId && scd.SKU_ID == skuId && scd.IS_VALUABLE == "Y");
            if (details != null && details.Count > 0)
            {
                foreach (var detail in details)
                {
                    // A line counts as finished when VALUABLE_SKU_QTY equals SCONTAINER_QTY or, if
                    // not, when SAMPLING_RESULT holds text; true comes back when no line is
                    // unfinished, including when no line matches. Example: expected 10 and
                    // valuable 7 with an empty result gives false, the same with result text gives
                    // true. A null VALUABLE_SKU_QTY makes the difference null, which is not 0, so
                    // that line needs a result.
                    if ((detail.SCONTAINER_QTY - detail.VALUABLE_SKU_QTY) != 0)
                    {
                        if (String.IsNullOrEmpty(detail.SAMPLING_RESULT))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 完成任务
        /// </summary>
        /// <param name="samplingTaskId">分拣任务ID</param>
        /// <param name="isValuable">是否完成贵品任务</param>
        public string FinishTask(string samplingTaskId, string isValuable)
        {
            // Resolved per call; BuildSamplingContainerDetail works on mapped DTOs, and their
            // SAMPCONTAINER_DUDF1 or SAMPLING_RESULT is afterwards copied back onto the entities.
            var iSampleService = pubunity.Resolve<ISamplingContainerService>();

            string stockReturn = "";
            var loginUser = UserContext.GetLoginUser();
            var task = this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return C.R("Review_000574");
            }
            else
            {
                // Only SamplingFinished and Done are refused; a task in any other status,
                // Distributed included, can be finished here.
                if (task.STATUS == (int)SamplingContainerStatus.SamplingFinished || task.STATUS == (int)SamplingContainerStatus.Done)
                {
                    return C.R("Review_000593");
                }

                var samplingContainer = _sampling_container_Repository.Get(sc => sc.SHIPPING_CONTAINER_ID == task.SHIPPING_CONTAINER_ID);
                if (samplingContainer == null)
                {
                    return string.Format(C.R("Outbound_000351"), task.SHIPPING_CONTAINER_ID);
                }
                else
                {
                    // For isValuable Y only valuable lines are processed, and the container row
                    // and status rows are left as they are; any other value takes the full path
                    // below.
                    if (isValuable == "Y")
                    {
                        var valulableDetails = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == samplingContainer.SAMPLING_CONTAINER_ID
                                                                                                       && scd.IS_VALUABLE == "Y");
                        if (valulableDetails != null && valulableDetails.Count > 0)
                        {
                            var containerDetails = new List<SamplingContainerDetailQueryDTO>();
                            // Mapping into the pre-created list fills it; the same list object is
                            // handed to BuildSamplingContainerDetail and searched afterwards.
                            WmsAutoMapper.Mapper.Map(valulableDetails, containerDetails);
                            iSampleService.BuildSamplingContainerDetail(containerDetails, isValuable);
                            foreach (var item in valulableDetails)
                            {
                                // DTOs are matched back by SAMPLING_CONTAINER_ID and LINE_ID; a
                                // line with no match keeps its values.
                                var dto = containerDetails.FirstOrDefault(n => n.SAMPLING_CONTAINER_ID == item.SAMPLING_CONTAINER_ID
                                                                            && n.LINE_ID == item.LINE_ID);
                                if (dto != null)
                                {
                                    item.SAMPCONTAINER_DUDF1 = dto.SAMPCONTAINER_DUDF1;
                                    AutoFillModelData(item);
                                }
                            }
                        }
                    }
                    else
                    {
                        //非贵品直接记录信息
                        var details = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == samplingContainer.SAMPLING_CONTAINER_ID);
                        // On this path every line of the container is processed, whatever its
                        // IS_VALUABLE value.
                        if (details != null && details.Count > 0)
                        {
                            var containerDetails = new List<SamplingContainerDetailQueryDTO>();
                            WmsAutoMapper.Mapper.Map(details, containerDetails);
                            iSampleService.BuildSamplingContainerDetail(containerDetails, isValuable);
                            foreach (var item in details)
                            {
                                var dto = containerDetails.FirstOrDefault(n => n.SAMPLING_CONTAINER_ID == item.SAMPLING_CONTAINER_ID
                                                                            && n.LINE_ID == item.LINE_ID);
                                if (dto != null)
                                {
                                    item.SAMPLING_RESULT = dto.SAMPLING_RESULT;
                                    AutoFillModelData(item);
                                }
                            }
                        }

                        // Unlike OnekeyFinishTask, quantities are not overwritten here, so the
                        // total is the sum of SAMPLING_SKU_QTY as already recorded.
                        samplingContainer.TOTAL_SAMPLING_QTY = details.Sum(d => d.SAMPLING_SKU_QTY);
                        samplingContainer.STATUS = (int)SamplingContainerStatus.SamplingFinished;
                        samplingContainer.UPDATED_BY = loginUser.UserID; samplingContainer.UPDATED_DATE = DateTime.Now;
                        _sampling_container_Repository.Update(samplingContainer);

                        var statusTimes = _sampling_container_statusRepository.GetByQuery(q => q.ORDER_ID == samplingContainer.SAMPLING_CONTAINER_ID);
                        if (statusTimes != null && statusTimes.Count > 0)
                        {
                            foreach (var statusTime in statusTimes)
                            {
                                // 针对对单据明细直接完成任务，将分拣中执行开始时间、分拣完成时间进行补正
                                if (statusTime.STATUS == (int)SamplingContainerStatus.Sampling || statusTime.STATUS == (int)SamplingContainerStatus.SamplingFinished)
                                {
                                    statusTime.EXECUTE_B_DATE = statusTime.EXECUTE_B_DATE ?? DateTime.Now;
                                    statusTime.EXECUTE_E_DATE = statusTime.EXECUTE_E_DATE ?? DateTime.Now;
                                }

                                statusTime.UPDATED_BY = loginUser.UserID;
                                statusTime.UPDATED_DATE = DateTime.Now;
                                _sampling_container_statusRepository.Update(statusTime);
                            }
                        }
                    }
                }

                // The task is marked SamplingFinished whichever branch ran.
                task.STATUS = (int)SamplingContainerStatus.SamplingFinished;
                task.SAMPLING_END_DATE = DateTime.Now;
                task.UPDATED_BY = loginUser.UserID; task.UPDATED_DATE = DateTime.Now;
                this._sampling_container_taskRepository.Update(task);

                _punitOfWork.Commit(true);
            }
            return stockReturn;
        }


        /// <summary>
        /// 取消分拣
        /// </summary>
        /// <param name="samplingTaskId">分拣任务ID</param>
        public string CancelSampling(string samplingTaskId)
        {
            string stockReturn = "";
            var loginUser = UserContext.GetLoginUser();
            // Takes a Sampling or SamplingFinished task back to Distributed and clears what was
            // recorded; a Distributed task and any other status get separate refusals.
            var task = this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return C.R("Review_000574");
            }
            else
            {
                if (task.STATUS == (int)SamplingContainerStatus.Distributed)
                {
                    return C.R("Review_000575");
                }
                else if (task.STATUS != (int)SamplingContainerStatus.Sampling && task.STATUS != (int)SamplingContainerStatus.SamplingFinished)
                {
                    return C.R("Review_000576");
                }
                else
                {
                    var samplingContainer = _sampling_container_Repository.Get(sc => sc.SHIPPING_CONTAINER_ID == task.SHIPPING_CONTAINER_ID);
                    if (samplingContainer == null)
                    {
                        return string.Format(C.R("Outbound_000351"), task.SHIPPING_CONTAINER_ID);
                    }
                    else
                    {
                        //取消分拣，处理分拣数量
                        if (task.IS_VALUABLE == "Y")
                        {
                            //删除贵品分拣信息，仅将实际分拣数量置0
                            var details = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == samplingContainer.SAMPLING_CONTAINER_ID
                                                                                                && scd.IS_VALUABLE == "Y");
                            if (details != null && details.Count > 0)
                            {
                                foreach (var detail in details)
                                {
                                    // For a valuable task, VALUABLE_SKU_QTY is zeroed and
                                    // SAMPCONTAINER_DUDF1, SAMPCONTAINER_DUDF9 and
                                    // SAMPCONTAINER_DUDF10 are cleared on valuable lines; the
                                    // container, SAMPLING_SKU_QTY and status rows stay untouched.
                                    detail.VALUABLE_SKU_QTY = 0;
                                    detail.SAMPCONTAINER_DUDF1 = "";
                                    detail.SAMPCONTAINER_DUDF9 = "";
                                    detail.SAMPCONTAINER_DUDF10 = "";
                                    _sampling_container_DetailRepository.Update(detail);
                                }
                            }
                        }
                        else
                        {
                            var details = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == samplingContainer.SAMPLING_CONTAINER_ID);
                            if (details != null && details.Count > 0)
                            {
                                foreach (var detail in details)
                                {
                                    // A non-valuable cancel clears every line of the container:
                                    // sampled quantity, SAMPLING_RESULT and the date text that the
                                    // exception methods keep in SAMPCONTAINER_DUDF9 and
                                    // SAMPCONTAINER_DUDF10.
                                    detail.SAMPLING_SKU_QTY = 0;
                                    detail.SAMPLING_RESULT = "";
                                    detail.SAMPCONTAINER_DUDF9 = "";
                                    detail.SAMPCONTAINER_DUDF10 = "";
                                    _sampling_container_DetailRepository.Update(detail);
                                }
                            }

                            //同步SHO分拣容器工作状态
                            samplingContainer.TOTAL_SAMPLING_QTY = 0;
                            // The container returns to Distributed with a zero total, in step with
                            // the task below.
                            samplingContainer.STATUS = (int)SamplingContainerStatus.Distributed;
                            samplingContainer.UPDATED_BY = loginUser.UserID; samplingContainer.UPDATED_DATE = DateTime.Now;
                            _sampling_container_Repository.Update(samplingContainer);

                            var statusTimes = _sampling_container_statusRepository.GetByQuery(q => q.ORDER_ID == samplingContainer.SAMPLING_CONTAINER_ID);
                            if (statusTimes != null && statusTimes.Count > 0)
                            {
                                foreach (var statusTime in statusTimes)
                                {
                                    // 针对取消分拣，将分拣中执行开始时间、分拣完成时间清空
                                    if (statusTime.STATUS == (int)SamplingContainerStatus.Sampling || statusTime.STATUS == (int)SamplingContainerStatus.SamplingFinished)
                                    {
                                        // Clearing both times on the Sampling and SamplingFinished
                                        // rows lets a later finish fill them again through the ??
                                        // steps in OnekeyFinishTask and FinishTask; other status
                                        // rows are not touched.
                                        statusTime.EXECUTE_B_DATE = null;
                                        statusTime.EXECUTE_E_DATE = null;
                                        statusTime.UPDATED_BY = loginUser.UserID;
                                        statusTime.UPDATED_DATE = DateTime.Now;
                                        _sampling_container_statusRepository.Update(statusTime);
                                    }
                                }
                            }
                        }
                    }

                    //取消分容器任务
                    task.STATUS = (int)SamplingContainerStatus.Distributed;
                    // SAMPLING_END_DATE is stamped with the cancel time while the task goes back
                    // to Distributed; SHIPPING_CONTAINER_ID, SAMPLING_CONTAINER_ID and SAMPLING_BY
                    // keep their values.
                    task.SAMPLING_END_DATE = DateTime.Now;
                    task.UPDATED_BY = loginUser.UserID; task.UPDATED_DATE = DateTime.Now;
                    this._sampling_container_taskRepository.Update(task);

                    _punitOfWork.Commit(true);
                }
            }
            return stockReturn;
        }

        /// <summary>
        /// 取消任务
        /// </summary>
        /// <param name="samplingTaskIds">分容器任务ID列表</param>
        /// <returns>取消分拣任务执行返回</returns>
        public List<SyncResult> CancelSamplingTask(List<string> samplingTaskIds)
        {
            // Cancels each id independently and reports one SyncResult per id in input order, with
            // IS_OK Y or N and, on failure, the exception message; one failing id does not stop
            // the others.
            List<SyncResult> returnList = new List<SyncResult>();
            foreach (var samplingTaskId in samplingTaskIds)
            {
                // Each id runs in its own database transaction on the unit of work's DbContext;
                // Cancel's Commit(true) runs while it is open, and only trans.Commit ends it.
                using (var trans = ((DbContext)_punitOfWork.DataContext).Database.BeginTransaction())
                {
                    try
                    {
                        // Init replaces the shared task field, so Cancel works on this id; a
                        // missing task makes Cancel throw through CheckExist.
                        Init(samplingTaskId);
                        Cancel();
                        trans.Commit();
                        // The result uses the task id for both DATA_ID and DATA_LINE_ID.
                        returnList.Add(new SyncResult { IS_OK = "Y", DATA_ID = samplingTaskId, DATA_LINE_ID = samplingTaskId });
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Reset is called on the unit of work before the rollback; an error
                            // from either is only logged, and the original error still goes into
                            // the result.
                            _punitOfWork.Reset();
                            trans.Rollback();
                        }
                        catch (Exception ex1)
                        {
                            LogEx.LogDebug(ex1.Message);
                        }
                        returnList.Add(new SyncResult { IS_OK = "N", DATA_ID = samplingTaskId, DATA_LINE_ID = samplingTaskId, ERROR_MSG = ex.Message });
                    }
                }
            }
            return returnList;
        }

        #region DALMETEC
        public void Cancel()
        {
            // Only a Distributed task can be cancelled, and a Done task gets its own message. The
            // container is not changed.
            CheckExist();
            CheckCancelTaskStatus(SamplingContainerStatus.Distributed);

            var loginUser = UserContext.GetLoginUser();
            // CommonStatus.Cancelled comes from a different constant set than
            // SamplingContainerStatus but is written into the same STATUS column.
            task.STATUS = CommonStatus.Cancelled;
            task.CANCELED_BY = loginUser.UserID;
            task.CANCELED_DATE = DateTime.Now;
            task.UPDATED_BY = loginUser.UserID;
            task.UPDATED_DATE = DateTime.Now;
            this._sampling_container_taskRepository.Update(task);

            _punitOfWork.Commit(true);
        }

        /// <summary>
        /// Throws for a Done task, then for any status outside the allowed list. The second message
        /// lists the display names SysCodeSetting holds for the allowed statuses, skipping those it
        /// has no entry for; in the format string the task id is argument {1}, placed first, and
        /// the joined names are argument {0}.
        /// </summary>
        private void CheckCancelTaskStatus(params SamplingContainerStatus[] status)
        {
            if (task.STATUS == SamplingContainerStatus.Done.Ordinal())
            {
                throw new BusinessException(string.Format("{0}," + C.R("Review_000594"), task.SAMPLING_TASK_ID));
            }

            // The stored integer is cast to the enum; a value not defined in the enum never
            // matches and so is rejected.
            if (!status.Contains((SamplingContainerStatus)task.STATUS))
            {
                SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.SAMPLING_CONTAINER_STATUS);
                List<string> processNames = new List<string>();
                foreach (var statu in status)
                {
                    if (setting.HasProcess(statu.Ordinal()))
                    {
                        processNames.Add(setting.GetDetailName(statu.Ordinal().ToString()));
                    }
                }
                throw new BusinessException(string.Format("{1}," + C.R("Review_000595"), String.Join(",", processNames), task.SAMPLING_TASK_ID));
            }
        }
        #endregion
        #endregion

        #region DA
        // 质检分拣不开分拣任务，那么分拣数量赋值
        public string SamplingSkuByLot(sampling_container samplingContainer, List<sampling_container_detail> samplingDetailList, decimal qty, bool isSummation)
        {
            // Spreads a lot's sampled quantity over its lines in list order, filling each up to
            // SCONTAINER_QTY, then adjusts the container total by the change. A negative qty
            // counts as 0.
            string stockReturn = "";
            var loginUser = UserContext.GetLoginUser();
            if (qty < 0)
            {
                qty = 0;
            }

            // Lines whose SAMPCONTAINER_DUDF8 is Y, as InsertSamplingContainerDetail creates them,
            // are left out of this baseline and of the later total, so the container total moves
            // only with the other lines.
            var originalSamplingQty = samplingDetailList.Where(n => "Y" != n.SAMPCONTAINER_DUDF8).ToList().Sum(d => d.SAMPLING_SKU_QTY).GetValueOrDefault();

            // With isSummation, qty is added to what the lines already hold, so the loop
            // redistributes the new cumulative amount. Example: lines expecting 4 and 6 with 1 and
            // 0 already sampled, qty 3 becomes 4: the first line is set to 4 and the second stays
            // 0. Without summation qty 3 puts 3 on the first line.
            if (isSummation)
            {
                //如果执行累加分拣数量的话
                var samplingQty = qty;
                qty = samplingQty + samplingDetailList.Sum(n => n.SAMPLING_SKU_QTY).GetValueOrDefault();
            }

            foreach (var samplingDetail in samplingDetailList)
            {
                //如果分拣数量已经分拣完的话，则赋0
                if (qty == 0 && samplingDetail.SAMPLING_SKU_QTY == 0)
                {
                    continue;
                }
                else
                {
                    // Each full line reduces qty by its expected amount. After qty runs out, lines
                    // already at 0 are skipped, while a line still holding a quantity goes through
                    // these branches and ends at 0 unless its SCONTAINER_QTY is not above 0.
                    if (samplingDetail.SCONTAINER_QTY <= qty)
                    {
                        samplingDetail.SAMPLING_SKU_QTY = samplingDetail.SCONTAINER_QTY;
                        samplingDetail.UPDATED_BY = loginUser.UserID; samplingDetail.UPDATED_DATE = DateTime.Now;
                        _sampling_container_DetailRepository.Update(samplingDetail);

                        qty = qty - samplingDetail.SAMPLING_SKU_QTY.Value;
                    }
                    else
                    {
                        samplingDetail.SAMPLING_SKU_QTY = qty;
                        samplingDetail.UPDATED_BY = loginUser.UserID; samplingDetail.UPDATED_DATE = DateTime.Now;
                        _sampling_container_DetailRepository.Update(samplingDetail);

                        qty = 0;
                    }
                }
            }

            // Any rest beyond all expected quantities is added to the first line, so the list must
            // then be non-empty. Example: lines expecting 4 and 6 with qty 12 get 4 and 6, and the
            // first line ends at 6.
            if (qty > 0)
            {
                samplingDetailList[0].SAMPLING_SKU_QTY = samplingDetailList[0].SAMPLING_SKU_QTY + qty;
            }
            // The total changes by the new sum minus the baseline: in the isSummation example the
            // lines go from 1 to 4, so TOTAL_SAMPLING_QTY rises by 3; without summation it rises
            // by 2.
            samplingContainer.TOTAL_SAMPLING_QTY = samplingContainer.TOTAL_SAMPLING_QTY
                                                   + (samplingDetailList.Where(n => "Y" != n.SAMPCONTAINER_DUDF8).ToList().Sum(d => d.SAMPLING_SKU_QTY) - originalSamplingQty);
            _sampling_container_Repository.Update(samplingContainer);
            _punitOfWork.Commit(true);
            return stockReturn;
        }

        //针对贵品的分拣数量赋值
        public string SamplingValuableSkuByLot(List<sampling_container_detail> samplingDetailList, decimal qty, bool isSummation)
        {
            // Same distribution as SamplingSkuByLot but on VALUABLE_SKU_QTY; no container total is
            // kept and SAMPCONTAINER_DUDF8 is not considered.
            string stockReturn = "";
            var loginUser = UserContext.GetLoginUser();
            if (qty < 0)
            {
                qty = 0;
            }

            if (isSummation)
            {
                //如果执行累加分拣数量的话
                var samplingQty = qty;
                // As in SamplingSkuByLot, isSummation turns qty into the new cumulative amount,
                // here over VALUABLE_SKU_QTY.
                qty = samplingQty + samplingDetailList.Sum(n => n.VALUABLE_SKU_QTY).GetValueOrDefault();
            }

            foreach (var samplingDetail in samplingDetailList)
            {
                //如果分拣数量已经分拣完的话，则赋0
                if (qty == 0 && samplingDetail.VALUABLE_SKU_QTY == 0)
                {
                    continue;
                }
                else
                {
                    if (samplingDetail.SCONTAINER_QTY <= qty)
                    {
                        samplingDetail.VALUABLE_SKU_QTY = samplingDetail.SCONTAINER_QTY;
                        samplingDetail.UPDATED_BY = loginUser.UserID; samplingDetail.UPDATED_DATE = DateTime.Now;
                        _sampling_container_DetailRepository.Update(samplingDetail);

                        qty = qty - samplingDetail.VALUABLE_SKU_QTY.Value;
                    }
                    else
                    {
                        samplingDetail.VALUABLE_SKU_QTY = qty;
                        samplingDetail.UPDATED_BY = loginUser.UserID; samplingDetail.UPDATED_DATE = DateTime.Now;
                        _sampling_container_DetailRepository.Update(samplingDetail);

                        qty = 0;
                    }
                }
            }

            if (qty > 0)
            {
                // As in SamplingSkuByLot, a remainder past every line's expected quantity goes to
                // the first line, which must exist.
                samplingDetailList[0].VALUABLE_SKU_QTY = samplingDetailList[0].VALUABLE_SKU_QTY + qty;
            }
            // Nothing else is recomputed here; the commit writes the line updates.
            _punitOfWork.Commit(true);
            return stockReturn;
        }

        // 质检分拣依据明细进行分拣,Lot依据明细数量进行分拣
        public string InsertSamplingContainerDetail(string samplingTaskId, string ownerid, string skuid, pack_detail packDetail, decimal samplingQty, string isValuable)
        {
            // The value 1 serves both as the line-number step and as PACK_QTY when no pack detail
            // is given.
            int defaultQty = 1;
            string stockReturn = string.Empty;
            var task = this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });

            if (task == null)
            {
                // Unlike most methods here, the refusals include the task id.
                return string.Format(C.R("Review_000596"), samplingTaskId); //分拣任务不存在，请检查分拣任务ID是否正确
            }
            else
            {
                // A new line can be added only while the task is in Sampling.
                if (task.STATUS != (int)SamplingContainerStatus.Sampling)
                {
                    return string.Format(C.R("Review_000597"), samplingTaskId);//分拣任务未处于分拣中状态，请重新创建任务
                }
                else
                {
                    var samplingContainer = _sampling_container_Repository.Get(p => p.SHIPPING_CONTAINER_ID == task.SHIPPING_CONTAINER_ID); //先获取当前分拣容器，验证分拣任务是否已存在当前sku的明细
                    if (samplingContainer == null)
                    {
                        return string.Format(C.R("Review_000598"), samplingTaskId); //分拣任务未获取到分拣容器
                    }

                    var maxLineId = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == samplingContainer.SAMPLING_CONTAINER_ID)
                                                                           .Max(n => n.LINE_ID);
                    //分拣明细行号
                    var lineId = maxLineId + defaultQty;

                    //获取商品档案信息，完善明细SKU名称和是否贵品字段支持
                    var m_sku = _sku_Repository.GetByID(ownerid, skuid);
                    // The SKU is read by owner and SKU id; an unknown SKU is refused before any
                    // line is built.
                    if (m_sku == null)
                    {
                        return string.Format(C.R("Review_000599"), skuid);
                    }

                    // A SKU counts as valuable when SKU_FEATURES contains the text 10. A non-empty
                    // isValuable must agree with that; an empty one accepts any SKU and records
                    // the quantity as an ordinary sampled quantity.
                    var isValuableSku = (!string.IsNullOrEmpty(m_sku.SKU_FEATURES) && m_sku.SKU_FEATURES.Contains("10")) ? "Y" : "N";
                    if (!string.IsNullOrEmpty(isValuable) && isValuable != isValuableSku)
                    {
                        var samplingTypeDesc = (isValuableSku == "Y" ? C.R("Review_000600") : C.R("Review_000601"));
                        return string.Format(C.R("Review_000602"), skuid, samplingTypeDesc); //添加商品的任务类型与选择的任务类型不一致！
                    }

                    // The new line expects nothing (SCONTAINER_QTY 0) and is flagged with
                    // SAMPCONTAINER_DUDF8 Y, which SamplingSkuByLot leaves out of container
                    // totals; a null packDetail gives an empty UOM_ID and PACK_QTY 1.
                    var samplingContainerDetail = new sampling_container_detail
                                                        {
                                                            SAMPLING_CONTAINER_ID = samplingContainer.SAMPLING_CONTAINER_ID,
                                                            OWNER_ID = ownerid,
                                                            SKU_ID = skuid,
                                                            SKU_NAME = m_sku.SKU_NAME,
                                                            UOM_ID = (packDetail == null ? "" : packDetail.UOM_ID),
                                                            PACK_ID = m_sku.PACK_ID,
                                                            PACK_QTY = (packDetail == null ? defaultQty : packDetail.PACK_QTY),
                                                            LINE_ID = lineId,
                                                            IS_VALUABLE = isValuableSku,
                                                            SCONTAINER_QTY = 0,
                                                            SAMPCONTAINER_DUDF8 = "Y"
                                                        };

                    //获取明细的配置，如果参数设置未赋值，则直接赋成分拣数量
                    if (!string.IsNullOrEmpty(isValuable) && isValuable == "Y")
                    {
                        // A valuable request puts the quantity in VALUABLE_SKU_QTY and 0 in
                        // SAMPLING_SKU_QTY; otherwise the reverse.
                        samplingContainerDetail.VALUABLE_SKU_QTY = samplingQty;
                        samplingContainerDetail.SAMPLING_SKU_QTY = 0;
                    }
                    else
                    {
                        samplingContainerDetail.SAMPLING_SKU_QTY = samplingQty;
                        samplingContainerDetail.VALUABLE_SKU_QTY = 0;
                    }

                    // CommonMethod.AutoFillModelData is used here with pubunity, where other
                    // methods call the inherited AutoFillModelData; the container's
                    // TOTAL_SAMPLING_QTY is not changed by the insert.
                    CommonMethod.AutoFillModelData(samplingContainerDetail, pubunity, true, true);
                    _sampling_container_DetailRepository.Insert(samplingContainerDetail);

                    _punitOfWork.Commit(true);
                }
            }

            return stockReturn;
        }

        //质检任务中记录SKU批次实际分拣结果
        public string SamplingSkuExceptionByLot(string samplingTaskId, string lot, string exceptionDesc, decimal qty, string actualProduceDate, string actualExpireDate)
        {
            string stockReturn = "";
            var loginUser = UserContext.GetLoginUser();

            // Requires a Sampling task and at least one line of the lot in its container; each
            // call adds one exception entry of the form description:quantity.
            var task = this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return C.R("Review_000574");
            }
            else
            {
                if (task.STATUS != (int)SamplingContainerStatus.Sampling)
                {
                    return C.R("Review_000592");
                }
                else
                {
                    var samplingContainer = _sampling_container_Repository.Get(sc => sc.SHIPPING_CONTAINER_ID == task.SHIPPING_CONTAINER_ID);
                    if (samplingContainer == null)
                    {
                        return C.R("Review_000586");
                    }
                    else
                    {
                        
                        var details = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == samplingContainer.SAMPLING_CONTAINER_ID
                                                                                            && scd.LOT == lot);
                        // Refused when no line of the container carries this lot.
                        if (details == null || details.Count == 0)
                        {
                            return C.R("Review_000603");  //当前分拣批次无对应商品明细，请检查批次号是否为空
                        }
                        
                        // Entries collect on the first line that already has a SAMPLING_RESULT;
                        // with none, the first line of the lot starts the text. Example: broken:2
                        // plus description wet and qty 1.5 gives broken:2;wet:1.5.
                        var detailsResults = details.Where(d => !String.IsNullOrEmpty(d.SAMPLING_RESULT)).ToList();
                        if (detailsResults != null && detailsResults.Count > 0)
                        {
                            // qty.ToString uses the current culture, so the decimal separator in
                            // the stored text follows it. The produce and expire date strings
                            // replace those in SAMPCONTAINER_DUDF9 and SAMPCONTAINER_DUDF10 as
                            // given, and no quantity is changed.
                            detailsResults[0].SAMPLING_RESULT = detailsResults[0].SAMPLING_RESULT + string.Format(";{0}:{1}", exceptionDesc, qty.ToString());
                            detailsResults[0].UPDATED_BY = loginUser.UserID; detailsResults[0].UPDATED_DATE = DateTime.Now;
                            detailsResults[0].SAMPCONTAINER_DUDF9 = actualProduceDate;
                            detailsResults[0].SAMPCONTAINER_DUDF10 = actualExpireDate;
                            _sampling_container_DetailRepository.Update(detailsResults[0]);
                        }
                        else
                        {
                            details[0].SAMPLING_RESULT = string.Format("{0}:{1}", exceptionDesc, qty.ToString());
                            details[0].UPDATED_BY = loginUser.UserID; details[0].UPDATED_DATE = DateTime.Now;
                            details[0].SAMPCONTAINER_DUDF9 = actualProduceDate;
                            details[0].SAMPCONTAINER_DUDF10 = actualExpireDate;
                            _sampling_container_DetailRepository.Update(details[0]);
                        }
                    }
                }
            }
            // Reached only on success, since every refusal returns before it.
            _punitOfWork.Commit(true);
            return stockReturn;
        }

        //质检任务中记录贵品SKU批次实际分拣结果
        public string SamplingValuableSkuExceptionByLot(string samplingTaskId, string lot, string exceptionDesc, decimal qty, string actualProduceDate, string actualExpireDate)
        {
            string stockReturn = "";
            var loginUser = UserContext.GetLoginUser();

            // Same as SamplingSkuExceptionByLot, limited to lines with IS_VALUABLE Y, with the
            // entries kept in SAMPCONTAINER_DUDF1 instead of SAMPLING_RESULT.
            var task = this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return C.R("Review_000574");
            }
            else
            {
                if (task.STATUS != (int)SamplingContainerStatus.Sampling)
                {
                    return C.R("Review_000592");
                }
                else
                {
                    var samplingContainer = _sampling_container_Repository.Get(sc => sc.SHIPPING_CONTAINER_ID == task.SHIPPING_CONTAINER_ID);
                    if (samplingContainer == null)
                    {
                        return C.R("Review_000586");
                    }
                    else
                    {
                        var details = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == samplingContainer.SAMPLING_CONTAINER_ID
                                                                                            && scd.LOT == lot && scd.IS_VALUABLE == "Y");
                        if (details == null || details.Count == 0)
                        {
                            return C.R("Review_000603"); //当前分拣批次无对应商品明细，请检查批次号是否为空
                        }

                        var detailsResults = details.Where(d => !String.IsNullOrEmpty(d.SAMPCONTAINER_DUDF1)).ToList();
                        if (detailsResults != null && detailsResults.Count > 0)
                        {
                            detailsResults[0].SAMPCONTAINER_DUDF1 = detailsResults[0].SAMPCONTAINER_DUDF1 + string.Format(";{0}:{1}", exceptionDesc, qty.ToString());
                            detailsResults[0].UPDATED_BY = loginUser.UserID; detailsResults[0].UPDATED_DATE = DateTime.Now;
                            detailsResults[0].SAMPCONTAINER_DUDF9 = actualProduceDate;
                            detailsResults[0].SAMPCONTAINER_DUDF10 = actualExpireDate;
                            _sampling_container_DetailRepository.Update(detailsResults[0]);
                        }
                        else
                        {
                            details[0].SAMPCONTAINER_DUDF1 = string.Format("{0}:{1}", exceptionDesc, qty.ToString());
                            details[0].UPDATED_BY = loginUser.UserID; details[0].UPDATED_DATE = DateTime.Now;
                            details[0].SAMPCONTAINER_DUDF9 = actualProduceDate;
                            details[0].SAMPCONTAINER_DUDF10 = actualExpireDate;
                            _sampling_container_DetailRepository.Update(details[0]);
                        }

                    }
                }
            }
            _punitOfWork.Commit(true);
            return stockReturn;
        }

        //获取个人分拣容器任务
        public List<SamplingContainerTaskQueryDTO> GetPersonalUnCompleteTask(int count)
        {
            // Returns the first page, of size count, of the current user's non-valuable tasks
            // whose STATUS is one of the codes 10 or 20.
            var loginUser = UserContext.GetLoginUser();
            var queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem { Field = "STATUS", Value = new string[] { "10", "20" }, Method = QueryMethod.IN });
            queryModel.Items.Add(new ConditionItem { Field = "IS_VALUABLE", Value = "N", Method = QueryMethod.EQ });
            queryModel.Items.Add(new ConditionItem { Field = "SAMPLING_BY", Value = loginUser.UserID, Method = QueryMethod.EQ });

            // With IsPaging on, CurrentPage 1 and PageSize count bound how many rows come back.
            var queryparameters = new SearchParameters
            {
                PageInfo = new PageInfo { CurrentPage = 1, IsPaging = true, PageSize = count, TotalCount = 0 },
                QueryModel = queryModel
            };
            var list = _sampling_container_taskRepository.GetByPage(queryparameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<sampling_container_task>, List<SamplingContainerTaskQueryDTO>>(list);
        }

        //获取个人分拣贵品任务
        public string GetPersonalUnCompleteValuableTask(string customerId, string shipingContainerId, out string taskId)
        {
            // Finds the valuable task on a scanned container and claims it for the current user;
            // taskId is empty on every refusal and holds the task id on success, when the return
            // value is empty.
            var loginUser = UserContext.GetLoginUser();
            //获取连接容器内的贵品任务
            var container = GetSamplingContainer(shipingContainerId);
            if (container == null)
            {
                taskId = "";
                return C.R("Review_000586");
            }
            else
            {
                // The container may be scanned by shipping or sampling id, but the task is looked
                // up by the container's SHIPPING_CONTAINER_ID.
                var task = _sampling_container_taskRepository.Get(sct => sct.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID && sct.IS_VALUABLE == "Y");
                if (task == null)
                {
                    taskId = "";
                    return C.R("Review_000604");
                }
                else
                {
                    // The task must belong to the customer the caller passes.
                    if (task.CUSTOMER_ID != customerId)
                    {
                        taskId = "";
                        return C.R("Review_000605");
                    }
                    else
                    {
                        // An empty SAMPLING_BY lets the current user take the task; another user's
                        // claim is refused with that user in the message.
                        if (!String.IsNullOrEmpty(task.SAMPLING_BY) && task.SAMPLING_BY != loginUser.UserID)
                        {
                            taskId = "";
                            return string.Format(C.R("Review_000606"), task.SAMPLING_BY);
                        }
                        else
                        {
                            // A finished valuable task cannot be taken again.
                            if (task.STATUS == (int)SamplingContainerStatus.SamplingFinished)
                            {
                                taskId = "";
                                return C.R("Review_000607");
                            }
                            else
                            {
                                // Only a Distributed task is claimed and committed; a task in any
                                // other status except SamplingFinished is handed back unchanged.
                                if (task.STATUS == (int)SamplingContainerStatus.Distributed)
                                {
                                    task.STATUS = (int)SamplingContainerStatus.Sampling;
                                    task.IS_SAMPLING_DETAIL = "Y";
                                    task.SAMPLING_BY = loginUser.UserID;
                                    task.SAMPLING_BEGIN_DATE = DateTime.Now;

                                    task.UPDATED_BY = loginUser.UserID;
                                    task.UPDATED_DATE = DateTime.Now;
                                    this._sampling_container_taskRepository.Update(task);

                                    _punitOfWork.Commit(true);
                                }
                                taskId = task.SAMPLING_TASK_ID;
                                return "";
                            }
                        }
                    }
                }
            }
        }

        //获取连接容器内所有货品及批次属性
        public List<SamplingContainerLot> GetAllSamplingContainerSkuLot(string samplingTaskId, string detailType)
        {
            List<SamplingContainerLot> samplingContainerIinfos = new List<SamplingContainerLot>();
            // Returns null for an unknown task; otherwise one row per lot, owner, SKU and SKU name
            // among the lines of the task's container.
            var task = _sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return null;
            }

            var sampliingDetails = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == task.SAMPLING_CONTAINER_ID);
            // QTY and SAMPLING_QTY below are sums of SCONTAINER_QTY and SAMPLING_SKU_QTY over each
            // group.
            var containerSkuInfos = sampliingDetails.GroupBy(g => new
            {
                g.LOT,
                g.OWNER_ID,
                g.SKU_ID,
                g.SKU_NAME,
            });

            // Each lot takes the first non-empty SAMPLING_RESULT met while grouping; later
            // differing results on the same lot are ignored.
            var lotExceptions = sampliingDetails.GroupBy(g => new { g.LOT, g.SAMPLING_RESULT });
            Dictionary<string, string> lotExceptionDic = new Dictionary<string, string>();
            foreach (var exceptionInfo in lotExceptions)
            {
                if (!string.IsNullOrEmpty(exceptionInfo.Key.LOT)
                    && !string.IsNullOrEmpty(exceptionInfo.Key.SAMPLING_RESULT)
                    && !lotExceptionDic.ContainsKey(exceptionInfo.Key.LOT))
                {
                    lotExceptionDic.Add(exceptionInfo.Key.LOT, exceptionInfo.Key.SAMPLING_RESULT);
                }
            }

            foreach (var containerSkuInfo in containerSkuInfos)
            {
                // Lot attributes are read once per group to supply produce and expire dates; a
                // missing lot attribute leaves both null.
                var lotInfo = this._lot_attribute_Repository.GetByID(new object[] { containerSkuInfo.Key.LOT });
                SamplingContainerLot containerLot = new SamplingContainerLot()
                {
                    LOT = containerSkuInfo.Key.LOT,
                    OWNER_ID = containerSkuInfo.Key.OWNER_ID,
                    SKU_ID = containerSkuInfo.Key.SKU_ID,
                    SKU_NAME = containerSkuInfo.Key.SKU_NAME,
                    SAMPLING_RESULT = !string.IsNullOrEmpty(containerSkuInfo.Key.LOT) && lotExceptionDic.ContainsKey(containerSkuInfo.Key.LOT) ? lotExceptionDic[containerSkuInfo.Key.LOT] : "",
                    QTY = containerSkuInfo.Sum(d => d.SCONTAINER_QTY),
                    SAMPLING_QTY = containerSkuInfo.Sum(d => d.SAMPLING_SKU_QTY),
                    PRODUCE_DATE = lotInfo != null ? lotInfo.PRODUCE_DATE : default(DateTime?),
                    EXPIRE_DATE = lotInfo != null ? lotInfo.EXPIRE_DATE : default(DateTime?)
                };
                samplingContainerIinfos.Add(containerLot);
            }

            // detailType 10 keeps rows with less sampled than expected, 20 keeps rows sampled to
            // or beyond the expected quantity, and any other value keeps all. Example: QTY 10 with
            // 6 sampled is in 10; 10 with 10 is in 20.
            switch (detailType)
            {
                case "10":
                    return samplingContainerIinfos.Where(l => l.QTY.GetValueOrDefault() > l.SAMPLING_QTY.GetValueOrDefault()
                              && l.QTY != null && l.SAMPLING_QTY != null).ToList();

                case "20":
                    return samplingContainerIinfos.Where(l => l.QTY.GetValueOrDefault() <= l.SAMPLING_QTY.GetValueOrDefault()
                              && l.QTY != null && l.SAMPLING_QTY != null).ToList();

                default:
                    return samplingContainerIinfos;
            }

        }

        /// <summary>
        /// Like GetAllSamplingContainerSkuLot but reads the detail view for one CASE_ID and groups
        /// by owner, SKU and SKU name without lots; returns null for an unknown task.
        /// </summary>
        public List<SamplingContainerSku> GetAllSamplingContainerSku(string samplingTaskId, string detailType, string caseId)
        {
            List<SamplingContainerSku> samplingContainerIinfos = new List<SamplingContainerSku>();
            var task = _sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return null;
            }

            // Lines are limited to the given CASE_ID within the task's container.
            var sampliingDetails = _v_sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == task.SAMPLING_CONTAINER_ID && scd.CASE_ID == caseId);
            var containerSkuInfos = sampliingDetails.GroupBy(g => new
            {
                g.OWNER_ID,
                g.SKU_ID,
                g.SKU_NAME,
            });

            // Results are keyed by SKU_ID alone; the first non-empty SAMPLING_RESULT per SKU wins,
            // even across owners.
            var samlplingResults = sampliingDetails.GroupBy(g => new { g.SKU_ID, g.SAMPLING_RESULT });
            Dictionary<string, string> samplingResult = new Dictionary<string, string>();
            foreach (var result in samlplingResults)
            {
                if (!string.IsNullOrEmpty(result.Key.SAMPLING_RESULT)
                    && !samplingResult.ContainsKey(result.Key.SKU_ID))
                {
                    samplingResult.Add(result.Key.SKU_ID, result.Key.SAMPLING_RESULT);
                }
            }

            foreach (var containerSkuInfo in containerSkuInfos)
            {
                SamplingContainerSku containerLot = new SamplingContainerSku()
                {
                    OWNER_ID = containerSkuInfo.Key.OWNER_ID,
                    SKU_ID = containerSkuInfo.Key.SKU_ID,
                    SKU_NAME = containerSkuInfo.Key.SKU_NAME,
                    SAMPLING_RESULT = samplingResult.ContainsKey(containerSkuInfo.Key.SKU_ID) ? samplingResult[containerSkuInfo.Key.SKU_ID] : "",
                    QTY = containerSkuInfo.Sum(d => d.SCONTAINER_QTY),
                    SAMPLING_QTY = containerSkuInfo.Sum(d => d.SAMPLING_SKU_QTY)
                };

                samplingContainerIinfos.Add(containerLot);
            }

            // Here 10 keeps SKUs whose sampled quantity differs from the expected one and that
            // have no result, and 20 keeps exactly the rest, so the two split the list; an
            // over-sampled SKU without a result falls in 10.
            switch (detailType)
            {
                case "10":
                    return samplingContainerIinfos.Where(l => l.QTY != l.SAMPLING_QTY && String.IsNullOrEmpty(l.SAMPLING_RESULT)).ToList();

                case "20":
                    return samplingContainerIinfos.Where(l => l.QTY == l.SAMPLING_QTY || !string.IsNullOrEmpty(l.SAMPLING_RESULT)).ToList();

                default:
                    return samplingContainerIinfos;
            }

        }

        //质检任务中记录SKU实际分拣结果
        public string SamplingSkuExceptionBySku(string samplingTaskId, string caseId, string skuId, string exceptionDesc, decimal qty, string actualProduceDate, string actualExpireDate)
        {
            string stockReturn = "";
            var loginUser = UserContext.GetLoginUser();

            // Marks every line of one SKU in one case as fully sampled and writes a result whose
            // quantity is the expected quantity in packs; the task must be in Sampling.
            var task = this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return C.R("Review_000574");
            }
            else
            {
                if (task.STATUS != (int)SamplingContainerStatus.Sampling)
                {
                    return C.R("Review_000592");
                }
                else
                {
                    var samplingContainer = _sampling_container_Repository.Get(sc => sc.SHIPPING_CONTAINER_ID == task.SHIPPING_CONTAINER_ID);
                    if (samplingContainer == null)
                    {
                         return C.R("Review_000586");
                    }
                    else
                    {
                        var details = _v_sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == samplingContainer.SAMPLING_CONTAINER_ID
                                                                                            && scd.CASE_ID == caseId && scd.SKU_ID == skuId);
                        // Refused when the case has no line for the SKU.
                        if (details == null || details.Count == 0)
                        {
                            return C.R("Review_000608");
                        }
                        
                        foreach (var detail in details)
                        {
                            // The view row only locates the line; the write goes to the
                            // sampling_container_detail row loaded by SAMPLING_CONTAINER_ID and
                            // LINE_ID.
                            var updatedetail = _sampling_container_DetailRepository.GetByID(detail.SAMPLING_CONTAINER_ID, detail.LINE_ID);
                            updatedetail.SAMPLING_SKU_QTY = updatedetail.SCONTAINER_QTY;
                            // The result text divides SCONTAINER_QTY by PACK_QTY with two
                            // decimals. Example: 24 with PACK_QTY 12 and description damaged gives
                            // damaged:2.00. Any earlier SAMPLING_RESULT is replaced, and the
                            // container total is not changed here.
                            updatedetail.SAMPLING_RESULT = string.Format("{0}:{1:0.00}", exceptionDesc, (updatedetail.SCONTAINER_QTY / updatedetail.PACK_QTY));
                            updatedetail.UPDATED_BY = loginUser.UserID; updatedetail.UPDATED_DATE = DateTime.Now;
                            updatedetail.SAMPCONTAINER_DUDF9 = actualProduceDate;
                            updatedetail.SAMPCONTAINER_DUDF10 = actualExpireDate;
                            _sampling_container_DetailRepository.Update(updatedetail);
                        }
                    }
                }
            }
            _punitOfWork.Commit(true);
            return stockReturn;
        }

        //质检任务中记录SKU实际分拣结果
        public string SamplingSkuBySku(string samplingTaskId, string caseId, string skuId, decimal qty)
        {
            string stockReturn = "";
            var loginUser = UserContext.GetLoginUser();

            // Sets every line of one SKU in one case to its full expected quantity and raises the
            // container total to match; the task must be in Sampling.
            var task = this._sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return C.R("Review_000574");
            }
            else
            {
                if (task.STATUS != (int)SamplingContainerStatus.Sampling)
                {
                    return C.R("Review_000592");
                }
                else
                {
                    var samplingContainer = _sampling_container_Repository.Get(sc => sc.SHIPPING_CONTAINER_ID == task.SHIPPING_CONTAINER_ID);
                    if (samplingContainer == null)
                    {
                        return C.R("Review_000586");
                    }
                    else
                    {
                        var details = _v_sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == samplingContainer.SAMPLING_CONTAINER_ID
                                                                                            && scd.CASE_ID == caseId && scd.SKU_ID == skuId);
                        if (details == null || details.Count == 0)
                        {
                            return C.R("Review_000609");
                        }

                        // The total is increased by the gap between the expected quantities and the
                        // quantities the view rows held when read.
                        // The lines are then set to their full expected quantity.
                        samplingContainer.TOTAL_SAMPLING_QTY = samplingContainer.TOTAL_SAMPLING_QTY + (details.Sum(d => d.SCONTAINER_QTY) - details.Sum(d => d.SAMPLING_SKU_QTY));
                        _sampling_container_Repository.Update(samplingContainer);

                        // Example: view rows expecting 10 and 5 with 4 and 5 sampled raise
                        // TOTAL_SAMPLING_QTY by 6, then both lines are set to 10 and 5.
                        foreach (var detail in details)
                        {
                            var updatedetail = _sampling_container_DetailRepository.GetByID(detail.SAMPLING_CONTAINER_ID, detail.LINE_ID);
                            updatedetail.SAMPLING_SKU_QTY = updatedetail.SCONTAINER_QTY;
                            updatedetail.UPDATED_BY = loginUser.UserID; updatedetail.UPDATED_DATE = DateTime.Now;
                            _sampling_container_DetailRepository.Update(updatedetail);
                        }
                    }
                }
            }
            _punitOfWork.Commit(true);
            return stockReturn;
        }

        //质检任务中获取当前批次分拣信息
        public List<SamplingContainerLot> GetSamplingContainerSkuLot(string samplingTaskId, string owner_id, string sku_id, bool get_valuable, bool isgrpbydate = false)
        {
            List<SamplingContainerLot> samplingContainerIinfos = new List<SamplingContainerLot>();
            Dictionary<string, string> lotExceptionDic = new Dictionary<string, string>();
            // Returns null for an unknown task; otherwise per-lot rows for one owner and SKU,
            // built either from valuable figures or from ordinary sampled figures.
            var task = _sampling_container_taskRepository.GetByID(new object[] { samplingTaskId });
            if (task == null)
            {
                return null;
            }

            //如果获取贵品批次及其他批次，需配置不同规则
            if (get_valuable)
            {
                // With get_valuable, the SKU must have 10 in SKU_FEATURES or a BusinessException
                // is thrown; the SKU must exist for this check.
                var m_sku = _sku_Repository.GetByID(owner_id, sku_id);
                var isValuableSku = (!string.IsNullOrEmpty(m_sku.SKU_FEATURES) && m_sku.SKU_FEATURES.Contains("10")) ? "Y" : "N";
                if (isValuableSku != "Y")
                {
                    throw new BusinessException(C.R("Review_000610"));
                }

                // Valuable lines of this owner and SKU only.
                var sampliingDetails = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == task.SAMPLING_CONTAINER_ID
                                                                                                    && scd.OWNER_ID == owner_id
                                                                                                     && scd.SKU_ID == sku_id && scd.IS_VALUABLE == "Y");

                var containerSkuInfos = sampliingDetails.GroupBy(g => new
                {
                    g.LOT,
                    g.OWNER_ID,
                    g.SKU_ID,
                    g.SKU_NAME,
                });


                // For valuable lines the lot text comes from SAMPCONTAINER_DUDF1 and the sampled
                // quantity from VALUABLE_SKU_QTY; the first non-empty text per lot wins.
                var lotExceptions = sampliingDetails.GroupBy(g => new { g.LOT, g.SAMPCONTAINER_DUDF1 });
                foreach (var exceptionInfo in lotExceptions)
                {
                    if (!string.IsNullOrEmpty(exceptionInfo.Key.LOT)
                        && !string.IsNullOrEmpty(exceptionInfo.Key.SAMPCONTAINER_DUDF1)
                        && !lotExceptionDic.ContainsKey(exceptionInfo.Key.LOT))
                    {
                        lotExceptionDic.Add(exceptionInfo.Key.LOT, exceptionInfo.Key.SAMPCONTAINER_DUDF1);
                    }
                }

                foreach (var containerSkuInfo in containerSkuInfos)
                {
                    var lotInfo = this._lot_attribute_Repository.GetByID(new object[] { containerSkuInfo.Key.LOT });
                    SamplingContainerLot containerLot = new SamplingContainerLot()
                    {
                        LOT = containerSkuInfo.Key.LOT,
                        OWNER_ID = containerSkuInfo.Key.OWNER_ID,
                        SKU_ID = containerSkuInfo.Key.SKU_ID,
                        SKU_NAME = containerSkuInfo.Key.SKU_NAME,
                        SAMPLING_RESULT = !string.IsNullOrEmpty(containerSkuInfo.Key.LOT) && lotExceptionDic.ContainsKey(containerSkuInfo.Key.LOT) ? lotExceptionDic[containerSkuInfo.Key.LOT] : "",
                        QTY = containerSkuInfo.Sum(d => d.SCONTAINER_QTY),
                        SAMPLING_QTY = containerSkuInfo.Sum(d => d.VALUABLE_SKU_QTY),
                        PRODUCE_DATE = lotInfo != null ? lotInfo.PRODUCE_DATE : default(DateTime?),
                        EXPIRE_DATE = lotInfo != null ? lotInfo.EXPIRE_DATE : default(DateTime?)
                    };
                    samplingContainerIinfos.Add(containerLot);
                }
            }
            else
            {
                var sampliingDetails = _sampling_container_DetailRepository.GetByQuery(scd => scd.SAMPLING_CONTAINER_ID == task.SAMPLING_CONTAINER_ID
                                                                                                    && scd.OWNER_ID == owner_id
                                                                                                     && scd.SKU_ID == sku_id);


                var containerSkuInfos = sampliingDetails.GroupBy(g => new
                {
                    g.LOT,
                    g.OWNER_ID,
                    g.SKU_ID,
                    g.SKU_NAME,
                });

                // For ordinary lines the lot text comes from SAMPLING_RESULT and the sampled
                // quantity from SAMPLING_SKU_QTY.
                var lotExceptions = sampliingDetails.GroupBy(g => new { g.LOT, g.SAMPLING_RESULT });
                foreach (var exceptionInfo in lotExceptions)
                {
                    if (!string.IsNullOrEmpty(exceptionInfo.Key.LOT)
                        && !string.IsNullOrEmpty(exceptionInfo.Key.SAMPLING_RESULT)
                        && !lotExceptionDic.ContainsKey(exceptionInfo.Key.LOT))
                    {
                        lotExceptionDic.Add(exceptionInfo.Key.LOT, exceptionInfo.Key.SAMPLING_RESULT);
                    }
                }

                foreach (var containerSkuInfo in containerSkuInfos)
                {
                    var lotInfo = this._lot_attribute_Repository.GetByID(new object[] { containerSkuInfo.Key.LOT });
                    SamplingContainerLot containerLot = new SamplingContainerLot()
                    {
                        LOT = containerSkuInfo.Key.LOT,
                        OWNER_ID = containerSkuInfo.Key.OWNER_ID,
                        SKU_ID = containerSkuInfo.Key.SKU_ID,
                        SKU_NAME = containerSkuInfo.Key.SKU_NAME,
                        SAMPLING_RESULT = !string.IsNullOrEmpty(containerSkuInfo.Key.LOT) && lotExceptionDic.ContainsKey(containerSkuInfo.Key.LOT) ? lotExceptionDic[containerSkuInfo.Key.LOT] : "",
                        QTY = containerSkuInfo.Sum(d => d.SCONTAINER_QTY),
                        SAMPLING_QTY = containerSkuInfo.Sum(d => d.SAMPLING_SKU_QTY),
                        PRODUCE_DATE = lotInfo != null ? lotInfo.PRODUCE_DATE : default(DateTime?),
                        EXPIRE_DATE = lotInfo != null ? lotInfo.EXPIRE_DATE : default(DateTime?)
                    };
                    samplingContainerIinfos.Add(containerLot);
                }
            }

            //如果需要按照日期分组获取, 需重新汇总
            if (isgrpbydate)
            {
                // With isgrpbydate, the lot rows are merged by owner, SKU, name and the date parts
                // of produce and expire dates. Convert.ToDateTime turns a null date into
                // DateTime.MinValue, so lots without attributes merge together and carry that
                // date.
                var samplingDatedDataInfos = samplingContainerIinfos.GroupBy(g => new
                {   //需额外根据日期进行分组
                    g.OWNER_ID,
                    g.SKU_ID,
                    g.SKU_NAME,
                    PRODUCE_DATE = Convert.ToDateTime(g.PRODUCE_DATE).Date,
                    EXPIRE_DATE = Convert.ToDateTime(g.EXPIRE_DATE).Date,
                });
                // The per-lot list is replaced by the merged rows, while lotExceptionDic still
                // holds per-lot texts for the result lookup.
                samplingContainerIinfos = new List<SamplingContainerLot>();
                foreach (var sampliingDatedData in samplingDatedDataInfos)
                {
                    // Example: lot L1 expecting 10 with 5 sampled and lot L2 expecting 4 with 3
                    // sampled, on the same dates, become one row with LOT L1,L2, QTY 14 and
                    // SAMPLING_QTY 8; the result text is the one recorded for the first lot of the
                    // group.
                    var data = new SamplingContainerLot()
                    {
                        //将同一日期下的Lot进行拼接展示
                        LOT = sampliingDatedData.Any(n => !string.IsNullOrEmpty(n.LOT)) ? string.Join(",", sampliingDatedData.Select(s => s.LOT)) : "",
                        OWNER_ID = sampliingDatedData.Key.OWNER_ID,
                        SKU_ID = sampliingDatedData.Key.SKU_ID,
                        SKU_NAME = sampliingDatedData.Key.SKU_NAME,

                        SAMPLING_RESULT = sampliingDatedData.Any() && !string.IsNullOrEmpty(sampliingDatedData.First().LOT) && lotExceptionDic.ContainsKey(sampliingDatedData.First().LOT) ? lotExceptionDic[sampliingDatedData.First().LOT] : "",
                        QTY = sampliingDatedData.Sum(d => d.QTY),
                        SAMPLING_QTY = sampliingDatedData.Sum(d => d.SAMPLING_QTY),
                        PRODUCE_DATE = sampliingDatedData.Key.PRODUCE_DATE,
                        EXPIRE_DATE = sampliingDatedData.Key.EXPIRE_DATE
                    };
                    samplingContainerIinfos.Add(data);
                }
            }

            return samplingContainerIinfos;
        }
        #endregion

        #region CloseTask

        /// <summary>
        /// Tries the value as a SHIPPING_CONTAINER_ID first and, when nothing matches, as a
        /// SAMPLING_CONTAINER_ID with its leading zeros removed.
        /// </summary>
        private sampling_container GetSamplingContainer(string shippingContainerIdOrsamplingContainerId)
        {
            sampling_container container = null;
            //兼容分容器扫描和分拣容器扫码
            container = _sampling_container_Repository.Get(sc => sc.SHIPPING_CONTAINER_ID == shippingContainerIdOrsamplingContainerId);
            if (container == null)
            {
                string samplingContainerId = FormatSamplingContainerId(shippingContainerIdOrsamplingContainerId);
                container = _sampling_container_Repository.Get(sc => sc.SAMPLING_CONTAINER_ID == samplingContainerId);
            }
            return container;
        }

        private string FormatSamplingContainerId(string samplingContainerId)
        {
            // The greedy 0{0,} takes every leading zero and the rest is kept. Example: 00A7
            // becomes A7, and A070 is unchanged.
            string restr = System.Text.RegularExpressions.Regex.Replace(samplingContainerId, @"^(0{0,})(.*?)$", "$2");
            return restr;
        }

        /// <summary>
        /// Must be called before the stateful commands; an unknown id leaves the field null, which
        /// CheckExist reports.
        /// </summary>
        public void Init(string samplingContainerTaskId)
        {
            task = GetTask(samplingContainerTaskId);
        }

        /// <summary>
        /// Records scanned quantities for the task. Checks run in order: task exists, container
        /// exists, container not Done and task in Distributed or Sampling, every quantity above 0,
        /// every type Normal or InternalMovement, every SKU known for its owner. Any failure throws
        /// before anything is written.
        /// </summary>
        public void ScanTaskDetails(List<SamplingContainerTaskDetailQueryDTO> details)
        {
            CheckExist();
            // The container is looked up by the task's SAMPLING_CONTAINER_ID, which
            // GetSamplingContainer first tries as a shipping id.
            container = GetSamplingContainer(task.SAMPLING_CONTAINER_ID);
            CheckContainerExist(task.SAMPLING_CONTAINER_ID);
            CheckContainerStatus(SamplingContainerStatus.Distributed, SamplingContainerStatus.Sampling);
            CheckTaskDetailQty(details);
            CheckTaskDetailType(details);
            CheckSkuExists(details);
            var mergeDetailType = SamplingTaskType.Normal.ToString();
            // Only Normal scans are merged into stored Normal rows with the same owner and SKU;
            // InternalMovement scans become new rows, one per scan, which GenerateSamplingTaskDiff
            // counts as cases.
            var skuIds = details.Where(n => n.SAMPLING_TYPE == mergeDetailType).Select(n => n.SKU_ID).ToList();
            List<sampling_container_task_detail> parttaskList = null;
            if (skuIds.Count > 0)
            {
                // Only stored Normal rows of this task for the scanned SKUs are candidates for
                // merging; the owner is matched per row below.
                parttaskList = _repository.GetByQuery<sampling_container_task_detail>(n => n.SAMPLING_TASK_ID == task.SAMPLING_TASK_ID
                                                                && skuIds.Contains(n.SKU_ID) && n.SAMPLING_TYPE == mergeDetailType);
            }
            if (parttaskList != null && parttaskList.Count > 0)
            {
                foreach (var partDetail in parttaskList)
                {
                    var partDetails = details.Where(n => n.OWNER_ID == partDetail.OWNER_ID
                                            && n.SKU_ID == partDetail.SKU_ID && n.SAMPLING_TYPE == mergeDetailType).ToList();
                    if (partDetails.Count > 0)
                    {
                        // Example: a stored Normal row for SKU S holding 3 and scans of 2 and 1
                        // for S give 6. The merged scans are then taken out of details with
                        // RemoveAll, so the insert below covers the remaining ones, and the row
                        // gets a new ROW_VERSION.
                        partDetail.SAMPLING_SKU_QTY = partDetail.SAMPLING_SKU_QTY + partDetails.Sum(n => n.SAMPLING_SKU_QTY);
                        details.RemoveAll(partDetails);

                        SetDetailTaskTS(partDetail);
                        AutoFillModelData(partDetail);
                        _repository.Update(partDetail);
                    }
                }
            }
            // Every remaining scan becomes a new row with its own GUID and ROW_VERSION.
            var list = details.Select(n => GenerateTaskDetail(n)).ToArray();
            if (list.Length > 0)
            {
                _repository.BatchInsert(list);
            }
            // Moves container and task to Sampling; if the container is already in Sampling this
            // does nothing, and the commit covers the detail writes either way.
            UpdateContainerAndTask(SamplingContainerStatus.Sampling);
            _punitOfWork.Commit(true);
        }

        /// <summary>
        /// Changes the quantity of one InternalMovement row of the task, found by GUID; the task
        /// must be in Sampling and the new quantity above 0, where null counts as 0.
        /// </summary>
        public void UpdateTaskDetailQty(string guid, decimal? samplingQty)
        {
            CheckExist();
            container = GetSamplingContainer(task.SAMPLING_CONTAINER_ID);
            CheckContainerExist(task.SAMPLING_CONTAINER_ID);
            CheckContainerStatus(SamplingContainerStatus.Sampling);
            var partDetail = GetTaskDetail(guid);
            CheckTaskDetailExist(partDetail, guid);
            CheckTaskDetailQty(samplingQty.GetValueOrDefault());
            CheckCanUpdateTaskDetailType(partDetail);
            // No status changes here; only the row's quantity, version and audit fields change.
            partDetail.SAMPLING_SKU_QTY = samplingQty;
            SetDetailTaskTS(partDetail);
            AutoFillModelData(partDetail);
            _repository.Update(partDetail);
            _punitOfWork.Commit(true);
        }

        /// <summary>
        /// Only InternalMovement rows may have their quantity edited; other types throw with the
        /// type's display name from SysCodeSetting.
        /// </summary>
        private void CheckCanUpdateTaskDetailType(sampling_container_task_detail taskDetail)
        {
            if (taskDetail.SAMPLING_TYPE != SamplingTaskType.InternalMovement.ToString())
            {
                SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.SAMPLING_CONTAINER_TASK_TYPE);
                throw new BusinessException(string.Format(C.R(
                    "Review_000611"),
                    C.R("SAMPLING_CONTAINER_ID"), task.SAMPLING_CONTAINER_ID,
                    C.R("SAMPLING_TYPE"), setting.GetDetailName(taskDetail.SAMPLING_TYPE),
                    C.R("SAMPLING_SKU_QTY")));
            }
        }

        private void CheckTaskDetailExist(sampling_container_task_detail detail, string guid)
        {
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R(
                                "Review_000612"),
                                C.R("SAMPLING_CONTAINER_ID"), task.SAMPLING_CONTAINER_ID,
                                C.R("GUID"), guid));
            }
        }

        /// <summary>
        /// The GUID must also belong to the current task, so a GUID from another task is treated as
        /// missing.
        /// </summary>
        private sampling_container_task_detail GetTaskDetail(string guid)
        {
            return _repository.Get<sampling_container_task_detail>(n => n.GUID == guid && n.SAMPLING_TASK_ID == task.SAMPLING_TASK_ID);
        }

        private void CheckTaskDiffReason(string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                throw new BusinessException(string.Format(C.R(
                                "Review_000613"),
                                C.R("SAMPLING_CONTAINER_ID"), task.SAMPLING_CONTAINER_ID));
            }
        }

        /// <summary>
        /// Searches difference rows for the current task through SearchSamplingContainerTaskDiff
        /// and throws when the search gives null.
        /// </summary>
        private void CheckHasGenerateTaskDiff()
        {
            var parameters = CommonMethod.BuildSearchParameters(1, new ConditionItem[]
            {
                new ConditionItem{Field="SAMPLING_TASK_ID", Value=task.SAMPLING_TASK_ID}
            });
            var list = this.SearchSamplingContainerTaskDiff(parameters);
            if (list == null)
            {
                throw new BusinessException(string.Format(C.R(
                                "Review_000614"),
                                C.R("SAMPLING_CONTAINER_ID"), task.SAMPLING_CONTAINER_ID));
            }
        }

        private void CheckTaskDiffExist(sampling_container_task_diff taskDiff, string guid)
        {
            if (taskDiff == null)
            {
                throw new BusinessException(string.Format(C.R(
                                "Review_000615"),
                                C.R("SAMPLING_CONTAINER_ID"), task.SAMPLING_CONTAINER_ID,
                                C.R("GUID"), guid, C.R("Review_000616")));
            }
        }

        private sampling_container_task_diff GetTaskDiff(string guid)
        {
            // As with task details, the GUID must match a difference row of the current task.
            return _repository.Get<sampling_container_task_diff>(n => n.GUID == guid && n.SAMPLING_TASK_ID == task.SAMPLING_TASK_ID);
        }

        /// <summary>
        /// Loads every owner's SKUs into the cache in one call per owner, then checks each scanned
        /// line; the first unknown owner and SKU pair throws.
        /// </summary>
        private void CheckSkuExists(List<SamplingContainerTaskDetailQueryDTO> details)
        {
            foreach (var group in details.GroupBy(n => n.OWNER_ID))
            {
                _cacheOwnerInfo.AddSkus(group.Key, group.Select(s => s.SKU_ID).ToArray());
            }

            foreach (var item in details)
            {
                var sku = _cacheOwnerInfo.GetSku(item.OWNER_ID, item.SKU_ID, false);
                if (sku == null)
                {
                    throw new BusinessException(string.Format(C.R("Review_000617"), C.R("OWNER_ID"), item.OWNER_ID,
                                  C.R("SKU_ID"), item.SKU_ID));
                }
            }
        }

        /// <summary>
        /// Rejects the first scanned line whose quantity is 0 or below.
        /// </summary>
        private void CheckTaskDetailQty(List<SamplingContainerTaskDetailQueryDTO> details)
        {
            var item = details.FirstOrDefault(n => n.SAMPLING_SKU_QTY <= 0);
            if (item != null)
            {
                throw new BusinessException(string.Format(C.R(
                                "Review_000618"),
                                C.R("SKU_ID"), item.SKU_ID,
                                C.R("SAMPLING_SKU_QTY"), item.SAMPLING_SKU_QTY));
            }
        }

        /// <summary>
        /// Rejects any quantity of 0 or below; the message shows the first such value.
        /// </summary>
        private void CheckTaskDetailQty(params decimal[] samplingQty)
        {
            var list = samplingQty.Where(n => n <= 0).ToArray();
            if (list.Length > 0)
            {
                throw new BusinessException(string.Format(C.R(
                                "Review_000619"),
                                C.R("SAMPLING_SKU_QTY"), list[0]));
            }
        }

        /// <summary>
        /// A fresh ROW_VERSION is written on every insert or update of a task-detail row in this
        /// class.
        /// </summary>
        private void SetDetailTaskTS(sampling_container_task_detail partDetail)
        {
            // 更新TS
            partDetail.ROW_VERSION = CommonMethod.GenerateUUID();
        }

        /// <summary>
        /// New rows get a new GUID and are tied to the current task's SAMPLING_TASK_ID and
        /// SAMPLING_CONTAINER_ID, whatever the DTO held.
        /// </summary>
        private sampling_container_task_detail GenerateTaskDetail(SamplingContainerTaskDetailQueryDTO n)
        {
            var partDetail = WmsAutoMapper.Mapper.Map<SamplingContainerTaskDetailQueryDTO, sampling_container_task_detail>(n);
            partDetail.GUID = CommonMethod.GenerateGUID();
            partDetail.SAMPLING_TASK_ID = task.SAMPLING_TASK_ID;
            partDetail.SAMPLING_CONTAINER_ID = task.SAMPLING_CONTAINER_ID;
            AutoFillModelData(partDetail);
            SetDetailTaskTS(partDetail);
            return partDetail;
        }

        /// <summary>
        /// Any SAMPLING_TYPE text other than the Normal and InternalMovement enum names is
        /// rejected, null included.
        /// </summary>
        private void CheckTaskDetailType(List<SamplingContainerTaskDetailQueryDTO> details)
        {
            var item = details.FirstOrDefault(n => n.SAMPLING_TYPE != SamplingTaskType.Normal.ToString()
                            && n.SAMPLING_TYPE != SamplingTaskType.InternalMovement.ToString());
            if (item != null)
            {
                throw new BusinessException(string.Format(C.R(
                                "Review_000620"),
                                C.R("SKU_ID"), item.SKU_ID,
                                C.R("SAMPLING_TYPE"), item.SAMPLING_TYPE));
            }
        }

        /// <summary>
        /// Moves container and task to the same status and stamps that status row's start time. If
        /// the container is already there the method returns at once, leaving task and status row
        /// untouched. Entering Sampling sets SAMPLING_BEGIN_DATE and IS_SAMPLING_DETAIL Y; entering
        /// SamplingFinished sets SAMPLING_END_DATE.
        /// </summary>
        private void UpdateContainerAndTask(SamplingContainerStatus status, bool isCompleted = false)
        {
            var loginUser = UserContext.GetLoginUser();
            var toStatus = status.Ordinal();
            if (container.STATUS == toStatus) { return; }
            if (status == SamplingContainerStatus.Sampling)
            {
                task.SAMPLING_BEGIN_DATE = DateTime.Now;
                task.IS_SAMPLING_DETAIL = "Y";
            }
            else if (status == SamplingContainerStatus.SamplingFinished)
            {
                task.SAMPLING_END_DATE = DateTime.Now;
            }
            container.STATUS = toStatus;
            task.STATUS = toStatus;
            // The status row is the one whose STATUS equals the target status; a missing row is
            // skipped.
            var statusTime = _sampling_container_statusRepository.Get(q => q.ORDER_ID == container.SAMPLING_CONTAINER_ID && q.STATUS == toStatus);
            if (statusTime != null)
            {
                statusTime.EXECUTE_B_DATE = DateTime.Now;
                statusTime.EXECUTE_BY = loginUser.UserID;
                statusTime.UPDATED_BY = loginUser.UserID;
                statusTime.UPDATED_DATE = DateTime.Now;
                _sampling_container_statusRepository.Update(statusTime);
            }

            // With isCompleted, as CloseTask passes it, the target row also gets an end time, set
            // after its Update call.
            if (isCompleted && statusTime != null)
            {
                statusTime.EXECUTE_E_DATE = DateTime.Now;
            }

            _sampling_container_taskRepository.Update(task);
            _sampling_container_Repository.Update(container);
        }

        /// <summary>
        /// Closes the row of the stage being left: the end time and executor are written only when
        /// no end time is recorded yet, so a second call keeps the first time.
        /// </summary>
        private void UpdateContainerStatusComplete(SamplingContainerStatus status)
        {
            var toStatus = status.Ordinal();
            var loginUser = UserContext.GetLoginUser();
            var statusTime = _sampling_container_statusRepository.Get(q => q.ORDER_ID == container.SAMPLING_CONTAINER_ID && q.STATUS == toStatus);
            if (statusTime != null)
            {
                if (!statusTime.EXECUTE_E_DATE.HasValue)
                {
                    statusTime.EXECUTE_E_DATE = DateTime.Now;
                    statusTime.EXECUTE_BY = loginUser.UserID;
                    statusTime.UPDATED_BY = loginUser.UserID;
                    statusTime.UPDATED_DATE = DateTime.Now;
                    _sampling_container_statusRepository.Update(statusTime);
                }
            }
        }

        /// <summary>
        /// The Done check reads the container's STATUS; the allowed list is matched against the
        /// task's STATUS, and the message names the container.
        /// </summary>
        private void CheckContainerStatus(params SamplingContainerStatus[] status)
        {
            if (container.STATUS == SamplingContainerStatus.Done.Ordinal())
            {
                throw new BusinessException(string.Format("{0}," + C.R("Review_000621"), task.SAMPLING_TASK_ID));
            }

            if (!status.Contains((SamplingContainerStatus)task.STATUS))
            {
                SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.SAMPLING_CONTAINER_STATUS);
                List<string> processNames = new List<string>();
                foreach (var statu in status)
                {
                    if (setting.HasProcess(statu.Ordinal()))
                    {
                        processNames.Add(setting.GetDetailName(statu.Ordinal().ToString()));
                    }
                }
                throw new BusinessException(string.Format("{1}," + C.R("Review_000622"), String.Join(",", processNames), container.SAMPLING_CONTAINER_ID));
            }
        }

        /// <summary>
        /// Throws when no container was found for the given id.
        /// </summary>
        private void CheckContainerExist(string samplingContainerId)
        {
            if (container == null)
            {
                throw new BusinessException(string.Format(C.R(
                                "Review_000623"),
                                 C.R("SAMPLING_CONTAINER_ID"), samplingContainerId));
            }
        }


        /// <summary>
        /// Throws when Init found no task.
        /// </summary>
        private void CheckExist()
        {
            if (task == null)
            {
                throw new BusinessException(C.R("Review_000574"));
            }
        }

        /// <summary>
        /// Compares the expected container lines with the scanned task-detail rows per owner and
        /// SKU and inserts one difference row per mismatch; the task must be in Sampling and
        /// statuses are not changed. With a case pack, expected lines whose SCONTAINER_QTY is a
        /// whole number of cases count as cases and the rest as pieces, while InternalMovement
        /// scans count as one case each and Normal scans as pieces.
        /// </summary>
        public void GenerateSamplingTaskDiff()
        {
            CheckExist();
            container = GetSamplingContainer(task.SAMPLING_CONTAINER_ID);
            CheckContainerExist(task.SAMPLING_CONTAINER_ID);
            CheckContainerStatus(SamplingContainerStatus.Sampling);
            // Both sides are grouped by OWNER_ID into dictionaries; an owner missing on one side
            // gets an empty list below.
            var containerDetailGroups = GetSamplingContainerDetails().GroupBy(n => n.OWNER_ID).ToDictionary(n => n.Key, n => n.ToList());
            var taskDetailGroups = GetSamplingContainerTasks().GroupBy(n => n.OWNER_ID).ToDictionary(n => n.Key, n => n.ToList());
            var cacheOwnerInfo = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<CacheOwnerInfo>(pubunity);
            #region DALMETEC
            // Owners present on either side are compared, so an owner with scans but no expected
            // lines, or the reverse, still yields differences.
            var items = containerDetailGroups.Keys.Union(taskDetailGroups.Keys);
            var skuPackService = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<ISkuPackService>(pubunity);
            List<sampling_container_task_diff> list = new List<sampling_container_task_diff>();
            differenceStateDic = new Dictionary<DifferenceStateType, Tuple<DifferenceState, DifferenceState>>
            {
                {DifferenceStateType.Case, new Tuple<DifferenceState, DifferenceState>(DifferenceState.CaseLess, DifferenceState.CaseMore)},
                {DifferenceStateType.Piece, new Tuple<DifferenceState, DifferenceState>(DifferenceState.PieceLess, DifferenceState.PieceMore)},
                {DifferenceStateType.Other, new Tuple<DifferenceState, DifferenceState>(DifferenceState.OtherLess, DifferenceState.OtherMore)}
            };
            foreach (var item in items)
            {
                // 如果明细不存在
                var containerDetails = containerDetailGroups.ContainsKey(item) ? containerDetailGroups[item] : new List<sampling_container_detail>();
                var taskDetails = taskDetailGroups.ContainsKey(item) ? taskDetailGroups[item] : new List<sampling_container_task_detail>();
                var skuIds = containerDetails.Select(n => n.SKU_ID).Distinct().Union(taskDetails.Select(n => n.SKU_ID).Distinct()).ToList();
                // SKUs from both sides are loaded into the owner cache, and their pack ids
                // registered, before any SKU is read; an unknown SKU throws.
                cacheOwnerInfo.AddSkus(item, skuIds.ToArray());
                var packIds = cacheOwnerInfo.GetSkus(item).Select(n => n.PACK_ID).ToList();
                skuPackService.Register(packIds);
                var detailGroupBySkuId = containerDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                var taskGroupBySkuId = taskDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                foreach (var subItem in skuIds)
                {
                    var sku = cacheOwnerInfo.GetSku(item, subItem, false);

                    if (sku == null)
                    {
                        throw new BusinessException(string.Format(C.R("Review_000624"), C.R("OWNER_ID"), item,
                       C.R("SKU_ID"), subItem));
                    }

                    skuPackService.Init(sku.PACK_ID);
                    var casePack = skuPackService.CasePack;
                    var currentDetails = detailGroupBySkuId.ContainsKey(subItem) ? detailGroupBySkuId[subItem] : new List<sampling_container_detail>();
                    var currentTaskDetails = taskGroupBySkuId.ContainsKey(subItem) ? taskGroupBySkuId[subItem] : new List<sampling_container_task_detail>();
                    // caseQty is the PACK_QTY of the SKU's case pack, or null when the pack has
                    // none.
                    decimal? caseQty = casePack != null ? casePack.PACK_QTY.Value : (decimal?)null;
                    List<sampling_container_detail> casePackDetails = null, pieceDetails = null;
                    List<sampling_container_task_detail> caseTasks = null, pieceTasks = null;
                    if (caseQty != null)
                    {
                        casePackDetails = new List<sampling_container_detail>();
                        pieceDetails = new List<sampling_container_detail>();
                        caseTasks = new List<sampling_container_task_detail>();
                        pieceTasks = new List<sampling_container_task_detail>();
                        foreach (var detail in currentDetails)
                        {
                            // A line counts as cases only when its expected quantity is an exact
                            // multiple of the case size; 24 with case 12 qualifies, 5 does not.
                            if (detail.SCONTAINER_QTY.GetValueOrDefault() % caseQty.GetValueOrDefault() == 0)
                            {
                                casePackDetails.Add(detail);
                            }
                            else
                            {
                                pieceDetails.Add(detail);
                            }
                        }
                        foreach (var tast in currentTaskDetails)
                        {
                            // Scans split by type, not by quantity: an InternalMovement row is one
                            // case whatever it holds.
                            if (tast.SAMPLING_TYPE == SamplingTaskType.InternalMovement.ToString())
                            {
                                caseTasks.Add(tast);
                            }
                            else
                            {
                                pieceTasks.Add(tast);
                            }
                        }
                        // Case rows are sorted largest first, so when there are more rows than
                        // expected cases the fullest ones are kept as matches.
                        caseTasks = caseTasks.OrderByDescending(n => n.SAMPLING_SKU_QTY).ToList();
                    }
                    else
                    {
                        // Without a case pack, every line and scan goes to the piece comparison.
                        casePackDetails = new List<sampling_container_detail>();
                        pieceDetails = currentDetails;
                        caseTasks = new List<sampling_container_task_detail>();
                        pieceTasks = currentTaskDetails;
                    }
                    if (casePackDetails.Count > 0 || caseTasks.Count > 0)
                    {
                        // Expected cases are the sum of whole cases in the case lines; scanned
                        // cases are the number of case rows.
                        var caseItemQty = casePackDetails.Sum(n => n.SCONTAINER_QTY / caseQty);
                        var taskItemQty = caseTasks.Count;
                        List<sampling_container_task_detail> list2 = null;
                        // In the example, 3 rows against 2 cases keeps the two 12s and turns the
                        // 10 into a case difference of 10 in the More state. With 1 row against 3
                        // cases, two Less differences of 12 each are added, carrying the first
                        // row's barcode.
                        if (caseItemQty != taskItemQty)
                        {
                            var minQty = Math.Min(caseItemQty.GetValueOrDefault(), taskItemQty);
                            // minQty equals caseItemQty only when there are at least as many rows
                            // as expected cases; the other branch keeps every row.
                            if (minQty == caseItemQty)
                            {
                                list2 = caseTasks.Take((int)minQty).ToList();
                                foreach (var t in caseTasks)
                                {
                                    if (!list2.Contains(t))
                                    {
                                        list.Add(GenerateCaseDiff(sku, t.SAMPLING_SKU_QTY.GetValueOrDefault(), 0, t));
                                    }
                                }
                            }
                            else
                            {
                                list2 = caseTasks;
                                for (decimal i = minQty; i < caseItemQty; i++)
                                {
                                    list.Add(GenerateCaseDiff(sku, 0, caseQty.GetValueOrDefault(), list2.FirstOrDefault()));
                                }
                            }
                        }
                        else
                        {
                            list2 = caseTasks;
                        }
                        // 组类型与推荐不一致生成调整差异
                        foreach (var task in list2)
                        {
                            // Inside this loop task is the task-detail row, hiding the class field
                            // that GenerateTaskDiff still reads. A kept case row not holding
                            // exactly one case gives a Piece difference between its quantity and
                            // the case size, such as 10 against 12.
                            if (task.SAMPLING_SKU_QTY != caseQty.Value)
                            {
                                list.Add(GeneratePieceDiff(sku, Enum.Parse<SamplingTaskType>(task.SAMPLING_TYPE), task.SAMPLING_SKU_QTY.GetValueOrDefault(), caseQty.Value, task));
                            }
                        }
                    }
                    if (pieceDetails.Count > 0 || pieceTasks.Count > 0)
                    {
                        // 单件类型步骤
                        var pieceItemQty = pieceDetails.Sum(n => n.SCONTAINER_QTY).GetValueOrDefault();
                        // Piece totals are compared as sums; in the example 5 expected against 4
                        // scanned gives one Other difference of 1 in the Less state.
                        var taskItemQty = pieceTasks.Sum(n => n.SAMPLING_SKU_QTY).GetValueOrDefault();
                        if (pieceItemQty != taskItemQty)
                        {
                            list.Add(GeneratePieceDiff(sku, SamplingTaskType.Normal, taskItemQty, pieceItemQty, pieceTasks.FirstOrDefault()));
                        }
                    }
                }

            }
            if (list.Count > 0)
            {
                // All differences of the run are inserted in one batch before the commit.
                _repository.BatchInsert(list.ToArray());
            }
            _punitOfWork.Commit(true);
            #endregion
        }

        /// <summary>
        /// Normal rows map to the Other states and every other type to the Piece states.
        /// </summary>
        private sampling_container_task_diff GeneratePieceDiff(sku sku, SamplingTaskType type, decimal actPieceQty, decimal orgPieceQty, sampling_container_task_detail taskDetail)
        {
            var diffType = type == SamplingTaskType.Normal ? DifferenceStateType.Other : DifferenceStateType.Piece;
            return GenerateTaskDiff(sku, type, diffType, actPieceQty, orgPieceQty, taskDetail);
        }

        /// <summary>
        /// Case differences are typed InternalMovement and use the Case states.
        /// </summary>
        private sampling_container_task_diff GenerateCaseDiff(sku sku, decimal actCaseQty, decimal orgCaseQty, sampling_container_task_detail taskDetail)
        {
            return GenerateTaskDiff(sku, SamplingTaskType.InternalMovement, DifferenceStateType.Case, actCaseQty, orgCaseQty, taskDetail);
        }

        /// <summary>
        /// actQty is the scanned side and orgQty the expected side; the row stores their absolute
        /// difference and More or Less by which is larger. The barcode comes from the task-detail
        /// row when one is given.
        /// </summary>
        private sampling_container_task_diff GenerateTaskDiff(sku sku, SamplingTaskType type, DifferenceStateType diffStatus,
          decimal actQty, decimal orgQty, sampling_container_task_detail taskDetail)
        {
            var taskDiff = new sampling_container_task_diff()
            {
                GUID = CommonMethod.GenerateGUID(),
                SAMPLING_TASK_ID = task.SAMPLING_TASK_ID,
                SAMPLING_CONTAINER_ID = task.SAMPLING_CONTAINER_ID,
                SAMPLING_TYPE = type.ToString(),
                SAMPLING_DIFF_QTY = GetDiffQty(actQty, orgQty),
                SAMPLING_DIFF_STATUS = (IsDiffMore(actQty, orgQty) ? differenceStateDic[diffStatus].Item2 : differenceStateDic[diffStatus].Item1).ToString(),
                OWNER_ID = sku.OWNER_ID,
                SKU_ID = sku.SKU_ID,
                SKU_NAME = sku.SKU_NAME,
                SKU_BARCODE = taskDetail == null ? string.Empty : taskDetail.SKU_BARCODE
            };
            AutoFillModelData(taskDiff);
            return taskDiff;
        }

        /// <summary>
        /// Equal quantities count as not more, so they map to the Less state.
        /// </summary>
        private bool IsDiffMore(decimal actQty, decimal orgQty)
        {
            return actQty > orgQty;
        }

        /// <summary>
        /// Example: 10 scanned against 12 expected gives 2.
        /// </summary>
        private decimal GetDiffQty(decimal actQty, decimal orgQty)
        {
            return Math.Abs(actQty - orgQty);
        }

        /// <summary>
        /// All task-detail rows of the current task, scans of every type.
        /// </summary>
        private List<sampling_container_task_detail> GetSamplingContainerTasks()
        {
            return _repository.GetByQuery<sampling_container_task_detail>(n => n.SAMPLING_TASK_ID == task.SAMPLING_TASK_ID);
        }

        /// <summary>
        /// All expected lines of the current task's container.
        /// </summary>
        private List<sampling_container_detail> GetSamplingContainerDetails()
        {
            return _repository.GetByQuery<sampling_container_detail>(n => n.SAMPLING_CONTAINER_ID == task.SAMPLING_CONTAINER_ID);
        }

        /// <summary>
        /// Reads task-detail rows by an explicit id and does not need Init.
        /// </summary>
        public List<sampling_container_task_detail> GetSamplingContainerTaskDetails(string samplingTaskId)
        {
            return _repository.GetByQuery<sampling_container_task_detail>(n => n.SAMPLING_TASK_ID == samplingTaskId);
        }

        /// <summary>
        /// Ends sampling: the task must be in Sampling; the Sampling status row gets its end time,
        /// then container and task move to SamplingFinished with that row started.
        /// </summary>
        public void CompleteTask()
        {
            CheckExist();
            container = GetSamplingContainer(task.SAMPLING_CONTAINER_ID);
            CheckContainerExist(task.SAMPLING_CONTAINER_ID);
            CheckContainerStatus(SamplingContainerStatus.Sampling);
            UpdateContainerStatusComplete(SamplingContainerStatus.Sampling);
            UpdateContainerAndTask(SamplingContainerStatus.SamplingFinished);
            _punitOfWork.Commit(true);
        }
        /// <summary>
        /// Paged search over task-detail rows with the caller's SearchParameters.
        /// </summary>
        public List<sampling_container_task_detail> SearchSamplingContainerTaskDetail(SearchParameters search)
        {
            return _repository.GetByPage<sampling_container_task_detail>(search).ToList();
        }

        public List<sampling_container_task_diff> SearchSamplingContainerTaskDiff(SearchParameters search)
        {
            return _repository.GetByPage<sampling_container_task_diff>(search).ToList();
        }

        /// <summary>
        /// Records a reason on one difference row; the task must be in SamplingFinished, the GUID
        /// must belong to it and the reason must not be empty.
        /// </summary>
        public void LogTaskDetailReason(string guid, string reason)
        {
            CheckExist();
            container = GetSamplingContainer(task.SAMPLING_CONTAINER_ID);
            CheckContainerExist(task.SAMPLING_CONTAINER_ID);
            CheckContainerStatus(SamplingContainerStatus.SamplingFinished);
            var taskDiff = GetTaskDiff(guid);
            CheckTaskDiffExist(taskDiff, guid);
            CheckTaskDiffReason(reason);
            taskDiff.SAMPLING_DIFF_REASON = reason;
            AutoFillModelData(taskDiff);
            _repository.Update(taskDiff);
            _punitOfWork.Commit(true);
        }

        /// <summary>
        /// Closes a SamplingFinished task: the SamplingFinished row gets its end time, then
        /// container and task move to Done, whose status row, if present, gets both start and end
        /// times.
        /// </summary>
        public void CloseTask()
        {
            CheckExist();
            container = GetSamplingContainer(task.SAMPLING_CONTAINER_ID);
            CheckContainerExist(task.SAMPLING_CONTAINER_ID);
            CheckContainerStatus(SamplingContainerStatus.SamplingFinished);
            UpdateContainerStatusComplete(SamplingContainerStatus.SamplingFinished);
            UpdateContainerAndTask(SamplingContainerStatus.Done, true);
            _punitOfWork.Commit(true);
        }
        #endregion

        /// <summary>
        /// 生成抽检任务号
        /// </summary>
        private string GenerateId()
        {
            // The next task number comes from the number sequence keyed SAMPLING_CONTAINER_TASK.
            return NextNumGenService.GetInstance().GenNextNumStr("SAMPLING_CONTAINER_TASK");
        }
    }
}
