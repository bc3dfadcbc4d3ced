namespace SCM.WMS7.DTO.Import.CFB
{
    public class ShippingDetailsImportDTO
    {
    }
}
