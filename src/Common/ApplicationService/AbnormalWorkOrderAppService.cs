/*
 * Guards and labels status moves of abnormal work orders, both forward (close case, close) and
 * backward (cancel close, cancel close case). CheckUpdateStatus compares the order's stored status
 * with the target status and direction, and throws a BusinessException when the move is not
 * allowed. GetOpration maps the same target and direction pairs to the operation-log action, and
 * GenerateUpdateStatus derives a status from the target and direction. The work context and unit
 * of work come from AppServiceBase.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Main;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.FunctionStatusProxy;
using SCM.WMS7.Service.Setting.AbnormalWorkOrder;
using SCM.WMS7.Service.StockPreCount;
using SCM.WMS7.Service.WorkTask;
using SCM.WMS7.Synchroniz.Client;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class AbnormalWorkOrderAppService : AppServiceBase
    {
        /// <summary>
        /// 异常工单设置
        /// </summary>
        public AbnormalWorkOrderAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }


        /// <summary>
        /// Forward moves return the target unchanged. Backward moves return Close when given
        /// CloseCase and CloseCase for any other value, so a backward move with New gives
        /// CloseCase.
        /// </summary>
        private string GenerateUpdateStatus(string currentStatus, bool isForward)
        {
            if (isForward)
            {
                return currentStatus;
            }
            if (currentStatus == AbnormalStatus.CloseCase)
            {
                return AbnormalStatus.Close;
            }
            return AbnormalStatus.CloseCase;
        }
        private SCM.WMS7.Service.OperationLog.Operation GetOpration(abnormal_work_order order, string currentStatus, bool isForward)
        {
            // Each check below matches one direction and target pair, and a pair that matches
            // none, such as forward with New, leaves the operation as New.
            SCM.WMS7.Service.OperationLog.Operation opration = SCM.WMS7.Service.OperationLog.Operation.New;
            if (isForward && currentStatus == AbnormalStatus.CloseCase)
            {
                opration = SCM.WMS7.Service.OperationLog.Operation.CloseCase;
            }
            if (isForward && currentStatus == AbnormalStatus.Close)
            {
                opration = SCM.WMS7.Service.OperationLog.Operation.Close;
            }
            if (!isForward && currentStatus == AbnormalStatus.CloseCase)
            {
                opration = SCM.WMS7.Service.OperationLog.Operation.CancelClose;
            }
            if (!isForward && currentStatus == AbnormalStatus.New)
            {
                opration = SCM.WMS7.Service.OperationLog.Operation.CancelCloseCase;
            }
            return opration;


        }

        /// <summary>
        /// currentStatus is the status being moved to and order.ABNORMAL_STATUS_SC is the stored
        /// one. A null order fails first, before any status is read, and pairs not listed below
        /// pass without a check.
        /// </summary>
        private void CheckUpdateStatus(abnormal_work_order order, string currentStatus, bool isForward)
        {
            if (order == null)
            {
                throw new BusinessException(string.Format(C.R("{0} 不存在或已删除"), C.R("ABNORMAL_WORK_ORDER_ID")));
            }
            //正向操作，结案，要求原始状态是开放
            if (isForward && currentStatus == AbnormalStatus.CloseCase && order.ABNORMAL_STATUS_SC != AbnormalStatus.New)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]实际处理日期和处理人有值,状态是开放,且处理状态为已处理时 才允许结案"), C.R("ABNORMAL_WORK_ORDER_ID"), order.ABNORMAL_WORK_ORDER_ID));
            }
            //正向操作，关闭，要求原始状态是结案
            if (isForward && currentStatus == AbnormalStatus.Close && order.ABNORMAL_STATUS_SC != AbnormalStatus.CloseCase)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]状态不是结案，不允许关闭"), C.R("ABNORMAL_WORK_ORDER_ID"), order.ABNORMAL_WORK_ORDER_ID));
            }
            //反向操作，撤销关闭，要求原始状态是关闭
            if (!isForward && currentStatus == AbnormalStatus.CloseCase && order.ABNORMAL_STATUS_SC != AbnormalStatus.Close)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]状态不是关闭，不允许撤销关闭"), C.R("ABNORMAL_WORK_ORDER_ID"), order.ABNORMAL_WORK_ORDER_ID));
            }
            //反向操作，撤销结案，要求原始状态是结案
            if (!isForward && currentStatus == AbnormalStatus.New && order.ABNORMAL_STATUS_SC != AbnormalStatus.CloseCase)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]状态不是结案，不允许撤销结案"), C.R("ABNORMAL_WORK_ORDER_ID"), order.ABNORMAL_WORK_ORDER_ID));
            }

        }

        /// <summary>
        /// Both close helpers only send a message through AppServiceCommon using the work context,
        /// and write no status themselves.
        /// </summary>
        void CommonClose()
        {
            AppServiceCommon.SendMessage(this.Unity);
        }

        void CommonCloseCase()
        {
            AppServiceCommon.SendMessage(this.Unity);
        }
    }
}
