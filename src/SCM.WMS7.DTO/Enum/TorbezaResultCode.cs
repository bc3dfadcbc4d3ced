namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The result code of the Torbeza invoice service (TorbezaResult.code): 0 is success.</summary>
    public enum TorbezaResultCode
    {
        Success = 0,
    }
}
