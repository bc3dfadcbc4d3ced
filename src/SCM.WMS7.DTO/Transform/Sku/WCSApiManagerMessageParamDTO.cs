namespace SCM.WMS7.DTO.Transform.Sku
{
    public class WCSApiManagerMessageParamDTO<T>
    {
    }
}
