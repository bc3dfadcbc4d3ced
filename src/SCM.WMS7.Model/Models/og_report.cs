namespace SCM.WMS7.Model.Models
{
    public class og_report
    {
    }
}
