/*
 * Checks that an inventory count may have a recount generated, then passes it to
 * GenSecondCountDetail. The count is loaded by id and rejected with a localized BusinessException
 * if it is missing, not flagged for recount, or in a blocked status; the checks run in that order.
 */
using System;
using Quantum.Framework;
using Quantum.Framework.Data;
using Quantum.Framework.Utils;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using SCM.WMS7.Service.IService;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 盘点差异单返盘-条件过滤
        /// </summary>
        public void GenSecondCountDetailNew(string invCountId, Expression<Func<inv_count_detail, bool>> detailFilter = null)
        {
            var invcount = pubunity.Resolve<CrudRepository<inv_count>>().GetByID(invCountId);

            if (invcount == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000487"));
            }
            // Only the exact string "Y" passes; null, "N" or lowercase "y" all throw.
            if (invcount.IS_REC_COUNT != "Y")
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvCountController_000003") + "," + Quantum.FrameWorkCore.WebUI.C.R("InvCountController_000004"));
            }

            // New, Recounted, PartConfirmed, Confirmed and Closed are rejected; any other status
            // value continues.
            if (invcount.INVCOUNT_STATUS_SC.IsIn(new int[] { DTO.Enum.InvCountStatus.New, DTO.Enum.InvCountStatus.Recounted, DTO.Enum.InvCountStatus.PartConfirmed, DTO.Enum.InvCountStatus.Confirmed, DTO.Enum.InvCountStatus.Closed }))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvAdjInvCountService_00012"));
            }

            // The second argument is always null, and a null detailFilter is passed on unchanged.
            GenSecondCountDetail(invCountId, null, detailFilter);
        }
    }
}
