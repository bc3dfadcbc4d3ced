/*
 * Loads the pick lines for one task rule detail and marks them as tasked. Init must run first: it
 * registers the rule in the shared rule cache, then builds the detail handler and the rule's
 * repository. GetProcessData runs that repository's SQL and passes the rows to the handler's
 * filter, and SetCreateTasked hands rows back to the same handler to be marked.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.WavePickTaskRepository;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    public class GeneratePickTaskDataProcess
    {
        private IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public GeneratePickTaskDataProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.crud = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.cacheRuleData = unity.Resolve<CacheGenerateTaskRuleData>();
        }

        /// <summary>
        /// The lines of one rule detail of the task rule for the orders, as GeneratePickTaskProcessorBase reads
        /// them: the query of the rule's bill type and mode (its repository) and the rule's detail filter.
        /// </summary>
        public void Init(string ruleId, generate_task_rule_detail ruleDetail, List<string> orderIds)
        {
            // GetTaskRule takes no id, so the rule has to be registered in the cache before it is
            // read on the next line.
            cacheRuleData.Register(ruleId);
            var rule = cacheRuleData.GetTaskRule();
            this.detailProcess = new DetailProcessFactory(unity).Create(rule);
            this.dynamicRepo = new Repository.WavePickTaskRepository.WavePickTaskRepositoryFactory(unity).Create(rule);
            this.dynamicRepo.Init(ruleDetail, orderIds);
        }
        private WavePickTaskRepositoryBase dynamicRepo;
        private DetailProcessBase detailProcess;

        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase crud;
        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private CacheGenerateTaskRuleData cacheRuleData;

        public List<WavePickTaskReturn> GetProcessData()
        {
            // The repository's SQL runs with no parameters and each row maps to a
            // WavePickTaskReturn; the handler chosen in Init then removes the rows it rejects.
            var detail = crud.SqlQuery<WavePickTaskReturn>(dynamicRepo.GetSql(), null);
            // Only the order id and pick id of each row go into the log, not the whole row.
            LogEx.LogInfo("查询结果:" + nameof(WavePickTaskReturn) + ":" + JsonConvert.JsonSerializer(detail.Select(n => new { n.SHIPPING_ORDER_ID, n.PICK_ID }).ToList(), false));
            return detailProcess.FilterDetails(detail);
        }

        public void SetCreateTasked(List<WavePickTaskReturn> details)
        {
            detailProcess.SetCreateTasked(details);
        }
    }
}
