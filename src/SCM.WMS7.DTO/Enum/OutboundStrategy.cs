/*
 * Nine strategies numbered 0 to 8 by position; CFB出貨保質天數 is 0 and so the default,
 * OutboundStrategyWholeOrderShipping is 8, and inserting a member shifts later numbers.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum OutboundStrategy
    {
        CFB出貨保質天數,
        OutboundStrategyBusinessLicenceExpireDate,
        OutboundStrategyInspectStatus,
        OutboundStrategyOutBusinessScope,
        OutboundStrategyProduceDate,
        OutboundStrategyShippingContainerPick,
        OutboundStrategyShippingContainerReview,
        OutboundStrategySkuLifeCycle,
        OutboundStrategyWholeOrderShipping,
    }
}
