using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public class OutboundStrategy
    {
        public static string CFB出貨保質天數 { get; set; }
        public static DateTime? OutboundStrategyBusinessLicenceExpireDate { get; set; }
        public static string OutboundStrategyInspectStatus { get; set; }
        public static string OutboundStrategyOutBusinessScope { get; set; }
        public static DateTime? OutboundStrategyProduceDate { get; set; }
        public static string OutboundStrategyShippingContainerPick { get; set; }
        public static string OutboundStrategyShippingContainerReview { get; set; }
        public static string OutboundStrategySkuLifeCycle { get; set; }
        public static string OutboundStrategyWholeOrderShipping { get; set; }
    }
}
