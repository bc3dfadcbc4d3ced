using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// The outbound-status notice sent back to the seller's system.
    /// </summary>
    public class ReceiptResultNotice
    {
        /// <summary>The seller's unit (the warehouse's store id).</summary>
        public string SellerUnitCode { get; set; }

        /// <summary>The kind of notice.</summary>
        public string ReqType { get; set; }

        /// <summary>
        /// The notice data of the outbound orders <paramref name="orderIds"/> (e.g. cancelled deliveries): this
        /// notice's seller unit and kind, the warehouse, the orders and who sent it, ready to be pushed in a
        /// background task (BackgroundWorkBase.CreateNewTask). <paramref name="extra"/> is carried as given.
        /// </summary>
        public ReceiptResultNoticeData CreateOutboundDataToAS(global::SCM.RoleManage.DTO.WHConfigQueryDTO wh,
            global::Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user, string userSessionId, object extra, List<string> orderIds)
        {
            return new ReceiptResultNoticeData
            {
                SellerUnitCode = SellerUnitCode,
                ReqType = ReqType,
                WhId = wh?.WH_ID,
                OrderIds = orderIds == null ? new List<string>() : new List<string>(orderIds),
                UserId = user?.UserID,
                UserSessionId = userSessionId,
                Extra = extra,
                CreatedTime = DateTime.Now,
            };
        }
    }
}
