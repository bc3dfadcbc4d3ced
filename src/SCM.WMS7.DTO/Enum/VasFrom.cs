namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names where a VAS order came from, such as OMS, web or manual entry.
    /// </summary>
    public enum VasFrom
    {
        OmsPc,
        WEBOMS,
        OMS,
        WEB,
        Manual,
    }
}
