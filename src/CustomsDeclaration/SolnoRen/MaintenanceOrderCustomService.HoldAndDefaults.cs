using System;
using System.Linq;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using Quantum.Framework;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class MaintenanceOrderCustomService
    {
        /// <summary>
        /// Holds the line's source stock rows for their available quantity, keyed to the order and line
        /// (as MaintenanceOrderAppService.Hold does for the standard maintenance order).
        /// </summary>
        private void Hold(EditMaintenanceOrderDetailDTO detail)
        {
            if (detail.InvData == null || !detail.InvData.Any())
            {
                return;
            }
            var service = Unity.Resolve<InvFunction>();
            var holdIdentity = DateTime.Now.ToString("yyyyMMddHHmmss");
            foreach (var d in detail.InvData)
            {
                var invHoldEditDTO = d.MapTo<MaintenanceOrderInvDataDTO, InvHoldEditDTO>();
                invHoldEditDTO.HOLD_QTY = d.AVAILABLE_QTY;
                invHoldEditDTO.HOLD_IDENTITY = holdIdentity;
                invHoldEditDTO.EXTERNAL_ORDER_ID = detail.MAINTENANCE_ORDER_ID;
                invHoldEditDTO.EXTERNAL_LINE_ID = detail.LINE_ID;
                service.ExecuteInvHold(Unity, UnitOfWork, invHoldEditDTO, UserContext.GetLoginUser().UserID);
            }
        }

        /// <summary>
        /// Releases the holds still open for the line (order id + line id), as MaintenanceOrderService.UnHold does.
        /// </summary>
        private void UnHold(tt_valvatra_maintenance_order_detail detail)
        {
            var invFunction = Unity.Resolve<InvFunction>();
            var holds = _repo.GetByQuery<inv_hold>(q => q.EXTERNAL_ORDER_ID == detail.MAINTENANCE_ORDER_ID && q.EXTERNAL_LINE_ID == detail.LINE_ID && q.HOLD_QTY > 0);
            foreach (var hold in holds)
            {
                var invUnHold = WmsAutoMapper.Mapper.Map<inv_hold, InvHoldEditDTO>(hold);
                invUnHold.UNHOLD_QTY = hold.HOLD_QTY;
                invFunction.ExecuteInvUnHold(Unity, UnitOfWork, invUnHold, LoginUser.UserID, false);
            }
        }

        /// <summary>
        /// A header without a status starts open (as MaintenanceOrderService.SetDefault).
        /// </summary>
        private void SetDefault(EditMaintenanceOrderDTO order)
        {
            if (order.MAINTENANCE_ORDER_STATUS_SC == default)
            {
                order.MAINTENANCE_ORDER_STATUS_SC = (int)MaintenanceOrderStatus.开放;
            }
        }

        /// <summary>
        /// A line without a line id gets the next one of its order, a line without a status starts open
        /// (as MaintenanceOrderService.SetDetailDefault).
        /// </summary>
        private void SetDetailDefault(EditMaintenanceOrderDetailDTO detail)
        {
            if (detail.LINE_ID.GetValueOrDefault() == default)
            {
                detail.LINE_ID = GenerateDetailMaxLineId();
            }
            if (detail.MAINTENANCE_ORDER_STATUS_SC == default)
            {
                detail.MAINTENANCE_ORDER_STATUS_SC = (int)MaintenanceOrderStatus.开放;
            }
        }
    }
}
