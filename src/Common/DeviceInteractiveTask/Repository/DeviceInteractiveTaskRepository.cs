/*
 * Changes the execute status of device_interactive_task rows through raw SQL templates, and also
 * runs read-only searches over tasks and their detail rows. Disabling uses the VERSION column as
 * an optimistic lock, while releasing back to New writes VERSION back without checking it. Each
 * task that DisabledTask changes is recorded in an instance set. ReleaseToNewTask acts only on
 * tasks in that set, so a release has an effect only after a successful disable on the same
 * repository instance.
 */
using Quantum.FrameWorkCore.Configuration;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Error.Handle;
using Quantum.FrameWorkCore.UnitOfWork;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Enum;
using System.Data;
using Quantum.Framework.Core.Ey.Helpers;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.TaskData;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    public class DeviceInteractiveTaskRepository : IDeviceInteractiveTaskRepository
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private static readonly string statusRevertVersionSql;
        private static readonly string statusWithVersionSql;
        /// <summary>
        /// Tasks this instance has disabled and not yet released. ReleaseToNewTask consults this
        /// set, and it is never shared between instances.
        /// </summary>
        private readonly HashSet<device_interactive_task> versionUpdated;

        static DeviceInteractiveTaskRepository()
        {
            // The update matches only while the stored VERSION still equals the caller's value,
            // and it raises VERSION by one. For example, VERSION 3 becomes 4, but if another
            // writer already changed the row, zero rows are updated.
            statusWithVersionSql = $"UPDATE {nameof(device_interactive_task).ToUpper()} SET EXECUTE_STATUS=#STATUS#,VERSION=#VERSION# + 1 WHERE DEVICE_INTERACTIVE_TASK_ID='#ID#' AND VERSION=#VERSION#;";
            // Writes status and VERSION back without any version condition, undoing the increment
            // made by the first template.
            statusRevertVersionSql = $"UPDATE {nameof(device_interactive_task).ToUpper()} SET EXECUTE_STATUS=#STATUS#,VERSION=#VERSION# WHERE DEVICE_INTERACTIVE_TASK_ID='#ID#';";
        }

        public DeviceInteractiveTaskRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.versionUpdated = new HashSet<device_interactive_task>();
        }

        public bool DisabledTask(device_interactive_task task)
        {
            // Counts as success only when exactly one row changed. A null VERSION is sent as 0.
            bool setSuccess = repo.ExecuteSqlCommand(statusWithVersionSql.Replace("#STATUS#", TaskStatus.Disabled.Ordinal().ToString()).Replace("#ID#", EscapeSqlLiteral(task.DEVICE_INTERACTIVE_TASK_ID)).Replace("#VERSION#", task.VERSION.GetValueOrDefault().ToString())) == 1;
            if (setSuccess && !versionUpdated.Contains(task))
            {
                versionUpdated.Add(task);
            }
            return setSuccess;
        }

        public void ReleaseToNewTask(device_interactive_task task)
        {
            if (versionUpdated.Contains(task))
            {
                // DisabledTask never changes task.VERSION, so the value held by the entity is
                // still the pre-increment one. Writing it back restores the row's VERSION along
                // with status New.
                unitOfWorkWrap.ExecuteRevertVersion(statusRevertVersionSql.Replace("#STATUS#", TaskStatus.New.Ordinal().ToString()).Replace("#ID#", EscapeSqlLiteral(task.DEVICE_INTERACTIVE_TASK_ID)).Replace("#VERSION#", task.VERSION.GetValueOrDefault().ToString()));
                versionUpdated.Remove(task);
            }
        }

        /// <summary>
        /// Doubles backslashes and single quotes so the id stays inside its quoted SQL literal. A
        /// null id stays null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        public List<device_interactive_task> Search(SearchParameters search)
        {
            return repo.GetByPage<device_interactive_task>(search).ToList();
        }

        public List<device_interactive_task> Search(Expression<Func<device_interactive_task, bool>> conditions)
        {
            return repo.GetByQuery(conditions, true).ToList();
        }

        public List<device_interactive_task_detail> SearchDetails(QueryModel filter)
        {
            // The dynamic QueryModel is applied to the queryable detail set before the rows are
            // materialized.
            return repo.GetQueryableByQuery<device_interactive_task_detail>().Where(filter).ToList();
        }
    }
}
