namespace SCM.WMS7.DTO.Enum
{
    public enum ShippingContainerCreateMode
    {
        RFPick,
        Manual,
        RFReview,
        EDI,
    }
}
