namespace SCM.WMS7.DTO.Dapper.Entity
{
    public class ShippingContainerGroupSkuAndLpnInfo
    {
    }
}
