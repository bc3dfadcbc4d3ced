/*
 * Confirms a replenishment task by confirming its linked inventory move and then writing the
 * results back onto the replenishment order. Init must run first, because every other method reads
 * the order through relatedData.GetOrder(). Confirm handles only orders that have a MOVE_ID and
 * whose REP_TASK_QTY equals the confirmed quantity; any other case throws NotImplementedException.
 * UDF values stored by SetUdf are copied onto the order with the "REP_" prefix during Confirm or
 * UpdateUdf. After each change, the order is passed to fillService.AutoFillModelData.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.Inv.Replenishment
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    public class ReplenishmentServiceNew : IReplenishmentService, IHasUdfSetting
    {
        /// <summary>
        /// Holds the registered order id and returns the order. All checks and updates read the
        /// order from here.
        /// </summary>
        private IReplenishmentRelatedData relatedData;
        private InvMoveServiceNew invMoveService;
        private UDFSettingDTO udf;
        private BaseService fillService;

        public ReplenishmentServiceNew( IReplenishmentRelatedData relatedData,
                                         InvMoveServiceNew invMoveService,
                                        BaseService fillService)

        {
            this.relatedData = relatedData;
            this.invMoveService = invMoveService;
            this.fillService = fillService;
        }




        #region Init
        public void CheckExist()
        {
            if (this.relatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]不存在或已删除"), R("REPLENISHMENT_ID"), this.relatedData.OrderId));
            }
        }
        /// <summary>
        /// Registers the id so that later calls to GetOrder and OrderId refer to this order. Call
        /// this before CheckExist, Confirm or UpdateUdf.
        /// </summary>
        public void Init(string replenishmentId)
        {
            this.relatedData.Register(replenishmentId);
        }

        #endregion
        public void Confirm(decimal qty)
        {
            // The existence check runs before CheckCanConfirm, because CheckStatus reads the
            // status off the order without a null check.
            CheckExist();
            CheckCanConfirm();

            if (string.IsNullOrEmpty(this.relatedData.GetOrder().MOVE_ID))
            {
                throw new NotImplementedException(R("未实现一键确认补货任务"));
            }
            // For example, with REP_TASK_QTY 10, confirming 10 proceeds and confirming 8 throws.
            // Partial confirmation is not handled.
            if (this.relatedData.GetOrder().REP_TASK_QTY != qty)
            {
                throw new NotImplementedException(R("未实现补货确认量不一致的补货任务"));
            }
            // The move is confirmed before the order is touched, so an exception from the move
            // leaves the order fields unchanged here.
            this.invMoveService.Init(this.relatedData.GetOrder().MOVE_ID);
            this.invMoveService.Confirm();


            UpdateUdf();
            UpdateOrder(qty);
        }
        private void UpdateOrder(decimal qty)
        {
            var order = this.relatedData.GetOrder();
            // Copies FROM_LPN_ID and TO_LOC as they stand at confirmation into the ORIGINAL_
            // fields.
            order.ORIGINAL_FROM_LPN_ID = order.FROM_LPN_ID;
            order.ORIGINAL_TO_LOC = order.TO_LOC;
            order.REP_CONFIRM_QTY = qty;
            order.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Conmplete.ToString();
            fillService.AutoFillModelData(order);
        }
        private void CheckCanConfirm()
        {
            CheckStatus();
        }
        public void SetUdf(UDFSettingDTO udf)
        {
            this.udf = udf;
        }

        public void UpdateUdf(UDFSettingDTO udf)
        {
            CheckExist();
            SetUdf(udf);

            UpdateUdf();
        }
        /// <summary>
        /// Does nothing while no UDF has been set, so Confirm works without SetUdf.
        /// </summary>
        private void UpdateUdf()
        {
            if (this.udf != null)
            {
                AutoMapper.Extend(this.relatedData.GetOrder(), this.udf, "REP_");
                fillService.AutoFillModelData(this.relatedData.GetOrder());
            }
            
        }


        private void CheckStatus()
        {
            // Compares enum names as strings. An order already completed or closed cannot be
            // confirmed again.
            if (this.relatedData.GetOrder().REPLENISHMENT_STATUS_SC.IsIn(ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString()))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(R("{0}[{1}]已完成或关闭"), R("REPLENISHMENT_ID"), this.relatedData.OrderId));
            }
        }
    }
}
