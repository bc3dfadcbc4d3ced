/*
 * Validates batch-attribute code rows (lot_attribute_code) and inserts or updates them, returning
 * only the rows that failed, each paired with a message. SaveLotAttributeCode groups the incoming
 * rows by GROUP_ID and first checks each group as a whole. It checks that the child group is
 * consistent and that parent codes agree with the stored rows of that group and with other groups.
 * A group that passes is saved row by row, with a commit after each row. After the first
 * successful save, ChangeChildGroupId aligns the child group of every stored row in that group.
 * The lot_attribute_code cache is cleared after all groups are processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Utility;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Model.Enums;
using SCM.WmsCommon;
using Panda.DynamicWebApi.Attributes;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region [批属性代码]

        /// <summary>
        /// 批属性代码
        /// </summary>
        /// <param name="operation">操作类型</param>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SaveLotAttributeCode(string operation, List<object> objectList)
        {
            IWmsWorkContext context = UnityTool.GetUnityContainer();
            var crudLotAttrCode = context.Resolve<CrudRepository<lot_attribute_code>>();
            var crudImportSetting = context.Resolve<CrudRepository<import_setting>>();
            var crudImportSettingDetails = context.Resolve<CrudRepository<import_setting_detail>>();

            var unitOfWork = context.Resolve<UnitOfWork<scmwmsContext>>();

            // With no operation there is no import setting, and CheckUpdateData then receives null
            // for every row.
            import_setting importSetting = string.IsNullOrEmpty(operation) ?
                null : CommonMethod.GetImportSetting(crudImportSetting, crudImportSettingDetails, operation);

            // Collects failures only: each entry is a two-item list of the DTO and its message, so
            // an empty result means no row failed.
            var result = new List<object>() as List<object>;

            var lotAttrCodes = objectList.Select(n => n.ToConvertValue<LotAttributeCodeEditDTO>()).ToList();
            // A group-level failure marks every row of that group and skips straight to the next
            // group, so none of its rows is saved.
            foreach (var group in lotAttrCodes.GroupBy(n => n.GROUP_ID))
            {
                string[] childGroupIds = group.Select(n => n.CHILD_GROUP_ID).Distinct().ToArray();
                // The second clause covers the first: a group is rejected whenever it has a
                // non-empty child group id and more than one distinct value. For example {"A",
                // null} or {"A", "B"} fail, while {null} or {"A"} pass.
                if (childGroupIds.Any(n => string.IsNullOrEmpty(n)) && childGroupIds.Any(n => !string.IsNullOrEmpty(n))
                    || (childGroupIds.Any(n => !string.IsNullOrEmpty(n)) && childGroupIds.Length > 1))
                {
                    foreach (LotAttributeCodeEditDTO mode in group)
                        result.Add(new List<object>() { mode, "子代码组不同" });
                    continue;//进入下一个代码组
                }


                string groupId = group.Key;//当前代码组id
                string[] codeIds = group.Select(n => n.CODE_ID).ToArray();
                // Takes the parent ids of the group's stored rows that are not being saved now and
                // unions them with the incoming parent ids; Union also drops duplicates. For
                // example, stored parent P1 plus incoming parent P2 gives {P1, P2}, count 2.
                List<string> parentCodeIds = crudLotAttrCode.GetQueryableByQuery(n => n.GROUP_ID == groupId
                    && !codeIds.Contains(n.CODE_ID), false).Select(n => n.PARENT_CODE_ID).ToList().Distinct().ToList()
                    .Union(group.Select(n => n.PARENT_CODE_ID)).ToList();//本次代码组中的数据
                // With at most one parent id, or only empty ones, the parent checks are skipped
                // and the group goes straight to saving.
                if (parentCodeIds.Count > 1)
                {
                    if (parentCodeIds.Any(n => !string.IsNullOrEmpty(n)))
                    {
                        //当前代码组中和父代码中存在的代码，及对应的代码组
                        Dictionary<string, string[]> parentDic = crudLotAttrCode.GetQueryableByQuery(n => codeIds.Contains(n.CODE_ID), false)
                            .Select(n => new { n.GROUP_ID, n.CODE_ID }).ToArray()
                            .GroupBy(n => n.CODE_ID).ToDictionary(n => n.Key, n => n.Select(a => a.GROUP_ID).Distinct().ToArray());

                        List<string> diffentCodes = new List<string>();
                        foreach (var code in codeIds)
                        {
                            // A code with no stored row gets an empty array and so never counts as
                            // conflicting.
                            string[] parentGroupIds = parentDic.ContainsKey(code) ? parentDic[code] : new string[0];
                            // A code conflicts when it is stored under more than one group, or
                            // under a single group other than this one.
                            if ((parentGroupIds.Length > 1) || (parentGroupIds.Length == 1 && parentGroupIds[0] != groupId))
                            {
                                diffentCodes.Add(code);
                                // The loop stops at the first conflicting code, so diffentCodes
                                // holds at most one entry.
                                break;
                            }
                        }

                        if (diffentCodes.Count > 0)//存在多个不同的父代码组的代码，则全部报错
                        {
                            string codeStr = string.Join(",", diffentCodes);
                            // The conflicting row's message names its own code; every other row in
                            // the group gets the joined list of conflicting codes.
                            foreach (var dto in group)
                            {
                                if (diffentCodes.Contains(dto.CODE_ID))
                                    result.Add(new List<object>() { dto, string.Format("{0},{1}".R(), dto.CODE_ID, "存在多个代码组".R()) });
                                else
                                    result.Add(new List<object>() { dto, string.Format("{0},{1}".R(), codeStr, "存在多个代码组".R()) });
                            }
                            continue;
                        }

                        try
                        {
                            // Here parentCodeIds has two or more values, so an empty one among
                            // them means some rows have a parent and some do not.
                            if (parentCodeIds.Any(n => string.IsNullOrEmpty(n)))
                            {
                                throw new BusinessException(string.Format("{0},{1}".R(), groupId, "父属性代码不一致".R()));
                            }
                            else if (!string.IsNullOrEmpty(parentCodeIds[0]))
                            {
                                //判断父代码是否在同一个代码组中
                                if (crudLotAttrCode.GetQueryableByQuery(n => parentCodeIds.Contains(n.CODE_ID), false).Select(n => n.GROUP_ID)
                                    .ToList().Distinct().Count() > 1)
                                {
                                    // Otherwise all the parent codes must be stored under a single
                                    // group; parents spread over two groups fail the whole group.
                                    throw new BusinessException(string.Format("{0},{1}".R(), groupId, "父属性代码不一致".R()));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The throws above only route their message here, where every row of
                            // the group is marked with it.
                            foreach (var dto in group)
                            {
                                result.Add(new List<object>() { dto, ex.Message });
                            }
                            continue;
                        }
                    }
                }

                // Makes ChangeChildGroupId run once per group, for the first row that passes the
                // name check and saves. The flag is set before the call, so a failing call is not
                // retried for later rows.
                bool haveChangedChildGroupId = false;
                foreach (var item in group)
                {
                    try
                    {
                        var lotAttributeCode = crudLotAttrCode.GetByID(item.GROUP_ID, item.CODE_ID);
                        var sameGroupCodes = crudLotAttrCode.GetByQuery(x => x.GROUP_ID == item.GROUP_ID);
                        // Compares against the name of the first stored row in the group. An empty
                        // incoming name skips the check, and a group with no stored rows always
                        // passes.
                        if (!string.IsNullOrEmpty(item.GROUP_NAME) && sameGroupCodes != null && sameGroupCodes.Any()
                            && sameGroupCodes.FirstOrDefault().GROUP_NAME != item.GROUP_NAME)
                        {
                            result.Add(new List<object>() { item, "代码组名称和已有记录不一致".R() });
                            continue;
                        }

                        //验证
                        if (lotAttributeCode == null)
                        {
                            // For a new row, CheckUpdateData gets only the INSERT mode and the
                            // import setting. Any exception it throws is caught below and recorded
                            // for this row.
                            CommonMethod.CheckUpdateData("INSERT", importSetting, null, null);
                            lotAttributeCode = new lot_attribute_code();
                            WmsAutoMapper.Mapper.Map(item, lotAttributeCode);
                            AutoFillModelData(lotAttributeCode);//自动填充日期属性值
                            CommonMethod.ConvertNULL(lotAttributeCode, true);
                            crudLotAttrCode.Insert(lotAttributeCode);
                        }
                        else
                        {

                            // For an existing row, the stored entity is mapped to a fresh DTO
                            // before it is overwritten below. This lets CheckUpdateData compare
                            // the incoming values with the old ones.
                            CommonMethod.CheckUpdateData("UPDATE", importSetting,
                                 item, WmsAutoMapper.Mapper.Map(lotAttributeCode, new LotAttributeCodeEditDTO()));
                            WmsAutoMapper.Mapper.Map(item, lotAttributeCode);
                            AutoFillModelData(lotAttributeCode);//自动填充日期属性值
                            CommonMethod.ConvertNULL(lotAttributeCode, true);
                            crudLotAttrCode.Update(lotAttributeCode);
                        }

                        if (!haveChangedChildGroupId)
                        {
                            haveChangedChildGroupId = true;
                            ChangeChildGroupId(item, crudLotAttrCode);//修改子代码组的值
                        }

                        // Commits after each row, so rows saved before a later failure in the same
                        // group stay saved.
                        unitOfWork.Commit(true);
                    }
                    catch (Exception ex)
                    {
                        // A failure in lookup, check, mapping, save or commit is recorded against
                        // this row, and the loop moves on to the next row.
                        result.Add(new List<object>() { item, ex.Message });
                    }
                }
            }

            // Runs once after all groups, whether or not any row was saved.
            CacheMethod.ClearCache<lot_attribute_code>(true);

            return result;
        }

        /// <summary>
        /// 更改指定代码组下的所有的子代码组值
        /// </summary>
        /// <param name="lotAttrCodeDTO"></param>
        /// <param name="crud"></param>
        private void ChangeChildGroupId(LotAttributeCodeEditDTO lotAttrCodeDTO, CrudRepository<lot_attribute_code> crud)
        {
            // Loads every stored row of the DTO's group and keeps only those whose child group
            // differs from the DTO's. For example, DTO child "C2" with stored rows "C1", "C1" and
            // "C2" updates the two "C1" rows.
            var lotAttributeCodes = crud.GetQueryableByQuery(n => n.GROUP_ID == lotAttrCodeDTO.GROUP_ID, false);
            // An empty DTO child group selects only rows with a non-empty one, so null and empty
            // strings are not rewritten into each other.
            if (string.IsNullOrEmpty(lotAttrCodeDTO.CHILD_GROUP_ID))
                lotAttributeCodes = lotAttributeCodes.Where(n => !string.IsNullOrEmpty(n.CHILD_GROUP_ID));
            else
                lotAttributeCodes = lotAttributeCodes.Where(n => n.CHILD_GROUP_ID != lotAttrCodeDTO.CHILD_GROUP_ID);

            // The rows are materialised before they are edited. Update only passes them to the
            // repository; the caller commits right after this call returns.
            foreach (var mode in lotAttributeCodes.ToList())
            {
                mode.CHILD_GROUP_ID = lotAttrCodeDTO.CHILD_GROUP_ID;
                crud.Update(mode);
            }
        }
        #endregion
    }
}
