/*
 * Manages label printing settings (label_printing_setting) and picks a print template for a
 * shipping order by package weight. Listing, saving, loading and deleting map between the entity
 * and its DTOs through WmsAutoMapper and write through CrudRepositoryBase, committing on the
 * shared unit of work. The template lookup queries candidate settings by straight flag, customer
 * and trade type. It then walks them in the query's sort order and returns the template of the
 * first setting whose weight conditions all hold.
 */
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ConditionOperate;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SCM.WMS7.Service
{
    public class LabelPrintingSettingsService : BaseService, ILabelPrintingSettingsService
    {
        BaseDataServiceEx _baseDataEx;

        CrudRepositoryBase _crud;
        UnitOfWork<scmwmsContext> _unitofWork;

        private Quantum.Framework.IWmsWorkContext _unity;

        public LabelPrintingSettingsService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, Quantum.Framework.IWmsWorkContext unity)
        {
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
            this._unity = unity;
        }

        /// <summary>
        /// The shared helper runs first with the work context, and the base service's
        /// implementation runs second.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity);

            base.AutoFillModelData(oraModel);
        }

        public List<LabelPrintingSettingQueryDTO> GetLabelPrintingSettingQueryDTO(SearchParameters parameters)
        {
            // Paging and filtering come from the caller's SearchParameters; the page is
            // materialised before it is mapped to query DTOs.
            var query = _crud.GetByPage<label_printing_setting>(parameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<label_printing_setting>, List<LabelPrintingSettingQueryDTO>>(query);
        }

        public LabelPrintingSettingEditDTO SaveOrUpdateEditDTO(LabelPrintingSettingEditDTO labelDto)
        {
            // Upsert keyed by ID: an unknown ID creates a new entity from the DTO, while a known
            // one is overwritten by it. Either way, common fields are filled before the single
            // Commit.
            var edit = _crud.GetByID<label_printing_setting>(labelDto.ID);
            if (edit == null)
            {
                edit = new label_printing_setting();
                WmsAutoMapper.Mapper.Map(labelDto, edit);
                AutoFillModelData(edit);
                _crud.Insert(edit);
            }
            else
            {
                 WmsAutoMapper.Mapper.Map(labelDto, edit);
                AutoFillModelData(edit);
                _crud.Update(edit);
            }

            _unitofWork.Commit();

            // The result is mapped back from the saved entity, so the caller sees values set by
            // the mapping and by AutoFillModelData rather than its own DTO.
            return WmsAutoMapper.Mapper.Map<label_printing_setting, LabelPrintingSettingEditDTO>(edit);
        }

        public List<SyncResult> DeleteByIDs(List<int> ids)
        {
            List<SyncResult> results = new List<SyncResult>();
            // All requested rows are fetched in one query, then each ID is deleted and committed
            // on its own, so deletes committed before a failing ID stay done.
            var labels = _crud.GetByQuery<label_printing_setting>(l => ids.Contains(l.ID));

            foreach (var item in ids)
            {
                try
                {
                    label_printing_setting label = labels.FirstOrDefault(l => l.ID == item);
                    if (label != null)
                    {
                        _crud.Delete(label);
                        _unitofWork.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Only failures are reported. IDs with no matching row are skipped without an
                    // entry, so an empty list means no delete threw.
                    results.Add(new SyncResult() { IS_OK = "", ERROR_MSG = ex.Message });
                }
            }

            return results;
        }

        public LabelPrintingSettingEditDTO GetLabelPrintingSettingEditDTOById(int Id)
        {
            var labelSetting = _crud.GetByID<label_printing_setting>(Id);
            return WmsAutoMapper.Mapper.Map<label_printing_setting, LabelPrintingSettingEditDTO>(labelSetting);
        }

        public string GetLabelPrintingSettingPrintID(VShippingOrderList shippingOrderQueryDto, decimal weight)
        {
            // A null order, a weight of 0 or less, or an empty SO_UDF9 each throw before any
            // query; SO_UDF9 is the value compared with IS_STRAIGHT.
            if (shippingOrderQueryDto == null)
            {
                throw new BusinessException(C.R("Setting_000658"));
            }

            if (weight <= 0)
            {
                throw new BusinessException(C.R("Setting_000659"));
            }

            if (string.IsNullOrEmpty(shippingOrderQueryDto.SO_UDF9))
            {
                throw new BusinessException(C.R("Setting_000660"));
            }

            // A missing customer or trade type becomes an empty string, so the Trim calls below
            // have a value and the In filters compare against "".
            string customer = shippingOrderQueryDto.CUSTOMER_ID;
            if (string.IsNullOrEmpty(customer))
            {
                customer = "";
            }

            string trade_type = shippingOrderQueryDto.SO_UDF7;
            if (string.IsNullOrEmpty(trade_type))
            {
                trade_type = "";
            }

            string printTemplateID = "";//默认打印模板ID
            SearchParameters searchCondition = new SearchParameters();
            // Up to 999 candidates are read. Because the loop below stops at the first match, the
            // CUSTOMER DESC, TRADE_TYPE DESC order decides which setting wins when several apply.
            searchCondition.PageInfo.PageSize = 999;
            searchCondition.PageInfo.SortField = " CUSTOMER DESC,TRADE_TYPE DESC ";
            searchCondition.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "IS_STRAIGHT",
                Method = QueryMethod.EqualTo,
                Value = shippingOrderQueryDto.SO_UDF9
            });

            // Both In filters include null, so a setting with no customer or no trade type matches
            // any order that has the same straight flag.
            searchCondition.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "CUSTOMER",
                Method = QueryMethod.In,
                Value = new List<string>() { null, customer.Trim() }
            });

            searchCondition.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "TRADE_TYPE",
                Method = QueryMethod.In,
                Value = new List<string>() { null, trade_type.Trim() }
            });

            var labelPrintingSettingList = _crud.GetByPage<label_printing_setting>(searchCondition).ToList();
            foreach (var labelPrintingSetting in labelPrintingSettingList)//判断包裹重量是否在标签打印设置的操作符范围内,满足的设置里面找到打印模板
            {
                // Each setting carries up to two weight conditions; a condition with an operator
                // but no weight compares against "0".
                List<ConditionSetting> weightOperatorList = new List<ConditionSetting>();
                if (!string.IsNullOrEmpty(labelPrintingSetting.OPERATOR1))
                {
                    weightOperatorList.Add(new ConditionSetting() { Op = labelPrintingSetting.OPERATOR1, Val = labelPrintingSetting.WEIGHT1.HasValue ? labelPrintingSetting.WEIGHT1.ToString() : "0" });
                }
                if (!string.IsNullOrEmpty(labelPrintingSetting.OPERATOR2))
                {
                    weightOperatorList.Add(new ConditionSetting() { Op = labelPrintingSetting.OPERATOR2, Val = labelPrintingSetting.WEIGHT2.HasValue ? labelPrintingSetting.WEIGHT2.ToString() : "0" });
                }
                bool isMatch = true;//是否匹配
                // Conditions are joined by AND, and the first one the weight fails ends the check.
                // For example, with a lower bound of 1 and an upper bound of 5, a weight of 3
                // matches and 6 does not.
                foreach (var weightOperator in weightOperatorList)
                {
                    //定义一个操作符
                    var op = ConditionOperateBuilder.Create(weightOperator.Op, typeof(decimal));//定义一种操作符
                    if (!op.IsMatch(weight, weightOperator.Val))//判断包裹重量是否满足操作符设置的阈值
                    {
                        isMatch = false;//不满足跳出循环
                        break;
                    }
                }
                // A setting with no operators never matches, even though isMatch stays true for
                // it.
                if (weightOperatorList.Count > 0)
                {
                    if (isMatch == true)//是否匹配
                    {
                        printTemplateID = labelPrintingSetting.PRINT_TEMPLATE_ID; //从包裹重量阈值配置及对应配置打印的模板中,找到与包裹重量匹配的模板
                        break;
                    }
                }
            }


            // No matching setting, or a matching one with an empty PRINT_TEMPLATE_ID, ends in a
            // BusinessException instead of a blank result.
            if (string.IsNullOrEmpty(printTemplateID))
            {
                throw new BusinessException(C.R("Setting_000661"));
            }

            return printTemplateID;
        }
    }
}
