/*
 * Maintains merge rules, each a merge_rule header plus merge_rule_detail and
 * merge_rule_filter_detail lines that share its MERGE_RULE_ID. Header saves and deletes go
 * straight through CrudRepositoryBase and are committed together on the injected unit of work.
 * After each commit, the cached copies of all three tables are cleared. Saving a header also turns
 * its list of rule conditions into a SQL where fragment stored on the header and rebuilds the
 * filter lines from the same list. Detail lines are saved and deleted one at a time through
 * BaseDataServiceEx.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using System.Collections.Generic;
using System.Text;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
	public class MergeRuleService : BaseService, IMergeRuleService
    {
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;

        public MergeRuleService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
        }

        /// <summary>
        /// 自动补充标准字段的数据
        /// </summary>
        /// <param name="model"></param>
        /// <typeparam name="T"></typeparam>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Same two-step fill as the other services: work-context fields first, then the base
            // class.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        #region 每笔对象的增删改查
        /// <summary>
        /// 根据传入的行对象 删除 行对象
        /// </summary>
        /// <param name="MergeRuleIDs"></param>
        /// <returns></returns>
        public bool DeleteMergeRuleById(List<object[]> keylist)
        {
            // Each header is loaded first because its MERGE_RULE_ID is what the child deletes
            // match on.
            foreach (var item in keylist)
            {
                merge_rule mergeRuleModel = _crud.GetByID<merge_rule>(item);
                // Filter lines and detail lines are deleted before the header that owns them.
                _crud.Delete<merge_rule_filter_detail>(q => q.MERGE_RULE_ID == mergeRuleModel.MERGE_RULE_ID);
                _crud.Delete<merge_rule_detail>(q => q.MERGE_RULE_ID == mergeRuleModel.MERGE_RULE_ID);
                _crud.Delete(mergeRuleModel);
            }
            // One commit covers every header in the list, so all of the deletes are written
            // together.
            _unitofWork.Commit();
            //清除缓存
            CacheMethod.ClearCache<merge_rule>();
            // All three caches are cleared because the deletes touched all three tables.
            CacheMethod.ClearCache<merge_rule_detail>();
            CacheMethod.ClearCache<merge_rule_filter_detail>();
            return true;
        }

        /// <summary>
        /// 根据传入的行对象 删除 行对象
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public bool DeleteMergeDetail(List<MergeRuleDetailQueryDTO> list)
        {
            foreach (var item in list)
            { 
                // Each line is deleted by its two-part key, MERGE_RULE_ID then LINE_ID; this
                // method makes no Commit call of its own.
                _baseDataEx.Delete<merge_rule_detail>(new object[] { item.MERGE_RULE_ID, item.LINE_ID });
            }
            return true;
        }

        /// <summary>
        /// 根据ID查询返回MergeRuleEditDTO类型的实体
        /// </summary>
        /// <param name="MergeRuleId">主键id</param>
        /// <returns></returns>
        public MergeRuleEditDTO GetMergeRuleEditDTOById(string MergeRuleId)
        {
            // Merge rules have a one-part key, MERGE_RULE_ID.
            return _baseDataEx.GetEditModel<merge_rule, MergeRuleEditDTO>(new object[] { MergeRuleId });
        }

        /// <summary>
        /// 根据参数查询记录数据
        /// </summary>
        /// <param name="searchParameters">参数</param>
        /// <returns></returns>
        public List<MergeRuleQueryDTO> GetMergeRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<merge_rule, MergeRuleQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 根据参数查询记录数据
        /// </summary>
        /// <param name="searchParameters">参数</param>
        /// <returns></returns>
        public List<MergeRuleDetailQueryDTO> GetMergeRuleDetailQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<merge_rule_detail, MergeRuleDetailQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 根据参数查询记录数据
        /// </summary>
        /// <param name="searchParameters">参数</param>
        /// <returns></returns>
        public List<MergeRuleFilterQueryDTO> GetMergeRuleFilterQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<merge_rule_filter_detail, MergeRuleFilterQueryDTO>(seachParameters);
        }
        #region 编辑单笔对象
        /// <summary>
        /// 保存MergeRuleEditDTO类型的实体
        /// </summary>
        /// <param name="mergeEditDTO"></param>
        /// <returns></returns>
		public bool SaveMergeRule(MergeRuleEditDTO mergeEditDTO)
		{
            // The same rule conditions drive both the stored SQL fragment and the rebuilt filter
            // lines below.
            List<RuleSetValue> ruleSetValueList = mergeEditDTO.RuleSetValueList;
            //判断一下key是否存在，如果存在，就update，否则insert

            var mergeRuleModel = _crud.GetByID<merge_rule>(new object[] { mergeEditDTO.MERGE_RULE_ID });
            //构建SQL语句
            StringBuilder ssb = QtRuleSet.BuildSqlWhereByRule(ruleSetValueList);
            // An existing header is updated by mapping the DTO onto the loaded entity, with no
            // Insert; a missing one is mapped into a new entity and inserted.
            if (mergeRuleModel != null)
            {
                WmsAutoMapper.Mapper.Map<MergeRuleEditDTO, merge_rule>(mergeEditDTO, mergeRuleModel);
                // The fragment is rebuilt on each save, so it follows the current conditions.
                mergeRuleModel.MERGE_FILTER_SQL = ssb.ToString();
                AutoFillModelData(mergeRuleModel);
                CommonMethod.ConvertNULL(mergeRuleModel,true);
            }
            else
            {
                mergeRuleModel = WmsAutoMapper.Mapper.Map<MergeRuleEditDTO, merge_rule>(mergeEditDTO);
                mergeRuleModel.MERGE_FILTER_SQL = ssb.ToString();
                AutoFillModelData(mergeRuleModel);
                CommonMethod.ConvertNULL(mergeRuleModel, true);
                _crud.Insert(mergeRuleModel);
            }

            // The rule's filter lines are deleted and then recreated from the list, so a condition
            // removed in the edit disappears; a null or empty list leaves the rule with no filter
            // lines.
            _crud.Delete<merge_rule_filter_detail>(mrf => mrf.MERGE_RULE_ID == mergeRuleModel.MERGE_RULE_ID);
            if (ruleSetValueList != null && ruleSetValueList.Count > 0)
            {
                foreach (var item in ruleSetValueList)
                {
                    // Each condition becomes one line, with LINE_ID from its SortId and the field,
                    // operator, value, group and logic copied as given; warehouse and rule ID come
                    // from the header.
                    var model = new merge_rule_filter_detail()
                    {
                        WH_ID = mergeRuleModel.WH_ID,
                        MERGE_RULE_ID = mergeRuleModel.MERGE_RULE_ID,
                        LINE_ID = item.SortId,
                        MERGE_FILTER_TABLE = "SHIPPING_ORDE",
                        MERGE_FILTER_FIELD = item.FiledValue,
                        OPERATOR = item.Op,
                        MERGE_FILTER_VALUE = item.Val,
                        MERGE_GROUP = item.Group,
                        MERGE_LOGIC = item.Logic
                    };
                    AutoFillModelData(model);
                    CommonMethod.ConvertNULL(model, true);
                    _crud.Insert(model);
                }
            }
            // The header, the deleted lines and the new lines are all written by this single
            // commit.
            _unitofWork.Commit();
            //清除缓存
            CacheMethod.ClearCache<merge_rule>();
            // All three caches are cleared after the save, just as after a delete.
            CacheMethod.ClearCache<merge_rule_detail>();
            CacheMethod.ClearCache<merge_rule_filter_detail>();
            return true;
        }

        /// <summary>
        /// 保存MergeRuleEditDTO类型的实体
        /// </summary>
        /// <param name="mergeRuleDetailEditDTO"></param>
        /// <returns></returns>
        public bool SaveMergeRuleDetail(MergeRuleDetailEditDTO mergeRuleDetailEditDTO)
        {
            // The line is saved under its two-part key, MERGE_RULE_ID then LINE_ID.
            _baseDataEx.SaveModel<merge_rule_detail, MergeRuleDetailEditDTO>(mergeRuleDetailEditDTO, new object[] { mergeRuleDetailEditDTO.MERGE_RULE_ID, mergeRuleDetailEditDTO.LINE_ID });
            return true;
        }
        #endregion
        #endregion
    }
}
