namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status or step codes of TallyWorkStatus (an int column: the code compares, assigns and passes the
    /// members as ints). The steps go by ten - New 10, Order 20 (LorrovexService.29 sends "制单完成" at 20,
    /// LorrovexService.30 stops updating a line past 20), Tally 30, Review 40, Weigh 50, FQC 60 (a revoke of FQC
    /// falls back to Weigh, of Weigh to Review; LorrovexService.27 reads Order and PartTally below Tally) - and
    /// each step's part is five below it (LorrovexService.17 `step -= 5`; LorrovexService.8 leaves the parts
    /// 15 ... 65 out of a work order's status rows).
    /// </summary>
    public static class TallyWorkStatus
    {
        public const int FQC = 60;
        public const int Tally = 30;
        public const int Order = 20;
        public const int Review = 40;
        public const int Weigh = 50;
        public const int PartFQC = 55;
        public const int PartWeigh = 45;
        public const int PartTally = 25;
        public const int PartReview = 35;
        public const int New = 10;
        public const int PartOrder = 15;
    }
}
