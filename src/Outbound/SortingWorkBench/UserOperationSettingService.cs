/*
 * Reads and saves per-user operation settings, keyed by user ID and setting type, and maps between
 * the user_operation_setting entity and its DTO. SaveSetting validates the DTO, then updates the
 * matching row or inserts a new one. In both cases it stores the DTO's CONFIG as a JSON string in
 * PAGE_CONFIG and commits the unit of work once.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.WMS7.IService.Outbound.SortingWorkBench;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System;

namespace SCM.WMS7.Service.Outbound.SortingWorkBench
{
    public class UserOperationSettingService : IUserOperationSettingService
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private IWmsWorkContext unity;

        public UserOperationSettingService(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, IWmsWorkContext unity)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.unity = unity;
        }

        /// <summary>
        /// The user's saved setting of that type, or null when there is none.
        /// </summary>
        public UserOperationSettingDTO GetSetting(string userID, UserOperationSettingType? settingType)
        {
            // When several rows share the user and type, only the first is mapped and returned.
            var model = repo.GetQueryableByQuery<user_operation_setting>(n => n.USER_ID == userID && n.Type == settingType, true).FirstOrDefault();
            return model == null ? null : WmsAutoMapper.Mapper.Map<user_operation_setting, UserOperationSettingDTO>(model);
        }

        /// <summary>
        /// Saves the setting of the user and type named in the data: the existing one is
        /// updated, otherwise one is created.
        /// </summary>
        public void SaveSetting(UserOperationSettingDTO data)
        {
            // The null check runs first so that a null DTO raises a business error instead of
            // failing inside CheckDataRequired.
            CheckDataExist(data);
            CheckDataRequired(data);
            // Uses the same user-and-type key as GetSetting. The loaded entity is passed to
            // EditSetting, which changes it and marks it for update.
            var model = repo.GetQueryableByQuery<user_operation_setting>(n => n.USER_ID == data.USER_ID && n.Type == data.Type, false).FirstOrDefault();
            if (model == null)
            {
                CreateSetting(data);
            }
            else
            {
                EditSetting(data, model);
            }
            // One commit covers either the insert or the update. Nothing is persisted when
            // validation throws earlier.
            unitOfWork.Commit();
        }
        private void EditSetting(UserOperationSettingDTO edit, user_operation_setting model)
        {
            WmsAutoMapper.Mapper.Map(edit, model);
            // PAGE_CONFIG is assigned after the mapper, so the stored value is the serialized
            // CONFIG whatever the mapping did.
            model.PAGE_CONFIG = JsonConvert.JsonSerializer(edit.CONFIG);
            repo.Update(model);
        }
        private void CreateSetting(UserOperationSettingDTO edit)
        {
            user_operation_setting model = WmsAutoMapper.Mapper.Map<UserOperationSettingDTO, user_operation_setting>(edit, new user_operation_setting());
            // Every new row gets a freshly generated GUID.
            model.GUID = CommonMethod.GenerateGUID();
            model.PAGE_CONFIG = JsonConvert.JsonSerializer(edit.CONFIG);
            repo.Insert(model);
        }
        #region 公共
        /// <summary>
        /// USER_ID, Type and CONFIG are checked in that order, and only the first missing one is
        /// reported.
        /// </summary>
        private void CheckDataRequired(UserOperationSettingDTO data)
        {
            if (string.IsNullOrEmpty(data.USER_ID))
            {
                throw new BusinessException("USER_ID" + C.R("不能为空") + "!");
            }
            if (!data.Type.HasValue)
            {
                throw new BusinessException("Type" + C.R("不能为空") + "!");
            }
            if (data.CONFIG == null)
            {
                throw new BusinessException("CONFIG" + C.R("不能为空") + "!");
            }
        }
        private void CheckDataExist(UserOperationSettingDTO data)
        {
            if (data == null)
            {
                throw new BusinessException(C.R("数据不能为空") + "!");
            }
        }
        #endregion
    }
}
