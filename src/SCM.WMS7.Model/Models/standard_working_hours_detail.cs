namespace SCM.WMS7.Model.Models
{
    public class standard_working_hours_detail
    {
    }
}
