/*
 * Produces the putaway task details for putaway confirmation. Init either loads a receipt's
 * existing tasks, optionally narrowed by a dynamic filter, or copies a given list. SetProcessData
 * instead checks the target location and builds new tasks through PutawayProcessor. Both replace
 * the tasks list, which GetProcessData returns keyed to each task's putaway quantity.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess
{
    public partial class DefaultGeneratePutawayTaskProcess : IGeneratePutawayTaskProcess
    {
        private Quantum.Framework.IWmsWorkContext _unity;
        private List<putaway_task_detail> tasks;
        private List<putaway_detail> putawayDetails;
        private bool isGenerateTask;
        private string actualLoc;
        private decimal? putawayQty;
        private CrudRepositoryBase repo;

        public DefaultGeneratePutawayTaskProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        public void Init(string receiptId, QueryModel filter = null)
        {
            // The filter is applied on top of the receipt condition, so it can only narrow that
            // receipt's tasks.
            IQueryable<putaway_task_detail> queryable = repo.GetQueryableByQuery<putaway_task_detail>(p => p.RECEIPT_ID == receiptId, false);
            if (filter != null)
            {
                queryable = queryable.Where(filter, "");
            }
            tasks = queryable.ToList();
        }

        public void Init(IList<putaway_task_detail> tasks)
        {
            // ToList keeps a separate list, so later changes to the caller's list do not affect
            // it.
            this.tasks = tasks.ToList();
        }

        public Dictionary<putaway_task_detail, decimal> GetProcessData()
        {
            // PUTAWAY_QTY.Value throws for a task with no quantity.
            return tasks.ToDictionary(n => n, n => n.PUTAWAY_QTY.Value);
        }

        public void SetProcessData(List<putaway_detail> datas, string actualLoc, bool isGenerateTask = false, decimal? qty = null)
        {
            // A null or empty line list is refused before any location lookup.
            if (datas == null || !datas.Any())
            {
                throw new BusinessException(C.R("PUTAWAY_DETAIL") + C.R("IS_NOT_NULL"));
            }

            this.actualLoc = actualLoc;
            // Passing the field by ref replaces the given code with the stored LOC value, so tasks
            // carry the location as the repository holds it.
            CheckLoc(ref this.actualLoc);
            this.isGenerateTask = isGenerateTask;
            putawayQty = qty;
            putawayDetails = datas;

            // Rebuilding tasks here discards anything Init loaded.
            GeneratePutawayTaskDetail();
        }

        /// <summary>The location must exist; the reference is set to its stored code.</summary>
        private void CheckLoc(ref string loc)
        {
            // Copied to a local because a ref parameter cannot be used inside a lambda.
            var code = loc;
            var location = repo.Get<location>(n => n.LOC == code, false);
            if (location == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("LOC"), code));
            }
            loc = location.LOC;
        }

        /// <summary>
        /// The putaway tasks of the putaway lines to the actual location (PutawayProcessor.CreateTask per line of its receipt), for
        /// the given quantity or what each line still has to put away; isGenerateTask marks them for device tasks.
        /// </summary>
        private void GeneratePutawayTaskDetail()
        {
            // Starts a fresh list on each call.
            tasks = new List<putaway_task_detail>();
            var processor = _unity.Resolve<PutawayProcessor>();
            foreach (var receipt in putawayDetails.GroupBy(n => n.RECEIPT_ID))
            {
                // Lines are grouped by receipt so SetProcessData runs once per receipt, before
                // CreateTask is called for that receipt's lines.
                processor.SetProcessData(receipt.Key);
                foreach (var detail in receipt)
                {
                    // The same putawayQty goes to every line, so a non-null quantity applies to
                    // each line rather than being split across them.
                    tasks.AddRange(processor.CreateTask(detail, actualLoc, isGenerateTask, putawayQty));
                }
            }
        }
    }
}
