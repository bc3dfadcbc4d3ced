namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Declares an enum with the members I02 and O02, valued zero and one.
    /// </summary>
    public enum should_sync_lf_datas_const
    {
        I02,
        O02,
    }
}
