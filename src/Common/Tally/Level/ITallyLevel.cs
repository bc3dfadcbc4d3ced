/*
 * Defines the contract for one way of tallying. Init takes the request, and Tallying groups the
 * lines and returns the group numbers used.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Auth.Enum;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Asn;
using System.Collections.Generic;
using SCM.WMS7.DTO.BasicData.Enum;
using SCM.WMS7.DTO.Operation.Adjustment;
using SCM.WMS7.DTO.Operation.Asn;
using SCM.WMS7.DTO.Operation.MoveTask;
using SCM.WMS7.DTO.Operation.MoveTask.Enum;
using SCM.WMS7.DTO.Operation.ShippingOrder;
using SCM.WMS7.DTO.Operation.ShippingOrder.Enum;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.Service.Common.Asn;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Api.Asn.AsnDetail;

namespace SCM.WMS7.Service.Common.Tally.Level
{
    public interface ITallyLevel
    {
        /// <summary>
        /// Must come before Tallying, which works from this request.
        /// </summary>
        void Init(TallyRequestDTO request);
        /// <summary>
        /// Returns each group number once.
        /// </summary>
        List<int> Tallying();
    }
}
