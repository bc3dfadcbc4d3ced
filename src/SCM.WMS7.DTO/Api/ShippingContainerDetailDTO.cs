using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    /// <summary>A source container of a merge request (BaseInfoService.ShippingContainerMerge, TBraritoOptions.ShippingContainerDetailList), of which only SHIPPING_FROM_CONTAINER_ID is read; nothing maps or fills it.</summary>
    public class ShippingContainerDetailDTO
    {
        public string SHIPPING_FROM_CONTAINER_ID { get; set; }
    }
}
