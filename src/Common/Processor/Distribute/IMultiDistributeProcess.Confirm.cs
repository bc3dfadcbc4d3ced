/*
 * Defines multi-line distribution. It is set up from a receipt id with several line ids, or from a
 * list of receipt_detail, plus lot attributes. Beside confirmation, it exposes pick details, a
 * settable InvKey and a settable container validation.
 */
using System.Collections.Generic;
using Quantum.Framework.EFEx.PolicyCheck;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Common.Processor.Distribute
{
    public interface IMultiDistributeProcess : IHasSysSetting
    {
        void InitReceivingInfo(string receiptId, List<decimal> lineId, LotAttributeInfo lotInfo);
        void InitReceivingInfo(List<receipt_detail> details, LotAttributeInfo lotInfo);

        string ShippingContainerId { get; set; }
        bool IsDistributeComplete { get; }

        List<shipping_pick_detail> PickDetails { get; }
        InvKey InvKey { get; set; }
        IValidation ContainerValidation { get; set; }

        void Confirm(List<DistributeDetailQueryDTO> details);
    }
}
