namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class HandOverStatusEnum
    {
        public const int New = 10;
    }
}
