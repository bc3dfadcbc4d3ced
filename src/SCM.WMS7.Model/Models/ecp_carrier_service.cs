namespace SCM.WMS7.Model.Models
{
    public class ecp_carrier_service
    {
    }
}
