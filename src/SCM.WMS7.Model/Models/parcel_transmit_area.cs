namespace SCM.WMS7.Model.Models
{
    public class parcel_transmit_area
    {
    }
}
