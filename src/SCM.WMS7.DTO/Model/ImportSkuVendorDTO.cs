namespace SCM.WMS7.DTO.Model
{
    public class ImportSkuVendorDTO
    {
    }
}
