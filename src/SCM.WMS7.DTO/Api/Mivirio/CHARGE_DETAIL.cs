namespace SCM.WMS7.DTO.Api.Mivirio
{
    public class CHARGE_DETAIL
    {
    }
}
