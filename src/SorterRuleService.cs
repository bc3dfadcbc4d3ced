/*
 * Provides create, read, update and delete for sorter rules and their numbered detail lines. Rules
 * are keyed by SORTER_RULE_ID, and details by rule ID plus LINE_ID. Saves and deletes go through
 * BaseDataServiceEx, while reads go through the CRUD repository. Create and the detail saves check
 * uniqueness first and throw plain exceptions with resource messages.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public class SorterRuleService : ISorterRuleService
    {
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        public SorterRuleService(BaseDataServiceEx baseDataEx,CrudRepositoryBase crud) {
            _baseDataEx = baseDataEx;
            _crud = crud;
        }

        public List<sorter_rule> Seach(SearchParameters searchParameters)
        {
            var data = _crud.GetByPage<sorter_rule>(searchParameters, "", false).ToList();
            return data;
        }
        public sorter_rule GetEditByID(string id)
        {
            return (_crud.GetByID<sorter_rule>(id));
        }

        /// <summary>
        /// Rejects an empty ID and an ID that is already stored. The returned entity is mapped from
        /// the DTO, not reloaded.
        /// </summary>
        public sorter_rule Create(SorterRuleEditDTO editDto)
        {
            if (string.IsNullOrEmpty(editDto.SORTER_RULE_ID)) {
                throw new Exception(C.R("AssetsManager_000023"));
            }
            if (GetEditByID(editDto.SORTER_RULE_ID) != null) {
                throw new Exception(string.Format(C.R("AssetsManager_000024"),editDto.SORTER_RULE_ID));
            }
            _baseDataEx.SaveModel<sorter_rule, SorterRuleEditDTO>(editDto, editDto.SORTER_RULE_ID);//如果添加时填写的ID重号则会创建失败
            return WmsAutoMapper.Mapper.Map<SorterRuleEditDTO, sorter_rule>(editDto);
        }

        /// <summary>
        /// Runs no checks of its own before saving.
        /// </summary>
        public sorter_rule Update(SorterRuleEditDTO editDto)
        {
            _baseDataEx.SaveModel<sorter_rule, SorterRuleEditDTO>(editDto, editDto.SORTER_RULE_ID);
            return WmsAutoMapper.Mapper.Map<SorterRuleEditDTO, sorter_rule>(editDto);
        }
        /// <summary>
        /// Returns true whenever the delete call does not throw.
        /// </summary>
        public bool Delete(List<string> ids)
        {
            _baseDataEx.Delete<sorter_rule>(b => ids.Contains(b.SORTER_RULE_ID));
            return true;
        }

        public List<sorter_rule_detail> SeachDetails(SearchParameters searchParameters)
        {
            var data = _crud.GetByPage<sorter_rule_detail>(searchParameters, "", false).ToList();
            return data;
        }
        public sorter_rule_detail CreateDetail(SorterRuleDetailEditDTO editDto)
        {
            // On create this runs before LINE_ID is assigned, so it compares against whatever
            // LINE_ID the caller sent.
            CheckCustomerOnlyOne(editDto);
            var detail = _crud.GetByQuery<sorter_rule_detail>(s => s.SORTER_RULE_ID == editDto.SORTER_RULE_ID)?.OrderByDescending(o=>o.LINE_ID)?.FirstOrDefault();
            if (detail == null)
            {
                editDto.LINE_ID = 1;
            }
            else {
                editDto.LINE_ID = detail.LINE_ID + 1;
            }
            _baseDataEx.SaveModel<sorter_rule_detail, SorterRuleDetailEditDTO>(editDto, editDto.SORTER_RULE_ID, editDto.LINE_ID);
            return WmsAutoMapper.Mapper.Map<SorterRuleDetailEditDTO, sorter_rule_detail>(editDto);
        }
        private void CheckCustomerOnlyOne(SorterRuleDetailEditDTO editDto) {
            var data = _crud.Get<sorter_rule_detail>(s => s.CUSTOMER_ID == editDto.CUSTOMER_ID && editDto.SORTER_RULE_ID == s.SORTER_RULE_ID, false);
            // A customer may appear only once per rule. A match on the same LINE_ID is the line
            // being updated, so it passes.
            if (data != null && editDto.LINE_ID != data.LINE_ID) {
                throw new Exception(string.Format(C.R("AssetsManager_000025"), editDto.CUSTOMER_ID, editDto.SORTER_RULE_ID));
            }
        }
        public sorter_rule_detail UpdateDetail(SorterRuleDetailEditDTO editDto)
        {
            CheckCustomerOnlyOne(editDto);
            _baseDataEx.SaveModel<sorter_rule_detail, SorterRuleDetailEditDTO>(editDto, editDto.SORTER_RULE_ID, editDto.LINE_ID);
            return WmsAutoMapper.Mapper.Map<SorterRuleDetailEditDTO, sorter_rule_detail>(editDto);
        }
        public sorter_rule_detail GetEditDetailByID(SorterRuleDetailEditDTO editDto)
        {
            return _crud.GetByID<sorter_rule_detail>(editDto.SORTER_RULE_ID, editDto.LINE_ID);
        }
        public bool DetailDelete(List<SorterRuleDetailEditDTO> deleteList)
        {
           // Each item becomes a composite key of rule ID and LINE_ID, in that order.
           var ids =  deleteList.Select(d =>new object[] { d.SORTER_RULE_ID,d.LINE_ID }).ToList();
            _baseDataEx.Delete<sorter_rule_detail>(ids);
            return true;
        }
    }
}
