namespace SCM.WMS7.DTO.Api.Response
{
    public class CarrierApi_PinDuoDuo
    {
    }
}
