namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a consolidation location (location_converge.LOC_CONVERGE_STATUS, stored as numbers;
    /// the code uses the members as int constants): "10 空闲" (Free), "已分配(25)" (Section, 分配) and 30, the
    /// status a taken location is given (Occupy, 占用); a location at 25 or 30 is set free again. Partoccupy,
    /// Full and Start have no code shown and take values of their own.
    /// </summary>
    public static class LocConvergeStatus
    {
        public const int Free = 10;
        public const int Section = 25;
        public const int Occupy = 30;
        public const int Partoccupy = 35;
        public const int Full = 50;
        public const int Start = 60;
    }
}
