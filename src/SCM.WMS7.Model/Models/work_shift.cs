namespace SCM.WMS7.Model.Models
{
    public class work_shift
    {
    }
}
