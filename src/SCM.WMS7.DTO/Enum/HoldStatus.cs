namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a stock hold (inv_hold.HOLD_STATUS_SC, stored as numbers; the code uses the members
    /// as int constants). A new hold is stored as 10 (the inbound hold writes 10, a new hold is given Hold,
    /// a new hold of the customisations IsHold); a release leaves PartUnHold while some is held, UnHold when
    /// none is, and a hold at UnHold is refused a release. The release states have no code shown and take
    /// 20 and 30 in that order.
    /// </summary>
    public static class HoldStatus
    {
        public const int Hold = 10;
        public const int IsHold = 10;
        public const int PartUnHold = 20;
        public const int UnHold = 30;
    }
}
