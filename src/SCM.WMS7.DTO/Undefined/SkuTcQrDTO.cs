namespace SCM.WMS7.DTO.Undefined
{
    public class SkuTcQrDTO
    {
    }
}
