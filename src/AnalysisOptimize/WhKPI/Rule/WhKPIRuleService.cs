/*
 * Maintains KPI rules and two kinds of child lines, deduct-point lines and time-effectiveness
 * lines. Create and edit calls check required fields, register the rule id in relatedData through
 * Init, and then check whether that rule exists. They map the DTO to an entity and stage the
 * insert or update in unitOfWorkWrap, while deletes and reads go straight to repo. Because the
 * existence checks read the rule last registered in relatedData, Init with the right id must come
 * first. A new child line gets a LINE_ID one above the highest among the rule's stored lines and
 * its pending temporary inserts.
 */
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Rule
{
    public class WhKPIRuleService : IWhKPIRuleService
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        /// <summary>
        /// Holds the rule registered by the last Init and gives access to that rule and its child
        /// lines. SetRelatedData can replace it.
        /// </summary>
        private Common.Cache.Rule.WhKpi.IWhKpiRuleRelatedData relatedData;

        private Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// Pending child-line inserts. They are counted along with stored lines when the next
        /// LINE_ID is worked out.
        /// </summary>
        private Common.EFEx.ITemporaryInsertData<Model.Models.wh_kpi_rule_deduct_point> deductPointTemporaryInsertData;
        private Common.EFEx.ITemporaryInsertData<Model.Models.wh_kpi_rule_time_effectiveness> timeEffectivenessTemporaryInsertData;
        /// <summary>
        /// Throws a BusinessException at the first empty field, in the order checked here, so only
        /// one missing field is reported per call.
        /// </summary>
        private void CheckRequired(SCM.WMS7.DTO.Edit.WhKPIRuleEditDTO entity)
        {
            if (string.IsNullOrEmpty(entity.KPI_RULE_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("KPI_RULE_ID")));
            }
            if (string.IsNullOrEmpty(entity.KPI_RULE_NAME))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("KPI_RULE_NAME")));
            }
            if (string.IsNullOrEmpty(entity.BUSINESS_TYPE))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("BUSINESS_TYPE")));
            }
            if (string.IsNullOrEmpty(entity.QUERY_TIME_FIELD))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("QUERY_TIME_FIELD")));
            }
            if (string.IsNullOrEmpty(entity.QUERY_CYCLE))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("QUERY_CYCLE")));
            }
            if (string.IsNullOrEmpty(entity.ASSESSMENT_WAY))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("ASSESSMENT_WAY")));
            }
            if (string.IsNullOrEmpty(entity.CALCULATION_WAY))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("CALCULATION_WAY")));
            }

            var scoringwayenum = entity.SCORING_WAY.ToEnum<DTO.Enum.ScoringWay>();
            //分值设置及计算方式（扣分法）
            if (string.IsNullOrEmpty(entity.DEDUCTION_WAY) && scoringwayenum.HasValue && scoringwayenum.Value == DTO.Enum.ScoringWay.K直接扣分法)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("DEDUCTION_WAY")));
            }
        }
        private void CheckRequired(SCM.WMS7.DTO.Edit.WhKPIRuleDeductPointEditDTO entity)
        {
            if (string.IsNullOrEmpty(entity.KPI_RULE_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("KPI_RULE_ID")));
            }
            // A zero or negative deduction is rejected with the same "cannot be empty" message as
            // a missing one.
            if ((!entity.DEDUCTION_VALUE.HasValue) || entity.DEDUCTION_VALUE.Value <= 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("DEDUCTION_VALUE")));
            }
        }
        private void CheckRequired(SCM.WMS7.DTO.Edit.WhKPIRuleTimeEffectivenessEditDTO entity)
        {
            if (string.IsNullOrEmpty(entity.KPI_RULE_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("KPI_RULE_ID")));
            }
            if (string.IsNullOrEmpty(entity.CALCULATION_START_FIELD))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("CALCULATION_START_FIELD")));
            }
            if (string.IsNullOrEmpty(entity.CALCULATION_END_FIELD))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("CALCULATION_END_FIELD")));
            }
            if (string.IsNullOrEmpty(entity.BENCHMARK_TYPE))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("BENCHMARK_TYPE")));
            }
            // BENCHMARK_VALUE must be present and above zero. For example, 0 is rejected just like
            // null.
            if ((!entity.BENCHMARK_VALUE.HasValue) || entity.BENCHMARK_VALUE.Value <= 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("BENCHMARK_VALUE")));
            }
        }
        /// <summary>
        /// Used by the child-line and edit paths, which need the parent rule to exist.
        /// CheckAlreadyExist is its opposite and is used only by Create.
        /// </summary>
        private void CheckExist()
        {
            if (relatedData.GetOrder() == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}]:不存在或已删除"), relatedData.RuleId));
            }
        }
        private void CheckAlreadyExist()
        {
            if (relatedData.GetOrder() != null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}]:已存在"), relatedData.RuleId));
            }
        }
        public WhKPIRuleService(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap, Common.Cache.Rule.WhKpi.IWhKpiRuleRelatedData relatedData, Common.EFEx.ITemporaryInsertData<Model.Models.wh_kpi_rule_deduct_point> deductPointTemporaryInsertData, Common.EFEx.ITemporaryInsertData<Model.Models.wh_kpi_rule_time_effectiveness> timeEffectivenessTemporaryInsertData)
        {
            this.repo = repo;
            this.relatedData = relatedData;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.deductPointTemporaryInsertData = deductPointTemporaryInsertData;
            this.timeEffectivenessTemporaryInsertData = timeEffectivenessTemporaryInsertData;
        }

        /// <summary>
        /// Both values describe the rule currently registered in relatedData, so they are only
        /// meaningful after Init. With no lines they are 0.
        /// </summary>
        public decimal MaxDeductPointLineId => GetDeductPointMaxLineId();

        public decimal MaxTimeEffectivenessLineId => GettimeEffectivenessMaxLineId();

        public void Init(string id)
        {
            relatedData.Register(id);
        }

        public string Create(SCM.WMS7.DTO.Edit.WhKPIRuleEditDTO entity)
        {
            // Validation runs before Init here, so Init never registers an empty KPI_RULE_ID. Then
            // the duplicate check runs, then defaults are applied, and last the insert is staged.
            CheckRequired(entity);
            Init(entity.KPI_RULE_ID);
            CheckAlreadyExist();
            SetDefault(entity);

            var rule = WmsAutoMapper.Mapper.Map<Model.Models.wh_kpi_rule>(entity);
            unitOfWorkWrap.Insert<Model.Models.wh_kpi_rule>(rule);

            // Returns the caller-supplied id. No key is generated for a rule.
            return entity.KPI_RULE_ID;
        }
        private void SetDefault(SCM.WMS7.DTO.Edit.WhKPIRuleEditDTO entity)
        {
            // IS_ACTIVE is passed through StringHelper.ToEmptyConvert before mapping, so the
            // stored rule gets the converted value.
            entity.IS_ACTIVE = Common.StringHelper.ToEmptyConvert(entity.IS_ACTIVE);
        }
        public string CreateDeductPoint(SCM.WMS7.DTO.Edit.WhKPIRuleDeductPointEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.KPI_RULE_ID);
            // The parent rule must already exist. Otherwise a "does not exist or deleted" error
            // names the rule id.
            CheckExist();
           
            var rule = WmsAutoMapper.Mapper.Map<Model.Models.wh_kpi_rule_deduct_point>(entity);
            // Each child line gets a new GUID as its key, and that GUID is what the method
            // returns.
            rule.GUID = Common.CommonMethod.GenerateGUID();
            rule.LINE_ID = GeneratetDeductPointMaxLineId();
            unitOfWorkWrap.Insert<Model.Models.wh_kpi_rule_deduct_point>(rule);

            return rule.GUID;
        }
        private decimal GeneratetDeductPointMaxLineId()
        {
            return GetDeductPointMaxLineId() + 1;
        }
        private decimal GetDeductPointMaxLineId()
        {
            var odatas = relatedData.GetDeductPoints();
            odatas.AddRange(deductPointTemporaryInsertData.Query(q => q.KPI_RULE_ID == relatedData.RuleId));
            return odatas.OrderByDescending(o => o.LINE_ID).FirstOrDefault()?.LINE_ID ?? 0;
        }
        public string CreateTimeEffectiveness(SCM.WMS7.DTO.Edit.WhKPIRuleTimeEffectivenessEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.KPI_RULE_ID);
            CheckExist();

            var rule = WmsAutoMapper.Mapper.Map<Model.Models.wh_kpi_rule_time_effectiveness>(entity);
            rule.GUID = Common.CommonMethod.GenerateGUID();
            rule.LINE_ID = GeneratettimeEffectivenessMaxLineId();
            unitOfWorkWrap.Insert<Model.Models.wh_kpi_rule_time_effectiveness>(rule);

            return rule.GUID;
        }
        private decimal GeneratettimeEffectivenessMaxLineId()
        {
            return GettimeEffectivenessMaxLineId() + 1;
        }
        private decimal GettimeEffectivenessMaxLineId()
        {
            // Same rule as for deduct points: the highest LINE_ID across stored and pending lines
            // of the registered rule, or 0 when there are none.
            var odatas = relatedData.GetTimeEffectiveness();
            odatas.AddRange(timeEffectivenessTemporaryInsertData.Query(q => q.KPI_RULE_ID == relatedData.RuleId));
            return odatas.OrderByDescending(o => o.LINE_ID).FirstOrDefault()?.LINE_ID ?? 0;
        }

        /// <summary>
        /// The three deletes go straight to repo by key, skip the validation and existence checks
        /// of the create and edit paths, and are not staged in unitOfWorkWrap.
        /// </summary>
        public void Delete(string id)
        {
            repo.Delete<Model.Models.wh_kpi_rule>(id);
        }
        public void DeleteDeductPoint(string id)
        {
            repo.Delete<Model.Models.wh_kpi_rule_deduct_point>(id);
        }
        public void DeleteTimeEffectiveness(string id)
        {
            repo.Delete<Model.Models.wh_kpi_rule_time_effectiveness>(id);
        }

        public void Edit(SCM.WMS7.DTO.Edit.WhKPIRuleEditDTO entity)
        {
            // Unlike Create, the existence check runs before the field checks, so an unknown rule
            // is reported ahead of any missing field.
            Init(entity.KPI_RULE_ID);
            CheckExist();
            CheckRequired(entity);

            var odata = relatedData.GetOrder();

            // Applies DTOExtend between the loaded rule and the DTO, leaving CREATED_DATE and
            // CREATED_BY out of the field list, and then stages an update of that loaded entity.
            DTOExtend(odata, entity, new List<string> { "CREATED_DATE", "CREATED_BY" });

            unitOfWorkWrap.Update<Model.Models.wh_kpi_rule>(odata);
        }
        public void EditDeductPoint(SCM.WMS7.DTO.Edit.WhKPIRuleDeductPointEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.KPI_RULE_ID);
            CheckExist();
            // The line is looked up by its own GUID, not by rule id. CheckExists is given the
            // message for a missing line.
            var odata = GetDeductPoint(entity.GUID);
            odata.CheckExists(default(DTO.Enum.Tips), Quantum.FrameWorkCore.WebUI.C.R("扣分明细不存在或已被删除"));

            DTOExtend(odata, entity, new List<string> { "CREATED_DATE", "CREATED_BY" });

            unitOfWorkWrap.Update<Model.Models.wh_kpi_rule_deduct_point>(odata);
        }
        public void EditTimeEffectiveness(SCM.WMS7.DTO.Edit.WhKPIRuleTimeEffectivenessEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.KPI_RULE_ID);
            CheckExist();
            // The time-effectiveness line is found by its own GUID. CheckExists receives the
            // message for a missing line before the update is staged.
            var odata = GetTimeEffectiveness(entity.GUID);
            odata.CheckExists(default(DTO.Enum.Tips), Quantum.FrameWorkCore.WebUI.C.R("时效明细不存在或已被删除"));

            DTOExtend(odata, entity, new List<string> { "CREATED_DATE", "CREATED_BY" });

            unitOfWorkWrap.Update<Model.Models.wh_kpi_rule_time_effectiveness>(odata);
        }
        public Model.Models.wh_kpi_rule Get(string id)
        {
            return repo.GetByID<Model.Models.wh_kpi_rule>(id);
        }
        public Model.Models.wh_kpi_rule_deduct_point GetDeductPoint(string id)
        {
            return repo.GetByID<Model.Models.wh_kpi_rule_deduct_point>(id);
        }
        public Model.Models.wh_kpi_rule_time_effectiveness GetTimeEffectiveness(string id)
        {
            return repo.GetByID<Model.Models.wh_kpi_rule_time_effectiveness>(id);
        }
        public List<Model.Models.wh_kpi_rule> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            return repo.GetByPage<Model.Models.wh_kpi_rule>(search).ToList();
        }
        public List<Model.Models.wh_kpi_rule_deduct_point> SearchDeductPoint(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            return repo.GetByPage<Model.Models.wh_kpi_rule_deduct_point>(search).ToList();
        }
        public List<Model.Models.wh_kpi_rule_time_effectiveness> SearchTimeEffectiveness(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            return repo.GetByPage<Model.Models.wh_kpi_rule_time_effectiveness>(search).ToList();
        }
        public List<Model.Models.wh_kpi_calc_field> SearchCalcField(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            return repo.GetByPage<Model.Models.wh_kpi_calc_field>(search).ToList();
        }
        /// <summary>
        /// Later Init calls register ids on the new instance, and the existence checks and line-id
        /// values read from it.
        /// </summary>
        public void SetRelatedData(Common.Cache.Rule.WhKpi.IWhKpiRuleRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }
        /// <summary>
        /// The field list is built from the source object's property names minus the excluded
        /// names. That list is passed as includeFields to DTO.AutoMapper.Extend along with the
        /// source object and the DTO.
        /// </summary>
        private void DTOExtend<TSource, TDestination>(TSource source, TDestination extend, List<string> noMappingFields)
        {
            var mapFields = source.GetType().GetProperties().Where(w => !noMappingFields.Contains(w.Name)).Select(s => s.Name).ToArray();
            DTO.AutoMapper.Extend(source, extend, includeFields: mapFields);
        }
    }
}
