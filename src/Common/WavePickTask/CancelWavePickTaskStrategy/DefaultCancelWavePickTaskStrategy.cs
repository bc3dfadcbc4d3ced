/*
 * Cancels the still-new pick tasks of a wave, either all of them or a subset chosen through
 * SetTaskIds or SetTasks, and undoes what generating them recorded. CancelWavePickTask loads the
 * tasks and their details into fields. Inside one database transaction it then deletes them, rolls
 * back the per-line tasked quantity and the allocated inventory, and clears the generated flags on
 * pick and stock-up rows. It also removes gathering-location and split-grid records for customers
 * left with no task, and marks each affected wave detail. The lazily filled maps and lists derive
 * from the loaded details or from the tasks remaining in the wave, so they are valid only after
 * the details are loaded, and they stay cached for the object's life.
 */
using System;
using System.Collections.Generic;
using Quantum.Applications;
using SCM.WMS7.DTO.Other;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Text;
using SCM.WMS7.DTO.Model.Outbound;
using SCM.WMS7.Contract.IService;
using Quantum.FrameWorkCore.Log;
using Newtonsoft.Json;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.Common.WavePickTask.CancelWavePickTaskStrategy
{
    public partial class DefaultCancelWavePickTaskStrategy: ICancelWavePickTaskStrategy, IWavePickTaskData
    {

        /// <summary>
        /// Injected collaborators: unity resolves services, repo runs queries and batch writes, and
        /// the two units of work are committed separately during a cancel (unitofWorkWrap in
        /// CancelWavePickTasks, unitofWork in UpdateWaveDetails).
        /// </summary>
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWork<scmwmsContext> unitofWork;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public DefaultCancelWavePickTaskStrategy(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWork = unitofWork;
            this.unitofWorkWrap = unitofWorkWrap;
            // The wave service of the scope (registered per scope), which the caller (ShippingWaveService.CancelPickTask)
            // has set on the wave whose tasks are cancelled.
            this.service = unity.Resolve<ShippingWaveService>();
        }

        /// <summary>
        /// 配送波次服务
        /// </summary>
        private ShippingWaveService service;


        /// <summary>
        /// 是否是部分取消
        /// </summary>
        bool isPartCancel = false;

        /// <summary>
        /// The tasks to cancel. Null means every new task of the wave. SetTasks fills it beforehand
        /// for a partial cancel, and CancelWavePickTask replaces it with the tasks actually found.
        /// </summary>
        private List<wave_pick_task> tasks;

        /// <summary>
        /// 任务明细
        /// </summary>
        private List<wave_pick_task_detail> taskDetails;

        /// <summary>
        /// 配送单号对应配送单明细字段界面
        /// </summary>
        private Dictionary<string, List<shipping_detail_udf>> shippingOrderDetailUdfMap;

        /// <summary>
        /// 配送单号
        /// </summary>
        private List<string> shippingOrderIds;

        /// <summary>
        /// 需要释放出来的生成过动态下架任务的出货明细
        /// </summary>
        private Dictionary<string, List<string>> processDetailMap;

        /// <summary>
        /// Per remaining (processed) task id, the shipping orders its details belong to; built once
        /// from GetProcessTaskIds.
        /// </summary>
        protected Dictionary<string, List<string>> ProcessDetailMap
        {
            get
            {
                // Built on first read and never refreshed. In CancelWavePickTask the first read
                // comes from GetCancelledCustomerIds after the tasks are deleted, and
                // UpdateWaveDetails reuses the cached map. Only tasks that have at least one
                // detail row become keys.
                if (processDetailMap == null)
                {
                    var processTaskIds = GetProcessTaskIds();
                    processDetailMap = repo.GetQueryableByQuery<wave_pick_task_detail>(n => processTaskIds.Contains(n.TASK_ID), false)
                        .Select(n => new { n.TASK_ID, n.SHIPPING_ORDER_ID }).ToList()
                        .GroupBy(n => n.TASK_ID)
                        .ToDictionary(n => n.Key, n => n.Select(m => m.SHIPPING_ORDER_ID).Distinct().ToList());
                }
                return processDetailMap;
            }
        }

        /// <summary>
        /// 客户id
        /// </summary>
        private List<string> customerIds;

        /// <summary>
        /// Ids of the loaded cancel tasks, set by CancelWavePickTask. They drive the batched
        /// deletes and, in a partial cancel, are excluded by GetProcessTaskIds.
        /// </summary>
        private string[] taskIds;

        /// <summary>
        /// Reads the wave of the service's current order, so that order must be set on the resolved
        /// ShippingWaveService before any query here runs.
        /// </summary>
        public string WaveId => service.Order.WAVE_ID;

        public Dictionary<string, List<shipping_detail_udf>> ShippingOrderDetailUdfMap
        {
            get
            {
                if (shippingOrderDetailUdfMap == null)
                {
                    // Loads the detail UDF rows of every shipping order in the cancelled details
                    // in one query, grouped per order. CancelWavePickTasks then looks rows up by
                    // order id and line id.
                    shippingOrderDetailUdfMap = repo.GetByQuery<shipping_detail_udf>(n => ShippingOrderIds.Contains(n.SHIPPING_ORDER_ID))
                        .GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
                }
                return shippingOrderDetailUdfMap;
            }
        }

        public List<string> ShippingOrderIds
        {
            get
            {
                if (shippingOrderIds == null)
                {
                    // Reads taskDetails, so it can only be used after CancelWavePickTask has
                    // loaded the details; the distinct list is cached from then on.
                    shippingOrderIds = taskDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                }
                return shippingOrderIds;
            }
        }

        /// <summary>
        /// 是否是全取消
        /// </summary>
        public bool IsAllCancel => ProcessDetailMap.Count == 0;

        private List<string> CustomerIds
        {
            get
            {
                if (customerIds == null)
                {
                    // Distinct customers of the cancelled details; GetCancelledCustomerIds narrows
                    // this list in a partial cancel.
                    customerIds = taskDetails.Select(n => n.CUSTOMER_ID).Distinct().ToList();
                }
                return customerIds;
            }
        }


        /// <summary>
        /// 取消拣货任务
        /// </summary>
        public void CancelWavePickTask()
        {

            //取到所有的拣货任务
            tasks = GetCancelTasks();

            //检查是否有可取消的任务
            CheckHasTasks(tasks);

            //取到所有的拣货任务
            taskIds = tasks.Select(n => n.TASK_ID).ToArray();

            //任务明细
            taskDetails = GetTaskDetails(taskIds);

            // Everything below runs inside one transaction on the unit of work's context. Tasks
            // and details are loaded before it, so an empty selection is rejected by CheckHasTasks
            // without opening one.
            using (var dbContextTransaction = unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //取消任务
                    CancelWavePickTasks();

                    #region 处理 集合-非任务相关
                    // Runs after the tasks are deleted, because GetCancelledCustomerIds reads the
                    // remaining tasks of the wave to decide which customers lost all their tasks.
                    this.CancelWavePickTaskCustomerLocConverge();
                    #endregion

                    #region 处理 分播 墙格口
                    this.CancelWavePickTaskSplitGridPort();
                    #endregion

                    //更新波次明细，回写单子的状态
                    UpdateWaveDetails();


                    dbContextTransaction.Commit();
                }
                catch (Exception ex)
                {
                    // A failed rollback is only logged at debug level, and the caller still
                    // receives the original exception.
                    try
                    {
                        dbContextTransaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        ex2.Message.LogDebug();
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 删除拣货任务及明细，还原出货明细数量和库存锁定
        /// </summary>
        void CancelWavePickTasks()
        {
            BaseService baseService = new BaseService();
            #region 处理拣货任务
            //删除拣货任务
            var batch = new BatchProcess<string>(taskIds, 1000);
            //模板创建的任务，单独处理
            var waveTemplateTasks = repo.GetQueryableByQuery<wave_pick_task>(w => taskIds.Contains(w.TASK_ID), false).Where(w => !string.IsNullOrWhiteSpace(w.WAVE_TEMPLATE_ID)).Select(s => new { TASK_ID = s.TASK_ID, WAVE_TEMPLATE_ID = s.WAVE_TEMPLATE_ID }).ToList();
            // Deletes the tasks in slices of 1000 ids so each delete's IN list stays bounded. The
            // template lookup above has to read the rows before they are deleted here.
            while (!batch.IsProcessEnd)
            {
                var batchTaskIds = batch.GetProcessData();
                repo.BatchDelete<wave_pick_task>(n => batchTaskIds.Contains(n.TASK_ID));
            }
            // The same batch helper is reused for the detail GUIDs.
            batch.Reset(taskDetails.Select(n => n.GUID).ToList());
            //删除明细
            while (!batch.IsProcessEnd)
            {
                var guids = batch.GetProcessData();
                repo.BatchDelete<wave_pick_task_detail>(n => guids.Contains(n.GUID));
            }
            #endregion

            #region 半成品生产 模板 任务
            var taskExceptIds = new List<string>();
            if (!waveTemplateTasks.IsEmpty())
            {
                var waveTemplateIds = waveTemplateTasks.Select(s => s.WAVE_TEMPLATE_ID).ToList();
                // Keeps only templates whose ROW_VERSION is V1. Tasks built from those templates
                // are left out of the SOD_UDF5 rollback below, though their details still count
                // when allocated inventory is released.
                waveTemplateIds = repo.GetQueryableByQuery<wave_template>(n => waveTemplateIds.Contains(n.WAVE_TEMPLATE_ID) && n.ROW_VERSION == "V1", false).Select(n => n.WAVE_TEMPLATE_ID).ToList();

                taskExceptIds = waveTemplateTasks.Where(w => waveTemplateIds.Contains(w.WAVE_TEMPLATE_ID)).Select(s => s.TASK_ID).ToList();
            }

            #endregion

            #region 取消出货单明细的处理状况
            //1. 取消出货单动态储位上限
            var shippingOrderDetailUdfMap = ShippingOrderDetailUdfMap;
            // Groups the remaining details by order and line so each shipping line is adjusted
            // once. Example: SOD_UDF5 "10" and two details of that line picked 4 and 3 give 10 - 7
            // = 3, stored as "3"; picked 12 would give -2 and throw.
            foreach (var n in taskDetails.Where(w => !taskExceptIds.Contains(w.TASK_ID)).GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID }))
            {
                var detail = n.Key;
                // A detail whose order or line has no UDF row stops the whole cancel, and the
                // transaction is rolled back.
                if (!shippingOrderDetailUdfMap.ContainsKey(detail.SHIPPING_ORDER_ID))
                {
                    throw new BusinessException(string.Format(R("WavePickTask_CancelWavePickTaskStrategy_000001"), R("SHIPPING_ORDER_ID"), detail.SHIPPING_ORDER_ID, R("LINE_ID"), detail.ORDER_LINE_ID));
                }
                var udf = shippingOrderDetailUdfMap[n.Key.SHIPPING_ORDER_ID].FirstOrDefault(n => n.LINE_ID == detail.ORDER_LINE_ID);
                if (udf == null)
                {
                    throw new BusinessException(string.Format(R("WavePickTask_CancelWavePickTaskStrategy_000001"), R("SHIPPING_ORDER_ID"), detail.SHIPPING_ORDER_ID, R("LINE_ID"), detail.ORDER_LINE_ID));
                }
                var allQty = GetTaskedQty(udf);
                // Sum skips null PICKED_QTY values.
                allQty -= n.Sum(n => n.PICKED_QTY).GetValueOrDefault();
                if (allQty < 0)
                {
                    throw new BusinessException(string.Format(R("WavePickTask_CancelWavePickTaskStrategy_000002"), R("SHIPPING_ORDER_ID"), detail.SHIPPING_ORDER_ID, R("LINE_ID"), detail.ORDER_LINE_ID, R("SOD_UDF5")));

                }
                // Rounded to six decimal places before being written back as text.
                udf.SOD_UDF5 = Math.Round(allQty, 6).ToString();
                baseService.AutoFillModelData(udf);
                repo.Update(udf);
            }
            #endregion


            #region 取消库存锁定
            // One ALLOCATED_QTY update per lot, pick location, LPN and case, so details on the
            // same stock row are summed first.
            var taskDetailGroups = taskDetails.GroupBy(n => new { n.LOT, LOC = n.PICK_LOC, n.LPN_ID, n.CASE_ID });
            var executeSqls = new List<string>();
            var sb = new StringBuilder();
            foreach (var gp in taskDetailGroups)
            {
                //非补货产生 那么就是 PICKED_QTY 数量
                decimal group = 0;
                // Splits the group into details without a replenishment task (key true) and
                // details created by replenishment.
                foreach (var g2 in gp.GroupBy(n => string.IsNullOrEmpty(n.REPLENISHMENT_TASK_ID)))
                {

                    //非补货产生的动态储位下架任务
                    if (g2.Key)
                    {
                        group += g2.Sum(n => n.PICKED_QTY).GetValueOrDefault();
                    }
                    //补货上架 还原补货下架 包含在动态任务里面的数量
                    else
                    {
                        // For replenishment details only a positive numeric
                        // WAVE_PICK_TASK_DETAIL_UDF1 counts; empty, unparsable, zero or negative
                        // values add nothing. Example: non-replenishment picks 5 and 2 plus
                        // replenishment UDF1 values "3" and "-1" give 10.
                        group += g2.Where(n => !string.IsNullOrEmpty(n.WAVE_PICK_TASK_DETAIL_UDF1))
                            .Sum(n =>
                            {
                                decimal v = 0;
                                if (decimal.TryParse(n.WAVE_PICK_TASK_DETAIL_UDF1, out v) && v > 0)
                                {
                                    return v;
                                }
                                else
                                {
                                    return 0;
                                }
                            });
                    }
                }

                var key = gp.Key;
                // The statement text is read from sb after each call and sb is then cleared, so
                // each group adds one entry to executeSqls.
                CommonMethod.ExecuteUpdateQtySqlCommand(unitofWork, nameof(inv_lot_loc_lpn_case), new Dictionary<string, decimal> { { "ALLOCATED_QTY", group } },
                   new Dictionary<string, string>
                   {
                        { "LOC", key.LOC },
                        { "LPN_ID", key.LPN_ID },
                        { "CASE_ID", key.CASE_ID },
                        { "LOT", key.LOT }
                   }, false, sb);
                executeSqls.Add(sb.ToString());
                sb.Clear();
            }
            // The collected statements are run in batches of 1000 through the same batch helper.
            batch.Reset(executeSqls);
            while (!batch.IsProcessEnd)
            {
                repo.ExecuteSqlCommand(batch.GetProcessData());
            }

            #endregion

            // The flag resets and the wrap's commit come after the deletes and quantity updates;
            // both resets read only the in-memory taskDetails.
            EmptyPickTaskRecord();

            EmptyStockUpTaskRecord();

            unitofWorkWrap.Commit();

        }

        #region 还原出货单头表的备货状态
        private void EmptyStockUpTaskRecord()
        {
            // Only details tied to a stock-up line take part; the null filter is what lets
            // STOCKUP_LINE_ID.Value be read below.
            var taskHeads = taskDetails.Where(w => w.STOCKUP_LINE_ID != null).Select(s => new { ORDER_ID = s.SHIPPING_ORDER_ID, LINE_ID = s.STOCKUP_LINE_ID }).ToList();
            if (taskHeads.IsEmpty()) return;

            var withArguments = taskHeads.GroupBy(s => s.ORDER_ID).Select(n => new OrderDetailAction
            {
                OrderId = n.Key,
                LineIds = n.Select(m => m.LINE_ID.Value).ToList()
            }).ToList();
            // Orders are walked in slices of up to 300, but each order still gets its own
            // BatchUpdate. Example: 650 orders run as 0-299, 300-599 and 600-649, the last slice
            // ending at the break.
            int size = Math.Min(300, withArguments.Count);
            int batchCount = 0;
            while (batchCount < withArguments.Count)
            {
                for (int i = 0; i < size; i++)
                {
                    if (batchCount + i == withArguments.Count) break;
                    QueryModel queryModel = new QueryModel();

                    queryModel.Items.Add(new ConditionItem()
                    {
                        Field = "SHIPPING_ORDER_ID",
                        Method = QueryMethod.Equal,
                        Value = withArguments[batchCount + i].OrderId
                    });

                    queryModel.Items.Add(new ConditionItem()
                    {
                        Field = "LINE_ID",
                        Method = QueryMethod.In,
                        Value = withArguments[batchCount + i].LineIds
                    });

                    // Sets IS_GENERATED_TASK to N on the listed stock-up lines of that one order.
                    unitofWorkWrap.BatchUpdate<shipping_stockup_detail>(queryModel, X => new shipping_stockup_detail { IS_GENERATED_TASK = "N" });
                }
                batchCount += size;
            }
        }
        #endregion

        #region 还原出货单明细的拣货单状态
        private void EmptyPickTaskRecord()
        {
            // Details need both an order id and a PICK_ID to take part.
            var taskHeads = taskDetails.Where(w => string.IsNullOrEmpty(w.SHIPPING_ORDER_ID) == false && string.IsNullOrEmpty(w.PICK_ID) == false).Select(s => new { ORDER_ID = s.SHIPPING_ORDER_ID, LINE_ID = s.PICK_ID }).ToList();
            if (taskHeads.IsEmpty()) return;

            var withArguments = taskHeads.GroupBy(g => g.ORDER_ID).Select(s => new { ORDER_ID = s.Key, LINE_IDS = s.Select(a => a.LINE_ID).ToList() }).ToList();

            int size = Math.Min(300, withArguments.Count);
            int batchCount = 0;
            while (batchCount < withArguments.Count)
            {
                for (int i = 0; i < size; i++)
                {
                    if (batchCount + i == withArguments.Count) break;
                    QueryModel queryModel = new QueryModel();

                    // Only the PICK_ID list filters the update; grouping by order just decides how
                    // the ids are split across calls.
                    queryModel.Items.Add(new ConditionItem()
                    {
                        Field = "PICK_ID",
                        Method = QueryMethod.In,
                        Value = withArguments[batchCount + i].LINE_IDS
                    });

                    unitofWorkWrap.BatchUpdate<shipping_pick_detail>(queryModel, n => new shipping_pick_detail { IS_GENERATED_TASK = "N" });
                }
                batchCount += size;
            }

        }
        #endregion


        /// <summary>
        /// 获取所有明细
        /// </summary>
        public List<wave_detail> WaveDetails => service.AllDetails;


        /// <summary>
        /// 波次明细字典
        /// </summary>
        public Dictionary<string, wave_detail> WaveDetailDic
        {
            get
            {
                // Rebuilt on every read, and ToDictionary throws if two wave details share a
                // shipping order id.
                return WaveDetails.ToDictionary(n => n.SHIPPING_ORDER_ID, n => n);
            }
        }


        /// <summary>
        /// 波次明细
        /// </summary>
        private void UpdateWaveDetails()
        {
            BaseService baseService = new BaseService();
            //出货单处理状态未生成
            var status = new HashSet<string>(ProcessDetailMap.SelectMany(n => n.Value));
            foreach (var n in ShippingOrderIds)
            {

                // Orders of the cancelled details that have no wave detail in this wave are
                // skipped.
                if (WaveDetailDic.ContainsKey(n))
                {
                    var wd = WaveDetailDic[n];
                    if (status.Contains(n))
                    {
                        //部分生成
                        wd.WD_UDF1 = "部分生成";
                    }
                    else
                    {
                        //未生成
                        wd.WD_UDF1 = "未生成";
                    }
                    baseService.AutoFillModelData(wd);
                    repo.Update(wd);
                }
            }

            // Commits the unit of work holding these updates before CancelWavePickTask commits the
            // transaction.
            unitofWork.Commit(true);
        }




        private List<wave_pick_task_detail> GetTaskDetails(ICollection<string> taskIds)
        {
            // Loads the details for the given ids in slices of 1000.
            return repo.GetByQuery<wave_pick_task_detail>(batchdData => n => batchdData.Contains(n.TASK_ID), taskIds, 1000, true);
        }

        private void CheckHasTasks(List<wave_pick_task> tasks)
        {
            // Rejects the cancel when no new task matched, including a partial cancel given an
            // empty task list.
            if (tasks.Count == 0)
            {
                throw new BusinessException(R("WavePickTask_CancelWavePickTaskStrategy_000003"));
            }
        }

        #region 出货明细汇总信息
        private decimal GetTaskedQty(shipping_detail_udf udf)
        {
            decimal allQty = 0;
            // An empty SOD_UDF5 counts as 0, while a non-numeric value throws instead of being
            // read as 0.
            if (!string.IsNullOrEmpty(udf.SOD_UDF5) && !decimal.TryParse(udf.SOD_UDF5, out allQty))
            {
                throw new BusinessException(string.Format(R("WavePickTask_CancelWavePickTaskStrategy_000004"), R("SHIPPING_ORDER_ID"), udf.SHIPPING_ORDER_ID, R("LINE_ID"), udf.LINE_ID));
            }
            return allQty;
        }
        #endregion



        #region 重写部分

        /// <summary>
        /// 获取所有取消的任务
        /// </summary>
        /// <returns></returns>
        protected virtual List<wave_pick_task> GetCancelTasks()
        {
            // Only tasks of this wave still in New status can be cancelled.
            var query = repo.GetQueryableByQuery<wave_pick_task>(n => n.WAVE_ID == WaveId && n.TASK_STATUS == WaveTaskStatus.New, false);
            //部分取消
            if (tasks != null)
            {
                // A partial cancel with an empty list returns nothing, which CheckHasTasks then
                // rejects.
                if (tasks.Count == 0)
                    return new List<wave_pick_task>();
                var taskIds = tasks.Select(n => n.TASK_ID).ToList();
                // Restricts the query to the chosen tasks; chosen ids that are not New in this
                // wave drop out.
                query = query.Where(n => taskIds.Contains(n.TASK_ID));
            }
            return query.ToList();
        }

        #region 获取需要回滚的波次任务

        /// <summary>
        /// 集合-非任务相关: 取消的任务涉及的客户不再有剩余任务时, 删除其波次集货位关系
        /// </summary>
        private void CancelWavePickTaskCustomerLocConverge()
        {
            var waveId = WaveId;
            var cancelCustomerIds = GetCancelledCustomerIds();
            // Rows of this wave are removed only for customers returned by
            // GetCancelledCustomerIds.
            repo.BatchDelete<wave_pick_task_customer_loc_cg>(n => n.WAVE_ID == waveId && cancelCustomerIds.Contains(n.CUSTOMER_ID));
        }

        /// <summary>
        /// 分播墙格口: 取消的任务涉及的客户不再有剩余任务时, 删除其波次客户格口关系
        /// </summary>
        private void CancelWavePickTaskSplitGridPort()
        {
            var waveId = WaveId;
            var cancelCustomerIds = GetCancelledCustomerIds();
            repo.BatchDelete<wave_pick_task_customer_split>(n => n.WAVE_ID == waveId && cancelCustomerIds.Contains(n.CUSTOMER_ID));
        }

        /// <summary>
        /// 取消的任务涉及的客户中, 剩余任务里没有的客户
        /// </summary>
        private List<string> GetCancelledCustomerIds()
        {
            // When no remaining task has details, every customer of the cancelled details is
            // released.
            if (IsAllCancel)
            {
                return CustomerIds;
            }
            var processTaskIds = GetProcessTaskIds();
            // Queries the remaining tasks' customers again on each call, unlike the cached
            // ProcessDetailMap.
            var keepCustomerIds = repo.GetQueryableByQuery<wave_pick_task_detail>(n => processTaskIds.Contains(n.TASK_ID), false)
                .Select(n => n.CUSTOMER_ID).Distinct().ToList();
            return CustomerIds.Where(n => !keepCustomerIds.Contains(n)).ToList();
        }

        /// <summary>
        /// 获取处理的任务
        /// </summary>
        /// <returns></returns>
        protected virtual List<string> GetProcessTaskIds()
        {
            // Tasks that have left New status always remain, whatever was selected.
            var processTaskIds = repo.GetQueryableByQuery<wave_pick_task>(n => n.WAVE_ID == WaveId && n.TASK_STATUS != WaveTaskStatus.New, false).Select(n => n.TASK_ID).ToList();
            if (isPartCancel)
            {
                // In a partial cancel, new tasks outside the cancelled ids remain too. This reads
                // taskIds, so CancelWavePickTask must have set them first.
                processTaskIds.AddRange(repo.GetQueryableByQuery<wave_pick_task>(n => n.WAVE_ID == WaveId && n.TASK_STATUS == WaveTaskStatus.New && !taskIds.Contains(n.TASK_ID), false).Select(n => n.TASK_ID).ToList());
            }
            return processTaskIds;
        }


        #endregion

        /// <summary>
        /// 在剩余的任务ID的之前先调用这个方法，因此这个任务ID一定是有效的
        /// </summary>
        /// <param name="taskIds"></param>
        public void SetTaskIds(List<string> taskIds)
        {
            // A null or empty list still switches to a partial cancel with no tasks, so the later
            // cancel fails in CheckHasTasks instead of cancelling the whole wave.
            SetTasks(taskIds !=null && taskIds.Count>0?repo.GetByQuery<wave_pick_task>(n => taskIds.Contains(n.TASK_ID)): new List<wave_pick_task>());
        }

        public void SetTasks(List<wave_pick_task> tasks)
        {
            // Switches GetCancelTasks and GetProcessTaskIds to partial mode.
            this.isPartCancel = true;
            this.tasks = tasks;
        }

        #endregion
    }
}
