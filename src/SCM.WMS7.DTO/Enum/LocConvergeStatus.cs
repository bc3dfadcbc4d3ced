namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class LocConvergeStatus
    {
        public const int Free = 10;
        public const int Occupy = 20;
        public const int Partoccupy = 30;
        public const int Section = 40;
        public const int Full = 50;
        public const int Start = 60;
    }
}
