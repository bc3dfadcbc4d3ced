namespace SCM.WMS7.DTO.CustomsDeclaration.Request
{
    public class DeviceTaskStockUpRequestDTO
    {
    }
}
