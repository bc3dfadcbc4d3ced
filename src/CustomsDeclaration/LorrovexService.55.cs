/*
 * Validates a configured cancel location, runs an inventory move through allocation and
 * confirmation, and checks a case's packing plan before returning it. Every method resolves its
 * services through _unity, and the move method commits through _unitofWork after each status
 * change.
 */
using Dapper;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DbEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud;
using SCM.Contract.ConvertValue;
using SCM.Contract.Mobile.Request.WMS7;
using SCM.Contract.Mobile.Response;
using SCM.Contract.Mobile.Response.WMS7;
using SCM.Contract.Mobile.Response.WMS7.CustomsDeclaration;
using SCM.Contract.Mobile.Response.WMS7.Other;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Contract;
using SCM.Contract.WMS7.Request.Inv;
using SCM.Contract.WMS7.Request.Log;
using SCM.Contract.WMS7.Response;
using SCM.Contract.WMS7.Response.Inv;
using SCM.Contract.WMS7.Response.Log;
using SCM.Contract.WMS7.Response.PutOrder;
using SCM.Contract.WMS7.Response.PutOrder.SuperStore;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Properties;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 操作台管理服务类
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        private string CancelCheck()
        {
            // The VALUE of setting SYS-10014 is used as the key of a location record.
            sys_setting sysSettingCancelCheck = CacheMethod.GetSysSetting("SYS-10014", _unity);

            // A missing setting and an empty value both fail here, before any location lookup.
            if (sysSettingCancelCheck == null || string.IsNullOrEmpty(sysSettingCancelCheck.VALUE))
            {
                throw new BusinessException(C.R(""));
            }

            // The value must match an existing location. The method returns the raw setting value,
            // not the location entity.
            var cancelLoc = _unity.Resolve<CrudRepository<location>>().GetByID(sysSettingCancelCheck.VALUE);
            if (cancelLoc == null)
            {
                throw new BusinessException(string.Format(C.R(""), sysSettingCancelCheck.VALUE));
            }

            return sysSettingCancelCheck.VALUE;
        }

        /// <summary>
        /// An empty result list means the move was allocated and confirmed. A non-empty list holds
        /// the errors from adding details.
        /// </summary>
        private List<SyncResult> CreatMoveUnionConfirm(InvMoveEditDTO InvMoveEditDTO, bool isCreateMove = true)
        {
            var addErrors = new List<SyncResult>();
            var invMoveService = _unity.Resolve<InvMoveService>();
            invMoveService.SetData(InvMoveEditDTO, isCreateMove);
            var details = invMoveService.BuildDetails(InvMoveEditDTO.DETAILS);

            // If adding details reports errors, they are returned before any status change or
            // commit, so nothing is persisted.
            var syncResults = invMoveService.AddDetails(details);
            if (syncResults.Any())
            {
                return syncResults;
            }

            // Detail quantities are cleared and completed details are added before the status
            // changes.
            invMoveService.CleanDetailQty();
            invMoveService.AddComplatedDetails(false);

            //状态流程下发一次
            invMoveService.UpdateOrderStatus(InvMoveStatus.Allocated, false, true, 0);
            // Allocated is committed before Confirmed, so each status step is saved in that order.
            _unitofWork.Commit(true);

            invMoveService.UpdateOrderStatus(InvMoveStatus.Confirmed, false, true, 0);
            _unitofWork.Commit(true);

            return addErrors;
        }

        /// <summary>
        /// 核对打包方案
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public TallyWorkPackingPlanQueryDTO CheckPackingPlanByCase(SearchParameters parameters)
        {
            var detail = GetTallyWorkOrderPackingPlan(parameters);
            //当数量为0时 说明网上平台没有绑定案件
            if (detail.Count == 0)
            {
                throw new BusinessException(C.R(""));
            }

            // Only the first plan entry decides the outcome; any further entries are ignored.
            var invoice = detail.First();
            //说明已经称重完毕
            if (invoice.WORK_STATUS == TallyWorkStatus.Weigh)
            {
                // Weigh means the case was already weighed, so it cannot be checked again.
                throw new BusinessException(C.R(""));
            }
            //不是复核状态的 提示
            if (invoice.WORK_STATUS != TallyWorkStatus.Review)
            {
                // Any status other than Weigh or Review is rejected, and the message includes the
                // case ID.
                throw new BusinessException(String.Format(C.R(""), invoice.CASE_ID));
            }

            return invoice;
        }
    }
}
