/*
 * Generates label records from label_generate_rule rows, taking each LABEL_ID from
 * NextNumGenService keyed by the rule id and a fresh GUID per label. The print path, Create with a
 * LabelEditDTO, builds a batch, inserts and commits it, and returns the id and print data for each
 * label. Patching later gathers label and rule data for printing by those GUIDs. The other Create,
 * CreateByType and BatchCreateLabel overloads refuse rules whose IS_ACTIVE is not "Y" and stage
 * labels without committing, so the caller must commit. All dependencies are resolved from the
 * work context passed to the constructor.
 */
using Microsoft.Extensions.Primitives;
using SCM.WMS7.Common.Utilities;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Extension;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common.Implements;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.Contract.WebWork;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.SdkEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enums;

namespace SCM.WMS7.Service
{
    public partial class LabelService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, ILabelService
    {
        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService _baseService;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _repo;
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Holds the same resolved instance as _nextNumGenService; the generation code uses only
        /// the latter.
        /// </summary>
        private NextNumGenService _genService;
        private OutboundCommonMethod _commonMethod;
        private InvCommonMethod _invcommonMethod;
        private NextNumGenService _nextNumGenService;

        public DTO_LOGIN_USER_INFO User
        {
            get
            {
                // Looks up the login user only on first access and caches it for the life of the
                // instance.
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// Runs the project's CommonMethod fill first and then the base class fill, so the base
        /// values are applied last.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true, null);
            base.AutoFillModelData(oraModel);
        }

        public LabelService(IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }

        /// <summary>
        /// 初始化Unity的各种属性: the dependencies come from the service's work context.
        /// </summary>
        private void InitUnity()
        {
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _baseService = _unity.Resolve<Quantum.FrameWorkCore.BaseClass.Service.BaseService>();
            _baseDataEx = _unity.Resolve<BaseDataServiceEx>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _genService = _unity.Resolve<NextNumGenService>();
            _nextNumGenService = _genService;
            _commonMethod = _unity.Resolve<OutboundCommonMethod>();
            _invcommonMethod = _unity.Resolve<InvCommonMethod>();
        }

        /// <summary>
        /// 创建标签
        /// </summary>
        /// <param name="isOnlyReturnLabelId">是否只返回标签号</param>
        /// <returns>item1: labelId, item2: printCount, item3: reportId, item4: guid</returns>
        [Obsolete("返回元组数据是很糟糕的数据结果，如果有同时修改了到这里，请使用SCM.WMS7.DTO.Other.LabelInfo对象封装数据")]
        public List<Tuple<string, int, string, string>> Create(LabelEditDTO labelEdit, int printTime, bool isOnlyReturnLabelId = false)
        {
            var returns = new List<Tuple<string, int, string, string>>();

            var ruleId = labelEdit.LABEL_RULE_ID;
            var rule = _repo.GetByID<label_generate_rule>(ruleId);
            if (rule == null)
            {
                throw new BusinessException(string.Format(C.R("Inv_000225"), labelEdit.LABEL_RULE_ID));
            }

            var labels = new List<label>();
            // Each pass reuses labelEdit and overwrites its GUID and LABEL_ID, so after the loop
            // the DTO carries the last label's values. A printTime of 0 or less creates no labels
            // and returns an empty list.
            for (int i = 0; i < printTime; i++)
            {
                //创建标签记录
                labelEdit.GUID = Guid.NewGuid().ToString("N");

                try
                {
                    labelEdit.LABEL_ID = _nextNumGenService.GenNextNumStr(rule.LABEL_RULE_ID);
                }
                catch (Exception)
                {
                    // Any failure of number generation becomes a BusinessException naming the
                    // rule; the inner exception is not passed on.
                    throw new BusinessException(string.Format(C.R("Inv_000226"), labelEdit.LABEL_RULE_ID));
                }
                var label = WmsAutoMapper.Mapper.Map<LabelEditDTO, label>(labelEdit, new label());
                this.AutoFillModelData(label);
                labels.Add(label);

                // Labels are always created, but a result entry is added only in id-only mode or
                // when the rule has a report. For example, printTime 3 with a rule that has a
                // report and a null PRINT_NO gives three tuples, each with print count 0.
                if (isOnlyReturnLabelId)
                {
                    returns.Add(new Tuple<string, int, string, string>(labelEdit.LABEL_ID, 0, null, null));
                }
                else if (!string.IsNullOrEmpty(rule.PRINT_REPORT_ID))
                {
                    returns.Add(new Tuple<string, int, string, string>(labelEdit.LABEL_ID, rule.PRINT_NO.GetValueOrDefault(), rule.PRINT_REPORT_ID, labelEdit.GUID));
                }
            }

            // The whole batch is inserted in one call after the loop, and then committed.
            _repo.BatchInsert(labels.ToArray());

            _unitofWork.Commit(true);

            return returns;
        }

        /// <summary>
        /// 返回打印必须的数据
        /// </summary>
        public List<LabelInfo> Patching(List<string> ids)
        {
            var results = new List<LabelInfo>();

            // The ids are matched against the label GUIDs, as returned by the print path of
            // Create, not against LABEL_ID.
            var labels = _repo.GetByQuery<label>(l => ids.Contains(l.GUID));
            if (!labels.Any())
            {
                return results;
            }

            var labelRuleIds = labels.Select(l => l.LABEL_RULE_ID).Distinct().ToList();
            var labelRules = _repo.GetByQuery<label_generate_rule>(r => labelRuleIds.Contains(r.LABEL_RULE_ID));
            if (!labelRules.Any())
            {
                return results;
            }

            foreach (var item in labels)
            {
                // A label whose rule no longer exists is skipped without an error.
                var r = labelRules.FirstOrDefault(l => l.LABEL_RULE_ID == item.LABEL_RULE_ID);
                if (r != null)
                {
                    // One rule without a report aborts the whole call, even when other labels
                    // could be printed.
                    if(string.IsNullOrEmpty(r.PRINT_REPORT_ID))
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000227"), r.LABEL_RULE_ID));
                    }
                    var dto = new LabelInfo
                    {
                        Label = WmsAutoMapper.Mapper.Map<label, LabelEditDTO>(item),
                        Rule = WmsAutoMapper.Mapper.Map<label_generate_rule, LabelGenerateRuleEditDTO>(r)
                    };
                    results.Add(dto);
                }
            }
            return results;
        }

