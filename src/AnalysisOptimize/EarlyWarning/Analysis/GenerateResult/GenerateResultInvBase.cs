/*
 * Generates stock warnings for one rule line. Generate copies the line's conditions and lets
 * subclasses add to them, then loads the sku rows for the SKU_ID condition's ids. It queries
 * vinventory without tracking and folds the rows through the line's summary dimension. It keeps
 * rows whose sku is known and that the subclass's IsMatch accepts, and maps them to
 * early_warning_result_inv rows tagged with the rule ids. Subclasses shape this through
 * AppendConditions, PrepareSkuInfos and IsMatch, and PrepareSkuInfos must run before Filter
 * because Filter and IsMatch read what it fills.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum.EarlyWarning;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Compare;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult
{
    /// <summary>
    /// 查询库存数据后，比较，筛选数据的抽象基类
    /// 库存/入库时间/货龄
    /// </summary>
    public abstract class GenerateResultInvBase : GenerateResultBase
    {
        private readonly CrudRepositoryBase repo;
        /// <summary>
        /// Keyed by owner and sku through CommonMethod.GenerateUniqueKey, and refilled by
        /// PrepareSkuInfos on each Generate.
        /// </summary>
        private Dictionary<string, v_sku_list> skus;
        private SummaryFactory summaryFactory;

        public GenerateResultInvBase(CrudRepositoryBase repo,
            CompareProcessor compareProcessor,
            SummaryFactory summaryFactory)
            : base(compareProcessor)
        {
            this.repo = repo;
            this.summaryFactory = summaryFactory;
        }

        /// <summary>
        /// Loads the stock of the rule's conditions, sums it up per the rule detail, keeps the rows
        /// that match and returns them tagged with the rule.
        /// </summary>
        public override IList<IEarlyWarningResult> Generate()
        {
            // Copying keeps AppendConditions away from the list held in Conditions, so a second
            // Generate does not add the stock condition twice. A null list counts as empty.
            var conditions = new List<ConditionItem>(Conditions ?? new List<ConditionItem>());
            AppendConditions(conditions);
            PrepareSkuInfos(GetSkuIds(conditions).ToList());
            var query = repo.GetQueryableByQuery<vinventory>()
                .Where(new QueryModel() { Items = conditions })
                .AsNoTracking();
            var invs = Filter(Summary(query));
            var results = WmsAutoMapper.Mapper.Map<List<early_warning_result_inv>>(invs);
            BindRuleInfo(results);
            return results.ConvertAll(x => (IEarlyWarningResult)x);
        }

        /// <summary>
        /// sku是否符合条件
        /// </summary>
        protected abstract bool IsMatch(vinventory inv, v_sku_list sku);

        /// <summary>
        /// 根据汇总条件，进行数据汇总
        /// </summary>
        private IQueryable<vinventory> Summary(IQueryable<vinventory> query)
        {
            return summaryFactory.Create(RuleDetail).Summary(query);
        }

        /// <summary>
        /// 过滤预警数据
        /// </summary>
        private List<vinventory> Filter(IQueryable<vinventory> query)
        {
            var invs = new List<vinventory>();
            // A row whose owner and sku pair has no sku row is dropped without reaching IsMatch.
            foreach (var inv in query)
            {
                var sku = GetSku(inv.OWNER_ID, inv.SKU_ID);
                if (sku == null)
                {
                    continue;
                }
                if (IsMatch(inv, sku))
                {
                    invs.Add(inv);
                }
            }
            return invs;
        }

        /// <summary>
        /// 关联规则信息
        /// </summary>
        private void BindRuleInfo(List<early_warning_result_inv> results)
        {
            foreach (var result in results)
            {
                result.EARLY_WARNING_RULE_ID = RuleDetail.EARLY_WARNING_RULE_ID;
                result.EARLY_WARNING_RULE_LINE_ID = RuleDetail.LINE_ID;
            }
        }

        private string[] GetSkuIds(List<ConditionItem> conditions)
        {
            // Precondition: the conditions hold a SKU_ID item whose Value is a string array, and
            // the first such item is the one used.
            return conditions.FirstOrDefault(x => x.Field == "SKU_ID").Value as string[];
        }

        private v_sku_list GetSku(string ownerId, string skuId)
        {
            return skus.GetValueOrDefault(CommonMethod.GenerateUniqueKey(ownerId, skuId));
        }
        
        protected virtual void PrepareSkuInfos(List<string> skuIds)
        {
            // Only the sku id is filtered in the database. The key adds the owner, so one sku
            // under two owners gives two entries, while a repeated owner and sku pair would make
            // ToDictionary throw.
            skus = repo.GetByQuery<v_sku_list>(x => skuIds.Contains(x.SKU_ID), true, false)
                .ToDictionary(x => CommonMethod.GenerateUniqueKey(x.OWNER_ID, x.SKU_ID), x => x);
        }

        protected virtual void AppendConditions(List<ConditionItem> conditions)
        {
            // Default extra condition that keeps only rows whose INV_QTY is above zero. Subclasses
            // that override this with an empty body keep rows whatever their quantity.
            conditions.Add(new ConditionItem()
            {
                Field = "INV_QTY",
                Method = QueryMethod.GreaterThan,
                Value = 0
            });
        }
    }
}
