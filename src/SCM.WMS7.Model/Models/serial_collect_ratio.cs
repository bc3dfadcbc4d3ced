namespace SCM.WMS7.Model.Models
{
    public class serial_collect_ratio
    {
    }
}
