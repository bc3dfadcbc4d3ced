namespace SCM.WMS7.DTO.Api.QUARETOR
{
    public class UpdateShippingOrderProcess
    {
    }
}
