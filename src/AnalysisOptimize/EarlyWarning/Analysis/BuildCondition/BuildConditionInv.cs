/*
 * Builds the search conditions for inventory warnings. Constraint lines on the SKU table are run
 * against v_sku_list and become one SKU_ID IN list. The rule's owner is then added. Every SKU_ID
 * condition is then folded into a single IN over the SKUs that had inventory transactions since
 * the rule's previous run. That run time comes from the job service through the warning job data
 * processor, and the transacted SKUs are queried in windows of at most ten days and kept on the
 * instance.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Configration.Service.Job;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Rule.Job;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.BuildCondition
{
    /// <summary>
    /// 构建库存数据预警条件
    /// </summary>
    public class BuildConditionInv : BuildConditionBase
    {
        CrudRepositoryBase repo;
        GenerateEarlyWarningJobDataProcessor jobDataProcessor;
        IJobProcessorService jobService;
        public BuildConditionInv(IWmsWorkContext unity, CrudRepositoryBase repo, GenerateEarlyWarningJobDataProcessor jobDataProcessor,
            IJobProcessorService jobService) : base(unity)
        {
            this.repo = repo;
            this.jobDataProcessor = jobDataProcessor;
            this.jobService = jobService;
        }

        /// <summary>
        /// These come out as "SKU", matched exactly against a constraint line's TABLE_NAME_SC, and
        /// "SKU_ID", the field of every SKU condition.
        /// </summary>
        string SkuTable => nameof(sku).ToUpper();
        string SkuField => $"{nameof(sku.SKU_ID)}".ToUpper();

        /// <summary>
        /// 构建预警条件
        /// 在上次生成预警到现在这段时间，如果库存分类没有发生库存事务，则不生成预警
        /// </summary>
        /// <param name="ruleDetail"></param>
        public override List<ConditionItem> Build(early_warning_rule_detail ruleDetail)
        {
            List<ConditionItem> conditions = base.Build(ruleDetail);
            AppendOwnerCondition(conditions);
            AppendSkuCondition(conditions);
            return conditions;
        }

        void AppendOwnerCondition(List<ConditionItem> conditions)
        {
            // Only a rule with an owner narrows the data to that OWNER_ID.
            if (!Rule.OWNER_ID.IsEmpty())
            {
                conditions.Add(new ConditionItem()
                {
                    Field = $"{nameof(v_inv_light_detail.OWNER_ID)}",
                    Method = QueryMethod.EQUAL,
                    Value = Rule.OWNER_ID
                });
            }
        }

        /// <summary>
        /// 添加商品查询条件
        /// </summary>
        /// <param name="conditions"></param>
        void AppendSkuCondition(List<ConditionItem> conditions)
        {
            List<string> invTranSkuIds = GetInvTranSkuIds();   // 构建所有需要预警的商品编号，通过库存事务去构建
            List<string> skuIds = new List<string>();
            // Collects SKU ids from every SKU_ID condition, whether its value is a single string
            // or a list such as the one built in BuildConstraintCondition; other value types are
            // ignored.
            List<ConditionItem> skuConditions = conditions.Where(x => x.Field == SkuField).ToList();
            foreach (var skuCon in skuConditions)
            {
                if (skuCon.Value is string)
                {
                    skuIds.Add(skuCon.Value as string);
                }
                if (skuCon.Value is IEnumerable<string> values)
                {
                    skuIds.AddRange(values);
                }
            }
            // All SKU_ID conditions become one IN condition: with none, every transacted SKU;
            // otherwise only transacted SKUs also named in them, e.g. constraint SKUs {A, B} and
            // transacted {B, C} give IN {B}.
            conditions.RemoveAll(x => x.Field == SkuField);
            conditions.Add(new ConditionItem()
            {
                Field = SkuField,
                Method = QueryMethod.IN,
                Value = skuConditions.Count == 0 ? invTranSkuIds.ToArray() : invTranSkuIds.Intersect(skuIds).ToArray()
            });
        }

        /// <summary>
        /// 构建约束查询条件
        /// </summary>
        /// <param name="constraints"></param>
        protected override List<ConditionItem> BuildConstraintCondition(List<constraints_detail> constraints)
        {
            // Lines on the SKU table are split off here; the rest convert as in the base class.
            List<ConditionItem> conditions = constraints.Where(x => x.TABLE_NAME_SC != SkuTable).ToRuleSetValue().ToSearchQuery().Items;
            List<constraints_detail> skuConstraints = constraints.Where(x => x.TABLE_NAME_SC == SkuTable).ToList();
            if (!skuConstraints.IsEmpty())
            {
                // The SKU lines are evaluated against v_sku_list, and the matching SKU_IDs become
                // one IN condition that AppendSkuCondition later merges.
                QueryModel query = skuConstraints.ToRuleSetValue().ToSearchQuery();
                List<string> skuIds =repo.GetQueryableByQuery<v_sku_list>().Where(query).Select(x => x.SKU_ID).ToList();
                conditions.Add(new ConditionItem()
                {
                    Field = SkuField,
                    Method = QueryMethod.IN,
                    Value = skuIds
                });
            }
            return conditions;
        }

        /// <summary>
        /// Null until the first GetInvTranSkuIds call on this instance; later calls return it
        /// without querying again.
        /// </summary>
        List<string> invTranSkuIds;
        /// <summary>
        /// 获取库存事务发生商品编号集合
        /// </summary>
        /// <returns></returns>
        List<string> GetInvTranSkuIds()
        {
            if (invTranSkuIds != null)
            {
                return invTranSkuIds;
            }
            invTranSkuIds = new List<string>();
            DateTime startTime = GetPrevExecuteTime();
            DateTime endTime = DateTime.Now;
            // Splits the span into half-open windows of at most ten days, e.g. a previous run 25
            // days ago gives three queries: days 0–10, 10–20, and 20 to now. Nothing is queried
            // when the previous run is not earlier than now.
            while (startTime < endTime)
            {
                DateTime endTime1 = startTime.AddDays(10);
                if (endTime1 > endTime)
                {
                    endTime1 = endTime;
                }
                QueryModel query = new QueryModel()
                {
                    Items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            Field = $"{nameof(inv_trans.TRANS_DATE)}",
                            Method = QueryMethod.GREATERTHANOREQUAL,
                            Value = startTime
                        },
                        new ConditionItem()
                        {
                            Field = $"{nameof(inv_trans.TRANS_DATE)}",
                            Method = QueryMethod.LESSTHAN,
                            Value = endTime1
                        }
                    }
                };
                List<string> skuIds = repo.GetQueryableByQuery<inv_trans>().Where(query).Select(x => x.SKU_ID).Distinct().ToList();
                invTranSkuIds.AddRange(skuIds);
                startTime = endTime1;
            }
            // The same SKU can turn up in several windows, so the result is deduplicated again.
            return invTranSkuIds.Distinct().ToList();
        }

        /// <summary>
        /// 获取上次生成预警的执行时间
        /// </summary>
        /// <returns></returns>
        DateTime GetPrevExecuteTime()
        {
            // The processor gets the rule and its timer and is handed to the job service before
            // the previous run time is asked for.
            jobDataProcessor.Init(Rule.EARLY_WARNING_RULE_ID, Rule.TIMER_ID);
            jobService.SetGenerateProcessor(jobDataProcessor);
            DateTime? lastTime = jobService.GetPrevExecuteTime();
            // With no recorded run the last 30 days are scanned, which is three ten-day windows.
            lastTime ??= DateTime.Now.AddDays(-30);
            return lastTime.Value;
        }
    }
}
