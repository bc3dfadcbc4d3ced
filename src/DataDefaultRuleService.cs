/*
 * Manages default-rule data in three tables that share DATA_DEFAULT_RULE_ID: rule headers, detail
 * lines (which add LINE_ID) and per-field settings (identified by GUID and tied to a LINE_ID).
 * Query lists and single-record edit models go through BaseDataServiceEx. Most writes queue
 * changes on the CRUD repository, commit the unit of work and then clear the affected table
 * caches. A second group of setting methods validates required fields, loads the target setting
 * into instance fields, checks that it exists and commits through a separate unit-of-work wrapper.
 * DecomposingInRuleService applies the same query, save and delete pattern to decomposing-in rules
 * and their detail lines, without clearing any caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Core;
using Quantum.FrameWorkCore.WebUI;
using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.SqlUserTypes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.IService;
using Quantum.FrameWorkCore.WebApp.ControllerBase;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.AOP;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Rule headers are keyed by DATA_DEFAULT_RULE_ID, detail lines by that id plus LINE_ID, and
    /// settings by GUID.
    /// </summary>
    public class DataDefaultRuleService : BaseService, IDataDefaultRuleService
    {
        /// <summary>
        /// Serves the filtered query lists and loads or saves single records as DTOs.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Receives the same instance as repo in the constructor; in methods that use it, each
        /// batch of calls on it is followed by _unitofWork.Commit(true).
        /// </summary>
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Passed as the context argument to every CommonMethod.AutoFillModelData call in this
        /// class.
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>Takes the services the fields name from the container (the class had no constructor).</summary>
        public DataDefaultRuleService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap, BaseService fillService)
            => (_baseDataEx, _crud, _unitofWork, _unity, repo, this.unitofWorkWrap, this.fillService) = (baseDataEx, crud, unitofWork, unity, crud, unitofWorkWrap, fillService);

        /// <summary>
        /// 绑定自动赋值的字段
        /// </summary>
        /// <param name="oraModel"></param>
        public new void AutoFillModelData<T>(T oraModel)
        {
            // This method hides BaseService.AutoFillModelData with new, so this extra fill only
            // runs when the call is made through a DataDefaultRuleService reference, not through a
            // BaseService reference. The CommonMethod fill runs before the base fill.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 删除数据基本信息
        /// </summary>
        /// <param name="keyValues"></param>
        public bool DeleteDataDefaultRuleById(List<object[]> keyValues)
        {
            // Only the first element of each key array is taken as the rule id; any further
            // elements are ignored. For example, [["R1"],["R2"]] gives ids R1 and R2. An empty
            // list gives deletes that match no rows, followed by the commit and cache clears.
            var ids = new List<string>();
            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }
            // Settings, then details, then headers of every listed rule are deleted, and all three
            // deletes go into the single commit below.
            _crud.Delete<data_default_rule_setting>(d => ids.Contains(d.DATA_DEFAULT_RULE_ID));
            _crud.Delete<data_default_rule_detail>(d => ids.Contains(d.DATA_DEFAULT_RULE_ID));
            _crud.Delete<data_default_rule>(d => ids.Contains(d.DATA_DEFAULT_RULE_ID));
            _unitofWork.Commit(true);
            // Caches are cleared only after the commit, and all three tables are cleared because
            // all three were changed.
            CacheMethod.ClearCache<data_default_rule>(true);
            CacheMethod.ClearCache<data_default_rule_detail>(true);
            CacheMethod.ClearCache<data_default_rule_setting>(true);
            return true;
        }

        /// <summary>
        /// 删除数据明细: each detail line goes together with its settings.
        /// </summary>
        /// <param name="query"></param>
        public bool DeleteDataDefaultRuleDetail(List<DataDefaultRuleDetailQueryDTO> query)
        {
            // Each item names one detail line by rule id plus LINE_ID. Settings with the same pair
            // are deleted along with that line, while the header rule is left in place.
            foreach (var item in query)
            {
                _crud.Delete<data_default_rule_setting>(d => d.DATA_DEFAULT_RULE_ID == item.DATA_DEFAULT_RULE_ID && d.LINE_ID == item.LINE_ID);
                _crud.Delete<data_default_rule_detail>(d => d.DATA_DEFAULT_RULE_ID == item.DATA_DEFAULT_RULE_ID && d.LINE_ID == item.LINE_ID);
            }
            // One commit covers all items. The header cache stays because headers are not touched.
            _unitofWork.Commit(true);
            CacheMethod.ClearCache<data_default_rule_detail>(true);
            CacheMethod.ClearCache<data_default_rule_setting>(true);
            return true;
        }

        /// <summary>
        /// 根据关键词查询数据基本信息
        /// </summary>
        /// <param name="DataDefaultRuleId"></param>
        public DataDefaultRuleEditDTO GetDataDefaultRuleEditDTOById(string DataDefaultRuleId)
        {
            // Headers are loaded by their single key.
            return _baseDataEx.GetEditModel<data_default_rule, DataDefaultRuleEditDTO>(DataDefaultRuleId);
        }

        /// <summary>
        /// 根据关键词查询明细备注
        /// </summary>
        /// <param name="query"></param>
        public DataDefaultRuleDetailEditDTO GetDataDefaultRuleDetailEditDTOById(DataDefaultRuleDetailQueryDTO query)
        {
            // Detail lines are loaded by their composite key, passed as rule id then LINE_ID.
            return _baseDataEx.GetEditModel<data_default_rule_detail, DataDefaultRuleDetailEditDTO>(query.DATA_DEFAULT_RULE_ID, query.LINE_ID);
        }


        /// <summary>
        /// 根据条件查询默认规则设置
        /// </summary>
        /// <param name="seachParameters"></param>
        public List<DataDefaultRuleSettingQueryDTO> GetDataDefaultRuleSettingDTOParam(SearchParameters seachParameters)
        {
            // Runs the same query and mapping as GetDataDefaultRuleSettingQueryDTOParam further
            // down.
            return _baseDataEx.GetQueryModeList<data_default_rule_setting, DataDefaultRuleSettingQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 根据条件查询数据基本信息
        /// </summary>
        /// <param name="seachParameters"></param>
        public List<DataDefaultRuleQueryDTO> GetDataDefaultRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<data_default_rule, DataDefaultRuleQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 根据条件查询明细备注
        /// </summary>
        /// <param name="seachParameters"></param>
        public List<DataDefaultRuleDetailQueryDTO> GetDataDefaultRuleDetailQueryDTOParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<data_default_rule_detail, DataDefaultRuleDetailQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 保存数据基本信息
        /// </summary>
        /// <param name="DataDefaultRuleDto"></param>
        public bool SaveDataDefaultRule(DataDefaultRuleEditDTO DataDefaultRuleDto)
        {
            // The rule id is passed as the record key. No commit or cache clear follows in this
            // method itself.
            _baseDataEx.SaveModel<data_default_rule, DataDefaultRuleEditDTO>(DataDefaultRuleDto, DataDefaultRuleDto.DATA_DEFAULT_RULE_ID);
            return true;
        }

        /// <summary>
        /// 保存明细
        /// </summary>
        /// <param name="DetailDto"></param>
        public bool SaveDataDefaultRuleDetail(DataDefaultRuleDetailEditDTO DetailDto)
        {
            // Works as an upsert by composite key: an existing line is mapped over in place and
            // updated, and otherwise a new entity is built from the DTO and inserted. In both
            // branches the fill runs after mapping, so any field it sets replaces the DTO's value.
            var m = _crud.GetByID<data_default_rule_detail>(DetailDto.DATA_DEFAULT_RULE_ID, DetailDto.LINE_ID);
            if (m != null)
            {
                WmsAutoMapper.Mapper.Map<DataDefaultRuleDetailEditDTO, data_default_rule_detail>(DetailDto, m);
                CommonMethod.AutoFillModelData<data_default_rule_detail>(m, _unity);
                _crud.Update<data_default_rule_detail>(m);
            }
            else
            {
                m = new data_default_rule_detail();
                WmsAutoMapper.Mapper.Map(DetailDto, m);
                CommonMethod.AutoFillModelData<data_default_rule_detail>(m, _unity);
                _crud.Insert<data_default_rule_detail>(m);
            }
            _unitofWork.Commit(true);
            CacheMethod.ClearCache<data_default_rule_detail>(true);
            return true;
        }

        /// <summary>
        /// 数据基本信息
        /// </summary>
        /// <param name="query"></param>
        public bool DeleteDataDefaultRuleSetting(List<DataDefaultRuleSettingQueryDTO> query)
        {
            foreach (DataDefaultRuleSettingQueryDTO i in query)
            {
                // Each setting is deleted by its GUID alone. This method issues no commit or cache
                // clear of its own.
                _baseDataEx.Delete<data_default_rule_setting>(i.GUID);
            }
            return true;
        }

        /// <summary>
        /// 数据基本信息
        /// </summary>
        /// <param name="query"></param>
        public DataDefaultRuleSettingEditDTO GetDataDefaultRuleSettingEditDTOById(DataDefaultRuleSettingQueryDTO query)
        {
            // Settings are looked up only by GUID, not by rule id and line.
            return _baseDataEx.GetEditModel<data_default_rule_setting, DataDefaultRuleSettingEditDTO>(query.GUID);
        }

        /// <summary>
        /// 数据基本信息
        /// </summary>
        /// <param name="seachParameters"></param>
        public List<DataDefaultRuleSettingQueryDTO> GetDataDefaultRuleSettingQueryDTOParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<data_default_rule_setting, DataDefaultRuleSettingQueryDTO>(seachParameters);
        }
        /// <summary>
        /// Works as an upsert keyed by GUID. An empty or null GUID gets a fresh one and always
        /// leads to an insert. A given GUID is looked up, and if no row has it, the setting is
        /// inserted under that same GUID.
        /// </summary>
        public bool SaveDataDefaultRuleSetting(DataDefaultRuleSettingEditDTO SettingDto)
        {
            data_default_rule_setting entity = null;
            if (string.IsNullOrEmpty(SettingDto.GUID))
            {
                // Format "N" gives 32 hex digits with no hyphens. The value is written back onto
                // the DTO, so the caller sees the new key.
                SettingDto.GUID = Guid.NewGuid().ToString("N");
            }
            else
            {
                entity = _crud.GetByID<data_default_rule_setting>(SettingDto.GUID);
            }
            if (entity != null)
            {
                // The mapping runs before the fill, so fields set by the fill replace those copied
                // from the DTO.
                WmsAutoMapper.Mapper.Map<DataDefaultRuleSettingEditDTO, data_default_rule_setting>(SettingDto, entity);
                CommonMethod.AutoFillModelData<data_default_rule_setting>(entity, _unity);
                _crud.Update<data_default_rule_setting>(entity);
            }
            else 
            {
                entity = new data_default_rule_setting();
                WmsAutoMapper.Mapper.Map(SettingDto, entity);
                CommonMethod.AutoFillModelData<data_default_rule_setting>(entity,_unity);
                _crud.Insert<data_default_rule_setting>(entity);
            }
            // The commit comes before the cache clear so that the cache is not rebuilt from
            // uncommitted state.
            _unitofWork.Commit(true);
            CacheMethod.ClearCache<data_default_rule_setting>(true);
            return true;
        }
        #region -----------------DefaultRuleSetting-----------------

        /// <summary>
        /// Holds the same CrudRepositoryBase instance as _crud. The methods in this region pair it
        /// with unitofWorkWrap instead of _unitofWork.
        /// </summary>
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        /// <summary>
        /// A separately injected BaseService. Its AutoFillModelData is used in this region instead
        /// of this class's own hiding method.
        /// </summary>
        private BaseService fillService;

        /// <summary>
        /// 查询业默认设置
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<data_default_rule_setting> SearchDefaultSetting(SearchParameters searchParameters)
        {
            // Returns the page chosen by searchParameters as entities, not as DTOs.
            return repo.GetByPage<data_default_rule_setting>(searchParameters).ToList();
        }
        /// <summary>
        /// 返回单行的默认设置
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public data_default_rule_setting GetDefaultSetting(string guid)
        {
            return repo.GetByID<data_default_rule_setting>(guid);
        }

        /// <summary>
        /// These two fields carry the setting under edit or delete from InitDefaultSetting through
        /// CheckDefaultSettingExist to the write. Because they are instance fields, calls running
        /// on the same instance share them.
        /// </summary>
        private string settingGuid;
        private data_default_rule_setting defaultSetting;
        public List<data_default_rule_setting> GetDefaultSettings(string id)
        {
            // Returns every setting of the rule across all of its lines.
            return repo.GetByQuery<data_default_rule_setting>(n => n.DATA_DEFAULT_RULE_ID == id);
        }
        /// <summary>
        /// 获取了默认设置: the settings of one detail line of the rule.
        /// </summary>
        public List<data_default_rule_setting> GetDefaultSettings(string id, decimal lineId)
        {
            return repo.GetByQuery<data_default_rule_setting>(n => n.DATA_DEFAULT_RULE_ID == id && n.LINE_ID == lineId);
        }
        /// <summary>
        /// Must run before CheckDefaultSettingExist. defaultSetting is null when no row has the
        /// GUID.
        /// </summary>
        private void InitDefaultSetting(string guid)
        {
            this.settingGuid = guid;
            this.defaultSetting = GetDefaultSetting(guid);
        }



        /// <summary>
        /// 添加默认设置
        /// </summary>
        /// <param name="SettingDto"></param>
        /// <returns></returns>
        public string CreateDefaultSetting(DataDefaultRuleSettingEditDTO SettingDto)
        {
            // Validation happens before a GUID is assigned, so an invalid DTO is rejected
            // unchanged. Any GUID already on the DTO is overwritten, so this method always inserts
            // a new row and returns its new key.
            this.CheckReqired(SettingDto);
            SettingDto.GUID = CommonMethod.GenerateGUID();
            defaultSetting = WmsAutoMapper.Mapper.Map<DataDefaultRuleSettingEditDTO, data_default_rule_setting>(SettingDto);
            this.fillService.AutoFillModelData(defaultSetting);
            repo.Insert(defaultSetting);
            // Writes in this region commit through unitofWorkWrap, not through _unitofWork.
            unitofWorkWrap.Commit();
            return defaultSetting.GUID;
        }
        /// <summary>
        /// 编辑默认设置
        /// </summary>
        /// <param name="SettingDto"></param>
        /// <returns></returns>
        public void EditDefaultSetting(DataDefaultRuleSettingEditDTO SettingDto)
        {
          
            // 检查是否存在
            this.CheckReqired(SettingDto);
            // The edit order is: validate, load by GUID, throw if the setting is missing, then map
            // the DTO onto the loaded entity, fill, update and commit. Mapping onto a null entity
            // is avoided by the existence check.
            this.InitDefaultSetting(SettingDto.GUID);
            this.CheckDefaultSettingExist();

            // 更新数据
            WmsAutoMapper.Mapper.Map(SettingDto, defaultSetting);
            this.fillService.AutoFillModelData(defaultSetting);
            repo.Update(defaultSetting);
            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 生成单据ID
        /// 示例：GenerateDefaultRuleId("DecomposingInRule","Client1", "Business1");
        /// 值：DecomposingInRuleClient1|Business1
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public string GenerateDefaultRuleId(string moduleId,params object[] ids)
        {
            // Worked example: moduleId "DecomposingInRule" with ids "Client1" and "Business1"
            // gives "DecomposingInRuleClient1|Business1", and with no ids it gives
            // "DecomposingInRuleDF". No separator goes between moduleId and the first id.
            string Para = null;
            if (ids.Length > 0)
            {
                Para = string.Join("|", ids);
            }
            else
            {
                Para = "DF";
            }
            return moduleId + Para;
        }


        /// <summary>
        /// 删除默认设置
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public void DeleteDefaultSetting(string guid)
        {
            // The setting is loaded and checked first, so a missing GUID throws a
            // BusinessException instead of deleting nothing.
            this.InitDefaultSetting(guid);
            this.CheckDefaultSettingExist();
            unitofWorkWrap.Delete(defaultSetting);
            unitofWorkWrap.Commit();
        }
        /// <summary>
        /// 检查必填项
        /// </summary>
        /// <param name="SettingDto"></param>
        private void CheckReqired(DataDefaultRuleSettingEditDTO SettingDto)
        {
            // Checks run in field order and the first failure throws a BusinessException. LINE_ID
            // counts as missing when it is zero or negative, so line numbers must start at 1.
            if (string.IsNullOrEmpty(SettingDto.DATA_DEFAULT_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("DATA_DEFAULT_RULE_ID")));
            }
            if (SettingDto.LINE_ID <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("LINE_ID")));
            }
            if (string.IsNullOrEmpty(SettingDto.TABLE_NAME))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("TABLE_NAME")));
            }
            if (string.IsNullOrEmpty(SettingDto.FIELD_NAME))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("FIELD_NAME")));
            }
        }
        /// <summary>
        /// 判断是否存在
        /// </summary>
        private void CheckDefaultSettingExist()
        {
            // The message reports settingGuid, the GUID that was requested, because defaultSetting
            // is null at this point.
            if (null == defaultSetting)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("GUID"), this.settingGuid));
            }
        }
       
        #endregion
    }
    #region -------------2022-06-24 20:24:05-------------

    /// <summary>
    /// Decomposing-in rule headers are keyed by DECOMPOSING_IN_RULE_ID, and detail lines by that id
    /// plus LINE_ID.
    /// </summary>
    public class DecomposingInRuleService : BaseService, IDecomposingInRuleService
    {
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;
        public DecomposingInRuleService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
        }
        /// <summary>
        /// 根据条件查询数据基本信息
        /// </summary>
        /// <param name="seachParameters"></param>
        List<DecomposingInRuleQueryDTO> IDecomposingInRuleService.GetDecomposingRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            // This method is implemented explicitly for the interface, so callers can reach it
            // only through an IDecomposingInRuleService reference.
            return _baseDataEx.GetQueryModeList<decomposing_in_rule, DecomposingInRuleQueryDTO>(seachParameters);
        }
        /// <summary>
        /// 根据关键词查询数据基本信息
        /// </summary>
        /// <param name="decomposingInRuleID"></param>
        public DecomposingInRuleEditDTO GetDecomposingRuleEditDTOById(string decomposingInRuleID)
        {
            return _baseDataEx.GetEditModel<decomposing_in_rule, DecomposingInRuleEditDTO>(decomposingInRuleID);
        }
        /// <summary>
        /// DecomposingRule数据基本信息
        /// </summary>
        /// <param name="DecomposingDTO"></param>
        public bool SaveDecomposingRule(DecomposingInRuleEditDTO DecomposingDTO)
        {
            _baseDataEx.SaveModel<decomposing_in_rule, DecomposingInRuleEditDTO>(DecomposingDTO, DecomposingDTO.DECOMPOSING_IN_RULE_ID);
            return true;
        }


        /// <summary>
        /// 根据条件查询明细
        /// </summary>
        /// <param name="searchParameters"></param>
        public List<DecomposingInRuleDetailQueryDTO> GetDetailQueryModeList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<decomposing_in_rule_detail, DecomposingInRuleDetailQueryDTO>(searchParameters);
        }
        /// <summary>
        /// GetDecomposingInRuleDetailEditDTOById数据基本信息
        /// </summary>
        /// <param name="detail"></param>
        public DecomposingInRuleDetailEditDTO GetDecomposingInRuleDetailEditDTOById(DecomposingInRuleDetailEditDTO detail)
        {
            // Only the rule id and LINE_ID of the passed DTO are read, and they are used as the
            // composite key.
            return _baseDataEx.GetEditModel<decomposing_in_rule_detail, DecomposingInRuleDetailEditDTO>(detail.DECOMPOSING_IN_RULE_ID, detail.LINE_ID);
        }

        /// <summary>
        /// 删除数据基本信息
        /// </summary>
        /// <param name="keys"></param>
        public bool DeleteDecomposingInRuleById(List<string> keys)
        {
            // Headers and details of the listed ids are deleted in a single commit. An empty key
            // list matches no rows.
            _crud.Delete<decomposing_in_rule>(d => keys.Contains(d.DECOMPOSING_IN_RULE_ID));
            _crud.Delete<decomposing_in_rule_detail>(d => keys.Contains(d.DECOMPOSING_IN_RULE_ID));
            _unitofWork.Commit(true);
            return true;
        }

        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="list"></param>
        public List<string> DeleteDecomposingInRuleDetail(List<DecomposingInRuleDetailQueryDTO> list)
        {
            // Each line is deleted and committed on its own, so a failure on one line does not
            // stop the rest. Each failure is recorded as "LINE_ID,message", and an empty result
            // means every line was deleted.
            var exceptionList = new List<string> {};
            foreach (DecomposingInRuleDetailQueryDTO i in list)
            {
                try
                {
                    _crud.Delete<decomposing_in_rule_detail>(i.DECOMPOSING_IN_RULE_ID, i.LINE_ID);
                    _unitofWork.Commit(true);
                }
                catch (Exception e) {
                    exceptionList.Add(string.Format("{0},{1}",i.LINE_ID,e.Message));
                }
            }
            return exceptionList;
        }
        /// <summary>
        /// 保存明细
        /// </summary>
        /// <param name="dto"></param>
        public bool SaveDecomposingInRuleDetail(DecomposingInRuleDetailEditDTO dto)
        {
            // Unlike the other saves, the automatic fields are filled on the DTO before SaveModel
            // receives it. The composite key is passed as rule id then LINE_ID.
            CommonMethod.AutoFillModelData<DecomposingInRuleDetailEditDTO>(dto, _unity);
            _baseDataEx.SaveModel<decomposing_in_rule_detail, DecomposingInRuleDetailEditDTO>(dto,dto.DECOMPOSING_IN_RULE_ID,dto.LINE_ID);
            return true;
        }
        /// <summary>
        /// 绑定自动赋值的字段
        /// </summary>
        /// <param name="oraModel"></param>
        public new void AutoFillModelData<T>(T oraModel)
        {
            // Like the method of the same name above, this one hides the base method, so the
            // context-based fill runs only through a DecomposingInRuleService reference.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }
    }
    #endregion
}
