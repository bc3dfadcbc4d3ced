/*
 * Defines the base for assignment dimensions, which decide how outbound device tasks share
 * shipping port locations. Each subclass supplies a dimension code, an Id for the current task and
 * three SQL fragments (join, filter and select). These fragments are spliced into two query
 * templates. Init must set the task and rule detail before Id or either query is used, because
 * both read them. GetShippingPortLoc looks for a location already used by an open outbound task
 * with the same dimension value and port type, so that the task can reuse it. GetAssignCount
 * reports, for each candidate location, how many distinct dimension values occupy it. Values held
 * in the shared cache are merged with those from the database.
 */
using Dapper;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Dimension
{
    /// <summary>
    /// 维度基类
    /// </summary>
    public abstract partial class DimensionBase
    {
        /// <summary>
        /// 仓储封装
        /// </summary>
        protected UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// 仓储
        /// </summary>
        protected CrudRepositoryBase repo;
        /// <summary>
        /// 分仓缓存数据
        /// </summary>
        protected CacheAssignShippingPortLocData cacheData;

        protected DimensionBase(Quantum.Framework.IWmsWorkContext unity)
        {
            // All three collaborators are resolved from the same work context. The cache object is
            // therefore whatever instance that context hands out.
            this.unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.cacheData = unity.Resolve<CacheAssignShippingPortLocData>();
        }

        /// <summary>
        /// 任务
        /// </summary>
        protected device_interactive_task task;

        /// <summary>
        /// 出库单号
        /// </summary>
        protected string ShippingOrderId => task.ORDER_ID.Split(",").First();

        /// <summary>
        /// 规则明细
        /// </summary>
        protected exit_assign_rule_detail ruleDetail;

        /// <summary>
        /// SQL模板
        /// </summary>
        private string SqlTemplate
        {
            get
            {
                // Selects locations held by outbound tasks that are not Ended or Completed, whose
                // location is non-empty and whose port type matches @OutLocType. The subclass join
                // and filter then narrow this to the same dimension value. The two status ordinals
                // are written into the SQL text as literals.
                string sql = $@"SELECT dit.{nameof(device_interactive_task.SHIPPING_PORT_LOC)}
                    FROM DEVICE_INTERACTIVE_TASK dit
                    INNER JOIN DEVICE_INTERACTIVE_TASK_DETAIL ditd
                    ON dit.{nameof(device_interactive_task.DEVICE_INTERACTIVE_TASK_ID)} = ditd.{nameof(device_interactive_task_detail.DEVICE_INTERACTIVE_TASK_ID)} 
                    {BuildInnerJoin()}
                    WHERE dit.{nameof(device_interactive_task.MODULE)} = 'OutBound' 
                    AND dit.{nameof(device_interactive_task.SHIPPING_PORT_LOC)} IS NOT NULL 
                    AND dit.{nameof(device_interactive_task.SHIPPING_PORT_LOC)} != ''
                    AND dit.{nameof(device_interactive_task.SHIPPING_PORT_TYPE)} = @OutLocType
                    AND dit.{nameof(device_interactive_task.EXECUTE_STATUS)} NOT IN ({DeviceExcuteStatus.Ended.Ordinal()},{DeviceExcuteStatus.Completed.Ordinal()})
                    {BuildSqlWhere()}";
                return sql;
            }
        }

        /// <summary>
        /// 指定数量SQL模板
        /// </summary>
        private string AssignCountSqlTemplate
        {
            get
            {
                // This template has no location or port-type filter and takes the module as a
                // parameter. The subclass select adds the Id column that the counting step groups
                // on.
                string sql = $@"SELECT dit.{nameof(device_interactive_task.SHIPPING_PORT_LOC)} AS {nameof(TaskShippingPortLoc.ShippingPortLoc)} {BuildSelect()}
                    FROM DEVICE_INTERACTIVE_TASK dit
                    INNER JOIN DEVICE_INTERACTIVE_TASK_DETAIL ditd
                    ON dit.{nameof(device_interactive_task.DEVICE_INTERACTIVE_TASK_ID)} = ditd.{nameof(device_interactive_task_detail.DEVICE_INTERACTIVE_TASK_ID)}
                    {BuildInnerJoin()}
                    WHERE dit.{nameof(device_interactive_task.MODULE)} = @Module
                    AND dit.{nameof(device_interactive_task.EXECUTE_STATUS)} NOT IN ({DeviceExcuteStatus.Ended.Ordinal()},{DeviceExcuteStatus.Completed.Ordinal()})";
                return sql;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(device_interactive_task task, exit_assign_rule_detail ruleDetail)
        {
            // Both values are required by the queries and by the subclasses' Id properties, so
            // Init must run before them.
            this.task = task;
            this.ruleDetail = ruleDetail;
        }

        /// <summary>
        /// 维度标识
        /// </summary>
        protected abstract string Dimension { get; }

        /// <summary>
        /// ID
        /// </summary>
        public abstract string Id { get; }

        /// <summary>
        /// 获取行尾暂存位
        /// </summary>
        /// <returns></returns>
        public virtual string GetShippingPortLoc()
        {
            // Without a dimension value there is nothing to match. Null is returned without
            // querying; NoneDimension always takes this path.
            if (string.IsNullOrEmpty(Id))
            {
                return null;
            }

            // A null OUT_LOC_TYPE is sent as an empty string, which matches only tasks whose port
            // type is empty. There is no ORDER BY, so when several locations match, the database
            // decides which row comes first.
            return repo.SqlQuery<device_interactive_task>(SqlTemplate, new { Id, OutLocType = ruleDetail.OUT_LOC_TYPE ?? string.Empty }).FirstOrDefault()?.SHIPPING_PORT_LOC;
        }

        /// <summary>
        /// 获取指定数量
        /// </summary>
        /// <param name="portLocs">暂存位集合</param>
        /// <returns></returns>
        public virtual Dictionary<string, int> GetAssignCount(List<string> portLocs)
        {
            // The appended filter limits the counted rows to the candidate locations passed in.
            string tempSql = AssignCountSqlTemplate + $" AND dit.{nameof(device_interactive_task.SHIPPING_PORT_LOC)} IN @PortLocs";
            // The module defaults to OutBound through GetModule. A null module is sent as an empty
            // string.
            List<TaskShippingPortLoc> data = repo.SqlQuery<TaskShippingPortLoc>(tempSql, new { Module = GetModule() ?? string.Empty, PortLocs = portLocs });

            // Cache keys are dimension ids and values are locations. They are added as extra rows,
            // so assignments recorded in the cache are counted alongside those in the database.
            Dictionary<string, string> cacheMap = cacheData.GetShippingPortLocMap(Dimension, portLocs);
            if (cacheMap != null && cacheMap.Any())
            {
                IEnumerable<TaskShippingPortLoc> portLocMaps = cacheMap.Select(x => new TaskShippingPortLoc { Id = x.Key, ShippingPortLoc = x.Value });

                data.AddRange(portLocMaps);
            }

            // Counts distinct ids per location. For example, rows (L1,A), (L1,A), (L1,B) and
            // (L2,C) give L1=2 and L2=1. A candidate with no rows is missing from the result
            // instead of mapping to 0.
            return data.GroupBy(x => x.ShippingPortLoc).ToDictionary(x => x.Key, x => x.GroupBy(x => x.Id).Count());
        }

        /// <summary>
        /// 内联
        /// </summary>
        /// <returns></returns>
        protected abstract string BuildInnerJoin();

        /// <summary>
        /// SQL条件
        /// </summary>
        /// <returns></returns>
        protected abstract string BuildSqlWhere();

        protected abstract string BuildSelect();

        /// <summary>
        /// Subclasses may override this to count within another module, as the task dimension does.
        /// </summary>
        protected virtual string GetModule()
        {
            return nameof(SystemModuleNumber.OutBound);
        }
    }

    /// <summary>
    /// Holds one result row of the count query. Its property names match the SQL aliases, so each
    /// row carries a location and the dimension value occupying it.
    /// </summary>
    public class TaskShippingPortLoc
    {
        /// <summary>
        /// 出货暂存位
        /// </summary>
        public string ShippingPortLoc { get; set; }

        /// <summary>
        /// Id
        /// </summary>
        public string Id { get; set; }
    }
}
