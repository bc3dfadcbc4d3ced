/*
 * Creates, edits, deletes, reads, enables and disables allocate_rule rows by ALLOCATE_RULE_ID.
 * Writes copy the edit DTO onto the entity with WmsAutoMapper and pass it through
 * CommonMethod.AutoFillModelData, with autoCreated set to false on updates. The change is then
 * handed to unitOfWorkWrap as an Insert, Update or Delete. Every write except Create first loads
 * the rule through GetExist, so an unknown id stops the call with a BusinessException before
 * anything is queued.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Setting.AllocateRule
{
    /// <summary>
    /// 分配规则服务: the rule header. Changes go into the request's unit of work; the caller
    /// (AllocateRuleAppService) commits them together with the rule's components.
    /// </summary>
    public class AllocateRuleServiceNew : IAllocateRuleServiceNew
    {
        private readonly IWmsWorkContext unity;
        private readonly CrudRepositoryBase repo;
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public AllocateRuleServiceNew(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public void Create(AllocateRuleEditDTO editDTO)
        {
            CommonMethod.CheckEmty(editDTO.ALLOCATE_RULE_ID, "ALLOCATE_RULE_ID");
            // An id already in use throws here, so Create never queues a second row with the same
            // key.
            if (Get(editDTO.ALLOCATE_RULE_ID) != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("ALLOCATE_RULE_ID"), editDTO.ALLOCATE_RULE_ID));
            }
            var rule = WmsAutoMapper.Mapper.Map<AllocateRuleEditDTO, allocate_rule>(editDTO);
            CommonMethod.AutoFillModelData(rule, unity);
            unitOfWorkWrap.Insert(rule);
        }

        public void Edit(AllocateRuleEditDTO editDTO)
        {
            var rule = GetExist(editDTO.ALLOCATE_RULE_ID);
            WmsAutoMapper.Mapper.Map(editDTO, rule);
            CommonMethod.AutoFillModelData(rule, unity, autoCreated: false);
            unitOfWorkWrap.Update(rule);
        }

        public void Delete(string ruleId)
        {
            // GetExist throws for an unknown id, so deleting a missing rule is an error rather
            // than a no-op.
            unitOfWorkWrap.Delete(GetExist(ruleId));
        }

        public allocate_rule Get(string ruleId)
        {
            return repo.GetByID<allocate_rule>(ruleId);
        }

        public void Enable(string ruleId)
        {
            SetActive(ruleId, "Y");
        }

        public void Disable(string ruleId)
        {
            SetActive(ruleId, "N");
        }

        /// <summary>
        /// Enable and Disable both come here; the rule is loaded through GetExist, and Y or N is
        /// written and queued even when IS_ACTIVE already holds it.
        /// </summary>
        private void SetActive(string ruleId, string isActive)
        {
            var rule = GetExist(ruleId);
            rule.IS_ACTIVE = isActive;
            CommonMethod.AutoFillModelData(rule, unity, autoCreated: false);
            unitOfWorkWrap.Update(rule);
        }

        /// <summary>
        /// This is Get plus a null check, used by every write except Create. It turns a missing id
        /// into a BusinessException that names ALLOCATE_RULE_ID and the id.
        /// </summary>
        private allocate_rule GetExist(string ruleId)
        {
            var rule = Get(ruleId);
            if (rule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ALLOCATE_RULE_ID"), ruleId));
            }
            return rule;
        }
    }
}
