namespace SCM.WMS7.DTO.Upload.RedisWork
{
    public class ShippingContainerInfo
    {
    }
}
