/*
 * Reads, lists, saves and deletes SKU property relation records (sku_property_relation), keyed by
 * GUID. Reads and saves go through the shared base-data helper. Deletion uses the CRUD repository
 * and then commits the unit of work. Delete failures are not thrown but returned as result
 * entries, so an empty result list means the delete succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.Common.ModuleMethods;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log.Enums.WmsV4.Enums;
using SCM.Contract.Mobile.V4.Request;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Mfs;
using FluentFTP.Helpers;

namespace SCM.WMS7.Service
{
    public partial class SkuPropertyRelationService : BaseService, ISkuPropertyRelationService
    {
        /// <summary>
        /// Handles the edit-model load, the query list and the save.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Used only for the batch delete.
        /// </summary>
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Committed right after the batch delete so that the removal takes effect.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Work context that AutoFillModelData uses to fill operator information.
        /// </summary>
        private IWmsWorkContext _unity;
        private UdfMethod _udfmethod;

        /// <summary>
        /// 统一维护操作人信息
        /// </summary>
        public void AutoFillModelData<T>(T oraModel) { CommonMethod.AutoFillModelData(oraModel, this._unity); base.AutoFillModelData(oraModel); }

        /// <summary>
        /// 构造函数
        /// </summary>
        public SkuPropertyRelationService(BaseDataServiceEx baseDataEx, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase crud, IWmsWorkContext unity)
        {
            this._baseDataEx = baseDataEx;
            this._unitofWork = unitOfWork;
            this._crud = crud;
            this._unity = unity;
        }

        /// <summary>
        /// 查询明细
        /// </summary>
        /// <param name="guid">PK</param>
        public SkuPropertyRelationEditDTO GetSkuPropertyRelationEditDTOById(string guid)
        {
            return _baseDataEx.GetEditModel<sku_property_relation, SkuPropertyRelationEditDTO>(guid);
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        public List<SkuPropertyRelationQueryDTO> GetSkuPropertyRelationByParam(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<sku_property_relation, SkuPropertyRelationQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 删除
        /// </summary>
        public List<SyncResult> DeleteSkuPropertyRelationById(List<string> guids)
        {
            var list = new List<SyncResult>();
            try
            {
                // Removes every relation whose GUID appears in the list in one batch call.
                _crud.BatchDelete<sku_property_relation>(d => guids.Contains(d.GUID));
                // Runs only if the delete did not throw. If the delete or the commit throws,
                // control jumps to the catch block.
                _unitofWork.Commit(true);
            }
            catch(Exception ex)
            {
                // Any exception becomes a single entry marked "N" that carries the exception
                // message, instead of reaching the caller.
                list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
            }

            // An empty list means success. On failure the list holds exactly one error entry.
            return list;

        }

        /// <summary>
        /// 保存
        /// </summary>
        public bool SaveSkuPropertyRelationEditDTO(SkuPropertyRelationEditDTO editDto)
        {
            // The GUID of the DTO is the key of the record being saved. The method always returns
            // true, and any error is left to the helper.
            _baseDataEx.SaveModel<sku_property_relation, SkuPropertyRelationEditDTO>(editDto, editDto.GUID);
            return true;
        }
    }
}
