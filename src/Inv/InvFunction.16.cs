/*
 * Cancels the allocation of a single outbound-transfer pick detail row. It first checks the pick
 * row, its transfer line and the transfer header, and throws a BusinessException on the first
 * blocking status. It then deletes the pick row, takes its quantity off the line's allocated
 * quantity, recomputes the line status and saves the line. Last, it calls the inventory record
 * step with the deleted row and the caller's unit of work. All checks run before any write, so a
 * rejected cancel changes nothing in this method.
 */
using System;
using System.Data.Common;
using MySqlConnector;
using Quantum.Applications;
using Quantum.FrameWorkCore.Extensions;
using SCM.Contract.Cloud;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core.UnitOfWork;
using Quantum.Framework.WebApp;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log;
using SCM.Contract.Message.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Dapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BAS;
using SCM.WMS7.Service.Common;
using XkSystem.Core.Daos;
using SCM.Contract.WebApi;
using SCM.Contract.WebApi.DTO;
using SCM.Contract.WebApi.IService;
using SCM.Contract.Common;
using SCM.Contract.Common.DTO;
using SCM.Contract.Configration;
using SCM.Contract.Message;
using SCM.Contract.WebWork;
using AutoMapper;
using Newtonsoft.Json;
using SCM.WMS7.Service.COM;
using UK.Infrastructure.Util;
using SCM.WMS7.Service.MOBILE;


using Microsoft.Extensions.DependencyInjection;


namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction : BaseService    
    {

        /// <summary>
        /// 执行按明细表单 GUID取消分配
        /// </summary>
        /// <param name="unity">上下文Unity</param>
        /// <param name="_unitofWork">UnitOfWork</param>
        /// <param name="item">明细行</param>
        /// <param name="userID">操作人</param>
        public void ExecuteOtransferCancelAllocate(
            IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> _unitofWork,
            inv_otransfer_opick_detail item,
            string       userID)
        {
            // Compared with the line's PACK_FACTOR below; only lines whose factor equals this
            // value have their quantities reset.
            int PACK_ONE = 1;

            // Repositories and helpers come from the work context passed in; only the inventory
            // record call uses _unitofWork directly.
            CrudRepository<inv_otransfer> otransferRepository = unity.Resolve<CrudRepository<inv_otransfer>>();
            CrudRepository<inv_otransfer_detail> otransferDetailRepository = unity.Resolve<CrudRepository<inv_otransfer_detail>>();
            CrudRepository<inv_otransfer_opick_detail> otransferOpickDetailRepository = unity.Resolve<CrudRepository<inv_otransfer_opick_detail>>();

            InvCommonMethod InvCommon = unity.Resolve<InvCommonMethod>();
            InvTransRecord invTransRecord = unity.Resolve<InvTransRecord>();
            //状态处理
            SysCodeSetting sysCodeSetting = new SysCodeSetting(SysCodeSetting.OTRANSFER_STATUS);

            #region 数据验证
            //判断是否已经被拣配，已经拣配则不能取消
            int otransferOpickStatusSC = otransferOpickDetailRepository.GetByID(item.GUID).OTRANSFER_STATUS_SC;
            // The pick row's own status is checked first; a confirmed row cannot be cancelled.
            if (otransferOpickStatusSC.Equals(InvOtransferStatus.Confirmed))
            {
                throw new BusinessException(C.R("Inv_000099")/*明细行已拣配，不允许取消分配*/);
            }

            // The line is looked up by transfer ID plus line ID and goes through the same
            // confirmed check as the pick row.
            inv_otransfer_detail transferDetailModel = otransferDetailRepository.GetByID(item.OTRANSFER_ID, item.LINE_ID);
            //判断是否已经被拣配，已经拣配则不能取消
            otransferOpickStatusSC = transferDetailModel.OTRANSFER_STATUS_SC;
            if (otransferOpickStatusSC.Equals(InvOtransferStatus.Confirmed))
            {
                throw new BusinessException(C.R("Inv_000099")/*明细行已拣配，不允许取消分配*/);
            }
            // The header is the only lookup here with a null check; a missing header ends the call
            // before anything is deleted.
            inv_otransfer transferModel = otransferRepository.GetByID(item.OTRANSFER_ID);
            if (transferModel == null)
            {
                throw new BusinessException(C.R("Inv_000080")/*数据不存在*/);
            }
            if (transferModel.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.Closed))
            {
                throw new BusinessException(C.R("Inv_000100")/*已关闭的单据不能取消分配*/);
            }

            if (transferModel.OTRANSFER_STATUS_SC.Equals(CommonStatus.Cancelled))
            {
                // The message shows the display name of the Cancelled status, taken from the
                // transfer status code setting.
                throw new BusinessException(string.Format(C.R("Inv_000113")/*单据状态为{0}，不能操作*/, sysCodeSetting.GetDetailName(CommonStatus.Cancelled.ToString())));
            }

            // A header that is partly or fully confirmed also blocks the cancel, even when this
            // line itself is unconfirmed.
            if (transferModel.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.PartConfirmed) ||
                transferModel.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.Confirmed))
            {
                throw new BusinessException(C.R("Inv_000115")/*配货已完成，无法取消分配*/);
            }
            #endregion

            #region 取消拣配明细
            // The delete happens only after every check has passed, so a failed check leaves the
            // pick row in place.
            otransferOpickDetailRepository.Delete(item.GUID);
            #endregion

            #region 修改单据数量
            //修改数量
            transferDetailModel.OTRANSFER_ALLOCATED_QTY -= item.OTRANSFER_QTY;

            // The allocated quantity has just been reduced by the pick row's quantity, for example
            // 10 allocated minus a 4 row gives 6. With a pack factor of 1, both transfer
            // quantities are also reset to ORIGINAL_QTY; lines with other factors keep their
            // values.
            if (transferDetailModel.PACK_FACTOR == PACK_ONE)
            {
                transferDetailModel.OTRANSFER_QTY = transferDetailModel.ORIGINAL_QTY;
                transferDetailModel.TO_OTRANSFER_QTY = transferDetailModel.ORIGINAL_QTY;
            }

            // Runs on the adjusted line before its status is recomputed and saved.
            CommonMethod.CheckQty(transferDetailModel);

            // The status is derived from the adjusted model, so it reflects the reduced allocated
            // quantity. The line ID is passed as a string.
            transferDetailModel.OTRANSFER_STATUS_SC = InvCommon.GetInvOtransferDetailStatus(item.OTRANSFER_ID, item.LINE_ID.ToString(), unity, transferDetailModel);
            otransferDetailRepository.Update(transferDetailModel);
            #endregion

            #region 调用存储过程
            // Records the inventory change against the deleted pick row under the TransferAllocate
            // operation type. The quantity argument is GetDecReduce applied to the pair 0 and the
            // row's quantity.
            invTransRecord.ExecuteSpInventory(
                                            _unitofWork,
                                            item,
                                            "inv_otransfer_opick_detail",
                                            "N",
                                            InvOperationType.TransferAllocate,
                                            new[] { 0m, item.OTRANSFER_QTY }.GetDecReduce());
            #endregion
        }
    }
}
