namespace SCM.WMS7.DTO.Excel
{
    /// <summary>
    /// Declares the V_Vendor class, which has no members.
    /// </summary>
    public class V_Vendor
    {
    }
}
