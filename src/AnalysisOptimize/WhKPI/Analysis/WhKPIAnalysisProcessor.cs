/*
 * Runs one KPI assessment. Init registers the rule id with the shared rule data, and Execute then
 * works on that rule. Execute checks that the rule exists, generates KPI data with the generator
 * of its ASSESSMENT_WAY, and builds a result record from the rule fields and counts. It then sets
 * the result, score and qualification, and inserts the record. The order of these steps matters:
 * SetScore and SetIsQualified both read the ASSESSMENT_RESULT that SetResult stores. When nothing
 * was assessed, those three fields stay unset, but the record is still saved.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateResult;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.CalculateScore;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.CalculateOperator;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using SCM.WMS7.Service.IService;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis
{
    public class WhKPIAnalysisProcessor : IWhKPIAnalysisProcessor
    {
        private CrudRepositoryBase repo;
        private BaseService fillService;
        private IWhKpiRuleRelatedData ruleRelatedData;
        private IGenerateKPIDataFactory generateKPIDataFactory;
        private ICalculateResultProcessor calculateResult;
        private ICalculateScoreFactory calculateScoreFactory;
        private ICalculateOperatorProcessor calculateOperator;

        public WhKPIAnalysisProcessor(CrudRepositoryBase repo, IWhKpiRuleRelatedData ruleRelatedData, IGenerateKPIDataFactory generateKPIDataFactory, ICalculateResultProcessor calculateResult, ICalculateScoreFactory calculateScoreFactory, ICalculateOperatorProcessor calculateOperator, BaseService fillService)
        {
            this.repo = repo;
            this.ruleRelatedData = ruleRelatedData;
            this.generateKPIDataFactory = generateKPIDataFactory;
            this.calculateResult = calculateResult;
            this.calculateScoreFactory = calculateScoreFactory;
            this.calculateOperator = calculateOperator;
            this.fillService = fillService;
        }

        /// <summary>
        /// Re-read from ruleRelatedData on every access.
        /// </summary>
        private wh_kpi_rule Rule { get => ruleRelatedData.GetOrder(); }

        public void Init(string ruleId)
        {
            // Execute reads the rule only through ruleRelatedData, so Init must be called with the
            // rule id first.
            ruleRelatedData.Register(ruleId);
        }

        public void Execute()
        {
            // Runs first so a missing rule gives a clear business error instead of failing on a
            // field read.
            CheckRuleExist();
            var kpiData = GenerateKPIData();
            var result = InitKPIResult(kpiData);
            SetResult(result, kpiData);
            SetScore(result, kpiData);
            SetIsQualified(result);
            SaveKPIResult(result);
        }

        private KPIDataDTO GenerateKPIData()
        {
            // An unknown ASSESSMENT_WAY stops the run before any data is read.
            var methodOption = Rule.ASSESSMENT_WAY.ToEnum<AssessmentMethod>();
            if (methodOption == null)
                throw new BusinessException($"考核方式{Rule.ASSESSMENT_WAY}没有匹配的AssessmentMethod");
            var generate = generateKPIDataFactory.Create(methodOption.Value);
            return generate.Generate();
        }

        private wh_kpi_assessment_result InitKPIResult(KPIDataDTO kpiData)
        {
            // The qualified count is total minus abnormal; for example, 200 total and 15 abnormal
            // give 185. Abnormal ids are joined with commas, and an empty set gives an empty
            // string.
            return new wh_kpi_assessment_result
            {
                KPI_RULE_ID = Rule.KPI_RULE_ID,
                BUSINESS_TYPE = Rule.BUSINESS_TYPE,
                QUERY_CYCLE = Rule.QUERY_CYCLE,
                QUERY_TIME_FIELD = Rule.QUERY_TIME_FIELD,
                ASSESSMENT_WAY = Rule.ASSESSMENT_WAY,
                ASSESSMENT_DIMENSION = Rule.ASSESSMENT_DIMENSION,
                ASSESSMENT_START_TIME = kpiData.StartDate,
                ASSESSMENT_END_TIME = kpiData.EndDate,
                TOTAL_ASSESSMENTS_COUNT = kpiData.TotalCount,
                ASSESSMENTS_UNQUALIFIED_COUNT = kpiData.AbnormalCount,
                ASSESSMENTS_QUALIFIED_COUNT = kpiData.TotalCount - kpiData.AbnormalCount,
                ABNORMAL_ORDER_ID = string.Join(",", kpiData.AbnormalOrderIds)
            };
        }

        private void SetResult(wh_kpi_assessment_result result, KPIDataDTO kpiData)
        {
            // With a total of zero, no result is calculated and ASSESSMENT_RESULT stays unset.
            if (kpiData.TotalCount == 0)
                return;
            result.ASSESSMENT_RESULT = calculateResult.Calculate(kpiData);
        }

        private void SetScore(wh_kpi_assessment_result result, KPIDataDTO kpiData)
        {
            // Scoring is skipped when nothing was assessed, no scoring way is set, or the
            // configured score is not positive. TotalCount above zero means SetResult has already
            // stored the result read below.
            if (kpiData.TotalCount == 0 || string.IsNullOrEmpty(Rule.SCORING_WAY) || Rule.ASSESSMENT_SCORE.GetValueOrDefault() <= 0)
                return;
            var methodOption = Rule.SCORING_WAY.ToEnum<ScoringWay>();
            if (methodOption == null)
                throw new BusinessException($"评分方式{Rule.SCORING_WAY}没有匹配的ScoringWay");
            var data = new CalculateScoreDataDTO
            {
                KPIResult = result.ASSESSMENT_RESULT.Value,
                AbnormalOrderIds = kpiData.AbnormalOrderIds.ToList()
            };
            var factory = calculateScoreFactory.Create(methodOption.Value);
            result.ASSESSMENT_SCORE = factory.Calculate(data);
        }

        private void SetIsQualified(wh_kpi_assessment_result result)
        {
            // TOTAL_ASSESSMENTS_COUNT mirrors kpiData.TotalCount, so a zero total, like a
            // benchmark of zero or less, leaves IS_QUALIFIED unset.
            if (result.TOTAL_ASSESSMENTS_COUNT == 0 || Rule.PASSING_BENCHMARK_VAL.GetValueOrDefault() <= 0)
                return;
            var operatorOption = Rule.PASSING_BENCHMARK_OPTIONS.ToEnum<CalculationOperator>();
            if (operatorOption == null)
                throw new BusinessException($"运算符{Rule.PASSING_BENCHMARK_OPTIONS}没有匹配的CalculationOperator");
            // Init must come before IsMatch, which compares the result with PASSING_BENCHMARK_VAL
            // using the chosen operator. For example, an at-least operator with result 95 and
            // benchmark 90 gives "Y".
            calculateOperator.Init(operatorOption.Value);
            var isQualified = calculateOperator.IsMatch(result.ASSESSMENT_RESULT.Value, Rule.PASSING_BENCHMARK_VAL.Value, null);
            result.IS_QUALIFIED = isQualified ? "Y" : "N";
        }

        private void SaveKPIResult(wh_kpi_assessment_result result)
        {
            // A new GUID is set and the model is auto-filled before Insert, so the filled fields
            // are stored with the record.
            result.GUID = CommonMethod.GenerateGUID();
            fillService.AutoFillModelData(result);
            repo.Insert(result);
        }

        private void CheckRuleExist()
        {
            if (Rule == null)
                throw new BusinessException(C.R($"规则{ruleRelatedData.RuleId}不存在"));
        }
    }
}
