/*
 * Maintains device task rules, their numbered detail lines and the defaults under each line, keyed
 * by rule id, then LINE_ID, then GUID. Each write method loads the parent records into the rule,
 * detail and detailDefault fields and checks them, throwing BusinessException when a record is
 * missing or a required field is blank. It then maps the edit DTO onto a new or loaded entity with
 * WmsAutoMapper and commits. Reads go straight to the repository. The fields keep whatever the
 * last call loaded, so the instance carries state from one call to the next.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Setting
{
    public partial class DeviceTaskRuleService
    {
        /// <summary>
        /// Inserts, deletes and commits go through the unit of work, while reads and updates go
        /// through repo; every write method calls Commit once as its last step.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Set by Init and by each write method before its checks run; CheckExist and
        /// CheckAlreadyExist read it, and the line-id generators use its key.
        /// </summary>
        private device_task_rule rule;
        /// <summary>
        /// Holds the last detail loaded or created; GetDetailDefaultMaxLineId reads its LINE_ID, so
        /// it must be set before defaults are numbered.
        /// </summary>
        private device_task_rule_detail detail;
        private device_task_rule_default detailDefault;
        private BaseService baseService;

        public DeviceTaskRuleService(UnitOfWorkWrap<scmwmsContext> unitOfWork,
                                CrudRepositoryBase repo,BaseService service)
        {
            this.unitOfWork = unitOfWork;
            this.repo = repo;
            this.baseService = service;
        }

        /// <summary>
        /// Exposes the detail left by the latest call; after CreateDetail it is the new row with
        /// its generated LINE_ID.
        /// </summary>
        public device_task_rule_detail Detail 
        {
            get { return detail ; }
        }

        public void Init(string id)
        {
            rule = Get(id);
        }

        public void InitDetail(string id,decimal lineId)
        {
            detail = GetDetail(id, lineId);
        }

        public device_task_rule_default DetailDefault
        {
            get { return detailDefault; }
        }

        /// <summary>
        /// Init loads any rule that already has this id, and CheckAlreadyExist requires none, so
        /// the insert never reuses an existing key.
        /// </summary>
        public void Create(DeviceTaskRuleEditDTO data)
        {

            Init(data.DEVICE_TASK_RULE_ID);
            CheckAlreadyExist();
            CheckRequire(data);
            SetDefault(data);

            // Mapped onto a fresh entity because the loaded rule field is null on this path.
            var model = WmsAutoMapper.Mapper.Map<DeviceTaskRuleEditDTO, device_task_rule>(data, new device_task_rule());
            unitOfWork.Insert<device_task_rule>(model);
            unitOfWork.Commit();
        }

        /// <summary>
        /// The DTO is mapped onto the tracked rule entity, so fields missing from the DTO keep the
        /// values mapped onto it, and repo.Update saves that same instance.
        /// </summary>
        public void Edit(DeviceTaskRuleEditDTO data)
        {
            CheckRequire(data);
            Init(data.DEVICE_TASK_RULE_ID);
            CheckExist();
            SetDefault(data);
            WmsAutoMapper.Mapper.Map<DeviceTaskRuleEditDTO, device_task_rule>(data, rule);
            repo.Update<device_task_rule>(rule);
            unitOfWork.Commit();
        }

        /// <summary>
        /// Deletes only the rule row; detail lines and defaults are removed by their own methods.
        /// </summary>
        public void Delete(string id)
        {
            Init(id);
            CheckExist();
            unitOfWork.Delete<device_task_rule>(rule);
            unitOfWork.Commit();
        }

        /// <summary>
        /// The parent rule must exist; the new line gets the next LINE_ID from
        /// GenerateDetailMaxLineId, which any LINE_ID sent in the DTO does not set.
        /// </summary>
        public void CreateDetail(DeviceTaskRuleDetailEditDTO data)
        {
            CheckRequire(data);
            Init(data.DEVICE_TASK_RULE_ID);
            CheckExist();
            data.ConvertNULL(true);
            baseService.AutoFillModelData(data);
            var model = WmsAutoMapper.Mapper.Map<DeviceTaskRuleDetailEditDTO, device_task_rule_detail>(data, new device_task_rule_detail());
            // Set after mapping so the mapper cannot overwrite the generated number.
            model.LINE_ID = GenerateDetailMaxLineId();
            detail = model;
            unitOfWork.Insert<device_task_rule_detail>(model);
            unitOfWork.Commit();
        }

        /// <summary>
        /// Loads rule and line, then requires that MODULE stays the same before mapping the DTO
        /// onto the loaded line.
        /// </summary>
        public void EditDetail(DeviceTaskRuleDetailEditDTO data)
        {
            CheckRequire(data);
            Init(data.DEVICE_TASK_RULE_ID);
            CheckExist();
            detail = GetDetail(data.DEVICE_TASK_RULE_ID, (decimal)data.LINE_ID);
            CheckExistDetail();
            CheckDetailModule(data);
            data.ConvertNULL(true);
            baseService.AutoFillModelData(data);
            var model = WmsAutoMapper.Mapper.Map<DeviceTaskRuleDetailEditDTO, device_task_rule_detail>(data, detail);
            repo.Update<device_task_rule_detail>(model);
            unitOfWork.Commit();
        }

        /// <summary>
        /// Batch-deletes every detail line of the rule, without loading the rule or checking that
        /// any line exists.
        /// </summary>
        public void DeleteDetail(string id)
        {
            QueryModel queryModel = new QueryModel
            {
                Items = new System.Collections.Generic.List<ConditionItem>()
                {
                    new ConditionItem(){ Field="DEVICE_TASK_RULE_ID" ,Value= id },
                }
            };
            unitOfWork.BatchDelete<device_task_rule_detail>(queryModel);
            unitOfWork.Commit();
        }
        /// <summary>
        /// With no lineId every default of the rule matches; with one, only the defaults under that
        /// line.
        /// </summary>
        public void DeleteDetailDefault(string id, decimal? lineId = null)
        {
            QueryModel queryModel = new QueryModel
            {
                Items = new System.Collections.Generic.List<ConditionItem>()
                {
                    new ConditionItem(){ Field="DEVICE_TASK_RULE_ID" ,Value= id },
                }
            };
            if (lineId != null)
            {
                queryModel.Items.Add(new ConditionItem() { Field = "LINE_ID", Value = lineId.Value });
            }
            unitOfWork.BatchDelete<device_task_rule_default>(queryModel);
            unitOfWork.Commit();
        }

        /// <summary>
        /// Unlike DeleteDetail(id), this loads and checks both the rule and the single line before
        /// deleting it.
        /// </summary>
        public void DeleteDetail(string id,decimal lineId)
        {
            Init(id);
            CheckExist();
            detail = GetDetail(rule.DEVICE_TASK_RULE_ID, lineId);
            CheckExistDetail();
            unitOfWork.Delete<device_task_rule_detail>(detail);
            unitOfWork.Commit();
        }

        /// <summary>
        /// A missing GUID is not an error here: the method returns without throwing or committing.
        /// </summary>
        public void DeleteDetailDefault(string guId)
        {
            detailDefault = GetDetailDefault(guId);
            if (detailDefault == null)
                return;
            unitOfWork.Delete<device_task_rule_default>(detailDefault);
            unitOfWork.Commit();
        }

        private decimal GenerateDetailMaxLineId()
        {
            return GetDetailMaxLineId() + 1;
        }

        /// <summary>
        /// Reads rule.DEVICE_TASK_RULE_ID, so a rule must be loaded first; with no lines
        /// FirstOrDefault yields 0 for the decimal, so the first line becomes 1.
        /// </summary>
        private decimal GetDetailMaxLineId()
        {
            return repo.GetQueryableByQuery<device_task_rule_detail>(a => a.DEVICE_TASK_RULE_ID == rule.DEVICE_TASK_RULE_ID)
                .OrderByDescending(a => a.LINE_ID).Select(a => a.LINE_ID).FirstOrDefault();
        }

        /// <summary>
        /// The highest DETAIL_LINE_ID of the current detail line's defaults, 0 when it has none.
        /// </summary>
        private decimal GetDetailDefaultMaxLineId()
        {
            return repo.GetQueryableByQuery<device_task_rule_default>(a => a.DEVICE_TASK_RULE_ID == rule.DEVICE_TASK_RULE_ID && a.LINE_ID == detail.LINE_ID)
                .OrderByDescending(a => a.DETAIL_LINE_ID).Select(a => (decimal?)a.DETAIL_LINE_ID).FirstOrDefault() ?? 0;
        }

        /// <summary>
        /// Depends on both rule and detail fields being set, e.g. by Init and InitDetail; with
        /// defaults numbered 1, 2 and 5 it returns 6.
        /// </summary>
        public decimal GenerateDetailDefaultMaxLineId()
        {
            return GetDetailDefaultMaxLineId() + 1;
        }

        /// <summary>
        /// Paging and filters come from SearchParameters through repo.GetByPage; ToList runs the
        /// query.
        /// </summary>
        public List<device_task_rule> Search(SearchParameters search)
        {
            var res = repo.GetByPage<device_task_rule>(search);
            return res.ToList();
        }

        public device_task_rule Get(string id)
        {
            return repo.GetByID<device_task_rule>(id);
        }

        public List<device_task_rule_detail> SearchDetail(SearchParameters search)
        {
            var res = repo.GetByPage<device_task_rule_detail>(search);
            return res.ToList();
        }

        public List<device_task_rule_default> SearchDetailDefault(SearchParameters search)
        {
            var res = repo.GetByPage<device_task_rule_default>(search);
            return res.ToList();
        }

        /// <summary>
        /// Looks up by the composite key of rule id and line id.
        /// </summary>
        public device_task_rule_detail GetDetail(string id, decimal lineId)
        {
            return repo.GetByID<device_task_rule_detail>(id, lineId);
        }

        public List<device_task_rule_detail> GetDetails(string id)
        {
            return repo.GetByQuery<device_task_rule_detail>(a => a.DEVICE_TASK_RULE_ID == id);
        }

        public device_task_rule_default GetDetailDefault(string guId)
        {
            return repo.GetByID<device_task_rule_default>(guId);
        }

        /// <summary>
        /// The rule's defaults; with lineId only those of that line (the rows DeleteDetailDefault(id, lineId) removes).
        /// </summary>
        public List<device_task_rule_default> GetDetailDefaults(string id, decimal? lineId = null)
        {
            QueryModel queryModel = new QueryModel
            {
                Items = new System.Collections.Generic.List<ConditionItem>()
                {
                    new ConditionItem(){ Field="DEVICE_TASK_RULE_ID" ,Value= id },
                }
            };
            if (lineId != null)
            {
                queryModel.Items.Add(new ConditionItem() { Field = "LINE_ID", Value = lineId.Value });
            }
            // The full class name selects the QueryModel-taking Where of the dynamic search
            // library, which adds the conditions to the query of all defaults.
            return global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(repo.GetQueryableByQuery<device_task_rule_default>(x => true, true), queryModel).ToList();
        }

        /// <summary>
        /// The GUID is always freshly generated and DETAIL_LINE_ID computed from the loaded line,
        /// replacing any values sent in the DTO; detail must be loaded first because the numbering
        /// reads its LINE_ID.
        /// </summary>
        public void CreateDetailDefault(DeviceTaskRuleDetailDefaultEditDTO data)
        {
            CheckRequire(data);
            Init(data.DEVICE_TASK_RULE_ID);
            CheckExist();
            detail = GetDetail(rule.DEVICE_TASK_RULE_ID, data.LINE_ID);
            CheckExistDetail();
            data.GUID = CommonMethod.GenerateGUID();
            data.DETAIL_LINE_ID = GenerateDetailDefaultMaxLineId();
            data.ConvertNULL(true);
            baseService.AutoFillModelData(data);
            var model = WmsAutoMapper.Mapper.Map<DeviceTaskRuleDetailDefaultEditDTO, device_task_rule_default>(data, new device_task_rule_default());
            unitOfWork.Insert<device_task_rule_default>(model);
            unitOfWork.Commit();
        }

        /// <summary>
        /// Rule and line must both exist before the default is looked up by GUID; the DTO is then
        /// mapped onto the tracked default and updated.
        /// </summary>
        public void EditDetailDefault(DeviceTaskRuleDetailDefaultEditDTO data)
        {
            CheckRequire(data);
            Init(data.DEVICE_TASK_RULE_ID);
            CheckExist();
            detail = GetDetail(rule.DEVICE_TASK_RULE_ID, data.LINE_ID);
            CheckExistDetail();
            detailDefault = GetDetailDefault(data.GUID);
            CheckExistDetailDefault();
            data.ConvertNULL(true);
            baseService.AutoFillModelData(data);
            WmsAutoMapper.Mapper.Map<DeviceTaskRuleDetailDefaultEditDTO, device_task_rule_default>(data, detailDefault);
            repo.Update<device_task_rule_default>(detailDefault);
            unitOfWork.Commit();
        }

        private void CheckExistDetailDefault()
        {
            if (detailDefault == null)
                throw new BusinessException(C.R("明细数据不存在或已删除"));
        }

        /// <summary>
        /// TABLE_NAME and FIELD must both be non-blank; the first blank one found throws.
        /// </summary>
        private void CheckRequire(DeviceTaskRuleDetailDefaultEditDTO data)
        {
            if (string.IsNullOrWhiteSpace(data.TABLE_NAME))
                throw new BusinessException(C.R("任务设备规则"+":"+C.R("TABLE_NAME") + "不能为空"));
            if (string.IsNullOrWhiteSpace(data.FIELD))
                throw new BusinessException(C.R("任务设备规则"+":" + C.R("FIELD") + "不能为空"));
        }

        /// <summary>
        /// Runs only for rule create and edit, after the required checks, so the normalized
        /// IS_ACTIVE and filled fields are present when mapping runs.
        /// </summary>
        private void SetDefault(DeviceTaskRuleEditDTO data)
        {
            data.IS_ACTIVE = StringHelper.ToEmptyConvert(data.IS_ACTIVE);
            baseService.AutoFillModelData(data);
        }


        /// <summary>
        /// Rule id and name must be non-blank; Edit calls this before loading the rule, Create
        /// after checking the id is unused.
        /// </summary>
        private void CheckRequire(DeviceTaskRuleEditDTO data)
        {
            if (string.IsNullOrWhiteSpace(data.DEVICE_TASK_RULE_ID))
                throw new BusinessException(C.R("任务设备规则"+":"+C.R("DEVICE_TASK_RULE_ID") + "不能为空"));
            if (string.IsNullOrWhiteSpace(data.DEVICE_TASK_RULE_NAME))
                throw new BusinessException("任务设备规则"+":"+C.R("DEVICE_TASK_RULE_NAME") + "不能为空");
        }

        /// <summary>
        /// All four mode fields must be non-blank; this also means data.MODULE is non-null when
        /// CheckDetailModule compares it.
        /// </summary>
        private void CheckRequire(DeviceTaskRuleDetailEditDTO data)
        {
            if (string.IsNullOrWhiteSpace(data.MODULE))
                throw new BusinessException(C.R("MODULE") + ":不能为空");
            if (string.IsNullOrWhiteSpace(data.TASK_PUSH_MODE))
                throw new BusinessException(C.R("TASK_PUSH_MODE") + ":不能为空");
            if (string.IsNullOrWhiteSpace(data.TASK_ISSUED_MODE))
                throw new BusinessException(C.R("TASK_ISSUED_MODE") + ":不能为空");
            if (string.IsNullOrWhiteSpace(data.TASK_EXECUTE_MODE))
                throw new BusinessException(C.R("TASK_EXECUTE_MODE") + ":不能为空");
        }

        /// <summary>
        /// Public so callers can check the rule loaded by Init before using it.
        /// </summary>
        public void CheckExist()
        {
            if (rule == null)
                throw new BusinessException("任务设备规则"+":"+"数据不存在或已删除");
        }
        public void CheckExist(object data)
        {
            if (data == null)
                throw new BusinessException("数据不存在或已删除");
        }
        /// <summary>
        /// Used only by Create, where an existing rule with the same id must stop the insert.
        /// </summary>
        private void CheckAlreadyExist()
        {
            if (rule != null)
                throw new BusinessException("任务设备规则[" + rule.DEVICE_TASK_RULE_ID + "]已存在");
        }

        private void CheckExistDetail()
        {
            if (detail == null)
                throw new BusinessException(C.R("明细数据不存在或已删除"));
        }
        /// <summary>
        /// Compares with the stored line's MODULE by exact, case-sensitive string equality, so a
        /// line cannot be moved to another module by editing.
        /// </summary>
        private void CheckDetailModule(DeviceTaskRuleDetailEditDTO data)
        {
            if (!data.MODULE.Equals(detail.MODULE))
                throw new BusinessException("业务模块不允许修改");
        }
    }
}
