/*
 * Distribution during receiving across several receipt lines, chosen by receipt id with a list of
 * line ids or by a receipt_detail list, together with lot attributes. Besides confirmation, pick
 * details and a completion flag, it adds a settable InvKey and container validation.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Common.Processor.Distribute
{
    public interface IMultiDistributeProcess : IHasSysSetting
    {
        void InitReceivingInfo(string receiptId, List<decimal> lineId, DTO.Other.LotAttributeInfo lotInfo);

        void InitReceivingInfo(List<receipt_detail> details, DTO.Other.LotAttributeInfo lotInfo);

        string ShippingContainerId { get; set; }

        bool IsDistributeComplete { get; }

        List<shipping_pick_detail> PickDetails { get; }

        InvKey InvKey { get; set; }

        IValidation ContainerValidation { get; set; }

        void Confirm(List<DistributeDetailQueryDTO> details);
    }
}
