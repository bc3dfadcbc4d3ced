namespace SCM.WMS7.Model.Models
{
    public class appointment_in
    {
    }
}
