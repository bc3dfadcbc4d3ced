namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class ContractStatus
    {
        public const int Active = 10;
        public const int Open = 20;
        public const int Active2 = 30;
    }
}
