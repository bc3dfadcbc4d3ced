/*
 * Reads, saves and cancels sampling-container data for warehouse review through several entity
 * repositories that all share one injected unit of work, which is committed after each write.
 * Query methods page through a repository with the caller's SearchParameters and map the rows to
 * DTOs with WmsAutoMapper. Save methods either map a DTO onto a loaded row or build a new row,
 * stamp it and commit. Task creation either draws containers at random from a view, spread over
 * customers and minus those already holding open tasks, or builds one task per given container.
 * The two cancel methods first check the container, task and detail rows, then reset detail
 * quantities and roll the container, its status history and its task back inside an explicit
 * database transaction, while BuildSamplingContainerDetail only rewrites difference notes on DTOs
 * in memory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using Autofac.Features.Indexed;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CacheEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Utility;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

using SCM.WMS7.OuterService.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;

using SCM.WMS7.Model.LogModels;
using Newtonsoft.Json;
using Quantum.Framework.Cache;

namespace SCM.WMS7.Service.Review
{
    public partial class SamplingContainerService : BaseService, ISamplingContainerService
    {
        /// <summary>
        /// Each repository serves one table or view of the sampling workflow; v_sampling_container
        /// is used only as the candidate source for RandomGenerateSamplingTask.
        /// </summary>
        private readonly CrudRepository<sampling_container> _sampling_container_Repository;

        private readonly CrudRepository<v_sampling_container> _v_sampling_container_Repository;

        private readonly CrudRepository<sampling_container_detail> _sampling_container_DetailRepository;

        private readonly CrudRepository<sampling_container_task> _sampling_container_taskRepository;

        private readonly CrudRepository<sampling_container_status> _sampling_container_statusRepository;

        private readonly CrudRepository<sampling_container_task_diff> _sampling_container_task_diffRepository;

        private readonly CrudRepository<sampling_container_task_detail> _sampling_container_task_detailRepository;

        /// <summary>
        /// Shared by every write path: saves, task generation and cancels end with its Commit, and
        /// the cancel methods open their database transaction on its DataContext.
        /// </summary>
        private UnitOfWork<scmwmsContext> _punitOfWork;
        private IWmsWorkContext pubunity;


        public SamplingContainerService(CrudRepository<sampling_container> sampling_container_Repository,
            CrudRepository<v_sampling_container> v_sampling_container_Repository,
            CrudRepository<sampling_container_detail> sampling_container_DetailRepository,
            CrudRepository<sampling_container_task> sampling_container_taskRepository,
            CrudRepository<sampling_container_status> sampling_container_statusRepository,
            CrudRepository<sampling_container_task_diff> sampling_container_task_diffRepository,
            CrudRepository<sampling_container_task_detail> sampling_container_task_detailRepository,
            UnitOfWork<scmwmsContext> punitOfWork,IWmsWorkContext _pubunity)
        {
            // Only stores the injected dependencies; nothing is loaded or checked here.
            _sampling_container_Repository = sampling_container_Repository;
            _sampling_container_DetailRepository = sampling_container_DetailRepository;
            _sampling_container_taskRepository = sampling_container_taskRepository;
            _v_sampling_container_Repository = v_sampling_container_Repository;
            _sampling_container_statusRepository = sampling_container_statusRepository;
            _sampling_container_task_diffRepository = sampling_container_task_diffRepository;
            _sampling_container_task_detailRepository = sampling_container_task_detailRepository;
            _punitOfWork = punitOfWork;
            pubunity = _pubunity;
        }

        /// <summary>
        /// 条件查询对象
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<SamplingContainerQueryDTO> SearchSamplingContainer(SearchParameters queryparameters)
        {
            // ToList materializes the page returned by GetByPage before mapping, so an empty
            // result maps to an empty list.
            var list = _sampling_container_Repository.GetByPage(queryparameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<sampling_container>, List<SamplingContainerQueryDTO>>(list);
        }

        /// <summary>
        /// 条件查询抽检容器明细对象
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<SamplingContainerDetailQueryDTO> SearchSamplingContainerDetail(SearchParameters queryparameters)
        {
            // Same pattern as the container search, over detail rows.
            var list = _sampling_container_DetailRepository.GetByPage(queryparameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<sampling_container_detail>, List<SamplingContainerDetailQueryDTO>>(list);
        }



        /// <summary>
        /// 根据容器Id获取抽检容器
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <returns></returns>
        public SamplingContainerEditDTO GetSamplingContainerByContainerId(string shippingContainerId)
        {
            // Looks up by shipping container id rather than by the sampling container key; when
            // several rows match, only the first in the returned order is mapped, and no match
            // returns null rather than throwing.
            var samplingContainerList
                = _sampling_container_Repository.GetByQuery(sc => sc.SHIPPING_CONTAINER_ID == shippingContainerId);
            if (samplingContainerList != null && samplingContainerList.Count > 0)
            {
                return WmsAutoMapper.Mapper.Map<sampling_container, SamplingContainerEditDTO>(samplingContainerList[0]);
            }
            return null;
        }

        /// <summary>
        /// 保存抽检任务
        /// </summary>
        /// <param name="samplingContainer"></param>
        /// <returns></returns>
        public bool SaveSamplingContainerTask(SamplingContainerTaskEditDTO samplingContainer)
        {
            var user = UserContext.GetLoginUser();
            // The DTO's SAMPLING_CONTAINER_ID picks the path: a non-empty id updates that existing
            // container row, while null or empty creates a new one with a freshly generated id.
            // Both paths write the sampling_container table.
            if (!string.IsNullOrEmpty(samplingContainer.SAMPLING_CONTAINER_ID))
            {
                var currentSamplingContainer = _sampling_container_Repository.GetByID(samplingContainer.SAMPLING_CONTAINER_ID);
                // Mapping onto the loaded entity overwrites its mapped fields with the DTO's
                // values; the update stamp is then set by hand.
                WmsAutoMapper.Mapper.Map(samplingContainer, currentSamplingContainer);
                currentSamplingContainer.UPDATED_BY = user.UserID;
                currentSamplingContainer.UPDATED_DATE = System.DateTime.Now;
                _sampling_container_Repository.Update(currentSamplingContainer);
            }
            else
            {
                // The generated id is written back into the DTO before mapping, so the new row and
                // the caller's DTO carry the same key.
                samplingContainer.SAMPLING_CONTAINER_ID = GenerateId();
                var newSamplingContainer = new sampling_container();
                WmsAutoMapper.Mapper.Map(samplingContainer, newSamplingContainer);
                // The new row goes through BaseService's AutoFillModelData before insert, while
                // the update branch sets UPDATED_BY and UPDATED_DATE itself.
                AutoFillModelData(newSamplingContainer);
                _sampling_container_Repository.Insert(newSamplingContainer);
            }
            // One commit covers either branch, and the method returns true whenever no exception
            // is thrown.
            _punitOfWork.Commit();
            return true;
        }

        /// <summary>
        /// 保存抽检容器明细
        /// </summary>
        /// <param name="samplingContainerDetail"></param>
        /// <returns></returns>
        public bool SaveSamplingContainerDetail(SamplingContainerDetailEditDTO samplingContainerDetail)
        {
            const int startLine = 1;

            // A detail line cannot be saved without its parent container id, so the call is
            // rejected before any lookup or user read.
            if (string.IsNullOrEmpty(samplingContainerDetail.SAMPLING_CONTAINER_ID))
            {
                throw new BusinessException(C.R("Review_000570"));
            }

            var user = UserContext.GetLoginUser();

            // A LINE_ID above zero means the line already exists, and it is loaded by the
            // composite key of container id and line id; any LINE_ID not above zero falls to the
            // insert branch.
            if (samplingContainerDetail.LINE_ID > 0)
            {
                var currentSamplingContainer =
                    _sampling_container_DetailRepository.GetByID(samplingContainerDetail.SAMPLING_CONTAINER_ID,
                        samplingContainerDetail.LINE_ID);
                WmsAutoMapper.Mapper.Map(samplingContainerDetail, currentSamplingContainer);
                currentSamplingContainer.UPDATED_BY = user.UserID;
                currentSamplingContainer.UPDATED_DATE = System.DateTime.Now;
                _sampling_container_DetailRepository.Update(currentSamplingContainer);
            }
            else
            {
                var samplingContainerDetailList =
                    _sampling_container_DetailRepository.GetByQuery(n =>
                        n.SAMPLING_CONTAINER_ID == samplingContainerDetail.SAMPLING_CONTAINER_ID);
                samplingContainerDetail.LINE_ID = (samplingContainerDetailList.Max(n => n.LINE_ID) ?? 0) + startLine;
                var newSamplingContainer = new sampling_container_detail();
                WmsAutoMapper.Mapper.Map(samplingContainerDetail, newSamplingContainer);
                AutoFillModelData(newSamplingContainer);
                _sampling_container_DetailRepository.Insert(newSamplingContainer);
            }
            _punitOfWork.Commit();
            return true;
        }

        /// <summary>
        /// 随机生成抽检容器
        /// </summary>
        /// <param name="randomCount"></param>
        /// <param name="sysSettingDateTimeRange"></param>
        /// <returns></returns>
        public List<SamplingContainerTaskQueryDTO> RandomGenerateSamplingTask(int randomCount, Tuple<DateTime, DateTime> sysSettingDateTimeRange)
        {
            var user = UserContext.GetLoginUser();

            var newSamplingContainerTaskList = new List<sampling_container_task>();
            //获取所有满足随机抽检条件的容器
            var ls = new QueryModel();
            // Candidates must meet all three conditions at once: view status 10, IS_SAMPLED 'Y'
            // and CONTAINER_BINDING_TYPE 'N'.
            ls.Items.Add(new ConditionItem { Field = "STATUS", Method = QueryMethod.EqualTo, Value = 10 });
            ls.Items.Add(new ConditionItem { Field = "IS_SAMPLED", Method = QueryMethod.EqualTo, Value = "Y" });
            ls.Items.Add(new ConditionItem { Field = "CONTAINER_BINDING_TYPE", Method = QueryMethod.EqualTo, Value = "N" });
            // With a configured range both bounds are exclusive: Item1 is the lower bound and
            // Item2 the upper, so a container created exactly at either bound is left out.
            if (sysSettingDateTimeRange != null)
            {
                ls.Items.Add(new ConditionItem { Field = "CREATED_DATE", Method = QueryMethod.LessThan, Value = sysSettingDateTimeRange.Item2 });
                ls.Items.Add(new ConditionItem { Field = "CREATED_DATE", Method = QueryMethod.GreaterThan, Value = sysSettingDateTimeRange.Item1 });
            }
            else
            {
                // Without a range, only containers created from midnight of the server's current
                // day onward qualify.
                ls.Items.Add(new ConditionItem { Field = "CREATED_DATE", Method = QueryMethod.GreaterThanOrEqualTo, Value = DateTime.Now.Date });
            }
            var samplingContainers = _v_sampling_container_Repository.GetByPage(new SearchParameters
            {
                QueryModel = ls,
            });
            //根据客户分组，便于按照比例随机抽取
            var customerSamplingContainer
                = samplingContainers.GroupBy(samplingContainers => samplingContainers.CUSTOMER_ID)
                    .Select(customerSamplingContainer => new { CustomerID = customerSamplingContainer.Key, CustomerNameList = customerSamplingContainer.Select(c => c.CUSTOMER_NAME).ToList() })
                    .ToDictionary(c => c.CustomerID, c => c.CustomerNameList);
            // customerSamplingContainer maps each CUSTOMER_ID to the CUSTOMER_NAME values of that
            // customer's candidate rows, one entry per row, in the order the view returned them.
            // With no candidates at all, nothing is generated and an empty list is returned.
            if (customerSamplingContainer.Count > 0)
            {
                //获取已经生成的客户抽检容器任务
                var customerSamplingContainerTask
                    = _sampling_container_taskRepository.GetQueryableByQuery(
                            c => c.STATUS == 10 && c.IS_VALUABLE == "N")
                        .GroupBy(samplingContainerTask => samplingContainerTask.CUSTOMER_ID)
                        .Select(
                            customerSamplingContainerTask => new
                            {
                                CustomerID = customerSamplingContainerTask.Key,
                                Count = customerSamplingContainerTask.Count()
                            })
                        .ToDictionary(c => c.CustomerID, c => c.Count);
                //需要排除已经生成的任务容器，根据客户分组
                List<Tuple<string, string>> effectiveContainerList = new List<Tuple<string, string>>();
                // The surviving entries of every customer are flattened into one list of (customer
                // id, name) pairs, so the random draw below works across all customers together.
                foreach (var customerId in customerSamplingContainer.Keys)
                {
                    var containerList = customerSamplingContainer[customerId];
                    if (customerSamplingContainerTask.ContainsKey(customerId))
                    {
                        // Open tasks per customer (status 10, not valuable) are counted, and that
                        // many entries are dropped from the front of that customer's list. A
                        // customer with 5 candidate rows and 2 open tasks keeps the last 3, while
                        // one with 2 rows and 3 tasks keeps none and adds nothing.
                        containerList = customerSamplingContainer[customerId].Skip(customerSamplingContainerTask[customerId]).ToList();
                    }
                    if (containerList.Count > 0)
                    {
                        containerList.ForEach(c => effectiveContainerList.Add(new Tuple<string, string>(customerId, c)));
                    }
                }
                if (effectiveContainerList.Count > 0)
                {
                    //可抽检容器数大于随机抽检数时随机抽取，否则全部抽取
                    if (effectiveContainerList.Count > randomCount)
                    {
                        // Draws without replacement: each pick takes a random index and removes
                        // that pair, so a pair is never picked twice. With 7 pairs and randomCount
                        // 3 the loop runs three times. A randomCount of zero or less leaves the
                        // selection empty. When there are no more pairs than randomCount, this
                        // block is skipped and every pair is kept.
                        var tempList = new List<Tuple<string, string>>();
                        var random = new Random();
                        while (tempList.Count < randomCount)
                        {
                            if (effectiveContainerList.Count == 0)
                            {
                                break;
                            }
                            var samplingContainer = effectiveContainerList[random.Next(effectiveContainerList.Count)];
                            tempList.Add(samplingContainer);
                            // List.Remove drops the first pair equal to the picked one, and Tuple
                            // compares by value, so identical pairs are interchangeable here and
                            // the count still falls by one.
                            effectiveContainerList.Remove(samplingContainer);
                        }
                        effectiveContainerList = tempList;

                    }
                    if (effectiveContainerList.Count > 0)
                    {
                        // One task per selected pair: the pair's first item fills CUSTOMER_ID and
                        // the second fills CUSTOMER_NAME. SAMPLING_CONTAINER_ID and
                        // SHIPPING_CONTAINER_ID are not set here, unlike in CreateTask.
                        foreach (var container in effectiveContainerList)
                        {
                            //生成抽检任务
                            var samplingTask = new sampling_container_task
                            {
                                SAMPLING_TASK_ID = GenerateTaskId(),
                                STATUS = 10,
                                CUSTOMER_ID = container.Item1,
                                CUSTOMER_NAME = container.Item2,
                                SAMPLING_BY = user.UserID,
                                IS_VALUABLE = "N",
                                IS_SAMPLING_DETAIL = "N",
                                    CREATED_BY = user.UserID,
                                    CREATED_DATE = System.DateTime.Now,
                                    UPDATED_BY = user.UserID,
                                    UPDATED_DATE = System.DateTime.Now
                            };
                            // AutoFillModelData runs after the explicit CREATED and UPDATED values
                            // have been set in the initializer.
                            AutoFillModelData(samplingTask);
                            _sampling_container_taskRepository.Insert(samplingTask);
                            newSamplingContainerTaskList.Add(samplingTask);
                        }
                        // All new tasks are inserted first and then saved by a single commit;
                        // nothing is committed when no pair was selected.
                        _punitOfWork.Commit();
                    }
                }
            }

            // Returns only the tasks created by this call, mapped to query DTOs, or an empty list
            // when no candidate survived.
            return WmsAutoMapper.Mapper.Map<List<sampling_container_task>, List<SamplingContainerTaskQueryDTO>>(newSamplingContainerTaskList);
        }

        //取消普通抽检
        public void CancelGeneralSampling(string samplingContainerId, List<decimal> lineids)
        {
            //处理sampling_container表
            var samplingContainer = _sampling_container_Repository.GetByID(samplingContainerId);
            //检查筐状态
            checkSamplingContainerStatus(samplingContainer);

            //处理task表
            var samplingContainerTask =
                _sampling_container_taskRepository.Get(n =>
                    samplingContainerId.Equals(n.SAMPLING_CONTAINER_ID) && n.IS_VALUABLE == "N");
            //检查抽检任务状态
            checkTaskStatus(samplingContainerTask);

            //处理detail表
            var samplingContainerDetails = _sampling_container_DetailRepository.GetByQuery(
                        n => samplingContainerId.Equals(n.SAMPLING_CONTAINER_ID) && lineids.Contains(n.LINE_ID.Value)
                );

            // All checks run before the transaction opens: the container must exist, its
            // non-valuable task must exist with status 20 or 30, and the detail rows are those of
            // this container whose LINE_ID is in lineids. A lineid with no matching row is
            // ignored. An empty lineids list selects no rows, yet the container, status rows and
            // task are still updated below.
            using var transaction = _punitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                //处理sampling_container表
                foreach (var samplingContainerDetail in samplingContainerDetails)
                {
                    // Each cancelled line's SAMPLING_SKU_QTY is taken off the container's
                    // TOTAL_SAMPLING_QTY through CommonMethod.GetDecReduce before the line's own
                    // quantity is zeroed; zeroing first would leave nothing to take off.
                    samplingContainer.TOTAL_SAMPLING_QTY = SCM.WMS7.Service.Common.CommonMethod.GetDecReduce(samplingContainer.TOTAL_SAMPLING_QTY, samplingContainerDetail.SAMPLING_SKU_QTY);
                    samplingContainerDetail.SAMPLING_SKU_QTY = 0;
                    samplingContainerDetail.SAMPLING_RESULT = "";
                    //清0时清除差异信息
                    samplingContainerDetail.SAMPCONTAINER_DUDF9 = string.Empty;
                    samplingContainerDetail.SAMPCONTAINER_DUDF10 = string.Empty;
                    AutoFillModelData(samplingContainerDetail);
                }

                // The remaining total after the loop picks the rollback target. A
                // TOTAL_SAMPLING_QTY above zero keeps the container in Sampling, and any other
                // value returns it to AlreadyTaskGenerated: a total ending at 5 gives Sampling,
                // and one ending at 0 gives AlreadyTaskGenerated.
                int status = EnumExtensions.Ordinal(SamplingContainerStatus.AlreadyTaskGenerated);
                if (samplingContainer.TOTAL_SAMPLING_QTY > 0)
                {
                    status = EnumExtensions.Ordinal(SamplingContainerStatus.Sampling);
                }
                
                samplingContainer.STATUS = status;
                AutoFillModelData(samplingContainer);
                //更新status表
                var containerStatusList = _sampling_container_statusRepository.GetByQuery(q => q.ORDER_ID == samplingContainer.SAMPLING_CONTAINER_ID);
                // The status history rows are those whose ORDER_ID equals the sampling container
                // id. UpdateSamplingContainerStatus throws when none of them carries the target
                // status, which lands in the catch below. It also commits by itself, before the
                // task row is changed.
                UpdateSamplingContainerStatus(containerStatusList, status, true);
                //处理task表
                samplingContainerTask.STATUS = status;
                samplingContainerTask.SAMPLING_END_DATE = DateTime.Now;

                //保存数据
                _punitOfWork.Commit();
                // The transaction commit comes after the unit-of-work commit, and the using
                // declaration disposes the transaction when the method leaves.
                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction.Rollback();
                // Rollback runs before rethrowing. Every failure inside the try, including the
                // BusinessException from UpdateSamplingContainerStatus, reaches the caller as a
                // new BusinessException built from resource Review_000572 and the JSON of the
                // original exception. Failures in the checks before the try are not wrapped.
                throw new BusinessException(string.Format(C.R("Review_000572"),e.JsonSerializer()));
            }
        }

        //取消贵重物品抽检
        public void CancelValuableSampling(string samplingContainerId, List<decimal> lineids)
        {
            //处理sampling_container表
            var samplingContainer = _sampling_container_Repository.GetByID(samplingContainerId);
            //检查筐状态
            checkSamplingContainerStatus(samplingContainer);

            //处理task表
            var samplingContainerTask =
                _sampling_container_taskRepository.Get(n =>
                    samplingContainerId.Equals(n.SAMPLING_CONTAINER_ID) && n.IS_VALUABLE == "Y");
            //检查抽检任务状态
            checkTaskStatus(samplingContainerTask);

            //处理detail表
            var samplingContainerDetails = _sampling_container_DetailRepository.GetByQuery(
                        n => samplingContainerId.Equals(n.SAMPLING_CONTAINER_ID) && lineids.Contains(n.LINE_ID.Value)
                );
            //检查数据是否为valuable
            checkValuable(samplingContainerDetails, "Y");

            //更新开始
            using var transaction = _punitOfWork.DataContext.Database.BeginTransaction();
            // Follows CancelGeneralSampling for the valuable task (IS_VALUABLE 'Y'), with one
            // extra gate checked above: every selected detail row must be marked 'Y'. Unlike the
            // general cancel, TOTAL_SAMPLING_QTY is not recalculated, and the target status is
            // always Sampling whatever quantities remain.
            try
            {
                //更新底层
                foreach (var samplingContainerDetail in samplingContainerDetails)
                {
                    // Valuable quantities and notes are kept in VALUABLE_SKU_QTY and
                    // SAMPCONTAINER_DUDF1, the fields BuildSamplingContainerDetail reads when
                    // isValuable is 'Y'. SAMPLING_SKU_QTY and SAMPLING_RESULT are left untouched
                    // here.
                    samplingContainerDetail.VALUABLE_SKU_QTY = 0;
                    samplingContainerDetail.SAMPCONTAINER_DUDF1 = "";
                    //清0时清除差异信息
                    samplingContainerDetail.SAMPCONTAINER_DUDF9 = string.Empty;
                    samplingContainerDetail.SAMPCONTAINER_DUDF10 = string.Empty;
                    AutoFillModelData(samplingContainerDetail);
                }
                //更新上层
                //处理sampling_container表
                samplingContainer.STATUS = (int)SamplingContainerStatus.Sampling;
                AutoFillModelData(samplingContainer);
                //处理status表
                var containerStatusList = _sampling_container_statusRepository.GetByQuery(q => q.ORDER_ID == samplingContainer.SAMPLING_CONTAINER_ID);
                // Cancel mode: the Sampling status row keeps its dates, every later status row has
                // its execution dates cleared, and this call commits.
                UpdateSamplingContainerStatus(containerStatusList, (int)SamplingContainerStatus.Sampling, true);

                //处理task表
                samplingContainerTask.STATUS = (int)SamplingContainerStatus.Sampling;
                samplingContainerTask.SAMPLING_END_DATE = DateTime.Now;


                //保存数据
                _punitOfWork.Commit();
                // As in the general cancel, the transaction commit follows the unit-of-work
                // commit, and failures inside the try are rolled back and rewrapped.
                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction.Rollback();
                throw new BusinessException(string.Format(C.R("Review_000572"), e.JsonSerializer()));
            }
        }
        //检查货筐状态
        private void checkSamplingContainerStatus(sampling_container samplingContainer)
        {
            // Only a missing container is rejected; its STATUS is not examined.
            if (samplingContainer == null)
            {
                throw new BusinessException(C.R("Review_000573"));
            }
        }

        //检查抽检任务状态
        private void checkTaskStatus(sampling_container_task samplingContainerTask)
        {
            // Only tasks in status 20 or 30 pass. A null task, status 10 and any other value each
            // throw, and status 10 gets its own message.
            if (samplingContainerTask == null)
            {
                throw new BusinessException(C.R("Review_000574"));
            }
            if (samplingContainerTask.STATUS == 10)
            {
                throw new BusinessException(C.R("Review_000575"));
            }
            else if (samplingContainerTask.STATUS != 20 && samplingContainerTask.STATUS != 30)
            {
                throw new BusinessException(C.R("Review_000576"));
            }
        }

        //检查数据是否是isValuable
        private void checkValuable(List<sampling_container_detail> samplingContainerDetail, string isValuable)
        {
            // Blank markers are checked before the value comparison, so a row with a null
            // IS_VALUABLE reports the missing-flag message rather than the mismatch. An empty list
            // passes both checks.
            if (samplingContainerDetail.Any(n => string.IsNullOrEmpty(n.IS_VALUABLE)))
            {
                throw new BusinessException(C.R("Review_000577"));
            }
            if (samplingContainerDetail.Any(n => n.IS_VALUABLE != isValuable))
            {
                // The expected kind chooses which resource text is put into the mismatch message.
                string valuableType = isValuable == "Y" ? C.R("Review_000578") : C.R("Review_000579");
                throw new BusinessException(string.Format(C.R("Review_000580"), valuableType));
            }
        }

        /// <summary>
        /// 更新货筐状态，取消操作直接设为当前状态，正常操作需要更新前状态结束时间
        /// </summary>
        /// <param name="statusList">筐状态集合</param>
        /// <param name="status">筐状态</param>
        /// <param name="isCancel">是否取消操作</param>
        /// <returns></returns>
        private void UpdateSamplingContainerStatus(List<sampling_container_status> statusList, int status,
            bool isCancel)
        {
            // Both modes need a status row whose STATUS equals the target and throw otherwise. The
            // list is searched in memory, and the first match is used if several exist. The two
            // cancel methods above pass true.
            if (isCancel)
            {
                var currentStatus = statusList.FirstOrDefault(n => n.STATUS == status);
                if (currentStatus == null)
                {
                    throw new BusinessException(C.R("Review_000581"));
                }
                AutoFillModelData(currentStatus);
                //取消动作的抽检状态及之后状态清除时间

                var notCurrentStatus = statusList.Where(n => n.STATUS > status).ToList();
                // Later statuses are those with a greater STATUS value. For rows 10, 20, 30 and 40
                // and a target of 20, rows 30 and 40 lose both EXECUTE_B_DATE and EXECUTE_E_DATE,
                // row 20 keeps its dates, and row 10 is untouched.
                foreach(var notCurrent in notCurrentStatus)
                {
                    notCurrent.EXECUTE_B_DATE =default(DateTime?);
                    notCurrent.EXECUTE_E_DATE =default(DateTime?);
                    AutoFillModelData(notCurrent);
                }
                
            }
            else
            {
                var currentStatus = statusList.FirstOrDefault(n => n.STATUS == status);
                if (currentStatus == null)
                {
                    throw new BusinessException(C.R("Review_000581"));
                }
                // Normal mode only closes the target row by stamping its end time; nothing is
                // cleared and no other row is touched.
                currentStatus.EXECUTE_E_DATE = DateTime.Now;
                AutoFillModelData(currentStatus);
            }

            // Commits in both modes, so when called inside a cancel method's transaction, the
            // changes made so far are saved before the caller finishes its own edits.
            _punitOfWork.Commit();
        }

        /// <summary>
        /// 生成抽检容器得差异备注
        /// </summary>
        public void BuildSamplingContainerDetail(List<SamplingContainerDetailQueryDTO> SCDList, string isValuable) 
        { 
            //抽检结果正差异前缀
            var result_diffPlus = C.R("Review_000582"); 
            //抽检结果负差异前缀
            var result_diffMinus = C.R("Review_000583");
            //分隔符
            const char SAM_DIFF_SPLIT = ';';
            // A user setting gives the number of decimal places for piece quantities, and that
            // sets the rounding of the pack-count difference.
            int qtyPoint= CommonMethod.GetSettingValue(UserSetting.piece_qty_decimal_places);
            foreach (var SCDQueryDTO in SCDList)
            {
                //拼接差异备注
                var diff = string.Empty;
                // A null container quantity is treated as 0 and written back to the DTO.
                if (SCDQueryDTO.SCONTAINER_QTY == null) SCDQueryDTO.SCONTAINER_QTY = 0;
                //以现差异备注字段开头的是操作抽检结果字段遗留数据，去掉
                if (!string.IsNullOrEmpty(SCDQueryDTO.SAMPCONTAINER_DUDF1))
                {
                    // A note starting with either difference prefix came from an earlier run of
                    // this method. Only the text from its first ';' onward is kept, separator
                    // included, or the note becomes empty when it has no ';'. For example, a note
                    // made of the minus prefix and 3, with no ';', becomes empty, so a rerun does
                    // not stack a second difference in front of the old one.
                    if (SCDQueryDTO.SAMPCONTAINER_DUDF1.StartsWith(result_diffPlus) || SCDQueryDTO.SAMPCONTAINER_DUDF1.StartsWith(result_diffMinus))
                    {
                        SCDQueryDTO.SAMPCONTAINER_DUDF1 = SCDQueryDTO.SAMPCONTAINER_DUDF1.IndexOf(SAM_DIFF_SPLIT) > -1
                            ? SCDQueryDTO.SAMPCONTAINER_DUDF1.Substring(
                                SCDQueryDTO.SAMPCONTAINER_DUDF1.IndexOf(SAM_DIFF_SPLIT))
                            : "";
                    }
                }
                // The same stripping is applied to SAMPLING_RESULT, so both fields are cleaned
                // whichever kind is processed.
                if (!string.IsNullOrEmpty(SCDQueryDTO.SAMPLING_RESULT))
                {
                    if (SCDQueryDTO.SAMPLING_RESULT.StartsWith(result_diffPlus) || SCDQueryDTO.SAMPLING_RESULT.StartsWith(result_diffMinus))
                    {
                        SCDQueryDTO.SAMPLING_RESULT = SCDQueryDTO.SAMPLING_RESULT.IndexOf(SAM_DIFF_SPLIT) > -1
                            ? SCDQueryDTO.SAMPLING_RESULT.Substring(
                                SCDQueryDTO.SAMPLING_RESULT.IndexOf(SAM_DIFF_SPLIT))
                            : "";
                    }
                }
                decimal SamQty=0;
                string SamException = string.Empty;
                //是贵重物品
                if (isValuable == "Y")
                {
                    // isValuable selects the quantity and note pair. 'Y' reads VALUABLE_SKU_QTY
                    // and SAMPCONTAINER_DUDF1, and any other value reads SAMPLING_SKU_QTY and
                    // SAMPLING_RESULT. A null quantity counts as 0.
                    SamQty = SCDQueryDTO.VALUABLE_SKU_QTY.GetValueOrDefault();
                    SamException = SCDQueryDTO.SAMPCONTAINER_DUDF1;
                }
                else
                {
                    SamQty = SCDQueryDTO.SAMPLING_SKU_QTY.GetValueOrDefault();
                    SamException = SCDQueryDTO.SAMPLING_RESULT;
                }
                // The difference is container quantity minus sampled quantity, so a positive value
                // means fewer pieces were sampled than the container holds.
                var diffQty = (SCDQueryDTO.SCONTAINER_QTY.GetValueOrDefault() - SamQty);
                // A null or zero PACK_QTY is replaced by 1, which avoids division by zero and
                // leaves the difference counted in pieces.
                decimal diffPackQty = (SCDQueryDTO.PACK_QTY == null || SCDQueryDTO.PACK_QTY == 0) ? 1 : SCDQueryDTO.PACK_QTY.Value;
                // Pieces are turned into packs and rounded. A container of 10, 14 sampled and
                // PACK_QTY 2 give diffQty -4 and diffPackCount -2. With PACK_QTY 3 and qtyPoint 2,
                // a diffQty of 1 gives 0.33.
                var diffPackCount = Math.Round((diffQty / diffPackQty), qtyPoint);
                // The exception count comes from the kept note text through
                // CommonMethod.GetSamplingExceptionQty with resource Review_000584, and it is used
                // only in the positive branch.
                var SamExceptionPackCount = CommonMethod.GetSamplingExceptionQty(SamException, C.R("Review_000584"));
                // A negative pack difference is written as the minus prefix and its absolute
                // value, so -2 becomes the minus prefix followed by 2 and ';'.
                if (diffPackCount < 0)//少于初始数量
                {
                    diff = string.Format("{0}{1}{2}", result_diffMinus, Math.Abs(diffPackCount), SAM_DIFF_SPLIT);
                }
                else if (diffPackCount > 0)//多于初始数量
                {
                    // A positive difference has the exception count taken off before it is
                    // written: 5 packs of difference with 2 recorded exception packs is written as
                    // 3 after the plus prefix. A difference of exactly 0 leaves diff empty.
                    diff = string.Format("{0}{1}{2}", result_diffPlus, (diffPackCount - SamExceptionPackCount), SAM_DIFF_SPLIT);
                }
                //贵重物品
                if (isValuable == "Y")
                {
                    // The new difference goes in front of the kept note, and trailing ';'
                    // characters are trimmed, so when the kept note is empty only the prefix and
                    // number remain.
                    SCDQueryDTO.SAMPCONTAINER_DUDF1 = diff + SCDQueryDTO.SAMPCONTAINER_DUDF1;
                    SCDQueryDTO.SAMPCONTAINER_DUDF1 = SCDQueryDTO.SAMPCONTAINER_DUDF1.TrimEnd(SAM_DIFF_SPLIT);
                }
                else
                {
                    SCDQueryDTO.SAMPLING_RESULT = diff + SCDQueryDTO.SAMPLING_RESULT;
                    SCDQueryDTO.SAMPLING_RESULT = SCDQueryDTO.SAMPLING_RESULT.TrimEnd(SAM_DIFF_SPLIT);
                }
                //此处不更新数据库，由调用方法更新数据库
            }
        }

        public List<SamplingContainerTaskDiffQueryDTO> SearchDetailDiffs(SearchParameters searchParameters)
        {
            // Pages the task difference rows and maps them to query DTOs, as the other searches
            // do.
            var taskDiffList = _sampling_container_task_diffRepository.GetByPage(searchParameters).ToList();

            return WmsAutoMapper.Mapper.Map<List<sampling_container_task_diff>, List<SamplingContainerTaskDiffQueryDTO>>(taskDiffList);
        }

        public List<SamplingContainerTaskDetailQueryDTO> SearchDetails(SearchParameters searchParameters)
        {
            // Same paging and mapping over task detail rows.
            var taskDetailList = _sampling_container_task_detailRepository.GetByPage(searchParameters).ToList();

            return WmsAutoMapper.Mapper.Map<List<sampling_container_task_detail>, List<SamplingContainerTaskDetailQueryDTO>>(taskDetailList);
        }


        /// <summary>
        /// 生成抽检任务: one New task (STATUS 10) per sampling container, for the container's customer
        /// and shipping container, saved in one commit (inside the caller's transaction when it has
        /// one). Unknown ids are skipped.
        /// </summary>
        public List<sampling_container_task> CreateTask(List<string> samplingContainerIds)
        {
            // One query loads all requested containers. Ids that match no row produce no task, and
            // an id repeated in the list still yields one task, because the query returns each
            // matching row once.
            var user = UserContext.GetLoginUser();
            var containers = _sampling_container_Repository.GetByQuery(n => samplingContainerIds.Contains(n.SAMPLING_CONTAINER_ID));
            var tasks = new List<sampling_container_task>();
            foreach (var container in containers)
            {
                var samplingTask = new sampling_container_task
                {
                    SAMPLING_TASK_ID = GenerateTaskId(),
                    SAMPLING_CONTAINER_ID = container.SAMPLING_CONTAINER_ID,
                    SHIPPING_CONTAINER_ID = container.SHIPPING_CONTAINER_ID,
                    STATUS = 10,
                    CUSTOMER_ID = container.CUSTOMER_ID,
                    CUSTOMER_NAME = container.CUSTOMER_NAME,
                    SAMPLING_BY = user.UserID,
                    IS_VALUABLE = string.IsNullOrEmpty(container.IS_VALUABLE) ? "N" : container.IS_VALUABLE,
                    IS_SAMPLING_DETAIL = "N"
                };
                // Unlike the random generator, each task here carries the container id and the
                // shipping container id, and a null or empty IS_VALUABLE on the container becomes
                // 'N'.
                AutoFillModelData(samplingTask);
                _sampling_container_taskRepository.Insert(samplingTask);
                tasks.Add(samplingTask);
            }
            // The commit runs only when at least one task was built; an empty or fully unmatched
            // id list returns an empty list without committing.
            if (tasks.Count > 0)
            {
                _punitOfWork.Commit();
            }
            return tasks;
        }

        /// <summary>
        /// 生成抽检任务号
        /// </summary>
        private string GenerateTaskId()
        {
            // Task numbers come from the NextNumGenService sequence named SAMPLING_CONTAINER_TASK,
            // one call per task.
            return NextNumGenService.GetInstance().GenNextNumStr("SAMPLING_CONTAINER_TASK");
        }

        /// <summary>
        /// 生成抽检箱号
        /// </summary>
        private string GenerateId()
        {
            // Sampling container ids come from a separate sequence, SAMPLING_CONTAINER, which
            // SaveSamplingContainerTask uses when it creates a row.
            return NextNumGenService.GetInstance().GenNextNumStr("SAMPLING_CONTAINER");
        }
    }

}
