namespace SCM.WMS7.DTO.Transform.Sku
{
    public class WCSApiManagerMessageDTO<T>
    {
    }
}
