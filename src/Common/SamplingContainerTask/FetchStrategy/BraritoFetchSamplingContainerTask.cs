/*
 * Builds sampling tasks for sampling_container rows with STATUS 10 created inside a time window
 * read from a system setting. Fetch runs the work through FunctionStatusProxyService under the
 * name RandomGenerateSamplingTask. RandomGenerateSamplingTask pages in all candidate containers
 * and uses SQL, in batches of 1000, to map the ones not yet flagged to a logical warehouse and
 * ratio coefficient. It merges them by warehouse and coefficient and handles the groups from
 * highest coefficient down. Inside one transaction, each group randomly picks its share of
 * containers not claimed by an earlier group and passes them to
 * ISamplingContainerService.CreateTask; finally every container in any group is flagged
 * SAMPCONTAINER_UDF1 = 'Y'.
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWork;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Text.RegularExpressions;
using Dapper;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Dapper.Contrib.Extensions;
using System.Data;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service;
using SCM.Contract.WMS7.IService;
using MySqlConnector;

namespace SCM.WMS7.Service.Common.SamplingContainerTask.FetchStrategy
{
    public class BraritoFetchSamplingContainerTask : IFetchTaskStrategy
    {
        private ISamplingContainerService samplingContainerService;
        private FunctionStatusProxyService functionStatusProxyService;
        private CacheSysSetting sysSetting;
        private CrudRepositoryBase crud;
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork;
        public BraritoFetchSamplingContainerTask(ISamplingContainerService samplingContainerService, CacheSysSetting sysSetting, CrudRepositoryBase crud
            , UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork, FunctionStatusProxyService functionStatusProxyService)
        {
            this.samplingContainerService = samplingContainerService;
            this.sysSetting = sysSetting;
            this.crud = crud;
            this.unitofWork = unitofWork;
            this.functionStatusProxyService = functionStatusProxyService;
        }

        /// <summary>
        /// 抽检策略之家乐福逻辑
        /// </summary>
        /// <returns></returns>
        public List<sampling_container_task> Fetch()
        {
            List<sampling_container_task> tasks = null;
            functionStatusProxyService.IsTipWhenLock = true;
            functionStatusProxyService.Run("RandomGenerateSamplingTask", () =>
            {
                tasks = RandomGenerateSamplingTask();
            });
            // Returns whatever the delegate assigned to tasks inside Run.
            return tasks;
        }

        private List<sampling_container_task> RandomGenerateSamplingTask()
        {
            //找出已理货完成且没有抽检任务的周转箱
            //由系统设置配置需要查找的时间范围[开始小时数-开始时数分秒,结束小时数-结束时分秒]
            CalcTimePeriod.TimePeriod period = GePeriodTime();

            //查找时间范围内已理货完成的周转箱
            SearchParameters param = new SearchParameters();
            // Pages of 5000 sorted by ID keep a stable order across pages. The loop below keeps
            // requesting pages until one comes back empty, so the whole matching set is held in
            // memory.
            param.PageInfo.PageSize = 5000;
            param.PageInfo.SortField = "SAMPLING_CONTAINER_ID ASC";
            param.QueryModel.Items.AddRange(new List<ConditionItem>(){
                new ConditionItem()
                {
                    Field = "STATUS",
                    Method = QueryMethod.EqualTo,
                    Value = 10
                },
                new ConditionItem()
                {
                    Field = "CREATED_DATE",
                    Method = QueryMethod.GreaterThanOrEqual,
                    Value = period.StartDate
                },
                 new ConditionItem()
                {
                    Field = "CREATED_DATE",
                    Method = QueryMethod.LessThan,
                    Value = period.EndDate
                },
            });
            List<sampling_container> allSamplingData = new List<sampling_container>();
            while (true)
            {
                var query = crud.GetByPage<sampling_container>(param);
                if (!query.Any())
                {
                    break;
                }
                allSamplingData.AddRange(query);
                // The page number moves on only after a non-empty page, and an empty page ends the
                // loop.
                param.PageInfo.CurrentPage++;
            }
            // An empty window is reported as a business error rather than returned as an empty
            // task list.
            if (allSamplingData.Count == 0)
            {
                throw new BusinessException(C.R("SamplingContainerTask_FetchStrategy_000001"));
            }

            //执行SQL语句，根据关联细案获取对应的逻辑仓库+该逻抽检比例系数
            var ids = allSamplingData.Where(w => w.SAMPCONTAINER_UDF1 != "Y").Select(s => s.SAMPLING_CONTAINER_ID).ToList();
            // Only containers not yet flagged 'Y' go to the ratio lookup. The batch is built with
            // a size of 1000, and each GetProcessData call supplies the next slice until
            // IsProcessEnd is set, which keeps each SQL IN list bounded.
            BatchProcess<string> batch = new BatchProcess<string>(ids, 1000);

            List<BraritoSamplingLogic> allBraritoSamplingLogics = new List<BraritoSamplingLogic>();
            while (!batch.IsProcessEnd)
            {
                //每次处理本批逻辑
                allBraritoSamplingLogics.AddRange(GetMaxCoefficientSamplingRatio(batch.GetProcessData()));//每次处理本批逻辑
            }

            //将不同周转箱且相同比例系数的逻辑仓库合并周转箱（镞）
            //1.根据【逻辑仓库+比例系数】进行分组
            //2.根据分组降序排列比率
            //3.排出重复周转箱
            var result = allBraritoSamplingLogics.

                GroupBy(n => new { n.LOGICAL_WH_ID, n.SAMPLING_RATIO_COEFFICIENT })
                .OrderByDescending(n => n.Key.SAMPLING_RATIO_COEFFICIENT)
                .ToList();

            //声明结果集
            List<sampling_container_task> tasks = new List<sampling_container_task>();
            //实现逻辑
            var dupSamplingContainer = new List<string>();//存储已经调用过抽检的周转箱
            //存储批次过程的周转箱数据，用于统一回写的数据
            var batchSampledContainer = new List<BraritoSamplingLogic>();
            // Collapses each warehouse/coefficient group into one row whose ID list joins the
            // per-container strings. For example, rows C1 and C2 under WH1/30 become one WH1/30
            // row with "C1,C2", and the descending coefficient order is kept.
            foreach (var group in result)
            {
                batchSampledContainer.Add(new BraritoSamplingLogic()
                {
                    LOGICAL_WH_ID = group.Key.LOGICAL_WH_ID,
                    SAMPLING_RATIO_COEFFICIENT = group.Key.SAMPLING_RATIO_COEFFICIENT,
                    SAMPLING_CONTAINER_ID_LIST = string.Join(",", group.Select(n => n.SAMPLING_CONTAINER_ID_LIST))
                });
            }

            // Both counts come from the whole window, including containers flagged by earlier
            // runs, and the same two values feed every group's quota below.
            int sampled = allSamplingData.Where(w => w.SAMPCONTAINER_UDF1 == "Y").Count();//已经抽检的数量
            int taskedSampled = allSamplingData.Where(w => w.SAMPCONTAINER_UDF1 == "Y" && w.IS_SAMPLING_TASK == "Y").Count();//已经生成任务抽检的数量

            // Opened after all reads, so the transaction covers only task creation and the flag
            // update.
            var trans = unitofWork.DataContext.Database.BeginTransaction();

            try
            {
                foreach (var select_data in batchSampledContainer)
                {
                    // Distinct guards against an ID appearing twice in the joined list.
                    ids = select_data.SAMPLING_CONTAINER_ID_LIST.Split(',').Distinct().ToList();
                    //筛选当前逻辑仓库当次抽出的周转箱为集合A
                    //集合A与已经处理过的周转箱是否有重复，有重复的略去后再处理，防止错误生成任务
                    var otherCurrentSampledContainers = ids.Except(dupSamplingContainer).ToList();

                    // Containers already claimed by an earlier, higher-coefficient group are
                    // excluded, so a container whose lots span several warehouses is sampled only
                    // under the first group it appears in. A group left with nothing is skipped.
                    if (otherCurrentSampledContainers.Count() != 0)
                    {
                        //A未发生过抽检的周转箱
                        dupSamplingContainer.AddRange(otherCurrentSampledContainers);
                        ids = otherCurrentSampledContainers;
                        //根据比例系数向上取整
                        decimal samplingContainerQty = Math.Ceiling((ids.Count + sampled) * select_data.SAMPLING_RATIO_COEFFICIENT / 100) - taskedSampled;
                        // The quota is ceil((candidates + sampled) * coefficient / 100) minus
                        // taskedSampled, capped at the number of candidates. For example, 8
                        // candidates with sampled 2, taskedSampled 1 and coefficient 25 give
                        // ceil(10 * 25 / 100) = ceil(2.5) = 3, minus 1 = 2 containers drawn. A
                        // zero or negative quota draws none.
                        samplingContainerQty = Math.Min(samplingContainerQty, ids.Count);

                        //FetchRandom返回采样数据
                        var randomConainerIds = FetchRandom(ids, samplingContainerQty);

                        //生成抽检任务
                        tasks.AddRange(samplingContainerService.CreateTask(randomConainerIds));
                    }
                }

                //更新抽检标识
                UpdateSamplingFlag(dupSamplingContainer);

                // Commits only after every group's tasks and the flag update succeed. On any
                // exception the transaction is rolled back, a rollback failure is only logged, and
                // the caught exception is thrown again.
                trans.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    trans.Rollback();
                }
                catch (Exception rex)
                {
                    LogEx.LogDebug(rex.Message);
                }
                throw ex;
            }
            return tasks;
        }



        /// <summary>
        /// 更新抽检状态
        /// </summary>
        /// <param name="samplingContainerIds"></param>
        private void UpdateSamplingFlag(List<string> samplingContainerIds)
        {
            // Flags every container that appeared in any group, picked or not, so later runs leave
            // it out of the ratio lookup but still count it in sampled. Containers with no
            // matching ratio are not flagged.
            CommonMethod.ExecuteUpdateSqlCommand(unitofWork, "sampling_container"
                , new Dictionary<string, object>() { { "SAMPCONTAINER_UDF1", "Y" } }, new Dictionary<string, object>() { { "SAMPLING_CONTAINER_ID", samplingContainerIds } });
        }

        /// <summary>
        /// 随机抽取剩余抽检容器数量的周转箱
        /// </summary>
        /// <param name="samplingContainerIds"></param>
        /// <param name="samplingContainerQty"></param>
        /// <returns></returns>
        private List<string> FetchRandom(List<string> samplingContainerIds, decimal samplingContainerQty)
        {
            // Works the same way as SampledStrategyDefault.FetchRandom: picked IDs are removed
            // from the passed list. The caller keeps the quantity at or below the list size
            // through Math.Min.
            Random random = new Random();
            List<string> returnIds = new List<string>();
            while (samplingContainerQty > 0)
            {
                var index = random.Next(samplingContainerIds.Count);
                var t = samplingContainerIds.Get(index);
                samplingContainerIds.RemoveAt(index);
                returnIds.Add(t);
                samplingContainerQty--;
            }
            return returnIds;
        }
        /// <summary>
        /// 分组逻辑，根据详情资料查找出对应的逻辑仓库+抽检比例系数
        /// </summary>
        /// <param name="samplingContainerIds"></param>
        /// <returns></returns>
        private List<BraritoSamplingLogic> GetMaxCoefficientSamplingRatio(List<string> samplingContainerIds)
        {
            //需对每次批量处理的记录进行合并ID，该逻辑应该放在最终灰度的集合中处理
            string sql = string.Format(@"SELECT sr.LOGICAL_WH_ID,sr.SAMPLING_RATIO_COEFFICIENT,GROUP_CONCAT(DISTINCT scd.SAMPLING_CONTAINER_ID) as SAMPLING_CONTAINER_ID_LIST
                                    FROM sampling_container_detail scd
                                    INNER JOIN shipping_pick_detail  spd ON scd.PICK_ID = spd.PICK_ID
                                    INNER JOIN lot_attribute la ON la.LOT = spd.LOT
                                    INNER JOIN SAMPLING_RATIO sr ON sr.LOGICAL_WH_ID = la.LOT_ATTR01
                                    WHERE SAMPLING_CONTAINER_ID IN ('{0}')
                                    GROUP BY sr.LOGICAL_WH_ID,sr.SAMPLING_RATIO_COEFFICIENT,scd.SAMPLING_CONTAINER_ID
                                    ORDER BY sr.SAMPLING_RATIO_COEFFICIENT DESC, sr.LOGICAL_WH_ID", samplingContainerIds.GetSqlIn());
            // Each result row is one container under one warehouse/coefficient pair, reached
            // through container detail, then pick detail, then the lot attribute whose LOT_ATTR01
            // equals SAMPLING_RATIO.LOGICAL_WH_ID. A container whose lots fall in two warehouses
            // yields two rows. A container with no matching ratio yields no row, so it is neither
            // sampled nor flagged.
            return crud.SqlQuery<BraritoSamplingLogic>(sql);
        }


        /// <summary>
        /// 获取系统设置时间范围
        /// </summary>
        /// <returns></returns>
        private CalcTimePeriod.TimePeriod GePeriodTime()
        {
            //按系统设置取出 过滤时间，
            var setting = sysSetting.GetSetting("SYS-10072");
            //格式，[-1,09:00:00]-[-1,11:00:00]
            //[-1,09:00:00]:当日偏移量的年月日时间，[内置时间]
            //[-1,11:00:00]:当日偏移量的年月日时间，[内置时间]
            //[-1,09:00:00]--[-1,11:00:00] 构成时刻区间
            Regex regex = new Regex(@"^\[(-?\d+)\,((20|21|22|23|[0-1]\d):([0-5]\d):([0-5]\d))\]\-\[(-?\d+)\,((20|21|22|23|[0-1]\d):([0-5]\d):([0-5]\d))\]$", RegexOptions.Singleline);
            // A missing or empty setting and a malformed value raise different business errors. In
            // the match, groups 1 and 6 are the day offsets of the start and end, and groups 3-5
            // and 8-10 are their hour, minute and second, with hours limited to 00-23.
            if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
            {
                if (!regex.IsMatch(setting.VALUE))
                {
                    throw new BusinessException(C.R("SamplingContainerTask_FetchStrategy_000002"));
                }

                var match = regex.Match(setting.VALUE);
                //静态开始  
                var startLimit = Utility.JointDateTime(match.Groups[1].Value, match.Groups[3].Value, match.Groups[4].Value, match.Groups[5].Value);//[-1,09:00:00]
                var endLimit = Utility.JointDateTime(match.Groups[6].Value, match.Groups[8].Value, match.Groups[9].Value, match.Groups[10].Value);//[-1,11:00:00]

                // An end equal to the start is accepted and gives an empty window, because the
                // query uses >= start and < end.
                if (endLimit < startLimit)
                {
                    throw new BusinessException(C.R("SamplingContainerTask_FetchStrategy_000002"));
                }
                else
                {
                    return new CalcTimePeriod.TimePeriod() { StartDate = startLimit, EndDate = endLimit };
                }
            }
            else
            {
                throw new BusinessException(C.R("SamplingContainerTask_FetchStrategy_000003"));
            }

        }
        /// <summary>
        /// Row shape shared by the ratio SQL result and the merged groups;
        /// SAMPLING_CONTAINER_ID_LIST holds comma-joined container IDs.
        /// </summary>
        class BraritoSamplingLogic
        {
            /// <summary>
            /// 【变】抽检周转箱名称
            /// </summary>
            public string SAMPLING_CONTAINER_ID_LIST { get; set; }
            /// <summary>
            /// 【变】逻辑仓库名称
            /// </summary>
            public string LOGICAL_WH_ID { get; set; }
            /// <summary>
            /// 【变】抽检比率
            /// </summary>
            public decimal SAMPLING_RATIO_COEFFICIENT { get; set; }
        }
    }
}
