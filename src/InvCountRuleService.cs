/*
 * Maintains inventory count rules, their detail lines and their field sort settings
 * (inv_count_sort). Reads and list queries go through BaseDataServiceEx, while saves and deletes
 * stage changes in CrudRepositoryBase and then call Commit once on the shared unit of work. The
 * cached inv_count_rule and inv_count_rule_detail data is cleared only after Commit has returned.
 * Saving a rule replaces its detail lines wholesale rather than merging them.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    internal class InvCountRuleService : BaseService, IInvCountRuleService
    {
        private BaseDataServiceEx _baseDataEx;

        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;

        private Quantum.Framework.IWmsWorkContext _unity;

        public InvCountRuleService(BaseDataServiceEx baseDataEx,
                                   CrudRepositoryBase crud,
                                   UnitOfWork<scmwmsContext> unitofWork, Quantum.Framework.IWmsWorkContext unity)
        {
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
            this._unity = unity;
        }

        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity);

            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// Deletes each rule's detail rows before the rule itself and commits once after the loop.
        /// Any exception stops the work before the cache is cleared and its message is returned, so
        /// an empty string means every key was deleted.
        /// </summary>
        public string DeleteInvCountRuleById(List<object[]> keylist)
        {
            string msg = string.Empty;
            try
            {
                foreach (var item in keylist)
                {
                    inv_count_rule invCountRuleModel = _crud.GetByID<inv_count_rule>(item);
                    _crud.Delete<inv_count_rule_detail>(q => q.INVCOUNT_RULE_ID == invCountRuleModel.INVCOUNT_RULE_ID);
                    _crud.Delete(invCountRuleModel);
                }
                _unitofWork.Commit();

                CacheMethod.ClearCache<inv_count_rule>();
                CacheMethod.ClearCache<inv_count_rule_detail>();
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }
            return msg;
        }


        public InvCountRuleEditDTO GetInvCountRuleEditDTOById(string InvCountRuleId)
        {
            return _baseDataEx.GetEditModel<inv_count_rule, InvCountRuleEditDTO>(InvCountRuleId);
        }

        public List<InvCountRuleQueryDTO> GetInvCountRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<inv_count_rule, InvCountRuleQueryDTO>(seachParameters);
        }

        public List<InvCountRuleDetailQueryDTO> GetInvCountRuleDetailQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<inv_count_rule_detail, InvCountRuleDetailQueryDTO>(seachParameters);
        }

        /// <summary>
        /// Defaults and validation run before any write. The header is then updated or inserted,
        /// all existing detail rows of the rule are deleted, the posted detail list is inserted
        /// again, and one Commit follows before the caches are cleared. An empty detail list
        /// therefore leaves the rule with no detail rows.
        /// </summary>
        public bool SaveInvCountRule(InvCountRuleDTO invCountRuleDTO)
        {
            // A non-empty ROW_VERSION selects this branch, which forces the three overage and
            // inventory-update flags to "Y" whatever the caller sent; an empty or null ROW_VERSION
            // leaves them as sent.
            if (IsNewVersionRule(invCountRuleDTO))
            {
                SetDefault(invCountRuleDTO);
            }

            CheckDimensionCapacityRequired(invCountRuleDTO);

            var dtList = invCountRuleDTO.InvCountRuleDetailQueryList;

            inv_count_rule dataDto = _crud.GetByID<inv_count_rule>(invCountRuleDTO.INVCOUNT_RULE_ID);

            // An existing row is updated in place by mapping the DTO onto the loaded entity;
            // otherwise a new entity is mapped from the DTO and inserted. Both paths fill common
            // fields and run ConvertNULL before staging.
            if (dataDto!=null)
            {
                WmsAutoMapper.Mapper.Map(invCountRuleDTO, dataDto);
                AutoFillModelData(dataDto);

                CommonMethod.ConvertNULL(dataDto);
                _crud.Update(dataDto);
            }
            else
            {
                dataDto = WmsAutoMapper.Mapper.Map<InvCountRuleDTO,inv_count_rule>(invCountRuleDTO);
                AutoFillModelData(dataDto);

                CommonMethod.ConvertNULL(dataDto);
                _crud.Insert(dataDto);
            }
            
            _crud.Delete<inv_count_rule_detail>(q => q.INVCOUNT_RULE_ID == invCountRuleDTO.INVCOUNT_RULE_ID);
            foreach (var dt in dtList)
            {
                var ruledt = WmsAutoMapper.Mapper.Map<InvCountRuleDetailQueryDTO, inv_count_rule_detail>(dt);
                // Every detail line takes its warehouse from the header DTO, so a WH_ID on a
                // posted detail is overwritten.
                ruledt.WH_ID = invCountRuleDTO.WH_ID;
                AutoFillModelData(ruledt);

                CommonMethod.ConvertNULL(ruledt);
                _crud.Insert(ruledt);
            }
            _unitofWork.Commit();

            CacheMethod.ClearCache<inv_count_rule>();
            CacheMethod.ClearCache<inv_count_rule_detail>();

            return true;
        }

        /// <summary>
        /// 按维度任务生成校验
        /// 按照货位+货品时,任务维度容量不能为空
        /// </summary>
        /// <param name="invCountRuleDTO"></param>
        private void CheckDimensionCapacityRequired(InvCountRuleDTO invCountRuleDTO)
        {
            // Only the ITEM_BIN dimension is checked. A null capacity counts as 0, so null, 0 or
            // -1 all throw while 5 passes; other dimensions accept any capacity.
            if (invCountRuleDTO.TASK_GENERATION_DIMENSION == InvCountTaskDimension.ITEM_BIN.ToString())
            {
                if (invCountRuleDTO.TASK_DIMENSION_CAPACITY.GetValueOrDefault() <= 0)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                        string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[货位+货品]时,{1}必须大于0"),
                        Quantum.FrameWorkCore.WebUI.C.R("TASK_GENERATION_DIMENSION"),
                        Quantum.FrameWorkCore.WebUI.C.R("TASK_DIMENSION_CAPACITY")
                        ));
                }
            }
        }

        private bool IsNewVersionRule(InvCountRuleDTO invCountRuleDTO)
        {
            return !string.IsNullOrEmpty(invCountRuleDTO.ROW_VERSION); 
        }

        private void SetDefault(InvCountRuleDTO invCountRuleDTO)
        {
            invCountRuleDTO.IS_WITHOUT_OVERAGE = "Y";
            invCountRuleDTO.IS_WITHOUT_OVERAGE_NO_INV = "Y";
            invCountRuleDTO.IS_UPDATE_INVENTORY = "Y";
        }

        public List<InvCountSortQueryDTO> SearchInvCountSort(SearchParameters search)
        {
            return _baseDataEx.GetQueryModeList<inv_count_sort, InvCountSortQueryDTO>(search);
        }

        public InvCountSortEditDTO GetInvCountScortEdit(object[] obj)
        {
            // Rebuilds the composite key with the first part as a string and the second, when
            // present, converted to decimal. For example, {"R1", "2"} becomes {"R1", 2m}, and
            // elements after the second are ignored.
            object[] objs = null;
            if (obj.Length > 1)
            {
                objs = new object[] { obj[0].ToString(), Convert.ToDecimal(obj[1]) };
            }
            else
            {
                objs = new object[] { obj[0].ToString() };
            }
            return _baseDataEx.GetEditModel<inv_count_sort, InvCountSortEditDTO>(objs);

        }


        public bool SaveInvCountScort(InvCountSortEditDTO data)
        {
            // Loads every sort row of the rule once. The insert path uses it to find the highest
            // LINE_ID, and the update path uses it to find the row being edited.
            var invCountSortList = _crud.GetByQuery<inv_count_sort>(d => d.INVCOUNT_RULE_ID == data.INVCOUNT_RULE_ID);
            // A LINE_ID whose text is empty or whose value is below 1 marks a new row.
            if (string.IsNullOrEmpty(data.LINE_ID.ToString()) || data.LINE_ID < 1)
            {
                //新增操作
                inv_count_sort b = WmsAutoMapper.Mapper.Map<InvCountSortEditDTO, inv_count_sort>(data);
                // A rule may hold only one sort row per table and field pair; a second one throws
                // a BusinessException naming both.
                var i = _crud.Get<inv_count_sort>(g => g.INVCOUNT_RULE_ID == data.INVCOUNT_RULE_ID && g.TABLE_NAME == data.TABLE_NAME && g.INV_COUNT_FIELD == data.INV_COUNT_FIELD);
                if (i != null)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("已存在对表:" + i.TABLE_NAME + "字段:" + i.INV_COUNT_FIELD + "的字段排序设置");
                }
                var lineq = invCountSortList.OrderByDescending(s => s.LINE_ID).FirstOrDefault();
                if (lineq == null)
                {
                    b.LINE_ID = 1;
                }
                else
                {
                    b.LINE_ID = lineq.LINE_ID + 1;
                }

                AutoFillModelData(b);
                _crud.Insert(b);
            }
            else
            {
                //修改操作
                inv_count_sort d = invCountSortList.FirstOrDefault(f => f.LINE_ID == data.LINE_ID);
                // When no row of this rule has the given LINE_ID, nothing is staged, yet Commit
                // still runs and the method returns true.
                if (d != null)
                {
                    WmsAutoMapper.Mapper.Map<InvCountSortEditDTO, inv_count_sort>(data, d);
                    AutoFillModelData(d);
                    _crud.Update(d);
                }
            }
            _unitofWork.Commit();

            return true;
        }

        public string DeleteInvCountScort(List<object[]> keyIds)
        {
            string msg = string.Empty;
            // A null or empty list only yields the message "参数为空", and Commit is not called.
            if (keyIds == null || keyIds.Count < 1)
            {
                msg += "参数为空";
            }
            else
            {
                // Each key is handled on its own. A missing row appends its key as JSON and a
                // failing step appends the exception message, and the loop goes on either way. One
                // Commit follows, and the returned text collects every problem.
                foreach (var item in keyIds)
                {
                    inv_count_sort inv = null;
                    try
                    {
                        object[] objs = null;
                        if (item.Length > 1)
                        {
                            objs = new object[] { item[0].ToString(), Convert.ToDecimal(item[1]) };
                        }
                        else
                        {
                            objs = new object[] { item[0].ToString() };
                        }
                        inv = _crud.GetByID<inv_count_sort>(objs);
                        if (inv == null)
                        {
                            msg += "未查询到数据:" + Newtonsoft.Json.JsonConvert.SerializeObject(objs);
                            continue;
                        }
                        _crud.Delete(inv);
                    }
                    catch (Exception ex)
                    {
                        msg += "删除过程中出现异常" + ex.Message;
                    }
                }
                _unitofWork.Commit();
            }
            return msg;
        }

        /// <summary>
        /// Returns the raw inv_count_rule entity rather than a DTO, as GetByID yields it.
        /// </summary>
        public inv_count_rule Get(string invCountRuleId)
        {
            return _crud.GetByID<inv_count_rule>(invCountRuleId);
        }
    }
}
