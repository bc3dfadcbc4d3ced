namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names the user licence types; all four members have Chinese names.
    /// </summary>
    public enum UserLisenseType
    {
        拣货,
        波次拣货,
        盘点,
        补货,
    }
}
