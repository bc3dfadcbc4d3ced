/*
 * Manages distribution rules, each stored as a distribute_rule header with one
 * distribute_rule_detail row and any number of distribute_rule_relation rows, all keyed by
 * DISTRIBUTE_RULE_ID. Add and update check the relation rows, number the lines and map DTOs to
 * entities through WmsAutoMapper. They fill in audit data and queue inserts and deletes in the
 * CRUD repository, then commit the shared unit of work once and clear the caches of all three
 * tables. Deletion skips rule ids still referenced by owner records and reports those owners.
 * Reads go through the base data service or the repository.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Validator;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using System.Text;

namespace SCM.WMS7.Service
{
    public class DistributeRulesService : BaseService, IDistributeRuleService
    {
        BaseDataServiceEx _baseDataEx;
        CrudRepositoryBase _crud;
        UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Work context passed to CommonMethod.AutoFillModelData so entities get values from the
        /// current session before they are saved.
        /// </summary>
        private IWmsWorkContext _unity;

        public DistributeRulesService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            this._unity = unity;
        }
        /// <summary>
        /// Fills an entity in two steps: first CommonMethod with the work context, then the base
        /// service's own filling. Each entity built in Add and Update passes through here before it
        /// is saved.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, this._unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 根据序批量删除指定的数据
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public string DeleteDistributeRuleById(List<string> keyValues)
        {
            // Collects one message per rule id that owners still use; it becomes the result or the
            // exception text.
            StringBuilder sb = new StringBuilder();
            // ids is the same list object as keyValues, so the removals below also change the
            // caller's list.
            var ids = keyValues;
            // Finds owner records that reference any requested rule and groups them by rule id, so
            // each blocked rule yields a single message listing all its OWNER_IDs.
            var list = _crud.GetByQuery<owner>(n => keyValues.Contains(n.DISTRIBUTE_RULE_ID)).GroupBy(n => n.DISTRIBUTE_RULE_ID);
            if (list.Count() > 0)
            {
                foreach (var group in list)
                {
                    // A referenced rule is dropped from the delete set and is not deleted.
                    // Example: for ids [A, B] where owners O1 and O2 use A, only B is deleted and
                    // the message names O1,O2.
                    ids.Remove(group.Key);
                    sb.AppendFormat(C.R("Setting_000647"), C.R("Outbound_000543"), string.Join(",", group.Select(n => n.OWNER_ID)));
                }
            }
            // If at least one id is still free, that rule's header, detail and relation rows are
            // queued for deletion and committed together.
            if (ids.Count > 0)
            {
                _crud.Delete<distribute_rule>(d => ids.Contains(d.DISTRIBUTE_RULE_ID));
                _crud.Delete<distribute_rule_detail>(d => ids.Contains(d.DISTRIBUTE_RULE_ID));
                _crud.Delete<distribute_rule_relation>(d => ids.Contains(d.DISTRIBUTE_RULE_ID));
                _unitofWork.Commit();
                // Caches are cleared only after the commit, so reads do not reload the old rows.
                CacheMethod.ClearCache<distribute_rule>();
                CacheMethod.ClearCache<distribute_rule_detail>();
                CacheMethod.ClearCache<distribute_rule_relation>();
                // With no blocked ids, the fixed success message is returned. Otherwise the owner
                // messages are returned even though some rules were deleted.
                if (sb.Length <= 0)
                {
                    return C.R("Setting_000648");
                }
                return sb.ToString();
            }
            // Reached when every requested id is referenced by owners, or when no ids were given;
            // nothing is deleted.
            throw new BusinessException(sb.ToString());
        }


        /// <summary>
        /// 根据Id获取要编辑的数据模型
        /// </summary>
        /// <param name="DistributeRuleId">编号</param>
        /// <returns>数据模型</returns>
        public DistributeRuleEditDTO GetDistributeRuleEditDTOById(string DistributeRuleId)
        {
            return _baseDataEx.GetEditModel<distribute_rule, DistributeRuleEditDTO>(DistributeRuleId);
        }
        /// <summary>
        /// Reads a single detail row for the rule, matching the one detail row that Add and Update
        /// write.
        /// </summary>
        public DistributeRuleDetailEditDTO GetDistributeRuleDetailEditDTOById(string distributeRuleId)
        {
            var distributeRuleDetail = _crud.Get<distribute_rule_detail>(x => x.DISTRIBUTE_RULE_ID == distributeRuleId);
            DistributeRuleDetailEditDTO distributeRuleDetailEditDto = WmsAutoMapper.Mapper.Map<distribute_rule_detail, DistributeRuleDetailEditDTO>(distributeRuleDetail);
            return distributeRuleDetailEditDto;
        }
        public List<DistributeRuleRelationEditDTO> GetDistributeRuleRelationEditDTOList(string distributeRuleId)
        {
            // Relation rows are ordered by LINE_ID so the editor shows them in the order they were
            // numbered when saved.
            var distributeRuleReations = _crud.GetByQuery<distribute_rule_relation>((x) => x.DISTRIBUTE_RULE_ID == distributeRuleId).OrderBy(n => n.LINE_ID).ToList();
            List<DistributeRuleRelationEditDTO> distributeRuleRelationEditDtos = WmsAutoMapper.Mapper.Map<List<distribute_rule_relation>, List<DistributeRuleRelationEditDTO>>(distributeRuleReations);
            return distributeRuleRelationEditDtos;
        }

        /// <summary>
        /// 根据查询条件，获取根据分页数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<DistributeRuleQueryDTO> GetDistributeRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            // Delegates filtering and paging to the base data service, with the equipment type
            // fixed to "PC".
            return _baseDataEx.GetQueryModeList<distribute_rule, DistributeRuleQueryDTO>(seachParameters, EquipmentType: "PC");
        }
        /// <summary>
        /// 新增数据
        /// </summary>
        /// <param name="rule">实体对象</param>
        /// <returns>操作结果</returns>
        public bool AddDistributeRule(DistributeRuleEditDTO rule)
        {
            DistributeRuleDetailEditDTO distributeRuleDetailEditDTO = rule.DistributeRuleDetailEdit;
            List<DistributeRuleRelationEditDTO> distributeRuleRelationEditDtos = rule.DistributeRuleRelationEditDTOList;
            // Rule ids must be new; an existing header with the same id stops the insert before
            // anything is changed.
            var distributeRuleEntity = _crud.GetByID<distribute_rule>(rule.DISTRIBUTE_RULE_ID);
            if (distributeRuleEntity != null)
            {
                throw new BusinessException(C.R("Setting_000649"));
            }
            //过滤掉所有都不填的明细
            distributeRuleRelationEditDtos.RemoveAll(n => Utility.IsAllEmpty(n.INBOUND_TABLE, n.INBOUND_TABLE_FIELD, n.OUTBOUND_TABLE, n.OUTBOUND_TABLE_FIELD));
            //有任意一项填写,但是没填写完整的提示错误
            if (distributeRuleRelationEditDtos.Any(n => !Utility.IsAllEmptyOrFill(n.INBOUND_TABLE, n.INBOUND_TABLE_FIELD, n.OUTBOUND_TABLE, n.OUTBOUND_TABLE_FIELD)))
            {
                throw new BusinessException(C.R("Setting_000650") + ":" + C.R("Setting_000651"));
            }
            // The single detail DTO is wrapped in a list so it goes through the same numbering and
            // list mapping as the relations.
            List<DistributeRuleDetailEditDTO> distributeRuleDetailEditDtos = new List<DistributeRuleDetailEditDTO>() { distributeRuleDetailEditDTO };
            // CREATED_BY is cleared before mapping, so the creator value posted by the client is
            // not stored.
            rule.CREATED_BY = null;
            // Missing flags default to "N", so a new rule is neither active nor default unless the
            // caller says so.
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
            if (string.IsNullOrEmpty(rule.IS_DEFAULT))
            {
                rule.IS_DEFAULT = "N";
            }
            // Lines are numbered from 1 after blank rows are removed. Example: relations [filled,
            // blank, filled] become LINE_ID 1 and 2. Each relation also gets a new GUID and the
            // header's rule id.
            int lineid = 1;
            foreach (var item in distributeRuleDetailEditDtos)
            {
                item.DISTRIBUTE_RULE_ID = rule.DISTRIBUTE_RULE_ID;
                item.LINE_ID = lineid++;
            }
            lineid = 1;
            foreach (var item in distributeRuleRelationEditDtos)
            {
                item.LINE_ID = lineid++;
                item.GUID = CommonMethod.GenerateGUID();
                item.DISTRIBUTE_RULE_ID = rule.DISTRIBUTE_RULE_ID;
            }
            distribute_rule distributeRuleModel = WmsAutoMapper.Mapper.Map<DistributeRuleEditDTO, distribute_rule>(rule);
            List<distribute_rule_detail> distributeRuleDetailModels = WmsAutoMapper.Mapper.Map<List<DistributeRuleDetailEditDTO>, List<distribute_rule_detail>>(distributeRuleDetailEditDtos);
            List<distribute_rule_relation> distributeRuleRelationModels = WmsAutoMapper.Mapper.Map<List<DistributeRuleRelationEditDTO>, List<distribute_rule_relation>>(distributeRuleRelationEditDtos);
            AutoFillModelData(distributeRuleModel);
            // Header and child inserts are only queued; nothing is written until the single commit
            // below.
            _crud.Insert(distributeRuleModel);
            foreach (var item in distributeRuleDetailModels)
            {
                AutoFillModelData(item);
                _crud.Insert(item);
            }

            foreach (var item in distributeRuleRelationModels)
            {
                AutoFillModelData(item);
                _crud.Insert(item);
            }

            _unitofWork.Commit();
            CacheMethod.ClearCache<distribute_rule>();
            CacheMethod.ClearCache<distribute_rule_detail>();
            CacheMethod.ClearCache<distribute_rule_relation>();
            return true;
        }


        /// <summary>
        /// 更新实体
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        public bool UpdateDistributeRule(DistributeRuleEditDTO rule)
        {
            DistributeRuleDetailEditDTO distributeRuleDetailEditDTO = rule.DistributeRuleDetailEdit;
            List<DistributeRuleRelationEditDTO> distributeRuleRelationEditDtos = rule.DistributeRuleRelationEditDTOList;
            // Update needs an existing header; a missing one raises the not-found error before any
            // row is touched.
            var distributeRuleEntity = _crud.GetByID<distribute_rule>(rule.DISTRIBUTE_RULE_ID);
            if (distributeRuleEntity == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }
            distributeRuleRelationEditDtos.RemoveAll(n => Utility.IsAllEmpty(n.INBOUND_TABLE, n.INBOUND_TABLE_FIELD, n.OUTBOUND_TABLE, n.OUTBOUND_TABLE_FIELD));
            if (distributeRuleRelationEditDtos.Any(n => !Utility.IsAllEmptyOrFill(n.INBOUND_TABLE, n.INBOUND_TABLE_FIELD, n.OUTBOUND_TABLE, n.OUTBOUND_TABLE_FIELD)))
            {
                throw new BusinessException(C.R("Setting_000650") + ":" + C.R("Setting_000651"));
            }
           
            // The current detail and relation rows are deleted and then rebuilt from the DTO, so
            // children that were not posted are gone after the commit.
            var resultDistributeRuleDetail = _crud.Get<distribute_rule_detail>(n => n.DISTRIBUTE_RULE_ID == rule.DISTRIBUTE_RULE_ID);
            List<distribute_rule_relation> resultDistributeRuleRelations = _crud.GetByQuery<distribute_rule_relation>(n => n.DISTRIBUTE_RULE_ID == rule.DISTRIBUTE_RULE_ID);
            if (resultDistributeRuleDetail!=null)
            {
                _crud.Delete(resultDistributeRuleDetail);
            }
            foreach (var item in resultDistributeRuleRelations)
            {
                _crud.Delete(item);
            }

            List<DistributeRuleDetailEditDTO> distributeRuleDetailEditDtos = new List<DistributeRuleDetailEditDTO>();
            distributeRuleDetailEditDtos.Add(distributeRuleDetailEditDTO);
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
            if (string.IsNullOrEmpty(rule.IS_DEFAULT))
            {
                rule.IS_DEFAULT = "N";
            }
            // Numbering restarts at 1 and every relation gets a new GUID, so relation GUIDs change
            // on every update.
            int lineid = 1;
            foreach (var item in distributeRuleDetailEditDtos)
            {
                item.DISTRIBUTE_RULE_ID = rule.DISTRIBUTE_RULE_ID;
                item.LINE_ID = lineid++;
            }
            lineid = 1;
            foreach (var item in distributeRuleRelationEditDtos)
            {
                item.LINE_ID = lineid++;
                item.GUID = CommonMethod.GenerateGUID();
                item.DISTRIBUTE_RULE_ID = rule.DISTRIBUTE_RULE_ID;
            }
            // The DTO is mapped onto the loaded entity instead of a new object, and the header is
            // not passed to Insert, unlike the child rows.
            distribute_rule distributeRuleModel = WmsAutoMapper.Mapper.Map<DistributeRuleEditDTO, distribute_rule>(rule, distributeRuleEntity);
            List<distribute_rule_detail> distributeRuleDetailModels = WmsAutoMapper.Mapper.Map<List<DistributeRuleDetailEditDTO>, List<distribute_rule_detail>>(distributeRuleDetailEditDtos);
            List<distribute_rule_relation> distributeRuleRelationModels = WmsAutoMapper.Mapper.Map<List<DistributeRuleRelationEditDTO>, List<distribute_rule_relation>>(distributeRuleRelationEditDtos);
            AutoFillModelData(distributeRuleModel);
            foreach (var item in distributeRuleDetailModels)
            {
                AutoFillModelData(item);
                _crud.Insert(item);
            }

            foreach (var item in distributeRuleRelationModels)
            {
                AutoFillModelData(item);
                _crud.Insert(item);
            }
            // The deletions and re-inserts above are committed together in one unit of work.
            _unitofWork.Commit();
            CacheMethod.ClearCache<distribute_rule>();
            CacheMethod.ClearCache<distribute_rule_detail>();
            CacheMethod.ClearCache<distribute_rule_relation>();

            return true;
        }

        /// <summary>
        /// Returns paged distribute_rule entities straight from the repository, without mapping
        /// them to DTOs.
        /// </summary>
        public List<distribute_rule> Search(SearchParameters searchParameters)
        {
            return this._crud.GetByPage<distribute_rule>(searchParameters).ToList();
        }
    }
}
