namespace SCM.WMS7.DTO.Enum
{
    public enum TallyWorkStatus
    {
        FQC,
        Tally,
        Order,
        Review,
        Weigh,
        PartFQC,
        PartWeigh,
        PartTally,
        PartReview,
        New,
        PartOrder,
    }
}
