/*
 * Maintains lot attribute code rows, each keyed by the pair GROUP_ID and CODE_ID. Reads, deletes
 * and saves go through the shared BaseDataServiceEx, while the checks and the child-group updates
 * query CrudRepositoryBase directly. Callers can pass the key as one string joined by '|', which
 * the delete and lookup methods split back apart, and the save path refuses a '|' inside either
 * key part so that split stays unambiguous. CheckGroupNameAndSaveLotAttributeCode runs group-name,
 * child-group and parent-code consistency checks before calling SaveLotAttributeCode. That save
 * also pushes the row's CHILD_GROUP_ID onto the other rows of the same group through a callback
 * set on the shared save helper.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    public class LotAttributeCodeService : BaseService, ILotAttributeCodeService
    {
        private BaseDataServiceEx _baseDataEx;
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _crud;

        public LotAttributeCodeService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity, CrudRepositoryBase crud)
        {
            _baseDataEx = baseDataEx;
            _unity = unity;
            _crud = crud;
        }
        /// <summary>
        /// 自动补充标准字段的数据
        /// </summary>
        /// <param name="model"></param>
        /// <typeparam name="T"></typeparam>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Fills standard fields in two steps: first from the current work context through
            // CommonMethod, then through BaseService's own AutoFillModelData.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        #region 但笔对象的增删改查

        /// <summary>
        /// 根据传入的行对象 删除 行对象
        /// </summary>
        /// <param name="LotAttributeCodeIDs"></param>
        /// <returns></returns>
        public bool DeleteLotAttributeCodeById(List<string> LotAttributeCodeIDs)
        {
            // A null or empty list writes nothing and still reports success.
            if (LotAttributeCodeIDs == null || LotAttributeCodeIDs.Count == 0)
            {
                return true;
            }
            // Each ID must have the form GROUP_ID|CODE_ID, and its first two pieces become the
            // composite key in that order; e.g. "LOT01|A" gives {"LOT01","A"}, and any pieces
            // after the second are ignored.
            List<object[]> keylist = LotAttributeCodeIDs.Select(n => (new object[]{n.Split(new char[]{'|'})[0],n.Split(new char[]{'|'})[1]})).ToList();

            _baseDataEx.Delete<lot_attribute_code>(keylist);
            return true;
        }

        /// <summary>
        /// 根据ID查询返回LotAttributeCodeQueryDTO类型的实体
        /// </summary>
        /// <param name="LotAttributeCodeId">主键id</param>
        /// <returns></returns>
        public LotAttributeCodeDTO GetLotAttributeCodeEditDTOById(string LotAttributeCodeId)
        {
            // Null or empty input becomes two empty keys, so the lookup still runs with a two-part
            // key; otherwise the string is split on '|'.
            var keys = string.IsNullOrEmpty(LotAttributeCodeId) ? new string[] { string.Empty, string.Empty } : LotAttributeCodeId.Split(new char[] { '|' });
            // Input with no '|' or with more than one, such as "A" or "A|B|C", is not a key pair
            // and yields null without querying.
            if (keys.Length != 2)
            {
                return null;
            }
            return _baseDataEx.GetEditModel<lot_attribute_code, LotAttributeCodeDTO>(keys);
        }

        /// <summary>
        /// 根据ID查询返回LotAttributeCodeQueryDTO类型的实体
        /// </summary>
        /// <param name="id">主键id</param>
        /// <returns></returns>
        public LotAttributeCodeDTO GetLotAttributeCodeEditDTOById(string groupId ,string codeId)
        {
            // Same lookup as the string overload, but the key parts arrive already separated, so
            // no '|' format check happens.
            return _baseDataEx.GetEditModel<lot_attribute_code, LotAttributeCodeDTO>(new object[] { groupId, codeId });
        }

        /// <summary>
        /// 根据参数查询记录数据
        /// </summary>
        /// <param name="searchParameters">参数</param>
        /// <returns></returns>
        public List<LotAttributeCodeQueryDTO> GetLotAttributeCodeQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<lot_attribute_code, LotAttributeCodeQueryDTO>(seachParameters);
        }
        
        /// <summary>
        /// 检查代码组代码组名称是否过代码一致后保存代码属性
        /// </summary>
        /// <param name="billTypeDetailEditDTO"></param>
        /// <returns></returns>
        public string CheckGroupNameAndSaveLotAttributeCode(LotAttributeCodeDTO LotAttributeCodeDto)
        {
            // Returns an empty string when the row is saved or when the DTO is null; any other
            // value is a localized message giving the reason the save was refused before anything
            // was written.
            string result = string.Empty;
            if (LotAttributeCodeDto == null)
            {
                return result;
            }
            #region 检查代码组和代码组名称唯一
            // Every row already in the group must carry the incoming GROUP_NAME; a single
            // mismatch, including on the row being edited, refuses the save.
            var codModel = _crud.GetByQuery<lot_attribute_code>(x => x.GROUP_ID == LotAttributeCodeDto.GROUP_ID);
            if (codModel != null && codModel.Any(x => x.GROUP_NAME != LotAttributeCodeDto.GROUP_NAME))
            {
                return "代码组名称和已有记录不一致".R();
            }
            #endregion
            // A row may not name its own group as its child group; an empty CHILD_GROUP_ID skips
            // this check.
            if (!string.IsNullOrEmpty(LotAttributeCodeDto.CHILD_GROUP_ID) 
                && LotAttributeCodeDto.GROUP_ID == LotAttributeCodeDto.CHILD_GROUP_ID)
            {
                return string.Format("{0},{1},{2}".R(), LotAttributeCodeDto.CODE_ID, LotAttributeCodeDto.GROUP_ID,"代码组和子代码组不能相同".R());
            }

            #region 检查代码组是否一致
            // Collects the distinct parent codes of the group's other rows, adds the incoming
            // parent, then drops empty values; e.g. other rows with P1 plus an incoming P2 give
            // [P1, P2].
            var parentCodeIds = _crud.GetQueryableByQuery<lot_attribute_code>(n => n.GROUP_ID == LotAttributeCodeDto.GROUP_ID&&n.CODE_ID!=LotAttributeCodeDto.CODE_ID).Select(n => n.PARENT_CODE_ID).Distinct().ToList();
            if (!parentCodeIds.Contains(LotAttributeCodeDto.PARENT_CODE_ID))
            {
                parentCodeIds.Add(LotAttributeCodeDto.PARENT_CODE_ID);
            }
            parentCodeIds = parentCodeIds.Where(w => !string.IsNullOrEmpty(w)).ToList();
            // A group whose codes point at one or zero distinct parent codes passes; only more
            // than one triggers the checks below.
            if (parentCodeIds.Count > 1)
            {
                // The code must not belong to any group but this one: no rows yet, or rows only in
                // this group, both pass.
                var parentGroupIds = _crud.GetQueryableByQuery<lot_attribute_code>(n => n.CODE_ID == LotAttributeCodeDto.CODE_ID).Select(n => n.GROUP_ID).Distinct().ToArray<string>();
                if (parentGroupIds.Length > 1 || (parentGroupIds.Length == 1 && parentGroupIds[0] != LotAttributeCodeDto.GROUP_ID))
                {
                    return string.Format("{0},{1}".R(), LotAttributeCodeDto.CODE_ID, "存在多个代码组".R());
                }
                // Empty values were removed above, so this entry is non-empty whenever the count
                // exceeds one.
                if (!string.IsNullOrEmpty(parentCodeIds[0]))
                {
                    // Finds the groups the collected parent codes belong to; P1 in group GA and P2
                    // in GB refuses the save, while both in GA passes.
                    var ParentGroupIds = _crud.GetQueryableByQuery<lot_attribute_code>(n => parentCodeIds.Contains(n.CODE_ID)).Select(n => n.GROUP_ID).Distinct();
                    if (ParentGroupIds.Count() > 1)
                    {
                        return string.Format("{0},{1},{2}".R(), LotAttributeCodeDto.CODE_ID, LotAttributeCodeDto.GROUP_ID, "父属性代码不一致".R());
                    }
                }
            } 
            #endregion

            // Reached only after every check passes; exceptions from the save, such as the special
            // character check, propagate instead of becoming a message.
            if (!SaveLotAttributeCode(LotAttributeCodeDto))
            {
                result = "保存失败".R();
            }
            return result;
        }
        #region 编辑单笔对象
        /// <summary>
        /// 保存LotAttributeCodeEditDTO类型的实体
        /// </summary>
        /// <param name="LotAttributeCodeDto"></param>
        /// <returns></returns>
        public bool SaveLotAttributeCode(LotAttributeCodeDTO LotAttributeCodeDto)
        {
            // Throws before anything is written if either key part contains '|', the separator the
            // string-key methods split on.
            CheckSpecialChars(LotAttributeCodeDto);
            #region
            // The callback is stored on the shared helper for SaveModel to run, so the child-group
            // change happens as part of this save.
            _baseDataEx.SaveModelOtherAction = () =>
            {
                //修改拆分对象的行项目
                ChangeChildGroupId(LotAttributeCodeDto);

            };

            // Keyed by GROUP_ID then CODE_ID, the same order the string-key methods produce.
            _baseDataEx.SaveModel<lot_attribute_code, LotAttributeCodeDTO>(LotAttributeCodeDto, new object[] { LotAttributeCodeDto.GROUP_ID , LotAttributeCodeDto.CODE_ID });
            // Clearing the callback stops later SaveModel calls on the shared helper from
            // rerunning this child-group update.
            _baseDataEx.SaveModelOtherAction = null;
            #endregion
            return true;
        }

        //修改拆分对象的行项目
        private void ChangeChildGroupId(LotAttributeCodeDTO lotAttrCodeDTO)
        {
            // Applies the incoming CHILD_GROUP_ID to the rows of the same group, so the group ends
            // up with one child group.
            var lotAttrCodeModels = _crud.GetQueryableByQuery<lot_attribute_code>(n => n.GROUP_ID == lotAttrCodeDTO.GROUP_ID);
            if (string.IsNullOrEmpty(lotAttrCodeDTO.CHILD_GROUP_ID))
            {
                // With an empty incoming child group, only rows that still hold one are changed,
                // which clears it across the group.
                lotAttrCodeModels = lotAttrCodeModels.Where(n => !string.IsNullOrEmpty(n.CHILD_GROUP_ID));
            }
            else
            {
                // Otherwise only rows with a different child group are touched; e.g. incoming C3
                // with rows holding C1 and C3 updates just the C1 row.
                lotAttrCodeModels = lotAttrCodeModels.Where(n => n.CHILD_GROUP_ID != lotAttrCodeDTO.CHILD_GROUP_ID);
            }
            // The query is materialized first so rows are not changed while it is still being
            // enumerated; the updates are only staged here.
            foreach (var model in lotAttrCodeModels.ToList())
            {
                model.CHILD_GROUP_ID = lotAttrCodeDTO.CHILD_GROUP_ID;
                _crud.Update(model);
            }
        }
        /// <summary>
        /// Characters refused in GROUP_ID and CODE_ID, because '|' would break the GROUP_ID|CODE_ID
        /// string keys.
        /// </summary>
        private static readonly string[] specialChars = new string[]
        {
            "|"
        };
        /// <summary>
        /// GROUP_ID is checked before CODE_ID, so when both contain a refused character only the
        /// GROUP_ID error is raised.
        /// </summary>
        private void CheckSpecialChars(LotAttributeCodeDTO LotAttributeCodeDto)
        {
            if (specialChars.Any(n => LotAttributeCodeDto.GROUP_ID.IndexOf(n) >= 0))
            {
                // The message puts the field name before a localized template that is filled with
                // the comma-joined refused characters.
                throw new BusinessException("GROUP_ID".R() + string.Format("Setting_000670".R(), string.Join(",", specialChars)));
            }
            if (specialChars.Any(n => LotAttributeCodeDto.CODE_ID.IndexOf(n) >= 0))
            {
                throw new BusinessException("CODE_ID".R() + string.Format("Setting_000670".R(), string.Join(",", specialChars)));
            }

        }
        #endregion
        #endregion
    }
}
