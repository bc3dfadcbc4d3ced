/*
 * Marks a reviewed shipping order as gathered at a location and sets its transport mode. Init
 * stores the order id, the location and the transport mode values, and Execute must follow it. The
 * status check runs first and throws unless the order is in Reviewed status. Then the shipping
 * extension row gets the gathered text, the current user, a local timestamp and the location, and
 * the transport row gets the mode id pair. Each row is skipped silently when absent, and each
 * changed row is handed to AutoFillModelData.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public class ConvergeProcess
    {
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ConvergeProcess(CrudRepositoryBase repo, BaseService baseService)
        {
            this.repo = repo;
            this.baseService = baseService;
        }
        private BaseService baseService;
        private string orderId;
        private string convergeLoc;
        private string transportMode;
        private string transportModeGid;

        public void Init(String orderId,String convergeLoc,String transportModeGid, String transportMode)
        {
            this.orderId = orderId;
            this.convergeLoc = convergeLoc;
            this.transportModeGid = transportModeGid;
            this.transportMode = transportMode;
        }

        public void Execute()
        {
            CheckOrderIsReviewed();
            Converge();
            UpdateTransportMode();
        }

        private void Converge()
        {
            var shippingUdf = repo.GetByID<shipping_udf>(orderId);
            if (shippingUdf != null)
            {
                shippingUdf.SO_UDF23 = "已集货";
                shippingUdf.SO_UDF31 = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID;
                // Stored as a local-time string with 24-hour hours, not as a date value.
                shippingUdf.SO_UDF32 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                shippingUdf.SO_UDF33 = convergeLoc;
                baseService.AutoFillModelData(shippingUdf);
            }
        }

        private void UpdateTransportMode()
        {
            var transport = repo.GetByID<shipping_transport>(orderId);
            if (transport != null)
            {
                transport.TRANSPORT_MODE_GID = transportModeGid;
                transport.TRANSPORT_MODE_ID = transportMode;
                baseService.AutoFillModelData(transport);
            }
        }

        private void CheckOrderIsReviewed()
        {
            // Queries for a matching row instead of loading the order, so a missing order and an
            // order in another status give the same error.
            if (repo
                    .GetQueryableByQuery<shipping_order>(x => x.SHIPPING_ORDER_ID == orderId && x.ORDER_STATUS_SC == DTO.Enum.OrderStatus.Reviewed, false)                    
                    .Any() == false)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("订单" + orderId + "不是复核状态，不允许操作集货"));
            }
        }
    }
}
