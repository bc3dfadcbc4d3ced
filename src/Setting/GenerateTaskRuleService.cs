/*
 * Maintains task generation rules and their numbered detail lines, where each line is keyed by the
 * rule id plus LINE_ID. The public methods share the rule and detail fields. Init loads a rule by
 * id and InitDetail loads one of its lines, and CheckDataExist, CheckAlreadyExist and
 * CheckExistDetail throw BusinessException based on those fields. Writes map edit DTOs onto new or
 * loaded entities with WmsAutoMapper and store them through the injected unit of work or
 * repository. Delete and NextLineId use whatever rule the last Init loaded, so callers must call
 * Init first; Rule and Detail expose the loaded entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using Panda.DynamicWebApi;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
namespace SCM.WMS7.Service.Setting
{
    /// <summary>
    /// 任务生成规则
    /// </summary>
    public class GenerateTaskRuleService
    {
        /// <summary>
        /// Injected unit of work; every insert, delete and Commit in this class goes through it,
        /// while updates go through repo.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Serves the lookups, the searches and the Update calls.
        /// </summary>
        private CrudRepositoryBase repo;
        private string orderId;
        /// <summary>
        /// Rule loaded by the last Init; it is null when the id was not found, and the existence
        /// checks test exactly that.
        /// </summary>
        private generate_task_rule rule;
        /// <summary>
        /// Detail line loaded by the last InitDetail, found by the loaded rule's id together with a
        /// line number.
        /// </summary>
        private generate_task_rule_detail detail;
        private List<generate_task_rule_detail> details;
        private GenerateTaskRuleEditDTO data;
        private GenerateTaskRuleDetailEditDTO dataDetail;
        /// <summary>
        /// Fills data on DTOs before they are mapped to entities.
        /// </summary>
        private BaseService baseService;
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="unitOfWork"></param>
        /// <param name="repo"></param>
        /// <param name="service"></param>
        public GenerateTaskRuleService(UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo, BaseService service)
        {
            this.unitOfWork = unitOfWork;
            this.repo = repo;
            this.baseService = service;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="id"></param>
        public void Init(string id)
        {
            this.rule = this.Get(id);
        }

        /// <summary>
        /// 初始化明细
        /// </summary>
        public void InitDetail(decimal lineId)
        {
            // Reads the loaded rule's id, so Init must already have found an existing rule; every
            // caller here runs CheckDataExist before this.
            this.detail = this.GetDetail(rule.GENERATE_TASK_RULE_ID, lineId);
        }

        /// <summary>
        /// 设置明细
        /// </summary>
        /// <param name="details"></param>
        public void SetDetails(List<generate_task_rule_detail> details)
        {
            this.details = details;
        }

        /// <summary>
        ///  创建任务
        /// </summary>
        /// <param name="data"></param>
        public void Create(GenerateTaskRuleEditDTO data)
        {
            //填充数据
            Init(data.GENERATE_TASK_RULE_ID);
            //数据存在性验证
            CheckAlreadyExist();
            //非空验证
            CheckRequire(data);
            // Init and CheckAlreadyExist run before CheckRequire, so a duplicate id is reported
            // before a missing name. The model is a new entity because no rule was loaded.
            generate_task_rule model = InitModel(data, new generate_task_rule());
            unitOfWork.Insert(model);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 编辑任务
        /// </summary>
        /// <param name="data"></param>
        public void Edit(GenerateTaskRuleEditDTO data)
        {
            //非空验证
            CheckRequire(data);
            //填充数据
            Init(data.GENERATE_TASK_RULE_ID);
            //数据存在性验证
            CheckDataExist();
            //编辑
            var model = InitModel(data, this.rule);
            // model is the loaded rule that InitModel updated in place, so Update writes the
            // existing row.
            repo.Update(model);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 删除任务
        /// </summary>
        public void Delete()
        {
            // There is no Init here: the caller must already have loaded the rule, and
            // CheckDataExist throws if none is loaded.
            CheckDataExist();
            var deleteWhere = GetGenerateQueryModel();
            // Deletes by a condition on the rule id rather than by passing the entity.
            unitOfWork.BatchDelete<generate_task_rule>(deleteWhere);
        }

        /// <summary>
        /// 创建明细
        /// </summary>
        /// <param name="data"></param>
        public void CreateDetail(GenerateTaskRuleDetailEditDTO data)
        {
            //非空
            CheckDetailRequire(data);            
            // Validation runs before Init, so a missing TASK_DIMENSION is rejected even for an
            // unknown rule.
            Init(data.GENERATE_TASK_RULE_ID);
            CheckDataExist();
            SetDefault(data);
            CommonMethod.ConvertNULL(data, true);
            baseService.AutoFillModelData(data);
            // Mapped into a new entity after the DTO has been defaulted and filled.
            generate_task_rule_detail model = WmsAutoMapper.Mapper.Map<GenerateTaskRuleDetailEditDTO, generate_task_rule_detail>(data,new generate_task_rule_detail());
            model.LINE_ID = GenerateDetailMaxLineId();
            unitOfWork.Insert(model);
            unitOfWork.Commit();
        }

        /// <summary>
        ///编辑明细
        /// </summary>
        /// <param name="data"></param>
        public void EditDetail(GenerateTaskRuleDetailEditDTO data)
        {
            //填充数据
            Init(data.GENERATE_TASK_RULE_ID);
            CheckDataExist();
            // The line is found by the rule id and the DTO's LINE_ID together; an unknown pair
            // leaves detail null, and CheckExistDetail then throws.
            InitDetail((decimal)data.LINE_ID);
            CheckExistDetail();
            //非空
            CheckDetailRequire(data);
            SetDefault(data);
            CommonMethod.ConvertNULL(data, true);
            baseService.AutoFillModelData(data);
            // Maps onto the loaded detail, so Update changes the existing row.
            generate_task_rule_detail model = WmsAutoMapper.Mapper.Map<GenerateTaskRuleDetailEditDTO, generate_task_rule_detail>(data, detail);
            repo.Update(model);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="id"></param>
        /// <param name="line"></param>
        public void DeleteDetail(string id, decimal line)
        {
            Init(id);
            CheckDataExist();
            // Runs only after CheckDataExist, because InitDetail reads the loaded rule's id.
            InitDetail(line);
            CheckExistDetail();
            unitOfWork.Delete(detail);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="id"></param>
        public void DeleteDetails(string id)
        {
            Init(id);
            CheckDataExist();
            var details = GetDetails(id);
            // The delete is queued only for a non-empty list; Commit runs either way.
            if (details.Count > 0)
            {
                unitOfWork.Delete(details);
            }
            unitOfWork.Commit();
        }

        #region 行号
        /// <summary>
        /// 任务生成规则明细的行号
        /// </summary>
        /// <returns></returns>
        public decimal NextLineId
        {
            get
            {
                // Next free line number for the rule loaded by Init, not the current maximum.
                return this.GenerateDetailMaxLineId();
            }
        }

        /// <summary>
        /// 生成ID
        /// </summary>
        /// <returns></returns>
        private decimal GenerateDetailMaxLineId()
        {
            return this.GetDetailMaxLineId() + decimal.One;
        }

        /// <summary>
        /// 获取规则明细ID的最大值
        /// </summary>
        /// <returns>返回0或MaxID</returns>
        private decimal GetDetailMaxLineId()
        {
            // The method returns a plain decimal, so FirstOrDefault yields 0 when the rule has no
            // lines and the first number becomes 1. It needs a loaded rule.
            return repo.GetQueryableByQuery<generate_task_rule_detail>(a => a.GENERATE_TASK_RULE_ID == rule.GENERATE_TASK_RULE_ID)
                .OrderByDescending(a => a.LINE_ID).Select(w => w.LINE_ID).FirstOrDefault();
        }
        #endregion

        #region GET模块        
        /// <summary>
        /// 根据工作任务生成规则ID查询
        /// </summary>
        public List<generate_task_rule> Search(SearchParameters search)
        {
            // Paging and filters come from search; ToList runs the query at once.
            return repo.GetByPage<generate_task_rule>(search).ToList();
        }
        /// <summary>
        /// 根据工作任务生成规则ID查询
        /// </summary>
        public generate_task_rule Rule { get { return rule; } }
        /// <summary>
        /// 根据工作任务生成规则ID查询
        /// </summary>
        public generate_task_rule Get(string id)
        {
            // Init stores this result, and the existence checks treat null as not found.
            return repo.GetByID<generate_task_rule>(id);
        }
        /// <summary>
        /// 条件查询
        /// </summary>
        public List<generate_task_rule_detail> SearchDetail(SearchParameters search)
        {
            return this.repo.GetByPage<generate_task_rule_detail>(search).ToList();
        }
        /// <summary>
        /// 根据工作任务生成规则ID查明细查询
        /// </summary>
        public generate_task_rule_detail Detail { get { return detail; } }
        /// <summary>
        /// 根据工作任务生成规则ID查明细查询
        /// </summary>
        public generate_task_rule_detail GetDetail(string id, decimal lineId)
        {
            // Composite key: the rule id plus the line number.
            return repo.GetByID<generate_task_rule_detail>(id, lineId);
        }
        /// <summary>
        /// 根据工作任务生成规则ID查明细
        /// </summary>
        public List<generate_task_rule_detail> GetDetails(string id)
        {
            // All lines of the rule whatever their state; DeleteDetails uses this list.
            return repo.GetByQuery<generate_task_rule_detail>(a => a.GENERATE_TASK_RULE_ID == id);
        }
        #endregion

        /// <summary>
        ///拼接删除条件
        /// </summary>
        private QueryModel GetGenerateQueryModel()
        {
            // One condition on the field GENERATE_TASK_RULE_ID, with the loaded rule's id as its
            // value; rule must be non-null, which Delete ensures through CheckDataExist.
            return new QueryModel
            {
                Items = new List<ConditionItem> {
                        new ConditionItem {
                                             Field ="GENERATE_TASK_RULE_ID",
                                             Value = rule.GENERATE_TASK_RULE_ID}
                   }
            };
        }

        /// <summary>
        /// 设置值
        /// </summary>
        /// <param name="data"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        private generate_task_rule InitModel(GenerateTaskRuleEditDTO data, generate_task_rule model)
        {
            // Changes the caller's DTO before mapping, so the caller sees the converted IS_ACTIVE
            // and the filled data. The mapping then writes into model, which is new in Create and
            // the loaded rule in Edit.
            data.IS_ACTIVE = data.IS_ACTIVE.ToEmptyConvert();
            baseService.AutoFillModelData(data);
            return WmsAutoMapper.Mapper.Map<GenerateTaskRuleEditDTO, generate_task_rule>(data, model);
        }

        /// <summary>
        /// 设置值
        /// </summary>
        /// <param name="data"></param>
        private void SetDefault(GenerateTaskRuleDetailEditDTO data)
        {
            // Same IS_ACTIVE conversion as InitModel, applied to detail lines.
            data.IS_ACTIVE = data.IS_ACTIVE.ToEmptyConvert();
        }

        /// <summary>
        /// 验证非空
        /// </summary>
        /// <param name="data"></param>
        private void CheckRequire(GenerateTaskRuleEditDTO data)
        {
            // Uses IsNullOrWhiteSpace, so a value of only spaces fails along with null and empty;
            // the checks stop at the first failure.
            if (String.IsNullOrWhiteSpace(data.GENERATE_TASK_RULE_ID))
            {
                throw new BusinessException("任务生成规则ID不能为空");
            }
            if (String.IsNullOrWhiteSpace(data.GENERATE_TASK_RULE_NAME))
            {
                throw new BusinessException("任务生成规则:GENERATE_TASK_RULE_NAME不能为空");
            }
        }

        /// <summary>
        /// 验证非空
        /// </summary>
        /// <param name="data"></param>
        private void CheckDetailRequire(GenerateTaskRuleDetailEditDTO data)
        {
            // TASK_DIMENSION is the only field this check requires of a detail line.
            if (String.IsNullOrWhiteSpace(data.TASK_DIMENSION))
            {
                throw new BusinessException("任务维度不能为空");
            }          
        }

        /// <summary>
        /// 数据存在性验证
        /// </summary>
        public void CheckDataExist()
        {
            // Public, so callers of Delete or NextLineId can run it after Init.
            if (rule == null)
            {
                throw new BusinessException("任务生成规则:数据不存在或已删除");
            }
        }

        /// <summary>
        /// 存在性验证
        /// </summary>
        private void CheckAlreadyExist()
        {
            // Used only by Create; the message includes the id of the rule already stored.
            if (rule != null)
            {
                throw new BusinessException("任务生成规则[" + rule.GENERATE_TASK_RULE_ID + "]已存在");
            }
        }

        /// <summary>
        /// 存在性验证
        /// </summary>
        private void CheckExistDetail()
        {
            // Called after InitDetail in EditDetail and DeleteDetail.
            if (this.detail == null)
            {
                throw new BusinessException("明细数据不存在或已删除");
            }
        }

    }
}
