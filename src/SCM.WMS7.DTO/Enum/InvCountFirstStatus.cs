namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants. The statuses of a count without
    /// a recount (InvCountStatus without the recount steps), in the order of the flow: its status steps are built from
    /// the members in declaration order (InvInfoService.SaveInvCount), and the first count's release marks the
    /// CReleased step.
    /// </summary>
    public static class InvCountFirstStatus
    {
        public const int New = 10;
        public const int CReleased = 15;
        public const int InCounting = 20;
        public const int Counted = 30;
        public const int PartConfirmed = 55;
        public const int Confirmed = 60;
        public const int Closed = 150;
    }
}