        /// <summary>
        /// 查询标签
        /// </summary>
        public List<label> Search(SearchParameters searchParameters)
        {
            var labels = _repo.GetByPage<label>(searchParameters);
            
            return labels.ToList();
        }

        #region 根据规则类型自动生成Label/输入编码生成Label
        /// <summary>
        /// 根据规则类型自动匹配标签生成规则
        /// </summary>
        public string CreateByType(string ruleType)
        {
            var ruler = _repo.Get<label_generate_rule>(n => n.LABEL_RULE_TYPE == ruleType, false);
            if (ruler == null)
            {
                throw new BusinessException(StringExtensions.FormatStr(C.R("LabelService_00001"), C.R("LABEL_RULE_TYPE"), ruleType));
            }
            return this.Create(ruler);
        }

        /// <summary>
        /// 根据标签编码生成Label
        /// </summary>
        public string Create(string ruleId)
        {
            var rule = _repo.GetByID<label_generate_rule>(ruleId);
            if (rule == null)
            {
                throw new BusinessException(StringExtensions.FormatStr(C.R("Inv_000225"), ruleId));
            }
            return Create(rule);
        }

        /// <summary>
        /// 根据标签生成规则生成Label
        /// </summary>
        public string Create(label_generate_rule rule)
        {
            // Only the exact value "Y" counts as active.
            if (rule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(StringExtensions.FormatStr(C.R("LabelService_00002"), C.R("LABEL_RULE_ID"), rule.LABEL_RULE_ID));
            }

            var label = new label();
            label.GUID = Guid.NewGuid().ToString("N");
            label.LABEL_ID = _nextNumGenService.GenNextNumStr(rule.LABEL_RULE_ID);
            label.LABEL_RULE_ID = rule.LABEL_RULE_ID;
            label.LABEL_TYPE = rule.LABEL_RULE_TYPE;
            AutoFillModelData(label);
            // Only staged through the repository; nothing is committed here.
            _repo.Insert(label);

            return label.LABEL_ID;
        }

        /// <summary>
        /// 根据规则类型自动匹配标签生成规则
        /// </summary>
        public List<string> CreateByType(string ruleType, int count = 1)
        {
            // Uses the same rule lookup as the single-label CreateByType, but hands the rule to
            // the batch path.
            var ruler = _repo.Get<label_generate_rule>(n => n.LABEL_RULE_TYPE == ruleType, false);
            if (ruler == null)
            {
                throw new BusinessException(StringExtensions.FormatStr(C.R("LabelService_00001"), C.R("LABEL_RULE_TYPE"), ruleType));
            }
            return this.BatchCreateLabel(ruler, count);
        }
        /// <summary>
        /// 根据标签生成规则生成Label
        /// </summary>
        public List<string> BatchCreateLabel(label_generate_rule rule, int count = 1)
        {
            if (rule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(StringExtensions.FormatStr(C.R("LabelService_00002"), C.R("LABEL_RULE_ID"), rule.LABEL_RULE_ID));
            }
            var curlabels = new List<label>();
            //创建标签记录
            List<string> labelIds = _nextNumGenService.GenNextNumStr(rule.LABEL_RULE_ID, count, default, CommonMethod.GetCurrentWhConfig(_unity));
            Queue<string> Ids = new Queue<string>();
            labelIds.ForEach(p => Ids.Enqueue(p));
            for (int i = 0; i < count; i++)
            {
                var label = new label();
                label.GUID = Guid.NewGuid().ToString("N");
                label.LABEL_ID = Ids.Dequeue();
                label.LABEL_RULE_ID = rule.LABEL_RULE_ID;
                label.LABEL_TYPE = rule.LABEL_RULE_TYPE;
                AutoFillModelData(label);
                curlabels.Add(label);
            }
            // The labels are only added to the context, so they are saved at the caller's next
            // commit. A count of 0 adds nothing and returns an empty list.
            _unitofWork.DataContext.label.AddRange(curlabels);
            return curlabels.Select(p => p.LABEL_ID).ToList();
        }
        #endregion
    }
}
