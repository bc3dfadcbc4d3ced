using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Util;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.Rule;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Setting.ConsumablesMatchRule;
using SCM.WMS7.Service.Setting.ConsumablesMatchRule.Impl;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ConsumablesMatchRuleAppService : AppServiceBase
    {
        IConsumablesMatchRuleService service;
        IConsumablesMatchRuleRelatedData relatedData;

        /// <summary>
        /// Dependencies arrive through the constructor; the work context and both unit-of-work
        /// objects are passed on to the base class, which the commit helper uses.
        /// </summary>
        public ConsumablesMatchRuleAppService(
            IConsumablesMatchRuleRelatedData relatedData,
            IConsumablesMatchRuleService service,
            IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.service = service;
            this.relatedData = relatedData;
        }

        /// <summary>
        /// Runs under a lock keyed on the rule id, so two callers cannot add details to the same
        /// rule at the same time; the lock is released when the using block ends, also on an
        /// exception.
        /// </summary>
        public string CreateDetailAsPossible(ConsumablesMatchRuleDetailEditDTO data)
        {
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateConsumablesMatchRuleDetail", data.CONSUMABLES_MATCH_RULE_ID))
            {
                locker.SetWhId(CommonMethod.GetWhGid(Unity));
                locker.Lock();

                // Commits are held back until the explicit commit below, so the detail is saved in
                // one commit or not at all.
                UnitOfWorkWrap.ProhibitCommit();
                string id = service.CreateDetail(data);
                AppServiceCommon.Commit(this);
                return id;
            }
        }

#if CANNOT_COMPILE // called by nothing; GenerateConstrainDetails/CreateContraint(details) are written nowhere and the setting DTO carries no constraint data to build them from
        public string CreateSettingAsPossible(ConsumablesMatchRuleSettingEditDTO data)
        {
            // Uses the same lock name and key as setting edits, so creating and editing settings
            // of one rule never run side by side.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateConsumablesMatchRuleSetting", data.CONSUMABLES_MATCH_RULE_ID))
            {
                locker.SetWhId(CommonMethod.GetWhGid(Unity));
                locker.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                // Constraint details are built from the incoming data before the setting is saved,
                // then written after it, and both go in the same commit.
                List<ConstraintsDetailEditDTO> details = GenerateConstrainDetails(data);
                string id = service.CreateSetting(data);
                CreateContraint(details);
                AppServiceCommon.Commit(this);
                return id;
            }
        }

        public void EditSettingAsPossible(ConsumablesMatchRuleSettingEditDTO data)
        {
            // This lock name is shared with setting creation on purpose, so an edit and a create
            // on the same rule wait for each other.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateConsumablesMatchRuleSetting", data.CONSUMABLES_MATCH_RULE_ID))
            {
                locker.SetWhId(CommonMethod.GetWhGid(Unity));
                locker.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                //进行删除操作
                service.Init(data.CONSUMABLES_MATCH_RULE_ID);
                List<string> constraintIds = new List<string>();
                // The old constraints are removed and new ones created from the incoming data. If
                // no stored setting matches the GUID, nothing is deleted and the edit and create
                // still run.
                consumables_match_rule_setting setting = service.GetSetting(data.GUID);
                if (setting != null)
                {
                    if (!string.IsNullOrEmpty(setting.ORDER_CONSTRAINT_ID))
                    {
                        constraintIds.Add(setting.ORDER_CONSTRAINT_ID);
                    }
                    if (!string.IsNullOrEmpty(setting.ORDER_DETAIL_CONSTRAINT_ID))
                    {
                        constraintIds.Add(setting.ORDER_DETAIL_CONSTRAINT_ID);
                    }
                    if (!string.IsNullOrEmpty(setting.SKU_CONSTRAINT_ID))
                    {
                        constraintIds.Add(setting.SKU_CONSTRAINT_ID);
                    }
                    DeleteConstraints(constraintIds);
                }
                //执行创建操作
                List<ConstraintsDetailEditDTO> details = GenerateConstrainDetails(data);
                service.EditSetting(data);
                CreateContraint(details);
                AppServiceCommon.Commit(this);
            }
        }
#endif
        /// <summary>
        /// Each GUID is handled in its own try block with its own commit, so one failure does not
        /// undo GUIDs already committed. Only one success entry is ever added, however many
        /// succeed, plus one entry per failure. Example: three GUIDs with the second failing gives
        /// [Y, N].
        /// </summary>
        public List<SyncResult> DeleteDetailAsPossible(string id, List<string> guIds)
        {
            List<SyncResult> result = new List<SyncResult>();
            bool first = false;
            foreach (var guId in guIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // The settings of this detail are read before the detail is deleted, so their
                    // constraint ids are still known afterwards.
                    var settings = relatedData.GetSettings().Where(w => w.DETAIL_GUID == guId);

                    service.DeleteDetail(id, guId);
                    // The query is enumerated after DeleteDetail, so it sees the related data as
                    // it is at that point.
                    var orderIds = settings.Where(w => !string.IsNullOrEmpty(w.ORDER_CONSTRAINT_ID)).Select(s => s.ORDER_CONSTRAINT_ID).ToList();
                    var orderDetailIds = settings.Where(w => !string.IsNullOrEmpty(w.ORDER_DETAIL_CONSTRAINT_ID)).Select(s => s.ORDER_DETAIL_CONSTRAINT_ID).ToList();
                    var skuIds = settings.Where(w => !string.IsNullOrEmpty(w.SKU_CONSTRAINT_ID)).Select(s => s.SKU_CONSTRAINT_ID).ToList();
                    // Constraints are deleted only when at least one of the three kinds is
                    // present; Union also drops ids that appear more than once.
                    if (!StringHelper.IsEmpty(orderIds) || !StringHelper.IsEmpty(orderDetailIds) || !StringHelper.IsEmpty(skuIds))
                    {
                        DeleteConstraints(orderIds.Union(orderDetailIds).Union(skuIds).ToList());
                    }
                    AppServiceCommon.Commit(this);
                    if (!first)
                    {
                        result.Add(new SyncResult { IS_OK = "Y" });
                        first = true;
                    }
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = id,
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return result;
        }
        /// <summary>
        /// Same result shape as DeleteDetailAsPossible: at most one success entry, and one entry
        /// per failure, here with no DATA_ID.
        /// </summary>
        public List<SyncResult> DeleteSettingAsPossible(string id, List<string> guIds)
        {
            List<SyncResult> results = new List<SyncResult>();
            bool first = false;
            foreach (var guId in guIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // The rule's related data is registered before its settings are read.
                    relatedData.Register(id);

                    // A GUID with no matching setting throws when its fields are read; that is
                    // caught and reported as a failure for this GUID.
                    consumables_match_rule_setting setting = relatedData.GetSettings().FirstOrDefault(w => w.GUID == guId);
                    service.DeleteSetting(id, guId);
                    List<string> cIds = new List<string>();
                    if (!string.IsNullOrEmpty(setting.ORDER_CONSTRAINT_ID))
                    {
                        cIds.Add(setting.ORDER_CONSTRAINT_ID);
                    }
                    if (!string.IsNullOrEmpty(setting.ORDER_DETAIL_CONSTRAINT_ID))
                    {
                        cIds.Add(setting.ORDER_DETAIL_CONSTRAINT_ID);
                    }
                    if (!string.IsNullOrEmpty(setting.SKU_CONSTRAINT_ID))
                    {
                        cIds.Add(setting.SKU_CONSTRAINT_ID);
                    }
                    DeleteConstraints(cIds);
                    AppServiceCommon.Commit(this);
                    if (!first)
                    {
                        results.Add(new SyncResult { IS_OK = "Y" });
                        first = true;
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = null,
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return results;
        }

        /// <summary>Deletes the constraint header and its rows for each id (as TaskDispatchRuleAppService does). An empty list does nothing.</summary>
        private void DeleteConstraints(List<string> constraintIds)
        {
            if (constraintIds == null || constraintIds.Count == 0) return;
            var contraintService = Unity.Resolve<ConstraintService>();
            constraintIds.ForEach(f =>
            {
                contraintService.Delete(f);
                contraintService.DeleteDetails(f);
            });
        }
    }
}
