/*
 * Deletes and searches tally packing plan detail rows through one shared field that holds the
 * current row. Batch Delete loads all requested rows in one query, puts each into that field, and
 * calls the single Delete. The single Delete reloads by ID only when the held row does not match,
 * checks that it exists, then deletes and commits. Errors for each GUID become failure results
 * instead of stopping the loop. SetParam lets a caller place a row in the field first, and the two
 * Full helpers fill audit and default values on whichever row is held.
 */
using Microsoft.Extensions.Configuration;
using Quantum.Framework.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using SCM.WMS7.Service.IService.ITallyWorkOrderService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.TallyWorkOrderService
{
    public class TallyWorkPackingPlanDetailService : ITallyWorkPackingPlanDetailService
    {
        private Quantum.Framework.IWmsWorkContext _unity = new Quantum.FrameWork.Context.WorkContext();
        private CrudRepositoryBase _crud = new DBFactory().CreateRepository();
        private readonly UnitOfWork<scmwmsContext> _unitofWork = new UnitOfWork<scmwmsContext>(new DBFactory());

        /// <summary>
        /// The current row. SetParam, Set and batch Delete each replace it, so after any call it
        /// holds the last row touched.
        /// </summary>
        private tally_packing_plan_detail _tallyPackingPlanDetail = new tally_packing_plan_detail();

        /// <summary>
        /// Read once when the service is created; FullCreateInfo stamps this user's UserID as both
        /// creator and updater.
        /// </summary>
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _user = TokenHelper.GetUserInfo();

      
        /// <summary>
        /// 完整的创建信息
        /// </summary>
        private void FullCreateInfo()
        {
            _tallyPackingPlanDetail.CREATED_BY = _user.UserID;
            _tallyPackingPlanDetail.CREATED_DATE = DateTime.Now;
            _tallyPackingPlanDetail.UPDATED_BY = _user.UserID;
            _tallyPackingPlanDetail.UPDATED_DATE = DateTime.Now;
        }

        /// <summary>
        /// 填充默认信息
        /// </summary>
        private void FullDefaultInfo()
        {

            // The EA unit is copied from the row's own UOM_ID, so UOM_ID must be set before this
            // runs.
            _tallyPackingPlanDetail.EA_UOM_ID = _tallyPackingPlanDetail.UOM_ID;
            _tallyPackingPlanDetail.PACK_ID = "STD";
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
        public List<SyncResult> Delete(List<string> guids)
        {
            List<SyncResult> result = new List<SyncResult>();
            // A GUID not in the result makes FirstOrDefault below give null, and Set then tries a
            // lookup by ID.
            var list = _crud.GetByIDs<tally_packing_plan_detail>(n => n.GUID, guids);
            foreach (var guid in guids)
            {
                _tallyPackingPlanDetail = list.FirstOrDefault(n => n.GUID == guid);
                try
                {
                    Delete(guid);
                }
                catch (Exception ex)
                {
                    // Only failures are added, so an empty list means every GUID was deleted; for
                    // three GUIDs with one missing, the list holds one entry with IS_OK "N".
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message, DATA_ID = guid });
                }
            }
            return result;
        }

        public void SetParam(tally_packing_plan_detail model)
        {
            _tallyPackingPlanDetail = model;
        }

        /// <summary>
        /// 删除之前确实检查
        /// </summary>
        /// <param name="guid"></param>
        public void Delete(string guid)
        {
            //先检查
            Set(guid);
            // Throws BusinessException when neither the held row nor the lookup by ID gave a row;
            // batch Delete turns this into a failure result.
            CheckIsExist();

            _crud.Delete(_tallyPackingPlanDetail);
            // The commit runs once per row, so in a batch the rows deleted before a failure are
            // not rolled back by it.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 校验一下数据是否存在
        /// </summary>
        private void CheckIsExist()
        {
            if (_tallyPackingPlanDetail == null)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("数据不存在或已删除");
        }

        public List<tally_packing_plan_detail> Serach(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            return _crud.GetByPage<tally_packing_plan_detail>(seachParameters).ToList();
        }

        /// <summary>
        /// Only loads by ID when the field is empty or holds a different row; a row already held
        /// with the same GUID, such as one given through SetParam, is kept.
        /// </summary>
        private void Set(string guid)
        {
            if (_tallyPackingPlanDetail == null || _tallyPackingPlanDetail.GUID != guid)
            {
                _tallyPackingPlanDetail = _crud.GetByID<tally_packing_plan_detail>(guid);
            }

        }

    }
}
